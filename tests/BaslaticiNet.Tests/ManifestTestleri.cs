/*
 * Checks that Manifest.Coz reads every field of a well-formed list and rejects damaged ones with a
 * telling message, and that YolDenetle refuses unsafe paths. Each bad case is the good text Iyi
 * with one substring replaced.
 */
using System;
using System.Text;
using Xunit;

namespace PriraZo.Testler
{
    public class ManifestTestleri
    {
        private static readonly string A = new string('a', 64), B = new string('b', 64), C = new string('c', 64), D = new string('d', 64);

        /// <summary>
        /// pack/a.eix is 70000 bytes in two parts, 65536 + 4464; ayar.cfg has zero bytes and zero
        /// parts; HABER is base64 of UTF-8 text containing a newline, and AYAR "-" reads as an
        /// empty string.
        /// </summary>
        private static readonly string Iyi =
            "MYTH2YAMA\t1\nSURUM\t7\nTARIH\t10.12.2026\nSITE\thttps://site.example/\nDISCORD\thttps://discord.example/\n"
            + "HABER\t" + Convert.ToBase64String(Encoding.UTF8.GetBytes("Yeni yama\nİyi oyunlar")) + "\n"
            + "OYUN\tbin/metin2client.exe\nAYAR\t-\nP\t65536\n"
            + "D\tN\tpack/a.eix\t70000\t" + A + "\t2\nC\t" + B + "\t65536\t100\nC\t" + C + "\t4464\t50\n"
            + "D\tT\tayar.cfg\t0\t" + D + "\t0\n"
            + "S\teski.dll\nK\tscreenshot\nSON\n";

        private static Manifest Coz(string metin)
        {
            return Manifest.Coz(Encoding.UTF8.GetBytes(metin));
        }

        [Fact]
        public void IyiListeHerSatiriOkunur()
        {
            Manifest m = Coz(Iyi);
            Assert.Equal(7, m.Surum);
            Assert.Equal("10.12.2026", m.Tarih);
            Assert.Equal("https://site.example/", m.Site);
            Assert.Equal("https://discord.example/", m.Discord);
            Assert.Equal("Yeni yama\nİyi oyunlar", m.Haber);
            Assert.Equal("bin/metin2client.exe", m.Oyun);
            Assert.Equal("", m.Ayar);
            Assert.Equal(65536, m.ParcaBoyu);
            Assert.Equal(2, m.Dosyalar.Count);
            Dosya a = m.Dosyalar[0];
            Assert.Equal('N', a.Tur);
            Assert.Equal("pack/a.eix", a.Yol);
            Assert.Equal(70000, a.Boyut);
            Assert.Equal(new[] { B, C }, a.Parcalar.ConvertAll(p => p.Sha));
            Assert.Equal(4464, a.Parcalar[1].Boy);
            Assert.Equal(50, a.Parcalar[1].GzBoy);
            Assert.Equal('T', m.Dosyalar[1].Tur);
            Assert.Equal(new[] { "eski.dll" }, m.Silinecek);
            Assert.Equal(new[] { "screenshot" }, m.Klasorler);
        }

        /// <summary>
        /// Cases in order: an unknown header version, no P line, a file digest starting with x, 3
        /// parts claimed for 2 C lines, a last part making the sizes sum to 69996, no SON, and
        /// ayar.cfg renamed to PACK/A.EIX, a duplicate differing only in case.
        /// </summary>
        [Theory]
        [InlineData("MYTH2YAMA\t1", "MYTH2YAMA\t2", "tanınmadı")]
        [InlineData("P\t65536\n", "", "P yok")]
        [InlineData("70000\t" + "a", "70000\t" + "x", "özet")]
        [InlineData("\t2\nC", "\t3\nC", "parça sayısı")]
        [InlineData("\t4464\t", "\t4460\t", "boyut tutmuyor")]
        [InlineData("SON\n", "", "yarım indi")]
        [InlineData("ayar.cfg", "PACK/A.EIX", "aynı dosya iki kez")]
        public void BozukListeReddedilir(string eski, string yeni, string ileti)
        {
            string metin = Iyi.Replace(eski, yeni);
            // Guards against a replacement that matched nothing and so would test the good list.
            Assert.NotEqual(Iyi, metin);
            YamaHatasi h = Assert.Throws<YamaHatasi>(() => Coz(metin));
            Assert.Contains(ileti, h.Message);
        }

        [Theory]
        [InlineData("a/../b")]
        [InlineData("CON")]
        [InlineData("pack/com1.txt")]
        [InlineData("a/b.")]
        [InlineData("/a")]
        [InlineData("a/")]
        [InlineData("a\\b")]
        public void YasakYolReddedilir(string yol)
        {
            // Rejected: a parent segment, the device names CON and com1 even inside a folder and
            // with an extension, a trailing dot, a leading or trailing slash, and a backslash.
            Assert.Throws<YamaHatasi>(() => Manifest.YolDenetle(yol));
        }
    }
}
