/*
 * Runs Esitleyici end to end on disk: each test builds a game folder holding a 150000-byte random
 * pack and config.cfg, publishes it with YamaYapici into "agac", then installs into "kurulu"
 * through KlasorKaynagi and checks files, progress totals, manifest rejection, repair and
 * cancellation; the last test covers HttpKaynagi base fallback. Yayinla has to run before
 * ManifestAl, since it writes the tree and returns the modulus used as the public key.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;
using Xunit;

namespace PriraZo.Testler
{
    // Yama ağaçlarını yerine geçen sunucu (stubs/YamaYapici) kendi anahtarıyla yapar; testler
    // o anahtarı Esitleyici'ye kendileri verir, başlatıcı yalnız yerleşik anahtara güvenir.
    public class EsitleyiciTestleri
    {
        /// <summary>
        /// A new random root per instance; xUnit builds a new instance for every test, so tests do
        /// not share folders.
        /// </summary>
        private readonly string kok = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        private readonly string oyun, kurulu;
        /// <summary>
        /// With 65536-byte parts this splits into 65536, 65536 and 18928 bytes, so byte 70000 lies
        /// in the second part.
        /// </summary>
        private readonly byte[] pak = new byte[150000];
        private Durum son;
        private string modul;

        public EsitleyiciTestleri()
        {
            oyun = Path.Combine(kok, "oyun");
            kurulu = Path.Combine(kok, "kurulu");
            Directory.CreateDirectory(Path.Combine(oyun, "pack"));
            Directory.CreateDirectory(kurulu);
            new Random(7).NextBytes(pak);
            File.WriteAllBytes(Path.Combine(oyun, "pack", "root.epk"), pak);
            File.WriteAllText(Path.Combine(oyun, "config.cfg"), "ilk");
        }

        /// <summary>
        /// Rewrites ek.txt and the tree in the same "agac" folder on each call, so the key file
        /// kept beside it is reused and the modulus stays the same within a test; the exponent
        /// bytes 1,0,1 read as 65537 big-endian.
        /// </summary>
        private Esitleyici Yayinla(int surum, string ek = "")
        {
            string ekDosyasi = Path.Combine(kok, "ek.txt");
            File.WriteAllText(ekDosyasi, ek);
            string agac = Path.Combine(kok, "agac");
            modul = YamaYapici.Program.Yap(oyun, agac, surum, ekDosyasi);
            var anahtar = new RSAParameters { Modulus = Convert.FromBase64String(modul), Exponent = new byte[] { 1, 0, 1 } };
            var e = new Esitleyici(kurulu, new KlasorKaynagi(agac), anahtar);
            e.Bildir = d => son = d;
            return e;
        }

        private string Kurulu(string yol)
        {
            return Path.Combine(kurulu, yol);
        }

        [Fact]
        public void BosKlasoreHerDosyaKurulur()
        {
            Esitleyici e = Yayinla(3);
            Manifest m = e.ManifestAl();
            e.Uygula(e.PlanYap(m, false));
            Assert.Equal(pak, File.ReadAllBytes(Kurulu("pack/root.epk")));
            Assert.Equal("ilk", File.ReadAllText(Kurulu("config.cfg")));
            Assert.Equal("3", File.ReadAllText(Kurulu(Esitleyici.SurumDosyasi)));
            Assert.True(File.Exists(Kurulu(Esitleyici.DizinDosyasi)));
            Assert.Empty(e.PlanYap(m, false).Isler);
        }

        [Fact]
        public void YeniSurumdeYalnizDegisenParcaIner()
        {
            // config.cfg is marked T here and again in version 2, so the player's later edit has
            // to survive the update.
            Esitleyici e = Yayinla(1, "T\tconfig.cfg");
            e.Uygula(e.PlanYap(e.ManifestAl(), false));
            File.WriteAllText(Kurulu("config.cfg"), "oyuncunun");
            File.WriteAllText(Kurulu("eski.dll"), "x");

            // Flipping byte 70000 changes only the second part's digest; version 2 also lists
            // eski.dll for deletion (S) and the screenshot folder for creation (K).
            pak[70000] ^= 0xff;
            File.WriteAllBytes(Path.Combine(oyun, "pack", "root.epk"), pak);
            File.WriteAllText(Path.Combine(oyun, "config.cfg"), "yeni");
            e = Yayinla(2, "T\tconfig.cfg\nS\teski.dll\nK\tscreenshot");
            Manifest m = e.ManifestAl();
            e.Uygula(e.PlanYap(m, false));

            Dosya d = m.Dosyalar.Single(x => x.Yol == "pack/root.epk");
            Assert.Equal(3, d.Parcalar.Count);
            // The whole download equals the second part's compressed size, showing the first and
            // third parts were taken from the installed file.
            Assert.Equal(d.Parcalar[1].GzBoy, son.Indirilen);
            Assert.Equal(pak, File.ReadAllBytes(Kurulu("pack/root.epk")));
            Assert.Equal("oyuncunun", File.ReadAllText(Kurulu("config.cfg")));
            Assert.False(File.Exists(Kurulu("eski.dll")));
            Assert.True(Directory.Exists(Kurulu("screenshot")));
        }

        [Fact]
        public void ImzasiTutmayanYaDaEskiListeReddedilir()
        {
            Esitleyici e = Yayinla(4);
            string liste = Path.Combine(kok, "agac", "guncel", "manifest.txt");
            // Changing the version after signing leaves the signature covering different bytes.
            File.WriteAllText(liste, File.ReadAllText(liste).Replace("SURUM\t4", "SURUM\t9"));
            Assert.Contains("imzası tutmuyor", Assert.Throws<YamaHatasi>(() => e.ManifestAl()).Message);

            // Başlatıcıya verilen --anahtar yerleşik anahtarın yerine geçmez.
            Yayinla(4);
            Program.Argumanlar = new[] { "--anahtar", modul };
            e = new Esitleyici(kurulu, new KlasorKaynagi(Path.Combine(kok, "agac")), Anahtar.Parametreler);
            Assert.Contains("imzası tutmuyor", Assert.Throws<YamaHatasi>(() => e.ManifestAl()).Message);

            e = Yayinla(4);
            File.WriteAllText(Kurulu(Esitleyici.SurumDosyasi), "5");
            Assert.Contains("eski görünüyor", Assert.Throws<YamaHatasi>(() => e.ManifestAl()).Message);
        }

        [Fact]
        public void OnarimOnbellegeBakmadanHerDosyayiOzetler()
        {
            Esitleyici e = Yayinla(1);
            Manifest m = e.ManifestAl();
            e.Uygula(e.PlanYap(m, false));

            // Mono zamanı mikrosaniyeye yuvarlar; önbellek tam saniyeli bir zamanla yeniden yazılır.
            string yol = Kurulu("pack/root.epk");
            var zaman = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            File.SetLastWriteTimeUtc(yol, zaman);
            // This plan runs before the byte changes so the cache records the good file's digest
            // under the whole-second time.
            Assert.Empty(e.PlanYap(m, false).Isler);
            // Overwrites only the first byte, so the length stays 150000; with the time restored,
            // the next normal plan still finds nothing, and only the repair plan, which rehashes
            // every file, lists it.
            using (var fs = new FileStream(yol, FileMode.Open, FileAccess.Write))
                fs.WriteByte((byte)(pak[0] ^ 0xff));
            File.SetLastWriteTimeUtc(yol, zaman);

            Assert.Empty(e.PlanYap(m, false).Isler);
            Plan onarim = e.PlanYap(m, true);
            Assert.Equal("pack/root.epk", onarim.Isler.Single().D.Yol);
            e.Uygula(onarim);
            Assert.Equal(pak, File.ReadAllBytes(yol));
        }

        [Fact]
        public void DurduruluncaYarimDosyaKalmazVeTekrarDenenir()
        {
            Esitleyici e = Yayinla(1);
            bool iptal = false;
            // Cancellation is requested as soon as any downloaded bytes are reported, so Uygula
            // stops after a transfer has begun.
            e.Bildir = d => { if (d.Indirilen > 0) iptal = true; };
            e.IptalMi = () => iptal;
            Manifest m = e.ManifestAl();
            Assert.Equal("İşlem durduruldu.", Assert.Throws<YamaHatasi>(() => e.Uygula(e.PlanYap(m, false))).Message);
            // No temporary file may remain anywhere under kurulu, and a rebuilt plan must then
            // apply to completion.
            Assert.Empty(Directory.GetFiles(kurulu, "*" + Esitleyici.GeciciUzanti, SearchOption.AllDirectories));

            e.IptalMi = () => false;
            e.Uygula(e.PlanYap(m, false));
            Assert.Equal(pak, File.ReadAllBytes(Kurulu("pack/root.epk")));
        }

        private static int BosPort()
        {
            // Port 0 lets the system pick a free port; it is released at once, so the dead base
            // below has no listener.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        [Fact]
        public void HttpKaynagiOlmeyenTabandanCalisanaGecer()
        {
            string canli = "http://127.0.0.1:" + BosPort() + "/", olu = "http://127.0.0.1:" + BosPort() + "/";
            using (var sunucu = new HttpListener())
            {
                sunucu.Prefixes.Add(canli);
                sunucu.Start();
                new Thread(() =>
                {
                    try
                    {
                        // Answers every request with zero bytes, 5000 for /buyuk and 100
                        // otherwise; the loop ends when disposing the listener makes GetContext
                        // throw, which the catch swallows.
                        while (true)
                        {
                            HttpListenerContext c = sunucu.GetContext();
                            byte[] govde = new byte[c.Request.Url.AbsolutePath == "/buyuk" ? 5000 : 100];
                            c.Response.ContentLength64 = govde.Length;
                            c.Response.OutputStream.Write(govde, 0, govde.Length);
                            c.Response.Close();
                        }
                    }
                    catch { }
                }) { IsBackground = true }.Start();

                // The dead base is listed first, so the manifest read must fall through to the
                // live one, which Ad then reports.
                var k = new HttpKaynagi(new[] { olu, canli });
                Assert.Equal(100, k.Oku("guncel/manifest.txt", 1000, true).Length);
                Assert.Equal(canli, k.Ad);
                // With the same 1000 passed, a 5000-byte reply makes Oku throw, while the 100-byte
                // reply above was accepted.
                Assert.Throws<YamaHatasi>(() => k.Oku("buyuk", 1000, false));
            }
        }
    }
}
