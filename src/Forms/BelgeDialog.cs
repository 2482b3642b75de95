/*
 * Shows a modal window that lists the files attached to one record, identified by a table name and
 * row id. The user can add a file from disk or from a scanner, open the selected file, or hide it.
 * Every change to the list goes through Yenile. Yenile reloads _belgeler from BelgeServis and
 * rebuilds the grid rows in the same order, so a grid row index is also a list index. The awaited
 * add and open actions set _calisiyor while they run. While it is set, the open and delete buttons
 * are disabled and the window refuses to close.
 */
using ElmeMex.Masaustu.Satis;

namespace ElmeMex.Masaustu.Forms;

/// <summary>Belgeler penceresi — seçili kaydın dosyalarını listeler; ekle (dosya
/// seçici ya da tarayıcı), indir/önizle, sil.</summary>
internal sealed class BelgeDialog : Form
{
    /// <summary>
    /// This is the only way to open the dialog, because the constructor is private. It blocks until
    /// the window closes, and the using statement disposes the form afterwards.
    /// </summary>
    public static void Goster(IWin32Window? sahip, string tablo, int tabloId, string kayitBaslik)
    {
        using BelgeDialog f = new(tablo, tabloId, kayitBaslik);
        f.ShowDialog(sahip);
    }

    private readonly string _tablo;
    private readonly int _tabloId;
    private readonly DataGridView _grid = new();
    private readonly Label _durum = new();
    private readonly PosButton _indirBtn;
    private readonly PosButton _silBtn;
    private readonly NovaSpinner _spinner = new("İşleniyor…", 96);
    /// <summary>
    /// Row i of _grid shows entry i of this list, because Yenile fills both in one loop. Each
    /// refresh replaces the list rather than changing it.
    /// </summary>
    private List<BelgeKayit> _belgeler = new();
    /// <summary>
    /// Set only by the three async handlers, for the length of their awaited work. The synchronous
    /// delete does not set it.
    /// </summary>
    private bool _calisiyor;

    private BelgeDialog(string tablo, int tabloId, string kayitBaslik)
    {
        _tablo = tablo; _tabloId = tabloId;
        Text = "CyvoDor — Belgeler";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = false;
        ClientSize = new Size(760, 460);
        MinimumSize = new Size(580, 360);
        BackColor = UiTema.Arkaplan;
        Font = new Font("Segoe UI", 9.5f);
        KeyPreview = true;

        // The header title is the record caption passed to Goster.
        Panel ust = new() { Dock = DockStyle.Top, Height = 46, BackColor = UiTema.Marka };
        ust.Controls.Add(new Label
        {
            Text = "BELGELER — " + kayitBaslik,
            ForeColor = Color.White,
            AutoSize = true,
            Font = new Font("Segoe UI", 11.5f, FontStyle.Bold),
            Location = new Point(12, 12),
            AutoEllipsis = true,
        });

        // The buttons sit in this flow panel, which fills what the right-docked Kapat button
        // leaves inside altBanner.
        FlowLayoutPanel alt = new() { Dock = DockStyle.Fill, WrapContents = false, BackColor = UiTema.Panel };
        alt.Controls.Add(Btn("Belge Ekle…", UiTema.Basari, UiTema.BasariKoyu, (_, _) => EkleTikla(), 130));
        alt.Controls.Add(Btn("Tarayıcıdan Ekle…", Color.FromArgb(8, 145, 178), Color.FromArgb(14, 116, 144), (_, _) => TaraTikla(), 160));
        _indirBtn = Btn("İndir / Önizle", UiTema.Vurgu, UiTema.VurguKoyu, (_, _) => IndirTikla(), 140);
        alt.Controls.Add(_indirBtn);
        _silBtn = Btn("Sil", UiTema.Tehlike, UiTema.TehlikeKoyu, (_, _) => SilTikla(), 90);
        alt.Controls.Add(_silBtn);
        PosButton kapat = new() { Text = "Kapat (Esc)", Renk = UiTema.GriButon, UstMetin = UiTema.Metin, Dock = DockStyle.Right, Width = 110, Font = new Font("Segoe UI", 9.5f, FontStyle.Bold) };
        kapat.Click += (_, _) => Close();
        // Setting CancelButton also maps Esc to Kapat. ProcessCmdKey handles Esc first when the
        // dialog is idle.
        CancelButton = kapat;

        Panel altBanner = new() { Dock = DockStyle.Top, Height = 50, BackColor = UiTema.Panel, Padding = new Padding(12, 8, 12, 8) };
        altBanner.Controls.Add(alt);
        altBanner.Controls.Add(kapat);

        _grid.Dock = DockStyle.Fill;
        _grid.ReadOnly = true;
        _grid.AllowUserToAddRows = false;
        _grid.MultiSelect = false;
        _grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        _grid.RowHeadersVisible = false;
        _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        UiTema.IzgaraStil(_grid);
        _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Belge Adı", FillWeight = 32f, ReadOnly = true });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Tür", FillWeight = 8f, ReadOnly = true });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Açıklama", FillWeight = 28f, ReadOnly = true });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Eklenme Tarihi", FillWeight = 16f, ReadOnly = true });
        // RowIndex is -1 when a column header is double-clicked, so header double-clicks do not
        // trigger a download.
        _grid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) IndirTikla(); };
        _grid.SelectionChanged += (_, _) => ButonlariGuncelle();

        Panel orta = new() { Dock = DockStyle.Fill, BackColor = UiTema.Arkaplan, Padding = new Padding(12, 8, 12, 4) };
        orta.Controls.Add(_grid);

        Panel banner = new() { Dock = DockStyle.Bottom, Height = 30, BackColor = UiTema.Panel, Padding = new Padding(12, 6, 12, 0) };
        _durum.AutoSize = true;
        _durum.ForeColor = UiTema.MetinSoluk;
        _durum.Font = new Font("Segoe UI", 9f);
        banner.Controls.Add(_durum);

        Controls.Add(orta);
        Controls.Add(banner);
        Controls.Add(altBanner);
        Controls.Add(ust);
        Controls.Add(_spinner);
        // The Fill panel is brought to the front so it is docked last and takes only the space
        // left between the top and bottom bars.
        orta.BringToFront();

        // This catches every close path, including Kapat, Esc and the title-bar button. The close
        // is cancelled with a warning while work is running.
        FormClosing += (_, e) =>
        {
            if (_calisiyor)
            {
                Mesaj.Goster(this, "İşlem sürüyor — bitmeden kapatılamaz.", "CyvoDor", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                e.Cancel = true;
            }
        };
        // The first load runs once the window is visible, so a load error message appears over the
        // dialog.
        Shown += (_, _) => Yenile();
    }

    /// <summary>
    /// CurrentRow is null on an empty grid. The bounds check returns null if the row index falls
    /// outside _belgeler.
    /// </summary>
    private BelgeKayit? SeciliBelge() =>
        _grid.CurrentRow?.Index is int i && i >= 0 && i < _belgeler.Count ? _belgeler[i] : null;

    private void ButonlariGuncelle()
    {
        // Open and delete need both a selected row and an idle dialog.
        bool var = SeciliBelge() != null && !_calisiyor;
        _indirBtn.Enabled = var;
        _silBtn.Enabled = var;
    }

    private void Yenile()
    {
        // If the load fails, the list becomes empty, so the grid is cleared and the status line
        // reads "0 belge".
        try { _belgeler = BelgeServis.Liste(_tablo, _tabloId); }
        catch (Exception ex)
        {
            Mesaj.Goster(this, "Belgeler alınamadı:\n" + ex.Message, "CyvoDor", MessageBoxButtons.OK, MessageBoxIcon.Error);
            _belgeler = new List<BelgeKayit>();
        }
        _grid.Rows.Clear();
        foreach (BelgeKayit k in _belgeler)
            _grid.Rows.Add(k.BelgeAdi, k.BelgeTuru.ToUpperInvariant(), k.BelgeAciklama, k.EklemeZamani.ToString("dd.MM.yyyy HH:mm"));
        // The count is always shown. A warning about the missing Google Drive connection is added
        // only when BelgeServis reports no connection.
        _durum.Text = $"{_belgeler.Count} belge"
            + (BelgeServis.DriveBagliMi ? "" : "   ·   ⚠ Google Drive bağlı değil (Servis → Google Drive Bağlantısı)");
        ButonlariGuncelle();
    }

    private async void EkleTikla()
    {
        using OpenFileDialog ofd = new()
        {
            Title = "Belge seç (PDF, resim, Excel, Word — çalıştırılabilir dosyalar kabul edilmez)",
            Filter = BelgeServis.FiltreMetni(),
        };
        if (ofd.ShowDialog(this) != DialogResult.OK) return;
        // The extension is checked again after the picker, because a user can type a file name
        // that the filter would not list.
        if (!BelgeServis.UzantiIzinli(ofd.FileName)) { Mesaj.Goster(this, "Bu dosya türü desteklenmiyor.", "CyvoDor", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
        _calisiyor = true; ButonlariGuncelle();
        _spinner.Baslat("Yükleniyor…");
        try
        {
            // Files picked from disk get an empty description. Scanned files get a fixed one
            // instead.
            await BelgeServis.EkleAsync(_tablo, _tabloId, ofd.FileName, "");
            // The list is refreshed only after a successful upload. On failure the grid keeps its
            // previous rows.
            Yenile();
        }
        catch (Exception ex) { Mesaj.Goster(this, "Yüklenemedi:\n" + ex.Message, "CyvoDor", MessageBoxButtons.OK, MessageBoxIcon.Error); }
        finally { _spinner.Bitir(); _calisiyor = false; ButonlariGuncelle(); }
    }

    private async void TaraTikla()
    {
        string? yol;
        // A null path means nothing was scanned, and the handler returns without touching the busy
        // state.
        try { yol = TaramaServis.Tara(); }
        catch (Exception ex) { Mesaj.Goster(this, "Tarayıcı açılamadı:\n" + ex.Message, "CyvoDor", MessageBoxButtons.OK, MessageBoxIcon.Error); return; }
        if (yol == null) return;
        _calisiyor = true; ButonlariGuncelle();
        _spinner.Baslat("Yükleniyor…");
        try
        {
            await BelgeServis.EkleAsync(_tablo, _tabloId, yol, "Tarayıcıdan eklendi");
            Yenile();
        }
        catch (Exception ex) { Mesaj.Goster(this, "Yüklenemedi:\n" + ex.Message, "CyvoDor", MessageBoxButtons.OK, MessageBoxIcon.Error); }
        finally
        {
            // The scanned file is removed after the upload attempt, whether it succeeded or not.
            // Any failure to delete it is ignored.
            try { File.Delete(yol); } catch { /* geçici dosya silinemedi — önemsiz */ }
            _spinner.Bitir(); _calisiyor = false; ButonlariGuncelle();
        }
    }

    /// <summary>Seçili belgeyi indirip açar.</summary>
    private async void IndirTikla()
    {
        BelgeKayit? b = SeciliBelge();
        if (b == null) { Mesaj.Goster(this, "Önce bir belge seçin.", "CyvoDor", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
        _calisiyor = true; ButonlariGuncelle();
        _spinner.Baslat("Açılıyor…");
        // No refresh follows, because opening a document does not change the list.
        try { await BelgeServis.IndirVeAcAsync(b); }
        catch (Exception ex) { Mesaj.Goster(this, "Açılamadı:\n" + ex.Message, "CyvoDor", MessageBoxButtons.OK, MessageBoxIcon.Error); }
        finally { _spinner.Bitir(); _calisiyor = false; ButonlariGuncelle(); }
    }

    private void SilTikla()
    {
        BelgeKayit? b = SeciliBelge();
        if (b == null) { Mesaj.Goster(this, "Önce bir belge seçin.", "CyvoDor", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
        // Only an explicit Yes continues. The message tells the user that the record is hidden and
        // the cloud copy is kept.
        if (Mesaj.Goster(this, $"\"{b.BelgeAdi}\" silinsin mi?\n(Kayıt gizlenir, buluttaki dosya silinmez.)",
            "CyvoDor", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        // This runs synchronously without setting _calisiyor. The list reloads only after the
        // delete succeeds.
        try { BelgeServis.Sil(b.BelgelerId); Yenile(); }
        catch (Exception ex) { Mesaj.Goster(this, "Silinemedi:\n" + ex.Message, "CyvoDor", MessageBoxButtons.OK, MessageBoxIcon.Error); }
    }

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // When idle, Esc closes the dialog here. When busy, the key goes to base handling, where
        // the cancel button's close is refused by the FormClosing handler.
        if (keyData == Keys.Escape && !_calisiyor) { Close(); return true; }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    /// <summary>
    /// This is the shared button factory. A null alt colour gives theme-coloured text, otherwise
    /// the text is white. Buttons are 34 high with the given width, and an 8-pixel right margin
    /// spaces them in the flow panel.
    /// </summary>
    internal static PosButton Btn(string t, Color renk, Color? alt, EventHandler tik, int w = 130)
    {
        PosButton b = new() { Text = t, Renk = renk, RenkAlt = alt, UstMetin = alt is null ? UiTema.Metin : Color.White, Size = new Size(w, 34), Margin = new Padding(0, 0, 8, 0), Font = new Font("Segoe UI", 9.5f, FontStyle.Bold) };
        b.Click += tik;
        return b;
    }
}
