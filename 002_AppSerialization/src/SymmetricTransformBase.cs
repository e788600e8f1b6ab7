using System;
using System.Security.Cryptography;

namespace App.Serialization {
	/// <summary>
	/// Block-cipher transform: chains ECB, CBC, CFB (feedback size in bits) and OFB around the subclass's
	/// per-block call on <c>block</c> and removes the padding. It decrypts; BlockTransformBase turns it to
	/// encryption, which adds the padding.
	/// </summary>
	internal abstract class SymmetricTransformBase : ICryptoTransform {
		/// <summary>Working block, transformed in place by TransformBlocks.</summary>
		protected byte[] block;
		protected CipherMode chainingMode;
		/// <summary>CanTransformMultipleBlocks.</summary>
		protected bool canTransformMultipleBlocks;
		/// <summary>CanReuseTransform.</summary>
		protected bool canReuseTransform;
		private protected bool encrypting;
		private byte[] iv;
		private byte[] register;
		private int unit;
		private PaddingMode padding;
		/// <summary>Last decrypted unit, kept back until the final block shows whether it carries the padding.</summary>
		private byte[] held = new byte[0];

		/// <param name="blockBytes">Cipher block size in bytes.</param>
		/// <param name="unitBytes">Bytes per transform step (InputBlockSize) in ECB, CBC and OFB; CFB steps by the feedback size.</param>
		protected SymmetricTransformBase(byte[] iv, int blockBytes, int unitBytes, CipherMode mode, PaddingMode padding, int feedbackSize) {
			unit = mode == CipherMode.CFB ? feedbackSize / 8 : unitBytes;
			if (mode < CipherMode.CBC || mode > CipherMode.CFB || padding < PaddingMode.None || padding > PaddingMode.ISO10126 || unit < 1 || unit > blockBytes)
				throw new CryptographicException("Unsupported cipher mode, padding or feedback size.");
			chainingMode = mode;
			this.padding = padding;
			this.iv = iv;
			block = new byte[blockBytes];
			register = new byte[blockBytes];
			Reset();
		}

		/// <summary>Transforms <c>block</c> (one block) in place.</summary>
		protected abstract void TransformBlocks();

		public int InputBlockSize {
			get { return unit; }
		}
		public int OutputBlockSize {
			get { return unit; }
		}
		public bool CanTransformMultipleBlocks {
			get { return canTransformMultipleBlocks; }
		}
		public bool CanReuseTransform {
			get { return canReuseTransform; }
		}

		public int TransformBlock(byte[] inputBuffer, int inputOffset, int inputCount, byte[] outputBuffer, int outputOffset) {
			int length = inputCount - inputCount % unit;
			if (encrypting || padding == PaddingMode.None || padding == PaddingMode.Zeros) {
				Run(inputBuffer, inputOffset, length, outputBuffer, outputOffset);
				return length;
			}
			if (length == 0)
				return 0;
			byte[] text = Decrypt(inputBuffer, inputOffset, length);
			int ready = text.Length - unit;
			Buffer.BlockCopy(text, 0, outputBuffer, outputOffset, ready);
			held = new byte[unit];
			Buffer.BlockCopy(text, ready, held, 0, unit);
			return ready;
		}

		public byte[] TransformFinalBlock(byte[] inputBuffer, int inputOffset, int inputCount) {
			int rest = inputCount % unit;
			if (rest != 0 && (!encrypting || padding == PaddingMode.None))
				throw new CryptographicException("The input data is not a complete block.");
			byte[] text;
			if (encrypting) {
				int pad = padding == PaddingMode.None || (padding == PaddingMode.Zeros && rest == 0) ? 0 : unit - rest;
				text = new byte[inputCount + pad];
				Buffer.BlockCopy(inputBuffer, inputOffset, text, 0, inputCount);
				if (padding == PaddingMode.ISO10126)
					RandomNumberGenerator.Fill(new Span<byte>(text, inputCount, pad - 1));
				for (int i = inputCount; i < text.Length; i++)
					if (padding == PaddingMode.PKCS7 || (i == text.Length - 1 && padding != PaddingMode.Zeros))
						text[i] = (byte)pad;
				Run(text, 0, text.Length, text, 0);
			} else {
				text = Decrypt(inputBuffer, inputOffset, inputCount);
				if (text.Length > 0 && padding != PaddingMode.None && padding != PaddingMode.Zeros)
					text = Unpad(text);
			}
			Reset();
			return text;
		}

		public void Dispose() {
			Array.Clear(block, 0, block.Length);
			Array.Clear(register, 0, register.Length);
		}

		/// <summary>The held-back unit followed by the decrypted input; empties the held unit.</summary>
		private byte[] Decrypt(byte[] input, int offset, int length) {
			byte[] text = new byte[held.Length + length];
			Buffer.BlockCopy(held, 0, text, 0, held.Length);
			Run(input, offset, length, text, held.Length);
			held = new byte[0];
			return text;
		}

		private byte[] Unpad(byte[] text) {
			int pad = text[text.Length - 1];
			if (pad < 1 || pad > unit)
				throw new CryptographicException("Padding is invalid and cannot be removed.");
			for (int i = text.Length - pad; i < text.Length - 1; i++)
				if ((padding == PaddingMode.PKCS7 && text[i] != pad) || (padding == PaddingMode.ANSIX923 && text[i] != 0))
					throw new CryptographicException("Padding is invalid and cannot be removed.");
			byte[] result = new byte[text.Length - pad];
			Buffer.BlockCopy(text, 0, result, 0, result.Length);
			return result;
		}

		private void Reset() {
			if (iv != null)
				Buffer.BlockCopy(iv, 0, register, 0, register.Length);
			held = new byte[0];
		}

		/// <summary>Runs whole units through the mode; input and output may be the same bytes.</summary>
		private void Run(byte[] input, int inOffset, int length, byte[] output, int outOffset) {
			int n = block.Length;
			for (int at = 0; at < length; at += unit) {
				int src = inOffset + at, dst = outOffset + at;
				if (chainingMode == CipherMode.ECB || chainingMode == CipherMode.CBC) {
					for (int i = 0; i < n; i++)
						block[i] = (byte)(chainingMode == CipherMode.CBC && encrypting ? input[src + i] ^ register[i] : input[src + i]);
					TransformBlocks();
					for (int i = 0; i < n; i++) {
						byte c = input[src + i];
						output[dst + i] = chainingMode == CipherMode.CBC && !encrypting ? (byte)(block[i] ^ register[i]) : block[i];
						if (chainingMode == CipherMode.CBC)
							register[i] = encrypting ? block[i] : c;
					}
				} else {
					// CFB and OFB: the cipher runs over the register and its output is XORed into the text.
					Buffer.BlockCopy(register, 0, block, 0, n);
					TransformBlocks();
					if (chainingMode == CipherMode.OFB)
						Buffer.BlockCopy(block, 0, register, 0, n);
					else
						Buffer.BlockCopy(register, unit, register, 0, n - unit);
					for (int i = 0; i < unit; i++) {
						byte c = input[src + i];
						output[dst + i] = (byte)(c ^ block[i]);
						if (chainingMode == CipherMode.CFB)
							register[n - unit + i] = encrypting ? output[dst + i] : c;
					}
				}
			}
		}
	}
}
