// Stand-in for the eLogo PostboxService (SOAP 1.1), used only for local runs/tests.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Xml;
using System.Xml.Linq;

namespace HttpStandIn
{
    /// <summary>
    /// Login, Logout, getUserListNew ve CheckGibUser işlemlerini SOAPAction başlığına göre yürütür.
    /// Mükellef listesi her çağrıda veri dosyasından yeniden okunur.
    /// </summary>
    internal sealed class PostboxService
    {
        private static readonly XNamespace Soapenv = "http://schemas.xmlsoap.org/soap/envelope/";
        private static readonly XNamespace Tem = "http://tempuri.org/";
        private static readonly XNamespace Efat = "http://schemas.datacontract.org/2004/07/eFaturaWebService";
        private static readonly XNamespace Arr = "http://schemas.microsoft.com/2003/10/Serialization/Arrays";
        private const string ActionPrefix = "http://tempuri.org/IPostBoxService/";

        private readonly string _userName;
        private readonly string _password;
        private readonly string _dataFile;
        private readonly ConcurrentDictionary<string, DateTime> _sessions = new ConcurrentDictionary<string, DateTime>();

        public PostboxService(string userName, string password, string dataFile)
        {
            _userName = userName;
            _password = password;
            _dataFile = dataFile;
        }

        /// <summary>Yanıtın HTTP durumu ve SOAP zarfı; hata durumunda 500 ile SOAP Fault.</summary>
        public (int Status, string Xml) Handle(string soapAction, string body)
        {
            var action = (soapAction ?? "").Trim().Trim('"');
            if (!action.StartsWith(ActionPrefix, StringComparison.Ordinal))
                return Fault("Bilinmeyen SOAPAction: " + action);
            action = action.Substring(ActionPrefix.Length);

            XElement request;
            try
            {
                request = XDocument.Parse(body).Root?.Element(Soapenv + "Body")?.Elements().FirstOrDefault();
            }
            catch (XmlException ex)
            {
                return Fault("Geçersiz SOAP isteği: " + ex.Message);
            }
            if (request == null || request.Name != Tem + action)
                return Fault("SOAP gövdesi işlemle uyuşmuyor: " + action);

            switch (action)
            {
                case "Login": return Login(request);
                case "Logout": return Logout(request);
                case "getUserListNew": return GetUserListNew(request);
                case "CheckGibUser": return CheckGibUser(request);
                default: return Fault("Desteklenmeyen işlem: " + action);
            }
        }

        private (int, string) Login(XElement request)
        {
            if (!IsAccount(request))
                return Ok(new XElement(Tem + "LoginResponse",
                    new XElement(Tem + "LoginResult", false),
                    new XElement(Tem + "faultstring", "Kullanıcı adı veya şifre hatalı.")));

            var sessionId = Guid.NewGuid().ToString();
            _sessions[sessionId] = DateTime.Now;
            return Ok(new XElement(Tem + "LoginResponse",
                new XElement(Tem + "LoginResult", true),
                new XElement(Tem + "sessionID", sessionId)));
        }

        private (int, string) Logout(XElement request)
        {
            var sessionId = (string)request.Element(Tem + "sessionID") ?? "";
            if (!_sessions.TryRemove(sessionId, out _))
                return Fault("Oturum bulunamadı.");
            return Ok(new XElement(Tem + "LogoutResponse", new XElement(Tem + "LogoutResult", true)));
        }

        /// <summary>
        /// GBLIST ya da PKLIST: o kutudaki etiketleri olan mükellefler, etiketleri belge türüne göre
        /// Document altında; XML zip'lenip Value içinde base64 döner.
        /// </summary>
        private (int, string) GetUserListNew(XElement request)
        {
            if (!IsAccount(request))
                return Fault("Kullanıcı adı veya şifre hatalı.");

            var listType = (string)request.Element(Tem + "listType");
            if (listType != "GBLIST" && listType != "PKLIST")
                return Fault("Geçersiz liste türü: " + listType);
            var box = listType.Substring(0, 2);

            var users = new XElement("UserList",
                from t in LoadTaxpayers()
                let aliases = t.Aliases.Where(a => a.Box == box).ToList()
                where aliases.Count > 0
                select new XElement("User",
                    new XElement("Identifier", t.Identifier),
                    new XElement("Title", t.Title),
                    new XElement("Type", t.Type),
                    new XElement("FirstCreationTime", Format(t.Aliases.Min(a => a.CreationTime))),
                    new XElement("AccountType", t.AccountType),
                    new XElement("Documents",
                        from d in aliases.GroupBy(a => a.Document)
                        select new XElement("Document", new XAttribute("type", d.Key),
                            from a in d
                            select new XElement("Alias",
                                new XElement("Name", a.Name),
                                new XElement("CreationTime", Format(a.CreationTime)),
                                a.DeletionTime.HasValue ? new XElement("DeletionTime", Format(a.DeletionTime.Value)) : null)))));

            byte[] zipBytes;
            using (var ms = new MemoryStream())
            {
                using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
                using (var entry = zip.CreateEntry(listType + ".xml").Open())
                    new XDocument(new XDeclaration("1.0", "utf-8", null), users).Save(entry);
                zipBytes = ms.ToArray();
            }

            return Ok(new XElement(Tem + "getUserListNewResponse",
                new XElement(Tem + "getUserListNewResult", true),
                new XElement(Tem + "binaryData",
                    new XAttribute(XNamespace.Xmlns + "a", Efat.NamespaceName),
                    new XElement(Efat + "Value", Convert.ToBase64String(zipBytes)))));
        }

        /// <summary>
        /// Kayıtlı her kimlik için bir GibUserType: silinmemiş e-Fatura etiketleri GbList/PkList
        /// altında. Kayıtlı olmayan kimlikler atlanır; userInfo base64 XML taşır.
        /// </summary>
        private (int, string) CheckGibUser(XElement request)
        {
            var sessionId = (string)request.Element(Tem + "sessionID") ?? "";
            if (!_sessions.ContainsKey(sessionId))
                return Fault("Oturum geçersiz ya da süresi dolmuş.");

            var identifiers = request.Element(Tem + "vknTcknList")?.Elements(Arr + "string").Select(e => e.Value.Trim()) ?? Enumerable.Empty<string>();
            var taxpayers = LoadTaxpayers().ToDictionary(t => t.Identifier);

            var info = new XElement("ArrayOfGibUserType",
                from id in identifiers
                where taxpayers.ContainsKey(id)
                let t = taxpayers[id]
                select new XElement("GibUserType",
                    new XElement("Identifier", t.Identifier),
                    new XElement("Title", t.Title),
                    BoxElement("GbList", t, "GB"),
                    BoxElement("PkList", t, "PK")));

            return Ok(new XElement(Tem + "CheckGibUserResponse",
                new XElement(Tem + "CheckGibUserResult", true),
                new XElement(Tem + "userInfo", Convert.ToBase64String(Encoding.UTF8.GetBytes(info.ToString(SaveOptions.DisableFormatting))))));
        }

        private static XElement BoxElement(string name, Taxpayer taxpayer, string box)
        {
            return new XElement(name, new XElement("Aliases",
                from a in taxpayer.Aliases
                where a.Box == box && a.Document == "Invoice" && !a.DeletionTime.HasValue
                select new XElement("Alias", a.Name)));
        }

        private bool IsAccount(XElement request)
        {
            var login = request.Element(Tem + "login");
            return login != null
                && (string)login.Element(Efat + "userName") == _userName
                && (string)login.Element(Efat + "passWord") == _password;
        }

        private List<Taxpayer> LoadTaxpayers()
        {
            var options = new JsonSerializerOptions { ReadCommentHandling = JsonCommentHandling.Skip };
            return JsonSerializer.Deserialize<TaxpayerFile>(File.ReadAllText(_dataFile), options).Taxpayers;
        }

        private static string Format(DateTime value) => value.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);

        private static (int, string) Ok(XElement response) => (200, Envelope(response));

        private static (int, string) Fault(string message)
        {
            return (500, Envelope(new XElement(Soapenv + "Fault",
                new XElement("faultcode", "soapenv:Client"),
                new XElement("faultstring", message))));
        }

        private static string Envelope(XElement content)
        {
            var envelope = new XElement(Soapenv + "Envelope",
                new XAttribute(XNamespace.Xmlns + "soapenv", Soapenv.NamespaceName),
                new XElement(Soapenv + "Body", content));
            return "<?xml version=\"1.0\" encoding=\"utf-8\"?>" + envelope.ToString(SaveOptions.DisableFormatting);
        }

        private sealed class TaxpayerFile
        {
            public List<Taxpayer> Taxpayers { get; set; }
        }

        private sealed class Taxpayer
        {
            public string Identifier { get; set; }
            public string Title { get; set; }
            public string Type { get; set; }
            public string AccountType { get; set; }
            public List<TaxpayerAlias> Aliases { get; set; }
        }

        private sealed class TaxpayerAlias
        {
            public string Name { get; set; }
            public string Box { get; set; }
            public string Document { get; set; }
            public DateTime CreationTime { get; set; }
            public DateTime? DeletionTime { get; set; }
        }
    }
}
