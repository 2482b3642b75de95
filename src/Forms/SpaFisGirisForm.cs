/*
 * Lets the user enter or correct the customer details of a spa sale record (SpaFis) and save them.
 * The constructor wraps an existing record or creates a new one, Govde lays out the controls,
 * Yukle fills the pick lists from SpaServis and copies the record into the controls, and Kaydet
 * validates the input, copies it back and passes the record to SpaServis.FisKaydet. The hotel
 * combo and the _oteller list are kept in step, with the combo shifted by one for its placeholder
 * row. The "+" button adds a hotel and reloads that list with the new hotel selected.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using ElmeMex.Masaustu.Common;
using ElmeMex.Masaustu.Spa;

namespace ElmeMex.Masaustu.Forms {
    /// <summary>Spa satışı müşteri bilgileri; "+" ile yeni otel tanımlanır.</summary>
    public sealed class SpaFisGirisForm : BaseKartForm {
        private readonly SpaFis _f;
        private readonly bool _yeni;

        public int KayitliId => _f.Id;

        private readonly DateTimePicker _tarih = EmlakUi.TarihKutu();
        private readonly DateTimePicker _saat = SpaUi.SaatKutu();
        private readonly TextBox _kisi = UretimUi.Kutu(60);
        private readonly TextBox _oda = UretimUi.Kutu(150);
        private readonly TextBox _misafir = UretimUi.Kutu(260);
        private readonly TextBox _tel = UretimUi.Kutu(150);
        private readonly TextBox _not = UretimUi.Kutu(260);
        private readonly ComboBox _mekan = UretimUi.Combo(150);
        private readonly ComboBox _personel = UretimUi.Combo(260);
        private readonly ComboBox _otel = UretimUi.Combo(220);
        private readonly PosButton _otelEkle = new() { Text = "+", Renk = UiTema.Basari, RenkAlt = UiTema.BasariKoyu, Size = new Size(30, 26), TabStop = false };
        private readonly CheckBox _servis = new() { Text = "Servis ile alınacak", AutoSize = true, ForeColor = UiTema.Metin };
        /// <summary>
        /// Parallel to _otel's items, offset by one: combo index 0 is the placeholder, so combo
        /// index 3 maps to _oteller[2].
        /// </summary>
        private List<(int Id, string Ad)> _oteller = new();

        protected override string EkranBaslik => _yeni ? "Yeni Spa Satışı" : "Müşteri Bilgileri";

        public SpaFisGirisForm(SpaFis? f, int varsayilanMekanId = 0) {
            // A null record means a new sale, defaulting to today's date, the current time and the
            // given venue id.
            _yeni = f == null;
            _f = f ?? new SpaFis { MekanId = varsayilanMekanId, Tarih = DateTime.Today, Saat = DateTime.Now };
            ClientSize = new Size(760, 330);
        }

        protected override Control Govde() {
            Panel koku = new() { Dock = DockStyle.Fill, BackColor = UiTema.Panel };
            GroupBox musteri = EmlakUi.Grup("Müşteri Bilgileri", 12, 8, 736, 216);
            EmlakUi.Alan(musteri, "Satış Tarihi", 12, _tarih, 120, 26);
            EmlakUi.Alan(musteri, "Satış Saati", 300, _saat, 400, 26);
            EmlakUi.Alan(musteri, "Kişi Sayısı", 560, _kisi, 660, 26);
            EmlakUi.Alan(musteri, "Misafir Oda No", 12, _oda, 120, 60);
            EmlakUi.Alan(musteri, "Ad Soyad", 300, _misafir, 400, 60);
            EmlakUi.Alan(musteri, "Telefon", 12, _tel, 120, 94);
            EmlakUi.Alan(musteri, "Misafir Notu", 300, _not, 400, 94);
            EmlakUi.Alan(musteri, "Mekan", 12, _mekan, 120, 128);
            EmlakUi.Alan(musteri, "Satış Personeli", 300, _personel, 400, 128);
            EmlakUi.Alan(musteri, "Otel", 12, _otel, 120, 162);
            _otelEkle.Location = new Point(344, 162);
            musteri.Controls.Add(_otelEkle);
            _servis.Location = new Point(400, 164);
            musteri.Controls.Add(_servis);
            _otelEkle.Click += (_, _) => OtelEkle();
            koku.Controls.Add(musteri);
            return koku;
        }

        /// <summary>Yeni otel tanımla ve seç.</summary>
        private void OtelEkle() {
            // The name is capped at 20 characters; a null, empty or whitespace answer adds
            // nothing.
            string? ad = MetinGirDialog.Sor(this, "Otel Tanımı", "Otel adını giriniz:", "", maxUzun: 20);
            if (string.IsNullOrWhiteSpace(ad)) return;
            try {
                // If adding fails, the message is shown as a warning and the hotel list is left as
                // it was.
                int id = SpaServis.OtelEkle(ad);
                OtelleriDoldur(id);
            } catch (Exception ex) { Mesaj.Uyari(this, ex.Message); }
        }

        private void OtelleriDoldur(int seciliId) {
            // Each call replaces the list with a fresh read so that its indices match the rebuilt
            // combo items.
            _oteller = SpaServis.Oteller();
            _otel.Items.Clear();
            _otel.Items.Add("— seçilmedi —");
            foreach (var o in _oteller) _otel.Items.Add(o.Ad);
            int i = _oteller.FindIndex(o => o.Id == seciliId);
            // An id of 0 or one not in the list selects the placeholder; a hotel at list index 2
            // selects combo index 3.
            _otel.SelectedIndex = i >= 0 ? i + 1 : 0;
        }

        protected override void Yukle() {
            _mekan.Items.Add("— seçilmedi —");
            foreach (var mk in SpaServis.Mekanlar(KayitDurum.Aktif)) _mekan.Items.Add(mk);
            _personel.Items.Add("— seçilmedi —");
            foreach (var g in SpaServis.Gorevliler(KayitDurum.Aktif).Where(x => x.Aktif)) _personel.Items.Add(g);
            OtelleriDoldur(_f.OtelId);
            // The placeholder is selected first, and the loops below override it only when a
            // matching id is found.
            _mekan.SelectedIndex = 0; _personel.SelectedIndex = 0;
            foreach (var mk in _mekan.Items.OfType<SpaMekan>()) if (mk.Id == _f.MekanId) { _mekan.SelectedItem = mk; break; }
            foreach (var g in _personel.Items.OfType<SpaGorevli>()) if (g.Id == _f.SatisciId) { _personel.SelectedItem = g; break; }
            _tarih.Value = _f.Tarih.Date;
            // Only the time of day is kept, placed on today's date, because this picker shows the
            // time alone.
            _saat.Value = DateTime.Today.Add(_f.Saat.TimeOfDay);
            // A stored count of zero or less is shown as 1.
            _kisi.Text = _f.Kisi > 0 ? _f.Kisi.ToString() : "1";
            _oda.Text = _f.OdaNo; _misafir.Text = _f.Misafir; _tel.Text = _f.Tel; _not.Text = _f.Aciklama;
            _servis.Checked = _f.ServisVar;
            // A closed sale still loads and saves normally; only a status message is shown.
            if (_f.Kapandi) DurumYaz("Bu satış kapalı — müşteri bilgileri yine de düzeltilebilir.");
        }

        protected override bool Kaydet() {
            if (_misafir.Text.Trim().Length == 0) { Uyar("Müşteri adı boş geçilemez.", _misafir); return false; }
            if (_personel.SelectedItem is not SpaGorevli gr) { Uyar("Satış personeli boş geçilemez.", _personel); return false; }
            // A failed parse, such as "abc" or "40000" (too large for a short), leaves kisi at 0,
            // which is saved as is and shown as 1 on the next load.
            short.TryParse(_kisi.Text.Trim(), out var kisi);
            _f.Tarih = _tarih.Value.Date;
            _f.Saat = _saat.Value;
            _f.Kisi = kisi;
            _f.OdaNo = _oda.Text; _f.Misafir = _misafir.Text; _f.Tel = _tel.Text; _f.Aciklama = _not.Text;
            _f.ServisVar = _servis.Checked;
            _f.SatisciId = gr.Id;
            // With no venue chosen, 0 is stored.
            _f.MekanId = (_mekan.SelectedItem as SpaMekan)?.Id ?? 0;
            // Any index above the placeholder reads the hotel id from _oteller one slot lower.
            _f.OtelId = _otel.SelectedIndex > 0 ? _oteller[_otel.SelectedIndex - 1].Id : 0;
            // True is returned only after FisKaydet returns; an exception from it skips the
            // return.
            SpaServis.FisKaydet(_f);
            return true;
        }
    }
}
