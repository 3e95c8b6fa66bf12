/*
 * Ed25519 signature check (RFC 8032) for the signed barcode-pool manifest (App.PatronPoleDisplayBarcodePool.cs), handed on
 * to BouncyCastle.
 */
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace Belrevex.Core
{
    public static class Ed25519
    {
        /// <summary>
        /// True when sig is a valid signature of message under the 32-byte public key; a key or
        /// signature of the wrong size gives false.
        /// </summary>
        public static bool Verify(byte[] publicKey, byte[] message, byte[] signature)
        {
            if (publicKey == null || publicKey.Length != 32 || signature == null || signature.Length != 64 || message == null) return false;
            Ed25519Signer signer = new Ed25519Signer();
            signer.Init(false, new Ed25519PublicKeyParameters(publicKey, 0));
            signer.BlockUpdate(message, 0, message.Length);
            return signer.VerifySignature(signature);
        }
    }
}
