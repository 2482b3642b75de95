/*
 * Edits and prints a leave request held in an IkIzin record. Yukle fills the combos and fields
 * from the record while _yukleniyor is set. The event handlers then re-suggest the end date,
 * recompute the day count and return-to-work date through IkIzinServis, and refresh the info panel
 * in BilgiYaz. Kaydet validates the input, copies it back into the same record, asks about
 * overlaps and any annual-balance shortfall, and saves. IkIzinFormuYazdir separately draws one
 * page of the request-and-approval form in a print preview.
 */
using System.Drawing;
using System.Drawing.Printing;
using System.Windows.Forms;
using ElmeMex.Masaustu.IK;

namespace ElmeMex.Masaustu.Forms;

/// <summary>
/// İzin talep kartı. Yeni talep yönetici onayına düşer; yalnız bekleyen izinler değiştirilebilir.
/// </summary>
public sealed class IkIzinKartForm : BaseKartForm
{
    /// <summary>
    /// The record being shown. Kaydet writes the edited values straight into this instance, and
    /// EkranBaslik reads its Id and name.
    /// </summary>
    private readonly IkIzin _x;
    protected override string EkranBaslik => _x.Id == 0 ? "Yeni İzin Talebi" : "İzin — " + _x.PersonelAdi;

    private readonly ComboBox _personel = IkUi.Combo(260), _tur = IkUi.Combo(260), _vekil = IkUi.Combo(260);
    private readonly DateTimePicker _bas = IkUi.Tarih(false), _bit = IkUi.Tarih(false), _isbasi = IkUi.Tarih(true);
    private readonly TextBox _gun = IkUi.Kutu(90), _saat = IkUi.Kutu(90), _adres = IkUi.Kutu(260), _tel = IkUi.Kutu(260);
    private readonly TextBox _ack = IkUi.CokSatir(676, 52);
    private readonly Label _bilgi = new() { AutoSize = false, Size = new Size(370, 104), Font = new Font("Segoe UI", 9.5f), ForeColor = UiTema.Metin };
    private readonly Label _uyari = new() { AutoSize = false, Size = new Size(370, 44), Font = new Font("Segoe UI", 9.5f, FontStyle.Bold), ForeColor = UiTema.Tehlike };
    private readonly Label _durum = new() { AutoSize = false, Size = new Size(820, 22), Font = new Font("Segoe UI", 10f, FontStyle.Bold) };
    private List<IkIzinTuru> _turler = [];
    /// <summary>
    /// _yukleniyor mutes the event handlers while code itself sets control values. _gunElle marks
    /// the day count as typed by hand so Hesapla will not overwrite it; any change to the start or
    /// end date clears it.
    /// </summary>
    private bool _yukleniyor, _gunElle;

    public IkIzinKartForm(IkIzin x) { _x = x; ClientSize = new Size(860, 560); }

    /// <summary>
    /// Finds the loaded type whose Id matches the combo's selection. It is null when nothing is
    /// selected or the Id is not in _turler.
    /// </summary>
    private IkIzinTuru? SeciliTur => _turler.FirstOrDefault(t => t.Id == IkUi.Id(_tur));

    protected override Control Govde()
    {
        Panel p = new() { Dock = DockStyle.Fill, BackColor = UiTema.Panel, Padding = new Padding(4) };
        _durum.Location = new Point(14, IkUi.Y(0) + 2); p.Controls.Add(_durum);
        IkUi.Alan(p, 0, 1, "Personel", _personel);
        IkUi.Alan(p, 0, 2, "İzin Türü", _tur);
        IkUi.Alan(p, 0, 3, "Başlangıç", _bas);
        IkUi.Alan(p, 0, 4, "Bitiş", _bit);
        IkUi.Alan(p, 0, 5, "İzin Günü", _gun);
        IkUi.Alan(p, 0, 6, "Saat (saatlik izin)", _saat);
        IkUi.Alan(p, 0, 7, "İşbaşı Tarihi", _isbasi);
        IkUi.Alan(p, 0, 8, "Vekil", _vekil);
        IkUi.Alan(p, 0, 9, "İzin Adresi", _adres);
        IkUi.Alan(p, 1, 9, "Telefon", _tel, 260);
        IkUi.Alan(p, 0, 10, "Açıklama", _ack);
        _bilgi.Location = new Point(470, IkUi.Y(1)); p.Controls.Add(_bilgi);
        _uyari.Location = new Point(470, IkUi.Y(1) + 108); p.Controls.Add(_uyari);

        _gun.TextAlign = HorizontalAlignment.Right; _saat.TextAlign = HorizontalAlignment.Right;
        // Hesapla and Yukle set _yukleniyor before they write _gun, so only typing by the user
        // counts as a manual entry.
        _gun.TextChanged += (_, _) => { if (!_yukleniyor) _gunElle = true; };
        _personel.SelectedIndexChanged += (_, _) => { if (!_yukleniyor) { Hesapla(); BilgiYaz(); } };
        _tur.SelectedIndexChanged += (_, _) => { if (!_yukleniyor) { TurDegisti(); Hesapla(); BilgiYaz(); } };
        // A start date later than the end date pushes the end date up to it. That assignment also
        // fires the end-date handler, so Hesapla runs twice. A start-date change does not call
        // TurDegisti, so the end date is not re-suggested.
        _bas.ValueChanged += (_, _) => { if (!_yukleniyor) { if (_bit.Value < _bas.Value) _bit.Value = _bas.Value; _gunElle = false; Hesapla(); } };
        _bit.ValueChanged += (_, _) => { if (!_yukleniyor) { _gunElle = false; Hesapla(); } };
        return p;
    }

    protected override void Yukle()
    {
        _yukleniyor = true;
        try
        {
            _turler = IkIzinServis.Turler(Common.KayitDurum.Aktif);
            List<(int Id, string Ad)> pers = IkServis.PersonelKisaListe();
            // If the record's person is missing from the short list, it is inserted at the top so
            // the combo can still select it.
            if (_x.PersonelId > 0 && !pers.Any(p => p.Id == _x.PersonelId)) pers.Insert(0, (_x.PersonelId, _x.PersonelAdi));
            IkUi.Doldur(_personel, pers, _x.PersonelId);
            IkUi.Doldur(_tur, _turler.Select(t => (t.Id, t.Adi)), _x.IzinTuruId);
            // A new request with no type set preselects the first type flagged YillikIzin.
            if (_x.Id == 0 && _x.IzinTuruId == 0)
            {
                IkIzinTuru? yillik = _turler.FirstOrDefault(t => t.YillikIzin);
                if (yillik is not null) IkUi.Sec(_tur, yillik.Id);
            }
            // The substitute list is queried once with the record's PersonelId. It is not refilled
            // when the person combo changes.
            IkUi.Doldur(_vekil, IkServis.PersonelKisaListe(_x.PersonelId), _x.VekilPersonelId);
            _bas.Value = _x.Baslangic.Date; _bit.Value = _x.Bitis.Date;
            _gun.Text = _x.Id > 0 ? _x.Gun.ToString("0.##", IkUi.Tr) : "";
            _saat.Text = _x.Saat > 0 ? _x.Saat.ToString("0.##", IkUi.Tr) : "";
            EmlakUi.TarihYaz(_isbasi, _x.IsBasi);
            _adres.Text = _x.IzinAdresi; _tel.Text = _x.Telefon; _ack.Text = _x.Aciklama;
            // An existing record keeps its stored day count, because it is treated as a manual
            // entry.
            _gunElle = _x.Id > 0;
            _durum.Text = _x.Id == 0 ? "Yeni talep — kaydedilince YÖNETİCİ onayına düşer."
                : "Durum: " + _x.DurumAdi + (_x.RetNedeni.Length > 0 ? "  —  " + _x.RetNedeni : "");
            // Durum 3 shows in green, 8 or 9 in the danger colour, and any other value in amber.
            _durum.ForeColor = _x.Durum == 3 ? Color.FromArgb(22, 163, 74)
                : _x.Durum is 8 or 9 ? UiTema.Tehlike : Color.FromArgb(217, 119, 6);
        }
        finally { _yukleniyor = false; }
        // This runs after the guard is lifted. Only new requests get a suggested end date and a
        // computed day count; existing records keep their stored values.
        if (_x.Id == 0) { TurDegisti(); Hesapla(); }
        BilgiYaz();
        // An existing record that is no longer pending gets a warning here, and Kaydet refuses to
        // save it.
        if (_x.Id > 0 && !IkIzinDurum.Bekliyor(_x.Durum))
            Uyar("Bu izin “" + _x.DurumAdi + "” — değiştirilemez (yalnız görüntüleme).");
    }

    /// <summary>İzin türü değişince bitiş tarihini türün varsayılan gün sayısına göre önerir.</summary>
    private void TurDegisti()
    {
        IkIzinTuru? t = SeciliTur;
        // The hour box is enabled only for hourly types.
        _saat.Enabled = t?.Saatlik == true;
        // An end date is suggested only for new requests whose daily type has a positive default
        // length.
        if (t is { VarsayilanGun: > 0, Saatlik: false } && _x.Id == 0)
        {
            int personel = IkUi.Id(_personel);
            // The day-type window runs from the start date to start + 3×default + 10 days, with
            // the default truncated to an int. For example, a default of 14 gives 52 days. Dates
            // missing from the map count as a full day.
            Dictionary<DateTime, int> duzen = IkIzinServis.GunTipleri(personel, _bas.Value.Date, _bas.Value.Date.AddDays((int)t.VarsayilanGun * 3 + 10));
            decimal toplam = 0;
            DateTime gun = _bas.Value.Date;
            while (true)
            {
                // When weekends count, every day weighs 1. Otherwise code 0 weighs 1, code 3
                // weighs 0.5, and other codes weigh 0. For example, with default 2 and days coded
                // 0, 3, 0, the running totals are 1, 1.5 and 2.5, so the end date lands on the
                // third day.
                decimal adet = t.HaftaTatiliSayilir ? 1m
                    : duzen.TryGetValue(gun, out int d) ? d switch { 0 => 1m, 3 => 0.5m, _ => 0m } : 1m;
                toplam += adet;
                if (toplam >= t.VarsayilanGun) break;
                // Caps the walk at 400 days past the start in case the weights never reach the
                // default.
                if (gun > _bas.Value.Date.AddDays(400)) break;
                gun = gun.AddDays(1);
            }
            // The guard keeps the end-date handler from firing, so the callers run Hesapla
            // themselves.
            _yukleniyor = true;
            try { _bit.Value = gun; } finally { _yukleniyor = false; }
        }
    }

    /// <summary>Gün/bitiş değişince izin gününü ve işbaşı tarihini otomatik hesaplar.</summary>
    private void Hesapla()
    {
        IkIzinTuru? t = SeciliTur;
        // Hourly types force the day count to "0" and set the return-to-work date to the start
        // date. This branch returns without calling BilgiYaz.
        if (t?.Saatlik == true) { _yukleniyor = true; _gun.Text = "0"; _yukleniyor = false; EmlakUi.TarihYaz(_isbasi, _bas.Value.Date); return; }
        (decimal gun, DateTime isbasi) = IkIzinServis.GunHesapla(IkUi.Id(_personel), _bas.Value.Date, _bit.Value.Date, t);
        // GunHesapla supplies both the day count and the return date. The day text is replaced
        // only when the user has not typed it.
        _yukleniyor = true;
        try
        {
            if (!_gunElle) _gun.Text = gun.ToString("0.##", IkUi.Tr);
            EmlakUi.TarihYaz(_isbasi, isbasi);
        }
        finally { _yukleniyor = false; }
        // This refresh matters because the balance warning in BilgiYaz reads the current _gun
        // value.
        BilgiYaz();
    }

    private void BilgiYaz()
    {
        IkIzinTuru? t = SeciliTur;
        List<string> satir = [];
        string uyariMetni = "";
        if (t is not null)
        {
            // For unpaid types the SGK missing-day code is shown, or "?" when it is empty.
            satir.Add(t.Ucretli ? "Ücretli izin" : "Ücretsiz izin — SGK eksik gün kodu " + (t.SgkEksikGunKodu.Length > 0 ? t.SgkEksikGunKodu : "?"));
            if (t.VarsayilanGun > 0)
                satir.Add($"Yasal / varsayılan süre: {t.VarsayilanGun:0.##} gün");
            if (t.BelgeZorunlu) satir.Add("Belge zorunlu (sicil kartı → Belgeler)");
            satir.Add(t.HaftaTatiliSayilir ? "Hafta tatili ve resmî tatil izinden sayılır" : "Hafta tatili ve resmî tatil sayılmaz (vardiya planına göre)");
        }
        if (t?.YillikIzin == true)
        {
            // A balance is looked up only for annual types, for the person currently selected.
            IkIzinBakiye? b = IkIzinServis.Bakiye(IkUi.Id(_personel));
            if (b is not null)
            {
                // An existing pending record adds 0 here; any other case adds the typed day count.
                // For example, Kalan 10, Bekleyen 4 and aday 7 give −1, which shows the warning.
                decimal aday = _x.Id > 0 && IkIzinDurum.Bekliyor(_x.Durum) ? 0 : EmlakUi.Sayi(_gun);
                satir.Add($"Yıllık izin: hak {b.Hak:0.##} · kullanılan {b.Kullanilan:0.##} · kalan {b.Kalan:0.##} gün");
                if (b.Bekleyen > 0) satir.Add($"Onay bekleyen: {b.Bekleyen:0.##} gün");
                if (b.Kalan - b.Bekleyen - aday < 0)
                    uyariMetni = "UYARI: Bu talep yıllık izin bakiyesini aşıyor (eksiye düşer).";
            }
        }
        // The lines are joined with newlines into the fixed-size label, so extra lines are cut
        // off.
        _bilgi.Text = string.Join("\n", satir);
        _uyari.Text = uyariMetni;
    }

    protected override bool Kaydet()
    {
        // The status is checked again here, since the form stays open even when the record cannot
        // be edited.
        if (_x.Id > 0 && !IkIzinDurum.Bekliyor(_x.Durum))
        { Uyar("Bu izin “" + _x.DurumAdi + "” — değiştirilemez."); return false; }
        if (IkUi.Id(_personel) == 0) { Uyar("Personel seçin.", _personel); return false; }
        IkIzinTuru? t = SeciliTur;
        if (t is null) { Uyar("İzin türünü seçin.", _tur); return false; }
        decimal gun = EmlakUi.Sayi(_gun);
        decimal saat = EmlakUi.Sayi(_saat);
        if (t.Saatlik && saat <= 0) { Uyar("Saatlik izinde saat girin.", _saat); return false; }
        // A daily type needs a positive day count, which can be zero after Hesapla when the range
        // holds no counted days.
        if (!t.Saatlik && gun <= 0) { Uyar("İzin günü sıfır — tarih aralığında iş günü yok (hafta tatili / resmî tatil).", _gun); return false; }

        // The values are copied into _x before the overlap and balance prompts. If the user
        // declines one of them, the method returns false and _x is left changed in memory but not
        // saved.
        _x.PersonelId = IkUi.Id(_personel); _x.PersonelAdi = IkUi.Ad(_personel);
        _x.IzinTuruId = t.Id;
        _x.Baslangic = _bas.Value.Date; _x.Bitis = _bit.Value.Date;
        // Only the unit that fits the type is kept; the other is stored as 0.
        _x.Gun = t.Saatlik ? 0 : gun;
        _x.Saat = t.Saatlik ? saat : 0;
        _x.IsBasi = EmlakUi.TarihOku(_isbasi);
        _x.VekilPersonelId = IkUi.Id(_vekil);
        _x.IzinAdresi = _adres.Text; _x.Telefon = _tel.Text; _x.Aciklama = _ack.Text;

        // Cakisma returns a description of the overlapping leave, or null when there is none. The
        // user may save anyway.
        string? cakisma = IkIzinServis.Cakisma(_x);
        if (cakisma is not null && !Mesaj.Onay(this, "Bu personelin aynı tarihlerde başka bir izni var:\n" + cakisma + "\n\nYine de kaydedilsin mi?"))
            return false;

        if (t.YillikIzin)
        {
            IkIzinBakiye? b = IkIzinServis.Bakiye(_x.PersonelId);
            // A new request subtracts its entered days, while an edit subtracts 0. For example,
            // Kalan 5, Bekleyen 2 and 4 new days give −1, which asks whether to save it as advance
            // leave.
            if (b is not null && b.Kalan - b.Bekleyen - (_x.Id == 0 ? gun : 0) < 0
                && !Mesaj.Onay(this,
                    $"Yıllık izin bakiyesi yetersiz (kalan {b.Kalan:0.##}, bekleyen {b.Bekleyen:0.##} gün). Avans izin olarak kaydedilsin mi?"))
                return false;
        }
        // The save is done by the service, and true reports success to the calling form.
        IkIzinServis.IzinKaydet(_x);
        return true;
    }
}

/// <summary>İzin talep + onay formu yazdırma.</summary>
public static class IkIzinFormuYazdir
{
    /// <summary>
    /// The PrintPage handler redraws the whole form whenever the preview renders. The dialog is
    /// disposed after it closes.
    /// </summary>
    public static void Onizle(IkIzin x)
    {
        PrintDocument pd = new() { DocumentName = "İzin Formu - " + x.PersonelAdi };
        pd.PrintPage += (_, e) => Ciz(e, x);
        using PrintPreviewDialog onizleme = new() { Document = pd, Width = 900, Height = 1000, StartPosition = FormStartPosition.CenterScreen };
        onizleme.ShowDialog();
    }

    /// <summary>
    /// Everything is drawn inside the page's margin bounds. The y cursor moves down as each block
    /// is placed.
    /// </summary>
    private static void Ciz(PrintPageEventArgs e, IkIzin x)
    {
        Graphics g = e.Graphics;
        Rectangle r = e.MarginBounds;
        using Font baslik = new("Segoe UI", 16f, FontStyle.Bold);
        using Font kalin = new("Segoe UI", 10f, FontStyle.Bold);
        using Font normal = new("Segoe UI", 10f);
        using Font kucuk = new("Segoe UI", 8.5f);
        using Pen kalem = new(Color.Black, 1f);
        float y = r.Top;
        // An empty workplace name draws an empty string.
        g.DrawString(x.IsyeriAdi.Length > 0 ? x.IsyeriAdi : "", kalin, Brushes.Black, r.Left, y);
        g.DrawString($"Tarih: {DateTime.Today:dd.MM.yyyy}", normal, Brushes.Black, r.Right - 160, y);
        y += 40;
        StringFormat ortala = new() { Alignment = StringAlignment.Center };
        g.DrawString("İZİN TALEP VE ONAY FORMU", baslik, Brushes.Black, new RectangleF(r.Left, y, r.Width, 30), ortala);
        y += 50;

        // This local function closes over y. Each call draws a 200-wide label cell and a value
        // cell, then moves y down by 30.
        void Satir(string etiket, string deger)
        {
            g.DrawRectangle(kalem, r.Left, y, 200, 30);
            g.DrawRectangle(kalem, r.Left + 200, y, r.Width - 200, 30);
            g.DrawString(etiket, kalin, Brushes.Black, r.Left + 6, y + 6);
            g.DrawString(deger, normal, Brushes.Black, new RectangleF(r.Left + 206, y + 6, r.Width - 212, 22));
            y += 30;
        }

        Satir("Sicil No / Adı Soyadı", x.SicilNo + "  " + x.PersonelAdi);
        Satir("Departman", x.DepartmanAdi);
        Satir("İzin Türü", x.IzinTuruAdi + (x.Ucretli ? " (ücretli)" : " (ücretsiz)"));
        Satir("İzin Başlangıcı", $"{x.Baslangic:dd.MM.yyyy dddd}");
        Satir("İzin Bitişi", $"{x.Bitis:dd.MM.yyyy dddd}");
        // A positive Saat selects the hours label and value; otherwise the form shows days.
        Satir(x.Saat > 0 ? "İzin Süresi (saat)" : "İzin Süresi (gün)", x.Saat > 0 ? $"{x.Saat:0.##} saat" : $"{x.Gun:0.##} gün");
        Satir("İşbaşı Tarihi", x.IsBasi is DateTime d ? $"{d:dd.MM.yyyy dddd}" : "");
        Satir("Vekil", x.VekilAdi);
        Satir("İzin Adresi / Telefon", (x.IzinAdresi + "  " + x.Telefon).Trim());
        Satir("Açıklama", x.Aciklama);
        if (x.YillikIzin)
        {
            IkIzinBakiye? b = IkIzinServis.Bakiye(x.PersonelId);
            // The balance is read at print time, so it reflects the current figures, not those at
            // request time. The row appears only when a balance is found.
            if (b is not null) Satir("Yıllık İzin Bakiyesi", $"Hak {b.Hak:0.##} · kullanılan {b.Kullanilan:0.##} · kalan {b.Kalan:0.##} gün");
        }
        Satir("Durum", x.DurumAdi);

        y += 40;
        // The page width is split into three equal signature boxes.
        float kutu = r.Width / 3f;
        string[] basliklar = ["Talep Eden (Personel)", "Onaylayan (Yönetici)", "Onaylayan (İnsan Kaynakları)"];
        string[] adlar = [x.PersonelAdi, x.YoneticiOnaylayan, x.IkOnaylayan];
        // The requester's date is always left blank; the approval dates appear only when they are
        // set.
        string[] tarihler = ["", x.YoneticiOnayTarihi is DateTime yd ? $"{yd:dd.MM.yyyy}" : "",
            x.IkOnayTarihi is DateTime id ? $"{id:dd.MM.yyyy}" : ""];
        for (int i = 0; i < 3; i++)
        {
            float sol = r.Left + i * kutu;
            g.DrawRectangle(kalem, sol, y, kutu, 110);
            g.DrawString(basliklar[i], kalin, Brushes.Black, new RectangleF(sol, y + 6, kutu, 20), ortala);
            g.DrawString(adlar[i], normal, Brushes.Black, new RectangleF(sol, y + 30, kutu, 20), ortala);
            g.DrawString(tarihler[i], kucuk, Brushes.Black, new RectangleF(sol, y + 52, kutu, 18), ortala);
            g.DrawString("İmza", kucuk, Brushes.Gray, new RectangleF(sol, y + 88, kutu, 18), ortala);
        }
        y += 130;
        g.DrawString("4857 sayılı İş Kanunu md. 53-60 uyarınca yıllık ücretli izin; araya giren hafta tatili ve resmî tatiller izin süresinden sayılmaz.", kucuk, Brushes.Gray, new RectangleF(r.Left, y, r.Width, 40));
        // The form is always a single page, and anything drawn past the margin is not carried over
        // to another page.
        e.HasMorePages = false;
    }
}
