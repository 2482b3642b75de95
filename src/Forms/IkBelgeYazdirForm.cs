/*
 * Shows a personnel-document window: a left grid of templates grouped by category, a right-hand
 * preview of the selected template filled with the first selected person's values, and buttons to
 * create, edit, delete, copy to the facility and print. Standard templates come from
 * IkPersonelBelgeYazdir.StandartBelgeler, and IkBelgeServis.Listele appends the facility ones.
 * Yukle rebuilds the grid, giving header rows a null Tag and template rows their template, so
 * Secili returns null on a header. Every action that changes templates calls Yukle with the id to
 * reselect. Each action passes only if its screen permission flag or the session's full authority
 * is set.
 */
using System.Drawing.Printing;
using System.Windows.Forms;
using ElmeMex.Masaustu.Auth;
using ElmeMex.Masaustu.Data;
using ElmeMex.Masaustu.IK;
using ElmeMex.Masaustu.Rapor;

namespace ElmeMex.Masaustu.Forms;

/// <summary>
/// İK → Personel → Belgeler: tüm tesisler için ortak standart belgeler ve tesis belgeleri.
/// Belge seçilince sağda ilk seçili personelin dolu hali görünür, Yazdır hepsini basar.
/// </summary>
public sealed class IkBelgeYazdirForm : Form
{
    /// <summary>
    /// The selected people; the preview always uses the first one, and printing uses all of them.
    /// </summary>
    private readonly IReadOnlyList<IkPersonel> _liste;
    private readonly IkYetki _y;
    private readonly EkranYetki _ey;
    private readonly DataGridView _grid;
    private readonly RichTextBox _onizle;
    private readonly Label _bos;
    /// <summary>
    /// Holds the standard templates followed by the service templates, rebuilt on each Yukle;
    /// counts taken from it set Sira for new templates.
    /// </summary>
    private List<IkBelgeSablon> _belgeler = new();
    private readonly Dictionary<int, IkIsyeri> _isyerleri;
    private readonly string _unvan;

    public IkBelgeYazdirForm(IReadOnlyList<IkPersonel> liste, IkYetki y, EkranYetki ekranYetki)
    {
        _liste = liste;
        _y = y;
        _ey = ekranYetki;
        _isyerleri = IkPersonelBelgeYazdir.Isyerleri();
        _unvan = IkPersonelBelgeYazdir.FirmaUnvan();
        Text = "CyvoDor — Personel Belgeleri";
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(1180, 720);
        MinimumSize = new Size(900, 560);
        BackColor = UiTema.Arkaplan;
        Font = new Font("Segoe UI", 9.5f);
        KeyPreview = true;
        KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Escape) Close();
            if (e.KeyCode == Keys.F5) Yazdir();
        };

        // With one person this shows the name, plus the sicil number only when it is non-empty;
        // otherwise it shows a count such as "3 personel seçili".
        var ozet = liste.Count == 1
            ? liste[0].AdSoyad + (liste[0].SicilNo.Length > 0 ? "  (Sicil " + liste[0].SicilNo + ")" : "")
            : liste.Count + " personel seçili";
        var bantMetin = new Label
        {
            Dock = DockStyle.Top,
            Height = 34,
            Padding = new Padding(12, 0, 0, 0),
            TextAlign = ContentAlignment.MiddleLeft,
            BackColor = UiTema.Panel,
            ForeColor = UiTema.Metin,
            Font = new Font("Segoe UI", 10, FontStyle.Bold),
            Text = "Seçili personel: " + ozet + "   —   sol listeden belgeyi seçin; sağda ilk personel için dolu hali görünür. Yazdır (F5) her personel için ayrı sayfa basar."
        };

        var sol = new Panel
        {
            Dock = DockStyle.Left,
            Width = 420,
            BackColor = UiTema.Panel,
            Padding = new Padding(8, 6, 4, 6)
        };
        _grid = new DataGridView { Dock = DockStyle.Fill };
        UiTema.IzgaraStil(_grid);
        _grid.Columns.Add("ad", "Belge Başlığı");
        _grid.Columns[0].FillWeight = 100f;
        _grid.ReadOnly = true;
        _grid.MultiSelect = false;
        _grid.AllowUserToAddRows = false;
        _grid.RowHeadersVisible = false;
        // Every selection change, including those made during Yukle, refreshes the preview.
        _grid.SelectionChanged += (_, _) => OnizleGuncelle();
        _grid.CellDoubleClick += (_, e) =>
        {
            if (e.RowIndex >= 0) Yazdir();
        };
        var seritUst = IkUi.Serit(("Yeni Belge", UiTema.Basari, Yeni),
            ("Düzenle", Color.FromArgb(37, 99, 235), Duzenle),
            ("Sil", UiTema.Tehlike, Sil));
        // Docked controls are laid out from the last added, so seritAlt, added last, sits at the
        // very bottom, seritUst sits above it, and the grid fills the rest.
        seritUst.Dock = DockStyle.Bottom;
        var seritAlt = IkUi.Serit(("Yazdır (F5)", UiTema.Marka, Yazdir),
            ("Tesise Kopyala", Color.FromArgb(100, 116, 139), Kopyala),
            ("Kapat", Color.FromArgb(71, 85, 105), Close));
        seritAlt.Dock = DockStyle.Bottom;
        sol.Controls.Add(_grid);
        sol.Controls.Add(seritUst);
        sol.Controls.Add(seritAlt);

        var sag = new Panel { Dock = DockStyle.Fill, BackColor = Color.FromArgb(100, 116, 139), Padding = new Padding(28, 18, 28, 18) };
        var kagit = new Panel { Dock = DockStyle.Fill, BackColor = Color.White, Padding = new Padding(40, 36, 40, 36) };
        _bos = new Label
        {
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleCenter,
            Font = new Font("Segoe UI", 11),
            ForeColor = UiTema.MetinSoluk,
            Text = "Standart Belgeler tüm tesislere ortaktır ve doğrudan yazdırılır; değiştirmek için \"Tesise Kopyala\" ile kendi kopyanızı alın.\n"
                 + "\"Yeni Belge\" ile sıfırdan belge tanımlanır.\n\n"
                 + "Belge metnine Sayın [ADSOYAD] gibi alanlar yerleştirilir; yazdırırken seçili personelin bilgileri yerine yazılır."
        };
        // Biçimli metin kutusu: tablo/kenarlık/biçimlerle birebir önizleme.
        _onizle = new RichTextBox
        {
            Dock = DockStyle.Fill,
            ReadOnly = true,
            BorderStyle = BorderStyle.None,
            BackColor = Color.White,
            ForeColor = Color.Black,
            Font = new Font("Segoe UI", 11)
        };
        // Both controls fill the paper panel; OnizleGuncelle shows exactly one of them at a time.
        kagit.Controls.Add(_onizle);
        kagit.Controls.Add(_bos);
        sag.Controls.Add(kagit);

        Controls.Add(sag);
        Controls.Add(sol);
        Controls.Add(bantMetin);
        // Added last, so the title bar docks above the info band.
        Controls.Add(UiTema.BaslikBar(this, "Personel Belgeleri — Yazdır"));
        Yukle();
    }

    /// <summary>
    /// Prefers the current row and falls back to the first selected row; header rows carry a null
    /// Tag, so they yield null and every action treats that as "nothing selected".
    /// </summary>
    private IkBelgeSablon? Secili =>
        _grid.CurrentRow?.Tag as IkBelgeSablon
        ?? (_grid.SelectedRows.Count > 0 ? _grid.SelectedRows[0].Tag as IkBelgeSablon : null);

    /// <summary>
    /// seciliId 0 means no preferred template, so the first template row gets selected.
    /// </summary>
    private void Yukle(int seciliId = 0)
    {
        _belgeler = IkPersonelBelgeYazdir.StandartBelgeler();
        // If the service fails, the error is shown and the standard templates still list.
        try { _belgeler.AddRange(IkBelgeServis.Listele()); }
        catch (Exception ex) { Mesaj.Hata(this, ex.Message); }
        _grid.Rows.Clear();
        int? ilkBelge = null;
        // Standard comes first, then facility, then any other group alphabetically; e.g. {"Ek",
        // "Tesis Belgeleri", "Standart Belgeler"} orders as Standart, Tesis, Ek.
        foreach (var grp in _belgeler.Select(b => b.Grup).Distinct()
                   .OrderBy(g => g == "Standart Belgeler" ? 0 : g == "Tesis Belgeleri" ? 1 : 2, Comparer<int>.Default)
                   .ThenBy(g => g, StringComparer.CurrentCulture))
        {
            // The group header row is upper-cased with the IkUi.Tr culture and styled so that it
            // looks the same whether or not it is selected.
            int hg = _grid.Rows.Add(grp.ToUpper(IkUi.Tr));
            _grid.Rows[hg].Tag = null;
            _grid.Rows[hg].DefaultCellStyle.BackColor = UiTema.Marka;
            _grid.Rows[hg].DefaultCellStyle.ForeColor = Color.White;
            _grid.Rows[hg].DefaultCellStyle.SelectionBackColor = UiTema.Marka;
            _grid.Rows[hg].DefaultCellStyle.SelectionForeColor = Color.White;
            _grid.Rows[hg].DefaultCellStyle.Font = new Font("Segoe UI", 9, FontStyle.Bold);
            foreach (var b in _belgeler.Where(b => b.Grup == grp))
            {
                int r = _grid.Rows.Add("    " + b.Baslik);
                _grid.Rows[r].Tag = b;
                // Remembers the first template row in display order as the fallback selection,
                // which is never a header.
                ilkBelge ??= r;
                // Standard templates get a light-blue text colour to set them apart from facility
                // templates.
                if (b.Standart)
                    _grid.Rows[r].DefaultCellStyle.ForeColor = Color.FromArgb(0xBA, 0xE6, 0xFD);
                if (seciliId != 0 && b.Id == seciliId)
                    _grid.Rows[r].Selected = true;
            }
        }
        if (_grid.SelectedRows.Count == 0 && ilkBelge is int i) _grid.Rows[i].Selected = true;
        // Aligning CurrentCell with the selection keeps Secili, which reads CurrentRow first,
        // pointing at the highlighted template.
        if (_grid.SelectedRows.Count > 0) _grid.CurrentCell = _grid.SelectedRows[0].Cells[0];
        OnizleGuncelle();
    }

    /// <summary>
    /// Toggles the preview box and the empty-state label, then loads the RTF and fills in the
    /// fields.
    /// </summary>
    private void OnizleGuncelle()
    {
        var b = Secili;
        bool var = b != null;
        _onizle.Visible = var;
        _bos.Visible = !var;
        if (b == null) return;
        try
        {
            // Önizleme de biçimli: tablolar/kenarlıklar/biçimler düzenlerken olduğu gibi.
            _onizle.Rtf = b.Icerik.Length > 0 ? b.Icerik : "";
            // Önizlemede alanlar ilk personelin değerleriyle doldurulur.
            IkPersonelBelgeYazdir.AlanlariDoldur(_onizle, IkPersonelBelgeYazdir.Degerler(_liste[0], _y, _isyerleri, _unvan), null);
        }
        catch
        {
            // Okunamaz biçimli veri: düz metinle göster (bozup ezmeyelim).
            _onizle.Text = b.Icerik;
        }
    }

    private void Yeni()
    {
        // Creation needs the Yeni flag or full authority.
        if (!_ey.Yeni && !Oturum.Yetki.TamYetki)
        { Mesaj.Uyari(this, "Belge tanımlama yetkiniz yok (Personeller ekranında Kayıt Ekleyebilir)."); return; }
        // Sira counts every listed template, standard ones included, plus one.
        using var f = new IkBelgeEditorForm(new IkBelgeSablon { Sira = _belgeler.Count + 1 });
        // Reloads with the editor's returned id so the new template ends up selected.
        if (f.ShowDialog(this) == DialogResult.OK) Yukle(f.Belge.Id);
    }

    private void Duzenle()
    {
        var b = Secili;
        if (b == null) { Mesaj.Bilgi(this, "Düzenlenecek belgeyi seçin."); return; }
        if (!_ey.Duzelt && !Oturum.Yetki.TamYetki)
        { Mesaj.Uyari(this, "Belge düzeltme yetkiniz yok (Personeller ekranında Düzeltebilir)."); return; }
        // Standard templates are never opened for editing; accepting the prompt runs Kopyala,
        // which checks the Yeni permission again.
        if (b.Standart)
        {
            if (Mesaj.Onay(this,
                    "“" + b.Baslik + "” standart (ortak) bir belgedir, değiştirilemez.\n\n" +
                    "Tesisinize kopyalanıp kopyası düzenlensin mi?"))
                Kopyala();
            return;
        }
        using var f = new IkBelgeEditorForm(b);
        if (f.ShowDialog(this) == DialogResult.OK) Yukle(b.Id);
    }

    private void Sil()
    {
        var b = Secili;
        if (b == null) { Mesaj.Bilgi(this, "Silinecek belgeyi seçin."); return; }
        // The standard-template check comes before the permission check, so even users with full
        // authority get the "cannot delete" message.
        if (b.Standart)
        { Mesaj.Bilgi(this, "Standart belgeler ortaktır, silinemez. Yalnız tesis belgeleri silinir."); return; }
        if (!_ey.Sil && !Oturum.Yetki.TamYetki)
        { Mesaj.Uyari(this, "Belge silme yetkiniz yok (Personeller ekranında Silebilir)."); return; }
        if (!Mesaj.Onay(this, "“" + b.Baslik + "” belge şablonu silinsin mi?")) return;
        // Reloading without an id selects the first template row again.
        try { IkBelgeServis.Sil(b); Yukle(); }
        catch (Exception ex) { Mesaj.Hata(this, ex.Message); }
    }

    private void Kopyala()
    {
        var b = Secili;
        if (b == null) { Mesaj.Bilgi(this, "Kopyalanacak belgeyi seçin."); return; }
        if (!_ey.Yeni && !Oturum.Yetki.TamYetki)
        { Mesaj.Uyari(this, "Belge tanımlama yetkiniz yok (Personeller ekranında Kayıt Ekleyebilir)."); return; }
        var baslik = b.Baslik;
        // The name is checked only against facility templates, ignoring case; if "İzin Formu"
        // already exists there, the copy is named "İzin Formu (Kopya)". Only one suffix is ever
        // added.
        if (_belgeler.Any(x => !x.Standart && x.Baslik.Equals(baslik, StringComparison.CurrentCultureIgnoreCase)))
            baslik += " (Kopya)";
        var yeni = new IkBelgeSablon
        {
            Baslik = baslik,
            Grup = "Tesis Belgeleri",
            Icerik = b.Icerik,
            Sira = _belgeler.Count(x => !x.Standart) + 1
        };
        using var f = new IkBelgeEditorForm(yeni);
        if (f.ShowDialog(this) == DialogResult.OK) Yukle(f.Belge.Id);
    }

    private void Yazdir()
    {
        var b = Secili;
        if (b == null) { Mesaj.Bilgi(this, "Yazdırılacak belgeyi seçin."); return; }
        if (!_ey.Yazdir && !Oturum.Yetki.TamYetki)
        { Mesaj.Uyari(this, "Yazdırma yetkiniz yok."); return; }
        Dictionary<string, string>? ozel = null;
        // Elle doldurulacak alanları topla.
        var soruRich = new RichTextBox { Rtf = b.Icerik };
        var sorular = IkPersonelBelgeYazdir.Sorular(soruRich.Text);
        if (sorular.Count > 0)
        {
            using var d = new IkElleAlanDialog(sorular, b.Baslik);
            // Cancelling the manual-field dialog aborts printing; when there are no questions,
            // ozel stays null.
            if (d.ShowDialog(this) != DialogResult.OK) return;
            ozel = d.Degerler;
        }
        try
        {
            using PrintDocument pd = IkPersonelBelgeYazdir.Belge(b, _liste, _y, ozel);
            RaporMotor.Onizle(this, pd);
            // The log names at most five people and adds an ellipsis beyond that; it records a
            // person id only for a single-person print, otherwise 0. For 7 people it lists 5 names
            // plus " …" with id 0.
            LogServis.Yaz("IK_PERSONEL", "Belge Yazdır",
                b.Baslik + ": " + string.Join(", ", _liste.Take(5).Select(p => p.AdSoyad)) + (_liste.Count > 5 ? " …" : ""),
                _liste.Count == 1 ? _liste[0].Id : 0);
        }
        catch (Exception ex) { Mesaj.Hata(this, "Belge hazırlanamadı:\n" + ex.Message); }
    }
}
