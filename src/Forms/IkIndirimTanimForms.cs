/*
 * Provides list screens and card (edit) dialogs for HR definition records: SGK law-based
 * discounts, day and hour items such as overtime, and extra payments or deductions. Each list form
 * subclasses IkMerkezliListForm. It supplies a title, sync name, table and id column, declares its
 * grid columns, fetches records from IkTanimServis by status and turns each record into a row of
 * values. Adding or editing opens the matching card form on a record object, and the list reloads
 * only when that dialog returns OK. A card form lays out controls in Govde and copies the record
 * into them in Yukle. In Kaydet it validates, writes the controls back into the same object and
 * passes it to IkTanimServis.
 */
using ElmeMex.Masaustu.Common;
using ElmeMex.Masaustu.IK;
using Syncfusion.WinForms.DataGrid.Enums;

namespace ElmeMex.Masaustu.Forms;

/// <summary>
/// SGK indirim kanun maddeleri.
/// </summary>
public sealed class IkSgkKanunListForm : IkMerkezliListForm<IkSgkKanun>
{
    /// <summary>
    /// These four overrides are what set this screen apart inside the shared IkMerkezliListForm
    /// logic.
    /// </summary>
    protected override string EkranBaslik => "SGK Kanun Maddeleri";
    protected override string SenkronAd => "KANUN";
    protected override string Tablo => "IK_SGKKANUN";
    protected override string IdKolon => "IK_SGKKANUNID";

    protected override void KolonlariKur()
    {
        // Each Kol call gives a column key, a header and a width figure. The nine columns line up,
        // in order, with the nine values SatirDegerleri returns.
        Kol("kod", "Kanun No", 7); Kol("ad", "Açıklama", 30); Kol("tur", "İndirim Türü", 20);
        Kol("oran", "Oran / Tutar", 7, DataGridViewContentAlignment.MiddleRight, fmt: "0.####");
        Kol("gv", "GV", 3, DataGridViewContentAlignment.MiddleCenter);
        Kol("dv", "DV", 3, DataGridViewContentAlignment.MiddleCenter);
        Kol("bas", "Başlangıç", 7, DataGridViewContentAlignment.MiddleCenter);
        Kol("bit", "Bitiş", 7, DataGridViewContentAlignment.MiddleCenter);
        Kol("kaynak", "Kaynak", 9);
    }

    protected override IEnumerable<IkSgkKanun> Getir(GridSorgu sorgu)
    {
        var liste = IkTanimServis.Kanunlar(sorgu.Durum);
        // A blank or all-space search returns the whole status-filtered list. Otherwise the code
        // is matched with plain, case-sensitive Contains and the description ignoring case under
        // the current culture, so "611" finds code "06111".
        string q = sorgu.Arama.Trim();
        return q.Length == 0 ? liste : liste.Where(x => x.Kodu.Contains(q) || x.Adi.Contains(q, StringComparison.CurrentCultureIgnoreCase));
    }

    /// <summary>
    /// The discount type is stored as an id and shown by name through IkSabit.Ad. The two tax flags
    /// pass through EvetHayir and the dates through IkUi.T before display.
    /// </summary>
    protected override object[] SatirDegerleri(IkSgkKanun x) => new object[]
    {
        x.Kodu, x.Adi, IkSabit.Ad(IkTanimServis.IndirimTurleri, x.IndirimTuru), x.Oran,
        IkBtUi.EvetHayir(x.GvTesvik), IkBtUi.EvetHayir(x.DvTesvik),
        IkUi.T(x.Baslangic), IkUi.T(x.Bitis), x.Kaynak
    };

    /// <summary>
    /// A freshly constructed record is handed to the card, whose title switches to its new-record
    /// form when Id is zero. Yenile reloads the grid only when the dialog ends with OK.
    /// </summary>
    protected override void YeniEkle()
    {
        using var k = new IkSgkKanunKartForm(new IkSgkKanun());
        if (k.ShowDialog(this) == DialogResult.OK) Yenile();
    }

    /// <summary>
    /// The card receives the row's own object, so a successful Kaydet changes it in place before
    /// the grid reloads.
    /// </summary>
    protected override void Duzenle(IkSgkKanun x)
    {
        using var k = new IkSgkKanunKartForm(x);
        if (k.ShowDialog(this) == DialogResult.OK) Yenile();
    }

    /// <summary>
    /// SilOrtak gets the record, the text that names it (here its ToString) and the service method
    /// that deletes it.
    /// </summary>
    protected override void SilKaydi(IkSgkKanun x)
        => SilOrtak(x, x.ToString(), IkTanimServis.KanunSil);
}

public sealed class IkSgkKanunKartForm : BaseKartForm
{
    /// <summary>
    /// The record being edited. Kaydet writes into it directly, and an Id of 0 selects the "new"
    /// title.
    /// </summary>
    private readonly IkSgkKanun _x;
    protected override string EkranBaslik => _x.Id == 0 ? "Yeni SGK Kanun Maddesi" : "SGK Kanun Maddesi — " + _x.Kodu;

    /// <summary>
    /// The controls are built in field initializers, so they already exist when Govde places them
    /// and Yukle fills them.
    /// </summary>
    private readonly TextBox _kod = IkUi.Kutu(120), _ad = IkUi.Kutu(676), _oran = IkBtUi.SayiKutu(140), _ack = IkUi.CokSatir(676, 70);
    private readonly ComboBox _tur = IkUi.Combo(420);
    private readonly CheckBox _gv = IkUi.Kutucuk("Gelir vergisi teşviki var"), _dv = IkUi.Kutucuk("Damga vergisi teşviki var");
    private readonly DateTimePicker _bas = IkUi.Tarih(true), _bit = IkUi.Tarih(true);

    public IkSgkKanunKartForm(IkSgkKanun x) { _x = x; ClientSize = new Size(860, 450); }

    protected override Control Govde()
    {
        var zemin = new Panel { Dock = DockStyle.Fill, BackColor = UiTema.Panel, Padding = new Padding(4) };
        IkUi.Alan(zemin, 0, 0, "Kanun No", _kod);
        IkUi.Alan(zemin, 0, 1, "Açıklama", _ad);
        IkUi.Alan(zemin, 0, 2, "İndirim Türü", _tur);
        IkUi.Alan(zemin, 0, 3, "Oran / Puan / Tutar", _oran);
        // The two tax checkboxes are placed by hand at x 566, on the rows given by IkUi.Y(3) and
        // IkUi.Y(4), the same rows as the rate and start-date fields.
        _gv.Location = new Point(566, IkUi.Y(3) + 2); zemin.Controls.Add(_gv);
        _dv.Location = new Point(566, IkUi.Y(4) + 2); zemin.Controls.Add(_dv);
        IkUi.Alan(zemin, 0, 4, "Başlangıç", _bas);
        IkUi.Alan(zemin, 0, 5, "Bitiş", _bit);
        IkUi.Alan(zemin, 0, 6, "Not / Şartlar", _ack);
        zemin.Controls.Add(IkUi.Not("Kanun No = MUHSGK'da bildirilen kanun numarası (05510, 06111, 17103…). " +
            "Puan indiriminde oran puan (5 = 5 puan), % türlerinde yüzde (100 = tamamı), sabit tutarda TL yazılır. " +
            "Personele atama bordro aşamasında yapılır.", 14, IkUi.Y(9) - 4, 820, 40));
        return zemin;
    }

    protected override void Yukle()
    {
        IkUi.Doldur(_tur, IkTanimServis.IndirimTurleri, _x.IndirimTuru);
        // The rate goes through IkBtUi.Sayi with 4, matching the up to four decimals that the
        // grid's 0.#### format shows.
        _kod.Text = _x.Kodu; _ad.Text = _x.Adi; _oran.Text = IkBtUi.Sayi(_x.Oran, 4);
        _gv.Checked = _x.GvTesvik; _dv.Checked = _x.DvTesvik;
        EmlakUi.TarihYaz(_bas, _x.Baslangic); EmlakUi.TarihYaz(_bit, _x.Bitis);
        _ack.Text = _x.Aciklama;
        // A positive MerkezId marks a record received from the centre, and the status line says
        // what editing it changes.
        if (_x.MerkezId > 0) DurumYaz("Merkezden geldi — değiştirirseniz merkez güncellemesi bu kaydı artık ezmez.");
    }

    protected override bool Kaydet()
    {
        // Validation runs before any assignment, so a rejected save leaves the record untouched.
        // The trimmed check rejects a number made only of spaces, but Kodu is stored as typed,
        // untrimmed.
        if (_kod.Text.Trim().Length == 0) { Uyar("Kanun numarasını girin.", _kod); return false; }
        _x.Kodu = _kod.Text; _x.Adi = _ad.Text; _x.IndirimTuru = IkUi.Id(_tur);
        _x.Oran = IkBtUi.Oku(_oran);
        _x.GvTesvik = _gv.Checked; _x.DvTesvik = _dv.Checked;
        _x.Baslangic = EmlakUi.TarihOku(_bas); _x.Bitis = EmlakUi.TarihOku(_bit);
        _x.Aciklama = _ack.Text;
        // Every field is copied into the object before KanunKaydet persists it. Returning true
        // reports success to BaseKartForm.
        IkTanimServis.KanunKaydet(_x);
        return true;
    }
}

/// <summary>
/// Mesai tanımları — fazla mesai katsayıları ile resmî / hafta tatili, izin, rapor günleri de
/// burada birer kalem olarak tutulur.
/// </summary>
public sealed class IkMesaiTanimListForm : IkMerkezliListForm<IkMesaiTanim>
{
    protected override string EkranBaslik => "Mesai Tanımları";
    protected override string SenkronAd => "MESAI";
    protected override string Tablo => "IK_MESAI_TANIM";
    protected override string IdKolon => "IK_MESAI_TANIMID";

    protected override void KolonlariKur()
    {
        // The eleven columns follow the order of the values in SatirDegerleri.
        Kol("kod", "Kodu", 6); Kol("ad", "Mesai", 22); Kol("tur", "Türü", 14);
        Kol("birim", "Birim", 5, DataGridViewContentAlignment.MiddleCenter);
        Kol("kat", "Katsayı", 6, DataGridViewContentAlignment.MiddleRight, fmt: "0.####");
        Kol("ucr", "Ücretli", 5, DataGridViewContentAlignment.MiddleCenter);
        Kol("sgk", "SGK", 3, DataGridViewContentAlignment.MiddleCenter);
        Kol("gv", "GV", 3, DataGridViewContentAlignment.MiddleCenter);
        Kol("dv", "DV", 3, DataGridViewContentAlignment.MiddleCenter);
        Kol("muh", "Muhasebe Hesabı", 9);
        Kol("kaynak", "Kaynak", 9);
    }

    /// <summary>
    /// Rows come from the service for the chosen status. The search text in sorgu is not applied
    /// here.
    /// </summary>
    protected override IEnumerable<IkMesaiTanim> Getir(GridSorgu sorgu) => IkTanimServis.Mesailer(sorgu.Durum);

    protected override object[] SatirDegerleri(IkMesaiTanim x) => new object[]
    {
        x.Kodu, x.Adi, IkSabit.Ad(IkTanimServis.MesaiTurleri, x.Tur), x.BirimAdi, x.Katsayi,
        IkBtUi.EvetHayir(x.Ucretli),
        IkBtUi.EvetHayir(x.SgkTabi), IkBtUi.EvetHayir(x.GvTabi), IkBtUi.EvetHayir(x.DvTabi),
        x.MuhHesapKodu, x.Kaynak
    };

    protected override void YeniEkle()
    {
        using var k = new IkMesaiTanimKartForm(new IkMesaiTanim());
        if (k.ShowDialog(this) == DialogResult.OK) Yenile();
    }

    protected override void Duzenle(IkMesaiTanim x)
    {
        using var k = new IkMesaiTanimKartForm(x);
        if (k.ShowDialog(this) == DialogResult.OK) Yenile();
    }

    /// <summary>
    /// The record is named as "Kodu - Adi" in the delete step.
    /// </summary>
    protected override void SilKaydi(IkMesaiTanim x) => SilOrtak(x, x.Kodu + " - " + x.Adi, IkTanimServis.MesaiSil);
}

public sealed class IkMesaiTanimKartForm : BaseKartForm
{
    private readonly IkMesaiTanim _x;
    protected override string EkranBaslik => _x.Id == 0 ? "Yeni Mesai Tanımı" : "Mesai Tanımı — " + _x.Kodu;

    /// <summary>
    /// _sira holds the sort order as free text, and Kaydet parses it into a short.
    /// </summary>
    private readonly TextBox _kod = IkUi.Kutu(120), _ad = IkUi.Kutu(260), _kat = IkBtUi.SayiKutu(120),
        _muh = IkUi.Kutu(160), _sira = IkUi.Kutu(80), _ack = IkUi.Kutu(676);
    private readonly ComboBox _tur = IkUi.Combo(260), _birim = IkUi.Combo(120);
    private readonly CheckBox _sgk = IkUi.Kutucuk("SGK primine tabi"), _gv = IkUi.Kutucuk("Gelir vergisine tabi"),
        _dv = IkUi.Kutucuk("Damga vergisine tabi"), _ucr = IkUi.Kutucuk("Ücretli (ücret ödenir)");

    public IkMesaiTanimKartForm(IkMesaiTanim x) { _x = x; ClientSize = new Size(860, 440); }

    protected override Control Govde()
    {
        var zemin = new Panel { Dock = DockStyle.Fill, BackColor = UiTema.Panel, Padding = new Padding(4) };
        IkUi.Alan(zemin, 0, 0, "Kodu", _kod);
        IkUi.Alan(zemin, 1, 0, "Adı", _ad, 260);
        IkUi.Alan(zemin, 0, 1, "Türü", _tur, 260);
        IkUi.Alan(zemin, 1, 1, "Katsayı", _kat);
        IkUi.Alan(zemin, 0, 2, "Birim", _birim);
        IkUi.Alan(zemin, 1, 2, "Sıra", _sira);
        IkUi.Alan(zemin, 0, 3, "Muhasebe Hesabı", _muh);
        // The four checkboxes are positioned manually. Ücretli sits on row 3 at x 566, and the
        // three tax flags sit side by side on row 4 at x 150, 350 and 570.
        _ucr.Location = new Point(566, IkUi.Y(3) + 2); zemin.Controls.Add(_ucr);
        _sgk.Location = new Point(150, IkUi.Y(4) + 2); zemin.Controls.Add(_sgk);
        _gv.Location = new Point(350, IkUi.Y(4) + 2); zemin.Controls.Add(_gv);
        _dv.Location = new Point(570, IkUi.Y(4) + 2); zemin.Controls.Add(_dv);
        IkUi.Alan(zemin, 0, 5, "Açıklama", _ack);
        zemin.Controls.Add(IkUi.Not("Mesai tanımları bordrodaki TÜM gün / saat kalemleridir: normal çalışma, hafta tatili, " +
            "resmî tatil, izinler, rapor (birim GÜN) ve fazla mesai türleri (birim SAAT). Katsayı ücretin çarpanıdır: " +
            "%50 fazla mesai = 1,5; çalışılan resmî tatil = 1 (ek bir günlük ücret). " +
            "Varsayılan aylık değerler Bordro Parametreleri → Mesailer sekmesinde.", 14, IkUi.Y(6), 820, 56));
        return zemin;
    }

    protected override void Yukle()
    {
        IkUi.Doldur(_tur, IkTanimServis.MesaiTurleri, _x.Tur);
        IkUi.Doldur(_birim, IkTanimServis.MesaiBirimleri, _x.Birim);
        _ucr.Checked = _x.Ucretli;
        _kod.Text = _x.Kodu; _ad.Text = _x.Adi; _kat.Text = IkBtUi.Sayi(_x.Katsayi, 4);
        // A Sira of 0 or less shows as an empty box, and an empty box parses back to 0, so "no
        // order" survives a load and save.
        _muh.Text = _x.MuhHesapKodu; _sira.Text = _x.Sira > 0 ? _x.Sira.ToString() : ""; _ack.Text = _x.Aciklama;
        _sgk.Checked = _x.SgkTabi; _gv.Checked = _x.GvTabi; _dv.Checked = _x.DvTabi;
        if (_x.MerkezId > 0) DurumYaz("Merkezden geldi — muhasebe hesabı dışındaki değişiklikte merkez güncellemesi bu kaydı artık ezmez.");
    }

    protected override bool Kaydet()
    {
        if (_kod.Text.Trim().Length == 0) { Uyar("Kodu girin.", _kod); return false; }
        if (_ad.Text.Trim().Length == 0) { Uyar("Adı girin.", _ad); return false; }
        // Katsayı must be strictly positive: 0 or a negative value is rejected, while 1,5 for 50 %
        // overtime passes.
        if (IkBtUi.Oku(_kat) <= 0m) { Uyar("Katsayı sıfırdan büyük olmalı.", _kat); return false; }
        // The TryParse result is ignored, so a failed parse leaves sira at 0. Text "abc" or an
        // out-of-range "40000" both save as 0, which Yukle then shows as an empty box.
        short.TryParse(_sira.Text.Trim(), out var sira);
        _x.Kodu = _kod.Text; _x.Adi = _ad.Text; _x.Tur = IkUi.Id(_tur);
        _x.Katsayi = IkBtUi.Oku(_kat); _x.MuhHesapKodu = _muh.Text; _x.Sira = sira; _x.Aciklama = _ack.Text;
        _x.SgkTabi = _sgk.Checked; _x.GvTabi = _gv.Checked; _x.DvTabi = _dv.Checked;
        _x.Birim = IkUi.Id(_birim); _x.Ucretli = _ucr.Checked;
        IkTanimServis.MesaiKaydet(_x);
        return true;
    }
}

/// <summary>
/// Ek ödeme / kesinti tanımları.
/// </summary>
public sealed class IkEkOdemeListForm : IkMerkezliListForm<IkEkOdemeTanim>
{
    protected override string EkranBaslik => "Ek Ödeme / Kesinti Tanımları";
    protected override string SenkronAd => "EKODEME";
    protected override string Tablo => "IK_EKODEME_TANIM";
    protected override string IdKolon => "IK_EKODEME_TANIMID";

    protected override void KolonlariKur()
    {
        // The twelve columns match, in order, the twelve values that SatirDegerleri builds.
        Kol("kod", "Kodu", 7); Kol("ad", "Adı", 18);
        Kol("tur", "Türü", 7);
        Kol("hs", "Brüt/Net", 5);
        Kol("hes", "Hesaplama", 13);
        Kol("sgk", "SGK", 3, DataGridViewContentAlignment.MiddleCenter);
        Kol("gv", "GV", 3, DataGridViewContentAlignment.MiddleCenter);
        Kol("dv", "DV", 3, DataGridViewContentAlignment.MiddleCenter);
        Kol("ist", "İstisna", 8);
        // Default amounts are shown with two decimals.
        Kol("tutar", "Varsayılan", 7, DataGridViewContentAlignment.MiddleRight, fmt: "N2");
        Kol("muh", "Muhasebe Hesabı", 8);
        Kol("kaynak", "Kaynak", 8);
    }

    /// <summary>
    /// Records are returned for the chosen status only, with no search filtering in this method.
    /// </summary>
    protected override IEnumerable<IkEkOdemeTanim> Getir(GridSorgu sorgu) => IkTanimServis.EkOdemeler(sorgu.Durum);

    /// <summary>
    /// Type, gross/net form and calculation method are stored as ids and turned into names through
    /// IkSabit.Ad. An IstisnaTuru of 0 or less gives a blank cell instead of a lookup.
    /// </summary>
    protected override object[] SatirDegerleri(IkEkOdemeTanim x) => new object[]
    {
        x.Kodu, x.Adi,
        IkSabit.Ad(IkTanimServis.EkOdemeTurleri, x.Tur), IkSabit.Ad(IkTanimServis.HesapSekilleri, x.HesapSekli),
        IkSabit.Ad(IkTanimServis.HesaplamaTurleri, x.Hesaplama),
        IkBtUi.EvetHayir(x.SgkTabi), IkBtUi.EvetHayir(x.GvTabi), IkBtUi.EvetHayir(x.DvTabi),
        x.IstisnaTuru > 0 ? IkSabit.Ad(IkTanimServis.IstisnaTurleri, x.IstisnaTuru) : "",
        x.VarsayilanTutar, x.MuhHesapKodu, x.Kaynak
    };

    /// <summary>
    /// Only the "tur" column is coloured here: a cell reading exactly "Kesinti" gets
    /// UiTema.Tehlike, and any other type name gets green (22, 163, 74). Every other column falls
    /// back to the base colouring. The test compares the displayed name, so it depends on the text
    /// IkSabit.Ad returns for the deduction type.
    /// </summary>
    protected override Color? HucreRengi(string kolonAd, string metin)
        => kolonAd == "tur"
            ? (metin == "Kesinti" ? UiTema.Tehlike : Color.FromArgb(22, 163, 74))
            : base.HucreRengi(kolonAd, metin);

    /// <summary>
    /// The card opens on a new record, and the grid reloads only after an OK result.
    /// </summary>
    protected override void YeniEkle()
    {
        using var k = new IkEkOdemeKartForm(new IkEkOdemeTanim());
        if (k.ShowDialog(this) == DialogResult.OK) Yenile();
    }

    /// <summary>
    /// Editing works on the row's own object, so a saved change appears after Yenile.
    /// </summary>
    protected override void Duzenle(IkEkOdemeTanim x)
    {
        using var k = new IkEkOdemeKartForm(x);
        if (k.ShowDialog(this) == DialogResult.OK) Yenile();
    }

    /// <summary>
    /// The delete step names the record as "Kodu - Adi" and runs IkTanimServis.EkOdemeSil through
    /// SilOrtak.
    /// </summary>
    protected override void SilKaydi(IkEkOdemeTanim x)
        => SilOrtak(x, x.Kodu + " - " + x.Adi, IkTanimServis.EkOdemeSil);
}
