/*
 * Abstracts where patch files come from. Callers ask a source for a path relative to the patch
 * root, with a byte limit, and get back either the whole file or a YamaHatasi. The HTTP source
 * walks its base list with failover and remembers the last base that answered for later calls. The
 * folder source reads a local copy under the same limit.
 */
using System;
using System.IO;
using System.Net;

namespace PriraZo
{
	/// <summary>
	/// Yamanın geldiği yer.
	/// </summary>
	public abstract class YamaKaynagi
	{
		/// <summary>Göreceli bir yamayı okur; en fazla <paramref name="enFazla"/> bayt, aşarsa hata.</summary>
		public abstract byte[] Oku(string goreceli, int enFazla, bool tazele);
		public abstract string Ad { get; }
	}

	/// <summary>http(s) üzerinden okuyan kaynak; taban listesi sırayla denenir, biri tutmazsa
	/// ötekine geçilir.</summary>
	public class HttpKaynagi : YamaKaynagi
	{
		private readonly string[] tabanlar;
		/// <summary>
		/// Index of the base that last answered. Later reads start there, so a working base is
		/// tried first.
		/// </summary>
		private int iyiTaban;
		public HttpKaynagi(string[] tabanlar) { this.tabanlar = tabanlar; }
		public override string Ad { get { return tabanlar[iyiTaban]; } }

		public override byte[] Oku(string goreceli, int enFazla, bool tazele)
		{
			Exception son = null;
			// Each base gets two tries per call, starting from the last good one; with two bases
			// the order is 0, 1, 0, 1. Failures in the second pass wait 1.5 s before moving on.
			for (int deneme = 0; deneme < tabanlar.Length * 2; deneme++)
			{
				int t = (iyiTaban + deneme) % tabanlar.Length;
				// A YamaHatasi, such as an oversize reply, is rethrown at once without trying
				// another base. Only other exceptions move on to the next base.
				try
				{
					// The refresh flag appends a tick-based query, so any cache along the way sees
					// a new URL each time.
					byte[] veri = TekOku(tabanlar[t] + goreceli + (tazele ? "?t=" + DateTime.UtcNow.Ticks : ""), enFazla);
					iyiTaban = t;
					return veri;
				}
				catch (YamaHatasi) { throw; }
				catch (Exception hata)
				{
					son = hata;
					if (deneme >= tabanlar.Length)
						System.Threading.Thread.Sleep(1500);
				}
			}
			throw new YamaHatasi("Sunucuya bağlanılamadı. İnternet bağlantını kontrol edip tekrar dene.", son);
		}

		private static byte[] TekOku(string url, int enFazla)
		{
			var r = (HttpWebRequest)WebRequest.Create(url);
			r.Method = "GET";
			r.AllowAutoRedirect = false;
			r.Timeout = 20000;
			r.ReadWriteTimeout = 60000;
			r.UserAgent = "PriraZo/" + Surumler.Baslatici;
			r.AutomaticDecompression = DecompressionMethods.None;
			r.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
			using (var cevap = (HttpWebResponse)r.GetResponse())
			{
				// Any status but 200 becomes an IOException, so the caller tries the next base.
				// This includes redirects, which are not followed.
				if (cevap.StatusCode != HttpStatusCode.OK)
					throw new IOException("HTTP " + (int)cevap.StatusCode);
				// ContentLength is -1 when the header is absent, which passes this check. The read
				// loop below then enforces the limit.
				if (cevap.ContentLength > enFazla)
					throw new YamaHatasi("Sunucudan beklenenden büyük dosya geldi.");
				using (Stream akis = cevap.GetResponseStream())
				using (var bellek = new MemoryStream())
				{
					byte[] t = new byte[64 * 1024];
					int n;
					while ((n = akis.Read(t, 0, t.Length)) > 0)
					{
						bellek.Write(t, 0, n);
						// Content-Length olmazsa sunucu istediği kadar akıtabilirdi.
						if (bellek.Length > enFazla)
							throw new YamaHatasi("Sunucudan beklenenden büyük dosya geldi.");
					}
					return bellek.ToArray();
				}
			}
		}
	}

	/// <summary>Yerel kopyadan okuyan kaynak.</summary>
	public class KlasorKaynagi : YamaKaynagi
	{
		private readonly string kok;
		public KlasorKaynagi(string kok) { this.kok = kok; }
		public override string Ad { get { return kok; } }

		public override byte[] Oku(string goreceli, int enFazla, bool tazele)
		{
			// Forward slashes are turned into the local separator before the path is joined to the
			// root.
			string yol = Path.Combine(kok, goreceli.Replace('/', Path.DirectorySeparatorChar));
			var fi = new FileInfo(yol);
			if (!fi.Exists)
				throw new YamaHatasi("Yerel yama klasöründe yok: " + goreceli);
			// The size is checked before reading, so an oversize file is not loaded into memory.
			if (fi.Length > enFazla)
				throw new YamaHatasi("Beklenenden büyük dosya: " + goreceli);
			return File.ReadAllBytes(yol);
		}
	}
}
