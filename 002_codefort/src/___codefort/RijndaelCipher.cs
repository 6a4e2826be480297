/*
 * Keeps a RijndaelManaged instance that is set up when the object is built. The parameterless
 * constructor passes a 256-bit key size, PKCS7 padding and ECB mode to the other constructor,
 * which takes all three as arguments.
 */
using System.Security.Cryptography;

namespace ___codefort
{
    public sealed class RijndaelCipher
    {
        private const string EncryptionKey = "<encryption-key>";
        private const int DefaultKeySize = 256;
        private const PaddingMode DefaultPaddingMode = PaddingMode.PKCS7;
        private const CipherMode DefaultCipherMode = CipherMode.ECB;

        private RijndaelManaged algorithm;

        public RijndaelCipher() : this(DefaultKeySize, DefaultPaddingMode, DefaultCipherMode)
        {
        }

        public RijndaelCipher(int keySize, PaddingMode paddingMode, CipherMode cipherMode)
        {
            this.algorithm = new RijndaelManaged();
            this.algorithm.KeySize = keySize;
            this.algorithm.Padding = paddingMode;
            this.algorithm.Mode = cipherMode;
        }
    }
}
