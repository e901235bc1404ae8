/*
 * Parses and validates the signed patch list: UTF-8 text with a fixed header line, tab-separated
 * records and an end marker. Coz walks the lines in order. After each file record it switches to
 * chunk mode until the stated number of chunk lines has been read. It throws YamaHatasi on each
 * structural or range fault it checks. Paths pass through YolDenetle and digests through
 * ShaDenetle before they are stored, so later code can join paths to the install root and compare
 * digests as plain strings.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace PriraZo
{
	/// <summary>
	/// guncel/manifest.txt dosyasının okunmuş hali: sunucuda olan her dosya,
	/// her parçasının özeti, boyu ve sıkıştırılmış boyu.
	/// </summary>
	public class Manifest
	{
		public int Surum;
		public string Tarih = "";
		public string Site = "";
		public string Discord = "";
		public string Haber = "";
		public string Oyun = "metin2client.exe";
		public string Ayar = "";
		/// <summary>
		/// Chunk size in bytes, taken from the P record. It stays zero until that record is read,
		/// and a D record before it is rejected.
		/// </summary>
		public int ParcaBoyu;
		public List<Dosya> Dosyalar = new List<Dosya>();
		public List<string> Silinecek = new List<string>();
		public List<string> Klasorler = new List<string>();

		/// <summary>
		/// Byte limit (16 MiB) the synchroniser passes to the source when fetching the manifest.
		/// </summary>
		public const int EnBuyukManifest = 16 * 1024 * 1024;

		public static Manifest Coz(byte[] veri)
		{
			var m = new Manifest();
			// The strict decoder throws on invalid UTF-8 instead of substituting characters. A
			// CRLF file keeps the \r on each line and so fails the header comparison.
			string[] satirlar = new UTF8Encoding(false, true).GetString(veri).Split('\n');
			if (satirlar.Length < 3 || satirlar[0] != "MYTH2YAMA\t1")
				throw new YamaHatasi("Yama listesi tanınmadı.");
			Dosya sonDosya = null;
			// Chunk lines still owed to the last D record. While this is above zero, every
			// non-empty line must be a chunk line.
			int kalanParca = 0;
			bool sonGordu = false;
			for (int i = 1; i < satirlar.Length; i++)
			{
				string s = satirlar[i];
				// Empty lines are skipped everywhere, so a trailing newline after SON is accepted.
				if (s.Length == 0)
					continue;
				if (sonGordu)
					throw new YamaHatasi("Yama listesi bozuk (SON'dan sonra satır).");
				string[] p = s.Split('\t');
				if (kalanParca > 0)
				{
					if (p[0] != "C" || p.Length != 4)
						throw new YamaHatasi("Yama listesi bozuk (parça).");
					var parca = new Parca
					{
						Sha = ShaDenetle(p[1]),
						Boy = SayiInt(p[2]),
						GzBoy = SayiInt(p[3])
					};
					// A chunk may not exceed the chunk size. Its compressed size may exceed it by
					// at most an eighth plus 64 KiB: with 1048576-byte chunks the cap is 1048576 +
					// 131072 + 65536 = 1245184.
					if (parca.Boy <= 0 || parca.Boy > m.ParcaBoyu
					    || parca.GzBoy <= 0 || parca.GzBoy > m.ParcaBoyu + m.ParcaBoyu / 8 + 65536)
						throw new YamaHatasi("Yama listesi bozuk (parça boyu).");
					sonDosya.Parcalar.Add(parca);
					kalanParca--;
					if (kalanParca == 0)
						ParcalariDenetle(sonDosya, m.ParcaBoyu);
					continue;
				}
				switch (p[0])
				{
					case "SURUM":
						m.Surum = SayiInt(p[1]);
						break;
					case "TARIH":
						m.Tarih = p[1];
						break;
					case "SITE":
						m.Site = p[1];
						break;
					case "DISCORD":
						m.Discord = p[1];
						break;
					case "HABER":
						// The news text arrives Base64-encoded, which lets it carry tabs and
						// newlines without breaking the line format.
						m.Haber = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(p[1]));
						break;
					case "OYUN":
						m.Oyun = YolDenetle(p[1]);
						break;
					case "AYAR":
						// A dash stands for no settings path.
						m.Ayar = p[1] == "-" ? "" : YolDenetle(p[1]);
						break;
					case "P":
						m.ParcaBoyu = SayiInt(p[1]);
						// The chunk size must lie between 64 KiB and 64 MiB.
						if (m.ParcaBoyu < 64 * 1024 || m.ParcaBoyu > 64 * 1024 * 1024)
							throw new YamaHatasi("Yama listesi bozuk (parça boyu).");
						break;
					case "D":
						// A file record needs exactly six fields and a one-letter type from N, T
						// or B.
						if (p.Length != 6 || p[1].Length != 1 || "NTB".IndexOf(p[1][0]) < 0)
							throw new YamaHatasi("Yama listesi bozuk (dosya).");
						if (m.ParcaBoyu == 0)
							throw new YamaHatasi("Yama listesi bozuk (P yok).");
						sonDosya = new Dosya
						{
							Tur = p[1][0],
							Yol = YolDenetle(p[2]),
							Boyut = SayiLong(p[3]),
							Sha = ShaDenetle(p[4])
						};
						kalanParca = SayiInt(p[5]);
						// The expected chunk count is size divided by chunk size, rounded up:
						// 2500000 bytes at 1048576 per chunk gives 3. An empty file has no chunks,
						// and so never reaches ParcalariDenetle.
						long beklenen = sonDosya.Boyut == 0
							? 0
							: (sonDosya.Boyut + m.ParcaBoyu - 1) / m.ParcaBoyu;
						if (kalanParca != beklenen)
							throw new YamaHatasi("Yama listesi bozuk (parça sayısı).");
						m.Dosyalar.Add(sonDosya);
						break;
					case "S":
						m.Silinecek.Add(YolDenetle(p[1]));
						break;
					case "K":
						m.Klasorler.Add(YolDenetle(p[1]));
						break;
					case "SON":
						sonGordu = true;
						break;
					// Unknown record types are ignored.
					default:
						break;
				}
			}
			// A missing SON, or an unfinished run of chunk lines, means the list was cut short.
			if (!sonGordu || kalanParca != 0)
				throw new YamaHatasi("Yama listesi yarım indi.");
			if (m.Surum <= 0)
				throw new YamaHatasi("Yama listesinde sürüm yok.");
			// Paths are compared ignoring case, so two entries that differ only in letter case,
			// which name the same file on Windows, are rejected.
			var gorulen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			foreach (Dosya d in m.Dosyalar)
				if (!gorulen.Add(d.Yol))
					throw new YamaHatasi("Yama listesinde aynı dosya iki kez: " + d.Yol);
			return m;
		}

		/// <summary>
		/// Every chunk but the last must be exactly the chunk size, and the sizes must add up to
		/// the file size. For 2500000 bytes at 1048576 that is 1048576, 1048576 and 402848.
		/// </summary>
		private static void ParcalariDenetle(Dosya d, int pb)
		{
			long toplam = 0;
			for (int k = 0; k < d.Parcalar.Count; k++)
			{
				if (k != d.Parcalar.Count - 1 && d.Parcalar[k].Boy != pb)
					throw new YamaHatasi("Yama listesi bozuk (parça düzeni).");
				toplam += d.Parcalar[k].Boy;
			}
			if (toplam != d.Boyut)
				throw new YamaHatasi("Yama listesi bozuk (boyut tutmuyor): " + d.Yol);
		}

		/// <summary>
		/// NumberStyles.None accepts digits only, so signs, spaces and separators fail, as do
		/// values beyond the int range.
		/// </summary>
		private static int SayiInt(string s)
		{
			int x;
			if (!int.TryParse(s, NumberStyles.None, CultureInfo.InvariantCulture, out x))
				throw new YamaHatasi("Yama listesi bozuk (sayı).");
			return x;
		}

		private static long SayiLong(string s)
		{
			long x;
			if (!long.TryParse(s, NumberStyles.None, CultureInfo.InvariantCulture, out x))
				throw new YamaHatasi("Yama listesi bozuk (sayı).");
			return x;
		}

		/// <summary>
		/// Digests must be 64 lowercase hex characters, the same form Ozet.Hex produces, so later
		/// string comparisons line up.
		/// </summary>
		public static string ShaDenetle(string s)
		{
			if (s.Length != 64)
				throw new YamaHatasi("Yama listesi bozuk (özet).");
			foreach (char c in s)
				if (!((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f')))
					throw new YamaHatasi("Yama listesi bozuk (özet).");
			return s;
		}

		/// <summary>
		/// Limits paths to 200 characters from a small set, with no leading or trailing slash.
		/// Backslashes and colons are outside the set, so a path cannot name a drive or an absolute
		/// location.
		/// </summary>
		public static string YolDenetle(string y)
		{
			if (string.IsNullOrEmpty(y) || y.Length > 200)
				throw new YamaHatasi("Geçersiz dosya yolu.");
			if (y[0] == '/' || y[y.Length - 1] == '/')
				throw new YamaHatasi("Geçersiz dosya yolu: " + y);
			foreach (char c in y)
			{
				bool gecerli =
					   (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9')
					|| c == '_' || c == '-' || c == '.' || c == '/' || c == ' ' || c == '#' || c == '(' || c == ')' || c == '+';
				if (!gecerli)
					throw new YamaHatasi("Geçersiz dosya yolu: " + y);
			}
			// .. ile çıkma, Windows'a ayrılmış adlar ve sonda nokta yasak.
			foreach (string parca in y.Split('/'))
			{
				// Empty segments catch doubled slashes, and the Trim test catches segments with
				// leading or trailing spaces.
				if (parca.Length == 0 || parca == "." || parca == ".." || parca.Trim() != parca || parca.EndsWith("."))
					throw new YamaHatasi("Geçersiz dosya yolu: " + y);
				// Reserved device names are checked on the part before the first dot, so NUL.txt
				// and com1.log are refused as well.
				string ad = parca.ToUpperInvariant();
				int nokta = ad.IndexOf('.');
				if (nokta >= 0)
					ad = ad.Substring(0, nokta);
				if (ad == "CON" || ad == "PRN" || ad == "AUX" || ad == "NUL"
				    || (ad.Length == 4 && (ad.StartsWith("COM") || ad.StartsWith("LPT")) && char.IsDigit(ad[3])))
					throw new YamaHatasi("Geçersiz dosya yolu: " + y);
			}
			return y;
		}
	}

	/// <summary>Yama listesindeki bir dosya; Tur: 'N' normal, 'T' bir kez kurulur, 'B' başlatıcının kendisi.</summary>
	public class Dosya
	{
		public char Tur;
		public string Yol;
		public long Boyut;
		public string Sha;
		public List<Parca> Parcalar = new List<Parca>();
	}

	/// <summary>Bir dosya parçası: özeti, boyu ve sıkıştırılmış boyu.</summary>
	public class Parca
	{
		public string Sha;
		public int Boy;
		/// <summary>
		/// Compressed size. The downloader rejects a chunk file whose length differs from it.
		/// </summary>
		public int GzBoy;
	}

	/// <summary>Oyuncuya iletisi gösterilen yama hatası.</summary>
	public class YamaHatasi : Exception
	{
		public YamaHatasi(string ileti) : base(ileti) { }
		/// <summary>
		/// The inner exception lets the chunk downloader tell a wrapped connection failure apart
		/// from a plain stop message.
		/// </summary>
		public YamaHatasi(string ileti, Exception ic) : base(ileti, ic) { }
	}
}
