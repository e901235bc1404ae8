/*
 * A Windows Forms launcher window that checks, updates or repairs the game files on a background
 * thread and then starts the game. Showing the window calls Baslat, which resets the flags and
 * starts a thread running Calis. Calis fetches the manifest, shows the news, may update the
 * launcher itself, plans the work, checks free disk space and applies the plan, then hands the
 * outcome to Bitti on the UI thread. Progress arrives through DurumGoster and is marshalled with
 * BeginInvoke. The main button stops a run, retries, or plays, depending on calisiyor and hazir.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace PriraZo
{
    // Ana pencere: haberleri gösterir, oyunu günceller ya da onarır ve oyunu başlatır.
    internal class AnaPencere : Form
    {
        private readonly string dizin;
        private readonly Esitleyici esitleyici;
        private readonly Label tarih = new Label();
        private readonly TextBox haber = new TextBox();
        private readonly LinkLabel site = new LinkLabel();
        private readonly LinkLabel discord = new LinkLabel();
        private readonly Label durumYazisi = new Label();
        private readonly ProgressBar cubuk = new ProgressBar();
        private readonly Button ana = new Button();
        private readonly Button onar = new Button();
        private readonly Button ayar = new Button();
        private Manifest manifest;
        /// <summary>
        /// These two flags are read off the UI thread, through IptalMi and DurumGoster, while the
        /// UI thread writes them, so they are volatile.
        /// </summary>
        private volatile bool iptal, indiriliyor;
        /// <summary>
        /// These three flags are touched only on the UI thread; hazir set means the last run
        /// succeeded and the main button launches the game.
        /// </summary>
        private bool calisiyor, hazir, kapanacak;

        public AnaPencere(string dizin, YamaKaynagi kaynak)
        {
            this.dizin = dizin;
            // Progress reports are routed to DurumGoster, and cancellation is polled through the
            // iptal flag.
            esitleyici = new Esitleyici(dizin, kaynak, Anahtar.Parametreler);
            esitleyici.Bildir = DurumGoster;
            esitleyici.IptalMi = () => iptal;

            Text = "Torlavia";
            FormBorderStyle = FormBorderStyle.FixedSingle; MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen; ClientSize = new Size(640, 420);
            BackColor = Color.FromArgb(18, 16, 24); ForeColor = Color.FromArgb(235, 230, 220);
            Font = new Font("Segoe UI", 10f);
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            Color altin = Color.FromArgb(232, 190, 110);
            Label baslik = new Label { Text = "TORLAVIA", Font = new Font("Segoe UI", 18f, FontStyle.Bold), ForeColor = altin, AutoSize = true, Location = new Point(20, 12) };
            Label surum = new Label { Text = "Başlatıcı " + Surumler.Baslatici, AutoSize = true, Location = new Point(520, 24) };
            tarih.AutoSize = true; tarih.Location = new Point(22, 56);
            haber.Multiline = true; haber.ReadOnly = true; haber.ScrollBars = ScrollBars.Vertical;
            haber.Location = new Point(22, 82); haber.Size = new Size(596, 176);
            haber.BackColor = Color.FromArgb(30, 28, 38); haber.ForeColor = Color.White; haber.BorderStyle = BorderStyle.FixedSingle;
            site.Text = "Web sitesi"; site.Location = new Point(22, 266); site.AutoSize = true; site.LinkColor = altin; site.Visible = false;
            discord.Text = "Discord"; discord.Location = new Point(140, 266); discord.AutoSize = true; discord.LinkColor = altin; discord.Visible = false;
            durumYazisi.Location = new Point(22, 292); durumYazisi.Size = new Size(596, 44); durumYazisi.AutoEllipsis = true;
            cubuk.Location = new Point(22, 340); cubuk.Size = new Size(596, 18); cubuk.Maximum = 1000;

            onar.Text = "Onar"; onar.Location = new Point(22, 372); onar.Width = 94; onar.Height = 34; onar.FlatStyle = FlatStyle.Flat;
            ayar.Text = "Ayarlar"; ayar.Location = new Point(122, 372); ayar.Width = 94; ayar.Height = 34; ayar.FlatStyle = FlatStyle.Flat; ayar.Visible = false;
            ana.Location = new Point(470, 372); ana.Width = 148; ana.Height = 34; ana.FlatStyle = FlatStyle.Flat;
            ana.BackColor = Color.FromArgb(150, 20, 28); ana.Font = new Font("Segoe UI", 11f, FontStyle.Bold);
            Controls.AddRange(new Control[] { baslik, surum, tarih, haber, site, discord, durumYazisi, cubuk, onar, ayar, ana });

            ana.Click += delegate
            {
                // Stopping disables the button until Bitti re-enables it; a successful launch
                // closes the launcher, a failed one leaves it open.
                if (calisiyor) { iptal = true; ana.Enabled = false; }
                else if (!hazir) Baslat(false);
                else if (Calistir(manifest.Oyun)) Close();
            };
            // Repair reruns the work with a full check; the button is disabled while a run is
            // active.
            onar.Click += delegate { Baslat(true); };
            ayar.Click += delegate { Calistir(manifest.Ayar); };
            site.LinkClicked += delegate { Ac(manifest.Site); };
            discord.LinkClicked += delegate { Ac(manifest.Discord); };
            // The first normal check starts automatically when the window appears.
            Shown += delegate { Baslat(false); };
            // İş sürerken kapatılırsa önce durdurulur; iş bitince pencere kapanır, yarım *.m2yeni kalmaz.
            FormClosing += (s, a) =>
            {
                if (!calisiyor) return;
                // Bitti later sees kapanacak and calls Close again, and since calisiyor is false
                // by then this handler lets the close proceed.
                iptal = true; kapanacak = true; a.Cancel = true;
            };
        }

        private void Baslat(bool tamKontrol)
        {
            // iptal is cleared so an earlier stop cannot cancel this run, and progress counts
            // files until the download phase begins.
            calisiyor = true; hazir = false; iptal = false; indiriliyor = false;
            ana.Text = "DURDUR"; ana.Enabled = true; onar.Enabled = false;
            // A background thread does not keep the process alive if the window closes while it
            // runs.
            new Thread(() => Calis(tamKontrol)) { IsBackground = true }.Start();
        }

        private void Calis(bool tamKontrol)
        {
            string hata = null;
            try
            {
                Manifest m = esitleyici.ManifestAl();
                // The news appears as soon as the manifest arrives, before planning, and the
                // manifest field is assigned on the UI thread.
                BeginInvoke((MethodInvoker)delegate { HaberGoster(m); });
                if (Kendini.GuncellemeGerekli(m, esitleyici))
                    Kendini.Guncelle(m, esitleyici);
                Plan plan = esitleyici.PlanYap(m, tamKontrol);
                // Needed space is new bytes plus temporary space, and the message rounds up to
                // whole MB. For example, 5,500,000 bytes gives 5 + 1 = 6 MB.
                long gerekli = plan.YeniYazilacak + plan.GeciciAlan;
                if (new DriveInfo(Path.GetPathRoot(Path.GetFullPath(dizin))).AvailableFreeSpace < gerekli)
                    throw new YamaHatasi("Diskte yeterli boş alan yok: en az " + (gerekli / (1024 * 1024) + 1) + " MB gerekli.");
                // From here on DurumGoster measures progress in downloaded bytes instead of
                // processed files.
                indiriliyor = true;
                esitleyici.Uygula(plan);
            }
            catch (Exception ex)
            {
                // Every failure becomes a message for the status line, so no exception escapes the
                // thread.
                hata = ex.Message;
            }
            // Bitti is queued on the UI thread whether the run succeeded or failed.
            BeginInvoke((MethodInvoker)delegate { Bitti(hata); });
        }

        private void Bitti(string hata)
        {
            calisiyor = false;
            // If a close was requested mid-run, the window closes now without updating its
            // controls.
            if (kapanacak) { Close(); return; }
            hazir = hata == null;
            ana.Text = hazir ? "OYNA" : "TEKRAR DENE"; ana.Enabled = true; onar.Enabled = true;
            if (hazir) cubuk.Value = cubuk.Maximum;
            else durumYazisi.Text = hata;
        }

        // Esitleyici'nin iş parçacığından gelir; pencereye aktarılır.
        private void DurumGoster(Durum d)
        {
            string metin = d.Metin;
            // The bar runs from 0 to 1000. The value is computed on the reporting thread, and the
            // delegate uses these captured copies.
            int deger = indiriliyor ? Oran(d.Indirilen, d.ToplamIndirilecek) : Oran(d.IslenenDosya, d.ToplamDosya);
            BeginInvoke((MethodInvoker)delegate { durumYazisi.Text = metin; cubuk.Value = deger; });
        }

        private static int Oran(long x, long toplam)
        {
            // For example, 3 of 8 gives 3000 / 8 = 375. Results are capped at 1000, and a zero
            // total yields 0.
            return toplam > 0 ? (int)Math.Min(1000, x * 1000 / toplam) : 0;
        }

        private void HaberGoster(Manifest m)
        {
            manifest = m;
            tarih.Text = m.Tarih;
            haber.Lines = m.Haber.Split('\n');
            // An empty string in the manifest keeps the related link or button hidden.
            site.Visible = m.Site != "";
            discord.Visible = m.Discord != "";
            ayar.Visible = m.Ayar != "";
        }

        private bool Calistir(string goreceli)
        {
            try
            {
                // The path is resolved against the game directory, and the game runs with that
                // directory as its working directory.
                Process.Start(new ProcessStartInfo(esitleyici.TamYol(goreceli)) { UseShellExecute = false, WorkingDirectory = dizin });
                return true;
            }
            catch (Exception ex)
            {
                // On failure the error is shown and false is returned, so the main button does not
                // close the window.
                durumYazisi.Text = ex.Message;
                return false;
            }
        }

        // Bağlantı sistemin tarayıcısıyla açılır; açılamazsa sessizce geçilir.
        private static void Ac(string adres)
        {
            try { Process.Start(adres); } catch { }
        }
    }
}
