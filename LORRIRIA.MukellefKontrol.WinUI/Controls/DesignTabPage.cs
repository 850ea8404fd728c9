/*
 * Builds a settings page where the user picks a light or dark theme and one of seven accent
 * colors, sees a live preview, and can reset to defaults. A click on a mode card, its icon or
 * labels, or on a swatch updates the page's selected mode and accent. It then passes both to
 * AppTheme.ApplyTheme, repaints the selection visuals and starts saving both values through the
 * settings repository without waiting. Cards, icons, swatches and the preview are all drawn by
 * Paint handlers that read the selected fields and AppTheme colors at paint time, so invalidating
 * them is enough to show a change. A handler on AppTheme.ThemeChanged recolors the labels and
 * repaints, and it is removed again on dispose.
 */
using LORRIRIA.MukellefKontrol.Core.Interfaces;
using LORRIRIA.MukellefKontrol.WinUI.Themes;
using NLog;
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace LORRIRIA.MukellefKontrol.WinUI.Controls
{
    public class DesignTabPage : UserControl
    {
        private static readonly ILogger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Index-aligned with AccentNames: the swatch loop reads both arrays with the same index up
        /// to AccentColors.Length, so AccentNames must be at least as long. Entry 0 is the accent
        /// that the reset button restores.
        /// </summary>
        private static readonly Color[] AccentColors = new[]
        {
            Color.FromArgb(0x14, 0xB8, 0xA6),
            Color.FromArgb(0x3B, 0x82, 0xF6),
            Color.FromArgb(0x8B, 0x5C, 0xF6),
            Color.FromArgb(0x22, 0xC5, 0x5E),
            Color.FromArgb(0xF9, 0x73, 0x16),
            Color.FromArgb(0xEF, 0x44, 0x44),
            Color.FromArgb(0xEC, 0x48, 0x99),
        };

        private static readonly string[] AccentNames = new[] { "Teal", "Mavi", "Mor", "Yeşil", "Turuncu", "Kırmızı", "Pembe" };

        /// <summary>
        /// Receives the theme mode and accent after each change; this page only writes to it and
        /// never reads from it.
        /// </summary>
        private readonly ISettingsRepository _settingsRepo;
        /// <summary>
        /// Kept in a field so Dispose can unsubscribe the very same delegate instance; a second
        /// lambda would not match, and the static event would keep holding this page.
        /// </summary>
        private readonly Action _themeHandler;

        private Label _lblTitle;
        private Label _lblSubtitle;
        private Label _lblModeTitle;
        private Label _lblColorTitle;
        private Label _lblPreviewTitle;
        private Panel _lightCard;
        private Panel _darkCard;
        private Label _lblLight;
        private Label _lblDark;
        private Label _lblLightSub;
        private Label _lblDarkSub;
        private Panel _lightIcon;
        private Panel _darkIcon;
        private Panel _previewPanel;
        private ModernButton _btnReset;
        private Label _lblStatus;
        private RoundedPanel _modePanel;
        private RoundedPanel _colorPanel;
        private RoundedPanel _previewCard;

        /// <summary>
        /// Holds one panel per entry in AccentColors, in the same order; each panel's Tag holds its
        /// color for Swatch_Paint.
        /// </summary>
        private Panel[] _swatches;
        /// <summary>
        /// Current selection as this page sees it: seeded from AppTheme and changed only by the
        /// click handlers and reset.
        /// </summary>
        private ThemeMode _selectedMode;
        private Color _selectedAccent;

        public DesignTabPage(ISettingsRepository settingsRepo)
        {
            _settingsRepo = settingsRepo;
            // These must be set before InitializeComponent, because it ends by invalidating the
            // cards and swatches whose Paint handlers compare against these fields.
            _selectedMode = AppTheme.CurrentMode;
            _selectedAccent = AppTheme.AccentColor;

            InitializeComponent();

            _themeHandler = () => ApplyThemeColors();
            // Subscribed only after all controls exist, because the handler writes to the labels
            // and panels created there.
            AppTheme.ThemeChanged += _themeHandler;
        }

        /// <summary>
        /// Lays sections out top to bottom with a running y: title at 8, mode panel at 72, color
        /// panel at 234, preview at 376 and reset row at 548. Each step is the previous section's
        /// height plus a 12 pixel gap (150+12, 130+12, 160+12). Swatch i sits at x = 20 + i*56, so
        /// the seventh ends at 400 inside the 640-wide panel. The loop copies i into idx so each
        /// click lambda keeps its own index.
        /// </summary>
        private void InitializeComponent()
        {
            this.SuspendLayout();

            this.BackColor = AppTheme.ContentBackground;
            this.AutoScroll = true;
            this.Dock = DockStyle.Fill;

            int y = 8;

            _lblTitle = new Label
            {
                Text = "Tasarım",
                Font = AppTheme.HeadingLarge,
                ForeColor = AppTheme.TextPrimary,
                Location = new Point(0, y),
                AutoSize = true,
            };
            this.Controls.Add(_lblTitle);

            _lblSubtitle = new Label
            {
                Text = "Tema ve renk ayarları",
                Font = AppTheme.BodyRegular,
                ForeColor = AppTheme.TextSecondary,
                Location = new Point(2, y + 32),
                AutoSize = true,
            };
            this.Controls.Add(_lblSubtitle);

            y += 64;

            // ── Tema Modu Panel ──
            _modePanel = new RoundedPanel
            {
                Location = new Point(0, y),
                Size = new Size(640, 150),
            };
            this.Controls.Add(_modePanel);

            _lblModeTitle = new Label
            {
                Text = "Tema Modu",
                Font = AppTheme.HeadingSmall,
                ForeColor = AppTheme.TextPrimary,
                Location = new Point(20, 16),
                AutoSize = true,
            };
            _modePanel.Controls.Add(_lblModeTitle);

            _lightCard = CreateModeCard(20, 50, isDark: false);
            _lightIcon = CreateSunIcon(_lightCard);
            _lblLight = new Label
            {
                Text = "Açık Tema",
                Font = AppTheme.ButtonFont,
                ForeColor = AppTheme.TextPrimary,
                TextAlign = ContentAlignment.MiddleCenter,
                Location = new Point(0, 56),
                Size = new Size(130, 20),
            };
            _lightCard.Controls.Add(_lblLight);
            _lblLightSub = new Label
            {
                Text = "Aydınlık arayüz",
                Font = AppTheme.BodySmall,
                ForeColor = AppTheme.TextSecondary,
                TextAlign = ContentAlignment.MiddleCenter,
                Location = new Point(0, 74),
                Size = new Size(130, 16),
            };
            _lightCard.Controls.Add(_lblLightSub);
            _modePanel.Controls.Add(_lightCard);

            _darkCard = CreateModeCard(170, 50, isDark: true);
            _darkIcon = CreateMoonIcon(_darkCard);
            _lblDark = new Label
            {
                Text = "Koyu Tema",
                Font = AppTheme.ButtonFont,
                ForeColor = AppTheme.TextPrimary,
                TextAlign = ContentAlignment.MiddleCenter,
                Location = new Point(0, 56),
                Size = new Size(130, 20),
            };
            _darkCard.Controls.Add(_lblDark);
            _lblDarkSub = new Label
            {
                Text = "Karanlık arayüz",
                Font = AppTheme.BodySmall,
                ForeColor = AppTheme.TextSecondary,
                TextAlign = ContentAlignment.MiddleCenter,
                Location = new Point(0, 74),
                Size = new Size(130, 16),
            };
            _darkCard.Controls.Add(_lblDarkSub);
            _modePanel.Controls.Add(_darkCard);

            y += 162;

            // ── Vurgu Rengi Panel ──
            _colorPanel = new RoundedPanel
            {
                Location = new Point(0, y),
                Size = new Size(640, 130),
            };
            this.Controls.Add(_colorPanel);

            _lblColorTitle = new Label
            {
                Text = "Vurgu Rengi",
                Font = AppTheme.HeadingSmall,
                ForeColor = AppTheme.TextPrimary,
                Location = new Point(20, 16),
                AutoSize = true,
            };
            _colorPanel.Controls.Add(_lblColorTitle);

            _swatches = new Panel[AccentColors.Length];
            for (int i = 0; i < AccentColors.Length; i++)
            {
                int sx = 20 + i * 56;
                int sy = 50;
                var idx = i;

                Panel circle = new Panel
                {
                    Size = new Size(44, 44),
                    Location = new Point(sx, sy),
                    BackColor = Color.Transparent,
                    Cursor = Cursors.Hand,
                    Tag = AccentColors[i],
                };
                circle.Paint += Swatch_Paint;
                circle.Click += (s, e) => SelectAccent(idx);

                Label label = new Label
                {
                    Text = AccentNames[i],
                    Font = AppTheme.BodySmall,
                    ForeColor = AppTheme.TextSecondary,
                    TextAlign = ContentAlignment.MiddleCenter,
                    Location = new Point(sx, sy + 48),
                    Size = new Size(44, 16),
                    Tag = "swatchLabel",
                };
                _colorPanel.Controls.Add(label);

                _swatches[i] = circle;
                _colorPanel.Controls.Add(circle);
            }

            y += 142;

            // ── Önizleme Panel ──
            _previewCard = new RoundedPanel
            {
                Location = new Point(0, y),
                Size = new Size(640, 160),
            };
            this.Controls.Add(_previewCard);

            _lblPreviewTitle = new Label
            {
                Text = "Önizleme",
                Font = AppTheme.HeadingSmall,
                ForeColor = AppTheme.TextPrimary,
                Location = new Point(20, 16),
                AutoSize = true,
            };
            _previewCard.Controls.Add(_lblPreviewTitle);

            _previewPanel = new Panel
            {
                Location = new Point(20, 44),
                Size = new Size(600, 100),
                BackColor = Color.Transparent,
            };
            _previewPanel.Paint += Preview_Paint;
            _previewCard.Controls.Add(_previewPanel);

            y += 172;

            // ── Sıfırla Butonu ──
            _btnReset = new ModernButton
            {
                Text = "Varsayılana Sıfırla",
                Variant = ButtonVariant.Secondary,
                Size = new Size(170, 36),
                Location = new Point(0, y),
            };
            _btnReset.Click += BtnReset_Click;
            this.Controls.Add(_btnReset);

            _lblStatus = new Label
            {
                Font = AppTheme.BodySmall,
                ForeColor = AppTheme.Success,
                Location = new Point(180, y + 8),
                AutoSize = true,
            };
            this.Controls.Add(_lblStatus);

            this.ResumeLayout(false);

            UpdateModeSelection();
            UpdateSwatchSelection();
        }

        /// <summary>
        /// Returns an empty, transparent card whose look comes entirely from ModeCard_Paint; isDark
        /// is captured by the paint and click lambdas, so one method serves both cards.
        /// </summary>
        private Panel CreateModeCard(int x, int y, bool isDark)
        {
            Panel card = new Panel
            {
                Size = new Size(130, 94),
                Location = new Point(x, y),
                BackColor = Color.Transparent,
                Cursor = Cursors.Hand,
            };
            card.Paint += (s, e) => ModeCard_Paint(s, e, isDark);
            card.Click += (s, e) => SelectMode(isDark ? ThemeMode.Dark : ThemeMode.Light);

            // The name and subtitle labels are added after this method returns, so each one is
            // wired as it arrives. The icons already pass their clicks on to the card.
            card.ControlAdded += (s2, e2) =>
            {
                if (e2.Control is Label)
                    e2.Control.Click += (s3, e3) => SelectMode(isDark ? ThemeMode.Dark : ThemeMode.Light);
            };

            return card;
        }

        private Panel CreateSunIcon(Panel parent)
        {
            Panel icon = new Panel
            {
                Size = new Size(32, 32),
                Location = new Point(49, 16),
                BackColor = Color.Transparent,
            };
            icon.Paint += SunIcon_Paint;
            // InvokeOnClick raises the card's own Click event, so a click on the icon selects the
            // same mode as a click on the card.
            icon.Click += (s, e) => this.InvokeOnClick(parent, e);
            parent.Controls.Add(icon);
            return icon;
        }

        private Panel CreateMoonIcon(Panel parent)
        {
            Panel icon = new Panel
            {
                Size = new Size(32, 32),
                Location = new Point(49, 16),
                BackColor = Color.Transparent,
            };
            icon.Paint += MoonIcon_Paint;
            icon.Click += (s, e) => this.InvokeOnClick(parent, e);
            parent.Controls.Add(icon);
            return icon;
        }

        private void SunIcon_Paint(object sender, PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;

            // Highlighted only while Light is the selected mode; any other mode draws it in the
            // secondary text color.
            Color iconColor = _selectedMode == ThemeMode.Light ? AppTheme.BrandPrimary : AppTheme.TextSecondary;

            // Coordinates fit the 32 by 32 icon panel: a 12 pixel circle centered at (16,16) and
            // four 4 pixel rays, one on each side, each leaving a 2 pixel gap from the circle.
            using (Pen pen = new Pen(iconColor, 2f))
            {
                // Sun center circle
                g.DrawEllipse(pen, 10, 10, 12, 12);

                // Sun rays
                g.DrawLine(pen, 16, 4, 16, 8);
                g.DrawLine(pen, 16, 24, 16, 28);
                g.DrawLine(pen, 4, 16, 8, 16);
                g.DrawLine(pen, 24, 16, 28, 16);
            }
        }

        private void MoonIcon_Paint(object sender, PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;

            Color iconColor = _selectedMode == ThemeMode.Dark ? AppTheme.BrandPrimary : AppTheme.TextSecondary;

            // GDI+ arc angles are in degrees measured clockwise from the positive x axis, and the
            // negative sweep draws the inner arc counterclockwise.
            using (Pen pen = new Pen(iconColor, 2f))
            {
                // Outer crescent
                g.DrawArc(pen, 8, 6, 16, 20, -60, 240);
                // Inner crescent for crescent shape
                g.DrawArc(pen, 14, 8, 10, 16, 120, -200);
            }
        }

        private void ModeCard_Paint(object sender, PaintEventArgs e, bool isDark)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;

            bool isSelected = isDark
                ? _selectedMode == ThemeMode.Dark
                : _selectedMode == ThemeMode.Light;

            // One pixel smaller than the 130 by 94 card, so the right and bottom edges of the
            // border stroke stay inside the panel's client area.
            Rectangle rect = new Rectangle(0, 0, 129, 93);
            using (GraphicsPath path = AppTheme.CreateRoundedRectangle(rect, 8))
            {
                // An alpha of 20 out of 255 gives a faint tint of the brand color over whatever
                // shows behind the transparent card.
                Color bg = isSelected
                    ? Color.FromArgb(20, AppTheme.BrandPrimary.R, AppTheme.BrandPrimary.G, AppTheme.BrandPrimary.B)
                    : AppTheme.CardBackground;

                using (SolidBrush bgBrush = new SolidBrush(bg))
                {
                    g.FillPath(bgBrush, path);
                }

                Color border = isSelected ? AppTheme.BrandPrimary : AppTheme.CardBorder;
                // Width 2 for the selected card and 1 otherwise, so selection shows both by color
                // and by stroke weight.
                float bw = isSelected ? 2f : 1f;
                using (Pen borderPen = new Pen(border, bw))
                {
                    g.DrawPath(borderPen, path);
                }
            }
        }

        private void Swatch_Paint(object sender, PaintEventArgs e)
        {
            Panel panel = (Panel)sender;
            Color color = (Color)panel.Tag;
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;

            // Compared by ARGB value rather than by Color equality, which also weighs whether a
            // color was made from a known name; an accent from AppTheme with the same channels
            // still marks its swatch. If the accent matches no entry, no swatch shows as selected.
            bool isSelected = color.ToArgb() == _selectedAccent.ToArgb();

            using (SolidBrush brush = new SolidBrush(color))
            {
                // The fill is inset 4 pixels in the 44 pixel panel (spanning 4 to 40), leaving
                // room for the selection ring drawn from 2 to 42 just outside it.
                g.FillEllipse(brush, 4, 4, 36, 36);
            }

            if (isSelected)
            {
                using (Pen ring = new Pen(AppTheme.TextPrimary, 2.5f))
                {
                    g.DrawEllipse(ring, 2, 2, 40, 40);
                }

                using (Pen checkPen = new Pen(Color.White, 2.5f))
                {
                    checkPen.StartCap = LineCap.Round;
                    checkPen.EndCap = LineCap.Round;
                    // Two round-capped strokes meeting at (20,27) form a check mark over the
                    // filled circle.
                    g.DrawLine(checkPen, 15, 22, 20, 27);
                    g.DrawLine(checkPen, 20, 27, 29, 17);
                }
            }
        }

        /// <summary>
        /// Draws a miniature of the app in the current AppTheme palette: a 60 pixel sidebar, then
        /// from x 68 a 200 pixel content area with two cards, a brand-colored block, an input box
        /// and a brand-colored bar. Nothing here reads the page's own fields, so it changes only
        /// once AppTheme has new colors and the panel is invalidated.
        /// </summary>
        private void Preview_Paint(object sender, PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;

            // Mini sidebar
            Rectangle sidebarRect = new Rectangle(0, 0, 60, 96);
            using (GraphicsPath path = AppTheme.CreateRoundedRectangle(sidebarRect, 6))
            {
                using (SolidBrush bg = new SolidBrush(AppTheme.SidebarBackground))
                {
                    g.FillPath(bg, path);
                }
            }

            // Active indicator in sidebar
            using (SolidBrush bar = new SolidBrush(AppTheme.BrandPrimary))
            {
                // A 3 pixel strip on the sidebar's left edge, standing in for the active-item
                // marker.
                g.FillRectangle(bar, 0, 16, 3, 20);
            }

            // Sidebar text lines
            using (SolidBrush lineBrush = new SolidBrush(AppTheme.TextOnDarkMuted))
            {
                g.FillRectangle(lineBrush, 12, 24, 36, 4);
                g.FillRectangle(lineBrush, 12, 44, 30, 4);
                g.FillRectangle(lineBrush, 12, 64, 34, 4);
            }

            // Mini content area
            Rectangle contentRect = new Rectangle(68, 0, 200, 96);
            using (GraphicsPath path = AppTheme.CreateRoundedRectangle(contentRect, 6))
            {
                using (SolidBrush bg = new SolidBrush(AppTheme.ContentBackground))
                {
                    g.FillPath(bg, path);
                }
            }

            // Card 1
            Rectangle card1 = new Rectangle(76, 8, 84, 36);
            using (GraphicsPath path = AppTheme.CreateRoundedRectangle(card1, 4))
            {
                using (SolidBrush bg = new SolidBrush(AppTheme.CardBackground))
                {
                    g.FillPath(bg, path);
                }
                using (Pen pen = new Pen(AppTheme.CardBorder))
                {
                    g.DrawPath(pen, path);
                }
            }

            // Card 2
            Rectangle card2 = new Rectangle(168, 8, 84, 36);
            using (GraphicsPath path = AppTheme.CreateRoundedRectangle(card2, 4))
            {
                using (SolidBrush bg = new SolidBrush(AppTheme.CardBackground))
                {
                    g.FillPath(bg, path);
                }
                using (Pen pen = new Pen(AppTheme.CardBorder))
                {
                    g.DrawPath(pen, path);
                }
            }

            // Titles
            using (SolidBrush titleBrush = new SolidBrush(AppTheme.TextPrimary))
            {
                g.FillRectangle(titleBrush, 84, 18, 48, 4);
                g.FillRectangle(titleBrush, 176, 18, 48, 4);
            }
            using (SolidBrush descBrush = new SolidBrush(AppTheme.TextSecondary))
            {
                g.FillRectangle(descBrush, 84, 28, 36, 3);
                g.FillRectangle(descBrush, 176, 28, 36, 3);
            }

            // Stat card
            Rectangle stat = new Rectangle(76, 54, 60, 18);
            using (GraphicsPath path = AppTheme.CreateRoundedRectangle(stat, 4))
            {
                using (SolidBrush bg = new SolidBrush(AppTheme.BrandPrimary))
                {
                    g.FillPath(bg, path);
                }
            }

            // Input field
            Rectangle input = new Rectangle(144, 54, 108, 18);
            using (GraphicsPath path = AppTheme.CreateRoundedRectangle(input, 4))
            {
                using (SolidBrush bg = new SolidBrush(AppTheme.InputBackground))
                {
                    g.FillPath(bg, path);
                }
                using (Pen pen = new Pen(AppTheme.InputBorder))
                {
                    g.DrawPath(pen, path);
                }
            }

            // Accent bar
            using (SolidBrush bar = new SolidBrush(AppTheme.BrandPrimary))
            {
                g.FillRectangle(bar, 76, 82, 176, 4);
            }
        }

        /// <summary>
        /// Passes the stored accent along with the new mode, so switching mode keeps the chosen
        /// accent. The save is not awaited, so this returns before the repository writes finish.
        /// </summary>
        private void SelectMode(ThemeMode mode)
        {
            _selectedMode = mode;
            AppTheme.ApplyTheme(_selectedMode, _selectedAccent);
            UpdateModeSelection();
            SaveSettingsAsync();
        }

        private void SelectAccent(int index)
        {
            // The index comes from the swatch loop, so it always lies within AccentColors.
            _selectedAccent = AccentColors[index];
            AppTheme.ApplyTheme(_selectedMode, _selectedAccent);
            UpdateSwatchSelection();
            SaveSettingsAsync();
        }

        private void BtnReset_Click(object sender, EventArgs e)
        {
            // Reset means Light mode with the first accent; both selections are repainted because
            // either may have changed.
            _selectedMode = ThemeMode.Light;
            _selectedAccent = AccentColors[0];
            AppTheme.ApplyTheme(_selectedMode, _selectedAccent);
            UpdateModeSelection();
            UpdateSwatchSelection();
            SaveSettingsAsync();
        }

        /// <summary>
        /// Repaints only; the cards and icons reread _selectedMode in their Paint handlers.
        /// </summary>
        private void UpdateModeSelection()
        {
            _lightCard.Invalidate();
            _darkCard.Invalidate();
            _lightIcon.Invalidate();
            _darkIcon.Invalidate();
        }

        private void UpdateSwatchSelection()
        {
            foreach (var panel in _swatches)
            {
                panel.Invalidate();
            }
        }

        /// <summary>
        /// Declared async void so click handlers can start it without awaiting; callers get no
        /// task, and every failure is handled inside. In WinForms the code after each await resumes
        /// on the UI thread when started from it, which the label and timer writes rely on.
        /// </summary>
        private async void SaveSettingsAsync()
        {
            try
            {
                // Only Dark is stored as "Dark"; every other mode value is stored as "Light".
                string mode = _selectedMode == ThemeMode.Dark ? "Dark" : "Light";
                // For the FromArgb colors in the table, ToHtml gives a #RRGGBB string.
                string colorHex = ColorTranslator.ToHtml(_selectedAccent);

                // The writes run one after the other; if the mode write throws, the accent write
                // is skipped and the catch shows the warning.
                await _settingsRepo.SetValueAsync("Theme.Mode", mode);
                await _settingsRepo.SetValueAsync("Theme.AccentColor", colorHex);

                _lblStatus.ForeColor = AppTheme.Success;
                _lblStatus.Text = "Kaydedildi";

                // A WinForms timer ticks on the UI thread; on its first tick after 2000 ms it
                // clears the message and disposes itself, so it fires once.
                var timer = new Timer { Interval = 2000 };
                timer.Tick += (s, e) =>
                {
                    _lblStatus.Text = "";
                    timer.Dispose();
                };
                timer.Start();
            }
            catch (Exception ex)
            {
                // The warning text stays until a later successful save replaces it, since no timer
                // clears it.
                Logger.Warn(ex, "Theme settings could not be saved");
                _lblStatus.ForeColor = AppTheme.Warning;
                _lblStatus.Text = "Bağlantı kurulunca kaydedilecek";
            }
        }

        /// <summary>
        /// Starts the same save without waiting; it returns before the save completes, and the
        /// outcome appears only in the status label.
        /// </summary>
        public void SaveSettings()
        {
            SaveSettingsAsync();
        }

        /// <summary>
        /// Runs on every ThemeChanged. Text colors are reassigned from AppTheme because the labels
        /// keep the values set at creation, while owner-drawn parts only need invalidation.
        /// </summary>
        private void ApplyThemeColors()
        {
            this.BackColor = AppTheme.ContentBackground;
            _lblTitle.ForeColor = AppTheme.TextPrimary;
            _lblSubtitle.ForeColor = AppTheme.TextSecondary;
            _lblModeTitle.ForeColor = AppTheme.TextPrimary;
            _lblColorTitle.ForeColor = AppTheme.TextPrimary;
            _lblPreviewTitle.ForeColor = AppTheme.TextPrimary;
            _lblLight.ForeColor = AppTheme.TextPrimary;
            _lblDark.ForeColor = AppTheme.TextPrimary;
            _lblLightSub.ForeColor = AppTheme.TextSecondary;
            _lblDarkSub.ForeColor = AppTheme.TextSecondary;

            // The swatch name labels have no fields, so they are found through the "swatchLabel"
            // tag set when they were created.
            foreach (Control c in _colorPanel.Controls)
            {
                if (c is Label lbl && lbl.Tag as string == "swatchLabel")
                {
                    lbl.ForeColor = AppTheme.TextSecondary;
                }
            }

            _previewPanel.Invalidate();
            UpdateModeSelection();
            UpdateSwatchSelection();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Removes the handler from the static event, which would otherwise keep
                // referencing this page after disposal.
                AppTheme.ThemeChanged -= _themeHandler;
            }
            base.Dispose(disposing);
        }
    }
}
