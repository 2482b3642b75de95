/*
 * Builds a Windows Forms card for entering one employee's severance record (kıdem, ihbar and
 * unused leave), plus static helpers that fill the year and month period selectors. Yukle fills
 * the combos and fields from _x, sets _hazir and draws the result once. After that, every edit to
 * a numeric field or checkbox runs Goster, which reads the fields back into _x, calls
 * IkTazminatServis.Hesapla and prints the breakdown. For new records, changing the employee, exit
 * code or exit date runs Oner, which replaces _x with the values suggested by the service and
 * rewrites the fields. Kaydet validates the form and saves through the service.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using ElmeMex.Masaustu.IK;

namespace ElmeMex.Masaustu.Forms;

/// <summary>İşten çıkış tazminatı kartı — kıdem (yalnız DV) + ihbar (GV + DV) + kullanılmayan izin.
/// Kaydedildiğinde tutarlar seçilen dönemin bordrosuna eklenir; net hesap ve kesintiler
/// o ayın bordrosu hesaplanınca oluşur.</summary>
public sealed class IkTazminatKartForm : BaseKartForm
{
    /// <summary>
    /// The working record. Oku writes the form into it, Hesapla fills its amounts, and Oner
    /// replaces it with a new suggested instance.
    /// </summary>
    private IkTazminat _x;
    /// <summary>
    /// True when the constructor received null. Only then can the employee be changed and do the
    /// selection and date events trigger suggestions.
    /// </summary>
    private readonly bool _yeni;
    /// <summary>
    /// Kept false while fields are written by code, so their change events neither recalculate nor
    /// re-suggest halfway through an update.
    /// </summary>
    private bool _hazir;

    protected override string EkranBaslik => _yeni ? "İşten Çıkış Tazminatı" : $"Tazminat — {_x.PersonelAdi}";
    protected override string KaydetMetni => "✓  Kaydet ve Bordroya Ekle (F5)";

    private readonly ComboBox _per = IkUi.Combo(330), _kod = IkUi.Combo(330), _yil = IkUi.Combo(90), _ay = IkUi.Combo(140);
    private readonly DateTimePicker _cikis = IkUi.Tarih(), _kidemBas = IkUi.Tarih(true);
    private readonly TextBox _kidemGun = IkBtUi.SayiKutu(90), _ciplak = IkBtUi.SayiKutu(140), _giydirme = IkBtUi.SayiKutu(140),
        _tavan = IkBtUi.SayiKutu(140), _ihbarHafta = IkBtUi.SayiKutu(70), _izinGun = IkBtUi.SayiKutu(70), _ack = IkUi.Kutu(330);
    private readonly CheckBox _kidemHak = IkUi.Kutucuk("Kıdem tazminatı hak edildi"),
        _ihbarHak = IkUi.Kutucuk("İhbar tazminatı ödenecek");
    private readonly Label _sonuc = new()
    { AutoSize = false, ForeColor = UiTema.Metin, Font = new System.Drawing.Font("Consolas", 10f) };
    /// <summary>
    /// Exit codes in combo order: combo item id i+1 maps to _kodlar[i], and id 0 is the "not
    /// selected" entry.
    /// </summary>
    private (string Kod, string Ad)[] _kodlar = Array.Empty<(string, string)>();

    public IkTazminatKartForm(IkTazminat x)
    {
        // A null argument starts an empty record, so _x is never null afterwards.
        _yeni = x == null; _x = x ?? new IkTazminat();
        var wa = Screen.FromPoint(Cursor.Position).WorkingArea;
        // The height is the smaller of 700 and the working area height of the screen under the
        // cursor minus 40.
        ClientSize = new System.Drawing.Size(900, Math.Min(700, wa.Height - 40));
    }

    protected override Control Govde()
    {
        var c = new Panel { Dock = DockStyle.Fill, BackColor = UiTema.Panel, Padding = new Padding(4), AutoScroll = true };
        // ── personel ────────────────────────────────────────────
        IkUi.Alan(c, 0, 0, "Personel", _per);
        IkUi.Alan(c, 0, 1, "Çıkış Tarihi", _cikis);
        IkUi.Alan(c, 0, 2, "Çıkış Kodu", _kod);
        IkUi.Alan(c, 0, 3, "Bordro Dönemi (yıl)", _yil); IkUi.Alan(c, 1, 3, "Ay", _ay);
        // ── kıdem ───────────────────────────────────────────────
        IkUi.Alan(c, 0, 4, "Kıdem Başlangıcı", _kidemBas);
        IkUi.Alan(c, 1, 4, "Kıdem Günü", _kidemGun);
        IkUi.Alan(c, 0, 5, "Çıplak Brüt (aylık)", _ciplak);
        IkUi.Alan(c, 1, 5, "Giydirme Ekleri (aylık)", _giydirme);
        IkUi.Alan(c, 0, 6, "Kıdem Tavanı", _tavan);
        _kidemHak.Location = new System.Drawing.Point(150, IkUi.Y(7) + 2); c.Controls.Add(_kidemHak);
        _ihbarHak.Location = new System.Drawing.Point(566, IkUi.Y(7) + 2); c.Controls.Add(_ihbarHak);
        // ── ihbar & izin ────────────────────────────────────────
        IkUi.Alan(c, 0, 8, "İhbar Süresi (hafta)", _ihbarHafta);
        IkUi.Alan(c, 1, 8, "Kullanılmayan İzin (gün)", _izinGun);
        IkUi.Alan(c, 0, 9, "Açıklama", _ack);
        // This button is only checked for a selected employee inside Oner, so it also re-suggests
        // values for records that already exist.
        var oner = new PosButton { Text = "Yeniden Öner", Renk = System.Drawing.Color.FromArgb(124, 58, 237), Size = new System.Drawing.Size(150, 32),
            Location = new System.Drawing.Point(566, IkUi.Y(0) - 2), Font = new System.Drawing.Font("Segoe UI", 9.5f, System.Drawing.FontStyle.Bold) };
        oner.Click += (_, _) => Oner();
        c.Controls.Add(oner);
        // ── sonuç ───────────────────────────────────────────────
        _sonuc.Location = new System.Drawing.Point(14, IkUi.Y(10) + 4); _sonuc.Size = new System.Drawing.Size(840, 200);
        c.Controls.Add(_sonuc);
        c.Controls.Add(IkUi.Not("Öneriler: kıdem / ihbar hakkı çıkış koduna, ihbar süresi hizmet süresine (2 / 4 / 6 / 8 hafta), izin günü izin bakiyesine, " +
            "giydirme ekleri her ay sabit gelen brüt kalemlere göre doldurulur — hepsi düzeltilebilir. Mali müşavirle teyit edin.", 14, IkUi.Y(10) + 210, 840, 40));
        // ── olaylar ─────────────────────────────────────────────
        foreach (var k in new[] { _kidemGun, _ciplak, _giydirme, _tavan, _ihbarHafta, _izinGun }) k.TextChanged += (_, _) => Goster();
        foreach (var k in new[] { _kidemHak, _ihbarHak }) k.CheckedChanged += (_, _) => Goster();
        // Selection events act only after loading and only for new records, so an existing
        // record's stored values are never overwritten by suggestions.
        _per.SelectedIndexChanged += (_, _) => { if (_hazir && _yeni) PersonelSecildi(); };
        _kod.SelectedIndexChanged += (_, _) => { if (_hazir && _yeni) Oner(); };
        // A new exit date moves the payroll period to that date before suggesting values again.
        _cikis.ValueChanged += (_, _) => { if (_hazir && _yeni) { DonemYaz(_cikis.Value); Oner(); } };
        return c;
    }

    protected override void Yukle()
    {
        _kodlar = IkSabit.CikisKodlari;
        _kod.Items.Clear(); _kod.Items.Add(new IkUi.Secim(0, "— seçilmedi —"));
        for (int i = 0; i < _kodlar.Length; i++) _kod.Items.Add(new IkUi.Secim(i + 1, _kodlar[i].Kod + " - " + _kodlar[i].Ad));
        // New records list every employee and add the exit date when one is set. Existing records
        // show only their own employee.
        IkUi.Doldur(_per, _yeni
            ? IkServis.TumPersonel().Select(p => (p.Id, p + (p.CikisTarihi.HasValue ? $"  — çıkış {p.CikisTarihi:dd.MM.yyyy}" : "")))
            : new[] { (_x.PersonelId, _x.PersonelAdi) }, _x.PersonelId);
        _per.Enabled = _yeni;
        // The period is today for a new record, otherwise the first day of the record's stored
        // year and month.
        DonemYaz(_yeni ? DateTime.Today : new DateTime(_x.Yil, _x.Ay, 1));
        Alanlara(_x);
        // Set only after Alanlara, so filling the fields triggers no partial recalculations. A
        // single Goster follows.
        _hazir = true;
        Goster();
    }

    private void DonemYaz(DateTime d) => IkDonemUi.Doldur(_yil, _ay, d);
    /// <summary>
    /// Example: selected id 3 gives _kodlar[2].Kod. Id 0 or an id past the array end gives an empty
    /// string.
    /// </summary>
    private string SeciliKod() => IkUi.Id(_kod) > 0 && IkUi.Id(_kod) <= _kodlar.Length ? _kodlar[IkUi.Id(_kod) - 1].Kod : "";

    private void PersonelSecildi()
    {
        var p = IkServis.PersonelGetir(IkUi.Id(_per));
        if (p == null) return;
        // The date and code are written with events muted, so Oner runs once at the end instead of
        // from each change.
        _hazir = false;
        if (p.CikisTarihi.HasValue) { EmlakUi.TarihYaz(_cikis, p.CikisTarihi.Value); DonemYaz(p.CikisTarihi.Value); }
        int k = Array.FindIndex(_kodlar, t => t.Kod == p.CikisKodu);
        _kod.SelectedIndex = k >= 0 ? k + 1 : 0;
        _hazir = true;
        Oner();
    }

    private void Oner()
    {
        // Nothing can be suggested until an employee is chosen.
        if (IkUi.Id(_per) <= 0) return;
        try
        {
            var id = IkUi.Id(_per);
            var t = IkTazminatServis.Oner(id, EmlakUi.TarihOku(_cikis) ?? DateTime.Today, SeciliKod());
            // Copies the record id and the three payroll item ids from the current record, so they
            // survive replacing _x with the suggestion.
            t.Id = _x.Id; t.KidemKalemId = _x.KidemKalemId; t.IhbarKalemId = _x.IhbarKalemId; t.IzinKalemId = _x.IzinKalemId;
            // The description and payroll period come from the form, not from the suggestion.
            t.Aciklama = _ack.Text; t.Yil = IkDonemUi.YilDeger(_yil); t.Ay = IkDonemUi.AyDeger(_ay);
            _x = t;
            _hazir = false; Alanlara(t); _hazir = true;
            Goster();
        }
        catch (Exception ex) { DurumYaz(ex.Message); }
    }

    private void Alanlara(IkTazminat x)
    {
        // The exit date is written only when the record has an employee.
        if (x.PersonelId > 0) EmlakUi.TarihYaz(_cikis, x.CikisTarihi);
        // A code missing from the list selects the "not selected" entry.
        int k = Array.FindIndex(_kodlar, t => t.Kod == x.CikisKodu);
        _kod.SelectedIndex = k >= 0 ? k + 1 : 0;
        EmlakUi.TarihYaz(_kidemBas, x.KidemBaslangic);
        _kidemGun.Text = x.KidemGun.ToString();
        _ciplak.Text = IkBtUi.Sayi(x.CiplakBrut);
        _giydirme.Text = IkBtUi.Sayi(x.GiydirmeEk);
        _tavan.Text = IkBtUi.Sayi(x.KidemTavan);
        _kidemHak.Checked = x.KidemHak; _ihbarHak.Checked = x.IhbarHak;
        _ihbarHafta.Text = IkBtUi.Sayi(x.IhbarHafta, 4);
        _izinGun.Text = IkBtUi.Sayi(x.IzinGun, 4);
        _ack.Text = x.Aciklama;
    }

    private void Oku(IkTazminat x)
    {
        x.PersonelId = IkUi.Id(_per);
        x.CikisTarihi = EmlakUi.TarihOku(_cikis) ?? DateTime.Today;
        x.CikisKodu = SeciliKod();
        x.Yil = IkDonemUi.YilDeger(_yil);
        x.Ay = IkDonemUi.AyDeger(_ay);
        x.KidemBaslangic = EmlakUi.TarihOku(_kidemBas);
        // The day count is cast to int, so a fractional entry is truncated.
        x.KidemGun = (int)IkBtUi.Oku(_kidemGun);
        x.CiplakBrut = IkBtUi.Oku(_ciplak);
        x.GiydirmeEk = IkBtUi.Oku(_giydirme);
        x.KidemTavan = IkBtUi.Oku(_tavan);
        x.KidemHak = _kidemHak.Checked; x.IhbarHak = _ihbarHak.Checked;
        x.IhbarHafta = IkBtUi.Oku(_ihbarHafta);
        x.IzinGun = IkBtUi.Oku(_izinGun);
        x.Aciklama = _ack.Text;
        // The name is taken from the combo only when the record has none, which keeps the stored
        // name of an existing record.
        if (x.PersonelAdi.Length == 0) x.PersonelAdi = IkUi.Ad(_per);
    }

    private void Goster()
    {
        // Pads the label left to 36 characters and the value right to 20, so the columns line up
        // in the monospaced Consolas font.
        string S(string ad, string deger) => $"{ad,-36}{deger,20}";
        if (!_hazir) return;
        // The fields are read first, so Hesapla always works on what is shown on screen.
        Oku(_x);
        IkTazminatServis.Hesapla(_x);
        _sonuc.Text = string.Join("\n",
            S("Kıdem süresi", _x.KidemSure),
            S("Giydirilmiş brüt (aylık)", _x.Giydirilmis.ToString("N2", IkUi.Tr)),
            S("Kıdeme esas (tavanla sınırlı)", _x.KidemEsas.ToString("N2", IkUi.Tr)),
            S("Kıdem tazminatı (yalnız DV)", _x.KidemTutar.ToString("N2", IkUi.Tr)),
            S($"İhbar tazminatı ({_x.IhbarHafta:0.##} hafta, GV + DV)", _x.IhbarTutar.ToString("N2", IkUi.Tr)),
            S($"Kullanılmayan izin ({_x.IzinGun:0.##} gün)", _x.IzinTutar.ToString("N2", IkUi.Tr)),
            S("TOPLAM (brüt)", _x.Toplam.ToString("N2", IkUi.Tr)),
            "",
            "Net tutar ve kesintiler, çıkış ayının bordrosu hesaplanınca oluşur.");
    }

    protected override bool Kaydet()
    {
        // Saving requires a selected employee.
        if (IkUi.Id(_per) <= 0) { Uyar("Personel seçin.", _per); return false; }
        Oku(_x);
        // With kıdem ticked and fewer than 365 days, the user must confirm. Declining cancels the
        // save.
        if (_x.KidemHak && _x.KidemGun < 365 && !Mesaj.Onay(this,
            "Kıdem süresi 1 yıldan az — yine de kıdem tazminatı ödensin mi?", "CyvoDor")) return false;
        // A service exception is shown as a warning pointing at the gross pay box, and the card
        // stays open.
        try { IkTazminatServis.Kaydet(_x); return true; }
        catch (Exception ex) { Uyar(ex.Message, _ciplak); return false; }
    }
}

/// <summary>Bordro ekranının dönem seçicileri.</summary>
internal static class IkDonemUi
{
    public static ComboBox Yil() => new()
    { DropDownStyle = ComboBoxStyle.DropDownList, Width = 80, Font = new System.Drawing.Font("Segoe UI", 10f),
      Margin = new Padding(4, 6, 0, 0) };

    public static ComboBox Ay() => new()
    { DropDownStyle = ComboBoxStyle.DropDownList, Width = 110, Font = new System.Drawing.Font("Segoe UI", 10f),
      Margin = new Padding(4, 6, 0, 0) };

    public static void Doldur(ComboBox yil, ComboBox ay, DateTime? donem = null)
    {
        // Without an explicit date, the period comes from IkDonemServis.Al().AyBas.
        var d = donem ?? IkDonemServis.Al().AyBas;
        yil.Items.Clear();
        // Years run downward from the larger of next year and d.Year to the smaller of four years
        // ago and d.Year. Example: today in 2025 and d in 2019 gives 2026 down to 2019.
        for (int y = Math.Max(DateTime.Today.Year + 1, d.Year); y >= Math.Min(DateTime.Today.Year - 4, d.Year); y--) yil.Items.Add(y);
        yil.SelectedItem = d.Year;
        ay.Items.Clear();
        for (int m = 1; m <= 12; m++) ay.Items.Add(new IkUi.Secim(m, IkUi.Tr.DateTimeFormat.GetMonthName(m)));
        IkUi.Sec(ay, d.Month);
    }

    /// <summary>
    /// With no year selected, the current year is used.
    /// </summary>
    public static int YilDeger(ComboBox yil) => yil.SelectedItem is int y ? y : DateTime.Today.Year;
    /// <summary>
    /// Gives at least 1, so an unselected month still produces a valid month.
    /// </summary>
    public static int AyDeger(ComboBox ay) => Math.Max(1, IkUi.Id(ay));
    /// <summary>
    /// The month name comes from the IkUi.Tr culture, for example month 3 of 2025 shown as that
    /// culture's name followed by 2025.
    /// </summary>
    public static string Ad(int yil, int ay) => $"{IkUi.Tr.DateTimeFormat.GetMonthName(ay)} {yil}";

    public static Label UcretYok() => new()
    { Text = "Bordro tutarlarını görmek için İK “Ücret” yetkisi gerekir (Kullanıcı Tanımları → İK Yetkileri).",
      AutoSize = true, ForeColor = UiTema.Tehlike, Font = new System.Drawing.Font("Segoe UI", 9.5f, System.Drawing.FontStyle.Bold),
      Margin = new Padding(14, 11, 0, 0) };
}
