/*
 * GibListDatabase builds on MigratedDatabase: once the migrated database exists, it bulk-inserts
 * four GIB users and fourteen aliases, and their creation years and one deletion time drive the
 * alias choices the tests expect. ClCardRepositoryTests gets one shared GibListDatabase through
 * IClassFixture, so every test in the class reads and writes the same database. The batch-update
 * test writes only to firm 003's cards, while the other tests read cards of firms 001 and 002
 * only, so its changes do not shift their expectations whatever order the tests run in.
 * CompareAsync keys comparison results by card code.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using LORRIRIA.MukellefKontrol.Core.DTOs;
using LORRIRIA.MukellefKontrol.Core.Entities;
using LORRIRIA.MukellefKontrol.Infrastructure.Data;
using Xunit;

namespace LORRIRIA.MukellefKontrol.Tests
{
    /// <summary>Tohumlu ERP kartları ve eLogo yardımcı sunucusunun mükellefleri GİB tablolarında.</summary>
    public class GibListDatabase : MigratedDatabase
    {
        /// <summary>
        /// Runs once for the whole test class. The base constructor has already migrated a fresh
        /// database, and the inserts block with GetResult because a constructor cannot await.
        /// </summary>
        public GibListDatabase()
        {
            var now = DateTime.Now;
            GibUser U(string id, string title) => new GibUser { Identifier = id, Title = title, DownloadedAt = now };
            // A prefixes the alias name with urn:mail: and sets CreationTime to the first day of
            // the given year, so the year alone decides which alias counts as newest or oldest.
            GibAlias A(string id, string type, string name, int year, DateTime? deleted = null) =>
                new GibAlias { Identifier = id, AliasType = type, AliasName = "urn:mail:" + name, CreationTime = new DateTime(year, 1, 1), DeletionTime = deleted, DownloadedAt = now };
            new GibUserRepository(Store).BulkInsertAsync(new[]
            {
                U("1111111111", "ALFA BİLİŞİM A.Ş."), U("2222222222", "BETA GIDA LTD. ŞTİ."),
                U("12345678901", "AHMET YILMAZ"), U("3333333333", "GAMA İNŞAAT A.Ş.")
            }).GetAwaiter().GetResult();
            // Identifier 1111111111 has two GB aliases from different years for the newest/oldest
            // choice. 2222222222 has an older GB alias with a DeletionTime, which the comparison
            // must skip. Only 1111111111 and 3333333333 have despatch aliases.
            new GibAliasRepository(Store).BulkInsertAsync(new[]
            {
                A("1111111111", "GB", "defaultgb@alfa.com.tr", 2019), A("1111111111", "GB", "yenigb@alfa.com.tr", 2023),
                A("1111111111", "PK", "defaultpk@alfa.com.tr", 2019),
                A("1111111111", "GB_DESP", "irsaliyegb@alfa.com.tr", 2021), A("1111111111", "PK_DESP", "irsaliyepk@alfa.com.tr", 2021),
                A("2222222222", "GB", "defaultgb@beta.com.tr", 2020), A("2222222222", "GB", "eskigb@beta.com.tr", 2018, new DateTime(2020, 3, 15)),
                A("2222222222", "PK", "defaultpk@beta.com.tr", 2020),
                A("12345678901", "GB", "defaultgb@ahmetyilmaz.com.tr", 2021), A("12345678901", "PK", "defaultpk@ahmetyilmaz.com.tr", 2021),
                A("3333333333", "GB", "defaultgb@gama.com.tr", 2020), A("3333333333", "PK", "defaultpk@gama.com.tr", 2020),
                A("3333333333", "GB_DESP", "irsaliyegb@gama.com.tr", 2020), A("3333333333", "PK_DESP", "irsaliyepk@gama.com.tr", 2020)
            }).GetAwaiter().GetResult();
        }
    }

    public class ClCardRepositoryTests : IClassFixture<GibListDatabase>
    {
        private readonly ClCardRepository _repo;
        public ClCardRepositoryTests(GibListDatabase db) => _repo = new ClCardRepository(db.Store);

        /// <summary>
        /// ToDictionary throws if the repository ever returns two rows with the same card code. The
        /// order argument defaults to DESC.
        /// </summary>
        private async Task<Dictionary<string, CustomerMatchDto>> CompareAsync(string firm, string order = "DESC") =>
            (await _repo.GetComparisonResultsAsync(firm, order)).ToDictionary(c => c.Code);

        [Fact]
        public async Task GetAvailableFirmsAsync_ListsEInvoiceFirmsWithPaddedNumbers()
        {
            var firms = await _repo.GetAvailableFirmsAsync();

            // Firm numbers are expected zero-padded to three digits. The first firm has all three
            // sync flags set, and the second has e-archive and despatch off.
            Assert.Equal(new[] { "001", "002" }, firms.Select(f => f.FirmaNo).ToArray());
            Assert.Equal("ALFA TEST FİRMASI", firms[0].FirmaAdi);
            Assert.True(firms[0].SyncEInvoice && firms[0].SyncEArchive && firms[0].SyncEDespatch);
            Assert.False(firms[1].SyncEArchive || firms[1].SyncEDespatch);
        }

        [Fact]
        public async Task GetComparisonResultsAsync_KeepsValidAlias_ElseNewestOrOldest_IgnoringDeleted()
        {
            var desc = await CompareAsync("001");
            // Numarasız kart gelmez.
            Assert.Equal(new[] { "120.01.001", "120.01.002", "120.01.003", "120.01.004", "120.01.006" }, desc.Keys.OrderBy(k => k).ToArray());

            var alfa = desc["120.01.001"];
            // Card 120.01.001 is not yet marked as accepting e-invoices, but its identifier is
            // registered, so the new flag becomes 1. With DESC the newer of its two GB aliases
            // (2023 against 2019) is chosen, and with ASC the 2019 one, as the last assertion here
            // checks.
            Assert.Equal((short)0, alfa.CurrentAcceptEInv);
            Assert.Equal((short)1, alfa.NewAcceptEInv);
            Assert.Equal("urn:mail:yenigb@alfa.com.tr", alfa.NewSenderLabel);
            Assert.Equal("urn:mail:defaultpk@alfa.com.tr", alfa.NewPostLabel);
            Assert.Equal((short)1, alfa.NewAcceptEDesp);
            Assert.Equal("urn:mail:irsaliyegb@alfa.com.tr", alfa.NewSenderLabelDesp);
            Assert.Equal("ALFA BİLİŞİM A.Ş.", alfa.GibTitle);
            Assert.Equal("urn:mail:defaultgb@alfa.com.tr", (await CompareAsync("001", "ASC"))["120.01.001"].NewSenderLabel);

            // Silinmiş gönderici etiketi bırakılır, geçerli posta kutusu etiketi korunur.
            var beta = desc["120.01.002"];
            Assert.Equal("urn:mail:defaultgb@beta.com.tr", beta.NewSenderLabel);
            Assert.Equal("urn:mail:defaultpk@beta.com.tr", beta.NewPostLabel);
            // This identifier has no GB_DESP or PK_DESP alias, so its new despatch acceptance is
            // 0.
            Assert.Equal((short)0, beta.NewAcceptEDesp);

            // An 11-digit identifier is matched the same way as the 10-digit ones.
            Assert.Equal("12345678901", desc["120.01.003"].TaxNumber);
            Assert.Equal("urn:mail:defaultgb@ahmetyilmaz.com.tr", desc["120.01.003"].NewSenderLabel);

            var unregistered = desc["120.01.004"];
            // Card 120.01.004 has no GIB user row. Its current acceptance flag 1 is expected to
            // drop to 0, and the missing label and title come back as empty strings, not null.
            Assert.Equal((short)1, unregistered.CurrentAcceptEInv);
            Assert.Equal((short)0, unregistered.NewAcceptEInv);
            Assert.Equal("", unregistered.NewSenderLabel);
            Assert.Equal("", unregistered.GibTitle);

            var gama = desc["120.01.006"];
            // This card already holds the labels GIB has, so every new value must equal the
            // current one.
            Assert.Equal((gama.CurrentSenderLabel, gama.CurrentPostLabel, gama.CurrentSenderLabelDesp, gama.CurrentPostLabelDesp),
                         (gama.NewSenderLabel, gama.NewPostLabel, gama.NewSenderLabelDesp, gama.NewPostLabelDesp));

            // Kartın hâlâ geçerli etiketi, en eski olmasa da ASC sırasında korunur.
            Assert.Equal("urn:mail:yenigb@alfa.com.tr", (await CompareAsync("002", "ASC"))["320.01.001"].NewSenderLabel);
        }

        [Fact]
        public async Task GetNewCustomersSinceAsync_ReturnsOnlyCardsCreatedAfterTheTime()
        {
            // DELTA kartı 20.05.2023 16:45:30'da açıldı: aynı saniye sayılmaz.
            var after = (await _repo.GetNewCustomersSinceAsync("001", new DateTime(2023, 5, 20, 16, 45, 30))).ToList();
            // Assert.Single fails unless exactly one card matches and returns that card, so
            // after[0] is the same card.
            Assert.Equal("120.01.006", Assert.Single(after).Code);
            Assert.Equal("urn:mail:defaultgb@gama.com.tr", after[0].NewSenderLabel);

            // Moving the bound one second back brings in 120.01.004, so that is the card opened at
            // the time named above.
            var before = await _repo.GetNewCustomersSinceAsync("001", new DateTime(2023, 5, 20, 16, 45, 29));
            Assert.Equal(new[] { "120.01.004", "120.01.006" }, before.Select(c => c.Code).OrderBy(c => c).ToArray());
        }

        [Fact]
        public async Task BatchUpdateEInvoiceFieldsAsync_WritesFlaggedCards_TitleOnlyWhenAsked()
        {
            var cards = await CompareAsync("003");
            var beta = cards["120.02.001"];
            var gama = cards["120.02.002"];
            // Neither card has NeedsUpdate set yet, so nothing is written and 0 rows are reported.
            Assert.Equal(0, await _repo.BatchUpdateEInvoiceFieldsAsync("003", new[] { beta, gama }));

            beta.NeedsUpdate = true;
            Assert.Equal(1, await _repo.BatchUpdateEInvoiceFieldsAsync("003", new[] { beta, gama }));
            gama.NeedsUpdate = true;
            // Only gama is passed here, with updateTitle true. Beta's earlier write used the
            // default, so its ERP title stays as it was, while gama's title becomes the GIB title.
            Assert.Equal(1, await _repo.BatchUpdateEInvoiceFieldsAsync("003", new[] { gama }, updateTitle: true));

            var after = await CompareAsync("003");
            Assert.Equal((short)1, after["120.02.001"].CurrentAcceptEInv);
            Assert.Equal("urn:mail:defaultgb@beta.com.tr", after["120.02.001"].CurrentSenderLabel);
            Assert.Equal("urn:mail:defaultpk@beta.com.tr", after["120.02.001"].CurrentPostLabel);
            Assert.Equal("BETA GIDA", after["120.02.001"].CurrentTitle);
            Assert.Equal("GAMA İNŞAAT A.Ş.", after["120.02.002"].CurrentTitle);
            Assert.Equal((short)1, after["120.02.002"].CurrentAcceptEDesp);
            Assert.Equal("urn:mail:irsaliyepk@gama.com.tr", after["120.02.002"].CurrentPostLabelDesp);
        }

        [Fact]
        public async Task NonNumericFirmNumber_IsRefusedBeforeAnySql()
        {
            // A firm number containing anything but digits is expected to throw ArgumentException.
            // The second call passes a statement fragment in place of a firm number.
            await Assert.ThrowsAsync<ArgumentException>(() => _repo.GetComparisonResultsAsync("00A"));
            await Assert.ThrowsAsync<ArgumentException>(() => _repo.GetNewCustomersSinceAsync("1; DROP TABLE X", DateTime.Now));
        }
    }
}
