/*
 * Hosts the app's main page and also serves as a shared helper for server calls. The constructor
 * restores the saved areas, server address, project number and timeout from Application
 * properties, publishes itself through the static mp, and starts a background task. Server calls
 * POST form-encoded parameters plus the project number to an IncludeProject variant of an ASMX
 * function. They take the text between the first two ';;;' markers, optionally decrypt it from
 * hex-encoded AES-CBC, and pass it to a callback. getReturnedRows splits such text into rows on
 * ';;;' and into fields on ':::'.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;
using PCLCrypto;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
 
namespace Client_View
{
    public partial class MainPage : ContentPage
    {
        /// <summary>
        /// Set in the constructor so other pages and static code can reach the live instance;
        /// constructing a second MainPage overwrites it.
        /// </summary>
        public static MainPage mp;

        /// <summary>
        /// Cleared in the constructor and in ActivityOccurred; while it is true, the next
        /// ActivityOccurred reinstalls this page as the application's root.
        /// </summary>
        public bool m_bLogOut;

        public string m_szServer = "";
        public int m_nProject = 1;
        /// <summary>
        /// Overwritten by the saved TimeOut property when present; a non-numeric saved value
        /// becomes 0 through Int32Parse.
        /// </summary>
        public int m_nTimeOut = 300;                  // in seconds

        /// <summary>
        /// Filled from the saved Areas string in the constructor; duplicates are kept and empty
        /// entries are skipped.
        /// </summary>
        public List<string> selectedAreas = new List<string>();

        public DateTime m_dtLastAction = DateTime.Now;

        public MainPage()
        {
            InitializeComponent();

            mp = this;

            // Get the Areas
            if (Application.Current.Properties.ContainsKey("Areas"))
            {
                string szAreas = Application.Current.Properties["Areas"] as string;

                int n1, n2;
                n1 = 0;
                // Only text followed by ';;;' is taken, so a final piece without a terminator is
                // dropped. Example: "A;;;;;;B;;;C" yields A and B: the empty piece between the
                // first two markers is skipped, and C has no terminator.
                while ((n2 = szAreas.IndexOf(";;;", n1)) != -1)
                {
                    string szTemp = szAreas.Substring(n1, n2 - n1);
                    if ((szTemp != null) && (szTemp != ""))
                    {
                        selectedAreas.Add(szTemp);
                    }
                    n1 = n2 + 3;
                }
            }

            if (Application.Current.Properties.ContainsKey("IPAddress"))
            {
                m_szServer = Application.Current.Properties["IPAddress"] as string;
            }

            if (Application.Current.Properties.ContainsKey("Project"))
            {
                // Calls through mp, which was set to this instance a few lines above; an
                // unparsable value gives project 0.
                m_nProject = mp.Int32Parse(Application.Current.Properties["Project"] as string);
            }

            if (Application.Current.Properties.ContainsKey("TimeOut"))
            {
                m_nTimeOut = mp.Int32Parse(Application.Current.Properties["TimeOut"] as string);
            }

            m_bLogOut = false;
            // Waiter.run is started on a task that is not awaited, so the constructor returns
            // without waiting for it.
            Task.Factory.StartNew(Waiter.run);
        }

        /// <summary>
        /// Returns 0 instead of throwing for null, non-numeric or out-of-range input, so callers
        /// cannot tell a stored 0 from a failed parse.
        /// </summary>
        public int Int32Parse(string szIn)
        {
            try
            {
                return Int32.Parse(szIn);
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Meant to be called on user interaction. If the logged-out flag is set, this page is
        /// wrapped in a fresh NavigationPage and made the app's root again, and then the
        /// last-action timestamp is refreshed.
        /// </summary>
        public void ActivityOccurred()
        {
            // Are we logged out?
            if (m_bLogOut == true)
            {
                App.m_App.MainPage = new NavigationPage(mp);
                m_bLogOut = false;
            }

            m_dtLastAction = DateTime.Now;
        }

        /// <summary>
        /// Opens the PCLCrypto algorithm, builds a symmetric key from the raw key bytes and
        /// decrypts the whole buffer in one call. Any exception, such as an unsupported key length
        /// or invalid padding, leaves the result null.
        /// </summary>
        static byte[] decryptDataBuffer(byte[] derivedKeyBuffer, byte[] bufferToDecrypt, SymmetricAlgorithm algName, int keysize, byte[] ivBuffer)
        {
            byte[] decryptedString = null;
            try
            {
                var bufferDecrypt = WinRTCrypto.CryptographicBuffer.CreateFromByteArray(bufferToDecrypt);

                var objAlg = WinRTCrypto.SymmetricKeyAlgorithmProvider.OpenAlgorithm(algName);
                var derivedPwKey = objAlg.CreateSymmetricKey(derivedKeyBuffer);

                decryptedString = WinRTCrypto.CryptographicEngine.Decrypt(derivedPwKey, bufferDecrypt);
            }
            catch (Exception ex)
            {
            }

            return decryptedString;
        }

        /// <summary>
        /// Turns an uppercase hex string into bytes, decrypts them with AES-CBC and PKCS7 padding
        /// under a fixed UTF-8 key, and returns the UTF-8 text. It returns null when decryption
        /// fails. With an odd-length input, the final character is ignored because of the integer
        /// halving.
        /// </summary>
        public string Decrypt(string szInput)
        {
            SymmetricAlgorithm algName = SymmetricAlgorithm.AesCbcPkcs7;
            string szPassword = "YOUR_32_CHARACTER_AES_KEY_HERE__";

            int n;

            byte[] szEncrypted = new byte[szInput.Length / 2];
            for (n = 0; n < (szInput.Length / 2); n++)
            {
                // Each pair of characters makes one byte, with the first character as the high
                // nibble and the second as the low nibble. Example: 'A' (65) gives (65-65+10)*16 =
                // 160, and '5' (53) adds 5, so "A5" becomes 165. Lowercase a-f is not recognised
                // as a hex digit.
                uint nByte1 = szInput[n * 2];
                uint nByte2 = szInput[n * 2 + 1];
                uint nByte = 0;
                if ((nByte1 >= 65) && (nByte1 <= 70))
                {
                    nByte = (nByte1 - 65 + 10) * 16;
                }
                else if ((nByte1 >= 48) && (nByte1 <= 57))
                {
                    nByte = (nByte1 - 48) * 16;
                }
                else
                {
                    nByte = 0;
                }
                if ((nByte2 >= 65) && (nByte2 <= 70))
                {
                    nByte += (nByte2 - 65 + 10);
                }
                else if ((nByte2 >= 48) && (nByte2 <= 57))
                {
                    nByte += (nByte2 - 48);
                }
                else
                {
                    nByte = 0;
                }

                szEncrypted[n] = (byte)(nByte);
            }

            byte[] key = WinRTCrypto.CryptographicBuffer.ConvertStringToBinary(szPassword, Encoding.UTF8);
            byte[] iv = WinRTCrypto.CryptographicBuffer.ConvertStringToBinary("", Encoding.UTF8);

            var decryptedStringBuffer = decryptDataBuffer(key, szEncrypted, algName, key.Length, iv);

            if (decryptedStringBuffer == null)
            {
                return null;
            }

            return WinRTCrypto.CryptographicBuffer.ConvertBinaryToString(Encoding.UTF8, decryptedStringBuffer);
        }

        /// <summary>
        /// Mirrors decryptDataBuffer: it builds the key, encrypts the byte array and copies the
        /// result out into a new array. Any exception leaves the return value null.
        /// </summary>
        static byte[] encryptDataBuffer(byte[] derivedKeyBuffer, byte[] bufferToEncrypt, SymmetricAlgorithm algName, int keysize, byte[] ivBuffer)
        {
            byte[] encryptedString = null;
            try
            {
                var objAlg = WinRTCrypto.SymmetricKeyAlgorithmProvider.OpenAlgorithm(algName);
                var derivedPwKey = objAlg.CreateSymmetricKey(derivedKeyBuffer);

                var bufferEncrypt = WinRTCrypto.CryptographicBuffer.CreateFromByteArray(bufferToEncrypt);
                var encryptedBuffer = WinRTCrypto.CryptographicEngine.Encrypt(derivedPwKey, bufferEncrypt);

                WinRTCrypto.CryptographicBuffer.CopyToByteArray(encryptedBuffer, out encryptedString);
            }
            catch (Exception ex)
            {
            }

            return encryptedString;
        }

        /// <summary>
        /// Produces the uppercase hex form that Decrypt reads back. It returns an empty string on
        /// any failure, including null Data or a null buffer from encryptDataBuffer, because the
        /// foreach then throws inside the try.
        /// </summary>
        public static string Encrypt(string Data)
        {
            string szReturn = "";

            try
            {
                // Rounds the length up past the next multiple of 32, so at least one zero byte is
                // always added: length 10 gives 32 and length 32 gives 64. The zeros are part of
                // the plaintext, so Decrypt returns them as trailing NUL characters.
                var padding = Data.Length / 32 * 32 + 32;
                byte[] szPlain = new byte[padding];
                for (int n = 0; n < Data.Length; n++)
                {
                    // The cast keeps only the low byte of each char, so characters above 0xFF are
                    // truncated.
                    szPlain[n] = (byte)Data[n];
                }
                for (int n = Data.Length; n < padding; n++)
                {
                    szPlain[n] = 0;
                }

                SymmetricAlgorithm algName = SymmetricAlgorithm.AesCbcPkcs7;
                string szPassword = "YOUR_32_CHARACTER_AES_KEY_HERE__";

                byte[] key = WinRTCrypto.CryptographicBuffer.ConvertStringToBinary(szPassword, Encoding.UTF8);
                byte[] iv = WinRTCrypto.CryptographicBuffer.ConvertStringToBinary("", Encoding.UTF8);

                var encryptedString = encryptDataBuffer(key, szPlain, algName, key.Length, iv);
                // Each ciphertext byte becomes two uppercase hex digits, so the output is twice as
                // long as the ciphertext.
                foreach (int byteValue in encryptedString)
                {
                    szReturn += byteValue.ToString("X2");
                }
            }
            catch
            {
            }

            return szReturn;
        }

        /// <summary>
        /// Maps each char to exactly one byte and replaces anything above 0x7F with '?', so the
        /// byte count always equals the string length.
        /// </summary>
        public byte[] StringToAscii(string s)
        {
            byte[] retval = new byte[s.Length];
            for (int ix = 0; ix < s.Length; ++ix)
            {
                char ch = s[ix];
                if (ch <= 0x7f)
                    retval[ix] = (byte)ch;
                else
                    retval[ix] = (byte)'?';
            }
            return retval;
        }

        /// <summary>
        /// Makes two passes over the response. The first counts the ';;;'-terminated rows and takes
        /// the field count from the ':::' separators in the first row only; the second fills each
        /// row with that many slots. Example: "a:::b;;;c:::d;;;" gives 2 rows of 2 fields each. Any
        /// text after the last ';;;' is ignored.
        /// </summary>
        public string[][] getReturnedRows(string szResponse)
        {
            int n1, n2;
            int n;
            n1 = 0;
            n2 = 0;
            n = 0;

            int m1 = 0;
            int m2 = 0;

            int numFields = 1;
            while ((n1 = szResponse.IndexOf(";;;", n2)) != -1)
            {
                string szLine = szResponse.Substring(n2, n1 - n2);

                // Count the number of fields
                if (n == 0)
                {
                    m1 = 0;
                    m2 = 0;
                    while ((m1 = szLine.IndexOf(":::", m2)) != -1)
                    {
                        m2 = m1 + 3;
                        numFields++;
                    }
                }

                n2 = n1 + 3;
                n++;
            }

            string[][] AllRows = new string[n][];

            n1 = 0;
            n2 = 0;
            n = 0;
            while ((n1 = szResponse.IndexOf(";;;", n2)) != -1)
            {
                string szLine = szResponse.Substring(n2, n1 - n2);

                int l1, l2;
                l1 = 0;
                l2 = 0;
                int l = 0;

                // A row with fewer ':::' separators than the first row leaves its trailing slots
                // null.
                string[] szRow = new string[numFields];

                while ((l1 = szLine.IndexOf(":::", l2)) != -1)
                {
                    string szTemp = szLine.Substring(l2, l1 - l2);
                    szRow[l] = szTemp;
                    l2 = l1 + 3;
                    l++;
                }
                // Last Column
                string szTemp3 = szLine.Substring(l2, szLine.Length - l2);
                // The text after the last ':::' goes into the next slot when one remains.
                if (l < szRow.Length)
                {
                    szRow[l] = szTemp3;
                }

                if (n < AllRows.Length)
                {
                    AllRows[n] = szRow;
                }
                n2 = n1 + 3;
                n++;
            }

            return AllRows;
        }

        /// <summary>
        /// Builds the URL from the server address and the function name, which may carry a query
        /// string. The part before '?' gets "IncludeProject" appended, and the query moves into a
        /// form-encoded POST body with nProject added. Example: "GetX?a=1" posts
        /// "a=1&amp;nProject=1" to .../GetXIncludeProject. The callback receives the payload,
        /// decrypted if requested, or null after an exception.
        /// </summary>
        public async void CallServerFunctionRetry(string szFunction, bool bSend, Func<string, bool> HandleOutput, bool bDecrypt)
        {
            WebResponse response = null;
            Stream dataStream = null;
            StreamReader reader = null;
            try
            {
                string szUrl = "http://" + m_szServer + "/GPSService/Service1.asmx/" + szFunction;

                // Call the IncludeProject variant and send the parameters plus the project in the body
                int nPos = szUrl.IndexOf('?');
                string szNewUrl = szUrl;
                string szSend = "";
                if (nPos != -1)
                {
                    szNewUrl = szUrl.Substring(0, nPos) + "IncludeProject";
                    szSend = szUrl.Substring(nPos + 1, szUrl.Length - nPos - 1) + "&nProject=" + m_nProject.ToString();
                }
                else
                {
                    szNewUrl = szUrl + "IncludeProject";
                    szSend = "nProject=" + m_nProject.ToString();
                }
                var request = WebRequest.Create(szNewUrl);
                request.ContentType = "application/x-www-form-urlencoded";
                request.Method = "POST";

                byte[] bytes = StringToAscii(szSend);

                Stream requestStream = null;
                try
                {
                    // A WebException raised while opening or writing the body is caught here, and
                    // the code still goes on to request the response; the request stream is
                    // disposed in either case.
                    requestStream = await request.GetRequestStreamAsync();
                    if (bytes.Length > 0)
                    {
                        requestStream.Write(bytes, 0, bytes.Length);
                    }
                }
                catch (WebException ex)
                {
                }
                finally
                {
                    if (requestStream != null)
                    {
                        requestStream.Dispose();
                    }
                }

                response = await request.GetResponseAsync();

                dataStream = response.GetResponseStream();
                reader = new StreamReader(dataStream);
                string responseFromServer = reader.ReadToEnd();

                string szText = "";
                // The payload is the text between the first and second ';;;' markers, and an empty
                // string is used if either marker is missing. Example: "x;;;ABC;;;y" yields "ABC".
                int nStart = responseFromServer.IndexOf(";;;", 0);
                if (nStart != -1)
                {
                    int nEnd = responseFromServer.IndexOf(";;;", nStart + 3);
                    if (nEnd != -1)
                    {
                        szText = responseFromServer.Substring(nStart + 3, nEnd - nStart - 3);
                    }
                }

                string szTextOut = szText;
                if (bDecrypt)
                {
                    // Decrypt returns null when decryption fails, so HandleOutput can receive null
                    // even when the HTTP call succeeded.
                    szTextOut = Decrypt(szText);
                }
                HandleOutput(szTextOut);

                if (dataStream != null)
                {
                    dataStream.Dispose();
                }
                if (reader != null)
                {
                    reader.Dispose();
                }
                if (response != null)
                {
                    response.Dispose();
                }
            }
            catch (Exception ex)
            {
                // Disposes whatever had been opened before the failure and then reports the
                // failure to the caller with null.
                if (dataStream != null)
                {
                    dataStream.Dispose();
                }
                if (reader != null)
                {
                    reader.Dispose();
                }
                if (response != null)
                {
                    response.Dispose();
                }
                HandleOutput(null);
            }
        }

        /// <summary>
        /// Tap handlers wired from the XAML. Areas and Settings are pushed onto the existing
        /// navigation stack.
        /// </summary>
        void Areas_Tapped(object sender, System.EventArgs e)
        {
            Navigation.PushAsync(new Areas());
        }

        /// <summary>
        /// Replaces the whole root page with a new navigation stack that starts at Login, so the
        /// current stack is discarded rather than pushed onto.
        /// </summary>
        void Login_Tapped(object sender, System.EventArgs e)
        {
            App.m_App.MainPage = new NavigationPage(new Login());
        }

        void Settings_Tapped(object sender, System.EventArgs e)
        {
            Navigation.PushAsync(new Settings());
        }
    }
}
