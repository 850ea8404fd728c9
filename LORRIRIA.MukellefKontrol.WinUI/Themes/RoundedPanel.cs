using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace LORRIRIA.MukellefKontrol.WinUI.Themes
{
    /// <summary>
    /// Kart görünümlü panel: yuvarlak köşeli kart zemini, ince kenarlık ve isteğe bağlı gölge.
    /// </summary>
    public class RoundedPanel : Panel
    {
        private const int Radius = 10;
        private readonly Action _themeHandler;

        public bool ShowShadow { get; set; }

        public RoundedPanel()
        {
            DoubleBuffered = true;
            BackColor = AppTheme.CardBackground;
            _themeHandler = () => { BackColor = AppTheme.CardBackground; Invalidate(); };
            AppTheme.ThemeChanged += _themeHandler;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                AppTheme.ThemeChanged -= _themeHandler;
            base.Dispose(disposing);
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            var g = e.Graphics;
            // Köşelerin dışı üst kontrolün zemini ile boyanır, kart onun üzerine çizilir.
            using (var outer = new SolidBrush(Parent?.BackColor ?? AppTheme.ContentBackground))
                g.FillRectangle(outer, ClientRectangle);
            g.SmoothingMode = SmoothingMode.AntiAlias;

            var card = new Rectangle(0, 0, Width - 1, Height - (ShowShadow ? 3 : 1));
            if (ShowShadow)
            {
                using var shadowPath = AppTheme.CreateRoundedRectangle(new Rectangle(0, 2, Width - 1, Height - 3), Radius);
                using var shadow = new SolidBrush(Color.FromArgb(24, Color.Black));
                g.FillPath(shadow, shadowPath);
            }
            using var path = AppTheme.CreateRoundedRectangle(card, Radius);
            using (var fill = new SolidBrush(AppTheme.CardBackground))
                g.FillPath(fill, path);
            using var border = new Pen(AppTheme.CardBorder);
            g.DrawPath(border, path);
        }

        protected override void OnResize(EventArgs eventargs)
        {
            base.OnResize(eventargs);
            Invalidate();
        }
    }
}
