/*
 * Builds two dialogs for the sales form: an operations menu and a customer-account picker that
 * shows balances. The menu adds one tile per operation, and several tiles appear only when the
 * screen permission check passes. Clicking a tile closes the menu and then runs its action,
 * sometimes inside a permission scope. In the picker, Ara fills both _sonuc and the grid in the
 * same order, so Sec can use the grid's row index to read the chosen entry from _sonuc.
 */
using ElmeMex.Masaustu.Auth;
using ElmeMex.Masaustu.Data;
using ElmeMex.Masaustu.Satis;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace ElmeMex.Masaustu.Forms;

public sealed partial class SatisForm : Form
{
    // İşlemler menüsü — yetkili işlemler karo olarak listelenir; Esc kapatır.
    private sealed class IslemlerMenuDialog : Form
    {
        /// <summary>
        /// Checks whether the current user has permission for the given main-menu entry under the
        /// "Satış" screen group; the tile conditions below use it.
        /// </summary>
        internal static bool ntp(string anaMenuAdi) => EkranYetkiHaritasi.Yetkili("Satış", anaMenuAdi);
        public IslemlerMenuDialog(Action fisYonetimi, Action dashboard, Action tahsilatOdeme, Action gunSonu,
            Action kasaTeslim, Action stokFiyat, Action hesaplar, Action barkodYazdir, Action kasiyerGiris)
        {
            Text = "CyvoDor — İşlemler";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            ShowInTaskbar = false;
            KeyPreview = true;
            Font = new Font("Segoe UI", 10f);
            BackColor = UiTema.Arkaplan;
            ClientSize = new Size(820, 520);

            var akis = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                AutoScroll = true,
                Padding = new Padding(16, 14, 16, 8),
                BackColor = UiTema.Arkaplan,
            };
            // The optional anaMenuAdi decides whether the tile's action runs inside a permission
            // scope.
            void Ekle(string ikon, string ad, string alt, Color renk, Action tik, string? anaMenuAdi = null)
            {
                var karo = new MenuTile(ikon, ad, alt, renk);
                karo.Click += (_, _) =>
                {
                    // The menu closes before the action runs, whichever branch follows.
                    Close();
                    // With a menu name, the scope from EkranYetkiBaglami.Kur holds that entry's
                    // permission bits only while tik runs and is disposed when it returns; only
                    // Fiş Yönetimi, Stok Fiyat and Hesaplar pass a name.
                    if (anaMenuAdi == null) tik();
                    else using (EkranYetkiBaglami.Kur(EkranYetkiHaritasi.Bitler("Satış", anaMenuAdi))) tik();
                };
                akis.Controls.Add(karo);
            }
            // Ekran rolü yoksa kart GÖRÜNMEZ (yetkisiz işlem seçilmesini de önler).
            if (ntp("Fiş Yönetimi")) Ekle("🧾", "Fiş Yönetimi", "Kapanmış fişler", Color.FromArgb(37, 99, 235), fisYonetimi, "Fiş Yönetimi");
            // The dashboard needs two checks: cash-view or full authority, and then the screen
            // permission.
            if (Oturum.Yetki.KasaGorebilir || Oturum.Yetki.TamYetki)
                if (ntp("Satış Dashboard")) Ekle("📊", "Satış Dashboard", "Analiz ve grafikler", Color.FromArgb(79, 70, 229), dashboard);
            // Tahsilat / Ödeme, Gün Sonu and Kasiyer Giriş have no permission check and are always
            // added.
            Ekle("💵", "Tahsilat / Ödeme", "Cari bakiye — nakit/banka/dekont", UiTema.Mor, tahsilatOdeme);
            Ekle("🌙", "Gün Sonu", "Günü kapat / geri al / rapor", Color.FromArgb(217, 119, 6), gunSonu);
            if (ntp("Kasa Teslim")) Ekle("💰", "Kasa Teslim", "Kasiyer kasa teslim al", Color.FromArgb(8, 145, 178), kasaTeslim);
            if (ntp("Stok Fiyat")) Ekle("🏷\uFE0F", "Stok Fiyat", "Hızlı fiyatlandırma", Color.FromArgb(202, 138, 4), stokFiyat, "Stok Fiyat");
            if (ntp("Hesaplar (Cari)")) Ekle("👥", "Hesaplar", "Cari kart listesi", Color.FromArgb(13, 148, 136), hesaplar, "Hesaplar (Cari)");
            if (ntp("Barkod Hazırla"))
                Ekle("▦", "Barkod Yazdır", "Etiket kuyruğu + şablon",
                    Color.FromArgb(71, 85, 105), barkodYazdir);
            Ekle("🔑", "Kasiyer Giriş", "Çıkmadan kullanıcı değiştir", Color.FromArgb(190, 24, 93), kasiyerGiris);

            Controls.Add(akis);
            Controls.Add(UiTema.BaslikBar(this, "İşlemler"));
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Escape is handled here, ahead of child controls, and closes the menu without running
            // any action.
            if (keyData == Keys.Escape) { Close(); return true; }
            return base.ProcessCmdKey(ref msg, keyData);
        }
    }

    // Cari seçimi — bakiye sütunlu liste.
    private sealed partial class CariSecBakiyeliDialog : Form
    {
        private void Ara()
        {
            try
            {
                // Maps each search hit to a CariSatir; Bakiye is filled in by the next call, so
                // the grid is built only after balances exist.
                _sonuc = CariServis.Ara(_ara.Text).Select(c => new CariSatir
                { HesapId = c.HesapId, Kodu = c.Kodu, Unvan = c.Aciklama, Gsm = c.Gsm }).ToList();
                CariServis.BakiyeDoldur(_sonuc);
                _grid.Rows.Clear();
                foreach (var c in _sonuc)
                {
                    int ix = _grid.Rows.Add(c.Unvan, c.Kodu, BakiyeMetni(c.Bakiye));
                    // A positive balance is drawn in the danger color and a negative one in the
                    // success color; zero or null matches neither pattern and keeps the default
                    // color.
                    if (c.Bakiye is > 0) _grid.Rows[ix].Cells[2].Style.ForeColor = UiTema.Tehlike;      // borç (cari bize borçlu)
                    else if (c.Bakiye is < 0) _grid.Rows[ix].Cells[2].Style.ForeColor = UiTema.Basari;    // alacak (biz borçluyuz)
                }
                // The hint text uses the result count, so an empty search shows the retry message.
                _ipucu.Text = _sonuc.Count > 0 ? $"  {_sonuc.Count} sonuç — çift tık ya da Enter ile seçin"
                    : "  Sonuç yok — farklı ad/kod/GSM deneyin";
            }
            catch (Exception ex) { Mesaj.Goster(this, "Arama hatası: " + ex.Message, "CyvoDor", MessageBoxButtons.OK, MessageBoxIcon.Error); }
        }
        private void Sec()
        {
            // If no row is current, the index is -1 and the bounds check returns without choosing
            // anything.
            int ix = _grid.CurrentRow?.Index ?? -1;
            // The index is valid for _sonuc only because Ara adds grid rows in the same order as
            // the list.
            if (ix < 0 || ix >= _sonuc.Count) return;
            Secili = _sonuc[ix];
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
