/*
 * Sends HTML e-mail over SMTP: either a report of a sync run or a test message that checks the
 * configuration. Connection settings are loaded fresh on each call. Both public methods build a
 * MailMessage with the same sender fallback and recipient parsing, then pass it to SendMailAsync,
 * which creates a short-lived SmtpClient from those settings. For a sync report, customers that
 * need updating can be written to a temporary Excel workbook, attached, and deleted after sending.
 * The sync path reports every problem as false, while the test path lets errors reach its caller.
 */
using LORRIRIA.MukellefKontrol.Core.DTOs;
using LORRIRIA.MukellefKontrol.Core.Interfaces;
using NLog;
using OfficeOpenXml;
using OfficeOpenXml.Style;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Text;
using System.Threading.Tasks;

namespace LORRIRIA.MukellefKontrol.Infrastructure.Mail
{
    public class SmtpEmailService : IEmailService
    {
        private static readonly ILogger Logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Load is called at the start of each public method rather than once here.
        /// </summary>
        private readonly IConnectionManager _connectionManager;

        public SmtpEmailService(IConnectionManager connectionManager)
        {
            _connectionManager = connectionManager;
        }

        /// <summary>
        /// Returns false without sending when notifications are disabled, when the host or
        /// recipient list is blank, or when anything in building or sending fails. It returns true
        /// only after the SMTP send completes.
        /// </summary>
        public async Task<bool> SendSyncResultAsync(SyncResultDto result, List<CustomerMatchDto> updates, bool attachReport)
        {
            var settings = _connectionManager.Load();

            if (!settings.EmailNotificationEnabled)
                return false;

            if (string.IsNullOrWhiteSpace(settings.SmtpHost) || string.IsNullOrWhiteSpace(settings.SmtpToAddresses))
            {
                Logger.Warn("E-posta ayarları eksik, bildirim gönderilemedi.");
                return false;
            }

            try
            {
                var subject = result.Success
                    ? "E-Devlet Kontrol — Senkronizasyon Tamamlandı"
                    : "E-Devlet Kontrol — Senkronizasyon Hatası";

                // The report note is only written when the attachment flags let a file be attached.
                var body = BuildHtmlBody(result, attachReport && settings.EmailAttachCsvReport ? updates : null);

                using (var message = new MailMessage())
                {
                    // With no From address, the SMTP user name is used as the sender. If both are
                    // blank, MailAddress throws and the outer catch turns that into false.
                    var fromAddress = !string.IsNullOrWhiteSpace(settings.SmtpFromAddress)
                        ? settings.SmtpFromAddress
                        : settings.SmtpUsername;
                    var fromName = !string.IsNullOrWhiteSpace(settings.SmtpFromName)
                        ? settings.SmtpFromName
                        : "E-Devlet Kontrol";

                    message.From = new MailAddress(fromAddress, fromName);
                    message.Subject = subject;
                    message.Body = body;
                    message.IsBodyHtml = true;
                    message.SubjectEncoding = Encoding.UTF8;
                    message.BodyEncoding = Encoding.UTF8;

                    // A single malformed address makes MailAddress throw, so the mail goes to no
                    // one.
                    foreach (var to in ParseRecipients(settings.SmtpToAddresses))
                    {
                        message.To.Add(new MailAddress(to));
                    }

                    string tempExcelPath = null;
                    // The workbook is made only when both attach flags are on and at least one
                    // entry has NeedsUpdate. Otherwise tempExcelPath stays null and the cleanup in
                    // finally does nothing.
                    if (attachReport && settings.EmailAttachCsvReport && updates != null)
                    {
                        // Entries that were checked but need no change are left out of the
                        // workbook.
                        var updatedCompanies = updates.Where(u => u.NeedsUpdate).ToList();
                        if (updatedCompanies.Count > 0)
                        {
                            // The name carries only the date, so two reports on the same day share
                            // one path in the temp folder, and the later write replaces the
                            // earlier file.
                            tempExcelPath = Path.Combine(Path.GetTempPath(),
                                $"MukellefKontrol_Sonuc_{DateTime.Now:yyyy-MM-dd}.xlsx");
                            WriteExcelReport(updatedCompanies, tempExcelPath);
                            message.Attachments.Add(new Attachment(tempExcelPath));
                        }
                    }

                    try
                    {
                        await SendMailAsync(message, settings);
                        Logger.Info("Sync bildirim e-postası gönderildi: {To}", settings.SmtpToAddresses);
                        return true;
                    }
                    finally
                    {
                        // Runs whether or not the send succeeded. Attachments are disposed first
                        // so their handle on the workbook is released before the delete. A failed
                        // delete is only traced and does not change the result.
                        if (tempExcelPath != null)
                        {
                            message.Attachments.Dispose();
                            try { File.Delete(tempExcelPath); }
                            catch (Exception deleteEx) { Logger.Trace(deleteEx, "Geçici Excel dosyası silinemedi: {Path}", tempExcelPath); }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "E-posta gönderimi başarısız.");
                return false;
            }
        }

        /// <summary>
        /// Unlike the sync path, this ignores the notification switch and throws
        /// InvalidOperationException when the host or recipients are missing. Bad addresses and
        /// send errors also propagate, so a true return means the send completed.
        /// </summary>
        public async Task<bool> SendTestMailAsync()
        {
            var settings = _connectionManager.Load();

            if (string.IsNullOrWhiteSpace(settings.SmtpHost) || string.IsNullOrWhiteSpace(settings.SmtpToAddresses))
                throw new InvalidOperationException("SMTP ayarları eksik. Lütfen SMTP sunucusu ve alıcı adresini doldurun.");

            var fromAddress = !string.IsNullOrWhiteSpace(settings.SmtpFromAddress)
                ? settings.SmtpFromAddress
                : settings.SmtpUsername;
            var fromName = !string.IsNullOrWhiteSpace(settings.SmtpFromName)
                ? settings.SmtpFromName
                : "E-Devlet Kontrol";

            using (var message = new MailMessage())
            {
                message.From = new MailAddress(fromAddress, fromName);
                message.Subject = "E-Devlet Kontrol — Test E-Postası";
                message.IsBodyHtml = true;
                message.SubjectEncoding = Encoding.UTF8;
                message.BodyEncoding = Encoding.UTF8;

                message.Body = BuildTestMailBody();

                foreach (var to in ParseRecipients(settings.SmtpToAddresses))
                {
                    message.To.Add(new MailAddress(to));
                }

                await SendMailAsync(message, settings);
                Logger.Info("Test e-postası gönderildi: {To}", settings.SmtpToAddresses);
                return true;
            }
        }

        private async Task SendMailAsync(MailMessage message, ConnectionSettings settings)
        {
            // A missing or non-numeric port falls back to 587: "465" gives 465, while "" or "abc"
            // gives 587.
            int port = int.TryParse(settings.SmtpPort, out int parsed) ? parsed : 587;

            using (var client = new SmtpClient(settings.SmtpHost, port))
            {
                client.EnableSsl = settings.SmtpUseSsl;
                client.DeliveryMethod = SmtpDeliveryMethod.Network;
                // The timeout is given in milliseconds, so 30000 is 30 seconds.
                client.Timeout = 30000;

                // Credentials are set only when a user name exists, so a blank one sends without
                // authentication; the password itself may be blank.
                if (!string.IsNullOrWhiteSpace(settings.SmtpUsername))
                {
                    client.Credentials = new NetworkCredential(settings.SmtpUsername, settings.SmtpPassword);
                }

                await client.SendMailAsync(message);
            }
        }

        /// <summary>
        /// Splits on commas and semicolons and trims each part. For "a; ;b," the empty and blank
        /// pieces are dropped, leaving "a" and "b". Blank input gives an empty list.
        /// </summary>
        private static List<string> ParseRecipients(string toAddresses)
        {
            if (string.IsNullOrWhiteSpace(toAddresses))
                return new List<string>();

            return toAddresses.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(a => a.Trim())
                .Where(a => a.Length > 0)
                .ToList();
        }

        /// <summary>
        /// Builds the sync report as nested fixed-width tables with inline styles. The header
        /// color, icon and text depend on Success, and the stored timestamp prints as
        /// day.month.year with 24-hour time.
        /// </summary>
        private static string BuildHtmlBody(SyncResultDto result, List<CustomerMatchDto> updates)
        {
            var sb = new StringBuilder();

            sb.AppendLine("<!DOCTYPE html><html><head><meta charset='utf-8'></head>");
            sb.AppendLine("<body style='margin:0;padding:0;background-color:#f4f4f4;'>");
            sb.AppendLine("<table width='100%' cellpadding='0' cellspacing='0' border='0' style='background-color:#f4f4f4;'><tr><td align='center' style='padding:20px 0;'>");
            sb.AppendLine("<table width='600' cellpadding='0' cellspacing='0' border='0' style='font-family:Segoe UI,Arial,sans-serif;color:#333333;'>");

            // Header
            var headerColor = result.Success ? "#16a34a" : "#dc2626";
            var headerIcon = result.Success ? "&#10004;" : "&#10008;";
            var headerText = result.Success ? "Senkronizasyon Tamamlandı" : "Senkronizasyon Hatası";

            sb.AppendLine($"<tr><td style='background-color:{headerColor};color:#ffffff;padding:20px;text-align:center;font-size:22px;font-weight:bold;'>");
            sb.AppendLine($"  {headerIcon} {headerText}");
            sb.AppendLine("</td></tr>");

            // Body
            sb.AppendLine("<tr><td style='background-color:#ffffff;border:1px solid #e5e7eb;border-top:none;padding:24px;'>");
            sb.AppendLine($"<p style='color:#6b7280;font-size:13px;margin:0 0 16px 0;'>Tarih: {result.Timestamp:dd.MM.yyyy HH:mm:ss}</p>");

            if (result.Success)
            {
                // The message is HTML-encoded so any markup characters in it show as text and
                // cannot alter the layout. An empty message on success adds no paragraph.
                if (!string.IsNullOrWhiteSpace(result.Message))
                    sb.AppendLine($"<p style='color:#374151;font-size:14px;line-height:1.6;'>{WebUtility.HtmlEncode(result.Message)}</p>");

                // This note matches the filter used for the attachment; the caller passes no list
                // when the attach flags are off.
                if (updates != null && updates.Any(u => u.NeedsUpdate))
                    sb.AppendLine("<p style='color:#6b7280;font-size:13px;font-style:italic;'>Güncellenen carilerin detaylı raporu ekte Excel dosyası olarak sunulmuştur.</p>");
            }
            else
            {
                // On failure a red callout shows the encoded message, printed even when empty, and
                // the report note is never added.
                sb.AppendLine("<table width='100%' cellpadding='0' cellspacing='0' border='0' style='margin:16px 0;'><tr>");
                sb.AppendLine("<td style='background-color:#fef2f2;border-left:4px solid #dc2626;padding:12px 16px;'>");
                sb.AppendLine($"  <p style='margin:0;color:#991b1b;font-size:14px;'><strong>Hata:</strong> {WebUtility.HtmlEncode(result.Message)}</p>");
                sb.AppendLine("</td></tr></table>");
            }

            // Footer
            sb.AppendLine("<table width='100%' cellpadding='0' cellspacing='0' border='0' style='margin-top:20px;'><tr><td style='border-top:1px solid #e5e7eb;padding-top:16px;'>");
            sb.AppendLine("<p style='color:#9ca3af;font-size:11px;margin:0;'>Bu e-posta E-Devlet Kontrol uygulaması tarafından otomatik olarak gönderilmiştir.</p>");
            sb.AppendLine("</td></tr></table>");

            sb.AppendLine("</td></tr>");
            sb.AppendLine("</table></td></tr></table>");
            sb.AppendLine("</body></html>");

            return sb.ToString();
        }

        /// <summary>
        /// Uses the same table layout as the sync body, with a fixed teal header and the current
        /// local time as the send time.
        /// </summary>
        private static string BuildTestMailBody()
        {
            var sb = new StringBuilder();

            sb.AppendLine("<!DOCTYPE html><html><head><meta charset='utf-8'></head>");
            sb.AppendLine("<body style='margin:0;padding:0;background-color:#f4f4f4;'>");
            sb.AppendLine("<table width='100%' cellpadding='0' cellspacing='0' border='0' style='background-color:#f4f4f4;'><tr><td align='center' style='padding:20px 0;'>");
            sb.AppendLine("<table width='600' cellpadding='0' cellspacing='0' border='0' style='font-family:Segoe UI,Arial,sans-serif;color:#333333;'>");

            sb.AppendLine("<tr><td style='background-color:#0d9488;color:#ffffff;padding:20px;text-align:center;font-size:22px;font-weight:bold;'>");
            sb.AppendLine("  &#9993; Test E-Postası");
            sb.AppendLine("</td></tr>");

            sb.AppendLine("<tr><td style='background-color:#ffffff;border:1px solid #e5e7eb;border-top:none;padding:24px;'>");
            sb.AppendLine("  <p style='margin:0 0 12px 0;'>SMTP yapılandırmanız doğru çalışıyor.</p>");
            sb.AppendLine($"  <p style='color:#6b7280;font-size:13px;margin:0 0 20px 0;'>Gönderim zamanı: {DateTime.Now:dd.MM.yyyy HH:mm:ss}</p>");
            sb.AppendLine("<table width='100%' cellpadding='0' cellspacing='0' border='0'><tr><td style='border-top:1px solid #e5e7eb;padding-top:16px;'>");
            sb.AppendLine("<p style='color:#9ca3af;font-size:11px;margin:0;'>Bu e-posta E-Devlet Kontrol uygulaması tarafından gönderilmiştir.</p>");
            sb.AppendLine("</td></tr></table>");
            sb.AppendLine("</td></tr></table></td></tr></table>");
            sb.AppendLine("</body></html>");

            return sb.ToString();
        }
        /// <summary>
        /// Writes one worksheet, with styled headers on row 1 and one row per entry from row 2 in
        /// list order, then saves it to filePath.
        /// </summary>
        private static void WriteExcelReport(List<CustomerMatchDto> updates, string filePath)
        {
            using (var package = new ExcelPackage())
            {
                var ws = package.Workbook.Worksheets.Add("Güncellenen Cariler");

                var headers = new[]
                {
                    "VKN/TCKN", "Cari Kodu", "Mevcut Unvan", "GİB Unvanı",
                    "e-Fatura", "e-İrsaliye", "Değişiklik"
                };

                for (int i = 0; i < headers.Length; i++)
                    ws.Cells[1, i + 1].Value = headers[i];

                // The header fill RGB(13,148,136) is the same teal as the test mail header,
                // #0d9488.
                using (var headerRange = ws.Cells[1, 1, 1, headers.Length])
                {
                    headerRange.Style.Font.Bold = true;
                    headerRange.Style.Font.Color.SetColor(System.Drawing.Color.White);
                    headerRange.Style.Fill.PatternType = ExcelFillStyle.Solid;
                    headerRange.Style.Fill.BackgroundColor.SetColor(System.Drawing.Color.FromArgb(13, 148, 136));
                    headerRange.Style.Border.Bottom.Style = ExcelBorderStyle.Thin;
                }

                int row = 2;
                foreach (var update in updates)
                {
                    // The change column lists only fields whose sync flag is on and whose current
                    // and new values differ. For example, with FirmSyncEInvoice set,
                    // CurrentAcceptEInv 0 and NewAcceptEInv 1, it reads "e-Fatura: Açık", joined
                    // by commas with any other changes.
                    var changes = new List<string>();
                    if (update.FirmSyncEInvoice)
                    {
                        if (update.CurrentAcceptEInv != update.NewAcceptEInv)
                            changes.Add("e-Fatura: " + (update.NewAcceptEInv == 1 ? "Açık" : "Kapalı"));
                        if (update.CurrentSenderLabel != update.NewSenderLabel)
                            changes.Add("Gönderici: " + update.NewSenderLabel);
                        if (update.CurrentPostLabel != update.NewPostLabel)
                            changes.Add("Posta Kutusu: " + update.NewPostLabel);
                    }
                    if (update.FirmSyncEDespatch)
                    {
                        if (update.CurrentAcceptEDesp != update.NewAcceptEDesp)
                            changes.Add("e-İrsaliye: " + (update.NewAcceptEDesp == 1 ? "Açık" : "Kapalı"));
                        if (update.CurrentSenderLabelDesp != update.NewSenderLabelDesp)
                            changes.Add("İrsaliye Gönderici: " + update.NewSenderLabelDesp);
                        if (update.CurrentPostLabelDesp != update.NewPostLabelDesp)
                            changes.Add("İrsaliye Posta Kutusu: " + update.NewPostLabelDesp);
                    }
                    // A title change is listed whatever the sync flags are.
                    if (update.TitleNeedsUpdate) changes.Add("Unvan Değişikliği");

                    ws.Cells[row, 1].Value = update.TaxNumber;
                    ws.Cells[row, 2].Value = update.Code;
                    ws.Cells[row, 3].Value = update.CurrentTitle;
                    ws.Cells[row, 4].Value = update.GibTitle;
                    // Columns 5 and 6 show the new status even when that side is not synced, and
                    // any value other than 1 reads as not enrolled.
                    ws.Cells[row, 5].Value = update.NewAcceptEInv == 1 ? "e-Fatura Mükellefi" : "e-Fatura Değil";
                    ws.Cells[row, 6].Value = update.NewAcceptEDesp == 1 ? "e-İrsaliye Mükellefi" : "e-İrsaliye Değil";
                    ws.Cells[row, 7].Value = string.Join(", ", changes);
                    row++;
                }

                // Filter buttons go on the header row. Freezing at (2,1) keeps that row visible
                // while the data scrolls.
                ws.Cells[1, 1, 1, headers.Length].AutoFilter = true;
                ws.View.FreezePanes(2, 1);
                // Dimension is null only on an empty sheet. With headers written it is set, and
                // column widths are fitted between 10 and 50.
                if (ws.Dimension != null)
                    ws.Cells[ws.Dimension.Address].AutoFitColumns(10, 50);

                package.SaveAs(new FileInfo(filePath));
            }
        }
    }
}
