/*
 * Lists personnel advances for a chosen year and edits them on a card. Each refresh fetches the
 * year's advances from IkBordroServis, filters them by the search text and maps each one to the
 * grid columns in declaration order. Add and edit open IkAvansKartForm on an IkAvans object, which
 * the card validates, fills and passes to AvansKaydet. The list reloads only when the card returns
 * OK.
 */
using System.Windows.Forms;
using ElmeMex.Masaustu.Common;
using ElmeMex.Masaustu.IK;

namespace ElmeMex.Masaustu.Forms;

/// <summary>Personel avansları — verilen avansın taksitli mahsubu listede kalan sütununda izlenir.</summary>
public sealed class IkAvansListForm : BaseListForm<IkAvans>
{
    private readonly ComboBox _yil = IkDonemUi.Yil();
    private readonly IkYetki _y = IkYetki.Al();

    protected override string EkranBaslik => "Personel Avansları";
    protected override bool EkleVar => true;
    protected override bool DuzeltVar => true;
    protected override bool SilVar => true;
    protected override bool DurumSekmeleriVar => false;
    protected override string AramaIpucu => "Personel, sicil no, açıklama…";
    protected override string LogKaynak => "IK_AVANS";
    protected override int LogKayitId(IkAvans x) => x.Id;

    protected override Control UstFiltreBar()
    {
        var bar = new FlowLayoutPanel
        {
            Dock = DockStyle.Top, Height = 44, Padding = new Padding(8, 4, 8, 0),
            BackColor = UiTema.Panel, WrapContents = false
        };
        _yil.Items.Add("Tümü");
        // After the "Tümü" entry, adds seven years, from next year down to five years back.
        for (int y = DateTime.Today.Year + 1; y >= DateTime.Today.Year - 5; y--) _yil.Items.Add(y);
        // The boxed current year matches its item and becomes the default. It is set before the
        // handler below is attached, so setup triggers no refresh.
        _yil.SelectedItem = DateTime.Today.Year;
        _yil.SelectedIndexChanged += (_, _) => Yenile();
        bar.Controls.Add(SpaUi.BarEtiket("Yıl:"));
        bar.Controls.Add(_yil);
        bar.Controls.Add(_y.UcretGor
            ? (Control)new Label
            {
                Text = "Avans, seçilen “ilk mahsup ayı”ndan itibaren taksit sayısı kadar ayın bordrosundan düşülür.",
                AutoSize = true, ForeColor = UiTema.MetinSoluk, Font = new Font("Segoe UI", 9F),
                Margin = new Padding(14, 11, 0, 0)
            }
            : IkDonemUi.UcretYok());
        return bar;
    }

    protected override void KolonlariKur()
    {
        Kol("tarih",   "Tarih",               8, DataGridViewContentAlignment.MiddleCenter);
        Kol("sicil",   "Sicil",               6);
        Kol("ad",      "Personel",           15);
        Kol("tutar",   "Tutar",               9, DataGridViewContentAlignment.MiddleRight, "N2");
        Kol("sekil",   "Ödeme Şekli",         8);
        Kol("taksit",  "Taksit",              5, DataGridViewContentAlignment.MiddleRight, "0");
        Kol("mahsup",  "İlk Mahsup",          8, DataGridViewContentAlignment.MiddleCenter);
        Kol("dusulen", "Bordrodan Düşülen",   9, DataGridViewContentAlignment.MiddleRight, "N2");
        Kol("kalan",   "Kalan",               9, DataGridViewContentAlignment.MiddleRight, "N2");
        Kol("ack",     "Açıklama",           16);
    }

    protected override IEnumerable<IkAvans> Getir(GridSorgu sorgu)
    {
        // Without pay permission, no amounts are fetched or shown.
        if (!_y.UcretGor) return [];
        // The "Tümü" entry is a string rather than an int, so choosing it passes 0 as the year.
        int yil = _yil.SelectedItem is int y ? y : 0;
        var liste = IkBordroServis.Avanslar(yil, false);
        string q = sorgu.Arama.Trim();
        // A whitespace-only search keeps the full list. Name and description match
        // case-insensitively in the current culture, while the sicil number uses the
        // case-sensitive Contains.
        return q.Length == 0 ? liste : liste.Where(x =>
            x.PersonelAdi.Contains(q, StringComparison.CurrentCultureIgnoreCase)
            || x.SicilNo.Contains(q) || x.Aciklama.Contains(q, StringComparison.CurrentCultureIgnoreCase));
    }

    /// <summary>
    /// The order must match the columns set in KolonlariKur. The first deduction period prints as a
    /// two-digit month, a dot and the year, e.g. month 3 gives "03." followed by the year.
    /// </summary>
    protected override object[] SatirDegerleri(IkAvans x) =>
        [IkUi.T(x.Tarih), x.SicilNo, x.PersonelAdi, x.Tutar, x.OdemeSekliAdi, (decimal)x.Taksit,
         $"{x.MahsupAy:00}.{x.MahsupYil}", x.Mahsup, x.Kalan, x.Aciklama];

    /// <summary>
    /// The check works on the formatted cell text, so only a remaining amount other than empty or
    /// "0,00" is painted amber, e.g. "1.250,00". Returning null keeps the default color.
    /// </summary>
    protected override Color? HucreRengi(string kolonAd, string metin) =>
        kolonAd == "kalan" && metin is not ("" or "0,00") ? Color.FromArgb(0xD9, 0x77, 0x06) : null;

    protected override string OzetMetni(IReadOnlyList<IkAvans> k) => _y.UcretGor
        ? $"{k.Count} avans  ·  toplam {k.Sum(x => x.Tutar):N2}  ·  kalan {k.Sum(x => x.Kalan):N2}"
        : "Ücret yetkisi yok";

    protected override void YeniEkle()
    {
        using var f = new IkAvansKartForm(new IkAvans());
        if (f.ShowDialog(this) == DialogResult.OK) Yenile();
    }

    protected override void Duzenle(IkAvans x)
    {
        using var f = new IkAvansKartForm(x);
        if (f.ShowDialog(this) == DialogResult.OK) Yenile();
    }

    protected override void SilKaydi(IkAvans x)
    {
        if (!Mesaj.Onay(this, $"{x.PersonelAdi} — {x.Tarih:dd.MM.yyyy} {x.Tutar:N2} avans silinsin mi?",
                "CyvoDor"))
            return;
        // If the service fails, its message is shown and the list is not reloaded.
        try { IkBordroServis.AvansSil(x); Yenile(); }
        catch (Exception ex) { Bilgi(ex.Message); }
    }
}

/// <summary>
/// Edit card for one advance. It loads the given IkAvans and previews the monthly deduction as the
/// amount and count are typed. On save it writes the validated input back into that same object
/// before sending it to AvansKaydet.
/// </summary>
public sealed class IkAvansKartForm : BaseKartForm
{
    private readonly IkAvans _x;
    protected override string EkranBaslik =>
        _x.Id == 0 ? "Yeni Avans" : "Avans — " + _x.PersonelAdi;

    private readonly ComboBox _per = IkUi.Combo(330), _sekil = IkUi.Combo(200), _myil = IkUi.Combo(90), _may = IkUi.Combo(140);
    private readonly DateTimePicker _tarih = IkUi.Tarih();
    private readonly TextBox _tutar = IkBtUi.SayiKutu(140), _taksit = IkBtUi.SayiKutu(70), _ack = IkUi.Kutu(330);
    private readonly Label _plan = new()
        { AutoSize = false, ForeColor = UiTema.MetinSoluk, Font = new Font("Segoe UI", 9F) };

    public IkAvansKartForm(IkAvans x)
    {
        _x = x;
        ClientSize = new Size(560, 430);
    }

    protected override Control Govde()
    {
        var govde = new Panel { Dock = DockStyle.Fill, BackColor = UiTema.Panel, Padding = new Padding(4) };
        IkUi.Alan(govde, 0, 0, "Personel", _per);
        IkUi.Alan(govde, 0, 1, "Tarih", _tarih);
        IkUi.Alan(govde, 0, 2, "Tutar", _tutar);
        IkUi.Alan(govde, 0, 3, "Ödeme Şekli", _sekil);
        IkUi.Alan(govde, 0, 4, "Taksit Sayısı", _taksit);
        IkUi.Alan(govde, 0, 5, "İlk Mahsup Yılı", _myil);
        IkUi.Alan(govde, 0, 6, "İlk Mahsup Ayı", _may);
        IkUi.Alan(govde, 0, 7, "Açıklama", _ack);

        _plan.Location = new Point(150, IkUi.Y(8) + 4);
        _plan.Size = new Size(380, 40);
        govde.Controls.Add(_plan);

        foreach (Control k in new Control[] { _tutar, _taksit })
            k.TextChanged += (_, _) => PlanYaz();
        return govde;
    }

    private void PlanYaz()
    {
        decimal tutar = IkBtUi.Oku(_tutar);
        // Counts below 1 become 1, so the division never hits zero. The cast truncates fractions,
        // e.g. 2.7 becomes 2.
        int t = (int)Math.Max(1, IkBtUi.Oku(_taksit));
        // With no positive amount the preview is cleared. Otherwise the monthly share is rounded
        // to two places away from zero, e.g. 1000 over 3 installments shows 333.33 per month.
        _plan.Text = tutar <= 0 ? ""
            : $"Her ay {Math.Round(tutar / t, 2, MidpointRounding.AwayFromZero).ToString("N2", IkUi.Tr)} TL × {t} ay bordrodan düşülür.";
    }

    protected override void Yukle()
    {
        IkUi.Doldur(_per, IkServis.PersonelKisaListe(0), _x.PersonelId, bos: true);
        IkUi.Doldur(_sekil, IkBordroServis.OdemeSekilleri, _x.OdemeSekli);
        // Clamping stops an out-of-range stored month from breaking the DateTime constructor, e.g.
        // 0 becomes January.
        IkDonemUi.Doldur(_myil, _may, new DateTime(_x.MahsupYil, Math.Clamp(_x.MahsupAy, 1, 12), 1));
        EmlakUi.TarihYaz(_tarih, _x.Tarih);
        _tutar.Text = IkBtUi.Sayi(_x.Tutar, 2);
        _taksit.Text = _x.Taksit.ToString();
        _ack.Text = _x.Aciklama;
        PlanYaz();
        // Shows the amount payroll has already deducted from this advance, when there is any.
        if (_x.Mahsup != 0) DurumYaz($"Bu avanstan bordroda {_x.Mahsup:N2} düşülmüş.");
    }

    protected override bool Kaydet()
    {
        // Both checks run before any field is written, so rejected input leaves the object
        // unchanged.
        if (IkUi.Id(_per) <= 0) { Uyar("Personel seçin.", _per); return false; }
        decimal tutar = IkBtUi.Oku(_tutar);
        if (tutar <= 0) { Uyar("Tutar girin.", _tutar); return false; }

        _x.PersonelId = IkUi.Id(_per);
        _x.PersonelAdi = IkUi.Ad(_per);
        _x.Tarih = EmlakUi.TarihOku(_tarih) ?? DateTime.Today;
        _x.Tutar = tutar;
        _x.OdemeSekli = Math.Max(1, IkUi.Id(_sekil));
        // The installment count gets the same minimum of 1 and the same truncation as the preview.
        _x.Taksit = (int)Math.Max(1, IkBtUi.Oku(_taksit));
        _x.MahsupYil = IkDonemUi.YilDeger(_myil);
        _x.MahsupAy = IkDonemUi.AyDeger(_may);
        _x.Aciklama = _ack.Text;
        try { IkBordroServis.AvansKaydet(_x); return true; }
        catch (Exception ex) { Uyar(ex.Message, _tutar); return false; }
    }
}
