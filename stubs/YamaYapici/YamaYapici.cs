// YERİNE GEÇEN ARAÇ: oyunun yama sunucusu burada yok; bu küçük program onun yerine, bir oyun
// klasöründen başlatıcının okuduğu yama ağacını yapar (guncel/manifest.txt, guncel/manifest.imza,
// d/<ilk iki hane>/<sha>.gz). Başlatıcının okuduklarından (Manifest.Coz, Esitleyici.ManifestAl,
// ParcaIndir) yazıldı. Sunmak için kod gerekmez:
//   python3 -m http.server PORT --bind 127.0.0.1 --directory <çıkış klasörü>
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;

namespace YamaYapici
{
    public static class Program
    {
        private const int ParcaBoyu = 65536;

        public static int Main(string[] args)
        {
            if (args.Length < 3)
            {
                Console.Error.WriteLine("Kullanım: YamaYapici <oyun klasörü> <çıkış klasörü> <sürüm> [ek satırlar dosyası]");
                return 2;
            }
            Console.WriteLine(Yap(args[0], args[1], int.Parse(args[2]), args.Length > 3 ? args[3] : null));
            return 0;
        }

        // Ağacı yapar ve açık anahtarın modülünü base64 olarak döndürür (testler onu Esitleyici'ye verir).
        public static string Yap(string oyun, string cikis, int surum, string ekDosyasi)
        {
            oyun = Path.GetFullPath(oyun).TrimEnd(Path.DirectorySeparatorChar);
            cikis = Path.GetFullPath(cikis).TrimEnd(Path.DirectorySeparatorChar);
            var m = new StringBuilder("MYTH2YAMA\t1\nSURUM\t" + surum + "\nP\t" + ParcaBoyu + "\n");
            // Ek satırlar olduğu gibi listeye geçer; yalnız "T<tab>yol" o dosyayı bir kez kurulan yapar.
            var birKez = new HashSet<string>();
            if (ekDosyasi != null)
                foreach (string satir in File.ReadAllLines(ekDosyasi))
                {
                    if (satir.StartsWith("T\t")) birKez.Add(satir.Substring(2));
                    else m.Append(satir).Append('\n');
                }

            string[] dosyalar = Directory.GetFiles(oyun, "*", SearchOption.AllDirectories);
            Array.Sort(dosyalar, StringComparer.Ordinal);
            foreach (string f in dosyalar)
            {
                string yol = f.Substring(oyun.Length + 1).Replace(Path.DirectorySeparatorChar, '/');
                char tur = yol == "Torlavia.exe" ? 'B' : birKez.Contains(yol) ? 'T' : 'N';
                var parcalar = new StringBuilder();
                int adet = 0;
                using (var okuyucu = new BinaryReader(File.OpenRead(f)))
                using (SHA256 tum = SHA256.Create())
                {
                    byte[] parca;
                    while ((parca = okuyucu.ReadBytes(ParcaBoyu)).Length > 0)
                    {
                        tum.TransformBlock(parca, 0, parca.Length, null, 0);
                        string sha = Hex(SHA256.Create().ComputeHash(parca));
                        string gz = Path.Combine(cikis, "d", sha.Substring(0, 2), sha + ".gz");
                        Directory.CreateDirectory(Path.GetDirectoryName(gz));
                        using (var yaz = new GZipStream(File.Create(gz), CompressionLevel.Optimal))
                            yaz.Write(parca, 0, parca.Length);
                        parcalar.Append("C\t" + sha + "\t" + parca.Length + "\t" + new FileInfo(gz).Length + "\n");
                        adet++;
                    }
                    tum.TransformFinalBlock(new byte[0], 0, 0);
                    m.Append("D\t" + tur + "\t" + yol + "\t" + okuyucu.BaseStream.Length + "\t" + Hex(tum.Hash) + "\t" + adet + "\n").Append(parcalar);
                }
            }
            m.Append("SON\n");

            // Anahtar çifti ilk kullanımda yapılır, çıkış klasörünün yanında (içinde değil) saklanır.
            string anahtarYolu = cikis + ".anahtar";
            using (var rsa = new RSACryptoServiceProvider(2048))
            {
                if (File.Exists(anahtarYolu))
                    rsa.FromXmlString(File.ReadAllText(anahtarYolu));
                else
                    File.WriteAllText(anahtarYolu, rsa.ToXmlString(true));
                byte[] liste = new UTF8Encoding(false).GetBytes(m.ToString());
                Directory.CreateDirectory(Path.Combine(cikis, "guncel"));
                File.WriteAllBytes(Path.Combine(cikis, "guncel", "manifest.txt"), liste);
                File.WriteAllBytes(Path.Combine(cikis, "guncel", "manifest.imza"),
                    rsa.SignData(liste, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
                return Convert.ToBase64String(rsa.ExportParameters(false).Modulus);
            }
        }

        private static string Hex(byte[] b)
        {
            return BitConverter.ToString(b).Replace("-", "").ToLowerInvariant();
        }
    }
}
