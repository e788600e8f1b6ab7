using System.Security.Cryptography;

namespace App.Serialization
{
	/// <summary>Encrypting transform built on the block cipher core.</summary>
	internal sealed class Encryptor : BlockTransformBase
	{
		/// <summary>
		/// Holds the forward key schedule filled by the core; 120 words is the fixed capacity the
		/// core writes into.
		/// </summary>
		private uint[] roundKeys = new uint[120];
		private int blockSize = BlockCipherCore.DefaultBlockBytes;
		private int rounds = 10;
		/// <summary>Initializes a new instance of the Encryptor class.</summary>
		/// <param name="key">Key used in encryption.</param>
		/// <param name="rgbIV">Initialization vector used in encryption.</param>
		/// <param name="cipherMode">Cipher mode used in encryption.</param>
		/// <param name="paddingMode">Padding mode used in encryption.</param>
		/// <param name="blockSizeValue">Block size of the algorithm</param>
		/// <param name="feedbackSize">Feedback size used in encryption.</param>
		internal Encryptor(byte[] key, byte[] rgbIV, CipherMode cipherMode, PaddingMode paddingMode, int blockSizeValue, int feedbackSize) : base(rgbIV, blockSizeValue, blockSizeValue, cipherMode, paddingMode, feedbackSize)
		{
			blockSize = blockSizeValue;
			// The core fills the forward schedule here and discards the inverse one, returning the
			// round count used by every block call.
			rounds = BlockCipherCore.ExpandKey(key, blockSizeValue, roundKeys, new uint[120]);
			this.canTransformMultipleBlocks = true;
			this.canReuseTransform = true;
		}
		/// <summary>Performs encryption</summary>
		protected override void EncryptBlocks()
		{
			// Every mode encrypts with the forward schedule and routine.
			BlockCipherCore.EncryptBlock(block, roundKeys, rounds, blockSize);
		}
	}
}
