/*
 * Provides static helpers for two jobs: TripleDES encryption and decryption of strings with a
 * built-in key, passed around as Base64, and forms-authentication sign-in, ticket lookup and
 * sign-out for the current HTTP request. SetAuthCookie packs a user name and extra data into an
 * encrypted ticket and makes that encrypted string the signed-in identity name. GetTicket later
 * decrypts that name to get the original ticket back, so the two only work together.
 */
using System;
using System.Text;
using System.Security.Cryptography;
using System.Web;
using System.Security.Principal;
using System.Web.Security;

namespace VelraTra
{
    public class Extension
    {
        //Encrypts a plain text.
        public static string Encrypt(string toEncrypt, bool useHashing)
        {
            byte[] keyArray;
            byte[] toEncryptArray = UTF8Encoding.UTF8.GetBytes(toEncrypt);
            string key = "ENCRYPTION_KEY_PLACEHOLDER";

            // With hashing, the MD5 digest of the key gives 16 bytes, a length TripleDES accepts.
            // Without it the raw UTF-8 bytes are used, and setting tdes.Key throws unless they
            // come to 16 or 24 bytes.
            if (useHashing)
            {
                MD5CryptoServiceProvider hashmd5 = new MD5CryptoServiceProvider();
                keyArray = hashmd5.ComputeHash(UTF8Encoding.UTF8.GetBytes(key));
                hashmd5.Clear();
            }
            else
                keyArray = UTF8Encoding.UTF8.GetBytes(key);
            TripleDESCryptoServiceProvider tdes = new TripleDESCryptoServiceProvider();
            tdes.Key = keyArray;
            tdes.Mode = CipherMode.ECB;
            // PKCS7 pads up to the 8-byte block size and always adds at least one byte: a 5-byte
            // input becomes 8 bytes (12 Base64 characters), and an 8-byte input becomes 16.
            tdes.Padding = PaddingMode.PKCS7;

            ICryptoTransform cTransform = tdes.CreateEncryptor();
            byte[] resultArray = cTransform.TransformFinalBlock(toEncryptArray, 0,toEncryptArray.Length);
            tdes.Clear();

            return Convert.ToBase64String(resultArray, 0, resultArray.Length);
        }

        //Decrypts a plain text.
        public static string Decrypt(string cipherString, bool useHashing)
        {
            byte[] keyArray;
            byte[] toEncryptArray = Convert.FromBase64String(cipherString);
            string key = "ENCRYPTION_KEY_PLACEHOLDER";

            // The key must be derived exactly as in Encrypt, so useHashing has to match the flag
            // used there. Input that is not valid Base64 already throws in
            // Convert.FromBase64String above.
            if (useHashing)
            {
                MD5CryptoServiceProvider hashmd5 = new MD5CryptoServiceProvider();
                keyArray = hashmd5.ComputeHash(UTF8Encoding.UTF8.GetBytes(key));
                hashmd5.Clear();
            }
            else
                keyArray = UTF8Encoding.UTF8.GetBytes(key);
            TripleDESCryptoServiceProvider tdes = new TripleDESCryptoServiceProvider();
            tdes.Key = keyArray;
            tdes.Mode = CipherMode.ECB;
            tdes.Padding = PaddingMode.PKCS7;

            ICryptoTransform cTransform = tdes.CreateDecryptor();
            byte[] resultArray = cTransform.TransformFinalBlock(toEncryptArray, 0,toEncryptArray.Length);
            tdes.Clear();

            return UTF8Encoding.UTF8.GetString(resultArray);
        }

        //Sets auth cookie.
        public static void SetAuthCookie(string username, string UserData, bool setcookie)
        {
            string userData = String.Empty;

            if (!String.IsNullOrEmpty(UserData))
            {
                userData = UserData;
            }

            HttpContext context = HttpContext.Current;
            // The ticket itself is non-persistent and expires one year after it is issued. Its
            // user data is the supplied text, or an empty string.
            FormsAuthenticationTicket ticket = new FormsAuthenticationTicket(1,username, 
                DateTime.Now, DateTime.Now.AddYears(1), false,
                userData, FormsAuthentication.FormsCookiePath);

            string encryptedTicket = FormsAuthentication.Encrypt(ticket);
            if (setcookie)
            {
                context.Response.Cookies.Add(new HttpCookie(FormsAuthentication.FormsCookieName, encryptedTicket));
                // The encrypted ticket, not the user name, is handed over as the identity name,
                // and GetTicket relies on this to recover the ticket. setcookie picks whether that
                // cookie persists and whether a second cookie under the forms cookie name is added
                // just above.
                FormsAuthentication.SetAuthCookie(encryptedTicket, true);
            }
            else
            {
                FormsAuthentication.SetAuthCookie(encryptedTicket, false);
            }
        }

        public static void SetAuthCookie(string username, int? role_id, bool setcookie)
        {
            string userData = String.Empty;

            if (role_id.HasValue)
            {
                // The role id is carried as its decimal text, so 3 becomes "3"; a null role leaves
                // the user data empty.
                userData = role_id.Value.ToString();
            }

            HttpContext context = HttpContext.Current;
            FormsAuthenticationTicket ticket = new FormsAuthenticationTicket(1, username,
                DateTime.Now, DateTime.Now.AddYears(1), false,
                userData, FormsAuthentication.FormsCookiePath);

            string encryptedTicket = FormsAuthentication.Encrypt(ticket);
            if (setcookie)
            {
                context.Response.Cookies.Add(new HttpCookie(FormsAuthentication.FormsCookieName, encryptedTicket));
                FormsAuthentication.SetAuthCookie(encryptedTicket, true);
            }
            else
            {
                FormsAuthentication.SetAuthCookie(encryptedTicket, false);
            }
        }

        //Gets ticket
        public static FormsAuthenticationTicket GetTicket()
        {
            FormsAuthenticationTicket ticket = null;
            // Returns null unless a forms-authenticated user is present, because only then is the
            // identity name the encrypted ticket written by SetAuthCookie.
            if (HttpContext.Current.User!=null && HttpContext.Current.User.Identity.IsAuthenticated && (HttpContext.Current.User.Identity is FormsIdentity))
            {
                ticket = FormsAuthentication.Decrypt(HttpContext.Current.User.Identity.Name);
            }

            return ticket;
        }

        public static void Logout()
        {
            FormsAuthentication.SignOut();
        }
    }
}
