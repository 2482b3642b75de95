/*
 * Provides a form for entering a new tour reservation or editing an existing one, and saving the
 * result through TurRezervasyonServis. The constructor only creates the controls. Govde stacks
 * them into five group boxes. Yukle fills the lists from the services, attaches the change
 * handlers, and then fills the fields either with defaults or with the stored record. Several
 * read-only boxes (total persons, TL amount, open balance, remaining amount) are recomputed by
 * small update methods whenever their inputs change, and Kaydet validates the fields before
 * building a fresh TurRezervasyon from them.
 */
using ElmeMex.Masaustu.Common;
using ElmeMex.Masaustu.Tur;

namespace ElmeMex.Masaustu.Forms;

public sealed class TurRezervasyonKartForm : BaseKartForm
{
    /// <summary>
    /// Null means a new reservation. EkranBaslik, the default-or-load branch in Yukle, and the Id
    /// written in Kaydet all depend on this.
    /// </summary>
    private readonly TurRezervasyon? _r;
    /// <summary>
    /// Kept after Yukle so FiyatHesaplaTikla can read the selected agency's PrFiyatiKullan flag
    /// without another service call.
    /// </summary>
    private List<TurAcente> _acenteler = new();
    /// <summary>
    /// Kept after Yukle so ProgramDegisti can read the selected programme's ZamanTuru and Dvz.
    /// </summary>
    private List<TurProgram> _programlar = new();

    // Tanım / tur tarihi
    private readonly DateTimePicker _satisTarihi, _turTarihi;
    // İlk satır kombobları
    private readonly ComboBox _acenta, _program, _otel, _belde, _bolge, _zamanTipi;
    private readonly DateTimePicker _saat;
    private readonly TextBox _odaNo, _misafirAdi, _eno;
    private readonly TextBox _telefon, _misafirNotu;

    // Kişi & fiyat
    private readonly NumericUpDown _kisi, _cck, _freeKisi, _freeCck, _ekKisi;
    /// <summary>
    /// Read-only. It holds the sum of _kisi, _cck, _freeKisi and _freeCck; _ekKisi is not counted.
    /// </summary>
    private readonly TextBox _toplamKisi;
    private readonly PosButton _fiyatHesaplaBtn;
    /// <summary>
    /// Editable, and also filled by the price calculation. The amount is in the currency chosen in
    /// _dovizKodu, and TlTutarGuncelle multiplies it by _dovizKuru.
    /// </summary>
    private readonly TextBox _toplamUcret;
    // Döviz / TL
    private readonly ComboBox _dovizKodu;
    /// <summary>
    /// _dovizKuru can be typed or looked up automatically. _tlTutar is read-only and always holds
    /// _toplamUcret times _dovizKuru.
    /// </summary>
    private readonly TextBox _dovizKuru, _tlTutar;

    // Operasyon
    private readonly ComboBox _tSofor, _gSofor, _arac;
    private readonly TextBox _rehber;

    // Tahsilat
    private readonly TextBox _nakitAlinan, _kkAlinan;
    private readonly ComboBox _tahsilatDoviz;
    /// <summary>
    /// _acikHesap is read-only and is derived only from the TL amount and the cash and card
    /// payments. The deposit in _kapora does not enter it.
    /// </summary>
    private readonly TextBox _tahsilatKuru, _kapora, _acikHesap;

    // Acenta / durum
    private readonly ComboBox _rezDurumu;
    private readonly TextBox _uyruk;
    /// <summary>
    /// _kalanTutar is read-only and equals the agency sale amount minus the agency collection.
    /// </summary>
    private readonly TextBox _satisTutari, _acentaTahsilat, _kalanTutar;
    private readonly TextBox _genelNot, _odemeNotu;

    protected override string EkranBaslik =>
        _r != null ? "Tur Rezervasyonu Düzelt" : "Yeni Tur Rezervasyonu";

    /// <summary>
    /// Only builds the controls, so they exist before Govde places them and Yukle fills them. No
    /// data is loaded here.
    /// </summary>
    public TurRezervasyonKartForm(TurRezervasyon? r)
    {
        _r = r;

        _satisTarihi   = new DateTimePicker { Format = DateTimePickerFormat.Short, Width = 140, Font = new Font("Segoe UI", 10) };
        _turTarihi     = new DateTimePicker { Format = DateTimePickerFormat.Short, Width = 220, Font = new Font("Segoe UI", 10) };
        _acenta        = TanimUi.Combo(140);
        _program       = TanimUi.Combo(220);
        _otel          = TanimUi.Combo(140);
        _belde         = TanimUi.Combo(220);
        _bolge         = TanimUi.Combo(140);
        _odaNo         = TanimUi.Kutu(220);
        _misafirAdi    = TanimUi.Kutu(600);
        _zamanTipi     = TanimUi.Combo(140);
        _saat          = new DateTimePicker { Format = DateTimePickerFormat.Custom, ShowUpDown = true, Width = 220, Font = new Font("Segoe UI", 10) };
        _eno           = TanimUi.Kutu(140);
        _telefon       = TanimUi.Kutu(220);
        _misafirNotu   = TanimUi.Kutu(600);
        // Minimum stays at the default 0, so every count field accepts 0 to 999. Yukle clamps
        // stored counts to this range before assigning them.
        _kisi          = new NumericUpDown { Maximum = 999, Width = 140, Font = new Font("Segoe UI", 10) };
        _cck           = new NumericUpDown { Maximum = 999, Width = 220, Font = new Font("Segoe UI", 10) };
        _freeKisi      = new NumericUpDown { Maximum = 999, Width = 140, Font = new Font("Segoe UI", 10) };
        _freeCck       = new NumericUpDown { Maximum = 999, Width = 220, Font = new Font("Segoe UI", 10) };
        _ekKisi        = new NumericUpDown { Maximum = 999, Width = 140, Font = new Font("Segoe UI", 10) };
        // Bold, read-only boxes on the panel colour mark values the form computes itself.
        _toplamKisi    = new TextBox { Size = new Size(220, 26), BorderStyle = BorderStyle.FixedSingle,
                                       Font = new Font("Segoe UI", 10, FontStyle.Bold), ReadOnly = true, BackColor = UiTema.Panel };
        _fiyatHesaplaBtn = new PosButton { Text = "Fiyat Hesapla", Size = new Size(140, 26), Renk = UiTema.Vurgu };
        _toplamUcret   = TanimUi.Kutu(140);
        _dovizKodu     = TanimUi.Combo(220);
        _dovizKuru     = TanimUi.Kutu(140);
        _tlTutar       = new TextBox { Size = new Size(220, 26), BorderStyle = BorderStyle.FixedSingle,
                                       Font = new Font("Segoe UI", 10, FontStyle.Bold), ReadOnly = true, BackColor = UiTema.Panel };
        _tSofor        = TanimUi.Combo(140);
        _gSofor        = TanimUi.Combo(220);
        _arac          = TanimUi.Combo(140);
        _rehber        = TanimUi.Kutu(220);
        _nakitAlinan   = TanimUi.Kutu(140);
        _kkAlinan      = TanimUi.Kutu(220);
        _tahsilatDoviz = TanimUi.Combo(140);
        _tahsilatKuru  = TanimUi.Kutu(220);
        _kapora        = TanimUi.Kutu(140);
        _acikHesap     = new TextBox { Size = new Size(220, 26), BorderStyle = BorderStyle.FixedSingle,
                                       Font = new Font("Segoe UI", 10, FontStyle.Bold), ReadOnly = true, BackColor = UiTema.Panel };
        _rezDurumu     = TanimUi.Combo(140);
        _uyruk         = TanimUi.Kutu(220);
        _satisTutari   = TanimUi.Kutu(140);
        _acentaTahsilat= TanimUi.Kutu(220);
        _kalanTutar    = new TextBox { Size = new Size(220, 26), BorderStyle = BorderStyle.FixedSingle,
                                       Font = new Font("Segoe UI", 10, FontStyle.Bold), ReadOnly = true, BackColor = UiTema.Panel };
        _genelNot      = TanimUi.Kutu(600);
        _odemeNotu     = TanimUi.Kutu(600);

        ClientSize = new Size(800, 700);
    }

    /// <summary>
    /// Builds a scrolling panel and stacks the groups down it. Grup advances y by each group's
    /// height plus 10: tanim at 10, kisiFiyat at 360, op at 620, tah at 740, acc at 930, ending at
    /// 1190. That is taller than the 700-pixel client area, so the panel scrolls.
    /// </summary>
    protected override Control Govde()
    {
        var host = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = UiTema.Arkaplan };

        int y = 10;

        // Satır yüksekliği
        const int Lh = 36; // her satır 36px
        // Rows inside a group start 26 pixels down, below the caption, and are 36 pixels apart.
        // Row r has its top at 26 + 36r; for example row 7 is at 278, which still fits inside the
        // 340-pixel Tanım group.
        const int Gt = 26; // başlangıç
        // Her section için ayrı satır sayacı - aynı Y pozisyonlarını kullanır
        int Y1(int r) => Gt + r * Lh; // Tanım
        int Y2(int r) => Gt + r * Lh; // Kişi&Fiyat
        int Y3(int r) => Gt + r * Lh; // Operasyon
        int Y4(int r) => Gt + r * Lh; // Tahsilat
        int Y5(int r) => Gt + r * Lh; // Acenta

        // ── Tanım Bilgileri ──
        var tanim = Grup("Tanım Bilgileri", ref y, 340);
        // Two-column grid: labels sit at x 20 and 430, and their fields at x 140 and 520.
        tanim.Controls.Add(Etiket("Satış Tarihi", 20, Y1(0))); Yerlestir(tanim, _satisTarihi, 140, Y1(0));
        tanim.Controls.Add(Etiket("Tur Tarihi", 430, Y1(0))); Yerlestir(tanim, _turTarihi, 520, Y1(0));
        tanim.Controls.Add(Etiket("Acenta", 20, Y1(1))); Yerlestir(tanim, _acenta, 140, Y1(1));
        tanim.Controls.Add(Etiket("Program", 430, Y1(1))); Yerlestir(tanim, _program, 520, Y1(1));
        tanim.Controls.Add(Etiket("Otel", 20, Y1(2))); Yerlestir(tanim, _otel, 140, Y1(2));
        tanim.Controls.Add(Etiket("Belde", 430, Y1(2))); Yerlestir(tanim, _belde, 520, Y1(2));
        tanim.Controls.Add(Etiket("Bölge", 20, Y1(3))); Yerlestir(tanim, _bolge, 140, Y1(3));
        tanim.Controls.Add(Etiket("Oda No", 430, Y1(3))); Yerlestir(tanim, _odaNo, 520, Y1(3));
        // The guest name box is 600 wide and spans both columns, so this row has no right-hand
        // field.
        tanim.Controls.Add(Etiket("Misafir Adı", 20, Y1(4))); Yerlestir(tanim, _misafirAdi, 140, Y1(4));
        tanim.Controls.Add(Etiket("Zaman", 20, Y1(5))); Yerlestir(tanim, _zamanTipi, 140, Y1(5));
        tanim.Controls.Add(Etiket("Saat", 430, Y1(5))); Yerlestir(tanim, _saat, 520, Y1(5));
        tanim.Controls.Add(Etiket("Fiş No", 20, Y1(6))); Yerlestir(tanim, _eno, 140, Y1(6));
        tanim.Controls.Add(Etiket("Telefon", 430, Y1(6))); Yerlestir(tanim, _telefon, 520, Y1(6));
        tanim.Controls.Add(Etiket("Misafir Notu", 20, Y1(7))); Yerlestir(tanim, _misafirNotu, 140, Y1(7));

        // ── Kişi & Fiyat ──
        var kisiFiyat = Grup("Kişi && Fiyat", ref y, 250);
        kisiFiyat.Controls.Add(Etiket("Kişi", 20, Y2(0))); Yerlestir(kisiFiyat, _kisi, 140, Y2(0));
        kisiFiyat.Controls.Add(Etiket("Çocuk (Çck)", 430, Y2(0))); Yerlestir(kisiFiyat, _cck, 520, Y2(0));
        kisiFiyat.Controls.Add(Etiket("Free Kişi", 20, Y2(1))); Yerlestir(kisiFiyat, _freeKisi, 140, Y2(1));
        kisiFiyat.Controls.Add(Etiket("Free Çck", 430, Y2(1))); Yerlestir(kisiFiyat, _freeCck, 520, Y2(1));
        kisiFiyat.Controls.Add(Etiket("Ek Kişi Sayısı", 20, Y2(2))); Yerlestir(kisiFiyat, _ekKisi, 140, Y2(2));
        kisiFiyat.Controls.Add(Etiket("Toplam Kişi", 430, Y2(2))); Yerlestir(kisiFiyat, _toplamKisi, 520, Y2(2));
        // The button takes row 3 on its own, between the person counts and the price fields.
        _fiyatHesaplaBtn.Location = new Point(20, Y2(3)); kisiFiyat.Controls.Add(_fiyatHesaplaBtn);
        kisiFiyat.Controls.Add(Etiket("Toplam Ücret", 20, Y2(4))); Yerlestir(kisiFiyat, _toplamUcret, 140, Y2(4));
        kisiFiyat.Controls.Add(Etiket("Döviz", 430, Y2(4))); Yerlestir(kisiFiyat, _dovizKodu, 520, Y2(4));
        kisiFiyat.Controls.Add(Etiket("Döviz Kuru", 20, Y2(5))); Yerlestir(kisiFiyat, _dovizKuru, 140, Y2(5));
        kisiFiyat.Controls.Add(Etiket("TL Tutar", 430, Y2(5))); Yerlestir(kisiFiyat, _tlTutar, 520, Y2(5));

        // ── Operasyon ──
        var op = Grup("Operasyon", ref y, 110);
        op.Controls.Add(Etiket("Toplayan Şoför", 20, Y3(0))); Yerlestir(op, _tSofor, 140, Y3(0));
        op.Controls.Add(Etiket("Geri Şoför", 430, Y3(0))); Yerlestir(op, _gSofor, 520, Y3(0));
        op.Controls.Add(Etiket("Araç", 20, Y3(1))); Yerlestir(op, _arac, 140, Y3(1));
        op.Controls.Add(Etiket("Rehber", 430, Y3(1))); Yerlestir(op, _rehber, 520, Y3(1));

        // ── Tahsilat ──
        var tah = Grup("Tahsilat", ref y, 180);
        tah.Controls.Add(Etiket("Nakit Alınan", 20, Y4(0))); Yerlestir(tah, _nakitAlinan, 140, Y4(0));
        tah.Controls.Add(Etiket("K.Kartı Alınan", 430, Y4(0))); Yerlestir(tah, _kkAlinan, 520, Y4(0));
        tah.Controls.Add(Etiket("Tahsilat Dövizi", 20, Y4(1))); Yerlestir(tah, _tahsilatDoviz, 140, Y4(1));
        tah.Controls.Add(Etiket("Tahsilat Kuru", 430, Y4(1))); Yerlestir(tah, _tahsilatKuru, 520, Y4(1));
        tah.Controls.Add(Etiket("Kapora", 20, Y4(2))); Yerlestir(tah, _kapora, 140, Y4(2));
        tah.Controls.Add(Etiket("Açık Hesap", 430, Y4(2))); Yerlestir(tah, _acikHesap, 520, Y4(2));

        // ── Acenta & Durum ──
        var acc = Grup("Acenta && Durum", ref y, 250);
        acc.Controls.Add(Etiket("Rez. Durumu", 20, Y5(0))); Yerlestir(acc, _rezDurumu, 140, Y5(0));
        acc.Controls.Add(Etiket("Uyruk", 430, Y5(0))); Yerlestir(acc, _uyruk, 520, Y5(0));
        acc.Controls.Add(Etiket("Acenta Satış Tutarı", 20, Y5(1))); Yerlestir(acc, _satisTutari, 140, Y5(1));
        acc.Controls.Add(Etiket("Acenta Tahsilat", 430, Y5(1))); Yerlestir(acc, _acentaTahsilat, 520, Y5(1));
        acc.Controls.Add(Etiket("Kalan Tutar", 20, Y5(2))); Yerlestir(acc, _kalanTutar, 140, Y5(2));
        // Both note boxes are 600 wide and fill rows 3 and 4 alone. Row 4 is at 170, inside the
        // 250-pixel group.
        acc.Controls.Add(Etiket("Genel Not", 20, Y5(3))); Yerlestir(acc, _genelNot, 140, Y5(3));
        acc.Controls.Add(Etiket("Ödeme Notu", 20, Y5(4))); Yerlestir(acc, _odemeNotu, 140, Y5(4));

        // Groups are added to the host here, because Grup only creates and positions them.
        host.Controls.AddRange(new Control[] { tanim, kisiFiyat, op, tah, acc });
        return host;
    }

    /// <summary>
    /// Runs in three stages: fill the lists, attach the handlers, then set the values. The handlers
    /// are already attached when the values are set, so the assignments below trigger the same
    /// follow-up updates a user's selection would.
    /// </summary>
    protected override void Yukle()
    {
        // Only active agencies are loaded. A stored AcentaId that is no longer active has no item,
        // and SecVeYoksaIlkeGec then falls back to the first entry.
        _acenteler = TurAcenteServis.Acenteler(KayitDurum.Aktif);
        foreach (var a in _acenteler)
            _acenta.Items.Add(new Ogesi(a.Id, a.Unvani));

        _programlar = TurProgramServis.Programlar(KayitDurum.Aktif);
        foreach (var p in _programlar)
            _program.Items.Add(new Ogesi(p.Id, p.ProgramAdi));

        foreach (var o in TurOtelServis.Oteller(KayitDurum.Aktif))
            _otel.Items.Add(new Ogesi(o.Id, o.OtelAdi));

        foreach (var b in TurBeldeServis.Beldeler(KayitDurum.Aktif))
            _belde.Items.Add(new Ogesi(b.Id, b.BeldeAdi));

        foreach (var b in TurBolgeServis.Bolgeler(KayitDurum.Aktif))
            _bolge.Items.Add(new Ogesi(b.Id, b.Bolge));

        // The same driver list fills both the pick-up and return driver combos, with separate item
        // objects for each.
        foreach (var s in TurSoforServis.Soforler(KayitDurum.Aktif))
        {
            _tSofor.Items.Add(new Ogesi(s.Id, s.AdiSoyadi));
            _gSofor.Items.Add(new Ogesi(s.Id, s.AdiSoyadi));
        }

        foreach (var ar in TurAracServis.Araclar(KayitDurum.Aktif))
            _arac.Items.Add(new Ogesi(ar.Id, ar.Plaka));

        // These fixed strings are the only values SeciliYapEslesirse can match. Stored ZamanTipi,
        // DovizKodu, TahsilatDoviz and RezDurumu must equal them exactly to be selected.
        _zamanTipi.Items.AddRange(new object[] { "SABAH", "ÖĞLEN", "AKŞAM" });
        _dovizKodu.Items.AddRange(new object[] { "TL", "USD", "EUR", "GBP" });
        _tahsilatDoviz.Items.AddRange(new object[] { "TL", "USD", "EUR", "GBP" });
        _rezDurumu.Items.AddRange(new object[] { "YENİ", "GELDİ", "GELMEDİ", "İPTAL" });

        // Choosing a hotel may change region, town and time, and choosing a programme may change
        // time type, currency and time. Both also fire when selections are made in code below.
        _otel.SelectedIndexChanged += (_, _) => OtelDegisti();
        _program.SelectedIndexChanged += (_, _) => ProgramDegisti();
        _zamanTipi.SelectedIndexChanged += (_, _) => SaatiGuncelle();

        // Fills the guide field from the agency on every selection change, including ones made in
        // code.
        _acenta.SelectedIndexChanged += (_, _) =>
        {
            if (_acenta.SelectedItem is Ogesi x)
                _rehber.Text = TurRezervasyonServis.AcenteRehberi(x.Id);
        };
        _belde.SelectedIndexChanged += (_, _) => { };

        // Kişi, Çck and their free counts refresh the total immediately. _ekKisi is left out
        // because it is not part of the total.
        void NkUpd() => ToplamKisiGuncelle();
        foreach (var nb in new[] { _kisi, _cck, _freeKisi, _freeCck })
            nb.ValueChanged += (_, _) => NkUpd();

        _fiyatHesaplaBtn.Click += (_, _) => FiyatHesaplaTikla();

        // These text inputs recompute on Leave, not on every keystroke, so the derived boxes
        // update once the user moves on.
        _dovizKuru.Leave += (_, _) => TlTutarGuncelle();
        _toplamUcret.Leave += (_, _) => TlTutarGuncelle();
        _nakitAlinan.Leave += (_, _) => AcikHesapGuncelle();
        _kkAlinan.Leave += (_, _) => AcikHesapGuncelle();
        // Changing the collection currency looks up the rate for the tour date and overwrites
        // whatever rate is shown.
        _tahsilatDoviz.SelectedIndexChanged += (_, _) => TahsilatKuruGuncelle();
        _satisTutari.Leave += (_, _) => KalanTutarGuncelle();
        _acentaTahsilat.Leave += (_, _) => KalanTutarGuncelle();

        // For a new record, the tour date defaults to tomorrow. Data-driven combos get their first
        // item only if they loaded any; the fixed lists are never empty, so they are set without a
        // check.
        if (_r == null)
        {
            _satisTarihi.Value = DateTime.Today;
            _turTarihi.Value = DateTime.Today.AddDays(1);
            if (_acenta.Items.Count > 0) _acenta.SelectedIndex = 0;
            if (_program.Items.Count > 0) _program.SelectedIndex = 0;
            if (_otel.Items.Count > 0) _otel.SelectedIndex = 0;
            if (_belde.Items.Count > 0) _belde.SelectedIndex = 0;
            if (_bolge.Items.Count > 0) _bolge.SelectedIndex = 0;
            _zamanTipi.SelectedIndex = 0;
            _dovizKodu.SelectedIndex = 0;
            _tahsilatDoviz.SelectedIndex = 0;
            _rezDurumu.SelectedIndex = 0;
            // A rate of 1 with TL selected is kept by TlTutarGuncelle, because it only looks a
            // rate up when the text is missing or not positive.
            _dovizKuru.Text = "1";
            _toplamUcret.Text = "0";
            _tahsilatKuru.Text = "1";
            _nakitAlinan.Text = _kkAlinan.Text = "0";
            _kapora.Text = "0";
            _satisTutari.Text = _acentaTahsilat.Text = "0";
            // Assigning Text does not raise Leave, so the derived boxes are refreshed by explicit
            // calls.
            ToplamKisiGuncelle();
            TlTutarGuncelle();
            AcikHesapGuncelle();
            KalanTutarGuncelle();
        }
        else
        {
            _satisTarihi.Value = _r.SatisTarihi;
            _turTarihi.Value = _r.Tarih;
            // The stored time of day is a TimeSpan, and the picker needs a DateTime, so the time
            // is placed on today's date.
            if (_r.Saat.HasValue) _saat.Value = DateTime.Today.Add(_r.Saat.Value);
            _odaNo.Text = _r.OdaNo;
            _misafirAdi.Text = _r.MisafirAdi;
            _misafirNotu.Text = _r.MisafirNotu;
            _eno.Text = _r.Eno;
            _telefon.Text = _r.Telefon;
            _rehber.Text = _r.Rehber;
            // Setting NumericUpDown.Value outside Minimum and Maximum throws, so stored counts are
            // forced into 0 to 999 first.
            _kisi.Value = Math.Clamp(_r.Kisi, 0, 999);
            _cck.Value = Math.Clamp(_r.Cck, 0, 999);
            _freeKisi.Value = Math.Clamp(_r.FreeKisi, 0, 999);
            _freeCck.Value = Math.Clamp(_r.FreeCck, 0, 999);
            // The extra-person count is stored in and read from EkFiyat.
            _ekKisi.Value = Math.Clamp(_r.EkFiyat, 0, 999);
            // "0.##" and "0.####" drop trailing zeros and use the current culture, which matches
            // the culture decimal.TryParse uses when Kaydet reads these boxes back.
            _toplamUcret.Text = _r.ToplamUcret.ToString("0.##");
            _dovizKuru.Text = _r.DovizKuru.ToString("0.####");
            _nakitAlinan.Text = _r.NakitAlinan.ToString("0.##");
            _kkAlinan.Text = _r.KkAlinan.ToString("0.##");
            _tahsilatKuru.Text = _r.TahsilatKur.ToString("0.####");
            _kapora.Text = _r.Kapora.ToString("0.##");
            _uyruk.Text = _r.Uyruk;
            _satisTutari.Text = _r.SatisTutari.ToString("0.##");
            _acentaTahsilat.Text = _r.Tahsilat.ToString("0.##");
            _genelNot.Text = _r.GenelNot;
            _odemeNotu.Text = _r.OdemeNotu;

            // Hotel is selected before town and region, and programme before time type and
            // currency. So the stored belde, bölge, zaman and döviz values replace anything
            // OtelDegisti or ProgramDegisti set while reacting to those selections.
            SecVeYoksaIlkeGec(_acenta, _r.AcentaId);
            SecVeYoksaIlkeGec(_program, _r.ProgramId);
            SecVeYoksaIlkeGec(_otel, _r.OtelId);
            SecVeYoksaIlkeGec(_belde, _r.BeldeId);
            SecVeYoksaIlkeGec(_bolge, _r.BolgeId);
            // An id of 0 means no driver or vehicle was chosen. It is skipped because
            // SecVeYoksaIlkeGec would otherwise select the first entry for an unmatched id.
            if (_r.TSoforId > 0) SecVeYoksaIlkeGec(_tSofor, _r.TSoforId);
            if (_r.GSoforId > 0) SecVeYoksaIlkeGec(_gSofor, _r.GSoforId);
            if (_r.AracPlakaId > 0) SecVeYoksaIlkeGec(_arac, _r.AracPlakaId);
            SeciliYapEslesirse(_zamanTipi, _r.ZamanTipi);
            SeciliYapEslesirse(_dovizKodu, _r.DovizKodu);
            SeciliYapEslesirse(_tahsilatDoviz, _r.TahsilatDoviz);
            SeciliYapEslesirse(_rezDurumu, _r.RezDurumu);
            // Recomputes the read-only boxes from the loaded values, since no Leave event has
            // happened yet.
            ToplamKisiGuncelle();
            TlTutarGuncelle();
            AcikHesapGuncelle();
            KalanTutarGuncelle();
        }
        // Wired after loading so a stored rate stays; a later currency change (by hand, programme or
        // "Fiyat Hesapla") looks the rate up again for the tour date.
        _dovizKodu.SelectedIndexChanged += (_, _) => { _dovizKuru.Text = ""; TlTutarGuncelle(); };
    }

    /// <summary>
    /// The hotel's stored region and town are copied in only when their ids are positive. The time
    /// is then looked up again, because it depends on the hotel.
    /// </summary>
    private void OtelDegisti()
    {
        if (_otel.SelectedItem is not Ogesi ogesi) return;
        var bilgi = TurRezervasyonServis.OtelBilgisi(ogesi.Id);
        if (bilgi == null) return;
        if (bilgi.BolgeId > 0) SecVeYoksaIlkeGec(_bolge, bilgi.BolgeId);
        if (bilgi.BeldeId > 0) SecVeYoksaIlkeGec(_belde, bilgi.BeldeId);
        SaatiGuncelle();
    }

    /// <summary>
    /// Reads the programme from the list cached in Yukle. Empty ZamanTuru or Dvz leave those combos
    /// unchanged, and the time is refreshed because it depends on the programme.
    /// </summary>
    private void ProgramDegisti()
    {
        if (_program.SelectedItem is not Ogesi ogesi) return;
        var prog = _programlar.FirstOrDefault(x => x.Id == ogesi.Id);
        if (prog == null) return;
        if (prog.ZamanTuru.Length > 0) SeciliYapEslesirse(_zamanTipi, prog.ZamanTuru);
        if (prog.Dvz.Length > 0) SeciliYapEslesirse(_dovizKodu, prog.Dvz);
        SaatiGuncelle();
    }

    /// <summary>Program + Otel + Zaman Tipi'ne göre saati tekrar bulur.</summary>
    private void SaatiGuncelle()
    {
        // Both a programme and a hotel must be selected. Only the first item of the returned tuple
        // is used, and the shown time stays as it is when no time is found.
        if (_program.SelectedItem is not Ogesi p || _otel.SelectedItem is not Ogesi ot) return;
        var bilgi = TurRezervasyonServis.OtelBilgisi(ot.Id);
        var saat = TurRezervasyonServis.ProgramOtelSaati(p.Id, ot.Id, _zamanTipi.Text, bilgi).Item1;
        if (saat.HasValue) _saat.Value = DateTime.Today.Add(saat.Value);
    }

    /// <summary>
    /// Example: 2 adults, 1 child, 1 free adult and 0 free children give "4".
    /// </summary>
    private void ToplamKisiGuncelle()
    {
        _toplamKisi.Text = (_kisi.Value + _cck.Value + _freeKisi.Value + _freeCck.Value).ToString("0");
    }

    /// <summary>
    /// Needs both an agency and a programme. It sends the tour date, adult, child and extra-person
    /// counts to the service, and asks it to use programme pricing only when the cached agency has
    /// PrFiyatiKullan set. An agency missing from the cache counts as false.
    /// </summary>
    private void FiyatHesaplaTikla()
    {
        if (_acenta.SelectedItem is not Ogesi acentaSecim || _program.SelectedItem is not Ogesi programSecim)
        {
            Uyar("Önce Acenta ve Program seçiniz.");
            return;
        }

        var acenta = _acenteler.FirstOrDefault(a => a.Id == acentaSecim.Id);
        var hesap = TurRezervasyonServis.FiyatHesapla(
            acentaSecim.Id,
            programSecim.Id,
            _turTarihi.Value,
            _kisi.Value,
            _cck.Value,
            _ekKisi.Value,
            acenta?.PrFiyatiKullan == true);

        // If the returned currency is one of the listed codes and differs from the current one,
        // selecting it fires the handler that clears the rate. TlTutarGuncelle below then looks
        // the rate up for the tour date.
        _toplamUcret.Text = hesap.ToplamFiyat.ToString("0.##");
        if (hesap.Doviz.Length > 0)
            SeciliYapEslesirse(_dovizKodu, hesap.Doviz);

        // When no agency-specific tariff exists, a status message says the programme's own price
        // was used instead.
        if (!hesap.TarifeBulundu)
            DurumYaz("Bu acenta/program için özel tarife bulunamadı — Program'ın kendi fiyatı kullanıldı.");

        TlTutarGuncelle();
    }

    /// <summary>
    /// An unparseable total counts as 0. When the rate is missing or not positive, TL gets 1; any
    /// other currency gets the service rate for the tour date, and the chosen rate is written back
    /// to the box. Example: total 150 at rate 32.5 gives a TL amount of 4875. AcikHesapGuncelle
    /// follows because the open balance depends on the TL amount.
    /// </summary>
    private void TlTutarGuncelle()
    {
        decimal.TryParse(_toplamUcret.Text.Trim(), out decimal ucret);
        if (!decimal.TryParse(_dovizKuru.Text.Trim(), out decimal kur) || kur <= 0)
        {
            kur = _dovizKodu.Text.Trim().Equals("TL", StringComparison.OrdinalIgnoreCase)
                ? 1m
                : TurRezervasyonServis.KurBul(_turTarihi.Value, _dovizKodu.Text);
            _dovizKuru.Text = kur.ToString("0.####");
        }
        _tlTutar.Text = (ucret * kur).ToString("0.##");
        AcikHesapGuncelle();
    }

    /// <summary>
    /// Always replaces the collection rate with the service value for the tour date and currency
    /// code, including for TL.
    /// </summary>
    private void TahsilatKuruGuncelle()
    {
        var k = TurRezervasyonServis.KurBul(_turTarihi.Value, _tahsilatDoviz.Text);
        _tahsilatKuru.Text = k.ToString("0.####");
        AcikHesapGuncelle();
    }

    /// <summary>
    /// Unparseable values count as 0, and the result can be negative. Example: TL 4875, cash 1000,
    /// card 2000 gives 1875.
    /// </summary>
    private void AcikHesapGuncelle()
    {
        decimal.TryParse(_tlTutar.Text.Trim(), out decimal tl);
        decimal.TryParse(_nakitAlinan.Text.Trim(), out decimal nakit);
        decimal.TryParse(_kkAlinan.Text.Trim(), out decimal kk);
        _acikHesap.Text = (tl - nakit - kk).ToString("0.##");
    }

    /// <summary>
    /// Unparseable values count as 0. Example: sale 300 and collection 120 leave 180.
    /// </summary>
    private void KalanTutarGuncelle()
    {
        decimal.TryParse(_satisTutari.Text.Trim(), out decimal s);
        decimal.TryParse(_acentaTahsilat.Text.Trim(), out decimal a);
        _kalanTutar.Text = (s - a).ToString("0.##");
    }

    /// <summary>
    /// Selects the item whose Id matches. With no match, an existing selection is kept; if nothing
    /// is selected, the first item is used. Every item must be an Ogesi, because the foreach cast
    /// would throw on a plain string.
    /// </summary>
    private static void SecVeYoksaIlkeGec(ComboBox cb, int id)
    {
        foreach (Ogesi o in cb.Items)
            if (o.Id == id) { cb.SelectedItem = o; return; }
        if (cb.SelectedItem == null && cb.Items.Count > 0) cb.SelectedIndex = 0;
    }

    /// <summary>
    /// IndexOf uses string equality, so the match is exact and case-sensitive: "usd" does not
    /// select "USD". With no match, the current selection is kept, or index 0 is used if nothing is
    /// selected. Assigning the unchanged index raises no SelectedIndexChanged.
    /// </summary>
    private static void SeciliYapEslesirse(ComboBox cb, string deger)
    {
        int i = cb.Items.IndexOf(deger);
        cb.SelectedIndex = i >= 0 ? i : cb.SelectedIndex < 0 && cb.Items.Count > 0 ? 0 : cb.SelectedIndex;
    }

    /// <summary>
    /// Validates in the order the fields appear and stops at the first problem with a warning and
    /// false. A guest name or a room number is required, entered amounts must be zero or more, and
    /// the currency rate must be positive.
    /// </summary>
    protected override bool Kaydet()
    {
        string misafir = _misafirAdi.Text.Trim();
        if (misafir.Length == 0 && _odaNo.Text.Trim().Length == 0) { Uyar("Misafir adı ya da oda no giriniz.", _misafirAdi); return false; }
        if (_acenta.SelectedItem is not Ogesi ac) { Uyar("Acenta seçiniz.", _acenta); return false; }
        if (_program.SelectedItem is not Ogesi pr) { Uyar("Program seçiniz.", _program); return false; }
        if (_otel.SelectedItem is not Ogesi ot) { Uyar("Otel seçiniz.", _otel); return false; }
        if (!decimal.TryParse(_toplamUcret.Text.Trim(), out decimal tFiyat) || tFiyat < 0) { Uyar("Toplam ücret geçersiz.", _toplamUcret); return false; }
        if (!decimal.TryParse(_dovizKuru.Text.Trim(), out decimal kur) || kur <= 0) { Uyar("Döviz kuru geçersiz.", _dovizKuru); return false; }
        if (!decimal.TryParse(_nakitAlinan.Text.Trim(), out decimal nakit) || nakit < 0) { Uyar("Nakit alınan geçersiz.", _nakitAlinan); return false; }
        if (!decimal.TryParse(_kkAlinan.Text.Trim(), out decimal kk) || kk < 0) { Uyar("K.Kartı alınan geçersiz.", _kkAlinan); return false; }
        if (!decimal.TryParse(_kapora.Text.Trim(), out decimal kap) || kap < 0) { Uyar("Kapora geçersiz.", _kapora); return false; }
        // An invalid or non-positive collection rate is saved as 1 instead of blocking the save.
        if (!decimal.TryParse(_tahsilatKuru.Text.Trim(), out decimal tKur) || tKur <= 0) tKur = 1;
        // The TL amount, open balance, sale and collection are taken as currently displayed,
        // counting as 0 when unparseable, and are not recomputed here.
        decimal.TryParse(_tlTutar.Text.Trim(), out decimal tl);
        decimal.TryParse(_acikHesap.Text.Trim(), out decimal acik);
        decimal.TryParse(_satisTutari.Text.Trim(), out decimal satis);
        decimal.TryParse(_acentaTahsilat.Text.Trim(), out decimal acTah);

        // Provides the hotel's order number and distance. If no hotel info is returned, both are
        // saved as 0.
        var bilgi = TurRezervasyonServis.OtelBilgisi(ot.Id);
        // A new record gets Id 0, and an edited one keeps its Id. ToplamKisi is recomputed with
        // the same four-count formula that ToplamKisiGuncelle uses.
        var kayit = new TurRezervasyon
        {
            Id = _r?.Id ?? 0,
            SatisTarihi = _satisTarihi.Value.Date,
            Tarih = _turTarihi.Value.Date,
            Saat = _saat.Value.TimeOfDay,
            Eno = _eno.Text,
            ZamanTipi = _zamanTipi.Text,
            AcentaId = ac.Id,
            ProgramId = pr.Id,
            OtelId = ot.Id,
            BolgeId = (_bolge.SelectedItem as Ogesi)?.Id ?? 0,
            BeldeId = (_belde.SelectedItem as Ogesi)?.Id ?? 0,
            OdaNo = _odaNo.Text,
            MisafirAdi = misafir,
            MisafirNotu = _misafirNotu.Text,
            GenelNot = _genelNot.Text,
            OdemeNotu = _odemeNotu.Text,
            Telefon = _telefon.Text,
            Rehber = _rehber.Text,
            Kisi = _kisi.Value,
            FreeKisi = _freeKisi.Value,
            Cck = _cck.Value,
            FreeCck = _freeCck.Value,
            EkFiyat = _ekKisi.Value,
            ToplamKisi = _kisi.Value + _cck.Value + _freeKisi.Value + _freeCck.Value,
            ToplamUcret = tFiyat,
            DovizKuru = kur,
            DovizKodu = _dovizKodu.Text,
            TlTutar = tl,
            Kapora = kap,
            NakitAlinan = nakit,
            KkAlinan = kk,
            AcikHesap = acik,
            TahsilatKur = tKur,
            TahsilatDoviz = _tahsilatDoviz.Text,
            TSoforId = (_tSofor.SelectedItem as Ogesi)?.Id ?? 0,
            GSoforId = (_gSofor.SelectedItem as Ogesi)?.Id ?? 0,
            BeldeSira = TurRezervasyonServis.BeldeSirasi((_belde.SelectedItem as Ogesi)?.Id ?? 0),
            OtelSira = bilgi?.SiraNo ?? 0,
            OtelKm = bilgi?.UzaklikKm ?? 0,
            RezDurumu = _rezDurumu.Text,
            SatisTutari = satis,
            Tahsilat = acTah,
            AracPlakaId = (_arac.SelectedItem as Ogesi)?.Id ?? 0,
            Uyruk = _uyruk.Text
        };

        // Any exception from the service is shown as a warning, and false is returned instead of
        // true.
        try { TurRezervasyonServis.RezervasyonKaydet(kayit); }
        catch (Exception ex) { Uyar(ex.Message); return false; }
        return true;
    }

    /// <summary>
    /// The label is moved 4 pixels down so its 9.5-point text lines up with the 26-pixel field
    /// beside it.
    /// </summary>
    private static Label Etiket(string t, int x, int y) => new()
    {
        Text = t, AutoSize = true, ForeColor = UiTema.Metin,
        Font = new Font("Segoe UI", 9.5F), Location = new Point(x, y + 4)
    };

    private static void Yerlestir(Control kap, Control c, int x, int y)
    {
        c.Location = new Point(x, y);
        kap.Controls.Add(c);
    }

    /// <summary>
    /// Positions the box at the current offset and advances the offset by the height plus a
    /// 10-pixel gap. Example: yref 10 with height 340 leaves yref at 360. The caller must add the
    /// box to a container.
    /// </summary>
    internal static GroupBox Grup(string baslik, ref int yref, int yukseklik)
    {
        var gb = new GroupBox
        {
            Text = baslik,
            Location = new Point(10, yref),
            Size = new Size(760, yukseklik),
            Font = new Font("Segoe UI", 9.5F, FontStyle.Bold),
            BackColor = UiTema.Panel
        };
        yref += yukseklik + 10;
        return gb;
    }

    /// <summary>
    /// Used as the combo item: the combo displays Ad through ToString, while lookups compare Id
    /// only.
    /// </summary>
    private sealed record Ogesi(int Id, string Ad)
    {
        public override string ToString() => Ad;
    }
}
