/*
 * Drives the license service against two endpoints. One is a test server that refuses every key.
 * The other is a closed local port where no request can succeed, so validation falls back to the
 * cached license state. The offline test seeds that cache before each validation, so each outcome
 * depends only on the cache's key and age. Each test builds its own connection store whose
 * settings carry the key under test.
 */
using System;
using System.Threading.Tasks;
using LORRIRIA.MukellefKontrol.Core.DTOs;
using LORRIRIA.MukellefKontrol.Core.Enums;
using LORRIRIA.MukellefKontrol.Infrastructure.License;
using LORRIRIA.MukellefKontrol.Infrastructure.Security;
using Xunit;

namespace LORRIRIA.MukellefKontrol.Tests
{
    /// <summary>
    /// LicenseService, her isteği reddeden lisans sunucusuna ve kapalı bir porta karşı. Önbellek
    /// LicenseService'in kullandığı varsayılan license.cache dosyasıdır; her test sonunda silinir.
    /// </summary>
    public class LicenseServiceTests
    {
        /// <summary>
        /// Port 1 on the loopback address is used as an endpoint where no request succeeds.
        /// </summary>
        private const string ClosedLicenseApiBaseUrl = "http://127.0.0.1:1/lisans";

        /// <summary>
        /// Copies the shared test settings and sets the key. Null means no key is configured.
        /// </summary>
        private static DpapiConnectionStore StoreWithKey(string licenseKey)
        {
            var settings = TestHosts.Settings();
            settings.LicenseKey = licenseKey;
            return TestHosts.Store(settings);
        }

        [Fact]
        public async Task Validate_NoKeyIsNotFoundWithoutCall_KeyIsRefusedByServer()
        {
            // Kapalı porta rağmen NotFound: anahtarsız istek sunucuya gitmez.
            var noKey = await new LicenseService(StoreWithKey(null), ClosedLicenseApiBaseUrl).ValidateAsync();
            Assert.Equal(LicenseStatus.NotFound, noKey.Status);
            Assert.Equal("Lisans anahtarı bulunamadı.", noKey.Message);

            // With a key, the refusing server yields NotFound with a message that differs from the
            // no-key case. The heartbeat reports false.
            var service = new LicenseService(StoreWithKey("ABCD-1234"), TestHosts.LicenseApiBaseUrl);
            var refused = await service.ValidateAsync();
            Assert.Equal(LicenseStatus.NotFound, refused.Status);
            Assert.Equal("Lisans bulunamadı.", refused.Message);
            Assert.False(refused.IsLicensed);
            Assert.False(await service.SendHeartbeatAsync());
        }

        [Fact]
        public async Task Offline_GraceOnlyForRecentCacheOfSameKey_ActivateClearsIt()
        {
            var cache = new LicenseCacheStore();
            var service = new LicenseService(StoreWithKey("ABCD-1234"), ClosedLicenseApiBaseUrl);
            // Writes a valid ACTIVE cache entry for the given key, dated daysAgo in the past, then
            // validates. Because the endpoint is closed, the result is decided by that cache
            // entry.
            Func<string, double, Task<LicenseValidationResult>> validateWithCache = (key, daysAgo) =>
            {
                cache.Save(new CachedLicenseState { IsValid = true, Status = "ACTIVE", LicenseKey = key, LastValidatedAt = DateTime.UtcNow.AddDays(-daysAgo) });
                return service.ValidateAsync();
            };
            try
            {
                var grace = await validateWithCache("ABCD-1234", 2);
                Assert.Equal(LicenseStatus.OfflineGrace, grace.Status);
                // A cache entry 2 days old leaves 5 grace days. One that is 8 days old is expired,
                // and so is a recent entry saved for a different key.
                Assert.Equal(5, grace.GraceRemainingDays);

                Assert.Equal(LicenseStatus.OfflineExpired, (await validateWithCache("ABCD-1234", 8)).Status);
                Assert.Equal(LicenseStatus.OfflineExpired, (await validateWithCache("BASKA-KEY", 2)).Status);

                // Aktivasyon önbelleği siler: aynı anahtar bile artık çevrimdışı süre almaz.
                await validateWithCache("ABCD-1234", 2);
                Assert.Equal(LicenseStatus.OfflineExpired, (await service.ActivateAsync("ABCD-1234")).Status);
            }
            finally { cache.Clear(); }
        }

        [Fact]
        public async Task Activate_BlankKeyIsNotFound_KeyIsStoredTrimmedAndValidated()
        {
            var store = StoreWithKey(null);
            var service = new LicenseService(store, TestHosts.LicenseApiBaseUrl);

            // A key made only of spaces is rejected as blank before anything is stored.
            var blank = await service.ActivateAsync("  ");
            Assert.Equal(LicenseStatus.NotFound, blank.Status);
            Assert.Equal("Lisans anahtarı boş olamaz.", blank.Message);

            // The key passes the blank check despite its surrounding spaces. The server then
            // refuses it, but it has already been saved.
            var result = await service.ActivateAsync("  ABCD-1234 ");
            Assert.Equal(LicenseStatus.NotFound, result.Status);
            Assert.Equal("Lisans bulunamadı.", result.Message);
            // The store's cache is cleared before Load, so the check reads back the key that
            // ActivateAsync saved, trimmed.
            store.ClearCache();
            Assert.Equal("ABCD-1234", store.Load().LicenseKey);
        }
    }
}
