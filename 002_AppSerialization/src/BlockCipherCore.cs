namespace App.Serialization {
	/// <summary>
	/// Rijndael (the AES proposal, FIPS-197) for blocks of 16, 20, 24, 28 or 32 bytes and keys of 16 to 32
	/// bytes. Schedules are big-endian words, Nb per round; the inverse schedule is the one of the
	/// equivalent inverse cipher (InvMixColumns applied to the inner round keys).
	/// </summary>
	internal static class BlockCipherCore {
		/// <summary>Default block size in bytes.</summary>
		internal const int DefaultBlockBytes = 16;

		private static readonly byte[] sbox = new byte[256];
		private static readonly byte[] inverseSbox = new byte[256];

		static BlockCipherCore() {
			// S-box: multiplicative inverse in GF(2^8) followed by the affine map.
			for (int x = 0; x < 256; x++) {
				int inverse = 0;
				for (int y = 1; y < 256 && x != 0; y++)
					if (Mul((byte)x, (byte)y) == 1) {
						inverse = y;
						break;
					}
				int s = inverse ^ Rotl8(inverse, 1) ^ Rotl8(inverse, 2) ^ Rotl8(inverse, 3) ^ Rotl8(inverse, 4) ^ 0x63;
				sbox[x] = (byte)s;
				inverseSbox[s] = (byte)x;
			}
		}

		private static int Rotl8(int b, int n) {
			return ((b << n) | (b >> (8 - n))) & 0xFF;
		}

		private static byte Mul(byte a, byte b) {
			return (byte)CipherPrimitives.Mul(a, b, 0x11B);
		}

		/// <summary>Row shifts of ShiftRows for Nb = 4..8 (index Nb - 4).</summary>
		private static readonly int[][] shifts = {
			new int[] { 0, 1, 2, 3 }, new int[] { 0, 1, 2, 3 }, new int[] { 0, 1, 2, 3 }, new int[] { 0, 1, 2, 4 }, new int[] { 0, 1, 3, 4 }
		};

		private static uint SubWord(uint w) {
			return (uint)(sbox[w >> 24] << 24 | sbox[(w >> 16) & 0xFF] << 16 | sbox[(w >> 8) & 0xFF] << 8 | sbox[w & 0xFF]);
		}

		/// <summary>Fills both schedules (Nb * (rounds + 1) words each) and returns the number of rounds.</summary>
		internal static int ExpandKey(byte[] key, int blockBytes, uint[] forward, uint[] inverse) {
			int nk = key.Length / 4, nb = blockBytes / 4;
			int rounds = System.Math.Max(nk, nb) + 6;
			int total = nb * (rounds + 1);
			uint rcon = 1;
			for (int i = 0; i < total; i++) {
				if (i < nk) {
					forward[i] = (uint)(key[4 * i] << 24 | key[4 * i + 1] << 16 | key[4 * i + 2] << 8 | key[4 * i + 3]);
					continue;
				}
				uint t = forward[i - 1];
				if (i % nk == 0) {
					t = SubWord(t << 8 | t >> 24) ^ rcon << 24;
					rcon = Mul((byte)rcon, 2);
				} else if (nk > 6 && i % nk == 4) {
					t = SubWord(t);
				}
				forward[i] = forward[i - nk] ^ t;
			}
			byte[] column = new byte[4];
			for (int i = 0; i < total; i++) {
				inverse[i] = forward[i];
				if (i < nb || i >= total - nb)
					continue;
				for (int r = 0; r < 4; r++)
					column[r] = (byte)(forward[i] >> (24 - 8 * r));
				MixColumn(column, 0, 0x0E, 0x0B, 0x0D, 0x09);
				inverse[i] = (uint)(column[0] << 24 | column[1] << 16 | column[2] << 8 | column[3]);
			}
			return rounds;
		}

		/// <summary>Encrypts one block in place.</summary>
		internal static void EncryptBlock(byte[] block, uint[] schedule, int rounds, int blockBytes) {
			int nb = blockBytes / 4;
			AddRoundKey(block, schedule, 0, nb);
			for (int round = 1; round <= rounds; round++) {
				SubBytesShiftRows(block, nb, sbox, 1);
				if (round < rounds)
					for (int c = 0; c < nb; c++)
						MixColumn(block, 4 * c, 0x02, 0x03, 0x01, 0x01);
				AddRoundKey(block, schedule, round, nb);
			}
		}

		/// <summary>Decrypts one block in place with the inverse schedule.</summary>
		internal static void DecryptBlock(byte[] block, uint[] schedule, int rounds, int blockBytes) {
			int nb = blockBytes / 4;
			AddRoundKey(block, schedule, rounds, nb);
			for (int round = rounds - 1; round >= 0; round--) {
				SubBytesShiftRows(block, nb, inverseSbox, -1);
				if (round > 0)
					for (int c = 0; c < nb; c++)
						MixColumn(block, 4 * c, 0x0E, 0x0B, 0x0D, 0x09);
				AddRoundKey(block, schedule, round, nb);
			}
		}

		private static void AddRoundKey(byte[] block, uint[] schedule, int round, int nb) {
			for (int c = 0; c < nb; c++)
				for (int r = 0; r < 4; r++)
					block[4 * c + r] ^= (byte)(schedule[round * nb + c] >> (24 - 8 * r));
		}

		/// <summary>Substitutes every byte and shifts row r by its offset, left (direction 1) or right (-1).</summary>
		private static void SubBytesShiftRows(byte[] block, int nb, byte[] table, int direction) {
			byte[] old = (byte[])block.Clone();
			int[] shift = shifts[nb - 4];
			for (int c = 0; c < nb; c++)
				for (int r = 0; r < 4; r++)
					block[4 * c + r] = table[old[4 * ((c + direction * shift[r] + nb) % nb) + r]];
		}

		/// <summary>Multiplies the column at <paramref name="at"/> by the circulant matrix (a b c d).</summary>
		private static void MixColumn(byte[] s, int at, byte a, byte b, byte c, byte d) {
			byte s0 = s[at], s1 = s[at + 1], s2 = s[at + 2], s3 = s[at + 3];
			s[at] = (byte)(Mul(s0, a) ^ Mul(s1, b) ^ Mul(s2, c) ^ Mul(s3, d));
			s[at + 1] = (byte)(Mul(s0, d) ^ Mul(s1, a) ^ Mul(s2, b) ^ Mul(s3, c));
			s[at + 2] = (byte)(Mul(s0, c) ^ Mul(s1, d) ^ Mul(s2, a) ^ Mul(s3, b));
			s[at + 3] = (byte)(Mul(s0, b) ^ Mul(s1, c) ^ Mul(s2, d) ^ Mul(s3, a));
		}
	}
}
