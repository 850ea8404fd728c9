/*
 * Talks to a SOAP web service over HTTP POST. Each public operation builds its request body with
 * LINQ to XML, BuildSoapEnvelope wraps it, and SendSoapAsync posts it and parses the whole reply
 * into an XDocument. LoginAsync returns a session ID that LogoutAsync and CheckGibUserAsync send
 * back, so login must come first for those calls. The user-list download does not use
 * SendSoapAsync: it streams its very large reply to a temp file, then decodes the base64 payload
 * into a zip file whose path the caller then owns. Errors surface as exceptions that carry the
 * service's fault text when one can be found.
 */
using LORRIRIA.MukellefKontrol.Core.Enums;
using LORRIRIA.MukellefKontrol.Core.DTOs;
using LORRIRIA.MukellefKontrol.Core.Interfaces;
using NLog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;

namespace LORRIRIA.MukellefKontrol.Infrastructure.ELogo
{
    public class ELogoClient : IELogoClient
    {
        private static readonly ILogger Logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Service URL given at construction. Every request is posted to it, and only the
        /// SOAPAction header and the body element select the operation.
        /// </summary>
        private readonly string _endpoint;

        /// <summary>
        /// Namespaces for the SOAP envelope, the operation elements, the data-contract login fields
        /// and serialized string arrays. BuildSoapEnvelope declares all four as prefixes on every
        /// request.
        /// </summary>
        private static readonly XNamespace Soapenv = "http://schemas.xmlsoap.org/soap/envelope/";
        private static readonly XNamespace Tem = "http://tempuri.org/";
        private static readonly XNamespace Efat = "http://schemas.datacontract.org/2004/07/eFaturaWebService";
        private static readonly XNamespace Arr = "http://schemas.microsoft.com/2003/10/Serialization/Arrays";

        /// <summary>
        /// The endpoint is stored without checks, so a null or malformed value fails only when a
        /// request calls WebRequest.Create.
        /// </summary>
        public ELogoClient(string endpoint)
        {
            _endpoint = endpoint;
        }

        /// <summary>
        /// Sends the credentials as a login structure and returns the sessionID element of the
        /// reply. That element is found by local name anywhere in the response, in any namespace.
        /// </summary>
        public async Task<string> LoginAsync(string username, string password)
        {
            var body = new XElement(Tem + "Login",
                new XElement(Tem + "login",
                    new XElement(Efat + "appStr", "LORRIRIA"),
                    new XElement(Efat + "passWord", password),
                    new XElement(Efat + "source", "ES"),
                    new XElement(Efat + "userName", username),
                    new XElement(Efat + "version", "1.0")
                )
            );

            var response = await SendSoapAsync(body, "Login");

            // Check for LoginResult
            var loginResult = response.Descendants().FirstOrDefault(e => e.Name.LocalName == "LoginResult");
            // A LoginResult of "false", in any letter case, means the credentials were rejected.
            // The reply's faultstring becomes the message if there is one; otherwise a fixed
            // invalid user name/password text is used.
            if (loginResult != null && loginResult.Value.Equals("false", StringComparison.OrdinalIgnoreCase))
            {
                var faultMessage = response.Descendants().FirstOrDefault(e => e.Name.LocalName == "faultstring");
                throw new Exception($"Login başarısız: {faultMessage?.Value ?? "Geçersiz kullanıcı adı/şifre"}");
            }

            // Extract sessionID
            var sessionIdElement = response.Descendants().FirstOrDefault(e => e.Name.LocalName == "sessionID");
            // A missing or empty sessionID is treated as a failure even when LoginResult was
            // absent or not "false".
            if (sessionIdElement == null || string.IsNullOrEmpty(sessionIdElement.Value))
            {
                throw new Exception("SessionID alınamadı.");
            }

            // Only the first eight characters of the session ID are logged. Math.Min keeps
            // Substring in range for shorter IDs, so a 5-character ID is logged whole, followed by
            // the ellipsis.
            Logger.Info("eLogo login başarılı. SessionID: {SessionId}", sessionIdElement.Value.Substring(0, Math.Min(8, sessionIdElement.Value.Length)) + "...");
            return sessionIdElement.Value;
        }

        /// <summary>
        /// The reply content is ignored, so success here means only that SendSoapAsync returned
        /// without throwing.
        /// </summary>
        public async Task LogoutAsync(string sessionId)
        {
            var body = new XElement(Tem + "Logout",
                new XElement(Tem + "sessionID", sessionId)
            );

            await SendSoapAsync(body, "Logout");
            Logger.Info("eLogo logout başarılı.");
        }

        /// <summary>
        /// Loads the whole downloaded zip into memory and deletes the temp file afterwards. A
        /// failed delete is only traced, so the file can stay in the temp folder.
        /// </summary>
        public async Task<byte[]> GetUserListNewAsync(string username, string password, UserListType listType)
        {
            var zipPath = await GetUserListNewToFileAsync(username, password, listType);

            try
            {
                var zipBytes = File.ReadAllBytes(zipPath);
                Logger.Info("getUserListNew başarılı. Tür: {ListType}, Boyut: {Size} bytes",
                    listType, zipBytes.Length);
                return zipBytes;
            }
            finally
            {
                try
                {
                    File.Delete(zipPath);
                }
                catch (Exception ex)
                {
                    Logger.Trace(ex, "Geçici zip dosyası silinemedi: {Path}", zipPath);
                }
            }
        }

        /// <summary>
        /// Repeats the request setup of SendSoapAsync but writes the reply to disk instead of into
        /// a string. The returned zip path belongs to the caller, who must delete it. The
        /// intermediate response file is removed here in every case, including failure.
        /// </summary>
        public async Task<string> GetUserListNewToFileAsync(string username, string password, UserListType listType)
        {
            // The user name and password go into this request itself instead of a session ID, so
            // no earlier LoginAsync call is needed. Any list type other than GbList is sent as
            // PKLIST.
            var body = new XElement(Tem + "getUserListNew",
                new XElement(Tem + "login",
                    new XElement(Efat + "appStr", "LORRIRIA"),
                    new XElement(Efat + "passWord", password),
                    new XElement(Efat + "source", "ES"),
                    new XElement(Efat + "userName", username),
                    new XElement(Efat + "version", "1.0")
                ),
                new XElement(Tem + "listType", listType == UserListType.GbList ? "GBLIST" : "PKLIST")
            );

            var envelope = BuildSoapEnvelope(body);
            var doc = new XDocument(new XDeclaration("1.0", "utf-8", null), envelope);
            var xml = doc.ToString();

            // Sets the process-wide protocol to TLS 1.2 before the request is created, in the same
            // way SendSoapAsync does.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            var request = (HttpWebRequest)WebRequest.Create(_endpoint);
            request.Method = "POST";
            request.ContentType = "text/xml; charset=utf-8";
            request.Headers.Add("SOAPAction", "\"http://tempuri.org/IPostBoxService/getUserListNew\"");
            // 600,000 ms equals ten minutes.
            request.Timeout = 600000;
            request.ReadWriteTimeout = 600000;

            var requestBytes = Encoding.UTF8.GetBytes(xml);
            // ContentLength comes from the UTF-8 byte count, not the string length, because
            // non-ASCII characters such as Turkish letters in a password take more than one byte.
            request.ContentLength = requestBytes.Length;

            using (var requestStream = await request.GetRequestStreamAsync())
            {
                await requestStream.WriteAsync(requestBytes, 0, requestBytes.Length);
            }

            // The GUID in format N (32 hex digits) gives every download its own name in the shared
            // temp folder, so parallel calls do not collide.
            var responseTempFile = Path.Combine(
                Path.GetTempPath(),
                $"elogo_response_{Guid.NewGuid():N}.tmp");

            // Unlike SendSoapAsync, there is no WebException handling here, so an HTTP error
            // status reaches the caller as the raw WebException. The finally block still runs.
            try
            {
                // adım 1: raw response'u diske yaz
                using (var response = (HttpWebResponse)await request.GetResponseAsync())
                using (var responseStream = response.GetResponseStream())
                using (var fileOut = new FileStream(
                    responseTempFile,
                    FileMode.Create,
                    FileAccess.Write,
                    FileShare.None,
                    bufferSize: 256 * 1024))
                {
                    Logger.Info("Response dosyaya yazılıyor...");
                    await responseStream.CopyToAsync(fileOut);
                }

                var responseFileSize = new FileInfo(responseTempFile).Length;
                // Sizes are logged in whole megabytes by integer division. For example, 5,000,000
                // bytes gives 4882 KB and then 4 MB.
                Logger.Info("Response dosyası: {SizeMB} MB", responseFileSize / 1024 / 1024);

                // adım 2: XmlReader ile Value elementindeki base64'ü stream et
                var zipPath = Path.Combine(
                    Path.GetTempPath(),
                    $"elogo_zip_{Guid.NewGuid():N}.zip");

                // A failed extraction leaves a partial zip behind, so it is removed before the
                // error goes on.
                try { ExtractBase64ToZipFile(responseTempFile, zipPath); }
                catch { File.Delete(zipPath); throw; }

                var zipSize = new FileInfo(zipPath).Length;
                Logger.Info("ZIP dosyası oluşturuldu: {SizeMB} MB — {Path}",
                    zipSize / 1024 / 1024, zipPath);

                return zipPath;
            }
            finally
            {
                try
                {
                    // The Exists check covers the case where GetResponseAsync threw before the
                    // file was ever created.
                    if (File.Exists(responseTempFile))
                        File.Delete(responseTempFile);
                }
                catch (Exception ex)
                {
                    Logger.Trace(ex, "Geçici yanıt dosyası silinemedi: {Path}", responseTempFile);
                }
            }
        }

        // XmlReader ReadElementContentAsBase64 ile stream edilir
        // XDocument.Load YASAK - 400+ MB base64 string OOM exception verir
        private void ExtractBase64ToZipFile(string responseFilePath, string zipFilePath)
        {
            // The saved response is read forward-only, so memory use stays at the fixed buffers
            // however long the base64 text is.
            using (var inputStream = new FileStream(
                responseFilePath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read,
                bufferSize: 256 * 1024))
            {
                var settings = new XmlReaderSettings
                {
                    IgnoreWhitespace = true,
                    IgnoreComments = true
                };

                using (var xmlReader = XmlReader.Create(inputStream, settings))
                using (var outputStream = new FileStream(
                    zipFilePath,
                    FileMode.Create,
                    FileAccess.Write,
                    FileShare.None,
                    bufferSize: 256 * 1024))
                {
                    // Value elementine gel
                    bool foundValue = false;
                    // Stops at the first element whose local name is Value, at any depth and in
                    // any namespace. The reader is left on its start tag, which
                    // ReadElementContentAsBase64 requires.
                    while (xmlReader.Read())
                    {
                        if (xmlReader.NodeType == XmlNodeType.Element
                            && xmlReader.LocalName == "Value")
                        {
                            foundValue = true;
                            break;
                        }
                    }

                    // Throwing here makes the caller delete the still-empty zip file before the
                    // error goes on.
                    if (!foundValue)
                        throw new Exception("Response dosyasında Value elementi bulunamadı.");

                    // Base64 içeriği stream et - 48 KB'lık parçalar
                    var readBuffer = new byte[48 * 1024];
                    int chunkSize;
                    long totalDecoded = 0;

                    // Each call decodes the next piece of the element's base64 text into the
                    // buffer and returns the number of bytes. A return of 0 marks the end of the
                    // element, so an empty Value produces a zero-length zip.
                    while ((chunkSize = xmlReader.ReadElementContentAsBase64(
                        readBuffer, 0, readBuffer.Length)) > 0)
                    {
                        outputStream.Write(readBuffer, 0, chunkSize);
                        totalDecoded += chunkSize;
                    }

                    Logger.Info("Base64 decode tamamlandı: {SizeMB} MB",
                        totalDecoded / 1024 / 1024);
                }
            }
        }

        /// <summary>
        /// Wraps an operation body in a SOAP 1.1 envelope with an empty Header. The xmlns
        /// attributes make the serializer write the short prefixes declared here rather than
        /// generated ones.
        /// </summary>
        private XElement BuildSoapEnvelope(XElement body)
        {
            return new XElement(Soapenv + "Envelope",
                new XAttribute(XNamespace.Xmlns + "soapenv", Soapenv.NamespaceName),
                new XAttribute(XNamespace.Xmlns + "tem", Tem.NamespaceName),
                new XAttribute(XNamespace.Xmlns + "efat", Efat.NamespaceName),
                new XAttribute(XNamespace.Xmlns + "arr", Arr.NamespaceName),
                new XElement(Soapenv + "Header"),
                new XElement(Soapenv + "Body", body)
            );
        }

        /// <summary>
        /// Asks the service about the identifiers in vknTcknList. The reply carries a base64
        /// userInfo field that holds UTF-8 XML. Each GibUserType entry with an Identifier becomes a
        /// result marked as registered, so identifiers the service does not list are absent from
        /// the output rather than returned as unregistered.
        /// </summary>
        public async Task<IEnumerable<GibUserCheckResultDto>> CheckGibUserAsync(string sessionId, string[] vknTcknList)
        {
            // Each identifier is sent as a string element in the arrays namespace. A null array
            // throws from Select before any request is sent; an empty one sends an empty list.
            var body = new XElement(Tem + "CheckGibUser",
                new XElement(Tem + "sessionID", sessionId),
                new XElement(Tem + "vknTcknList",
                    vknTcknList.Select(v => new XElement(Arr + "string", v))
                )
            );

            var response = await SendSoapAsync(body, "CheckGibUser");
            var results = new List<GibUserCheckResultDto>();

            var userInfoElement = response.Descendants().FirstOrDefault(e => e.Name.LocalName == "userInfo");
            // A missing or empty userInfo returns an empty list. Text that is not valid base64
            // throws FormatException from Convert, and decoded text that is not XML throws from
            // XDocument.Parse.
            if (userInfoElement != null && !string.IsNullOrEmpty(userInfoElement.Value))
            {
                byte[] userInfoBytes = Convert.FromBase64String(userInfoElement.Value);
                string usersXml = Encoding.UTF8.GetString(userInfoBytes);
                var usersDoc = XDocument.Parse(usersXml);

                var gibUsers = usersDoc.Descendants().Where(e => e.Name.LocalName == "GibUserType");
                foreach (var gibUser in gibUsers)
                {
                    var identifier = gibUser.Descendants().FirstOrDefault(e => e.Name.LocalName == "Identifier")?.Value;
                    // Entries without an Identifier are skipped.
                    if (!string.IsNullOrEmpty(identifier))
                    {
                        var result = new GibUserCheckResultDto
                        {
                            Identifier = identifier,
                            IsRegistered = true,
                            GbLabels = new List<string>(),
                            PkLabels = new List<string>()
                        };

                        // Labels parsing
                        var aliases = gibUser.Descendants().Where(e => e.Name.LocalName == "Alias");
                        foreach (var alias in aliases)
                        {
                            // An alias is classified by the local name of its grandparent element.
                            // A name containing "Gb" (case-sensitive) goes to GbLabels; otherwise
                            // a name containing "Pk" goes to PkLabels, and any other alias is
                            // dropped. A name containing both counts as Gb because that test runs
                            // first.
                            var grandparentName = alias.Parent?.Parent?.Name.LocalName ?? "";
                            if (grandparentName.Contains("Gb"))
                                result.GbLabels.Add(alias.Value);
                            else if (grandparentName.Contains("Pk"))
                                result.PkLabels.Add(alias.Value);
                        }

                        results.Add(result);
                    }
                }
            }

            return results;
        }

        private async Task<XDocument> SendSoapAsync(XElement body, string action)
        {
            var envelope = BuildSoapEnvelope(body);
            var doc = new XDocument(new XDeclaration("1.0", "utf-8", null), envelope);
            var xml = doc.ToString();

            Logger.Debug("SOAP Request [{Action}]: {Length} chars", action, xml.Length);

            // TLS 1.2 zorunlu
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            var request = (HttpWebRequest)WebRequest.Create(_endpoint);
            request.Method = "POST";
            request.ContentType = "text/xml; charset=utf-8";
            request.Headers.Add("SOAPAction", "\"http://tempuri.org/IPostBoxService/" + action + "\"");
            request.Timeout = 600000;
            request.ReadWriteTimeout = 600000;

            var requestBytes = Encoding.UTF8.GetBytes(xml);
            request.ContentLength = requestBytes.Length;

            using (var requestStream = await request.GetRequestStreamAsync())
            {
                await requestStream.WriteAsync(requestBytes, 0, requestBytes.Length);
            }

            string responseXml;
            try
            {
                using (var response = (HttpWebResponse)await request.GetResponseAsync())
                using (var responseStream = response.GetResponseStream())
                using (var reader = new StreamReader(responseStream, Encoding.UTF8))
                {
                    responseXml = await reader.ReadToEndAsync();
                }
            }
            catch (WebException wex) when (wex.Response != null)
            {
                // An HTTP error that has a body, such as a SOAP fault sent with status 500, is
                // read here. Errors without a response, such as timeouts or name resolution
                // failures, skip this block and propagate as the original WebException.
                using (var errorStream = wex.Response.GetResponseStream())
                using (var reader = new StreamReader(errorStream, Encoding.UTF8))
                {
                    responseXml = await reader.ReadToEndAsync();
                }
                Logger.Warn("SOAP Fault [{Action}]: {Response}", action, responseXml);

                // Parse SOAP fault
                try
                {
                    // If the body parses and has a faultstring, the exception thrown here carries
                    // the service's text. Its message starts with the prefix that the catch filter
                    // below excludes, so it leaves the method. XML parse errors are caught and
                    // ignored.
                    var faultDoc = XDocument.Parse(responseXml);
                    var faultString = faultDoc.Descendants().FirstOrDefault(e => e.Name.LocalName == "faultstring");
                    if (faultString != null)
                        throw new Exception($"eLogo hatası: {faultString.Value}");
                }
                catch (Exception ex) when (!ex.Message.StartsWith("eLogo"))
                {
                    // XML parse hatasi, onemli degil — asagidaki genel Exception devam eder
                }

                // Reached when the body is not XML or has no faultstring. Only the WebException
                // message is kept, because the raw body was already logged above.
                throw new Exception($"eLogo servis hatası: {wex.Message}");
            }

            Logger.Debug("SOAP Response [{Action}]: {Length} chars", action, responseXml.Length);
            // A successful reply that is not well-formed XML throws XmlException here.
            return XDocument.Parse(responseXml);
        }
    }
}
