/*
 * Tests the SMTP mail service against a local mail server that drops delivered messages into a
 * Maildir. Service builds full settings through TestHosts, gives each test its own recipient, and
 * persists the settings in a real connection store for the service to read. Received parses the
 * delivered files and keeps only mail addressed to that recipient. The tests cover the sync-result
 * mail with its xlsx attachment, silence when notifications are off, and the test mail.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using LORRIRIA.MukellefKontrol.Core.DTOs;
using LORRIRIA.MukellefKontrol.Infrastructure.Mail;
using MimeKit;
using OfficeOpenXml;
using Xunit;

namespace LORRIRIA.MukellefKontrol.Tests
{
    public class SmtpEmailServiceTests
    {
        // Her test kendi alıcısına gönderir; posta Maildir'de alıcısından bulunur.
        private static (SmtpEmailService Service, string To) Service(bool notify = true, string host = TestHosts.SmtpHost)
        {
            // The "N" format gives 32 hex digits with no hyphens, so no two tests share a
            // recipient and each can filter the common Maildir for its own mail.
            var to = Guid.NewGuid().ToString("N") + "@alici.test";
            var settings = TestHosts.Settings();
            settings.SmtpHost = host;
            settings.SmtpFromAddress = "servis@gonderen.test";
            settings.SmtpToAddresses = to;
            settings.EmailNotificationEnabled = notify;
            return (new SmtpEmailService(TestHosts.Store(settings)), to);
        }

        /// <summary>
        /// Every call reparses all files in "new", and the result is lazy, so Single() in the tests
        /// fails on zero or several matching messages.
        /// </summary>
        private static IEnumerable<MimeMessage> Received(string to) =>
            Directory.GetFiles(Path.Combine(TestHosts.MailDir, "new")).Select(f => MimeMessage.Load(f))
                .Where(m => m.To.Mailboxes.Any(a => a.Address == to));

        [Fact]
        public async Task SendSyncResultAsync_MailsTheUpdatedCardsAsXlsx()
        {
            var (service, to) = Service();
            var updates = new List<CustomerMatchDto>
            {
                new CustomerMatchDto { TaxNumber = "1111111111", Code = "120.01", NewAcceptEInv = 1, NewSenderLabel = "urn:mail:alfa@gb", NeedsUpdate = true },
                new CustomerMatchDto { TaxNumber = "2222222222", Code = "120.02" }
            };

            // Only the first DTO has NeedsUpdate set; the second keeps its defaults.
            Assert.True(await service.SendSyncResultAsync(new SyncResultDto { Success = true, Message = "1 cari güncellendi." }, updates, true));

            var mail = Received(to).Single();
            Assert.Equal("E-Devlet Kontrol — Senkronizasyon Tamamlandı", mail.Subject);
            var xlsx = mail.Attachments.OfType<MimePart>().Single();
            Assert.EndsWith(".xlsx", xlsx.FileName);
            using (var ms = new MemoryStream())
            {
                // DecodeTo strips the MIME transfer encoding so the stream holds the raw workbook
                // bytes.
                xlsx.Content.DecodeTo(ms);
                using (var package = new ExcelPackage(ms))
                {
                    var ws = package.Workbook.Worksheets.First();
                    // Row 1 is a header and row 2 the first card; the second DTO is not exported,
                    // so row 3 stays empty.
                    Assert.Equal("1111111111", ws.Cells[2, 1].Text);
                    Assert.Equal("e-Fatura: Açık, Gönderici: urn:mail:alfa@gb", ws.Cells[2, 7].Text);
                    Assert.Null(ws.Cells[3, 1].Value);
                }
            }
        }

        [Fact]
        public async Task SendSyncResultAsync_SendsNothing_WhenNotificationsOff()
        {
            var (service, to) = Service(notify: false);
            Assert.False(await service.SendSyncResultAsync(new SyncResultDto { Success = true }, new List<CustomerMatchDto>(), true));
            Assert.Empty(Received(to));
        }

        [Fact]
        public async Task SendTestMailAsync_Delivers_AndThrowsWithoutHost()
        {
            // Notifications are off here, yet the test mail is still delivered.
            var (service, to) = Service(notify: false);
            Assert.True(await service.SendTestMailAsync());
            Assert.Equal("E-Devlet Kontrol — Test E-Postası", Received(to).Single().Subject);

            // An empty host makes the send throw instead of returning false.
            await Assert.ThrowsAsync<InvalidOperationException>(() => Service(host: "").Service.SendTestMailAsync());
        }
    }
}
