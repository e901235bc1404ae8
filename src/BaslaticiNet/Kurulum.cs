/*
 * Decides whether the launcher's current folder can hold the game and, when it cannot, asks the
 * user for a folder, copies the running exe there and restarts it from that copy. Program calls
 * BuraUygun first; on false it calls Sor, which shows KurulumPenceresi and stores the shortcut
 * choice in KisayolIste, and then Tasi, which reads that flag, so Sor must run before Tasi. Tasi
 * releases Program's single-instance mutex before starting the copy and passes --guncellendi so
 * the new process waits for the mutex instead of refusing to start. Shortcuts are written through
 * the Windows shell's COM link object, and any failure there is swallowed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace PriraZo
{
    // İlk çalıştırma: yer uygun değilse (Program Files, kök dizin, dolu bir klasör…) oyunu
    // nereye indireceğini sorar ve kendini oraya taşıyıp oradan devam eder.
    internal static class Kurulum
    {
        /// <summary>
        /// Set only by Sor from the dialog's checkbox and read by Tasi; it stays false if Tasi runs
        /// without a prior Sor.
        /// </summary>
        private static bool KisayolIste;

        /// <summary>
        /// A folder is acceptable if it is not under Program Files or Windows, is not a drive root,
        /// and either already holds metin2client.exe or contains only launcher leftovers. Example:
        /// a folder with just Torlavia.exe and desktop.ini passes; adding a readme.txt or any
        /// subfolder makes it fail.
        /// </summary>
        public static bool BuraUygun(string dizin)
        {
            if (YasakYer(dizin)) return false;
            // An existing game install is accepted even when the folder holds other files or
            // subfolders.
            if (File.Exists(Path.Combine(dizin, "metin2client.exe"))) return true;
            try
            {
                if (Directory.GetDirectories(dizin).Length > 0) return false;
                // Tolerated files are exes, the .eski and .yeni copies left by self-update,
                // torlavia_-prefixed files and desktop.ini; the first other file rejects the
                // folder.
                foreach (string f in Directory.GetFiles(dizin))
                {
                    string ad = Path.GetFileName(f).ToLowerInvariant();
                    if (ad.EndsWith(".exe") || ad.Contains(".exe.eski") || ad.EndsWith(".exe.yeni")
                        || ad.StartsWith("torlavia_") || ad == "desktop.ini") continue;
                    return false;
                }
                // Even with only tolerated files, exactly one exe must be present, so a folder
                // holding the launcher plus any second exe is rejected. Any IO or access error
                // while listing counts as unsuitable.
                return Directory.GetFiles(dizin, "*.exe").Length == 1;
            }
            catch { return false; }
        }

        /// <summary>
        /// Returns true for anything inside Program Files, Program Files (x86) or Windows, and for
        /// a bare drive root.
        /// </summary>
        private static bool YasakYer(string d)
        {
            // The trailing backslash makes the prefix checks match whole folder names, so
            // C:\Program FilesX\ does not count as inside C:\Program Files\.
            string yol = Path.GetFullPath(d).TrimEnd('\\') + "\\";
            foreach (Environment.SpecialFolder sf in new[]
                { Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86, Environment.SpecialFolder.Windows })
            {
                string kok = Environment.GetFolderPath(sf);
                // An empty result from GetFolderPath is skipped rather than matching every path.
                if (!string.IsNullOrEmpty(kok) && yol.StartsWith(kok.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase)) return true;
            }
            // For D:\ the root equals the normalised path, so a bare drive is refused; D:\Games is
            // not.
            return Path.GetPathRoot(yol).Equals(yol, StringComparison.OrdinalIgnoreCase);
        }

        // null = vazgeçildi.
        public static string Sor(string simdiki)
        {
            // The default is a Torlavia folder on the system drive, e.g. C:\Windows\system32 gives
            // C:\Torlavia; simdiki's root is used only when SystemDirectory is empty.
            string varsayilan = Path.Combine(Path.GetPathRoot(Environment.SystemDirectory != "" ? Environment.SystemDirectory : simdiki) ?? "C:\\", "Torlavia");
            using (KurulumPenceresi p = new KurulumPenceresi(varsayilan))
            {
                if (p.ShowDialog() != DialogResult.OK) return null;
                string s = p.Klasor;
                // A forbidden choice is silently replaced by the default instead of asking again.
                if (YasakYer(s)) s = varsayilan;
                // A non-empty folder without the game gets a Torlavia subfolder, so picking
                // D:\Games yields D:\Games\Torlavia; an empty or not yet existing folder is used
                // as it is.
                if (Directory.Exists(s) && !File.Exists(Path.Combine(s, "metin2client.exe"))
                    && Directory.EnumerateFileSystemEntries(s).Any()) s = Path.Combine(s, "Torlavia");
                // Recorded for Tasi; a cancelled dialog returns earlier and leaves the flag
                // unchanged.
                KisayolIste = p.Kisayol;
                return s;
            }
        }

        /// <summary>
        /// Copies the exe into hedefDizin under the default exe name, optionally adds the desktop
        /// shortcut, then starts that copy with the original arguments plus --guncellendi; any
        /// exception shows a warning and yields false.
        /// </summary>
        public static bool Tasi(string exe, string hedefDizin, string[] args)
        {
            try
            {
                Directory.CreateDirectory(hedefDizin);
                string hedef = Path.Combine(hedefDizin, Ayarlar.VarsayilanExeAdi);
                // The copy is skipped when source and target are the same file, because copying a
                // file onto itself would throw.
                if (!string.Equals(Path.GetFullPath(hedef), Path.GetFullPath(exe), StringComparison.OrdinalIgnoreCase))
                    File.Copy(exe, hedef, true);
                if (KisayolIste) Kisayol.Olustur(hedef, hedefDizin);
                // Must happen before Process.Start: the new process, seeing --guncellendi, waits
                // up to 15 seconds for this mutex. ReleaseMutex throws if this thread does not own
                // it, which is ignored.
                try { Program.Kilit.ReleaseMutex(); } catch { }
                Process.Start(new ProcessStartInfo(hedef, Program.ArgMetni(args) + " --guncellendi")
                { UseShellExecute = false, WorkingDirectory = hedefDizin });
                return true;
            }
            catch (Exception ex)
            {
                MessageBox.Show("Kurulum klasörü hazırlanamadı:\n" + ex.Message + "\n\nBaşka bir klasör seçip tekrar dene.",
                    "Torlavia", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
        }
    }

    /// <summary>
    /// Modal folder picker; Sor reads Klasor and Kisayol only after ShowDialog returns OK.
    /// </summary>
    internal class KurulumPenceresi : Form
    {
        private readonly TextBox yol = new TextBox();
        private readonly CheckBox kisayol = new CheckBox();
        /// <summary>
        /// Trimmed so spaces around a typed path do not reach the rooted-path check or YasakYer.
        /// </summary>
        public string Klasor { get { return yol.Text.Trim(); } }
        public bool Kisayol { get { return kisayol.Checked; } }

        public KurulumPenceresi(string varsayilan)
        {
            Text = "Torlavia Kurulum";
            FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false;
            StartPosition = FormStartPosition.CenterScreen; ClientSize = new Size(520, 200);
            BackColor = Color.FromArgb(18, 16, 24); ForeColor = Color.FromArgb(235, 230, 220);
            Font = new Font("Segoe UI", 10f);
            // If the icon cannot be extracted, the form keeps its default icon.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            Label baslik = new Label { Text = "Torlavia nereye kurulsun?", Font = new Font("Segoe UI", 13f, FontStyle.Bold), ForeColor = Color.FromArgb(232, 190, 110), AutoSize = true, Location = new Point(20, 16) };
            Label bilgi = new Label { Text = "Oyun dosyaları (yaklaşık 3,6 GB) bu klasöre indirilecek.", AutoSize = true, Location = new Point(22, 52) };

            yol.Text = varsayilan; yol.Location = new Point(22, 84); yol.Width = 360;
            yol.BackColor = Color.FromArgb(30, 28, 38); yol.ForeColor = Color.White; yol.BorderStyle = BorderStyle.FixedSingle;
            Button degistir = new Button { Text = "Değiştir...", Location = new Point(392, 82), Width = 106, Height = 28, FlatStyle = FlatStyle.Flat };
            degistir.Click += delegate
            {
                using (FolderBrowserDialog f = new FolderBrowserDialog())
                {
                    f.Description = "Torlavia'nin kurulacağı klasörü seç";
                    f.ShowNewFolderButton = true;
                    if (f.ShowDialog(this) == DialogResult.OK) yol.Text = f.SelectedPath;
                }
            };
            kisayol.Text = "Masaüstüne kısayol oluştur"; kisayol.Checked = true; kisayol.AutoSize = true; kisayol.Location = new Point(22, 122);

            Button kur = new Button { Text = "KUR", Location = new Point(300, 152), Width = 98, Height = 32, FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(150, 20, 28) };
            // Vazgeç carries Cancel itself, so pressing it or Escape makes Sor return null.
            Button vaz = new Button { Text = "Vazgeç", Location = new Point(404, 152), Width = 94, Height = 32, FlatStyle = FlatStyle.Flat, DialogResult = DialogResult.Cancel };
            Controls.AddRange(new Control[] { baslik, bilgi, yol, degistir, kisayol, kur, vaz });
            AcceptButton = kur; CancelButton = vaz;
            kur.Click += delegate
            {
                // Blank or relative paths are refused; setting DialogResult to None keeps the
                // dialog open so the user can correct the entry.
                if (string.IsNullOrWhiteSpace(Klasor) || !Path.IsPathRooted(Klasor))
                {
                    MessageBox.Show(this, "Geçerli bir klasör seç.", "Torlavia");
                    DialogResult = DialogResult.None;
                }
                // Mono, düğmenin kendi DialogResult'ı ile pencereyi hemen kapatır; bu yüzden burada verilir.
                else DialogResult = DialogResult.OK;
            };
        }
    }

    // Masaüstü kısayolu: COM ile .lnk yazılır; başarısız olursa sessizce geçilir.
    internal static class Kisayol
    {
        /// <summary>
        /// Writes Torlavia.lnk to the current user's desktop, pointing at hedef with hedef's first
        /// icon and the given working folder. Every COM or IO error is swallowed, so setup goes on
        /// without a shortcut.
        /// </summary>
        public static void Olustur(string hedef, string calismaDizini)
        {
            try
            {
                IShellLinkW k = (IShellLinkW)new ShellLink();
                k.SetPath(hedef);
                k.SetWorkingDirectory(calismaDizini);
                k.SetDescription("Torlavia");
                k.SetIconLocation(hedef, 0);
                string masa = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                ((System.Runtime.InteropServices.ComTypes.IPersistFile)k).Save(Path.Combine(masa, "Torlavia.lnk"), false);
            }
            catch { }
        }

        [System.Runtime.InteropServices.ComImport]
        [System.Runtime.InteropServices.Guid("00021401-0000-0000-C000-000000000046")]
        [System.Runtime.InteropServices.ClassInterface(System.Runtime.InteropServices.ClassInterfaceType.None)]
        private class ShellLink { }

        /// <summary>
        /// COM calls these members by vtable slot in declaration order, so every member must stay
        /// in exactly this order even though few are used; removing or reordering one would call
        /// the wrong native method.
        /// </summary>
        [System.Runtime.InteropServices.ComImport]
        [System.Runtime.InteropServices.InterfaceType(System.Runtime.InteropServices.ComInterfaceType.InterfaceIsIUnknown)]
        [System.Runtime.InteropServices.Guid("000214F9-0000-0000-C000-000000000046")]
        private interface IShellLinkW
        {
            void GetPath([System.Runtime.InteropServices.Out, System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)] System.Text.StringBuilder f, int c, IntPtr fd, int fl);
            void GetIDList(out IntPtr p); void SetIDList(IntPtr p);
            void GetDescription([System.Runtime.InteropServices.Out, System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)] System.Text.StringBuilder n, int c);
            void SetDescription([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)] string n);
            void GetWorkingDirectory([System.Runtime.InteropServices.Out, System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)] System.Text.StringBuilder d, int c);
            void SetWorkingDirectory([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)] string d);
            void GetArguments([System.Runtime.InteropServices.Out, System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)] System.Text.StringBuilder a, int c);
            void SetArguments([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)] string a);
            void GetHotkey(out short h); void SetHotkey(short h); void GetShowCmd(out int s); void SetShowCmd(int s);
            void GetIconLocation([System.Runtime.InteropServices.Out, System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)] System.Text.StringBuilder p, int c, out int i);
            void SetIconLocation([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)] string p, int i);
            void SetRelativePath([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)] string p, int r);
            void Resolve(IntPtr h, int f);
            void SetPath([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)] string f);
        }
    }
}
