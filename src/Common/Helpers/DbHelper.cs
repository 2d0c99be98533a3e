/*
 * Builds SQL Server connection strings in two steps: a master connection from a JSON file under
 * the content root, then a per-company connection looked up in the master database's
 * COMPANY_DATABASE_INFO table. The company id comes from the first label of the request's Referer
 * host, with a fixed default in development or when the header cannot be parsed. Stored passwords
 * are hex text that FromHexString turns back into UTF-16 characters, which Encrypt then XORs with
 * a key before they go into the connection string.
 */
using Dapper;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Hosting;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ImsPosLibraryCore.BusinessModels;
using ImsPosLibraryCore.Models;
using System;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Text;

namespace CustomerLibrary.Common.Helpers
{
    public class DbHelper : IConnectionDbInfo
    {

        /// <summary>
        /// These instance fields hold the parts of the last tenant connection built by
        /// getDomainConnectionString; they stay null until it finds a row.
        /// </summary>
        private string _USER;
        private string _PASSWORD;
        private string _DATABASE;
        private string _SERVER;
        private string _TERMINAL;
        private string _DIVISION;
        private string _ORDERSYNCURL;
        public static ConnectingUser ConUser { get; set; }
        public static string SqlConnectionString { get; set; }
        public static SystemSettings settings { get; set; }

        public static string SyncServerUrl { get; set; }
        private string _MAINDB_CON;
        private readonly IWebHostEnvironment env;
        private readonly IHttpContextAccessor _httpContextAccessor;
        /// <summary>
        /// Only the hosting environment and the HTTP context accessor are kept; the instance
        /// methods need both to locate the master file and read the Referer header.
        /// </summary>
        public DbHelper(IWebHostEnvironment _env, IHttpContextAccessor httpContextAccessor, GeneralBusinessMethods GBM)
        {
            env = _env;
            _httpContextAccessor = httpContextAccessor;


        }
        /// <summary>
        /// The locals below shadow the instance fields, so this static method leaves no state
        /// behind and only returns the string it builds.
        /// </summary>
        public static string getMasterDbConnectionString(string AppPath)
        {
            try
            {
                string _USER = "", _PASSWORD = "", _DATABASE = "", _TERMINAL = "", _SERVER = "", connectionString;
                // The file must hold a JSON object with SERVER, DATABASE, USER and PASSWORD keys;
                // a missing key yields null, and the ToString call on it throws, which is
                // rethrown.
                if (File.Exists(Path.Combine(AppPath, "DbConnection.txt")))
                {
                    using (StreamReader reader = File.OpenText(Path.Combine(AppPath, "DbConnection.txt")))
                    {
                        JObject fileData = (JObject)JsonConvert.DeserializeObject(reader.ReadToEnd());
                        connectionString = new SqlConnectionStringBuilder
                        {
                            DataSource = _SERVER = fileData["SERVER"]!.ToString(),
                            InitialCatalog = _DATABASE = fileData["DATABASE"]!.ToString(),
                            UserID = _USER = fileData["USER"]!.ToString(),
                            Password = _PASSWORD = Encrypt(FromHexString(fileData["PASSWORD"]!.ToString()), "ENCRYPTION_KEY_PLACEHOLDER"),
                            TrustServerCertificate = true,
                            Encrypt = false
                        }.ConnectionString;

                    }
                }
                else
                {
                    // A missing file does not throw; the caller receives this message text in
                    // place of a connection string.
                    connectionString = "DbConnection File not Found";
                }
                return connectionString;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        public string GetInitialConnection()
        {
            return getDomainConnectionString();
        }
        public string getDomainConnectionString()
        {
            // The master connection string is rebuilt from the file on every call rather than
            // cached.
            string masterdb = DbHelper.getMasterDbConnectionString(env.ContentRootPath);
            string compDomainName = GetCurrentCompanyIdFromDomain();
            _MAINDB_CON = masterdb;
            using (SqlConnection conn = new SqlConnection(_MAINDB_CON))
            {
                try
                {
                    // The parameterised COMPANYID filter means the domain-derived id never becomes
                    // part of the SQL text.
                    string query = "SELECT TOP (1) * FROM [dbo].[COMPANY_DATABASE_INFO] WHERE COMPANYID = @COMPANYID";
                    // Execute the query and map its results to an object
                    var result = conn.QueryFirstOrDefault<dynamic>(query, new { COMPANYID = compDomainName });
                    if (result != null)
                    {
                        // Map data from the returned object to class properties
                        _USER = result.DBUSER;
                        // The password column holds hex text; it is decoded and then XORed with
                        // Encrypt's default key.
                        _PASSWORD = Encrypt(FromHexString(result.DBPASSWORD.ToString()));

                        _SERVER = result.SERVERNAME;
                        _DATABASE = result.DATABASENAME;
                        return new SqlConnectionStringBuilder
                        {
                            DataSource = _SERVER,
                            UserID = _USER,
                            Password = _PASSWORD,
                            InitialCatalog = _DATABASE,
                            TrustServerCertificate = true,
                            Encrypt = false
                        }.ConnectionString;

                    }
                    else
                    {
                        // No matching company row is treated as a configuration error and ends the
                        // request with this message.
                        throw new Exception("Setting EnableOfflineSale might be mismatched or connection info might be incorrect. Please Contact Administrator!");
                    }
                }
                catch (Exception ex)
                {
                    throw ex;
                }
            }

        }

        public string GetCurrentCompanyIdFromDomain()
        {
            // Development always maps to the fixed default company, whatever the request.
            if (env.IsDevelopment())
            {
                return "democompany125";
            }
            else
            {
                string compDomainName = "democompany125";
                try
                {
                    // Reading HttpContext outside a request, or a Referer that is not an absolute
                    // URI, throws and falls through to the default id in the catch.
                    var referer = _httpContextAccessor.HttpContext.Request.Headers["Referer"].ToString();
                    if (String.IsNullOrEmpty(referer)) return compDomainName;
                    var url = new Uri(referer);

                    var domaink = url.Host.Split('.');
                    if ((!domaink.ToList().Any())) return compDomainName;
                    if ((domaink.Length == 1) && (domaink[0].ToLower() == compDomainName)) return compDomainName;
                    compDomainName = ((domaink.Length > 1) && (domaink[0].ToLower() == "www")) ? (domaink[1]) : (domaink[0]);

                }
                catch (Exception)
                {
                    return compDomainName;
                }

                return compDomainName;
            }
        }
        /// <summary>
        /// Unlike the other builders, this one takes its parts as arguments; the password is still
        /// expected as hex text and is decoded here.
        /// </summary>
        public static string getTenantConnectinString(string server, string user, string password, string database)
        {
            return new SqlConnectionStringBuilder
            {
                DataSource = server,
                UserID = user,
                Password = Encrypt(FromHexString(password), "ENCRYPTION_KEY_PLACEHOLDER"),
                InitialCatalog = database,
                TrustServerCertificate = true
            }.ConnectionString;
        }

        /// <summary>
        /// Each character is XORed with one key character, so running the output through again with
        /// the same key returns the input, and one routine serves both directions.
        /// </summary>
        public static string Encrypt(string txtValue, string Key = "ENCRYPTION_KEY_PLACEHOLDER")
        {
            try
            {
                int i;
                string txtBoxChar;
                string strKey;
                string encryptedtext = "";
                int _keyCharAt = 1;
                // The key index is i % Key.Length with i starting at 1, so a 3-character key is
                // used at indexes 1, 2, 0, 1, 2, 0 over a 6-character text.
                for (i = 1; i <= Convert.ToInt32(txtValue.Length); i++)
                {
                    txtBoxChar = txtValue.Substring(i - 1, 1);
                    _keyCharAt = i % Key.Length;
                    strKey = Key.Substring(_keyCharAt);

                    // Only the first byte of each ASCII encoding is used; a character outside
                    // ASCII is encoded as '?' before the XOR.
                    int AscTextBox = Convert.ToByte(Encoding.ASCII.GetBytes(txtBoxChar)[0]);
                    int AscStrKey = Convert.ToByte(Encoding.ASCII.GetBytes(strKey)[0]);
                    int StrXor = (int)(AscTextBox ^ AscStrKey);
                    encryptedtext = encryptedtext + Convert.ToChar(StrXor).ToString();
                }
                return encryptedtext;
            }
            catch (Exception)
            {
                // Any failure, such as a null input, yields this fixed text instead of an
                // exception.
                return "erro";
            }

        }
        public static string ToHexString(string str)
        {
            var sb = new StringBuilder();

            // UTF-16LE gives two bytes per character, so "A" becomes "4100" and each character
            // takes four hex digits.
            var bytes = Encoding.Unicode.GetBytes(str);
            foreach (var t in bytes)
            {
                sb.Append(t.ToString("X2"));
            }

            return sb.ToString();
        }

        public static string FromHexString(string hexString)
        {
            // The inverse of ToHexString; an odd trailing digit is dropped, and a non-hex pair
            // makes Convert.ToByte throw.
            var bytes = new byte[hexString.Length / 2];
            for (var i = 0; i < bytes.Length; i++)
            {
                bytes[i] = Convert.ToByte(hexString.Substring(i * 2, 2), 16);
            }

            return Encoding.Unicode.GetString(bytes);
        }
    }


}
