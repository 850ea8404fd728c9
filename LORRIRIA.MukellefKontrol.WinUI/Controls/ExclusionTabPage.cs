/*
 * A WinForms page for keeping a list of tax numbers whose account cards are excluded from label
 * updates, stored through the repository passed to the constructor. InitializeComponent builds a
 * header, an input card with two text boxes and Add/Delete buttons, and a data card holding a
 * read-only grid under an empty-state label. LoadData fills the grid from the repository, and the
 * Add and Delete handlers call it again after each successful change. Resize and Load re-run
 * LayoutPage to stretch the cards, and a handler on the static ThemeChanged event recolours the
 * page until Dispose removes it.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using NLog;
using LORRIRIA.MukellefKontrol.Core.Interfaces;
using LORRIRIA.MukellefKontrol.Core.Entities;
using LORRIRIA.MukellefKontrol.WinUI.Themes;

namespace LORRIRIA.MukellefKontrol.WinUI.Controls
{
    /// <summary>
    /// Hariç listesi tab sayfası kullanıcı kontrolü.
    /// </summary>
    public class ExclusionTabPage : UserControl
    {
        private readonly IExcludedTaxpayerRepository _repo;
        private DataGridView _dgv;
        private Panel _gridFramePanel;
        private Label _lblEmptyState;
        private Themes.RoundedPanel _inputCard;
        private Themes.RoundedPanel _dataCard;
        private Themes.ModernTextBox _txtTaxNumber;
        private Themes.ModernTextBox _txtTitle;
        private Themes.ModernButton _btnAdd;
        private Themes.ModernButton _btnDelete;
        private Label _lblStatus;
        private Themes.StatusBadge _badgeCount;
        private Label _lblTitle;
        private Label _lblSubtitle;
        private Label _lblRecords;
        private Panel _accentBar;
        /// <summary>
        /// Kept in a field so Dispose can remove the same delegate instance; a new lambda there
        /// would not match and would leave the subscription in place.
        /// </summary>
        private readonly Action _themeHandler;

        public ExclusionTabPage(IExcludedTaxpayerRepository repo)
        {
            _repo = repo;
            InitializeComponent();
            _themeHandler = () => ApplyThemeColors();
            Themes.AppTheme.ThemeChanged += _themeHandler;
        }

        private void InitializeComponent()
        {
            SuspendLayout();
            BackColor = Themes.AppTheme.ContentBackground;
            Dock = DockStyle.Fill;

            int y = 8;

            // ── Page Header ──
            _lblTitle = new Label
            {
                Text = "Hariç Listesi",
                Font = Themes.AppTheme.HeadingLarge,
                ForeColor = Themes.AppTheme.TextPrimary,
                Location = new Point(0, y),
                AutoSize = true,
            };
            Controls.Add(_lblTitle);

            _lblSubtitle = new Label
            {
                Text = "Aşağıdaki VKN/TCKNO'ya sahip cari kartlarda etiket güncellemesi yapılmayacaktır.",
                Font = Themes.AppTheme.BodyRegular,
                ForeColor = Themes.AppTheme.TextSecondary,
                Location = new Point(2, y + 32),
                AutoSize = true,
            };
            Controls.Add(_lblSubtitle);

            y += 64;

            // ── Card: Input row ──
            _inputCard = new Themes.RoundedPanel
            {
                Location = new Point(0, y),
                Size = new Size(652, 66),
                ShowShadow = true,
            };
            Controls.Add(_inputCard);

            var lblTaxNumberCaption = new Label
            {
                Text = "VKN/TCKNO:",
                Font = Themes.AppTheme.BodyRegular,
                ForeColor = Themes.AppTheme.TextSecondary,
                Location = new Point(20, 20),
                AutoSize = true,
            };
            _inputCard.Controls.Add(lblTaxNumberCaption);

            _txtTaxNumber = new Themes.ModernTextBox
            {
                Location = new Point(110, 14),
                Size = new Size(140, 36),
                MaxLength = 16,
                PlaceholderText = "VKN veya TCKNO",
            };
            _inputCard.Controls.Add(_txtTaxNumber);

            var lblTitleCaption = new Label
            {
                Text = "Açıklama:",
                Font = Themes.AppTheme.BodyRegular,
                ForeColor = Themes.AppTheme.TextSecondary,
                Location = new Point(262, 20),
                AutoSize = true,
            };
            _inputCard.Controls.Add(lblTitleCaption);

            _txtTitle = new Themes.ModernTextBox
            {
                Location = new Point(336, 14),
                Size = new Size(140, 36),
                PlaceholderText = "İsteğe bağlı",
            };
            _inputCard.Controls.Add(_txtTitle);

            _btnAdd = new Themes.ModernButton
            {
                Text = "Ekle",
                Variant = Themes.ButtonVariant.Primary,
                Location = new Point(490, 14),
                Size = new Size(64, 36),
            };
            _btnAdd.Click += BtnAdd_Click;
            _inputCard.Controls.Add(_btnAdd);

            _btnDelete = new Themes.ModernButton
            {
                Text = "Sil",
                Variant = Themes.ButtonVariant.Danger,
                Location = new Point(560, 14),
                Size = new Size(52, 36),
            };
            _btnDelete.Click += BtnDelete_Click;
            _inputCard.Controls.Add(_btnDelete);

            y += 78;

            // ── Card: Grid ──
            _dataCard = new Themes.RoundedPanel
            {
                Location = new Point(0, y),
                Size = new Size(652, 370),
                ShowShadow = true,
            };
            Controls.Add(_dataCard);

            _accentBar = new Panel
            {
                Location = new Point(16, 14),
                Size = new Size(3, 18),
                BackColor = Themes.AppTheme.BrandPrimary,
            };
            _dataCard.Controls.Add(_accentBar);

            _lblRecords = new Label
            {
                Text = "Kayıtlar",
                Font = Themes.AppTheme.HeadingSmall,
                ForeColor = Themes.AppTheme.TextPrimary,
                Location = new Point(26, 12),
                AutoSize = true,
            };
            _dataCard.Controls.Add(_lblRecords);

            _badgeCount = new Themes.StatusBadge
            {
                Location = new Point(90, 16),
                BadgeType = Themes.BadgeType.Info,
                Label = "0 kayıt",
            };
            _dataCard.Controls.Add(_badgeCount);

            _gridFramePanel = new Panel
            {
                BackColor = Themes.AppTheme.CardBackground,
                BorderStyle = BorderStyle.FixedSingle,
            };
            _dataCard.Controls.Add(_gridFramePanel);

            _dgv = new DataGridView
            {
                Dock = DockStyle.Fill,
                MultiSelect = false,
                ReadOnly = true,
                AllowUserToAddRows = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
            };
            Themes.AppTheme.StyleDataGridView(_dgv);
            _dgv.Columns.Add("Id", "ID");
            _dgv.Columns.Add("TaxNumber", "VKN/TCKNO");
            _dgv.Columns.Add("Title", "Açıklama");
            _dgv.Columns.Add("CreatedAt", "Eklenme Tarihi");
            _dgv.Columns["Id"].Width = 40;
            _dgv.Columns["Id"].Visible = false;
            _dgv.Columns["TaxNumber"].Width = 130;
            _dgv.Columns["Title"].Width = 280;
            _dgv.Columns["CreatedAt"].Width = 150;
            _gridFramePanel.Controls.Add(_dgv);

            _lblEmptyState = new Label
            {
                Text = "Henüz kayıt yok",
                Font = Themes.AppTheme.BodyRegular,
                ForeColor = Themes.AppTheme.TextSecondary,
                TextAlign = ContentAlignment.MiddleCenter,
                AutoSize = false,
                Dock = DockStyle.Fill,
            };
            _gridFramePanel.Controls.Add(_lblEmptyState);
            _lblEmptyState.BringToFront();

            // ── Status ──
            _lblStatus = new Label
            {
                Location = new Point(200, 16),
                Size = new Size(580, 22),
                Font = Themes.AppTheme.BodySmall,
                ForeColor = Themes.AppTheme.TextSecondary,
            };
            _dataCard.Controls.Add(_lblStatus);

            Resize += (s, e) => LayoutPage();

            Load += (s, e) => LayoutPage();

            _txtTaxNumber.InnerTextBox.KeyDown += (s, e) => { if (e.KeyCode == Keys.Return) BtnAdd_Click(s, e); };
            _txtTitle.InnerTextBox.KeyDown += (s, e) => { if (e.KeyCode == Keys.Return) BtnAdd_Click(s, e); };

            ResumeLayout(false);
        }

        /// <summary>
        /// Vertical position that LayoutPage gives the data card, whatever y value
        /// InitializeComponent used.
        /// </summary>
        private const int DataCardTop = 142;
        /// <summary>
        /// Top of the grid frame inside the data card, which leaves room for the accent bar,
        /// heading, count badge and status label above it.
        /// </summary>
        private const int GridHeaderBottom = 42;

        private void LayoutPage()
        {
            // Skips layout before the cards exist or while the control is narrower than 100
            // pixels.
            if (ClientSize.Width < 100 || _dataCard == null || _gridFramePanel == null)
                return;

            int cw = ClientSize.Width;

            if (_inputCard != null)
                _inputCard.Width = cw;

            _dataCard.Location = new Point(0, DataCardTop);
            _dataCard.Width = cw;
            // For a client height of 600, the card is 600 - 142 - 8 = 450 high; it never gets
            // shorter than 120.
            _dataCard.Height = Math.Max(120, ClientSize.Height - DataCardTop - 8);

            int grPad = 16;
            // With a 652-wide card, the frame is 652 - 32 = 620 wide at x = 16, and a 450-high
            // card gives 450 - 42 - 16 = 392 of height.
            int gw = Math.Max(40, _dataCard.ClientSize.Width - grPad * 2);
            int gh = Math.Max(40, _dataCard.ClientSize.Height - GridHeaderBottom - grPad);
            _gridFramePanel.SetBounds(grPad, GridHeaderBottom, gw, gh);
        }

        /// <summary>
        /// Async void, so callers cannot await it; every exception is caught here and shown in the
        /// status label instead.
        /// </summary>
        public async void LoadData()
        {
            try
            {
                // Materialised once so the same Count drives both the badge text and the
                // empty-state check.
                var items = (await _repo.GetAllAsync()).ToList();
                _dgv.Rows.Clear();
                foreach (var item in items)
                {
                    // Values are passed in column order: Id, TaxNumber, Title, CreatedAt.
                    _dgv.Rows.Add(item.Id, item.TaxNumber, item.Title,
                        item.CreatedAt.ToString("dd.MM.yyyy HH:mm"));
                }
                _badgeCount.Label = $"{items.Count} kayıt";
                // The label is docked to fill the grid frame, so bringing it to the front covers
                // the grid whenever there are no rows.
                _lblEmptyState.Visible = items.Count == 0;
                if (_lblEmptyState.Visible)
                    _lblEmptyState.BringToFront();
                _lblStatus.Text = "";
            }
            catch (Exception ex)
            {
                _lblStatus.Text = "Yükleme hatası: " + ex.Message;
                _lblStatus.ForeColor = Themes.AppTheme.Danger;
            }
        }

        /// <summary>
        /// Also runs when Enter is pressed in either text box.
        /// </summary>
        private async void BtnAdd_Click(object sender, EventArgs e)
        {
            string taxNo = _txtTaxNumber.Text.Trim();
            if (string.IsNullOrEmpty(taxNo))
            {
                _lblStatus.Text = "VKN/TCKNO boş olamaz!";
                _lblStatus.ForeColor = Themes.AppTheme.Danger;
                _txtTaxNumber.InnerTextBox.Focus();
                return;
            }

            try
            {
                // Checks for a duplicate before inserting, so an existing number only produces a
                // warning.
                if (await _repo.IsExcludedAsync(taxNo))
                {
                    _lblStatus.Text = taxNo + " zaten listede!";
                    _lblStatus.ForeColor = Themes.AppTheme.Warning;
                    return;
                }

                await _repo.InsertAsync(new ExcludedTaxpayer
                {
                    TaxNumber = taxNo,
                    Title = _txtTitle.Text.Trim(),
                    CreatedAt = DateTime.Now,
                });

                _txtTaxNumber.Text = "";
                _txtTitle.Text = "";
                _txtTaxNumber.InnerTextBox.Focus();
                // Not awaited, because LoadData is async void and reports its own errors in the
                // status label.
                LoadData();
            }
            catch (Exception ex)
            {
                _lblStatus.Text = "Ekleme hatası: " + ex.Message;
                _lblStatus.ForeColor = Themes.AppTheme.Danger;
            }
        }

        private async void BtnDelete_Click(object sender, EventArgs e)
        {
            // MultiSelect is off, so there is at most one selected row.
            if (_dgv.SelectedRows.Count == 0)
            {
                _lblStatus.Text = "Silinecek satırı seçin!";
                _lblStatus.ForeColor = Themes.AppTheme.Warning;
                return;
            }

            var row = _dgv.SelectedRows[0];
            // The cast expects the hidden Id cell to hold the boxed int that LoadData put there.
            int id = (int)row.Cells["Id"].Value;
            string taxNo = row.Cells["TaxNumber"].Value?.ToString();

            // Cancelling the confirmation returns without touching the status label.
            if (!Themes.AppMessageBox.Confirm("Silme Onayı", taxNo + " silinecek, emin misiniz?"))
                return;

            try
            {
                await _repo.DeleteAsync(id);
                LoadData();
            }
            catch (Exception ex)
            {
                _lblStatus.Text = "Silme hatası: " + ex.Message;
                _lblStatus.ForeColor = Themes.AppTheme.Danger;
            }
        }

        private static readonly ILogger Logger = LogManager.GetCurrentClassLogger();

        public void SaveSettings()
        {
        }

        /// <summary>
        /// Runs on every theme change and re-reads each theme-dependent colour. In the input card
        /// it resets plain label captions to TextSecondary and skips StatusBadge controls.
        /// </summary>
        private void ApplyThemeColors()
        {
            BackColor = Themes.AppTheme.ContentBackground;
            _lblTitle.ForeColor = Themes.AppTheme.TextPrimary;
            _lblSubtitle.ForeColor = Themes.AppTheme.TextSecondary;
            _lblRecords.ForeColor = Themes.AppTheme.TextPrimary;
            _accentBar.BackColor = Themes.AppTheme.BrandPrimary;
            _gridFramePanel.BackColor = Themes.AppTheme.CardBackground;
            _lblEmptyState.ForeColor = Themes.AppTheme.TextSecondary;
            Themes.AppTheme.StyleDataGridView(_dgv);
            foreach (Control c in _inputCard.Controls)
            {
                if (c is Label lbl && !(c is Themes.StatusBadge))
                    lbl.ForeColor = Themes.AppTheme.TextSecondary;
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Removes the static event handler, because the static event would otherwise keep
                // this control reachable and keep calling it after disposal.
                Themes.AppTheme.ThemeChanged -= _themeHandler;
            }
            base.Dispose(disposing);
        }
    }
}
