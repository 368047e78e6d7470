/*
 * Each instance makes its own 2048-bit RSA key pair, so text must be decrypted by the instance
 * that published the key. publicKey gives the Base64 exponent and modulus joined by "|", and
 * Decrypt undoes Base64, then RSA with PKCS#1 v1.5 padding, into UTF-8 text.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace MaxMobileDataService
{
    class Security
    {

        public Security()
        {
            int keySize = 2048;
            m_rsa = new RSACryptoServiceProvider(keySize);
            m_publicParameters = m_rsa.ExportParameters(false);
        }

        private RSACryptoServiceProvider m_rsa = null;
        private RSAParameters m_publicParameters;

        public string Decrypt(string encryptedText)
        {
            return Encoding.UTF8.GetString(m_rsa.Decrypt(Convert.FromBase64String(encryptedText), false));
        }

        public string publicKey
        {
            get
            { 
                return Convert.ToBase64String(m_publicParameters.Exponent) + "|" +
                       Convert.ToBase64String(m_publicParameters.Modulus);
            }
        }
    }
}
