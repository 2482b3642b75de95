/*
 * Builds the HR desktop screens for SGK workplaces and departments, plus the shared IkUi helpers
 * they draw on for two-column field layout, id/name combo boxes, date and amount text, read-only
 * grids and button strips. Each list form asks IkServis for records in the chosen state and
 * filters them by the search text. Adding or editing opens a card form modally, and the list
 * refreshes only when that dialog returns OK. The workplace card's Yukle fills its combo boxes
 * before the text fields, and Kaydet checks the input and then passes a new IkIsyeri to IkServis.
 */
using System.Data;
using ElmeMex.Masaustu.Common;
using ElmeMex.Masaustu.IK;

namespace ElmeMex.Masaustu.Forms;

/// <summary>Tüm IK ekranlarının paylaştığı düzen ve açılır kutu yardımcıları.</summary>
internal static class IkUi
{
    /// <summary>
    /// Turkish culture used by N2, so 1234.5 becomes "1.234,50" with a dot for thousands and a
    /// comma for decimals.
    /// </summary>
    public static readonly System.Globalization.CultureInfo Tr = System.Globalization.CultureInfo.GetCultureInfo("tr-TR");

    /// <summary>Açılır kutuda “hiçbiri” anlamında ayrılmış seçenek adı.</summary>
    public const string Secilmedi = "— seçilmedi —";

    /// <summary>
    /// E1/K1 are the label and input x positions of the left column, and E2/K2 those of the right
    /// column.
    /// </summary>
    public const int E1 = 14, K1 = 150;
    public const int E2 = 430, K2 = 566;
    /// <summary>
    /// Rows are 34 pixels apart, starting at E1 as the top margin, so row 3 sits at 14 + 3*34 =
    /// 116.
    /// </summary>
    public const int Genislik = 260; public static int Y(int satir) => E1 + satir * 34;

    /// <summary>Etiketi ve kutucuğu iki kolonlu düzende yerleştirir; w=0 ise kutucuğun genişliğine dokunulmaz.</summary>
    public static void Alan(Control kap, int kolon, int satir, string etiket, Control c, int w = Genislik)
    {
        // Column 0 takes the left pair, and any other value takes the right pair.
        int x1 = kolon == 0 ? E1 : E2, x2 = kolon == 0 ? K1 : K2;
        if (w > 0) c.Width = w;
        EmlakUi.Alan(kap, etiket, x1, c, x2, Y(satir));
    }

    public static TabPage Sekme(string baslik) => new(baslik) { BackColor = UiTema.Panel, Padding = new Padding(6) };

    public static TextBox Kutu(int w = Genislik) => UretimUi.Kutu(w);
    /// <summary>
    /// Multi-line box with a vertical scrollbar; the height h lets it span more than one 34-pixel
    /// row.
    /// </summary>
    public static TextBox CokSatir(int w, int h)
    {
        var t = UretimUi.Kutu(w); t.Multiline = true; t.Height = h; t.ScrollBars = ScrollBars.Vertical; return t;
    }
    public static ComboBox Combo(int w = Genislik) => UretimUi.Combo(w);

    /// <summary>
    /// The option list is loaded from IkServis by type name each time a combo is built.
    /// </summary>
    public static ComboBox Secenek(string tip, int w = Genislik) => EmlakUi.SecenekCombo(w, IkServis.Secenekler(tip));

    public static ComboBox Secenek(IEnumerable<string> liste, int w = Genislik) => EmlakUi.SecenekCombo(w, liste);
    public static DateTimePicker Tarih(bool bosOlabilir = true) => EmlakUi.TarihKutu(bosOlabilir);
    public static CheckBox Kutucuk(string metin) => new() { Text = metin, AutoSize = true, ForeColor = UiTema.Metin };

    // ---------- Değerli açılır kutu (id + ad) ----------

    public sealed record Secim(int Id, string Ad)
    {
        /// <summary>
        /// The combo box shows Ad, while the Id stays on the item for Id() to read back.
        /// </summary>
        public override string ToString() => Ad;
    }

    /// <summary>Açılır kutuyu (id,ad) çiftleriyle doldurur; bos ise başa "seçilmedi" satırı eklenir.</summary>
    public static void Doldur(ComboBox cb, IEnumerable<(int Id, string Ad)> liste, int secili = 0, bool bos = true)
    {
        // BeginUpdate/EndUpdate hold off redraws until every item is added, and Clear makes a
        // refill replace the old list.
        cb.BeginUpdate(); cb.Items.Clear();
        // The placeholder uses id 0, which Id() and Ad() both treat as no selection.
        if (bos) cb.Items.Add(new Secim(0, Secilmedi));
        foreach (var (id, ad) in liste) cb.Items.Add(new Secim(id, ad));
        // Selection runs after EndUpdate so it applies to the finished list.
        cb.EndUpdate(); Sec(cb, secili);
    }

    public static void Sec(ComboBox cb, int id)
    {
        // The first item with a matching Id wins if ids repeat.
        foreach (var o in cb.Items) if (o is Secim s && s.Id == id) { cb.SelectedItem = o; return; }
        // If the id is missing it falls back to the first item, which is the placeholder when bos
        // is true, or to -1 when the list is empty; for example secili=7 with no such item selects
        // index 0.
        cb.SelectedIndex = cb.Items.Count > 0 ? 0 : -1;
    }

    /// <summary>
    /// Returns 0 for the placeholder, for no selection, or for an item that is not a Secim.
    /// </summary>
    public static int Id(ComboBox cb) => (cb.SelectedItem as Secim)?.Id ?? 0;
    /// <summary>
    /// Only a positive Id gives a name, so the placeholder text never reaches saved data.
    /// </summary>
    public static string Ad(ComboBox cb) => cb.SelectedItem is Secim { Id: > 0 } s ? s.Ad : "";

    /// <summary>Sabit (int Id, string Ad) diziler için kolaylık aşırı yükleme.</summary>
    public static void Doldur(ComboBox cb, (int Id, string Ad)[] sabit, int secili = 0) => Doldur(cb, sabit.Select(x => (x.Id, x.Ad)), secili, bos: false);

    /// <summary>
    /// Null dates and years up to 1900 (such as DateTime.MinValue) print as an empty string; other
    /// dates print as dd.MM.yyyy.
    /// </summary>
    public static string T(DateTime? t) => t is { Year: > 1900 } d ? d.ToString("dd.MM.yyyy") : "";
    public static string N2(decimal d) => d.ToString("N2", Tr);

    /// <summary>
    /// Fixed-size label, so long hint text wraps inside w by h instead of growing.
    /// </summary>
    public static Label Not(string metin, int x, int y, int w, int h = 34) => new() { Text = metin, AutoSize = false, Location = new Point(x, y), Size = new Size(w, h), ForeColor = UiTema.MetinSoluk, Font = new Font("Segoe UI", 8.5f) };

    public static DataGridView Izgara()
    {
        var g = new DataGridView { Dock = DockStyle.Fill };
        // The grid only displays data: no editing, no user row adding or deleting, and a single
        // full-row selection.
        UiTema.IzgaraStil(g); g.ReadOnly = true; g.AllowUserToAddRows = false; g.AllowUserToDeleteRows = false;
        g.SelectionMode = DataGridViewSelectionMode.FullRowSelect; g.MultiSelect = false;
        g.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill; return g;
    }

    public static void Kolon(DataGridView g, string ad, string baslik, int agirlik, DataGridViewContentAlignment hiz = DataGridViewContentAlignment.MiddleLeft)
    {
        // With the Fill auto-size mode, FillWeight is a relative share of the width; sorting by
        // header click is turned off.
        int i = g.Columns.Add(ad, baslik); g.Columns[i].FillWeight = agirlik;
        g.Columns[i].DefaultCellStyle.Alignment = hiz; g.Columns[i].SortMode = DataGridViewColumnSortMode.NotSortable;
    }

    public static FlowLayoutPanel Serit(params (string Metin, Color Renk, Action Tikla)[] butonlar)
    {
        var p = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 42, Padding = new Padding(0, 2, 0, 4), BackColor = UiTema.Panel, WrapContents = false };
        foreach (var (m, r, tikla) in butonlar)
        {
            // Width is max(96, length*9+24), so a 6-letter caption gets 96 and a 12-letter one
            // gets 132.
            var b = new PosButton { Text = m, Renk = r, Size = new Size(Math.Max(96, m.Length * 9 + 24), 32), Margin = new Padding(0, 0, 6, 0), Font = new Font("Segoe UI", 9.5f, FontStyle.Bold) };
            // Each button calls the action from its own tuple.
            b.Click += (_, _) => tikla();
            p.Controls.Add(b);
        }
        return p;
    }

    /// <summary>
    /// Null gives normal text, negative gives the danger color, 0 to 30 days amber, and more than
    /// 30 green; for example 15 is amber.
    /// </summary>
    public static Color KalanGunRengi(int? kalan) => kalan is null ? UiTema.Metin : kalan < 0 ? UiTema.Tehlike : kalan <= 30 ? Color.FromArgb(217, 119, 6) : Color.FromArgb(22, 163, 74);
}

// -----------------------------------------------------------------------------------------
//  1) SGK işyerleri
// -----------------------------------------------------------------------------------------
public sealed class IkIsyeriListForm : BaseListForm<IkIsyeri>
{
    /// <summary>
    /// These overrides tell the base list which buttons to show and which table and id column to
    /// use for logging and undo.
    /// </summary>
    protected override string EkranBaslik => "SGK İşyerleri";
    protected override bool EkleVar => true;
    protected override bool DuzeltVar => true;
    protected override bool SilVar => true;
    protected override bool BelgeVar => false;
    protected override string LogKaynak => "IK_ISYERI";
    protected override int LogKayitId(IkIsyeri x) => x.Id;
    protected override (string, string)? GeriAlHedef => ("IK_ISYERI", "IK_ISYERIID");

    protected override void KolonlariKur()
    {
        // Column order here must match the value order in SatirDegerleri.
        Kol("ad", "İşyeri Adı", 22); Kol("sicil", "SGK Sicil No", 18); Kol("mud", "SGK Müdürlüğü", 14);
        Kol("ts", "Tehlike Sınıfı", 10); Kol("sube", "Şube", 12); Kol("il", "İl / İlçe", 12); Kol("vn", "Vergi No", 9);
        Kol("ps", "Personel", 7, DataGridViewContentAlignment.MiddleRight, "0");
    }

    protected override IEnumerable<IkIsyeri> Getir(GridSorgu sorgu)
    {
        var q = sorgu.Arama.Trim();
        // An empty trimmed query keeps every row; the name match ignores case under the current
        // culture, while the sicil match uses the default Contains.
        return IkServis.Isyerleri(sorgu.Durum).Where(x => q.Length == 0 || x.Adi.Contains(q, StringComparison.CurrentCultureIgnoreCase) || x.SgkSicilNo.Contains(q));
    }

    /// <summary>
    /// Il and Ilce are joined with " / " after dropping empty parts, so "Ankara" with an empty
    /// district shows just "Ankara"; the staff count is passed as decimal.
    /// </summary>
    protected override object[] SatirDegerleri(IkIsyeri x) => [x.Adi, x.SgkSicilNo, x.SgkMudurluk,
        IkSabit.Ad(IkSabit.TehlikeSiniflari, x.TehlikeSinifi), x.DepoAdi, string.Join(" / ", (new[] { x.Il, x.Ilce }).Where(s => s.Length > 0)),
        x.VergiNo, (decimal)x.PersonelSayisi];

    protected override void YeniEkle()
    {
        // A null record opens the card in new-record mode.
        using var f = new IkIsyeriKartForm(null); if (f.ShowDialog(this) == DialogResult.OK) Yenile();
    }

    protected override void Duzenle(IkIsyeri x)
    {
        using var f = new IkIsyeriKartForm(x); if (f.ShowDialog(this) == DialogResult.OK) Yenile();
    }

    protected override void SilKaydi(IkIsyeri x)
    {
        // Deleting is refused while the list is showing deleted records.
        if (SeciliDurum == KayitDurum.Silinen) { Bilgi("Bu kayıt zaten silinmiş."); return; }
        if (!Mesaj.Onay(this, "“" + x.Adi + "” silinsin mi?", "CyvoDor")) return;
        // A service error is shown as a message, and the list is refreshed only when the delete
        // succeeds.
        try { IkServis.IsyeriSil(x); Yenile(); }
        catch (Exception ex) { Bilgi(ex.Message); }
    }

    public IkIsyeriListForm()
    {}
}

public sealed class IkIsyeriKartForm : BaseKartForm
{
    /// <summary>
    /// Null means a new record; it sets the title and makes Kaydet send Id 0.
    /// </summary>
    private readonly IkIsyeri? _duzelt;
    protected override string EkranBaslik => _duzelt is null ? "Yeni SGK İşyeri" : "SGK İşyeri Düzelt";

    /// <summary>
    /// NACE is 120 wide, while Adres and Açıklama are 676 wide to span both columns.
    /// </summary>
    private readonly TextBox _ad = IkUi.Kutu(), _sicil = IkUi.Kutu(), _mud = IkUi.Kutu(), _nace = IkUi.Kutu(120),
        _vd = IkUi.Kutu(), _vn = IkUi.Kutu(), _il = IkUi.Kutu(), _ilce = IkUi.Kutu(), _tel = IkUi.Kutu(),
        _iv = IkUi.Kutu(), _adres = IkUi.CokSatir(676, 52), _ack = IkUi.Kutu(676);
    private readonly ComboBox _ts = IkUi.Combo(), _depo = IkUi.Combo();
    public IkIsyeriKartForm(IkIsyeri? duzelt) { _duzelt = duzelt; ClientSize = new Size(860, 450); }

    protected override Control Govde()
    {
        var k = new Panel { Dock = DockStyle.Fill, BackColor = UiTema.Panel, Padding = new Padding(4) };
        IkUi.Alan(k, 0, 0, "İşyeri Adı", _ad); IkUi.Alan(k, 1, 0, "SGK Sicil No", _sicil);
        IkUi.Alan(k, 0, 1, "SGK Müdürlüğü / SGM", _mud); IkUi.Alan(k, 1, 1, "Tehlike Sınıfı", _ts);
        // Width 0 keeps the NACE box at its own 120 pixels.
        IkUi.Alan(k, 0, 2, "NACE Kodu", _nace, 0); IkUi.Alan(k, 1, 2, "Şube (Depo)", _depo);
        IkUi.Alan(k, 0, 3, "Vergi Dairesi", _vd); IkUi.Alan(k, 1, 3, "Vergi No", _vn);
        IkUi.Alan(k, 0, 4, "İl", _il); IkUi.Alan(k, 1, 4, "İlçe", _ilce);
        IkUi.Alan(k, 0, 5, "Telefon", _tel); IkUi.Alan(k, 1, 5, "İşveren Vekili", _iv);
        // The 52-pixel address box takes rows 6 and 7, so Açıklama goes on row 8 and the note on
        // row 9.
        IkUi.Alan(k, 0, 6, "Adres", _adres, 0); IkUi.Alan(k, 0, 8, "Açıklama", _ack, 0);
        k.Controls.Add(IkUi.Not("Puantaj ve bordro SGK işyeri bazında ayrı hesaplanır. Tehlike sınıfı İSG eğitim süresi ve periyodik muayene aralığını belirler.", IkUi.E1, IkUi.Y(9), 820, 34));
        return k;
    }

    protected override void Yukle()
    {
        // A new record defaults to danger class id 1 and the branch placeholder 0.
        IkUi.Doldur(_ts, IkSabit.TehlikeSiniflari, _duzelt?.TehlikeSinifi ?? 1);
        IkUi.Doldur(_depo, IkServis.Depolar(), _duzelt?.DepoId ?? 0);
        // For a new record the text fields stay empty.
        if (_duzelt is not { } x) return;
        _ad.Text = x.Adi; _sicil.Text = x.SgkSicilNo; _mud.Text = x.SgkMudurluk; _nace.Text = x.NaceKodu;
        _vd.Text = x.VergiDairesi; _vn.Text = x.VergiNo; _il.Text = x.Il; _ilce.Text = x.Ilce; _tel.Text = x.Tel;
        _iv.Text = x.IsverenVekili; _adres.Text = x.Adres; _ack.Text = x.Aciklama;
    }

    protected override bool Kaydet()
    {
        // Uyar receives the name box along with the message.
        if (_ad.Text.Trim().Length == 0) { Uyar("İşyeri adını girin.", _ad); return false; }
        // Only letters and digits are counted, so spaces and dashes do not change the length
        // check.
        var sicil = new string(_sicil.Text.Where(char.IsLetterOrDigit).ToArray());
        // An empty sicil passes silently, and 20 or more characters pass without asking; "1234
        // 5678" counts as 8 and asks for confirmation.
        if (sicil.Length > 0 && sicil.Length < 20 &&
            !Mesaj.Onay(this, "SGK işyeri sicil numarası normalde 26 hanelidir. Yine de kaydedilsin mi?", "CyvoDor")) return false;
        // The sicil is saved as typed, not in its stripped form.
        IkServis.IsyeriKaydet(new IkIsyeri
        {
            Id = _duzelt?.Id ?? 0, Adi = _ad.Text, SgkSicilNo = _sicil.Text, SgkMudurluk = _mud.Text,
            TehlikeSinifi = IkUi.Id(_ts), NaceKodu = _nace.Text, DepoId = IkUi.Id(_depo),
            VergiDairesi = _vd.Text, VergiNo = _vn.Text, Il = _il.Text, Ilce = _ilce.Text, Tel = _tel.Text,
            IsverenVekili = _iv.Text, Adres = _adres.Text, Aciklama = _ack.Text
        });
        // Returns true only after IkServis.IsyeriKaydet returns, because exceptions from it are
        // not caught here.
        return true;
    }
}

// -----------------------------------------------------------------------------------------
//  2) Departmanlar
// -----------------------------------------------------------------------------------------
public sealed class IkDepartmanListForm : BaseListForm<IkDepartman>
{
    protected override string EkranBaslik => "Departmanlar";
    protected override bool EkleVar => true;
    protected override bool DuzeltVar => true;
    protected override bool SilVar => true;
    protected override bool BelgeVar => false;
    protected override string LogKaynak => "IK_DEPARTMAN";
    protected override int LogKayitId(IkDepartman x) => x.Id;
    protected override (string, string)? GeriAlHedef => ("IK_DEPARTMAN", "IK_DEPARTMANID");

    protected override void KolonlariKur()
    {
        // As in the workplace list, this order must match SatirDegerleri.
        Kol("kod", "Kodu", 8); Kol("ad", "Departman", 22); Kol("ust", "Üst Departman", 18); Kol("yon", "Yönetici", 18);
        Kol("gh", "Gider Hesabı", 10); Kol("ack", "Açıklama", 18);
        Kol("ps", "Personel", 7, DataGridViewContentAlignment.MiddleRight, "0");
    }

    protected override IEnumerable<IkDepartman> Getir(GridSorgu sorgu)
    {
        var q = sorgu.Arama.Trim();
        // Both name and code are matched without regard to case, under the current culture.
        return IkServis.Departmanlar(sorgu.Durum).Where(x => q.Length == 0 ||
            x.Adi.Contains(q, StringComparison.CurrentCultureIgnoreCase) || x.Kodu.Contains(q, StringComparison.CurrentCultureIgnoreCase));
    }

    protected override object[] SatirDegerleri(IkDepartman x) => [x.Kodu, x.Adi, x.UstAdi, x.YoneticiAdi, x.GiderHesapKodu, x.Aciklama, (decimal)x.PersonelSayisi];

    protected override void YeniEkle()
    {
        using var f = new IkDepartmanKartForm(null); if (f.ShowDialog(this) == DialogResult.OK) Yenile();
    }

    protected override void Duzenle(IkDepartman x)
    {
        using var f = new IkDepartmanKartForm(x); if (f.ShowDialog(this) == DialogResult.OK) Yenile();
    }

    protected override void SilKaydi(IkDepartman x)
    {
        // The same deleted-view guard, confirmation and error handling as the workplace list.
        if (SeciliDurum == KayitDurum.Silinen) { Bilgi("Bu kayıt zaten silinmiş."); return; }
        if (!Mesaj.Onay(this, "“" + x.Adi + "” silinsin mi?", "CyvoDor")) return;
        try { IkServis.DepartmanSil(x); Yenile(); }
        catch (Exception ex) { Bilgi(ex.Message); }
    }

    public IkDepartmanListForm()
    {}
}
