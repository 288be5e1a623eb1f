// Stand-in for the PCLCrypto package, which no registry here serves: only the members that
// Client_View calls, doing AES (CBC, PKCS7 padding, an all-zero IV) with System.Security.Cryptography.
using System.Security.Cryptography;
using System.Text;

namespace PCLCrypto
{
    public enum SymmetricAlgorithm
    {
        AesCbcPkcs7
    }

    public static class WinRTCrypto
    {
        public static readonly CryptographicBuffer CryptographicBuffer = new CryptographicBuffer();
        public static readonly SymmetricKeyAlgorithmProvider SymmetricKeyAlgorithmProvider = new SymmetricKeyAlgorithmProvider();
        public static readonly CryptographicEngine CryptographicEngine = new CryptographicEngine();
    }

    public class CryptographicBuffer
    {
        public byte[] CreateFromByteArray(byte[] value) => (byte[])value.Clone();

        public byte[] ConvertStringToBinary(string value, Encoding encoding) => encoding.GetBytes(value);

        public string ConvertBinaryToString(Encoding encoding, byte[] buffer) => encoding.GetString(buffer);

        public void CopyToByteArray(byte[] buffer, out byte[] value) => value = (byte[])buffer.Clone();
    }

    public class SymmetricKeyAlgorithmProvider
    {
        // AesCbcPkcs7 is the only algorithm there is.
        public SymmetricKeyAlgorithmProvider OpenAlgorithm(SymmetricAlgorithm algorithm) => this;

        public CryptographicKey CreateSymmetricKey(byte[] keyMaterial) => new CryptographicKey(keyMaterial);
    }

    public class CryptographicKey
    {
        internal readonly Aes Aes = Aes.Create();

        public CryptographicKey(byte[] keyMaterial)
        {
            Aes.Key = keyMaterial;
            Aes.IV = new byte[16];
            Aes.Mode = CipherMode.CBC;
            Aes.Padding = PaddingMode.PKCS7;
        }
    }

    public class CryptographicEngine
    {
        /// <summary>
        /// Takes no IV, whereas the package's engine accepts an optional one; every call here uses
        /// the IV set on the key.
        /// </summary>
        public byte[] Encrypt(CryptographicKey key, byte[] data)
        {
            using (var transform = key.Aes.CreateEncryptor())
                return transform.TransformFinalBlock(data, 0, data.Length);
        }

        public byte[] Decrypt(CryptographicKey key, byte[] data)
        {
            using (var transform = key.Aes.CreateDecryptor())
                return transform.TransformFinalBlock(data, 0, data.Length);
        }
    }
}
