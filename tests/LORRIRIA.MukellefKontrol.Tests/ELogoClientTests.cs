/*
 * Exercises ELogoClient against the PostboxService helper server. A session is opened and closed,
 * and the GB and PK user lists are downloaded both as a temporary zip file and as bytes, then
 * parsed with GibListXmlParser. CheckGibUserAsync is queried for a mix of known and unknown
 * identifiers, and the store's connection test is checked. The expected identifiers and aliases
 * are the same ones GibListDatabase seeds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using LORRIRIA.MukellefKontrol.Core.Entities;
using LORRIRIA.MukellefKontrol.Core.Enums;
using LORRIRIA.MukellefKontrol.Infrastructure.ELogo;
using Xunit;

namespace LORRIRIA.MukellefKontrol.Tests
{
    /// <summary>eLogo PostboxService yardımcı sunucusuna karşı ELogoClient, GibListXmlParser ve bağlantı testi.</summary>
    public class ELogoClientTests
    {
        private readonly ELogoClient _client = new ELogoClient(TestHosts.ELogoEndpoint);

        /// <summary>
        /// Formats an alias as identifier, name, type and deletion date. With no DeletionTime the
        /// date is empty and TrimEnd drops the trailing space, so only the deleted alias ends in a
        /// date.
        /// </summary>
        private static string Row(GibAlias a) => $"{a.Identifier} {a.AliasName} {a.AliasType} {a.DeletionTime:yyyy-MM-dd}".TrimEnd();

        [Fact]
        public async Task Login_Logout_EndTheSession_AndWrongPasswordThrowsFaultText()
        {
            var session = await _client.LoginAsync(TestHosts.ELogoUsername, TestHosts.ELogoPassword);
            Assert.False(string.IsNullOrEmpty(session));
            await _client.LogoutAsync(session);

            // Kapanan oturumla sorgu SOAP Fault döner.
            var ended = await Assert.ThrowsAsync<Exception>(() => _client.CheckGibUserAsync(session, new[] { "1111111111" }));
            Assert.StartsWith("eLogo hatası: ", ended.Message);

            var bad = await Assert.ThrowsAsync<Exception>(() => _client.LoginAsync(TestHosts.ELogoUsername, "yanlis"));
            Assert.Equal("Login başarısız: Kullanıcı adı veya şifre hatalı.", bad.Message);
        }

        [Fact]
        public async Task UserLists_DownloadedToFileAndParsed_AsSyncDoes_AndBytesAgree()
        {
            var users = new List<GibUser>();
            var aliases = new List<GibAlias>();
            // GB is processed before PK, so every GB and GB_DESP alias comes before the PK ones in
            // the expected list.
            foreach (var (type, label) in new[] { (UserListType.GbList, "GB"), (UserListType.PkList, "PK") })
            {
                var zipPath = await _client.GetUserListNewToFileAsync(TestHosts.ELogoUsername, TestHosts.ELogoPassword, type);
                try
                {
                    await new GibListXmlParser().ParseStreamingAsync(zipPath, label, 100_000,
                        (u, a) => { users.AddRange(u); aliases.AddRange(a); return Task.CompletedTask; });
                }
                finally { File.Delete(zipPath); }
            }

            Assert.Equal(new[] { "1111111111", "2222222222", "12345678901", "3333333333" }, users.Take(4).Select(u => u.Identifier));
            // The eight users are four identifiers from each list, because users are not merged
            // across the GB and PK downloads. Take(4) checks the order within the GB list.
            Assert.Equal(8, users.Count);
            var alfa = users[0];
            Assert.Equal("ALFA BİLİŞİM A.Ş.", alfa.Title);
            Assert.Equal("Özel", alfa.AccountType);
            Assert.Equal(new DateTime(2019, 5, 10), alfa.FirstCreationTime);
            Assert.Equal(new DateTime(2023, 6, 1), aliases.Single(a => a.AliasName == "urn:mail:yenigb@alfa.com.tr").CreationTime);
            Assert.Equal(new[]
            {
                "1111111111 urn:mail:defaultgb@alfa.com.tr GB",
                "1111111111 urn:mail:yenigb@alfa.com.tr GB",
                "1111111111 urn:mail:irsaliyegb@alfa.com.tr GB_DESP",
                "2222222222 urn:mail:defaultgb@beta.com.tr GB",
                "2222222222 urn:mail:eskigb@beta.com.tr GB 2020-03-15",
                "12345678901 urn:mail:defaultgb@ahmetyilmaz.com.tr GB",
                "3333333333 urn:mail:defaultgb@gama.com.tr GB",
                "3333333333 urn:mail:irsaliyegb@gama.com.tr GB_DESP",
                "1111111111 urn:mail:defaultpk@alfa.com.tr PK",
                "1111111111 urn:mail:irsaliyepk@alfa.com.tr PK_DESP",
                "2222222222 urn:mail:defaultpk@beta.com.tr PK",
                "12345678901 urn:mail:defaultpk@ahmetyilmaz.com.tr PK",
                "3333333333 urn:mail:defaultpk@gama.com.tr PK",
                "3333333333 urn:mail:irsaliyepk@gama.com.tr PK_DESP"
            }, aliases.Select(Row));

            var bytes = await _client.GetUserListNewAsync(TestHosts.ELogoUsername, TestHosts.ELogoPassword, UserListType.GbList);
            var fromBytes = new List<GibAlias>();
            // The byte overload takes a synchronous callback. Its result must match the
            // GB-prefixed aliases from the file path, and that prefix also includes GB_DESP.
            new GibListXmlParser().ParseStreaming(bytes, "GB", 100_000, (u, a) => fromBytes.AddRange(a));
            Assert.Equal(aliases.Where(a => a.AliasType.StartsWith("GB")).Select(Row), fromBytes.Select(Row));
        }

        [Fact]
        public async Task CheckGibUser_ReturnsRegisteredWithLabels_LeavesOutUnknown()
        {
            var session = await _client.LoginAsync(TestHosts.ELogoUsername, TestHosts.ELogoPassword);
            try
            {
                var results = (await _client.CheckGibUserAsync(session, new[] { "1111111111", "9999999999", "2222222222" })).ToList();

                // The unknown identifier 9999999999 is left out rather than returned as
                // unregistered, and the rest keep the order they were asked in.
                Assert.Equal(new[] { "1111111111", "2222222222" }, results.Select(r => r.Identifier));
                Assert.All(results, r => Assert.True(r.IsRegistered));
                Assert.Equal(new[] { "urn:mail:defaultgb@alfa.com.tr", "urn:mail:yenigb@alfa.com.tr" }, results[0].GbLabels);
                Assert.Equal(new[] { "urn:mail:defaultpk@alfa.com.tr" }, results[0].PkLabels);
                Assert.Equal(new[] { "urn:mail:defaultgb@beta.com.tr" }, results[1].GbLabels);
            }
            finally { await _client.LogoutAsync(session); }
        }

        [Fact]
        public async Task TestELogoConnection_TrueForAccount_FalseWhenAFieldIsEmpty()
        {
            Assert.True(await TestHosts.Store(TestHosts.Settings()).TestELogoConnectionAsync());

            var noUser = TestHosts.Settings();
            // Clearing one field is expected to give false rather than an exception.
            noUser.ELogoUsername = "";
            Assert.False(await TestHosts.Store(noUser).TestELogoConnectionAsync());
        }
    }
}
