using System;
using System.Drawing;
using System.Windows.Forms;

namespace LORRIRIA.MukellefKontrol.WinUI.Themes
{
    public enum ButtonVariant { Primary, Secondary, Danger }

    /// <summary>
    /// Düz görünümlü düğme; renkleri Variant'a ve o anki temaya göre seçilir.
    /// </summary>
    public class ModernButton : Button
    {
        private readonly Action _themeHandler;
        private ButtonVariant _variant = ButtonVariant.Primary;

        public ButtonVariant Variant
        {
            get => _variant;
            set { _variant = value; ApplyColors(); }
        }

        public ModernButton()
        {
            FlatStyle = FlatStyle.Flat;
            Font = AppTheme.ButtonFont;
            Cursor = Cursors.Hand;
            ApplyColors();
            _themeHandler = ApplyColors;
            AppTheme.ThemeChanged += _themeHandler;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                AppTheme.ThemeChanged -= _themeHandler;
            base.Dispose(disposing);
        }

        private void ApplyColors()
        {
            switch (_variant)
            {
                case ButtonVariant.Secondary:
                    BackColor = AppTheme.CardBackground;
                    ForeColor = AppTheme.TextPrimary;
                    FlatAppearance.BorderColor = AppTheme.InputBorder;
                    FlatAppearance.BorderSize = 1;
                    break;
                case ButtonVariant.Danger:
                    BackColor = AppTheme.Danger;
                    ForeColor = Color.White;
                    FlatAppearance.BorderSize = 0;
                    break;
                default:
                    BackColor = AppTheme.BrandPrimary;
                    ForeColor = Color.White;
                    FlatAppearance.BorderSize = 0;
                    break;
            }
        }
    }
}
