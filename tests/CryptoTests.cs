/*
 * Tests the block cipher transforms: Encryptor and Decryptor against known ECB vectors and by
 * round trip in CBC, CFB and OFB with PKCS7 padding, plus padding-mismatch and unsupported-mode
 * errors. BlockModeTransform is checked in the decrypting direction against the Twofish vectors
 * and against a CBC chain built by hand from CipherPrimitives. Run pushes data through a
 * CryptoStream, so padding and final-block handling happen as in streaming use.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using App.Serialization;
using Xunit;

namespace DataAccess.Tests {
	public class CryptoTests {
		/// <summary>
		/// Disposing the CryptoStream writes the final block, padding included, so the output is
		/// read only after the using block ends.
		/// </summary>
		private static byte[] Run(ICryptoTransform transform, byte[] data) {
			MemoryStream output = new MemoryStream();
			using (CryptoStream stream = new CryptoStream(output, transform, CryptoStreamMode.Write)) {
				stream.Write(data, 0, data.Length);
			}
			return output.ToArray();
		}

		[Theory]
		// FIPS-197 Appendix C.1 (AES-128).
		[InlineData("000102030405060708090A0B0C0D0E0F", "00112233445566778899AABBCCDDEEFF", "69C4E0D86A7B0430D8CDB78070B4C55A")]
		// Rijndael with 256-bit block and key, all zero.
		[InlineData("0000000000000000000000000000000000000000000000000000000000000000", "0000000000000000000000000000000000000000000000000000000000000000",
			"C6227E7740B7E53B5CB77865278EAB0726F62366D9AABAD908936123A1FC8AF3")]
		public void RijndaelEcbMatchesPublishedVectors(string key, string plain, string cipher) {
			byte[] k = Convert.FromHexString(key), p = Convert.FromHexString(plain);
			// The block size argument is the plaintext length, so one call covers both 16-byte and
			// 32-byte blocks; ECB takes no IV and no padding is added.
			byte[] c = new Encryptor(k, null, CipherMode.ECB, PaddingMode.None, p.Length, 0).TransformFinalBlock(p, 0, p.Length);
			Assert.Equal(cipher, Convert.ToHexString(c));
			Assert.Equal(plain, Convert.ToHexString(new Decryptor(k, null, CipherMode.ECB, PaddingMode.None, p.Length, 0).TransformFinalBlock(c, 0, c.Length)));
		}

		[Theory]
		[InlineData(CipherMode.CBC, 16, 128)]
		[InlineData(CipherMode.CFB, 16, 8)]
		[InlineData(CipherMode.OFB, 24, 192)]
		public void RijndaelRoundTripsWithPkcs7(CipherMode mode, int blockBytes, int feedbackSize) {
			// A 24-byte key is used with both 16- and 24-byte blocks, so key and block sizes must
			// be handled independently; fixed Random seeds keep the inputs repeatable.
			byte[] key = new byte[24], iv = new byte[blockBytes], data = new byte[53];
			new Random(7).NextBytes(key);
			new Random(8).NextBytes(iv);
			new Random(9).NextBytes(data);
			byte[] cipher = Run(new Encryptor(key, iv, mode, PaddingMode.PKCS7, blockBytes, feedbackSize), data);
			// PKCS7 always adds one to a whole unit of bytes: 53 bytes with 16-byte blocks give
			// 53+16-5=64, with 24-byte blocks 53+24-5=72, and CFB with 8-bit feedback works in
			// 1-byte units, giving 53+1-0=54.
			int unit = mode == CipherMode.CFB ? 1 : blockBytes;
			Assert.Equal(data.Length + unit - data.Length % unit, cipher.Length);
			Assert.Equal(data, Run(new Decryptor(key, iv, mode, PaddingMode.PKCS7, blockBytes, feedbackSize), cipher));
		}

		[Fact]
		public void DecryptingWithWrongPaddingThrows() {
			byte[] key = new byte[16], iv = new byte[16];
			// Zeros padding fills the 3 bytes up to 16 with zero bytes, and a final byte of zero
			// is no valid PKCS7 count, so the PKCS7 decryptor must reject it.
			byte[] cipher = Run(new Encryptor(key, iv, CipherMode.CBC, PaddingMode.Zeros, 16, 128), new byte[] { 1, 2, 3 });
			Assert.Throws<CryptographicException>(() => new Decryptor(key, iv, CipherMode.CBC, PaddingMode.PKCS7, 16, 128).TransformFinalBlock(cipher, 0, cipher.Length));
		}

		[Fact]
		public void UnsupportedModeThrows() {
			// CTS is rejected in the constructor, before any data is transformed.
			Assert.Throws<CryptographicException>(() => new Encryptor(new byte[16], new byte[16], CipherMode.CTS, PaddingMode.PKCS7, 16, 128));
		}

		[Theory]
		// Twofish paper, ECB vectors with an all-zero key and plaintext.
		[InlineData(16, "9F589F5CF6122C32B6BFEC2F2AE8C35A")]
		[InlineData(32, "57FF739D4DC92C1BD7FC01700CC8216F")]
		public void TwofishDecryptsPublishedVectors(int keyBytes, string cipher) {
			byte[] c = Convert.FromHexString(cipher);
			// The published ciphertext must decrypt to 16 zero bytes; keyBytes covers 128- and
			// 256-bit keys.
			byte[] plain = new BlockModeTransform(new byte[keyBytes], null, CipherMode.ECB, PaddingMode.None, 128).TransformFinalBlock(c, 0, c.Length);
			Assert.Equal(new byte[16], plain);
		}

		[Fact]
		public void TwofishDecryptsCbcOverSeveralBlocks() {
			byte[] key = new byte[16], iv = new byte[16], data = new byte[64];
			new Random(3).NextBytes(key);
			new Random(4).NextBytes(iv);
			new Random(5).NextBytes(data);
			// ExpandKey fills these caller-owned tables of 40 and 1024 words, which EncryptBlock
			// then reads.
			uint[] subKeys = new uint[40], sBoxes = new uint[1024];
			CipherPrimitives.ExpandKey(key, subKeys, sBoxes);
			// CBC chaining by hand with the forward primitive.
			byte[] cipher = new byte[64], previous = (byte[])iv.Clone();
			// Each plaintext block is XORed into the previous cipher block (the IV first) and
			// encrypted in place, so previous already holds the value to chain into the next
			// block.
			for (int at = 0; at < 64; at += 16) {
				for (int i = 0; i < 16; i++)
					previous[i] ^= data[at + i];
				CipherPrimitives.EncryptBlock(previous, subKeys, sBoxes);
				Buffer.BlockCopy(previous, 0, cipher, at, 16);
			}
			// Four whole 16-byte blocks and no padding, so decryption must give back exactly the
			// 64 input bytes.
			Assert.Equal(data, Run(new BlockModeTransform(key, iv, CipherMode.CBC, PaddingMode.None, 128), cipher));
		}
	}
}
