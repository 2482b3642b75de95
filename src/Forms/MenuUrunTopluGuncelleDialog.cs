/*
 * A modal dialog for bulk-editing menu products: the user ticks which of five fields to change,
 * picks a value for each, and chooses either the selected rows or every row shown in the list.
 * Satir places each checkbox beside its editor and enables the editor only while the box is
 * ticked. On Uygula, GuncellemeKur builds an update holding only the ticked fields, and
 * UygulaAsync asks for confirmation with a summary. It then runs
 * RestoranTanimServis.MenuUrunTopluGuncelle on a worker thread, showing progress in the status
 * label, and closes with OK after success or failure.
 */
using ElmeMex.Masaustu.Satis;

namespace ElmeMex.Masaustu.Forms;

/// <summary>Menü Ürünleri Tanımları için toplu güncelleme: seçili — ya da listede görünen tüm ürünlere
/// yalnız işaretlenen alanlar uygulanır (1./2. sipariş yazıcısı, pos türü, grup, ÖKC gelir grubu).</summary>
internal sealed class MenuUrunTopluGuncelleDialog : Form
{
    /// <summary>
    /// First item in the printer, pos-type and ÖKC combos. Applying it sends 0 for a printer and an
    /// empty string for pos type or ÖKC code, because it is not an item of the expected type.
    /// </summary>
    private const string Yok = "— (yok) —";

    private readonly IReadOnlyList<MenuUrunKart> _secili;
    private readonly IReadOnlyList<MenuUrunKart> _gorunen;
    private readonly PosButton _uygula;
    /// <summary>
    /// Set only from the service's return value after a successful run, so it stays 0 on cancel or
    /// failure.
    /// </summary>
    public int Guncellenen { get; private set; }

    private readonly CheckBox _cYaz1 = Cb("1. Sipariş Yazıcısı");
    private readonly CheckBox _cYaz2 = Cb("2. Sipariş Yazıcısı");
    private readonly CheckBox _cPosTuru = Cb("Pos Türü");
    private readonly CheckBox _cGrup = Cb("Menü Grubu");
    private readonly CheckBox _cOkc = Cb("ÖKC Gelir Grubu");
    private readonly ComboBox _yaz1 = Combo();
    private readonly ComboBox _yaz2 = Combo();
    private readonly ComboBox _posTuru = Combo();
    private readonly ComboBox _grup = Combo();
    private readonly ComboBox _okc = Combo();
    private readonly RadioButton _kSecili = new()
    { AutoSize = true, Font = new Font("Segoe UI", 10F), ForeColor = UiTema.Metin };
    private readonly RadioButton _kTumu = new()
    { AutoSize = true, Font = new Font("Segoe UI", 10F), ForeColor = UiTema.Metin };
    private readonly Label _durum = new()
    { AutoSize = false, Width = 500, Height = 22, ForeColor = UiTema.MetinSoluk, Font = new Font("Segoe UI", 9.5F, FontStyle.Bold) };

    public MenuUrunTopluGuncelleDialog(IReadOnlyList<MenuUrunKart> secili, IReadOnlyList<MenuUrunKart> gorunen)
    {
        _secili = secili;
        _gorunen = gorunen;
        Text = "CyvoDor — Menü Ürünleri Toplu Güncelle";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        ClientSize = new Size(560, 470);
        BackColor = UiTema.Panel;
        Font = new Font("Segoe UI", 10F);

        var govde = new Panel { Dock = DockStyle.Fill, Padding = new Padding(20, 12, 20, 8), BackColor = UiTema.Panel };
        int y = 10;
        govde.Controls.Add(new Label
        {
            Text = "Yalnız işaretlediğiniz alanlar güncellenir; diğerleri olduğu gibi kalır.",
            AutoSize = true, Location = new Point(20, y), ForeColor = UiTema.MetinSoluk,
            Font = new Font("Segoe UI", 9.5F),
        });
        y += 32;

        _yaz1.Items.Add(Yok);
        _yaz2.Items.Add(Yok);
        // Only active printers are offered, after the Yok entry at index 0.
        foreach (var yz in RestoranTanimServis.YaziciNoktalari(Common.KayitDurum.Aktif))
        {
            _yaz1.Items.Add(yz);
            _yaz2.Items.Add(yz);
        }
        _yaz1.SelectedIndex = 0;
        _yaz2.SelectedIndex = 0;
        // The order matters: GuncellemeKur maps indexes 1 to 4 to the codes "1" to "4", so
        // inserting or reordering items changes what gets saved.
        _posTuru.Items.AddRange(new object[] { Yok, "Yiyecek", "İçecek", "Diğer", "Muhtelif" });
        _posTuru.SelectedIndex = 0;
        // The group combo has no Yok entry, so a group can be changed but not cleared. If no
        // groups exist, nothing is selected and GuncellemeKur warns.
        foreach (var gr in RestoranTanimServis.MenuGruplariSecim()) _grup.Items.Add(gr);
        if (_grup.Items.Count > 0) _grup.SelectedIndex = 0;
        _okc.Items.Add(Yok);
        foreach (var k in StokKartServis.OkcKisimlar()) _okc.Items.Add(new TanimUi.OkcOge(k));
        _okc.SelectedIndex = 0;

        Satir(govde, _cYaz1, _yaz1, ref y);
        Satir(govde, _cYaz2, _yaz2, ref y);
        Satir(govde, _cPosTuru, _posTuru, ref y);
        Satir(govde, _cGrup, _grup, ref y);
        Satir(govde, _cOkc, _okc, ref y);

        y += 6;
        govde.Controls.Add(new Label
        {
            Text = "Uygulanacak ürünler", AutoSize = true, Location = new Point(20, y),
            ForeColor = UiTema.Metin, Font = new Font("Segoe UI", 10F, FontStyle.Bold),
        });
        y += 26;
        _kSecili.Text = $"Seçili satırlar ({secili.Count})";
        _kTumu.Text = $"Listede görünen tüm ürünler ({gorunen.Count})";
        _kSecili.Location = new Point(28, y);
        _kTumu.Location = new Point(28, y + 28);
        // With no selected rows, the "selected" option is disabled and "all shown" is checked by
        // default.
        _kSecili.Enabled = secili.Count > 0;
        (secili.Count >= 1 ? _kSecili : _kTumu).Checked = true;
        govde.Controls.Add(_kSecili);
        govde.Controls.Add(_kTumu);
        y += 64;
        _durum.Location = new Point(20, y);
        govde.Controls.Add(_durum);

        var alt = new Panel { Dock = DockStyle.Bottom, Height = 60, Padding = new Padding(16, 10, 16, 10), BackColor = UiTema.Panel };
        _uygula = new PosButton
        {
            Text = "Uygula", Renk = UiTema.Basari, RenkAlt = UiTema.BasariKoyu,
            Dock = DockStyle.Right, Width = 150, Font = new Font("Segoe UI", 10.5F, FontStyle.Bold),
        };
        var vazgec = new PosButton
        {
            Text = "Vazgeç", Renk = UiTema.GriButon, UstMetin = UiTema.Metin,
            Dock = DockStyle.Right, Width = 120, Font = new Font("Segoe UI", 10.5F, FontStyle.Bold),
        };
        _uygula.Click += async (_, _) => await UygulaAsync();
        vazgec.Click += (_, _) => Close();
        alt.Controls.Add(vazgec);
        alt.Controls.Add(new Panel { Dock = DockStyle.Right, Width = 8 });
        alt.Controls.Add(_uygula);

        Controls.Add(govde);
        Controls.Add(alt);
        // Escape triggers Vazgeç, which closes the dialog without applying changes.
        CancelButton = vazgec;
        EnterGecis.Uygula(this);
    }

    private static CheckBox Cb(string t) =>
        new() { Text = t, AutoSize = true, Font = new Font("Segoe UI", 10F, FontStyle.Bold), ForeColor = UiTema.Metin };

    private static ComboBox Combo() =>
        new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 300, Font = new Font("Segoe UI", 10F) };

    private RestoranTanimServis.MenuUrunTopluGuncelleme GuncellemeKur()
    {
        var g = new RestoranTanimServis.MenuUrunTopluGuncelleme();
        // Unticked fields stay null and are left untouched. A ticked printer set to Yok fails the
        // cast and yields 0.
        if (_cYaz1.Checked) g.SipYazici1Id = (_yaz1.SelectedItem as PosYaziciTanim)?.Id ?? 0;
        if (_cYaz2.Checked) g.SipYazici2Id = (_yaz2.SelectedItem as PosYaziciTanim)?.Id ?? 0;
        // Example: choosing "İçecek" is index 2, which saves "2". Index 0 (Yok) saves "".
        if (_cPosTuru.Checked)
            g.PosTuru = _posTuru.SelectedIndex switch { 1 => "1", 2 => "2", 3 => "3", 4 => "4", _ => "" };
        if (_cGrup.Checked)
        {
            // Returning null tells UygulaAsync to stop without applying anything.
            if (_grup.SelectedItem is not MenuGrupTanim gr) { Mesaj.Uyari(this, "Menü grubu seçin.", "CyvoDor"); return null; }
            g.GrupId = gr.Id;
        }
        if (_cOkc.Checked)
            g.GelirGrubuKodu = (_okc.SelectedItem as TanimUi.OkcOge)?.Kisim.Kodu ?? "";
        // Catches the case where no field is ticked, so no empty update reaches the service.
        if (g.BosMu) { Mesaj.Uyari(this, "Güncellenecek en az bir alanı işaretleyin.", "CyvoDor"); return null; }
        return g;
    }

    private async Task UygulaAsync()
    {
        var guncel = GuncellemeKur();
        if (guncel is null) return;
        // The target list is read at click time from the radio buttons, so changing the choice
        // before pressing Uygula takes effect.
        var hedef = _kSecili.Checked ? _secili : _gorunen;
        if (hedef.Count == 0) { Mesaj.Uyari(this, "Uygulanacak ürün yok.", "CyvoDor"); return; }

        var ozet = new List<string>();
        // The summary tests the same non-null fields that GuncellemeKur set, and each line shows
        // the combo item's display text.
        if (guncel.SipYazici1Id is not null) ozet.Add($"1. Sipariş Yazıcısı → {_yaz1.SelectedItem}");
        if (guncel.SipYazici2Id is not null) ozet.Add($"2. Sipariş Yazıcısı → {_yaz2.SelectedItem}");
        if (guncel.PosTuru is not null) ozet.Add($"Pos Türü → {_posTuru.SelectedItem}");
        if (guncel.GrupId is not null) ozet.Add($"Menü Grubu → {_grup.SelectedItem}");
        if (guncel.GelirGrubuKodu is not null) ozet.Add($"ÖKC Gelir Grubu → {_okc.SelectedItem}");
        if (!Mesaj.Onay(this,
                $"{hedef.Count} menü ürünü güncellenecek:\n\n• {string.Join("\n• ", ozet)}\n\nDevam edilsin mi?",
                "CyvoDor")) return;

        // Disabling the button prevents a second click from starting another run while this one is
        // awaited.
        _uygula.Enabled = false;
        UseWaitCursor = true;
        // The ids are copied into a new list before the worker starts. The Progress instance is
        // created on the UI thread, so its callback updates the label on that thread; for example,
        // it shows "Güncelleniyor… 3/10".
        var ids = hedef.Select(u => u.Id).ToList();
        var ilerleme = new Progress<int>(n => _durum.Text = $"Güncelleniyor… {n}/{ids.Count}");
        try
        {
            Guncellenen = await Task.Run(() => RestoranTanimServis.MenuUrunTopluGuncelle(ids, guncel, ilerleme));
            Mesaj.Bilgi(this, $"{Guncellenen} menü ürünü güncellendi.", "CyvoDor");
            DialogResult = DialogResult.OK;
            Close();
        }
        catch (Exception ex)
        {
            Mesaj.Hata(this,
                "Toplu güncelleme yarıda kaldı:\n" + ex.Message + "\n\n(Hataya kadar olan ürünler güncellendi — listeyi yenileyip kontrol edin.)",
                "CyvoDor");
            // A failure still closes with OK. As the message states, products processed before the
            // error were already changed, so the caller should refresh its list.
            DialogResult = DialogResult.OK;
            Close();
        }
        finally
        {
            // Runs after Close as well, restoring the cursor and button in both the success and
            // error paths.
            UseWaitCursor = false;
            _uygula.Enabled = true;
        }
    }

    private static void Satir(Panel govde, CheckBox cb, Control editor, ref int y)
    {
        cb.Location = new Point(20, y + 3);
        editor.Location = new Point(220, y);
        // Every editor starts disabled and is only enabled by ticking its checkbox, so a value is
        // changed only on purpose.
        editor.Enabled = false;
        cb.CheckedChanged += (_, _) =>
        {
            editor.Enabled = cb.Checked;
            // Focus moves to the editor so the user can pick a value right after ticking.
            if (cb.Checked) editor.Focus();
        };
        govde.Controls.Add(cb);
        govde.Controls.Add(editor);
        // Each row takes 40 pixels, and the shared y position carries on to the next row through
        // ref.
        y += 40;
    }
}
