using System;
using System.Drawing;
using System.Windows.Forms;

namespace LORRIRIA.MukellefKontrol.WinUI.Themes
{
    /// <summary>
    /// Kenarlıklı metin kutusu. Asıl giriş InnerTextBox'tadır; boşken PlaceholderText gösterilir.
    /// </summary>
    public class ModernTextBox : UserControl
    {
        private readonly Label _placeholder;
        private readonly Action _themeHandler;

        public TextBox InnerTextBox { get; }

        public ModernTextBox()
        {
            Padding = new Padding(10, 9, 10, 6);
            InnerTextBox = new TextBox { BorderStyle = BorderStyle.None, Dock = DockStyle.Fill, Font = AppTheme.BodyRegular };
            _placeholder = new Label { AutoSize = true, Location = new Point(10, 9), Font = AppTheme.BodyRegular, Cursor = Cursors.IBeam };
            _placeholder.Click += (_, _) => InnerTextBox.Focus();
            InnerTextBox.TextChanged += (_, _) => UpdatePlaceholder();
            Controls.Add(_placeholder);
            Controls.Add(InnerTextBox);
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

        public override string Text
        {
            get => InnerTextBox.Text;
            set => InnerTextBox.Text = value;
        }

        public string PlaceholderText
        {
            get => _placeholder.Text;
            set { _placeholder.Text = value; UpdatePlaceholder(); }
        }

        public bool IsPassword
        {
            get => InnerTextBox.UseSystemPasswordChar;
            set => InnerTextBox.UseSystemPasswordChar = value;
        }

        public int MaxLength
        {
            get => InnerTextBox.MaxLength;
            set => InnerTextBox.MaxLength = value;
        }

        private void UpdatePlaceholder()
        {
            _placeholder.Visible = InnerTextBox.TextLength == 0 && !string.IsNullOrEmpty(_placeholder.Text);
            if (_placeholder.Visible) _placeholder.BringToFront();
        }

        private void ApplyColors()
        {
            BackColor = AppTheme.InputBackground;
            InnerTextBox.BackColor = AppTheme.InputBackground;
            InnerTextBox.ForeColor = AppTheme.TextPrimary;
            _placeholder.BackColor = AppTheme.InputBackground;
            _placeholder.ForeColor = AppTheme.TextSecondary;
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            using var pen = new Pen(AppTheme.InputBorder);
            e.Graphics.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
        }
    }
}
