using System.Windows.Forms;

namespace LORRIRIA.MukellefKontrol.WinUI.Themes
{
    /// <summary>
    /// Uygulama genelinde bilgi, uyarı, hata ve onay pencereleri.
    /// </summary>
    public static class AppMessageBox
    {
        public static void ShowSuccess(string title, string message) =>
            MessageBox.Show(message, title, MessageBoxButtons.OK, MessageBoxIcon.Information);

        public static void ShowWarning(string title, string message) =>
            MessageBox.Show(message, title, MessageBoxButtons.OK, MessageBoxIcon.Warning);

        public static void ShowError(string title, string message) =>
            MessageBox.Show(message, title, MessageBoxButtons.OK, MessageBoxIcon.Error);

        /// <summary>True only when the user answers "Evet" (Yes).</summary>
        public static bool Confirm(string title, string message) =>
            MessageBox.Show(message, title, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;
    }
}
