/*
 * Runs a 16-byte block cipher under the caller's chaining mode and padding. The constructor
 * expands the key once into subkeys and tables, and TransformBlocks reuses them on each buffered
 * block.
 */
using System.Security.Cryptography;
namespace App.Serialization {
    internal sealed class BlockModeTransform : SymmetricTransformBase
    {
        private uint[] subKeys = new uint[40];

        private uint[] sBoxes = new uint[1024];

        internal BlockModeTransform(byte[] key, byte[] iv, CipherMode mode, PaddingMode padding, int feedbackSize) : base(iv, 16, 16, mode, padding, feedbackSize)
        {
            CipherPrimitives.ExpandKey(key, subKeys, sBoxes);

            canTransformMultipleBlocks = true;
            canReuseTransform = true;
        }

        protected override void TransformBlocks()
        {
            // CFB and OFB build their stream from the forward cipher, so only those two modes call
            // EncryptBlock. Every other mode sends the block through DecryptBlock.
            bool isBlockMode = chainingMode != CipherMode.CFB && chainingMode != CipherMode.OFB;

            if (!isBlockMode)
            {
                CipherPrimitives.EncryptBlock(block, subKeys, sBoxes);
            }
            else
            {
                CipherPrimitives.DecryptBlock(block, subKeys, sBoxes);
            }
        }
    }
}
