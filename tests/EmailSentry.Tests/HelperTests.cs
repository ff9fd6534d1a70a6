/*
 * Checks helper routines: which words BoolParser reads as true, and how RalteVan decodes public
 * keys and encrypts a checksum. The RSA tests use a fresh 1024-bit key, which Keys writes out as
 * hand-built DER inside PEM text.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace EmailSentry.Tests
{
	public class HelperTests
	{
		[Fact]
		public void BoolParserTakesFiveWordsAsTrueAndAllElseAsFalse()
		{
			// Case and surrounding spaces are ignored, so " Yes " and "T" count as true.
			foreach (string s in new[] { "true", " Yes ", "T", "1", "y" })
				Assert.True(BoolParser.IsTrue(s), s);
			// Any other text is false, including null, the empty string, "on" and "2".
			foreach (string s in new[] { null, "", "no", "on", "2", "false" })
				Assert.True(BoolParser.IsFalse(s), s);
			Assert.True(BoolParser.GetValue("TRUE"));
		}

		[Fact]
		public void ChecksumEncryptedWithAPemKeyDecryptsWithItsPrivateKey()
		{
			using (var rsa = new RSACryptoServiceProvider(1024)) {
				string sXml = RalteVan.DecodePEMPublicKey(Keys.PublicPem(rsa));
				Assert.Equal(rsa.ToXmlString(false), sXml);
				string sChecksum = RalteVan.ByteArrayToString(MD5.Create().ComputeHash(Encoding.UTF8.GetBytes("x.example")));
				Assert.Matches("^[0-9A-F]{32}$", sChecksum);
				// Passing false to Decrypt selects PKCS#1 v1.5 padding, so the base64 ciphertext
				// from Encrypt must be padded that way.
				byte[] data = rsa.Decrypt(Convert.FromBase64String(RalteVan.Encrypt(sChecksum, sXml)), false);
				Assert.Equal(sChecksum, Encoding.UTF8.GetString(data));
			}
		}

		[Fact]
		public void KeysWithoutPemMarkersOrAnRsaSequenceGiveNull()
		{
			Assert.Null(RalteVan.DecodePEMPublicKey("MIGfMA0GCSqGSIb3DQEBAQUAA4GNADCBiQKBgQ"));
			Assert.Null(RalteVan.DecodeOpenSSLPublicKey("-----BEGIN PUBLIC KEY-----\n*not base64*\n-----END PUBLIC KEY-----"));
			Assert.Null(RalteVan.DecodeX509PublicKey(new byte[] { 0x30, 0x81, 0x10, 0x30, 0x0D, 0x06, 0x09, 0x2A, 0x86, 0x48, 0x86, 0xF7, 0x0D, 0x01, 0x01, 0x02, 0x05, 0x00 }));
		}
	}

	/// <summary>PEM texts for a key the test made, in the forms the add-in and the stand-in service read.</summary>
	public static class Keys
	{
		/// <summary>
		/// Emits the tag, then the length, then the joined parts. A length under 128 takes one
		/// byte; larger ones get a 0x81 or 0x82 prefix, so a 129-byte body gets 0x81 0x81.
		/// </summary>
		private static byte[] Der(byte bTag, params byte[][] parts)
		{
			byte[] body = parts.SelectMany(p => p).ToArray();
			byte[] length = body.Length < 128 ? new[] { (byte)body.Length } : body.Length < 256 ? new byte[] { 0x81, (byte)body.Length } : new byte[] { 0x82, (byte)(body.Length >> 8), (byte)body.Length };
			return new[] { bTag }.Concat(length).Concat(body).ToArray();
		}

		/// <summary>
		/// Adds a leading zero byte when the top bit is set, so DER reads the integer as positive.
		/// </summary>
		private static byte[] Int(byte[] value) { return Der(0x02, value[0] >= 0x80 ? new byte[] { 0 }.Concat(value).ToArray() : value); }

		private static string Pem(string sLabel, byte[] der)
		{
			return "-----BEGIN " + sLabel + "-----\n" + Convert.ToBase64String(der, Base64FormattingOptions.InsertLineBreaks) + "\n-----END " + sLabel + "-----";
		}

		public static string PublicPem(RSA rsa)
		{
			RSAParameters p = rsa.ExportParameters(false);
			byte[] algorithm = Der(0x30, Der(0x06, new byte[] { 0x2A, 0x86, 0x48, 0x86, 0xF7, 0x0D, 0x01, 0x01, 0x01 }), new byte[] { 0x05, 0x00 });
			return Pem("PUBLIC KEY", Der(0x30, algorithm, Der(0x03, new byte[] { 0 }, Der(0x30, Int(p.Modulus), Int(p.Exponent)))));
		}

		/// <summary>
		/// Version 0, then the RSA parameters in the order PKCS#1 private keys list them.
		/// </summary>
		public static string PrivatePem(RSA rsa)
		{
			RSAParameters p = rsa.ExportParameters(true);
			return Pem("RSA PRIVATE KEY", Der(0x30, Int(new byte[] { 0 }), Int(p.Modulus), Int(p.Exponent), Int(p.D), Int(p.P), Int(p.Q), Int(p.DP), Int(p.DQ), Int(p.InverseQ)));
		}
	}
}
