/*
 * Card form for creating or editing a bank statement template, made up of a bank account and five
 * whole-number settings for the starting row and the column positions. A null template means a new
 * record; it also decides the title and the saved Id. Yukle fills the account list from
 * BankaEkstreServis, then selects either the first account or the one matching the template, and
 * loads the numbers. Kaydet requires an account to be selected, then builds a new
 * BankaEkstreSablon from the controls and sends it to SablonKaydet.
 */
using System.Drawing;
using System.Windows.Forms;
using ElmeMex.Masaustu.Satis;

namespace ElmeMex.Masaustu.Forms
{
    public sealed class BankaEkstreSablonKartForm : BaseKartForm
    {
        private readonly BankaEkstreSablon? _t;
        protected override string EkranBaslik =>
            _t == null ? "Yeni Banka Ekstre Şablonu" : "Banka Ekstre Şablonu Düzelt";

        private readonly ComboBox _banka = TanimUi.Combo(320);
        /// <summary>
        /// Every spinner comes from Sayac, so all five share the same 0–99 range.
        /// </summary>
        private readonly NumericUpDown _satirBas = Sayac(), _tarihKol = Sayac(),
            _aciklamaKol = Sayac(), _belgeNoKol = Sayac(), _tutarKol = Sayac();

        public BankaEkstreSablonKartForm(BankaEkstreSablon? t)
        {
            _t = t;
            ClientSize = new Size(520, 380);
        }

        /// <summary>
        /// Whole numbers from 0 to 99 only; Yukle clamps stored values into this range.
        /// </summary>
        private static NumericUpDown Sayac() => new()
        {
            Minimum = 0, Maximum = 99, DecimalPlaces = 0,
            Width = 120, Font = new Font("Segoe UI", 10f)
        };

        protected override Control Govde()
        {
            var paneller = new Panel { Dock = DockStyle.Fill, BackColor = UiTema.Panel, Padding = new Padding(16) };
            TanimUi.Satir(paneller, "Banka Hesabı", _banka, 0);
            TanimUi.Satir(paneller, "Satır Başlangıç", _satirBas, 1);
            TanimUi.Satir(paneller, "Tarih Sütunu", _tarihKol, 2);
            TanimUi.Satir(paneller, "Açıklama Sütunu", _aciklamaKol, 3);
            TanimUi.Satir(paneller, "Belge No Sütunu", _belgeNoKol, 4);
            TanimUi.Satir(paneller, "Tutar Sütunu", _tutarKol, 5);
            return paneller;
        }

        protected override void Yukle()
        {
            foreach (var h in BankaEkstreServis.BankaHesaplari()) _banka.Items.Add(h);
            if (_t == null)
            {
                if (_banka.Items.Count > 0) _banka.SelectedIndex = 0;
                return;
            }
            // If no account matches BankaHesapId, nothing is selected, and Kaydet will then ask
            // the user to choose one.
            for (var i = 0; i < _banka.Items.Count; i++)
                if (_banka.Items[i] is FisHesap h && h.HesapId == _t.BankaHesapId) { _banka.SelectedIndex = i; break; }
            // NumericUpDown.Value throws when set outside Minimum–Maximum, so stored values are
            // clamped first; for example, 120 becomes 99 and -3 becomes 0.
            _satirBas.Value = Math.Clamp(_t.SatirBaslangic, 0, 99);
            _tarihKol.Value = Math.Clamp(_t.TarihKolon, 0, 99);
            _aciklamaKol.Value = Math.Clamp(_t.AciklamaKolon, 0, 99);
            _belgeNoKol.Value = Math.Clamp(_t.BelgeNoKolon, 0, 99);
            _tutarKol.Value = Math.Clamp(_t.TutarKolon, 0, 99);
        }

        protected override bool Kaydet()
        {
            // Returning false after the warning means nothing is saved.
            if (_banka.SelectedItem is not FisHesap h) { Uyar("Banka Hesabı seçin.", _banka); return false; }
            BankaEkstreServis.SablonKaydet(new BankaEkstreSablon
            {
                Id = _t?.Id ?? 0,
                BankaHesapId = h.HesapId,
                SatirBaslangic = (int)_satirBas.Value,
                TarihKolon = (int)_tarihKol.Value,
                AciklamaKolon = (int)_aciklamaKol.Value,
                BelgeNoKolon = (int)_belgeNoKol.Value,
                TutarKolon = (int)_tutarKol.Value
            });
            return true;
        }
    }
}
