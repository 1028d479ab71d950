/*
 * Decodes an AES-encrypted licence token from settings into licence fields and decides whether the
 * application is licensed. The constructor and ApplyKey both store a token and call DecodeLicence.
 * DecodeLicence decrypts the token with DecryptString, splits the plain text on '#', fills the
 * fields and then calls LicenceCheck. LicenceCheck compares the entry assembly's major version and
 * the expiry with a time read from an NTP server through GetNetworkTime, which falls back to the
 * local clock. EncryptString uses the same key, IV, mode, padding and encoding as DecryptString,
 * so its output is a token DecodeLicence can read.
 */
using Microsoft.Extensions.Options;

using Newtonsoft.Json.Linq;

using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;

using torveDex.Data;
using static torveDex.Data.Settings;

namespace torveDex.Services
{
    /// <summary>
    /// State is computed on construction and changes only through ApplyKey or a later call to
    /// LicenceCheck; reading the properties never decodes again.
    /// </summary>
    public class AppLicence
    {
        /// <summary>
        /// The UTF-8 bytes of this constant become the AES key in both directions, so their length
        /// must be a size AES accepts (16, 24 or 32 bytes), and changing it makes every token
        /// issued under the old value undecryptable.
        /// </summary>
        private const string _key = "REPLACE_WITH_32_CHAR_LICENCE_KEY";
        private bool _islicenced = false;
        /// <summary>
        /// Set true only by LicenceCheck, when the clock falls within 21 days after expiry.
        /// </summary>
        private bool _inGracePeriod = false;
        private string _licencekey = string.Empty;
        private string _schoolnumber = string.Empty;
        private string? _schoolname = string.Empty;
        private string _email = string.Empty;
        private string? _apikey = string.Empty;
        private string? _apischoolcode = string.Empty;
        private SMS? _sms = null;
        private Locale? _locale = null;
        /// <summary>
        /// Default before any decode; the empty-key branch restores this same value.
        /// </summary>
        private Version _version = new Version(3, 0);
        private DateTime _expiry;
        private readonly ISyncLoggingService _logging;

        public AppLicence(IOptionsMonitor<Settings> settings, ISyncLoggingService logging)
        {
            _logging = logging;
            // The key is read once from the current settings, so a later change to the configured
            // key takes effect only through ApplyKey.
            _licencekey = settings.CurrentValue.Licence.Key;
            DecodeLicence();
        }

        public string Key { get { return _key; } }
        public bool IsLicenced { get { return _islicenced; } }
        public bool inGracePeriod { get { return _inGracePeriod; } }
        public string SchoolNumber { get { return _schoolnumber; } }
        public string SchoolName { get { return _schoolname; } }
        public string Email { get { return _email; } }
        public Version Version { get { return _version; } }
        public DateTime Expiry { get { return _expiry; } }
        public string ApiKey { get { return _apikey; } }
        public string ApiSchoolCode { get { return _apischoolcode; } }
        public SMS? SMS { get { return _sms; } }
        public Locale? Locale { get { return _locale; } }

        /// <summary>
        /// Replaces the stored token and runs the whole decode again, so the fields and flags are
        /// rebuilt from the new token or set by the empty-key or failure path.
        /// </summary>
        public void ApplyKey(string key)
        {
            _licencekey = key;
            DecodeLicence();
        }

        /// <summary>
        /// There are three outcomes. An empty key gives an unlicensed state marked as invalid, and
        /// a token that fails anywhere in decrypting or parsing gives the error state. A good token
        /// fills the fields and leaves the decision to LicenceCheck.
        /// </summary>
        private void DecodeLicence()
        {
            _logging.Log(Level.Debug, "[LICENCE] Current User: " + Environment.UserName);
            _logging.Log(Level.Debug, "[LICENCE] User Domain: " + Environment.UserDomainName);
            _logging.Log(Level.Debug, $"[LICENCE] Is Interactive: {Environment.UserInteractive}");
            _logging.Log(Level.Debug, $"[LICENCE] Licence Key Present: {!string.IsNullOrEmpty(_licencekey)}");
            
            if (!string.IsNullOrEmpty(_licencekey))
            {
                _logging.Log(Level.Debug, $"[LICENCE] Licence Key Length: {_licencekey.Length}");
                _logging.Log(Level.Debug, "[LICENCE] Licence Key First 20 chars: " + 
                    (_licencekey.Length > 20 ? _licencekey.Substring(0, 20) : _licencekey) + "...");
            }

            // This branch returns before decryption, so DecryptString never receives an empty
            // token; the expiry here is parsed by Convert.ToDateTime with the current culture.
            if (string.IsNullOrEmpty(_licencekey))
            {
                _logging.Log(Level.Debug, "[LICENCE] Licence key is null or empty");
                _expiry = Convert.ToDateTime("01/01/2025");
                _version = new Version(3, 0);
                _email = "";
                _schoolname = "Invalid Licence Key";
                _schoolnumber = "";
                _islicenced = false;
                _inGracePeriod = false;
                return;
            }

            string? tmpSchoolNumber = String.Empty;
            string? tmpSchoolName = String.Empty;
            string? tmpEmailAddress = String.Empty;
            string? tmpLicenceVersion = String.Empty;
            string? tmpLicenceExpiryDate = String.Empty;
            string? tmpApiKey = String.Empty;
            string? tmpApiSchoolCode = String.Empty;
            string? _tmpSMS = String.Empty;
            string? _tmpLocale = String.Empty;
            
            try
            {
                _logging.Log(Level.Debug, "[LICENCE] Attempting to decrypt licence key...");
                string? result = DecryptString(_key, _licencekey, _logging);
                _logging.Log(Level.Debug, $"[LICENCE] Decryption successful. Decrypted length: {result?.Length ?? 0}");
                
                // The plain text holds '#'-separated fields in a fixed order: school number,
                // school name, email, version, expiry, API key, API school code, and optionally
                // SMS and locale. Fewer than seven fields throws IndexOutOfRangeException, which
                // the catch turns into the error state.
                string[] tmpType = result.Split("#");
                tmpSchoolNumber = tmpType[0];
                tmpSchoolName = tmpType[1];
                tmpEmailAddress = tmpType[2];
                tmpLicenceVersion = tmpType[3];
                tmpLicenceExpiryDate = tmpType[4];
                tmpApiKey = tmpType[5];
                tmpApiSchoolCode = tmpType[6];
                // if same as above then didnt sms locale its an old token
                if (tmpType.Length > 7)
                {
                    // Older tokens stop at seven fields. A longer token must carry both SMS and
                    // locale, because with eight fields the read of index 8 throws and the decode
                    // falls into the catch.
                    _tmpSMS = tmpType[7];
                    _tmpLocale = tmpType[8];
                }
                CultureInfo provider = CultureInfo.InvariantCulture;
                _logging.Log(Level.Debug, "[LICENCE] Parsing expiry date: " + tmpLicenceExpiryDate);
                // The expiry must be exactly dd/MM/yyyy under the invariant culture; any other
                // layout throws FormatException and ends in the error state. Only a date is given,
                // so the stored time is midnight at the start of that day.
                _expiry = DateTime.ParseExact(tmpLicenceExpiryDate, "dd/MM/yyyy", CultureInfo.InvariantCulture);
                // new Version needs two to four dot-separated numbers, so "3.1" parses while a
                // bare "3" throws and also lands in the catch.
                _version = new Version(tmpLicenceVersion);
                _email = tmpEmailAddress;
                _schoolname = tmpSchoolName;
                _schoolnumber = tmpSchoolNumber;
                _apikey = tmpApiKey;
                _apischoolcode = tmpApiSchoolCode;
                if (!String.IsNullOrEmpty(_tmpSMS))
                {
                    // Enum.Parse here is case-sensitive and accepts a member name or a numeric
                    // string; an unknown name throws and sends the decode to the catch.
                    _sms = (SMS?)Enum.Parse(typeof(SMS), _tmpSMS);
                }
                else
                {
                    _sms = null;
                }

                if (!String.IsNullOrEmpty(_tmpLocale))
                {
                    _locale = (Locale?)Enum.Parse(typeof(Locale), _tmpLocale);
                }
                else
                {
                    _locale = null;
                }

                // Only a fully parsed token reaches LicenceCheck; the catch below never sets
                // either flag to true.
                LicenceCheck();
            }
            catch (Exception ex)
            {
                _logging.Log(Level.Error, "[LICENCE ERROR] Licence decode failed!");
                _logging.Log(Level.Debug, "[LICENCE ERROR] Exception Type: " + ex.GetType().Name);
                _logging.Log(Level.Debug, "[LICENCE ERROR] Exception Message: " + ex.Message);
                _logging.Log(Level.Debug, "[LICENCE ERROR] Stack Trace: " + ex.StackTrace);
                
                if (ex.InnerException != null)
                {
                    _logging.Log(Level.Debug, "[LICENCE ERROR] Inner Exception: " + ex.InnerException.Message);
                }
                
                // The error state mirrors the empty-key state but carries a different marker in
                // SchoolName, so the two causes can be told apart.
                _expiry = Convert.ToDateTime("01/01/2025");
                _version = new Version(3, 0, 0);
                _email = string.Empty;
                _schoolname = "<Licence Error>";
                _schoolnumber = string.Empty;
                _islicenced = false;
                _apikey = string.Empty;
                _apischoolcode = string.Empty;
                _sms = null;
                _locale = null;
            }
        }

        /// <summary>
        /// Grace example: ten days past expiry is within expiry plus 21 days, so the licence is off
        /// but in grace, while 22 days past falls to the last branch and is unlicensed. Any
        /// exception, including a null entry-assembly version on the Major access, ends unlicensed
        /// and not in grace.
        /// </summary>
        public void LicenceCheck()
        {
            Version? appversion = Assembly.GetEntryAssembly()?.GetName().Version;

            try
            {
                // GetNetworkTime does not throw. On network failure it returns the local clock, so
                // the expiry test then rests on the machine's own time.
                DateTime currentTime = GetNetworkTime();

                if (_version.Major == appversion.Major)
                {
                    _islicenced = true;
                }
                else
                {
                    _islicenced = false;
                }

                // DateTime comparison ignores Kind and compares ticks, and _expiry is midnight at
                // the start of its day, so a check made during the expiry day itself already falls
                // into the grace branch.
                if (currentTime <= _expiry)
                {
                    _islicenced = true;
                }
                else if (currentTime > _expiry && currentTime <= _expiry.AddDays(21))
                {
                    _islicenced = false;
                    _inGracePeriod = true;
                }
                else
                {
                    _islicenced = false;
                }
            }
            catch
            {
                _inGracePeriod = false;
                _islicenced = false;
            }
        }

        /// <summary>
        /// Sends a 48-byte NTP client request and returns the server's transmit time converted to
        /// local time. Any failure, whether DNS, socket or timeout, is caught and DateTime.Now is
        /// returned instead, so callers always get a value.
        /// </summary>
        private static DateTime GetNetworkTime()
        {
            try
            {
                //NTP server
                const string ntpServer = "pool.ntp.org";

                //NTP message size (RFC 2030)
                var ntpData = new byte[48];

                //Setting the Leap Indicator, Version Number and Mode values
                ntpData[0] = 0x1B; //LI = 0 (no warning), VN = 3 (IPv4 only), Mode = 3 (Client Mode)

                // Only the first resolved address is tried, and the socket below is created for
                // IPv4.
                var addresses = Dns.GetHostEntry(ntpServer).AddressList;
                //The UDP port number assigned to NTP is 123
                var ipEndPoint = new IPEndPoint(addresses[0], 123);

                using (var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
                {
                    socket.Connect(ipEndPoint);
                    // The timeout is set before Receive, so a server that never answers makes
                    // Receive throw after about six seconds and the local clock is used.
                    socket.ReceiveTimeout = 6000;
                    socket.Send(ntpData);
                    socket.Receive(ntpData);
                    socket.Close();
                }

                //Offset to get to the "Transmit Timestamp" field (time at which the reply 
                //departed the server for the client, in 64-bit timestamp format."
                const byte serverReplyTime = 40;

                //Get the seconds part
                ulong intPart = BitConverter.ToUInt32(ntpData, serverReplyTime);

                //Get the seconds fraction
                ulong fractPart = BitConverter.ToUInt32(ntpData, serverReplyTime + 4);

                //Convert From big-endian to little-endian
                intPart = SwapEndianness(intPart);
                fractPart = SwapEndianness(fractPart);

                // Seconds since the NTP epoch are multiplied by 1000, and the 32-bit fraction is
                // scaled to milliseconds by dividing by 2^32; for example, a fraction of
                // 0x80000000 adds 500 ms. Both parts are ulong, so intPart * 1000 cannot overflow.
                var milliseconds = (intPart * 1000) + ((fractPart * 1000) / 0x100000000L);

                //**UTC** time
                var networkDateTime = (new DateTime(1900, 1, 1, 0, 0, 0, DateTimeKind.Utc)).AddMilliseconds((long)milliseconds);

                // The epoch is built as UTC, so ToLocalTime gives local wall-clock time and
                // matches the kind of value the DateTime.Now fallback returns.
                return networkDateTime.ToLocalTime();
            }
            catch (Exception ex)
            {
                Console.WriteLine("NetworkTime Exception: " + ex.Message);
                return DateTime.Now;
            }
        }

        /// <summary>
        /// Reverses the low four bytes, for example 0x11223344 becomes 0x44332211, and ignores bits
        /// above 32. BitConverter returns the big-endian wire value in host byte order, so on a
        /// little-endian host this swap restores the real number.
        /// </summary>
        private static uint SwapEndianness(ulong x)
        {
            return (uint)(((x & 0x000000ff) << 24) +
                           ((x & 0x0000ff00) << 8) +
                           ((x & 0x00ff0000) >> 8) +
                           ((x & 0xff000000) >> 24));
        }

        /// <summary>
        /// Produces a Base64 token that DecryptString can read with the same key: UTF-8 key bytes,
        /// a new 16-byte IV array, CBC mode, PKCS7 padding and UTF-8 plain text.
        /// </summary>
        public static string EncryptString(string key, string plainText)
        {
            byte[] iv = new byte[16];
            byte[] array;

            using (Aes aes = Aes.Create())
            {
                aes.Key = Encoding.UTF8.GetBytes(key);
                aes.IV = iv;
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;

                ICryptoTransform encryptor = aes.CreateEncryptor(aes.Key, aes.IV);

                using (MemoryStream memoryStream = new MemoryStream())
                {
                    using (CryptoStream cryptoStream = new CryptoStream((Stream)memoryStream, encryptor, CryptoStreamMode.Write))
                    {
                        using (StreamWriter streamWriter = new StreamWriter((Stream)cryptoStream, Encoding.UTF8))
                        {
                            streamWriter.Write(plainText);
                        }
                        // ToArray is taken after the writer is disposed, because disposing it
                        // closes the CryptoStream, which writes the final padded block;
                        // MemoryStream.ToArray still works on a closed stream.
                        array = memoryStream.ToArray();
                    }
                }
            }
            return Convert.ToBase64String(array);
        }

        /// <summary>
        /// Returns the plain text or throws. A Base64 failure is logged, wrapped, then caught by
        /// the general handler below and logged again before being rethrown. A cryptographic
        /// failure is wrapped with a message about a corrupt or invalid key.
        /// </summary>
        public static string? DecryptString(string key, string cipherText, ISyncLoggingService logging)
        {
            try
            {
                logging.Log(Level.Debug, $"[DECRYPT] Input cipher text length: {cipherText?.Length ?? 0}");
                logging.Log(Level.Debug, $"[DECRYPT] Decryption key length: {key?.Length ?? 0}");
                
                byte[] iv = new byte[16];
                byte[] buffer;

                try
                {
                    buffer = Convert.FromBase64String(cipherText);
                    logging.Log(Level.Debug, $"[DECRYPT] Base64 decode successful. Buffer length: {buffer.Length}");
                }
                catch (FormatException fe)
                {
                    logging.Log(Level.Error, $"[DECRYPT ERROR] Base64 decode failed: {fe.Message}");
                    throw new Exception($"Licence key is not valid Base64 format. This may indicate the key was not read correctly from configuration.", fe);
                }

                using (Aes aes = Aes.Create())
                {
                    // If the key's UTF-8 bytes are not 16, 24 or 32 long, this assignment throws
                    // CryptographicException, which is reported as a corrupt or invalid licence
                    // key.
                    aes.Key = Encoding.UTF8.GetBytes(key);
                    aes.IV = iv;
                    aes.Mode = CipherMode.CBC;
                    aes.Padding = PaddingMode.PKCS7;

                    ICryptoTransform decryptor = aes.CreateDecryptor(aes.Key, aes.IV);

                    using (MemoryStream memoryStream = new MemoryStream(buffer))
                    {
                        using (CryptoStream cryptoStream = new CryptoStream((Stream)memoryStream, decryptor, CryptoStreamMode.Read))
                        {
                            using (StreamReader streamReader = new StreamReader(cryptoStream, Encoding.UTF8))
                            {
                                // Padding is checked when the last block is read, so a wrong key
                                // or damaged token usually throws CryptographicException here
                                // instead of returning text.
                                string? result = streamReader.ReadToEnd();
                                logging.Log(Level.Debug, $"[DECRYPT] Decryption completed successfully. Result length: {result?.Length ?? 0}");
                                return result;
                            }
                        }
                    }
                }
            }
            catch (CryptographicException ce)
            {
                logging.Log(Level.Error, $"[DECRYPT ERROR] Cryptographic error: {ce.Message}");
                logging.Log(Level.Debug, $"[DECRYPT ERROR] This suggests the encrypted data may be corrupted or the key is incorrect");
                throw new Exception($"Failed to decrypt licence key. The key may be corrupted or invalid.", ce);
            }
            catch (Exception ex)
            {
                logging.Log(Level.Error, $"[DECRYPT ERROR] Unexpected error during decryption: {ex.GetType().Name} - {ex.Message}");
                throw;
            }
        }
    }
}
