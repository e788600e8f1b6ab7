namespace App.Serialization {
	/// <summary>
	/// Twofish (Schneier et al., "Twofish: A 128-Bit Block Cipher"): key schedule with 40 subkeys and the
	/// four fully keyed S-boxes (each already multiplied by its MDS column, 4 x 256 words), and one
	/// 16-byte block forward or inverse in place. Keys up to 32 bytes, zero-padded to 16, 24 or 32.
	/// </summary>
	internal static class CipherPrimitives {
		private static readonly byte[] q0 = Permutation(
			new byte[] { 0x8, 0x1, 0x7, 0xD, 0x6, 0xF, 0x3, 0x2, 0x0, 0xB, 0x5, 0x9, 0xE, 0xC, 0xA, 0x4 },
			new byte[] { 0xE, 0xC, 0xB, 0x8, 0x1, 0x2, 0x3, 0x5, 0xF, 0x4, 0xA, 0x6, 0x7, 0x0, 0x9, 0xD },
			new byte[] { 0xB, 0xA, 0x5, 0xE, 0x6, 0xD, 0x9, 0x0, 0xC, 0x8, 0xF, 0x3, 0x2, 0x4, 0x7, 0x1 },
			new byte[] { 0xD, 0x7, 0xF, 0x4, 0x1, 0x2, 0x6, 0xE, 0x9, 0xB, 0x3, 0x0, 0x8, 0x5, 0xC, 0xA });
		private static readonly byte[] q1 = Permutation(
			new byte[] { 0x2, 0x8, 0xB, 0xD, 0xF, 0x7, 0x6, 0xE, 0x3, 0x1, 0x9, 0x4, 0x0, 0xA, 0xC, 0x5 },
			new byte[] { 0x1, 0xE, 0x2, 0xB, 0x4, 0xC, 0x3, 0x7, 0x6, 0xD, 0xA, 0x5, 0xF, 0x9, 0x0, 0x8 },
			new byte[] { 0x4, 0xC, 0x7, 0x5, 0x1, 0x6, 0x9, 0xA, 0x0, 0xE, 0xD, 0x8, 0x2, 0xB, 0x3, 0xF },
			new byte[] { 0xB, 0x9, 0x5, 0x1, 0xC, 0x3, 0xD, 0xE, 0x6, 0x4, 0x7, 0xF, 0x2, 0x0, 0x8, 0xA });

		private static readonly byte[,] mds = {
			{ 0x01, 0xEF, 0x5B, 0x5B }, { 0x5B, 0xEF, 0xEF, 0x01 }, { 0xEF, 0x5B, 0x01, 0xEF }, { 0xEF, 0x01, 0xEF, 0x5B }
		};
		private static readonly byte[,] rs = {
			{ 0x01, 0xA4, 0x55, 0x87, 0x5A, 0x58, 0xDB, 0x9E },
			{ 0xA4, 0x56, 0x82, 0xF3, 0x1E, 0xC6, 0x68, 0xE5 },
			{ 0x02, 0xA1, 0xFC, 0xC1, 0x47, 0xAE, 0x3D, 0x19 },
			{ 0xA4, 0x55, 0x87, 0x5A, 0x58, 0xDB, 0x9E, 0x03 }
		};

		/// <summary>The 8-bit permutation q built from its four 4-bit tables.</summary>
		private static byte[] Permutation(byte[] t0, byte[] t1, byte[] t2, byte[] t3) {
			byte[] q = new byte[256];
			for (int x = 0; x < 256; x++) {
				int a = x >> 4, b = x & 15;
				int a1 = a ^ b, b1 = (a ^ Ror4(b) ^ (8 * a)) & 15;
				int a2 = t0[a1], b2 = t1[b1];
				int a3 = a2 ^ b2, b3 = (a2 ^ Ror4(b2) ^ (8 * a2)) & 15;
				q[x] = (byte)(t3[b3] << 4 | t2[a3]);
			}
			return q;
		}

		private static int Ror4(int x) {
			return (x >> 1 | x << 3) & 15;
		}

		/// <summary>Multiplication in GF(2^8) modulo the given polynomial.</summary>
		internal static int Mul(int a, int b, int poly) {
			int r = 0;
			for (; b != 0; b >>= 1) {
				if ((b & 1) != 0)
					r ^= a;
				a = (a & 0x80) != 0 ? (a << 1) ^ poly : a << 1;
			}
			return r;
		}

		/// <summary>MDS column j times byte y, as a little-endian word.</summary>
		private static uint MdsColumn(int j, int y) {
			uint w = 0;
			for (int i = 0; i < 4; i++)
				w |= (uint)Mul(mds[i, j], y, 0x169) << (8 * i);
			return w;
		}

		/// <summary>The byte path j of h (the q stages and the key bytes of L), before the MDS.</summary>
		private static int KeyedByte(int j, int x, uint[] l, int k) {
			int y = x;
			if (k == 4)
				y = (j == 0 || j == 3 ? q1 : q0)[y] ^ (int)(l[3] >> (8 * j) & 0xFF);
			if (k >= 3)
				y = (j == 0 || j == 1 ? q1 : q0)[y] ^ (int)(l[2] >> (8 * j) & 0xFF);
			y = (j == 0 || j == 2 ? q0 : q1)[y] ^ (int)(l[1] >> (8 * j) & 0xFF);
			y = (j == 0 || j == 1 ? q0 : q1)[y] ^ (int)(l[0] >> (8 * j) & 0xFF);
			return (j == 0 || j == 2 ? q1 : q0)[y];
		}

		private static uint HFunction(uint x, uint[] l, int k) {
			uint z = 0;
			for (int j = 0; j < 4; j++)
				z ^= MdsColumn(j, KeyedByte(j, (int)(x >> (8 * j) & 0xFF), l, k));
			return z;
		}

		private static uint Rol(uint x, int n) {
			return x << n | x >> (32 - n);
		}

		/// <summary>Key schedule: the 40 subkeys and the keyed S-boxes (word j * 256 + x for input byte x in position j).</summary>
		internal static void ExpandKey(byte[] key, uint[] subKeys, uint[] sBoxes) {
			int k = key.Length <= 16 ? 2 : key.Length <= 24 ? 3 : 4;
			byte[] m = new byte[8 * k];
			System.Array.Copy(key, m, key.Length);
			uint[] even = new uint[k], odd = new uint[k], s = new uint[k];
			for (int i = 0; i < k; i++) {
				even[i] = Get(m, 8 * i);
				odd[i] = Get(m, 8 * i + 4);
				// S is the RS code of each 8 key bytes, in reverse order.
				uint w = 0;
				for (int r = 0; r < 4; r++) {
					int b = 0;
					for (int c = 0; c < 8; c++)
						b ^= Mul(rs[r, c], m[8 * i + c], 0x14D);
					w |= (uint)b << (8 * r);
				}
				s[k - 1 - i] = w;
			}
			for (int i = 0; i < 20; i++) {
				uint a = HFunction((uint)(2 * i) * 0x01010101u, even, k);
				uint b = Rol(HFunction((uint)(2 * i + 1) * 0x01010101u, odd, k), 8);
				subKeys[2 * i] = a + b;
				subKeys[2 * i + 1] = Rol(a + 2 * b, 9);
			}
			for (int j = 0; j < 4; j++)
				for (int x = 0; x < 256; x++)
					sBoxes[j * 256 + x] = MdsColumn(j, KeyedByte(j, x, s, k));
		}

		private static uint GFunction(uint x, uint[] sBoxes) {
			return sBoxes[x & 0xFF] ^ sBoxes[256 + (x >> 8 & 0xFF)] ^ sBoxes[512 + (x >> 16 & 0xFF)] ^ sBoxes[768 + (x >> 24)];
		}

		/// <summary>Encrypts one 16-byte block in place.</summary>
		internal static void EncryptBlock(byte[] block, uint[] subKeys, uint[] sBoxes) {
			uint[] x = new uint[4];
			for (int i = 0; i < 4; i++)
				x[i] = Get(block, 4 * i) ^ subKeys[i];
			for (int r = 0; r < 16; r++) {
				uint t0 = GFunction(x[0], sBoxes), t1 = GFunction(Rol(x[1], 8), sBoxes);
				uint f0 = t0 + t1 + subKeys[2 * r + 8], f1 = t0 + 2 * t1 + subKeys[2 * r + 9];
				uint r2 = Rol(x[2] ^ f0, 31), r3 = Rol(x[3], 1) ^ f1;
				x[2] = x[0];
				x[3] = x[1];
				x[0] = r2;
				x[1] = r3;
			}
			for (int i = 0; i < 4; i++)
				Put(block, i, x[(i + 2) % 4] ^ subKeys[i + 4]);
		}

		/// <summary>Decrypts one 16-byte block in place.</summary>
		internal static void DecryptBlock(byte[] block, uint[] subKeys, uint[] sBoxes) {
			uint[] x = new uint[4];
			for (int i = 0; i < 4; i++)
				x[(i + 2) % 4] = Get(block, 4 * i) ^ subKeys[i + 4];
			for (int r = 15; r >= 0; r--) {
				uint t0 = GFunction(x[2], sBoxes), t1 = GFunction(Rol(x[3], 8), sBoxes);
				uint f0 = t0 + t1 + subKeys[2 * r + 8], f1 = t0 + 2 * t1 + subKeys[2 * r + 9];
				uint r2 = Rol(x[0], 1) ^ f0, r3 = Rol(x[1] ^ f1, 31);
				x[0] = x[2];
				x[1] = x[3];
				x[2] = r2;
				x[3] = r3;
			}
			for (int i = 0; i < 4; i++)
				Put(block, i, x[i] ^ subKeys[i]);
		}

		private static uint Get(byte[] bytes, int at) {
			return (uint)(bytes[at] | bytes[at + 1] << 8 | bytes[at + 2] << 16 | bytes[at + 3] << 24);
		}

		private static void Put(byte[] block, int word, uint value) {
			for (int b = 0; b < 4; b++)
				block[4 * word + b] = (byte)(value >> (8 * b));
		}
	}
}
