/*
 * Shows and edits the SMTP and notification options held in the connection settings. The
 * constructor builds every control, then fills them from the connection manager, and only then
 * subscribes to theme changes. Saving reads the fields back onto a freshly loaded settings object
 * and hands it to the connection manager. The test-mail button saves first and then asks the email
 * service to send, so the mail always uses what was just stored. Cards are stretched to the client
 * width whenever it changes, and the horizontal scrollbar is kept hidden so the page only scrolls
 * vertically.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using NLog;
using LORRIRIA.MukellefKontrol.Core.Interfaces;
using LORRIRIA.MukellefKontrol.Core.DTOs;
using LORRIRIA.MukellefKontrol.WinUI.Themes;

namespace LORRIRIA.MukellefKontrol.WinUI.Controls
{
    /// <summary>
    /// Mail ayarları tab sayfası kullanıcı kontrolü.
    /// </summary>
    public class MailSettingsTabPage : UserControl
    {
        /// <summary>
        /// Used both to read settings in LoadSettings and CollectSettings and to write them in
        /// SaveSettingsInternal.
        /// </summary>
        private readonly IConnectionManager _connectionManager;
        /// <summary>
        /// Used only by the test-mail button.
        /// </summary>
        private readonly IEmailService _emailService;

        private Themes.ModernTextBox _txtSmtpHost;
        private Themes.ModernTextBox _txtSmtpPort;
        private Themes.ModernTextBox _txtSmtpUsername;
        private Themes.ModernTextBox _txtSmtpPassword;
        private Themes.ModernTextBox _txtFromAddress;
        private Themes.ModernTextBox _txtFromName;
        private Themes.ModernTextBox _txtToAddresses;
        private CheckBox _chkUseSsl;
        private CheckBox _chkEnabled;
        private Themes.ModernButton _btnTestMail;
        private Label _lblTitle;
        private Label _lblSubtitle;
        private readonly Action _themeHandler;

        /// <summary>
        /// Layout grid for both cards: each caption sits 8 px below its input's top so the texts
        /// line up. For example, the first row puts its input at 44 and its caption at 52, and the
        /// next row starts 46 px lower at 90.
        /// </summary>
        private const int LabelX = 20;
        private const int InputX = 150;
        private const int InputW = 260;
        private const int RowH = 46;
        /// <summary>
        /// The Win32 window style bit for a horizontal scrollbar, removed in CreateParams so
        /// AutoScroll only ever scrolls vertically.
        /// </summary>
        private const int WS_HSCROLL = 0x00100000;

        public MailSettingsTabPage(IConnectionManager connectionManager, IEmailService emailService)
        {
            _connectionManager = connectionManager;
            _emailService = emailService;
            InitializeComponent();
            // Settings are loaded before ThemeChanged is subscribed, and after every control
            // exists, because LoadSettings writes into the text boxes.
            LoadSettings();
            _themeHandler = () => ApplyThemeColors();
            Themes.AppTheme.ThemeChanged += _themeHandler;
        }

        /// <summary>
        /// Cards are first sized from ClientSize.Width as it is at construction time.
        /// OnClientSizeChanged later stretches them to the real width.
        /// </summary>
        private void InitializeComponent()
        {
            SuspendLayout();
            BackColor = Themes.AppTheme.ContentBackground;
            AutoScroll = true;
            Dock = DockStyle.Fill;

            int y = 8;

            // ── Page Header ──
            _lblTitle = new Label
            {
                Text = "Mail Ayarları",
                Font = Themes.AppTheme.HeadingLarge,
                ForeColor = Themes.AppTheme.TextPrimary,
                Location = new Point(0, y),
                AutoSize = true,
            };
            Controls.Add(_lblTitle);

            _lblSubtitle = new Label
            {
                Text = "Senkronizasyon sonrası e-posta bildirim ayarları",
                Font = Themes.AppTheme.BodyRegular,
                ForeColor = Themes.AppTheme.TextSecondary,
                Location = new Point(2, y + 32),
                AutoSize = true,
            };
            Controls.Add(_lblSubtitle);

            y += 64;

            // ── SMTP Settings Card ──
            var smtpCard = new Themes.RoundedPanel
            {
                Location = new Point(0, y),
                Size = new Size(ClientSize.Width, 340),
                ShowShadow = true,
            };
            Controls.Add(smtpCard);
            AddSectionTitle(smtpCard, "SMTP Sunucu Ayarları");

            int rowY = 44;

            MakeLabel("SMTP Sunucu:", LabelX, rowY + 8, smtpCard);
            _txtSmtpHost = MakeInput(InputX, rowY, InputW, smtpCard, false);
            _txtSmtpHost.PlaceholderText = "Örn: mail.sirketiniz.com.tr";
            rowY += RowH;

            MakeLabel("SMTP Port:", LabelX, rowY + 8, smtpCard);
            _txtSmtpPort = MakeInput(InputX, rowY, 80, smtpCard, false);
            _txtSmtpPort.PlaceholderText = "587";

            _chkUseSsl = new CheckBox
            {
                Text = "SSL/TLS",
                Font = Themes.AppTheme.BodyRegular,
                ForeColor = Themes.AppTheme.TextPrimary,
                Location = new Point(250, rowY + 6),
                AutoSize = true,
                Checked = true,
            };
            smtpCard.Controls.Add(_chkUseSsl);
            rowY += RowH;

            MakeLabel("Kullanıcı Adı:", LabelX, rowY + 8, smtpCard);
            _txtSmtpUsername = MakeInput(InputX, rowY, InputW, smtpCard, false);
            rowY += RowH;

            MakeLabel("Şifre:", LabelX, rowY + 8, smtpCard);
            _txtSmtpPassword = MakeInput(InputX, rowY, InputW, smtpCard, true);
            rowY += RowH;

            MakeLabel("Gönderici Email:", LabelX, rowY + 8, smtpCard);
            _txtFromAddress = MakeInput(InputX, rowY, InputW, smtpCard, false);
            _txtFromAddress.PlaceholderText = "Örn: bildirim@sirketiniz.com.tr";
            rowY += RowH;

            MakeLabel("Gönderici Adı:", LabelX, rowY + 8, smtpCard);
            _txtFromName = MakeInput(InputX, rowY, InputW, smtpCard, false);
            _txtFromName.PlaceholderText = "Örn: E-Devlet Kontrol";

            _btnTestMail = new Themes.ModernButton
            {
                Text = "Test Maili Gönder",
                Variant = Themes.ButtonVariant.Secondary,
                Location = new Point(440, 56),
                Size = new Size(InputX, 34),
            };
            _btnTestMail.Click += BtnTestMail_Click;
            smtpCard.Controls.Add(_btnTestMail);

            y += 356;

            // ── Notification Settings Card ──
            var notificationCard = new Themes.RoundedPanel
            {
                Location = new Point(0, y),
                Size = new Size(ClientSize.Width, 130),
                ShowShadow = true,
            };
            Controls.Add(notificationCard);
            AddSectionTitle(notificationCard, "Bildirim Ayarları");

            rowY = 44;

            MakeLabel("Alıcı Adresleri:", LabelX, rowY + 8, notificationCard);
            _txtToAddresses = MakeInput(InputX, rowY, 420, notificationCard, false);
            _txtToAddresses.PlaceholderText = "Virgülle ayırın: ali@firma.com, veli@firma.com";
            rowY += RowH;

            _chkEnabled = new CheckBox
            {
                Text = "Senkronizasyon sonrası e-posta bildirimi gönder",
                Font = Themes.AppTheme.BodyRegular,
                ForeColor = Themes.AppTheme.TextPrimary,
                Location = new Point(LabelX, rowY + 4),
                AutoSize = true,
            };
            notificationCard.Controls.Add(_chkEnabled);

            y += 146;

            ResumeLayout(false);
        }

        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams cp = base.CreateParams;
                // Clearing the style bit keeps the horizontal bar from appearing when the window
                // is created. OnClientSizeChanged hides it again afterwards, because AutoScroll
                // can bring it back.
                cp.Style &= ~WS_HSCROLL; // gizle, otomatik kaydırmayı durdur
                return cp;
            }
        }

        /// <summary>
        /// Runs on every resize, including the first layout, so cards made with the
        /// construction-time width are corrected here.
        /// </summary>
        protected override void OnClientSizeChanged(EventArgs e)
        {
            base.OnClientSizeChanged(e);
            int w = ClientSize.Width;
            // Cards are sized to the client width, so their content never forces horizontal
            // scrolling.
            foreach (Control c in Controls)
            {
                // Only direct children are checked, so the header labels keep their AutoSize width
                // and only the two cards stretch.
                if (c is Themes.RoundedPanel)
                    c.Width = w;
            }
            // Yatay scrollbar'ı her zaman kapat, dikey scrolldan rahatsız etmesin
            if (HorizontalScroll.Visible)
            {
                // Setting Maximum to 0 as well leaves AutoScroll with no horizontal range to
                // scroll into.
                HorizontalScroll.Visible = false;
                HorizontalScroll.Maximum = 0;
            }
            // Dikey konumu bozmadan yatay pozisyonu sıfırla
            AutoScrollPosition = new Point(0, -AutoScrollPosition.Y);
        }

        /// <summary>
        /// ApplyThemeColors picks out titles only by a bold font or a font name containing
        /// Semibold. This title keeps the primary colour on a theme change only if HeadingSmall
        /// meets that test.
        /// </summary>
        private void AddSectionTitle(Themes.RoundedPanel card, string title)
        {
            var lbl = new Label
            {
                Text = title,
                Font = Themes.AppTheme.HeadingSmall,
                ForeColor = Themes.AppTheme.TextPrimary,
                Location = new Point(LabelX, 16),
                AutoSize = true,
            };
            card.Controls.Add(lbl);
        }

        /// <summary>
        /// Captions get the secondary colour, the same one ApplyThemeColors gives to every non-bold
        /// card label.
        /// </summary>
        private Label MakeLabel(string text, int x, int y, Control parent)
        {
            var lbl = new Label
            {
                Text = text,
                Location = new Point(x, y),
                AutoSize = true,
                Font = Themes.AppTheme.BodyRegular,
                ForeColor = Themes.AppTheme.TextSecondary,
            };
            parent.Controls.Add(lbl);
            return lbl;
        }

        /// <summary>
        /// Every input is 36 px high, so with RowH of 46 each row leaves a 10 px gap.
        /// </summary>
        private Themes.ModernTextBox MakeInput(int x, int y, int w, Control parent, bool isPassword = false)
        {
            var tb = new Themes.ModernTextBox
            {
                Location = new Point(x, y),
                Size = new Size(w, 36),
                IsPassword = isPassword,
            };
            parent.Controls.Add(tb);
            return tb;
        }

        /// <summary>
        /// A failure is only logged as a warning. The fields then keep their built-in defaults: SSL
        /// checked, notifications off and every text box empty. A null result from Load also ends
        /// up here, as a NullReferenceException on the first property read.
        /// </summary>
        private void LoadSettings()
        {
            try
            {
                var s = _connectionManager.Load();
                _txtSmtpHost.Text = s.SmtpHost ?? "";
                // An empty stored port shows as 587 rather than a blank field.
                _txtSmtpPort.Text = string.IsNullOrEmpty(s.SmtpPort) ? "587" : s.SmtpPort;
                _chkUseSsl.Checked = s.SmtpUseSsl;
                _txtSmtpUsername.Text = s.SmtpUsername ?? "";
                _txtSmtpPassword.Text = s.SmtpPassword ?? "";
                _txtFromAddress.Text = s.SmtpFromAddress ?? "";
                _txtFromName.Text = s.SmtpFromName ?? "";
                _txtToAddresses.Text = s.SmtpToAddresses ?? "";
                _chkEnabled.Checked = s.EmailNotificationEnabled;
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "Could not load mail settings");
            }
        }

        private static readonly ILogger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Loads the stored settings again on each call instead of keeping a copy, so whatever
        /// other pages have saved in the meantime is not overwritten.
        /// </summary>
        private ConnectionSettings CollectSettings()
        {
            // Starts from the stored settings so fields this page does not edit, such as
            // connection data, survive the save. A fresh object is used when nothing is stored.
            var s = _connectionManager.Load() ?? new ConnectionSettings();
            s.SmtpHost = _txtSmtpHost.Text.Trim();
            // The port is stored as the typed string with no check that it is a number.
            s.SmtpPort = _txtSmtpPort.Text.Trim();
            s.SmtpUseSsl = _chkUseSsl.Checked;
            s.SmtpUsername = _txtSmtpUsername.Text.Trim();
            // The password is not trimmed, so leading or trailing spaces are kept as part of it.
            s.SmtpPassword = _txtSmtpPassword.Text;
            s.SmtpFromAddress = _txtFromAddress.Text.Trim();
            s.SmtpFromName = _txtFromName.Text.Trim();
            s.SmtpToAddresses = _txtToAddresses.Text.Trim();
            s.EmailNotificationEnabled = _chkEnabled.Checked;
            return s;
        }

        /// <summary>
        /// The button stays disabled while the send is awaited, so a second click cannot start
        /// another send at the same time.
        /// </summary>
        private async void BtnTestMail_Click(object sender, EventArgs e)
        {
            _btnTestMail.Enabled = false;
            try
            {
                // The test mail is sent with whatever is saved, so the current form values are
                // saved first. A failed save is shown here and no test mail is sent.
                SaveSettingsInternal();
                await _emailService.SendTestMailAsync();
                AppMessageBox.ShowSuccess("Test E-Postası", "Test e-postası başarıyla gönderildi!");
            }
            catch (Exception ex)
            {
                AppMessageBox.ShowError("E-Posta Hatası", ex.Message);
                Logger.Warn(ex, "Test mail failed");
            }
            finally
            {
                // Runs on both success and failure, so the button is never left disabled.
                _btnTestMail.Enabled = true;
            }
        }

        /// <summary>
        /// Unlike LoadSettings, a failure here is not swallowed: it is logged and rethrown to the
        /// caller.
        /// </summary>
        public void SaveSettings()
        {
            SaveSettingsInternal();
        }

        private void SaveSettingsInternal()
        {
            try
            {
                var s = CollectSettings();
                _connectionManager.Save(s);
            }
            catch (Exception ex)
            {
                // Errors are logged and passed on, so the caller can tell the user.
                Logger.Error(ex, "Failed to save mail settings");
                throw;
            }
        }

        /// <summary>
        /// The two checkboxes sit on the cards but are not Labels, so the loop below would skip
        /// them. They are recoloured here instead.
        /// </summary>
        private void ApplyThemeColors()
        {
            BackColor = Themes.AppTheme.ContentBackground;
            _lblTitle.ForeColor = Themes.AppTheme.TextPrimary;
            _lblSubtitle.ForeColor = Themes.AppTheme.TextSecondary;
            _chkUseSsl.ForeColor = Themes.AppTheme.TextPrimary;
            _chkEnabled.ForeColor = Themes.AppTheme.TextPrimary;
            // Section titles and card labels
            foreach (Control c in Controls)
            {
                // Only labels one level down inside each card are reached. The header labels are
                // direct children and are handled above.
                if (c is Themes.RoundedPanel card)
                {
                    foreach (Control cc in card.Controls)
                    {
                        if (cc is Label lbl && !(cc is Themes.StatusBadge))
                        {
                            // Bold or Semibold labels are taken to be section titles and get the
                            // primary color. All other labels are field captions and get the
                            // secondary color.
                            if (lbl.Font.Bold || lbl.Font.Name.Contains("Semibold"))
                                lbl.ForeColor = Themes.AppTheme.TextPrimary;
                            else
                                lbl.ForeColor = Themes.AppTheme.TextSecondary;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// ThemeChanged is static, so the handler has to be removed here or the page stays
        /// referenced and recoloured after disposal.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                Themes.AppTheme.ThemeChanged -= _themeHandler;
            }
            base.Dispose(disposing);
        }
    }
}
