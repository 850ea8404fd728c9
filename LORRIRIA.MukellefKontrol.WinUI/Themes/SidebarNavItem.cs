using System;
using System.Drawing;
using System.Windows.Forms;

namespace LORRIRIA.MukellefKontrol.WinUI.Themes
{
    /// <summary>
    /// Kenar çubuğundaki sayfa bağlantısı: simge ve yazı; etkin olan vurgu rengiyle işaretlenir.
    /// </summary>
    public class SidebarNavItem : Control
    {
        private string _icon = "";
        private bool _isActive;
        private bool _hover;

        public string Icon
        {
            get => _icon;
            set { _icon = value ?? ""; Invalidate(); }
        }

        public bool IsActive
        {
            get => _isActive;
            set { _isActive = value; Invalidate(); }
        }

        public SidebarNavItem()
        {
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint, true);
            Height = 44;
            Cursor = Cursors.Hand;
            Font = AppTheme.BodyRegular;
        }

        protected override void OnTextChanged(EventArgs e)
        {
            base.OnTextChanged(e);
            Invalidate();
        }

        protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); _hover = true; Invalidate(); }
        protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); _hover = false; Invalidate(); }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            // Zemin her çizimde temadan okunur; tema değişince MainForm kenar çubuğunu yeniler.
            using (var bg = new SolidBrush(_isActive || _hover ? AppTheme.SidebarHover : AppTheme.SidebarBackground))
                g.FillRectangle(bg, ClientRectangle);
            if (_isActive)
                using (var bar = new SolidBrush(AppTheme.BrandPrimary))
                    g.FillRectangle(bar, 0, 0, 4, Height);

            var color = _isActive ? AppTheme.TextOnDark : AppTheme.TextOnDarkMuted;
            TextRenderer.DrawText(g, _icon, Font, new Rectangle(16, 0, 28, Height), _isActive ? AppTheme.BrandPrimary : color,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            TextRenderer.DrawText(g, Text, Font, new Rectangle(52, 0, Width - 56, Height), color,
                TextFormatFlags.Left | TextFormatFlags.VerticalCenter);
        }
    }
}
