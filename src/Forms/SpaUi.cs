/*
 * Windows Forms screens for spa venues and spa staff, each with a list form and an add/edit card
 * form, plus shared picker and combo helpers. List forms get records from SpaServis filtered by
 * status, then apply an optional case-insensitive text search in memory, and turn each record into
 * a positional array of grid cell values. Adding or editing opens the matching card form as a
 * modal dialog, and the grid is refreshed only when the dialog returns OK. Card forms lay out
 * controls in Govde and fill combos and fields in Yukle. Kaydet checks that a name was entered,
 * then sends a freshly built object to SpaServis with Id 0 for a new record.
 */
using ElmeMex.Masaustu.Common;
using ElmeMex.Masaustu.Spa;

namespace ElmeMex.Masaustu.Forms;

/// <summary>Spa ekranları arasında ortak, tekrarlanan seçim/yardımcı parçaları.</summary>
internal static class SpaUi
{
    /// <summary>Zaman-sadece (HH:mm) yukarı/aşağı saat kutusu.</summary>
    public static DateTimePicker SaatKutu(bool bosOlabilir = true) => new()
    {
        Format = DateTimePickerFormat.Custom, CustomFormat = "HH:mm", ShowUpDown = true, Width = 95,
        Value = DateTime.Today.AddHours(9),
        ShowCheckBox = bosOlabilir, Checked = !bosOlabilir,
    };

    /// <summary>
    /// The time is added to today's date, so only the time part matters; a value always ticks the
    /// checkbox. For example, 21:00 becomes today at 21:00 with Checked true. A null on a picker
    /// without a checkbox changes nothing, so the previous time stays shown.
    /// </summary>
    public static void SaatYaz(DateTimePicker p, TimeSpan? t)
    {
        if (t.HasValue) { p.Value = DateTime.Today.Add(t.Value); p.Checked = true; }
        else if (p.ShowCheckBox) p.Checked = false;
    }

    /// <summary>
    /// Returns null only when the picker has a checkbox and it is cleared. A picker without a
    /// checkbox therefore always yields its time of day.
    /// </summary>
    public static TimeSpan? SaatOku(DateTimePicker p) =>
        (p.ShowCheckBox && !p.Checked) ? null : p.Value.TimeOfDay;

    /// <summary>
    /// Hands the service's currency list to the shared builder as a new List.
    /// </summary>
    public static ComboBox DovizCombo(int w) =>
        EmlakUi.DovizCombo(w, SpaServis.Dovizler.ToList());

    /// <summary>
    /// Maps the selection to a tri-state value for the callback: index 0 gives null (all sales), 1
    /// gives false (open) and 2 gives true (closed).
    /// </summary>
    public static ComboBox DurumCombo(Action<bool?> degisti)
    {
        var cb = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 150, Font = new Font("Segoe UI", 10f), Margin = new Padding(6, 6, 0, 0) };
        cb.Items.AddRange(new object[] { "Tüm Satışlar", "Açık Satışlar", "Kapanan (Biten)" });
        // The index is set before the handler is attached, so the callback is not invoked while
        // the combo is being built.
        cb.SelectedIndex = 0;
        cb.SelectedIndexChanged += (_, __) => degisti(cb.SelectedIndex == 1 ? false : cb.SelectedIndex == 2 ? true : (bool?)null);
        return cb;
    }

    public static Label BarEtiket(string t) =>
        new() { Text = t, AutoSize = true, ForeColor = UiTema.Metin, Font = new Font("Segoe UI", 9.5f, FontStyle.Bold), Margin = new Padding(12, 10, 0, 0) };
}

/// <summary>Spa mekanı (SPAMEKAN) — liste.</summary>
public sealed class SpaMekanListForm : BaseListForm<SpaMekan>
{
    /// <summary>
    /// List settings read by BaseListForm; this screen allows add, edit and delete but has no
    /// documents.
    /// </summary>
    protected override string EkranBaslik => "Spa Mekanları";
    protected override bool EkleVar => true; protected override bool DuzeltVar => true; protected override bool SilVar => true;
    protected override bool BelgeVar => false;
    protected override string LogKaynak => "SPAMEKAN";
    protected override int LogKayitId(SpaMekan x) => x.Id;
    /// <summary>
    /// Pairs the same source name as LogKaynak with its id column name.
    /// </summary>
    protected override (string, string)? GeriAlHedef => ("SPAMEKAN", "SPAMEKANID");

    protected override void KolonlariKur()
    {
        // Columns are declared in the same order as the array returned by SatirDegerleri; keep the
        // two in step when adding or moving a column.
        Kol("ad", "Mekan Adı", 24); Kol("as", "Açılış Saati", 9, DataGridViewContentAlignment.MiddleCenter); Kol("ks", "Kapanış Saati", 9, DataGridViewContentAlignment.MiddleCenter);
        Kol("depo", "Stok Deposu", 16); Kol("sor", "Sorumlusu", 16);
        Kol("kap", "Kapasite", 8, DataGridViewContentAlignment.MiddleRight, "0"); Kol("aktif", "Aktif", 6, DataGridViewContentAlignment.MiddleCenter);
    }

    protected override IEnumerable<SpaMekan> Getir(GridSorgu sorgu)
    {
        // The status filter is applied by the service; the search text is applied afterwards, in
        // memory.
        var q = SpaServis.Mekanlar(sorgu.Durum);
        string ara = sorgu.Arama.Trim();
        // An empty or whitespace-only search returns the service result unchanged. Otherwise a row
        // matches when its name or its responsible person contains the text, ignoring case; for
        // example, "spa" matches "Ana SPA".
        return ara.Length == 0 ? q
            : q.Where(x => x.Adi.Contains(ara, StringComparison.OrdinalIgnoreCase) || x.Sorumlusu.Contains(ara, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// A TimeSpan custom format needs the colon escaped, hence "hh\\:mm"; a null time gives an
    /// empty cell.
    /// </summary>
    protected override object[] SatirDegerleri(SpaMekan x) => new object[]
    {
        x.Adi, (x.Acilis?.ToString("hh\\:mm") ?? ""), (x.Kapanis?.ToString("hh\\:mm") ?? ""), x.DepoAdi, x.Sorumlusu, (decimal)x.Kapasite, x.Aktif ? "Evet" : "Hayır",
    };

    /// <summary>
    /// The card is disposed when the method ends, and the grid reloads only after OK.
    /// </summary>
    protected override void YeniEkle() { using var f = new SpaMekanKartForm(null); if (f.ShowDialog(this) == DialogResult.OK) Yenile(); }
    protected override void Duzenle(SpaMekan x) { using var f = new SpaMekanKartForm(x); if (f.ShowDialog(this) == DialogResult.OK) Yenile(); }

    protected override void SilKaydi(SpaMekan x)
    {
        // In the deleted-records view a second delete is refused with a message.
        if (SeciliDurum == KayitDurum.Silinen) { Bilgi("Bu kayıt zaten silinmiş."); return; }
        if (!Mesaj.Onay(this, $"“{x.Adi}” silinsin mi?", "CyvoDor")) return;
        // The venue name is passed with its id to the delete call.
        SpaServis.MekanSil(x.Id, x.Adi); Yenile();
    }
}

/// <summary>Spa mekanı kartı (ekle / düzelt).</summary>
public sealed class SpaMekanKartForm : BaseKartForm
{
    /// <summary>
    /// Null means a new record; this drives the title and the Id sent by Kaydet.
    /// </summary>
    private readonly SpaMekan? _duzelt;
    protected override string EkranBaslik => _duzelt is null ? "Yeni Spa Mekanı" : "Spa Mekanı Düzelt";

    /// <summary>
    /// Capacity is free text here and is parsed only in Kaydet.
    /// </summary>
    private readonly TextBox _ad = UretimUi.Kutu(250), _sor = UretimUi.Kutu(250), _kap = UretimUi.Kutu(110);
    private readonly DateTimePicker _as = SpaUi.SaatKutu(), _ks = SpaUi.SaatKutu();
    private readonly ComboBox _depo = UretimUi.Combo(250);
    private readonly CheckBox _aktif = new() { Text = "Aktif", AutoSize = true, Checked = true, ForeColor = UiTema.Metin };
    /// <summary>
    /// Depot i in this list appears at combo index i+1, because index 0 is the placeholder.
    /// </summary>
    private List<(int Id, string Ad)> _depolar = new();

    public SpaMekanKartForm(SpaMekan? duzelt) { _duzelt = duzelt; ClientSize = new Size(470, 330); }

    protected override Control Govde()
    {
        var panel = new Panel { Dock = DockStyle.Fill, BackColor = UiTema.Panel };
        var g = EmlakUi.Grup("Mekan Bilgileri", 12, 10, 440, 210);
        EmlakUi.Alan(g, "Mekan Adı", 14, _ad, 120, 28);
        EmlakUi.Alan(g, "Açılış Saati", 14, _as, 120, 62);
        EmlakUi.Alan(g, "Kapanış Saati", 228, _ks, 320, 62);
        EmlakUi.Alan(g, "Stok Deposu", 14, _depo, 120, 96);
        EmlakUi.Alan(g, "Sorumlusu", 14, _sor, 120, 130);
        EmlakUi.Alan(g, "Kapasite", 14, _kap, 120, 164);
        _aktif.Location = new Point(260, 166); g.Controls.Add(_aktif);
        panel.Controls.Add(g); return panel;
    }

    protected override void Yukle()
    {
        _depolar = SpaServis.Depolar();
        _depo.Items.Add("— seçilmedi —"); foreach (var d in _depolar) _depo.Items.Add(d.Ad);
        _depo.SelectedIndex = 0;
        // A new venue starts at 09:00–21:00 and returns before any edit fields are filled.
        if (_duzelt is null) { SpaUi.SaatYaz(_as, new TimeSpan(9, 0, 0)); SpaUi.SaatYaz(_ks, new TimeSpan(21, 0, 0)); return; }
        // A capacity of 0 is shown as an empty box.
        _ad.Text = _duzelt.Adi; _sor.Text = _duzelt.Sorumlusu; _kap.Text = _duzelt.Kapasite > 0 ? _duzelt.Kapasite.ToString() : "";
        _aktif.Checked = _duzelt.Aktif;
        SpaUi.SaatYaz(_as, _duzelt.Acilis); SpaUi.SaatYaz(_ks, _duzelt.Kapanis);
        // If the stored DepoId is not in the list, for example 0, the combo stays on the
        // placeholder.
        int di = _depolar.FindIndex(d => d.Id == _duzelt.DepoId);
        if (di >= 0) _depo.SelectedIndex = di + 1;
    }

    protected override bool Kaydet()
    {
        // Only the name is required; Uyar is given the text box along with the message.
        if (_ad.Text.Trim().Length == 0) { Uyar("Mekan adı girin.", _ad); return false; }
        // A failed parse leaves kap at 0, so a blank or non-numeric capacity such as "12a" is
        // saved as 0.
        _ = int.TryParse(_kap.Text.Trim(), out int kap);
        // DepoId is resolved by shifting the combo index back by one; selection 3 gives
        // _depolar[2].Id, and the placeholder gives 0.
        SpaServis.MekanKaydet(new SpaMekan
        {
            Id = _duzelt?.Id ?? 0, Adi = _ad.Text, Sorumlusu = _sor.Text, Kapasite = kap, Aktif = _aktif.Checked,
            Acilis = SpaUi.SaatOku(_as), Kapanis = SpaUi.SaatOku(_ks),
            DepoId = _depo.SelectedIndex > 0 ? _depolar[_depo.SelectedIndex - 1].Id : 0,
        });
        return true;
    }
}

/// <summary>Spa görevlisi (SPAGOREVLI) — liste.</summary>
public sealed class SpaGorevliListForm : BaseListForm<SpaGorevli>
{
    protected override string EkranBaslik => "Spa Görevlileri";
    protected override bool EkleVar => true; protected override bool DuzeltVar => true; protected override bool SilVar => true;
    protected override bool BelgeVar => false;
    protected override string LogKaynak => "SPAGOREVLI";
    protected override int LogKayitId(SpaGorevli x) => x.Id;
    protected override (string, string)? GeriAlHedef => ("SPAGOREVLI", "SPAGOREVLIID");

    protected override void KolonlariKur()
    {
        Kol("ad", "Görevli Adı", 20); Kol("mekan", "Spa Mekan", 14); Kol("tel", "Telefon", 12);
        Kol("as", "Başlangıç", 7, DataGridViewContentAlignment.MiddleCenter); Kol("ks", "Bitiş", 7, DataGridViewContentAlignment.MiddleCenter); Kol("poran", "Prim %", 7, DataGridViewContentAlignment.MiddleRight, "N2");
        Kol("ptut", "Prim Tutar", 8, DataGridViewContentAlignment.MiddleRight, "N2"); Kol("dvz", "Dvz", 5, DataGridViewContentAlignment.MiddleCenter); Kol("psure", "Prim dk", 6, DataGridViewContentAlignment.MiddleRight, "N0");
        Kol("sira", "Sıra", 5, DataGridViewContentAlignment.MiddleRight, "0"); Kol("aktif", "Aktif", 5, DataGridViewContentAlignment.MiddleCenter); Kol("ajanda", "Ajandada", 6, DataGridViewContentAlignment.MiddleCenter);
    }

    protected override IEnumerable<SpaGorevli> Getir(GridSorgu sorgu)
    {
        // The service returns staff for the chosen status; the search below runs in memory.
        var q = SpaServis.Gorevliler(sorgu.Durum, 0, false);
        string ara = sorgu.Arama.Trim();
        // Name and venue match ignoring case, while the phone number is matched with the default
        // case-sensitive comparison.
        return ara.Length == 0 ? q
            : q.Where(x => x.Adi.Contains(ara, StringComparison.OrdinalIgnoreCase) || x.Tel.Contains(ara) || x.MekanAdi.Contains(ara, StringComparison.OrdinalIgnoreCase));
    }

    protected override object[] SatirDegerleri(SpaGorevli x) => new object[]
    {
        x.Adi, x.MekanAdi, x.Tel, (x.Baslangic?.ToString("hh\\:mm") ?? ""), (x.Bitis?.ToString("hh\\:mm") ?? ""), x.PrimOran, x.PrimTutar, x.Doviz, x.PrimSure, (decimal)x.Sira,
        x.Aktif ? "Evet" : "Hayır", x.AjandaGoster ? "Evet" : "Hayır",
    };

    protected override void YeniEkle() { using var f = new SpaGorevliKartForm(null); if (f.ShowDialog(this) == DialogResult.OK) Yenile(); }
    protected override void Duzenle(SpaGorevli x) { using var f = new SpaGorevliKartForm(x); if (f.ShowDialog(this) == DialogResult.OK) Yenile(); }

    protected override void SilKaydi(SpaGorevli x)
    {
        // Same guard as the venue list: an already-deleted staff record is not deleted again.
        if (SeciliDurum == KayitDurum.Silinen) { Bilgi("Bu kayıt zaten silinmiş."); return; }
        if (!Mesaj.Onay(this, $"“{x.Adi}” silinsin mi?", "CyvoDor")) return;
        SpaServis.GorevliSil(x.Id, x.Adi); Yenile();
    }
}

/// <summary>Spa görevlisi kartı (ekle / düzelt).</summary>
public sealed class SpaGorevliKartForm : BaseKartForm
{
    private readonly SpaGorevli? _duzelt;
    protected override string EkranBaslik => _duzelt is null ? "Yeni Spa Görevlisi" : "Spa Görevlisi Düzelt";

    private readonly ComboBox _mekan = UretimUi.Combo(300);
    private readonly TextBox _ad = UretimUi.Kutu(300), _tel = UretimUi.Kutu(300);
    /// <summary>
    /// These numeric boxes are parsed in Kaydet by EmlakUi.Sayi, and the order box by
    /// short.TryParse.
    /// </summary>
    private readonly TextBox _poran = UretimUi.Kutu(97), _ptutar = UretimUi.Kutu(90), _psure = UretimUi.Kutu(97), _sira = UretimUi.Kutu(97);
    private readonly DateTimePicker _as = SpaUi.SaatKutu(), _ks = SpaUi.SaatKutu();
    private readonly ComboBox _dvz = SpaUi.DovizCombo(70);
    private readonly CheckBox _sgp = new() { Text = "Birim dk'ya göre hesaplansın", AutoSize = true, ForeColor = UiTema.Metin };
    private readonly CheckBox _aktif = new() { Text = "Aktif Çalışıyor", AutoSize = true, Checked = true, ForeColor = UiTema.Metin };
    private readonly CheckBox _ajanda = new() { Text = "Ajandada Göster", AutoSize = true, Checked = true, ForeColor = UiTema.Metin };
    /// <summary>
    /// Unlike the depot combo, this combo holds the SpaMekan objects themselves, so Kaydet reads
    /// the Id from SelectedItem rather than by index.
    /// </summary>
    private List<SpaMekan> _mekanlar = new();

    public SpaGorevliKartForm(SpaGorevli? duzelt) { _duzelt = duzelt; ClientSize = new Size(500, 440); }

    protected override Control Govde()
    {
        var panel = new Panel { Dock = DockStyle.Fill, BackColor = UiTema.Panel };
        var g = EmlakUi.Grup("Görevli Bilgileri", 12, 10, 470, 320);
        EmlakUi.Alan(g, "Spa Mekan", 14, _mekan, 140, 28);
        EmlakUi.Alan(g, "Görevli Adı", 14, _ad, 140, 62);
        EmlakUi.Alan(g, "Telefon", 14, _tel, 140, 96);
        EmlakUi.Alan(g, "Başlangıç Saati", 14, _as, 140, 130);
        EmlakUi.Alan(g, "Bitiş Saati", 260, _ks, 345, 130);
        EmlakUi.Alan(g, "Prim Oran %", 14, _poran, 140, 164);
        EmlakUi.Alan(g, "Prim Tutar", 250, _ptutar, 320, 164);
        _dvz.Location = new Point(414, 164); g.Controls.Add(_dvz);
        EmlakUi.Alan(g, "Prim dk", 14, _psure, 140, 198);
        _sgp.Location = new Point(250, 200); g.Controls.Add(_sgp);
        EmlakUi.Alan(g, "Sıra", 14, _sira, 140, 232);
        _aktif.Location = new Point(250, 234); g.Controls.Add(_aktif);
        _ajanda.Location = new Point(250, 266); g.Controls.Add(_ajanda);
        // The label only states the premium order of precedence to the user; the premium is not
        // calculated in this form.
        g.Controls.Add(new Label { Text = "Prim önceliği: Prim dk dolu → işlem süresi / prim dk × prim tutar; değilse Prim Oran %; değilse işlem başı Prim Tutar.", AutoSize = false, Size = new Size(440, 34), Location = new Point(14, 290), ForeColor = UiTema.MetinSoluk, Font = new Font("Segoe UI", 8.5f) });
        panel.Controls.Add(g); return panel;
    }

    protected override void Yukle()
    {
        // Only active venues are offered. If a staff member's stored MekanId is not among them,
        // the combo stays on the placeholder and Kaydet sends 0 unless another venue is chosen.
        _mekanlar = SpaServis.Mekanlar(KayitDurum.Aktif);
        _mekan.Items.Add("— seçilmedi —"); foreach (var m in _mekanlar) _mekan.Items.Add(m);
        _mekan.SelectedIndex = 0;

        // A new staff member defaults to the TL currency.
        if (_duzelt is null) { _dvz.Text = "TL"; return; }
        _ad.Text = _duzelt.Adi; _tel.Text = _duzelt.Tel;
        _poran.Text = EmlakUi.SayiYaz(_duzelt.PrimOran); _ptutar.Text = EmlakUi.SayiYaz(_duzelt.PrimTutar);
        _dvz.Text = _duzelt.Doviz; _psure.Text = EmlakUi.SayiYaz(_duzelt.PrimSure);
        // An order of 0 is shown as an empty box.
        _sira.Text = _duzelt.Sira > 0 ? _duzelt.Sira.ToString() : "";
        _sgp.Checked = _duzelt.SureyeGorePrim; _aktif.Checked = _duzelt.Aktif; _ajanda.Checked = _duzelt.AjandaGoster;
        SpaUi.SaatYaz(_as, _duzelt.Baslangic); SpaUi.SaatYaz(_ks, _duzelt.Bitis);
        int mi = _mekanlar.FindIndex(m => m.Id == _duzelt.MekanId);
        if (mi >= 0) _mekan.SelectedIndex = mi + 1;
    }

    protected override bool Kaydet()
    {
        if (_ad.Text.Trim().Length == 0) { Uyar("Görevli adı girin.", _ad); return false; }
        // The order is parsed as a short, so a blank, non-numeric or out-of-range value such as
        // 40000 becomes 0.
        _ = short.TryParse(_sira.Text.Trim(), out short sira);
        // The placeholder item is a string, so the as-cast yields null and MekanId falls back to
        // 0. The currency is trimmed before saving.
        SpaServis.GorevliKaydet(new SpaGorevli
        {
            Id = _duzelt?.Id ?? 0, Adi = _ad.Text, Tel = _tel.Text,
            PrimOran = EmlakUi.Sayi(_poran), PrimTutar = EmlakUi.Sayi(_ptutar), Doviz = _dvz.Text.Trim(),
            PrimSure = EmlakUi.Sayi(_psure), Sira = sira, SureyeGorePrim = _sgp.Checked,
            Aktif = _aktif.Checked, AjandaGoster = _ajanda.Checked,
            Baslangic = SpaUi.SaatOku(_as), Bitis = SpaUi.SaatOku(_ks),
            MekanId = (_mekan.SelectedItem as SpaMekan)?.Id ?? 0,
        });
        return true;
    }
}
