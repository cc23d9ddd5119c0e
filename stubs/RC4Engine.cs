// Stand-in for the CryptoRC4 library, which no registry serves: the RC4 cipher itself is
// BouncyCastle's. CryptedText holds one char per cipher byte; the clear text is UTF-8.
using System.Text;
using Org.BouncyCastle.Crypto.Parameters;

namespace CryptoRC4
{
    public class RC4Engine
    {
        public string InClearText;
        public string CryptedText;
        public string EncryptionKey;

        private byte[] process(byte[] i_input)
        {
            Org.BouncyCastle.Crypto.Engines.RC4Engine engine = new Org.BouncyCastle.Crypto.Engines.RC4Engine();
            engine.Init(true, new KeyParameter(Encoding.UTF8.GetBytes(EncryptionKey)));
            byte[] output = new byte[i_input.Length];
            engine.ProcessBytes(i_input, 0, i_input.Length, output, 0);
            return output;
        }

        public void Encrypt()
        {
            CryptedText = Encoding.GetEncoding(28591).GetString(process(Encoding.UTF8.GetBytes(InClearText)));
        }

        public void Decrypt()
        {
            InClearText = Encoding.UTF8.GetString(process(Encoding.GetEncoding(28591).GetBytes(CryptedText)));
        }
    }
}
