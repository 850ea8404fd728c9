// Stand-in for the eLogo PostboxService and the licence server, used only for local runs/tests.
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace HttpStandIn
{
    /// <summary>
    /// 127.0.0.1 üzerinde tek HttpListener: .../PostboxService.svc SOAP isteklerini PostboxService'e,
    /// .../api/licenses/validate ve .../heartbeat isteklerini lisans sunucusuna yönlendirir.
    /// Kullanım: HttpStandIn --port 8090 --user elogo --password elogo-pass [--data taxpayers.json]
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            var port = 8090;
            string user = null, password = null;
            var dataFile = Path.Combine(AppContext.BaseDirectory, "taxpayers.json");
            for (int i = 0; i < args.Length; i += 2)
            {
                var value = i + 1 < args.Length ? args[i + 1] : null;
                switch (args[i])
                {
                    case "--port": port = int.Parse(value ?? ""); break;
                    case "--user": user = value; break;
                    case "--password": password = value; break;
                    case "--data": dataFile = value; break;
                    default: user = null; i = args.Length; break;
                }
            }
            if (string.IsNullOrEmpty(user) || password == null || dataFile == null)
            {
                Console.Error.WriteLine("Kullanım: HttpStandIn [--port 8090] --user KULLANICI --password ŞİFRE [--data taxpayers.json]");
                return 2;
            }

            var postbox = new PostboxService(user, password, dataFile);
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            Console.WriteLine($"HttpStandIn dinliyor: http://127.0.0.1:{port}/ (veri: {dataFile})");

            while (true)
            {
                var context = listener.GetContext();
                Task.Run(() => Handle(context, postbox));
            }
        }

        private static void Handle(HttpListenerContext context, PostboxService postbox)
        {
            try
            {
                var path = context.Request.Url.AbsolutePath;
                string body;
                using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                    body = reader.ReadToEnd();

                if (context.Request.HttpMethod != "POST")
                    Reply(context, 405, "text/plain; charset=utf-8", "Yalnızca POST kabul edilir.");
                else if (path.EndsWith("/PostboxService.svc", StringComparison.OrdinalIgnoreCase))
                {
                    var (status, xml) = postbox.Handle(context.Request.Headers["SOAPAction"], body);
                    Reply(context, status, "text/xml; charset=utf-8", xml);
                }
                else if (path.EndsWith("/api/licenses/validate", StringComparison.OrdinalIgnoreCase))
                    LicenseReply(context, body, new { IsValid = false, Status = "NOTFOUND", ExpiresAt = (DateTime?)null, RemainingDays = 0, CustomerName = (string)null, Message = "Lisans bulunamadı." });
                else if (path.EndsWith("/api/licenses/heartbeat", StringComparison.OrdinalIgnoreCase))
                    LicenseReply(context, body, new { Acknowledged = false, ServerTime = DateTime.UtcNow });
                else
                    Reply(context, 404, "text/plain; charset=utf-8", "Bulunamadı: " + path);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex);
                try { Reply(context, 500, "text/plain; charset=utf-8", ex.Message); } catch { }
            }
        }

        /// <summary>
        /// Lisans sunucusu her isteği reddeder: hiçbir anahtar, makine ya da tarih geçerli sayılmaz.
        /// İstek yalnızca biçim için denetlenir (LicenseKey içeren bir JSON nesnesi).
        /// </summary>
        private static void LicenseReply(HttpListenerContext context, string body, object refusal)
        {
            JsonNode request = null;
            try { request = JsonNode.Parse(body); } catch (JsonException) { }
            if (!(request is JsonObject obj) || !obj.ContainsKey("LicenseKey"))
                Reply(context, 400, "text/plain; charset=utf-8", "Geçersiz lisans isteği.");
            else
                Reply(context, 200, "application/json; charset=utf-8", JsonSerializer.Serialize(refusal));
        }

        private static void Reply(HttpListenerContext context, int status, string contentType, string text)
        {
            var bytes = new UTF8Encoding(false).GetBytes(text);
            context.Response.StatusCode = status;
            context.Response.ContentType = contentType;
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }
    }
}
