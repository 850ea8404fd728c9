/*
 * A WinForms settings page that lets the user choose which alias wins when a taxpayer has several,
 * and whether and into which field the GİB title is written on the customer record. The
 * constructor builds the controls, fills them from the connection manager's stored settings, then
 * subscribes to theme changes, which Dispose removes again. Nothing is persisted until the host
 * calls SaveSettings, which reloads the stored settings and overwrites only the three values this
 * page owns. Load and save failures are logged as warnings and not rethrown, so the page stays
 * usable either way.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using LORRIRIA.MukellefKontrol.Core.DTOs;
using LORRIRIA.MukellefKontrol.Core.Interfaces;
using LORRIRIA.MukellefKontrol.WinUI.Themes;
using NLog;

namespace LORRIRIA.MukellefKontrol.WinUI.Controls
{
    /// <summary>
    /// "Parametreler" tab page — alias selection order and GİB→title updates.
    /// </summary>
    public class ParametersTabPage : UserControl
    {
        private static readonly ILogger Logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Both reads and writes of the settings object go through this, so LoadSettings and
        /// SaveSettings see the same store.
        /// </summary>
        private readonly IConnectionManager _connectionManager;
        private readonly Action _themeHandler;

        private Label _lblTitle;
        private Label _lblSubtitle;

        // Alias order card
        private RoundedPanel _aliasCard;
        private Label _lblAliasTitle;
        private RadioButton _rbNewest;
        private RadioButton _rbOldest;

        // Title update card
        private RoundedPanel _titleCard;
        private Label _lblTitleCardTitle;
        private CheckBox _chkUpdateTitle;
        private RadioButton _rbDefinition1;
        private RadioButton _rbDefinition2;

        /// <summary>
        /// InitializeComponent must run before LoadSettings, because loading writes straight into
        /// the controls it creates.
        /// </summary>
        public ParametersTabPage(IConnectionManager connectionManager)
        {
            _connectionManager = connectionManager;
            InitializeComponent();
            LoadSettings();
            // Kept in a field so Dispose can unsubscribe the same delegate; otherwise the static
            // event would keep this page alive.
            _themeHandler = () => { ApplyThemeColors(); };
            AppTheme.ThemeChanged += _themeHandler;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                AppTheme.ThemeChanged -= _themeHandler;
            base.Dispose(disposing);
        }

        /// <summary>
        /// The y cursor stacks blocks down the page: header at 8, alias card at 8+64=72, title card
        /// at 72+130+12=214; child positions inside each card are relative to that card.
        /// </summary>
        private void InitializeComponent()
        {
            SuspendLayout();
            BackColor = AppTheme.ContentBackground;
            AutoScroll = true;
            Dock = DockStyle.Fill;

            int y = 8;

            _lblTitle = new Label
            {
                Text = "Parametreler",
                Font = AppTheme.HeadingLarge,
                ForeColor = AppTheme.TextPrimary,
                Location = new Point(0, y),
                AutoSize = true
            };
            Controls.Add(_lblTitle);

            _lblSubtitle = new Label
            {
                Text = "Karşılaştırma ve güncelleme parametreleri",
                Font = AppTheme.BodyRegular,
                ForeColor = AppTheme.TextSecondary,
                Location = new Point(2, y + 32),
                AutoSize = true
            };
            Controls.Add(_lblSubtitle);
            y += 64;

            // ── Alias Order Card ──
            _aliasCard = new RoundedPanel
            {
                Location = new Point(0, y),
                Size = new Size(640, 130),
                ShowShadow = true
            };
            Controls.Add(_aliasCard);

            _lblAliasTitle = new Label
            {
                Text = "Alias Seçim Sıralaması",
                Font = AppTheme.HeadingSmall,
                ForeColor = AppTheme.TextPrimary,
                Location = new Point(20, 16),
                AutoSize = true
            };
            _aliasCard.Controls.Add(_lblAliasTitle);

            var lblAliasDesc = new Label
            {
                Text = "Aynı mükellef için birden fazla alias varsa hangisi seçilsin?",
                Font = AppTheme.BodySmall,
                ForeColor = AppTheme.TextSecondary,
                Location = new Point(20, 42),
                AutoSize = true,
                Tag = "themeLabel"
            };
            _aliasCard.Controls.Add(lblAliasDesc);

            _rbNewest = new RadioButton
            {
                Text = "En yeni alias (son oluşturulan)",
                Font = AppTheme.BodyRegular,
                ForeColor = AppTheme.TextPrimary,
                Location = new Point(20, 68),
                AutoSize = true,
                Checked = true
            };
            _aliasCard.Controls.Add(_rbNewest);

            _rbOldest = new RadioButton
            {
                Text = "En eski alias (ilk oluşturulan)",
                Font = AppTheme.BodyRegular,
                ForeColor = AppTheme.TextPrimary,
                Location = new Point(20, 94),
                AutoSize = true
            };
            _aliasCard.Controls.Add(_rbOldest);

            y += 130 + 12;

            // ── Title Update Card ──
            _titleCard = new RoundedPanel
            {
                Location = new Point(0, y),
                Size = new Size(640, 160),
                ShowShadow = true
            };
            Controls.Add(_titleCard);

            _lblTitleCardTitle = new Label
            {
                Text = "Cari Ünvan Güncelleme",
                Font = AppTheme.HeadingSmall,
                ForeColor = AppTheme.TextPrimary,
                Location = new Point(20, 16),
                AutoSize = true
            };
            _titleCard.Controls.Add(_lblTitleCardTitle);

            _chkUpdateTitle = new CheckBox
            {
                Text = "GİB ünvanını Logo cari kartına yaz",
                Font = AppTheme.BodyRegular,
                ForeColor = AppTheme.TextPrimary,
                Location = new Point(20, 50),
                AutoSize = true,
                Checked = false
            };
            _chkUpdateTitle.CheckedChanged += (s, e) =>
            {
                _rbDefinition1.Enabled = _chkUpdateTitle.Checked;
                _rbDefinition2.Enabled = _chkUpdateTitle.Checked;
            };
            _titleCard.Controls.Add(_chkUpdateTitle);

            var lblTargetDesc = new Label
            {
                Text = "Hedef Alan:",
                Font = AppTheme.BodyRegular,
                ForeColor = AppTheme.TextSecondary,
                Location = new Point(20, 82),
                AutoSize = true,
                Tag = "themeLabel"
            };
            _titleCard.Controls.Add(lblTargetDesc);

            _rbDefinition1 = new RadioButton
            {
                Text = "DEFINITION_ (Cari Adı)",
                Font = AppTheme.BodyRegular,
                ForeColor = AppTheme.TextPrimary,
                Location = new Point(40, 104),
                AutoSize = true,
                Checked = true,
                Enabled = false
            };
            _titleCard.Controls.Add(_rbDefinition1);

            _rbDefinition2 = new RadioButton
            {
                Text = "DEFINITION2 (Cari Adı 2)",
                Font = AppTheme.BodyRegular,
                ForeColor = AppTheme.TextPrimary,
                Location = new Point(40, 128),
                AutoSize = true,
                Enabled = false
            };
            _titleCard.Controls.Add(_rbDefinition2);

            ResumeLayout(false);
        }

        /// <summary>Loads saved settings into controls.</summary>
        private void LoadSettings()
        {
            // Any load failure is logged, leaving the constructor defaults (newest alias, no
            // title update, DEFINITION_) in place.
            try
            {
                var settings = _connectionManager.Load();
                // Null or any value other than "ASC" leaves "En yeni" checked, so newest-first is
                // the default; setting _rbOldest afterwards only overrides it for an exact "ASC".
                _rbNewest.Checked = (settings.AliasOrderDirection ?? "DESC") == "DESC";
                _rbOldest.Checked = settings.AliasOrderDirection == "ASC";

                // Setting Checked to a new value also fires the CheckedChanged handler, which
                // toggles the two target radio buttons.
                _chkUpdateTitle.Checked = settings.UpdateCustomerTitle;
                // Same rule for the target field: null or unknown values fall back to DEFINITION_,
                // and only an exact "DEFINITION2" selects the second field.
                _rbDefinition1.Checked = (settings.TitleTargetField ?? "DEFINITION_") == "DEFINITION_";
                _rbDefinition2.Checked = settings.TitleTargetField == "DEFINITION2";
                // Set explicitly because CheckedChanged only fires on a change; loading false over
                // the initial false would leave the enablement untouched otherwise.
                _rbDefinition1.Enabled = settings.UpdateCustomerTitle;
                _rbDefinition2.Enabled = settings.UpdateCustomerTitle;
            }
            catch (Exception ex)
            {
                // Warn rather than rethrow, so a failed load still yields a working page instead
                // of breaking construction.
                Logger.Warn(ex, "Could not load parameter settings");
            }
        }

        /// <summary>Persists all parameter values.</summary>
        public void SaveSettings()
        {
            try
            {
                // Reloads the full settings object so fields this page does not own are written
                // back unchanged.
                var settings = _connectionManager.Load();
                // Anything not "oldest" is stored as "DESC", so the saved value is always one of
                // the two strings LoadSettings recognises.
                settings.AliasOrderDirection = _rbOldest.Checked ? "ASC" : "DESC";
                settings.UpdateCustomerTitle = _chkUpdateTitle.Checked;
                settings.TitleTargetField = _rbDefinition2.Checked ? "DEFINITION2" : "DEFINITION_";
                // The whole reloaded object is saved, not just the three fields changed above.
                _connectionManager.Save(settings);
            }
            catch (Exception ex)
            {
                // A failed save is only logged, so the caller gets no signal and the controls keep
                // the unsaved values.
                Logger.Warn(ex, "Could not save parameter settings");
            }
        }

        /// <summary>
        /// Runs via _themeHandler on every ThemeChanged; only background and text colours are
        /// refreshed, and fonts stay as set in InitializeComponent.
        /// </summary>
        private void ApplyThemeColors()
        {
            BackColor = AppTheme.ContentBackground;
            _lblTitle.ForeColor = AppTheme.TextPrimary;
            _lblSubtitle.ForeColor = AppTheme.TextSecondary;
            _lblAliasTitle.ForeColor = AppTheme.TextPrimary;
            _lblTitleCardTitle.ForeColor = AppTheme.TextPrimary;
            _rbNewest.ForeColor = AppTheme.TextPrimary;
            _rbOldest.ForeColor = AppTheme.TextPrimary;
            _chkUpdateTitle.ForeColor = AppTheme.TextPrimary;
            _rbDefinition1.ForeColor = AppTheme.TextPrimary;
            _rbDefinition2.ForeColor = AppTheme.TextPrimary;

            // Unnamed description labels are found by their "themeLabel" tag, since no field holds
            // them.
            foreach (var card in new[] { _aliasCard, _titleCard })
                foreach (Control c in card.Controls)
                    if (c is Label lbl && lbl.Tag as string == "themeLabel")
                        lbl.ForeColor = AppTheme.TextSecondary;
        }
    }
}
