/*
 * Drives the WinForms settings pages headlessly, the way the application builds them, calling
 * non-public handlers and SaveSettings through reflection. The theory changes every editable
 * control on a page, saves it, builds a second page over the same store and compares flattened
 * state strings. The facts use the shared migrated database to check tray keys, row selection in
 * the exclusion grid, placement of its status label, and theme-card clicks. All walks the control
 * tree recursively. State serializes the values of text boxes, check boxes, radio buttons and
 * numeric boxes in tree order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using LORRIRIA.MukellefKontrol.Core.Entities;
using LORRIRIA.MukellefKontrol.Infrastructure.Data;
using LORRIRIA.MukellefKontrol.Infrastructure.Mail;
using LORRIRIA.MukellefKontrol.Infrastructure.Security;
using LORRIRIA.MukellefKontrol.Infrastructure.Update;
using LORRIRIA.MukellefKontrol.WinUI.Controls;
using LORRIRIA.MukellefKontrol.WinUI.Themes;
using Xunit;

namespace LORRIRIA.MukellefKontrol.Tests
{
    /// <summary>
    /// Masaüstü sayfaları Program'ın kurduğu gibi (test.sh Xvfb'yi başlatır, DISPLAY verir).
    /// Sayfaların async kayıtları mesaj döngüsü olmadan iş parçacığı havuzunda sürsün diye
    /// WinForms senkronizasyon bağlamı kurulmaz.
    /// </summary>
    public class WinUiPageTests : IClassFixture<MigratedDatabase>
    {
        /// <summary>
        /// A class fixture is created once for the class, so every test here works against the same
        /// database.
        /// </summary>
        private readonly MigratedDatabase _db;

        public WinUiPageTests(MigratedDatabase db)
        {
            _db = db;
            // Set before any page is constructed, so creating a control does not install a
            // WinForms context on this thread and page awaits continue on the thread pool.
            WindowsFormsSynchronizationContext.AutoInstall = false;
        }

        /// <summary>
        /// Each row pairs a page name with a factory taking the store, which lets the theory build
        /// a second page over the same saved settings.
        /// </summary>
        public static IEnumerable<object[]> Pages() => new[]
        {
            new object[] { "Parametreler", (Func<DpapiConnectionStore, Control>)(s => new ParametersTabPage(s)) },
            new object[] { "Mail", (Func<DpapiConnectionStore, Control>)(s => new MailSettingsTabPage(s, new SmtpEmailService(s))) },
            new object[] { "Güncelleme", (Func<DpapiConnectionStore, Control>)(s => new UpdateTabPage(s, new FtpUpdateService(s))) },
            new object[] { "İşlemler", (Func<DpapiConnectionStore, Control>)(s => new OperationsTabPage(null, new SyncLogRepository(s), s)) },
        };

        /// <summary>Her alan değiştirilir; kaydedilen, aynı ayarlardan kurulan yeni sayfada görünür.</summary>
        [Theory]
        [MemberData(nameof(Pages))]
        public void SaveSettings_WhatIsStoredIsWhatANewPageLoads(string page, Func<DpapiConnectionStore, Control> create)
        {
            var settings = TestHosts.Settings();
            settings.AutoUpdateCheck = false;
            var store = TestHosts.Store(settings);
            var first = create(store);
            var before = State(first);

            int i = 0;
            foreach (var c in All(first))
            {
                // Each box gets a distinct value, e.g. on "Mail" (length 4) the first is "v04" and
                // the second "v14", so two swapped fields would change the compared string.
                if (c is ModernTextBox t) t.Text = "v" + (i++) + page.Length;
                else if (c is CheckBox cb) cb.Checked = !cb.Checked;
                else if (c is NumericUpDown n) n.Value = n.Value + 5;
            }
            // Her grubun son seçeneği: varsayılanın tersi.
            foreach (var group in All(first).OfType<RadioButton>().GroupBy(r => r.Parent))
                group.Last().Checked = true;
            var changed = State(first);
            // Proves the page has at least one editable control whose change shows up in State.
            Assert.NotEqual(before, changed);

            // The factory returns a plain Control, so SaveSettings is looked up by name and called
            // with no arguments.
            first.GetType().GetMethod("SaveSettings").Invoke(first, null);
            // Equal strings mean every value came back, in the same tree order, on a page built
            // only from the store.
            Assert.Equal(changed, State(create(store)));
        }

        [Fact]
        public async Task ServicePage_SaveSettings_StoresTrayKeys()
        {
            var repo = new SettingsRepository(_db.Store);
            var page = new ServiceTabPage(repo);
            // Check boxes are found by caption prefix; Single fails if none or several match.
            All(page).OfType<CheckBox>().Single(c => c.Text.StartsWith("Küçültülmüş")).Checked = true;
            All(page).OfType<CheckBox>().Single(c => c.Text.StartsWith("Sistem tepsisinde")).Checked = false;
            // Kutular değişince sayfa da kaydeder; o yazmalar bitince tablo eskitilir, kalanı SaveSettings yazar.
            await Task.Delay(1000);
            // These values are the opposite of what the boxes now show, so the asserts below pass
            // only if SaveSettings itself writes both keys.
            await repo.SetValueAsync("Tray.ShowInTray", "True");
            await repo.SetValueAsync("Tray.StartMinimized", "False");

            await page.SaveSettings();
            Assert.Equal("False", await repo.GetValueAsync("Tray.ShowInTray"));
            Assert.Equal("True", await repo.GetValueAsync("Tray.StartMinimized"));
            Assert.True(page.StartMinimized);
        }

        /// <summary>Sil seçili satırı okur: tıklanan hücre bütün satırı seçer, altta boş satır yoktur.</summary>
        [Fact]
        public async Task ExclusionPage_AClickedCellSelectsItsRowForDelete()
        {
            var repo = new ExcludedTaxpayerRepository(_db.Store);
            await repo.InsertAsync(new ExcludedTaxpayer { TaxNumber = "12345678901", Title = "SİL", CreatedAt = DateTime.Now });
            var page = new ExclusionTabPage(repo);
            var grid = All(page).OfType<DataGridView>().Single();
            page.LoadData();
            // Polls up to 50 times at 100 ms, about five seconds, because rows arrive after
            // LoadData returns.
            for (int i = 0; i < 50 && !grid.Rows.Cast<DataGridViewRow>().Any(r => r.Cells["TaxNumber"].Value != null); i++)
                await Task.Delay(100);

            Assert.Equal(1, grid.Rows.Count);
            // Setting a Title cell as current must select that cell's whole row for the check
            // below.
            grid.CurrentCell = grid.Rows[0].Cells["Title"];
            Assert.Equal("12345678901", grid.SelectedRows.Cast<DataGridViewRow>().Single().Cells["TaxNumber"].Value);
        }

        /// <summary>Boş VKN ile Ekle: uyarı, kart başlığındaki ve ızgaradaki hiçbir denetimin altında kalmaz.</summary>
        [Fact]
        public void ExclusionPage_StatusMessageIsClearOfTheCardHeader()
        {
            // An explicit size gives the layout real bounds for the overlap check.
            var page = new ExclusionTabPage(new ExcludedTaxpayerRepository(_db.Store)) { Size = new System.Drawing.Size(800, 600) };
            // Calls the private click handler directly, with the VKN box left empty.
            Invoke(page, "BtnAdd_Click", null, EventArgs.Empty);

            var status = All(page).OfType<Label>().Single(l => l.Text == "VKN/TCKNO boş olamaz!");
            // Only siblings in the label's own parent are compared against its bounds.
            Assert.DoesNotContain(status.Parent.Controls.Cast<Control>(), c => c != status && c.Bounds.IntersectsWith(status.Bounds));
        }

        /// <summary>Tema kartının adına tıklamak, kartın kendisine tıklamak gibi o modu seçer.</summary>
        [Fact]
        public void DesignPage_ClickOnAModeCardsNameSelectsTheMode()
        {
            var page = new DesignTabPage(new SettingsRepository(_db.Store));
            // AppTheme is static, so the finally block restores Light mode with the current accent
            // so later tests do not start in Dark.
            try
            {
                // OnClick is Control's protected method; calling it raises Click on the label just
                // as a user click would.
                Invoke(All(page).OfType<Label>().Single(l => l.Text == "Koyu Tema"), "OnClick", EventArgs.Empty);
                Assert.Equal(ThemeMode.Dark, AppTheme.CurrentMode);
            }
            finally { AppTheme.ApplyTheme(ThemeMode.Light, AppTheme.AccentColor); }
        }

        /// <summary>
        /// NonPublic|Instance finds private handlers and inherited protected ones such as OnClick;
        /// an unknown name gives null and fails with a NullReferenceException.
        /// </summary>
        private static void Invoke(object target, string method, params object[] args) =>
            target.GetType().GetMethod(method, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(target, args);

        /// <summary>
        /// Pre-order depth-first: each control comes before its descendants, which keeps State's
        /// ordering stable.
        /// </summary>
        private static IEnumerable<Control> All(Control root) =>
            root.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));

        /// <summary>
        /// Other control types map to null and are dropped. For example, a text box "a" followed by
        /// a checked check box gives "a|True".
        /// </summary>
        private static string State(Control root) => string.Join("|", All(root).Select(c =>
            c is ModernTextBox t ? t.Text :
            c is CheckBox cb ? cb.Checked.ToString() :
            c is RadioButton r ? r.Checked.ToString() :
            c is NumericUpDown n ? n.Value.ToString() : null).Where(s => s != null));
    }
}
