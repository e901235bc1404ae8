/*
 * Holds fixed launcher settings: a default executable name, an ordered list of patch base
 * addresses in the form the HTTP source takes, and a built-in RSA public key. The key's parameters
 * are what the synchroniser uses to check the manifest signature.
 */
using System.Security.Cryptography;

namespace PriraZo
{
	internal static class Ayarlar
	{
		public const string VarsayilanExeAdi = "Torlavia.exe";
		public static readonly string[] Tabanlar = {
			"https://www.oyun-sunucusu.example/patch/",
			"http://203.0.113.35/patch/"
		};
	}

	internal static class Anahtar
	{
		private const string Mod = "z/7s5WNX+JAyG4t84Xxfq9obzy8aTBaKnM5eU0wF1Lez7Fdug8LypFclN/BvEoCaaKnixXluJWBQ+o0H6v93bsquK1Jw71yTmu3vYUTv7NecG2LHi3/yNQTYZtBM9xUTB997YlmR4e83t3aM7acxc1//FjXXPsfJSAZKREYZnYUUTEXKfmh9utMZth7nkMfnSy8D1OrEfr8ekCd02Fysfhg1ork4blfGx0gMRg7P5/A2h8qyC9wbu+cwuLruhSFvazgergsSA79npKzeyzXKA2pXuqqdLZnScQrG1TMXyARCvjFBKZd3zwigaoL7bRNHIWPCTCUEnqcntrifJ6POTAqFoidwsXvB3msj42B7bIw1mvDL5Nn5dj1ULso6M4hPwGv9pdEcIYkcBhenAaQo15DviKFhxuj3pT6ovj8lmAgI1acEE2EnEtWForvgoK4d0knFCaZ+Otpo5D04yKQPj6ZRQN7sQxsxQIgGA7rfz7OQmTaQDayWZQ8b+U2+Em/n";

		/// <summary>
		/// Builds a new parameter set on each read. The exponent bytes 1, 0, 1 are 65537 in
		/// big-endian order.
		/// </summary>
		public static RSAParameters Parametreler
		{
			get
			{
				return new RSAParameters
				{
					Modulus = System.Convert.FromBase64String(Mod),
					Exponent = new byte[] { 1, 0, 1 }
				};
			}
		}
	}
}
