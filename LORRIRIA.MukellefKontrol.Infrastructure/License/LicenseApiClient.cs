/*
 * Posts license validation and heartbeat requests as JSON to a remote license API and turns the
 * replies into response objects. Both calls share one HttpClient with a 15-second timeout. Routes
 * are appended to a base URL whose trailing slashes are trimmed. A non-success HTTP status gives
 * null rather than an exception. Only validation logs its traffic, and it rethrows transport
 * errors after logging them.
 */
using LORRIRIA.MukellefKontrol.Core.DTOs;
using Newtonsoft.Json;
using NLog;
using System;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace LORRIRIA.MukellefKontrol.Infrastructure.License
{
    public class LicenseApiClient
    {
        private static readonly ILogger Logger = LogManager.GetCurrentClassLogger();
        private readonly HttpClient _httpClient;
        private readonly string _baseUrl;

        public LicenseApiClient(string baseUrl)
        {
            // Trimming gives a base ending in "/" the same route as one without it. A null base
            // URL fails here, at construction, rather than at the first request.
            var url = baseUrl?.TrimEnd('/') ?? throw new ArgumentNullException(nameof(baseUrl));
            _baseUrl = url;
            // The same client is reused for every request from this instance. A request running
            // past 15 seconds ends in an exception.
            _httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        }

        public async Task<LicenseValidationResponse> ValidateAsync(LicenseValidationRequest request)
        {
            var url = _baseUrl + "/api/licenses/validate";
            var content = new StringContent(JsonConvert.SerializeObject(request), Encoding.UTF8, "application/json");

            Logger.Info("License validate request to {Url}", url);

            try
            {
                var response = await _httpClient.PostAsync(url, content);
                var json = await response.Content.ReadAsStringAsync();

                // The status code and full body are logged before the status check, so error
                // replies are logged too.
                Logger.Info("License validate response: HTTP {StatusCode} - {Body}", (int)response.StatusCode, json);

                // Callers must read null as a failed or rejected validation.
                if (!response.IsSuccessStatusCode)
                    return null;

                return JsonConvert.DeserializeObject<LicenseValidationResponse>(json);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "License validate HTTP error to {Url}", url);
                throw;
            }
        }

        public async Task<LicenseHeartbeatResponse> HeartbeatAsync(LicenseHeartbeatRequest request)
        {
            var url = _baseUrl + "/api/licenses/heartbeat";
            var content = new StringContent(JsonConvert.SerializeObject(request), Encoding.UTF8, "application/json");

            // Unlike validation, network failures and timeouts here are neither caught nor logged,
            // so they reach the caller as exceptions.
            var response = await _httpClient.PostAsync(url, content);
            var json = await response.Content.ReadAsStringAsync();

            if (!response.IsSuccessStatusCode)
            {
                Logger.Trace("Heartbeat failed: HTTP {StatusCode}", (int)response.StatusCode);
                return null;
            }

            return JsonConvert.DeserializeObject<LicenseHeartbeatResponse>(json);
        }
    }
}
