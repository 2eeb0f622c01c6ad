using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using Nancy.Security;

namespace Director.Security
{
    /// <summary>A front-end user whose DirectorUserHeader decrypted with the paired private key.</summary>
    public class DirectorUserIdentity : IUserIdentity
    {
        public string UserName { get; set; }

        public IEnumerable<string> Claims { get; set; } = new string[0];

        /// <summary>
        /// The header is base64 of the user name encrypted (RSA, OAEP) with the public half of
        /// <paramref name="privateKeyXml"/>. Null (anonymous) when there is no key, no header, or it does not decrypt.
        /// </summary>
        public static IUserIdentity FromHeader(string header, string privateKeyXml)
        {
            if (string.IsNullOrEmpty(header) || string.IsNullOrEmpty(privateKeyXml))
                return null;
            try
            {
                using (var rsa = new RSACryptoServiceProvider())
                {
                    rsa.FromXmlString(privateKeyXml);
                    var userName = Encoding.UTF8.GetString(rsa.Decrypt(Convert.FromBase64String(header), true));
                    return string.IsNullOrEmpty(userName) ? null : new DirectorUserIdentity { UserName = userName };
                }
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
