/*
 * Shows the SGK occupation-code catalogue and provides a small dialog for picking one code. Both
 * read from `IkTanimServis.MeslekKodlari` with the search text: the list passes 0 as the second
 * argument, the dialog passes 300. The list form starts a background central sync when it is
 * created. It also offers a manual "update from central" button and, only for users with central
 * write rights, an Excel import. After either action it reloads the grid. The dialog re-queries
 * 300 ms after the last keystroke, and it fills `Secilen` and closes with `OK` when a row is
 * picked by Enter, double-click or the button.
 */
using ElmeMex.Masaustu.Common;
using ElmeMex.Masaustu.IK;

namespace ElmeMex.Masaustu.Forms;

/// <summary>
/// Senaryo 6: SGK meslek kodu kataloğu. Katalog merkezden gelir; merkeze yazma yetkisi
/// olan kullanıcı Excel'den yükleyebilir.
/// </summary>
public sealed class IkMeslekKoduListForm : BaseListForm<IkMeslekKodu>
{
    protected override string EkranBaslik => "SGK Meslek Kodları";
    protected override bool BelgeVar => false;
    protected override bool DurumSekmeleriVar => false;
    protected override string AramaIpucu => "Kod ya da meslek adı ara…";
    /// <summary>
    /// The grid is allowed up to 20000 rows for this list.
    /// </summary>
    protected override int IzgaraLimit => 20000;

    public IkMeslekKoduListForm()
    {
        // The background sync is requested from the constructor, before the user triggers
        // anything.
        IkMerkezSenkron.ArkaPlandaBirKez();
    }

    protected override IEnumerable<(string, Action<PosButton>)> EkButonlar
    {
        get
        {
            yield return ("Merkezden Güncelle", _ =>
            {
                try
                {
                    // The wait cursor is reset in `finally`, so it is cleared even when the sync
                    // throws.
                    UseWaitCursor = true;
                    var sonuc = IkMerkezSenkron.Calistir(true, false, "MESLEK");
                    // The grid is reloaded before the message box, so the new rows are already
                    // visible behind it.
                    Yenile();
                    // If the sync reports errors, they are shown one per line instead of the count
                    // of added codes.
                    Bilgi(sonuc.Hatalar.Count > 0 ? string.Join("\n", sonuc.Hatalar) : $"Merkezden {sonuc.Eklenen} meslek kodu alındı.");
                }
                catch (Exception ex) { Bilgi("Merkeze ulaşılamadı:\n" + ex.Message); }
                finally { UseWaitCursor = false; }
            });
            // The Excel button is yielded only when `MerkezYazabilir` is true at the moment the
            // button list is enumerated.
            if (IkMerkezSenkron.MerkezYazabilir)
                yield return ("Excel'den Yükle (Merkez)", _ =>
                {
                    using var f = new IkMeslekAktarForm();
                    // The list is reloaded only when the import dialog closes with `OK`.
                    if (f.ShowDialog(this) == DialogResult.OK) Yenile();
                });
        }
    }

    protected override void KolonlariKur()
    {
        Kol("kod", "Meslek Kodu", 10, DataGridViewContentAlignment.MiddleLeft);
        Kol("ad", "Meslek Adı", 60, DataGridViewContentAlignment.MiddleLeft);
    }

    protected override IEnumerable<IkMeslekKodu> Getir(GridSorgu sorgu) => IkTanimServis.MeslekKodlari(sorgu.Arama, 0);

    protected override object[] SatirDegerleri(IkMeslekKodu x) => [x.Kodu, x.Adi];

    /// <summary>
    /// With no rows and no search text, the catalogue itself is empty, so a hint is shown. A search
    /// that matches nothing still shows "0 meslek kodu".
    /// </summary>
    protected override string OzetMetni(IReadOnlyList<IkMeslekKodu> kayitlar) =>
        kayitlar.Count > 0 || Arama.Text.Trim().Length > 0
            ? $"{kayitlar.Count} meslek kodu"
            : "Katalog boş — “Merkezden Güncelle” ile alın (merkezde de yoksa Nova girişinde Excel'den yüklenir).";
}

/// <summary>Personel kartındaki meslek alanı için küçük seçim penceresi (arama + çift tık ile seç).</summary>
public sealed class IkMeslekSecDialog : Form
{
    /// <summary>
    /// Stays null unless `Sec` finds a tagged current row; callers should read it only after
    /// `DialogResult.OK`.
    /// </summary>
    public IkMeslekKodu? Secilen { get; private set; }

    private readonly TextBox _ara;
    private readonly DataGridView _grid;
    /// <summary>
    /// A debounce timer: each edit of the search box restarts it, so the database is queried once
    /// the typing pauses.
    /// </summary>
    private readonly System.Windows.Forms.Timer _bekle;

    public IkMeslekSecDialog(string baslangic)
    {
        _ara = new TextBox { Font = new Font("Segoe UI", 12F), Dock = DockStyle.Top };
        _grid = IkUi.Izgara();
        _bekle = new System.Windows.Forms.Timer { Interval = 300 };
        Text = "SGK Meslek Kodu Seç";
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(760, 520);
        BackColor = UiTema.Panel;
        Font = new Font("Segoe UI", 10F);
        KeyPreview = true;
        IkUi.Kolon(_grid, "kod", "Kod", 18, DataGridViewContentAlignment.MiddleLeft);
        IkUi.Kolon(_grid, "ad", "Meslek Adı", 82, DataGridViewContentAlignment.MiddleLeft);
        // Row index -1 is the header row, so double-clicking a column header does not select
        // anything.
        _grid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) Sec(); };

        // Because the panel flows right to left, the first button added ("Seç") ends up at the far
        // right.
        var alt = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 54, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(10, 8, 10, 8), BackColor = UiTema.Panel };
        var sec = new PosButton { Text = "Seç (Enter)", Renk = UiTema.Basari, RenkAlt = UiTema.BasariKoyu, Size = new Size(150, 36), Font = new Font("Segoe UI", 10.5F, FontStyle.Bold) };
        sec.Click += (_, _) => Sec();
        var vazgec = new PosButton { Text = "Vazgeç", Renk = UiTema.GriButon, UstMetin = UiTema.Metin, Size = new Size(110, 36), Margin = new Padding(0, 0, 8, 0) };
        vazgec.Click += (_, _) => Close();
        alt.Controls.Add(sec);
        alt.Controls.Add(vazgec);

        var ustBar = new Panel { Dock = DockStyle.Top, Height = 44, Padding = new Padding(10, 8, 10, 4), BackColor = UiTema.Panel };
        ustBar.Controls.Add(_ara);

        // Docked controls are laid out starting with the one added last. The title bar takes the
        // top edge first, then the bottom bar, then the search bar below the title. The grid was
        // added first, so it fills what remains.
        Controls.Add(_grid);
        Controls.Add(ustBar);
        Controls.Add(alt);
        Controls.Add(UiTema.BaslikBar(this, "SGK Meslek Kodu Seç"));

        // The initial text is set before the `TextChanged` handler is attached, so it does not
        // start the timer; the `Load` handler performs the first query.
        _ara.Text = baslangic;
        _ara.TextChanged += (_, _) => { _bekle.Stop(); _bekle.Start(); };
        // The timer is stopped on its first tick so that each pause in typing runs `Doldur` only
        // once.
        _bekle.Tick += (_, _) => { _bekle.Stop(); Doldur(); };
        // Selecting all of the initial text lets the user's first keystroke replace it.
        Load += (_, _) => { Doldur(); _ara.Focus(); _ara.SelectAll(); };
        EnterGecis.Uygula(this, _ara);
    }

    private void Doldur()
    {
        // The grid is cleared before the query, so if the query fails it stays empty behind the
        // error message.
        _grid.Rows.Clear();
        List<IkMeslekKodu> liste;
        try { liste = IkTanimServis.MeslekKodlari(_ara.Text, 300); }
        catch (Exception ex)
        {
            Mesaj.Goster(this, "Meslek kodları okunamadı:\n" + ex.Message, "CyvoDor", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }
        foreach (var x in liste)
        {
            var satir = _grid.Rows.Add(x.Kodu, x.Adi);
            // The row's `Tag` holds the full object, which `Sec` reads back.
            _grid.Rows[satir].Tag = x;
        }
        // The "catalogue empty" message appears only when nothing came back for an empty search,
        // not when a typed search finds no match.
        if (liste.Count == 0 && _ara.Text.Trim().Length == 0)
            Mesaj.Goster(this, "Meslek kodu katalogu boş. Bordro Tanımları → SGK Meslek Kodları → “Merkezden Güncelle”.", "CyvoDor", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    private void Sec()
    {
        // With no current row, or a row without an `IkMeslekKodu` tag, nothing is selected and the
        // dialog stays open.
        if (_grid.CurrentRow?.Tag is not IkMeslekKodu x) return;
        Secilen = x;
        DialogResult = DialogResult.OK;
        Close();
    }

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        switch (keyData)
        {
            // Escape closes the dialog without setting `Secilen`.
            case Keys.Escape: Close(); return true;
            // Enter selects the grid's current row even while the focus is in the search box.
            case Keys.Enter: Sec(); return true;
            // The Down arrow moves focus from the search box into the grid; in every other case
            // the key goes to the default handling.
            case Keys.Down when _ara.Focused: _grid.Focus(); return true;
        }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    protected override void Dispose(bool disposing)
    {
        // The timer is disposed here because it is not part of the form's `Controls`.
        if (disposing) _bekle.Dispose();
        base.Dispose(disposing);
    }
}
