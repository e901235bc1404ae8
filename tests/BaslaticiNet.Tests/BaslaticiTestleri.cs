/*
 * Checks three launcher helpers against real temporary folders: which folders Kurulum.BuraUygun
 * accepts for an install, when Kendini decides the launcher must replace itself and what
 * EskiyiTemizle removes, and how Program.ArgMetni rebuilds a command line.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace PriraZo.Testler
{
    public class BaslaticiTestleri
    {
        /// <summary>
        /// Makes a fresh randomly named folder under the temp path and writes each named file with
        /// the text "x"; the tests never remove these folders.
        /// </summary>
        private static string Klasor(params string[] dosyalar)
        {
            string d = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(d);
            foreach (string f in dosyalar)
                File.WriteAllText(Path.Combine(d, f), "x");
            return d;
        }

        [Fact]
        public void BuraUygunYalnizBosKlasorYaDaOyunKlasoru()
        {
            // The executable alone, or with other game files, is accepted; one unrelated file or
            // any subfolder makes the folder unsuitable.
            Assert.True(Kurulum.BuraUygun(Klasor("Torlavia.exe")));
            Assert.True(Kurulum.BuraUygun(Klasor("Torlavia.exe", "metin2client.exe", "config.cfg")));
            Assert.False(Kurulum.BuraUygun(Klasor("Torlavia.exe", "belge.txt")));
            string altKlasorlu = Klasor("Torlavia.exe");
            Directory.CreateDirectory(Path.Combine(altKlasorlu, "alt"));
            Assert.False(Kurulum.BuraUygun(altKlasorlu));
        }

        [Fact]
        public void KendiniYalnizFarkliBGirdisindeGuncellenirVeArtiklariTemizler()
        {
            var m = new Manifest();
            // An empty manifest never asks for an update, and neither does a B entry whose digest
            // equals the running executable's; a digest of 64 zeros does.
            Assert.False(Kendini.GuncellemeGerekli(m, null));
            m.Dosyalar.Add(new Dosya { Tur = 'B', Sha = Esitleyici.DosyaOzeti(Application.ExecutablePath) });
            Assert.False(Kendini.GuncellemeGerekli(m, null));
            m.Dosyalar[0].Sha = new string('0', 64);
            Assert.True(Kendini.GuncellemeGerekli(m, null));

            string d = Klasor("Torlavia.exe", "Torlavia.exe.eski", "Torlavia.exe.eski42", "Torlavia.exe.yeni");
            // Leftover .eski, .eski42 and .yeni copies beside the given executable are deleted,
            // and the executable itself stays.
            Kendini.EskiyiTemizle(Path.Combine(d, "Torlavia.exe"));
            Assert.Equal(new[] { "Torlavia.exe" }, Directory.GetFiles(d).Select(Path.GetFileName));
        }

        [Fact]
        public void ArgMetniArgumanlariTirnaklaAktarir()
        {
            // The argument named as the second parameter is dropped and the rest are quoted with
            // inner quotes removed, so C:\yama "klasoru" becomes "C:\yama klasoru".
            Assert.Equal("\"--kaynak\" \"C:\\yama klasoru\"",
                Program.ArgMetni(new[] { "--kaynak", "C:\\yama \"klasoru\"", "--guncellendi" }, "--guncellendi"));
        }
    }
}
