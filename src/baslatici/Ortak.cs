/*
 * Keeps an install folder in step with a signed manifest. ManifestAl fetches and verifies the list
 * and refuses a version older than the one recorded locally. PlanYap, which must run first because
 * it loads the file index, compares each listed file with disk and records which chunks need
 * downloading. It uses a size-and-timestamp index to avoid rehashing unchanged files. Uygula then
 * rebuilds each file into a temporary copy from reusable local chunks and downloaded ones, swaps
 * it in, creates folders, deletes listed files and stores the version. Progress goes out through
 * Bildir with one shared Durum, and IptalMi is polled between steps.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;

namespace PriraZo
{
	/// <summary>Arayüze gidip gelen durum.</summary>
	public class Durum
	{
		/// <summary>
		/// Compressed bytes downloaded so far, counted against ToplamIndirilecek.
		/// </summary>
		public long Indirilen;
		public long ToplamIndirilecek;
		public int IslenenDosya;
		public int ToplamDosya;
		public string Metin = "";
	}

	public class Plan
	{
		public Manifest M;
		/// <summary>
		/// Sum of the compressed sizes of every chunk to fetch.
		/// </summary>
		public long ToplamIndirilecek;
		/// <summary>
		/// Size of the largest file to rebuild, since each one is written beside its target before
		/// the swap.
		/// </summary>
		public long GeciciAlan;
		public long YeniYazilacak;
		public List<Is> Isler = new List<Is>();
		public List<string> Silinecek = new List<string>();
	}

	public class Is
	{
		public Dosya D;
		/// <summary>
		/// Per-chunk digests of the current local file, or null when no local file existed. Entry k
		/// matches chunk k.
		/// </summary>
		public string[] YerelParcalar;
		public long Indirilecek;
	}

	public static class Ozet
	{
		public static SHA256 Yeni()
		{
			// Falls back to the managed implementation when the CNG one cannot be created.
			try { return new SHA256Cng(); }
			catch { return new SHA256Managed(); }
		}

		public static string Hex(byte[] b)
		{
			var s = new StringBuilder(b.Length * 2);
			// Lowercase two-digit hex, which matches the form ShaDenetle demands.
			foreach (byte x in b) s.Append(x.ToString("x2"));
			return s.ToString();
		}

		public static string Bayt(byte[] b, int o, int n)
		{
			using (SHA256 h = Yeni()) return Hex(h.ComputeHash(b, o, n));
		}
	}

	/// <summary>
	/// Yama listesini alır, yerel dosyaları onunla karşılaştırır ve eksik ya da değişmiş parçaları indirip dosyaları kurar.
	/// </summary>
	public class Esitleyici
	{
		/// <summary>
		/// Index file in the root: one line per file holding path, length, last-write ticks and
		/// digest.
		/// </summary>
		public const string DizinDosyasi = "torlavia_dizin.dat";
		/// <summary>
		/// Holds the highest version applied, which ManifestAl uses to refuse older lists.
		/// </summary>
		public const string SurumDosyasi = "torlavia_yama.dat";
		public const string GeciciUzanti = ".m2yeni";

		private readonly string kok;
		private readonly YamaKaynagi kaynak;
		private readonly RSAParameters anahtar;
		/// <summary>
		/// Receives the same Durum instance on every call, so a handler that keeps it sees later
		/// changes.
		/// </summary>
		public Action<Durum> Bildir = delegate { };
		public Func<bool> IptalMi = delegate { return false; };
		private readonly Durum durum = new Durum();
		private Dictionary<string, string[]> onbellek = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);

		public Esitleyici(string kok, YamaKaynagi kaynak, RSAParameters anahtar)
		{
			// The root ends in exactly one separator, so the prefix test in TamYol cannot match a
			// sibling folder, such as Game2 for a root named Game.
			this.kok = Path.GetFullPath(kok).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
			this.kaynak = kaynak;
			this.anahtar = anahtar;
		}

		/// <summary>Göreceli bir yolu kök klasörün içinde kalacak şekilde çözer; .. ile çıkamaz.</summary>
		public string TamYol(string goreceli)
		{
			string tam = Path.GetFullPath(Path.Combine(kok, goreceli.Replace('/', Path.DirectorySeparatorChar)));
			// The length test rejects a path that resolves to the root itself.
			if (!tam.StartsWith(kok, StringComparison.OrdinalIgnoreCase) || tam.Length <= kok.Length)
				throw new YamaHatasi("Geçersiz dosya yolu: " + goreceli);
			return tam;
		}

		private void Yaz(string metin)
		{
			durum.Metin = metin;
			Bildir(durum);
		}

		private void IptalDenetle()
		{
			if (IptalMi()) throw new YamaHatasi("İşlem durduruldu.");
		}

		public Manifest ManifestAl()
		{
			Yaz("Sunucu kontrol ediliyor...");
			// Both files are fetched with the refresh flag. A failed signature check pauses 2 s
			// and retries, so there are three tries in all before giving up.
			for (int deneme = 0; ; deneme++)
			{
				byte[] veri = kaynak.Oku("guncel/manifest.txt", Manifest.EnBuyukManifest, true);
				byte[] imza = kaynak.Oku("guncel/manifest.imza", 4096, true);
				if (ImzaDogru(veri, imza))
				{
					Manifest m = Manifest.Coz(veri);
					int yerel = EnYuksekSurum();
					// A version lower than the stored one stops the update, so an older signed
					// list cannot roll files back.
					if (m.Surum < yerel)
						throw new YamaHatasi("Sunucudaki sürüm (" + m.Surum + ") bilgisayarındakinden (" + yerel + ") eski görünüyor. Güvenlik için durduruldu.");
					return m;
				}
				if (deneme >= 2)
					throw new YamaHatasi("Güvenlik doğrulaması başarısız: yama listesinin imzası tutmuyor. Lütfen daha sonra tekrar dene.");
				System.Threading.Thread.Sleep(2000);
			}
		}

		public bool ImzaDogru(byte[] veri, byte[] imza)
		{
			try
			{
				using (var rsa = RSA.Create())
				{
					rsa.ImportParameters(anahtar);
					// Checks a PKCS#1 v1.5 signature over the SHA-256 of the raw manifest bytes. A
					// CryptographicException counts as a mismatch.
					return rsa.VerifyData(veri, imza, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
				}
			}
			catch (CryptographicException)
			{
				return false;
			}
		}

		private int EnYuksekSurum()
		{
			try
			{
				string yol = Path.Combine(kok, SurumDosyasi);
				int s;
				// A missing or unparsable file counts as version zero, which accepts any manifest.
				if (File.Exists(yol) && int.TryParse(File.ReadAllText(yol).Trim(), out s))
					return s;
			}
			catch { }
			return 0;
		}

		public void SurumKaydet(int s)
		{
			try
			{
				// The stored version only ever increases, and write failures are ignored.
				if (s > EnYuksekSurum())
					File.WriteAllText(Path.Combine(kok, SurumDosyasi), s.ToString());
			}
			catch { }
		}

		public Plan PlanYap(Manifest m, bool tamKontrol)
		{
			OnbellekYukle();
			var plan = new Plan { M = m };
			durum.ToplamDosya = m.Dosyalar.Count;
			durum.IslenenDosya = 0;
			foreach (Dosya d in m.Dosyalar)
			{
				IptalDenetle();
				durum.IslenenDosya++;
				// Type B entries are not planned here, though they still count toward progress.
				if (d.Tur == 'B')
					continue;
				Yaz("Dosyalar kontrol ediliyor... (" + durum.IslenenDosya + "/" + durum.ToplamDosya + ")");
				string yol = TamYol(d.Yol);
				var fi = new FileInfo(yol);
				// Type T files are left alone once they exist, whatever their content.
				if (d.Tur == 'T' && fi.Exists)
					continue;
				// Fast path: when size, write time and digest all match the index, hashing is
				// skipped, unless a full check was asked for.
				if (fi.Exists && fi.Length == d.Boyut && !tamKontrol && OnbellekTutuyor(d.Yol, fi, d.Sha))
					continue;
				string tum = null;
				string[] parcalar = null;
				if (fi.Exists)
					YerelOzetle(yol, m.ParcaBoyu, out tum, out parcalar);
				// A file that already matches is added to the index and gets no job.
				if (tum == d.Sha && fi.Length == d.Boyut)
				{
					OnbellekYaz(d.Yol, new FileInfo(yol), d.Sha);
					continue;
				}
				var i = new Is { D = d, YerelParcalar = parcalar };
				// A chunk is downloaded when the local file lacks it or its digest differs. For
				// example, a 3-chunk local file against 4 listed chunks always fetches chunk 3,
				// plus any of chunks 0 to 2 that differ.
				for (int k = 0; k < d.Parcalar.Count; k++)
					if (parcalar == null || k >= parcalar.Length || parcalar[k] != d.Parcalar[k].Sha)
						i.Indirilecek += d.Parcalar[k].GzBoy;
				plan.Isler.Add(i);
				plan.ToplamIndirilecek += i.Indirilecek;
				plan.YeniYazilacak += d.Boyut;
				if (d.Boyut > plan.GeciciAlan)
					plan.GeciciAlan = d.Boyut;
			}
			// Only deletions whose files currently exist are kept.
			foreach (string s in m.Silinecek)
				if (File.Exists(TamYol(s)))
					plan.Silinecek.Add(s);
			OnbellekKaydet();
			return plan;
		}

		public void Uygula(Plan p)
		{
			durum.ToplamIndirilecek = p.ToplamIndirilecek;
			durum.Indirilen = 0;
			durum.ToplamDosya = p.Isler.Count;
			durum.IslenenDosya = 0;
			foreach (Is i in p.Isler)
			{
				IptalDenetle();
				durum.IslenenDosya++;
				string hedef = TamYol(i.D.Yol);
				Yaz("İndiriliyor: " + i.D.Yol + " (" + durum.IslenenDosya + "/" + durum.ToplamDosya + ")");
				string klasor = Path.GetDirectoryName(hedef);
				if (!Directory.Exists(klasor))
					Directory.CreateDirectory(klasor);
				string gecici = hedef + GeciciUzanti;
				// Local chunks are reused only when the target exists and was hashed during
				// planning.
				DosyaKur(i.D, File.Exists(hedef) ? hedef : null, i.YerelParcalar, gecici, p.M.ParcaBoyu);
				Degistir(gecici, hedef);
				// The index is updated and saved after each file, so a stopped run leaves finished
				// files on the fast path next time.
				OnbellekYaz(i.D.Yol, new FileInfo(hedef), i.D.Sha);
				OnbellekKaydet();
			}
			// Folder creation failures are ignored, but a path that escapes the root still stops
			// the run.
			foreach (string k in p.M.Klasorler)
			{
				try
				{
					string tam = TamYol(k);
					if (!Directory.Exists(tam))
						Directory.CreateDirectory(tam);
				}
				catch (YamaHatasi) { throw; }
				catch { }
			}
			foreach (string s in p.Silinecek)
			{
				string tam = TamYol(s);
				try
				{
					if (File.Exists(tam))
					{
						File.SetAttributes(tam, FileAttributes.Normal);
						File.Delete(tam);
					}
				}
				catch { }
				// The index entry is dropped even when the delete failed.
				onbellek.Remove(s);
			}
			OnbellekKaydet();
			// The version is saved only after every file, folder and deletion step has run.
			SurumKaydet(p.M.Surum);
			Yaz("Oyun hazır.");
		}

		/// <summary>
		/// Writes the file chunk by chunk into hedef. A chunk comes from the old file when its
		/// planned digest matches, and is downloaded otherwise. A running SHA-256 and the final
		/// length must both match the file record.
		/// </summary>
		public void DosyaKur(Dosya d, string yerel, string[] yerelParcalar, string hedef, int parcaBoyu)
		{
			try
			{
				using (var cikis = new FileStream(hedef, FileMode.Create, FileAccess.Write, FileShare.None, 65536))
				using (SHA256 h = Ozet.Yeni())
				{
					FileStream eski = null;
					try
					{
						if (yerel != null && yerelParcalar != null)
							eski = new FileStream(yerel, FileMode.Open, FileAccess.Read, FileShare.Read, 65536);
						for (int k = 0; k < d.Parcalar.Count; k++)
						{
							IptalDenetle();
							Parca p = d.Parcalar[k];
							byte[] veri;
							if (eski != null && k < yerelParcalar.Length && yerelParcalar[k] == p.Sha)
							{
								veri = new byte[p.Boy];
								// Chunk k starts at k times the chunk size; chunk 2 with 1 MiB
								// chunks starts at byte 2097152.
								eski.Seek((long)k * parcaBoyu, SeekOrigin.Begin);
								OkuTam(eski, veri, p.Boy);
								// The old file may have changed since planning, so the reused
								// bytes are rehashed, and the chunk is downloaded on a mismatch.
								if (Ozet.Bayt(veri, 0, p.Boy) != p.Sha)
									veri = ParcaIndir(p);
							}
							else
							{
								veri = ParcaIndir(p);
							}
							cikis.Write(veri, 0, p.Boy);
							h.TransformBlock(veri, 0, p.Boy, null, 0);
						}
					}
					finally
					{
						if (eski != null)
							eski.Dispose();
					}
					h.TransformFinalBlock(new byte[0], 0, 0);
					// Flushing to disk before the length and digest check means a verified file is
					// on disk before the swap.
					cikis.Flush(true);
					if (cikis.Length != d.Boyut || Ozet.Hex(h.Hash) != d.Sha)
						throw new YamaHatasi("İndirilen dosya doğrulanamadı: " + d.Yol);
				}
			}
			catch
			{
				// Any failure, including a stop request, deletes the partial output before the
				// error is rethrown.
				try
				{
					if (File.Exists(hedef))
						File.Delete(hedef);
				}
				catch { }
				throw;
			}
		}

		/// <summary>
		/// Loops because Read may return fewer bytes than asked for. A stream that ends early
		/// throws an IOException.
		/// </summary>
		private static void OkuTam(Stream s, byte[] b, int n)
		{
			int okunan = 0;
			while (okunan < n)
			{
				int r = s.Read(b, okunan, n - okunan);
				if (r <= 0)
					throw new IOException("Dosya okunamadı.");
				okunan += r;
			}
		}

		/// <summary>
		/// Chunks are stored by digest under a folder named by the digest's first two hex
		/// characters. Up to four tries are made, and the compressed size, the decompressed length
		/// and the digest must all match exactly.
		/// </summary>
		private byte[] ParcaIndir(Parca p)
		{
			Exception son = null;
			for (int deneme = 0; deneme < 4; deneme++)
			{
				IptalDenetle();
				try
				{
					byte[] gz = kaynak.Oku("d/" + p.Sha.Substring(0, 2) + "/" + p.Sha + ".gz", p.GzBoy, false);
					if (gz.Length != p.GzBoy)
						throw new IOException("Parça boyu tutmuyor.");
					byte[] veri = new byte[p.Boy];
					using (var ac = new GZipStream(new MemoryStream(gz), CompressionMode.Decompress))
					{
						OkuTam(ac, veri, p.Boy);
						// A byte left over after Boy bytes means the stream is longer than stated.
						if (ac.ReadByte() != -1)
							throw new IOException("Parça beklenenden uzun.");
					}
					if (Ozet.Bayt(veri, 0, p.Boy) != p.Sha)
						throw new IOException("Parça özeti tutmuyor.");
					durum.Indirilen += p.GzBoy;
					Bildir(durum);
					return veri;
				}
				catch (YamaHatasi hata) when (hata.InnerException != null)
				{
					// A YamaHatasi with an inner exception, such as the source's connection
					// failure after its own retries, is retried without a pause. Other YamaHatasi,
					// like an oversize reply or a stop request, end the download at once.
					son = hata;
				}
				catch (YamaHatasi) { throw; }
				catch (Exception hata)
				{
					son = hata;
					// Other errors wait 1, 2, 3 and then 4 seconds after each failed try.
					System.Threading.Thread.Sleep(1000 * (deneme + 1));
				}
			}
			throw new YamaHatasi("Bir dosya parçası indirilemedi. İnternet bağlantını kontrol edip tekrar dene.", son);
		}

		/// <summary>
		/// Makes five tries, 0.7 s apart, to clear the read-only attribute, delete the target and
		/// move the temporary file into place. The error message points to a running game holding
		/// the file.
		/// </summary>
		public static void Degistir(string gecici, string hedef)
		{
			for (int deneme = 0; ; deneme++)
			{
				try
				{
					if (File.Exists(hedef))
					{
						File.SetAttributes(hedef, FileAttributes.Normal);
						File.Delete(hedef);
					}
					File.Move(gecici, hedef);
					return;
				}
				catch (Exception hata) when (hata is IOException || hata is UnauthorizedAccessException)
				{
					if (deneme >= 4)
						throw new YamaHatasi("Dosya değiştirilemedi: " + Path.GetFileName(hedef) + ". Oyun açıksa kapatıp tekrar dene.", hata);
					System.Threading.Thread.Sleep(700);
				}
			}
		}

		/// <summary>
		/// Reads the file in chunk-size blocks, filling each block before hashing it, and feeds the
		/// same bytes to a whole-file hash; a short block ends the loop. For 2500000 bytes at
		/// 1048576 this yields three digests, the last one over 402848 bytes. An empty file yields
		/// no chunk digests and the hash of no data.
		/// </summary>
		public static void YerelOzetle(string yol, int parcaBoyu, out string tum, out string[] parcalar)
		{
			var liste = new List<string>();
			using (var fs = new FileStream(yol, FileMode.Open, FileAccess.Read, FileShare.Read, 65536))
			using (SHA256 h = Ozet.Yeni())
			{
				byte[] t = new byte[parcaBoyu];
				int dolu;
				do
				{
					dolu = 0;
					int n;
					while (dolu < parcaBoyu && (n = fs.Read(t, dolu, parcaBoyu - dolu)) > 0)
						dolu += n;
					if (dolu == 0)
						break;
					liste.Add(Ozet.Bayt(t, 0, dolu));
					h.TransformBlock(t, 0, dolu, null, 0);
				} while (dolu >= parcaBoyu);
				h.TransformFinalBlock(new byte[0], 0, 0);
				tum = Ozet.Hex(h.Hash);
			}
			parcalar = liste.ToArray();
		}

		/// <summary>
		/// Whole-file SHA-256 in lowercase hex.
		/// </summary>
		public static string DosyaOzeti(string yol)
		{
			using (var fs = new FileStream(yol, FileMode.Open, FileAccess.Read, FileShare.Read, 65536))
			using (SHA256 h = Ozet.Yeni())
				return Ozet.Hex(h.ComputeHash(fs));
		}

		private void OnbellekYukle()
		{
			// A load failure leaves an empty index, which only means files get rehashed.
			onbellek.Clear();
			try
			{
				string yol = Path.Combine(kok, DizinDosyasi);
				if (!File.Exists(yol))
					return;
				foreach (string satir in File.ReadAllLines(yol, Encoding.UTF8))
				{
					string[] p = satir.Split('\t');
					// Lines without exactly four fields are skipped. Keys compare ignoring case.
					if (p.Length == 4)
						onbellek[p[0]] = p;
				}
			}
			catch
			{
				onbellek.Clear();
			}
		}

		private bool OnbellekTutuyor(string yol, FileInfo fi, string sha)
		{
			string[] k;
			// Length and ticks are compared as decimal strings, the same way OnbellekYaz writes
			// them.
			return onbellek.TryGetValue(yol, out k)
				&& k[1] == fi.Length.ToString()
				&& k[2] == fi.LastWriteTimeUtc.Ticks.ToString()
				&& k[3] == sha;
		}

		private void OnbellekYaz(string yol, FileInfo fi, string sha)
		{
			onbellek[yol] = new[] { yol, fi.Length.ToString(), fi.LastWriteTimeUtc.Ticks.ToString(), sha };
		}

		private void OnbellekKaydet()
		{
			try
			{
				string yol = Path.Combine(kok, DizinDosyasi);
				var s = new StringBuilder();
				foreach (string[] k in onbellek.Values)
					s.Append(string.Join("\t", k)).Append('\n');
				// The index is written to a .tmp file and then moved into place, so an interrupted
				// write does not leave a half-written index under the real name. Failures are
				// ignored.
				File.WriteAllText(yol + ".tmp", s.ToString(), new UTF8Encoding(false));
				if (File.Exists(yol))
					File.Delete(yol);
				File.Move(yol + ".tmp", yol);
			}
			catch { }
		}
	}
}
