/*
 * Starts the launcher: enables TLS 1.2 and sets HTTP connection limits, enforces a single running
 * instance through a named mutex, picks the patch source, and then either hands off to setup or
 * opens the main window. The Kilit mutex is shared with Kurulum.Tasi and Kendini.Guncelle, which
 * release it just before launching a replacement process with --guncellendi so that process can
 * take it over. Kendini swaps in a new launcher exe by renaming the running one to .eski, moving
 * the downloaded .yeni into place and restarting; EskiyiTemizle removes these leftovers on the
 * next start.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Windows.Forms;

namespace PriraZo
{
    // Torlavia Başlatıcısı: exe kendi klasöründe çalışır (taşınabilir).
    internal static class Program
    {
        /// <summary>
        /// Created owned in Main; any code that starts a successor process releases it first.
        /// </summary>
        public static Mutex Kilit;
        public static string[] Argumanlar = new string[0];

        [STAThread]
        private static void Main(string[] args)
        {
            Argumanlar = args;
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // Adds TLS 1.2 to the protocols already enabled; a failure here is ignored.
            try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; } catch { }
            ServicePointManager.DefaultConnectionLimit = 4;
            ServicePointManager.Expect100Continue = false;

            // ---- Tek örnek (mutex). Biz güncellenirken açılan başlatıcı bekler.
            bool yeni;
            Kilit = new Mutex(true, "PriraZo_Tek", out yeni);
            if (!yeni)
            {
                bool tamam = false;
                // A restarted instance (--guncellendi) waits up to 15 seconds for the previous one
                // to exit; a plain second launch checks once and gives up. An abandoned mutex,
                // left by a process that ended while holding it, counts as acquired.
                try { tamam = Kilit.WaitOne(args.Contains("--guncellendi") ? 15000 : 0); }
                catch (AbandonedMutexException) { tamam = true; }
                if (!tamam)
                {
                    MessageBox.Show("Torlavia Başlatıcı zaten açık.", "Torlavia", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
            }

            string self = Application.ExecutablePath;
            string dir = Path.GetDirectoryName(self);
            // Deletes .eski and .yeni files beside the exe; each failed deletion is ignored.
            Kendini.EskiyiTemizle(self);

            string tabanArg = ArgDegeri(args, "--taban");
            // --taban takes a comma-separated list of bases and replaces the defaults; --kaynak,
            // if present, overrides both with a folder source.
            YamaKaynagi kaynak = new HttpKaynagi(tabanArg != null ? tabanArg.Split(',') : Ayarlar.Tabanlar);
            string klasorArg = ArgDegeri(args, "--kaynak");
            if (klasorArg != null) kaynak = new KlasorKaynagi(klasorArg);

            // Bura uygun değilse (Program Files, kök dizin, dolu klasör…) yönlendir.
            if (!Kurulum.BuraUygun(dir))
            {
                string hedef = Kurulum.Sor(dir);
                if (hedef == null) return;
                // This instance ends whether or not Tasi succeeded; on failure Tasi has already
                // shown a warning.
                Kurulum.Tasi(self, hedef, args);
                return;
            }

            Application.Run(new AnaPencere(dir, kaynak));
            try { Kilit.ReleaseMutex(); } catch { }
        }

        public static string ArgDegeri(string[] a, string ad)
        {
            // Returns the token after the first exact match of ad, or null; a flag in last
            // position has no value and is ignored. Example: with --taban followed by a,b the
            // result is "a,b".
            for (int i = 0; i + 1 < a.Length; i++)
                if (a[i] == ad) return a[i + 1];
            return null;
        }

        /// <summary>
        /// Wraps each argument in quotes after stripping embedded quotes and drops exact matches in
        /// haric, producing a command line for a restarted exe.
        /// </summary>
        public static string ArgMetni(string[] a, params string[] haric)
        {
            List<string> l = new List<string>();
            for (int i = 0; i < a.Length; i++)
                if (!haric.Contains(a[i])) l.Add("\"" + a[i].Replace("\"", "") + "\"");
            return string.Join(" ", l);
        }
    }

    // ---------------------------------------------------------------
    // Kendini güncelleme: başlatıcının kendi .exe dosyası için.
    // ---------------------------------------------------------------
    internal static class Kendini
    {
        /// <summary>
        /// Digest of the running exe, computed once and reused by later GuncellemeGerekli calls.
        /// </summary>
        private static string ozet;

        private static Dosya BulB(Manifest m)
        {
            // The launcher's own entry is the first manifest file whose Tur is 'B'.
            return m.Dosyalar.FirstOrDefault(d => d.Tur == 'B');
        }

        public static bool GuncellemeGerekli(Manifest m, Esitleyici e)
        {
            Dosya b = BulB(m);
            if (b == null) return false;
            if (ozet == null) ozet = Esitleyici.DosyaOzeti(Application.ExecutablePath);
            // A digest differing from the entry's Sha means an update is needed; a manifest
            // without a 'B' entry never asks for one.
            return ozet != b.Sha;
        }

        public static void Guncelle(Manifest m, Esitleyici e)
        {
            Dosya b = BulB(m);
            string self = Application.ExecutablePath;
            string yeni = self + ".yeni";
            // Assumes GuncellemeGerekli found a 'B' entry. The new build is requested into a
            // sibling .yeni file so the running exe stays untouched until the swap.
            e.DosyaKur(b, null, null, yeni, m.ParcaBoyu);

            string eski = self + ".eski";
            // If a stale .eski cannot be deleted, a tick-suffixed name is used instead, which
            // EskiyiTemizle's .eski* pattern still matches.
            try { if (File.Exists(eski)) File.Delete(eski); }
            catch { eski = self + ".eski" + DateTime.Now.Ticks; }

            try
            {
                // .exe sadece yeniden adlandırılabilir; üzerine yazılıp silinemez.
                File.Move(self, eski);
                // If the new file cannot take the exe's name, the old exe is renamed back before
                // rethrowing, so a failed swap restores the original name.
                try { File.Move(yeni, self); }
                catch { File.Move(eski, self); throw; }
            }
            catch (Exception ex)
            {
                throw new YamaHatasi("Başlatıcı güncellenemedi: " + ex.Message, ex);
            }

            // Any earlier --guncellendi is dropped and one is appended, so the flag appears once;
            // Exit ends this process at once so the successor can take the mutex.
            try { Program.Kilit.ReleaseMutex(); } catch { }
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
                self, Program.ArgMetni(Program.Argumanlar, "--guncellendi") + " --guncellendi")
            { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(self) });
            Environment.Exit(0);
        }

        public static void EskiyiTemizle(string self)
        {
            try
            {
                string dir = Path.GetDirectoryName(self);
                string ad = Path.GetFileName(self);
                // Matches the exe's name followed by .eski and any suffix, covering the
                // tick-stamped names Guncelle may create.
                foreach (string f in Directory.GetFiles(dir, ad + ".eski*"))
                {
                    try { File.Delete(f); } catch { }
                }
                string yeni = self + ".yeni";
                if (File.Exists(yeni)) { try { File.Delete(yeni); } catch { } }
            }
            catch { }
        }
    }
}
