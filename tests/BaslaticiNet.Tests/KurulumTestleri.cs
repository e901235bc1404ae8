using System.IO;
using Xunit;

namespace PriraZo.Testler
{
    public class KurulumTestleri
    {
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
            Assert.True(Kurulum.BuraUygun(Klasor("Torlavia.exe")));
            Assert.True(Kurulum.BuraUygun(Klasor("Torlavia.exe", "metin2client.exe", "config.cfg")));
            Assert.False(Kurulum.BuraUygun(Klasor("Torlavia.exe", "belge.txt")));
            string altKlasorlu = Klasor("Torlavia.exe");
            Directory.CreateDirectory(Path.Combine(altKlasorlu, "alt"));
            Assert.False(Kurulum.BuraUygun(altKlasorlu));
        }

        [Fact]
        public void ArgMetniArgumanlariTirnaklaAktarir()
        {
            Assert.Equal("\"--kaynak\" \"C:\\yama klasoru\"",
                Program.ArgMetni(new[] { "--kaynak", "C:\\yama \"klasoru\"", "--guncellendi" }, "--guncellendi"));
        }
    }
}
