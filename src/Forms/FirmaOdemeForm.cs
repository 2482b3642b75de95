/*
 * Records a new licence payment for a firm, or edits an existing one, and shows the firm's
 * resulting licence end date. The constructor sets default period dates from the firm's current
 * end date. Yukle fills the payment-method list and, when editing, overwrites those defaults with
 * the stored record. Kaydet checks the amount and the period order, passes everything to
 * BayiServis.OdemeKaydet, and shows the end date that call returns.
 */
using ElmeMex.Masaustu.Auth;
using ElmeMex.Masaustu.Satis;

namespace ElmeMex.Masaustu.Forms;

/// <summary>CyvoDor S49 — firma lisans ödemesi kaydı (yeni veya düzeltme).
/// Dönem Sonu girilirse firmanın lisans bitişi o tarihe ileri taşınır.</summary>
public sealed class FirmaOdemeForm : BaseKartForm
{
    private readonly int _firmaId;
    private readonly string _firmaAd;
    private readonly int _odemeId;                // 0 = yeni, >0 = düzelt
    private readonly FirmaOdeme? _duzelt;

    protected override string EkranBaslik => _odemeId <= 0 ? "Lisans Ödemesi" : "Lisans Ödemesi — Düzelt";

    /// <summary>
    /// Only the two period pickers show a checkbox; clearing it is how the user leaves a period
    /// date empty, and Kaydet then sends null.
    /// </summary>
    private readonly DateTimePicker _tarih = Picker(false);
    private readonly DateTimePicker _donem1 = Picker(true);   // isteğe bağlı
    private readonly DateTimePicker _donem2 = Picker(true);   // isteğe bağlı
    private readonly TextBox _tutar = Kutu(160);
    private readonly ComboBox _sekli = Combo(160);
    private readonly TextBox _alan = Kutu(220);
    private readonly TextBox _aciklama = Kutu(560);

    /// <summary>mevcutBitis: firmanın şu anki bitiş tarihi (varsayılan dönem başı için) — bugünden geri gelmez.</summary>
    public FirmaOdemeForm(int firmaId, string firmaAd, DateTime? mevcutBitis, FirmaOdeme? duzelt = null)
    {
        _firmaId = firmaId;
        _firmaAd = firmaAd;
        _duzelt = duzelt;
        _odemeId = duzelt?.OdemeId ?? 0;

        ClientSize = new Size(760, 400);
        // Varsayılan dönem: bugünden (lisans sona ermişse) veya sonrasından bir yıllık
        var baslangic = mevcutBitis is { } bitis && bitis >= DateTime.Today ? bitis.AddDays(1) : DateTime.Today;
        _donem1.Value = baslangic;
        _donem2.Value = baslangic.AddYears(1);
        _tutar.BackColor = Color.FromArgb(233, 250, 233);
    }

    protected override Control Govde()
    {
        // Rows are 40 pixels apart from a top offset of 30, so row 3 (Açıklama) sits at 150.
        int Y(int i) => 30 + i * 40;

        var grup = new GroupBox
        {
            Dock = DockStyle.Fill, Text = _firmaAd,
            Font = new Font("Segoe UI", 9.5f, FontStyle.Bold), Padding = new Padding(10), BackColor = UiTema.Panel,
            Controls = { Etiket("Ödeme Tarihi", 20, Y(0)) }
        };
        Yerlestir(grup, _tarih, 170, Y(0));
        grup.Controls.Add(Etiket("Tutar (TL)", 400, Y(0))); Yerlestir(grup, _tutar, 540, Y(0));

        grup.Controls.Add(Etiket("Dönem Başlangıcı", 20, Y(1))); Yerlestir(grup, _donem1, 170, Y(1));
        grup.Controls.Add(Etiket("Dönem Sonu", 400, Y(1))); Yerlestir(grup, _donem2, 540, Y(1));

        grup.Controls.Add(Etiket("Ödeme Şekli", 20, Y(2))); Yerlestir(grup, _sekli, 170, Y(2));
        grup.Controls.Add(Etiket("Ödemeyi Alan", 400, Y(2))); Yerlestir(grup, _alan, 540, Y(2));

        grup.Controls.Add(Etiket("Açıklama", 20, Y(3))); Yerlestir(grup, _aciklama, 170, Y(3));
        return grup;
    }

    protected override void Yukle()
    {
        // Kaydet falls back to "NAKİT" when nothing is selected, so the fallback matches the first
        // item here.
        _sekli.Items.AddRange(new object[] { "NAKİT", "HAVALE", "KART", "DİĞER" });
        _sekli.SelectedIndex = 0;
        // Defaults to the signed-in user's name, or empty when no user is set; an edit overwrites
        // it below.
        _alan.Text = Oturum.Kullanici?.AdSoyad ?? "";

        if (_duzelt is { } d)
        {
            _tarih.Value = d.OdemeTarihi;
            // Ata clears the checkbox when the stored period date is null, so a re-save keeps it
            // null.
            Ata(_donem1, d.Donem1);
            Ata(_donem2, d.Donem2);
            _tutar.Text = d.Tutar.ToString("0.##", Tr);
            // A stored method that is not in the list leaves the first item selected, which would
            // save it as "NAKİT".
            if (_sekli.Items.Contains(d.OdemeSekli)) _sekli.SelectedItem = d.OdemeSekli;
            _alan.Text = d.AlanAdi;
            _aciklama.Text = d.Aciklama;
        }
        DurumYaz("Dönem sonu girilirse lisans bitişi o tarihe İLERİ taşınır (geri çekilmez).");
    }

    protected override bool Kaydet()
    {
        // Parsing uses the same Tr format provider used to display the amount when editing, so a
        // loaded value parses back; zero and negative amounts are rejected.
        if (!decimal.TryParse(_tutar.Text.Trim(), System.Globalization.NumberStyles.Number, Tr, out var tutar) || tutar <= 0)
        { Uyar("Geçerli bir tutar girin.", _tutar); return false; }

        // Time parts are dropped, and an unchecked picker yields null whatever its Value.
        DateTime? donem1 = _donem1.Checked ? _donem1.Value.Date : null;
        DateTime? donem2 = _donem2.Checked ? _donem2.Value.Date : null;
        // Order is checked only when both dates are given; equal start and end dates are accepted.
        if (donem1 is { } a && donem2 is { } b && b < a)
        { Uyar("Dönem sonu dönem başından önce olamaz.", _donem2); return false; }

        // _odemeId is 0 for a new payment and the stored id when editing; the call returns the
        // firm's end date, and null is shown as "Süresiz".
        var yeniBitis = BayiServis.OdemeKaydet(_odemeId, _firmaId, _tarih.Value.Date, donem1, donem2,
            tutar, _sekli.SelectedItem?.ToString() ?? "NAKİT", _alan.Text.Trim(), _aciklama.Text.Trim());

        Mesaj.Goster(this, $"Ödeme kaydedildi: {tutar.ToString("N2", Tr)} TL.\nFirmanın lisans bitişi: {yeniBitis?.ToString("dd.MM.yyyy") ?? "Süresiz"}",
            "CyvoDor", MessageBoxButtons.OK, MessageBoxIcon.Information);
        return true;
    }

    /// <summary>
    /// Checked is set before Value; for a null date the picker keeps its earlier Value and is only
    /// unchecked.
    /// </summary>
    private static void Ata(DateTimePicker p, DateTime? t) { p.Checked = t is not null; if (t is { } v) p.Value = v; }
    /// <summary>
    /// Every picker starts checked with today's date, so the optional period fields are filled
    /// unless the user clears them.
    /// </summary>
    private static DateTimePicker Picker(bool secimli) => new()
    { Format = DateTimePickerFormat.Short, ShowCheckBox = secimli, Checked = true, Value = DateTime.Today, Width = 160, Font = new Font("Segoe UI", 10f) };
    private static Label Etiket(string t, int x, int y) => new()
    { Text = t, AutoSize = true, Location = new Point(x, y + 4), Font = new Font("Segoe UI", 9.5f), ForeColor = UiTema.Metin };
    private static void Yerlestir(Control kap, Control c, int x, int y) { c.Location = new Point(x, y); kap.Controls.Add(c); }
    private static TextBox Kutu(int w) => new() { Size = new Size(w, 26), BorderStyle = BorderStyle.FixedSingle, Font = new Font("Segoe UI", 10f), BackColor = UiTema.KutuZemin };
    private static ComboBox Combo(int w) => new() { Size = new Size(w, 26), DropDownStyle = ComboBoxStyle.DropDownList, Font = new Font("Segoe UI", 10f) };
}
