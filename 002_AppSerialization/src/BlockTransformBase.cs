using System.Security.Cryptography;

namespace App.Serialization {
	/// <summary>Encrypting side of SymmetricTransformBase: same chaining, adds the padding, per-block call EncryptBlocks.</summary>
	internal abstract class BlockTransformBase : SymmetricTransformBase {
		protected BlockTransformBase(byte[] iv, int blockBytes, int unitBytes, CipherMode mode, PaddingMode padding, int feedbackSize) : base(iv, blockBytes, unitBytes, mode, padding, feedbackSize) {
			encrypting = true;
		}

		/// <summary>Encrypts <c>block</c> (one block) in place.</summary>
		protected abstract void EncryptBlocks();

		protected sealed override void TransformBlocks() {
			EncryptBlocks();
		}
	}
}
