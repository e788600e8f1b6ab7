using System.Security.Cryptography;
namespace App.Serialization
{
	/// <summary>Decrypting transform built on the block cipher core.</summary>
	internal sealed class Decryptor : SymmetricTransformBase
	{
		private uint[] roundKeys = new uint[120];
		private int blockSize = BlockCipherCore.DefaultBlockBytes;
		private int rounds = 10;
		/// <summary>Initializes a new instance of the Decryptor class.</summary>
		/// <param name="key">Key used in decryption.</param>
		/// <param name="rgbIV">Initialization vector used in decryption.</param>
		/// <param name="cipherMode">Cipher mode used in decryption.</param>
		/// <param name="paddingMode">Padding mode used in decryption.</param>
		/// <param name="blockSizeValue">Block size of the algorithm</param>
		/// <param name="feedbackSize">Feedback size used in decryption.</param>
		internal Decryptor(byte[] key, byte[] rgbIV, CipherMode cipherMode, PaddingMode paddingMode, int blockSizeValue, int feedbackSize) : base(rgbIV, blockSizeValue, blockSizeValue, cipherMode, paddingMode, feedbackSize)
		{
			blockSize = blockSizeValue;
			// CFB and OFB only ever run the cipher forward, so decryption needs the forward
			// schedule, not the inverse.
			if(chainingMode == CipherMode.CFB || chainingMode == CipherMode.OFB)
				rounds = BlockCipherCore.ExpandKey(key, blockSizeValue, roundKeys, new uint[120]);
			else
				rounds = BlockCipherCore.ExpandKey(key, blockSizeValue, new uint[120], roundKeys);
			this.canTransformMultipleBlocks = true;
			this.canReuseTransform = true;
		}
		/// <summary>Performs decryption</summary>
		protected override void TransformBlocks()
		{
			// Must match the schedule chosen in the constructor: forward routine for CFB and OFB,
			// inverse routine otherwise.
			if(chainingMode == CipherMode.CFB || chainingMode == CipherMode.OFB)
				BlockCipherCore.EncryptBlock(block, roundKeys, rounds, blockSize);
			else
				BlockCipherCore.DecryptBlock(block, roundKeys, rounds, blockSize);
		}
	}
}
