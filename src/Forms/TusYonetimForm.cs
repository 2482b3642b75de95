/*
 * Edits the quick-sale key groups and their key slots through TusServis, and sets the sale
 * screen's key grid size. The group list on the left drives the slot grid on the right: each
 * selection change reloads the slots of the selected group. Group reordering stays in memory
 * (_grupListe order plus _siraDegisti) until SiraKaydet persists it, which happens before every
 * group reload, before adding a group and on closing. Slot actions call TusServis at once and then
 * reload with SlotlariYukle(sira), so the same key position stays selected.
 */
using System.Globalization;
using ElmeMex.Masaustu.Data;
using ElmeMex.Masaustu.Satis;

namespace ElmeMex.Masaustu.Forms;

/// <summary>
/// TUS Yönetim: hızlı satış tuş grupları (ekle, adlandır, sil / geri al, sırala) ve seçili grubun
/// tuş yerleri (ürün ata, boşalt, yer değiştir, başka gruba taşı) — <see cref="TusServis"/>.
/// Satış ekranının tuş ızgarası boyutu (sütun × satır) da buradan ayarlanır.
/// </summary>
public sealed class TusYonetimForm : Form
{
    /// <summary>
    /// Used as FormatProvider for the price columns, so "N2" prints with Turkish digit grouping and
    /// decimal separators.
    /// </summary>
    private static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");
    private readonly ListBox _gruplar = new() { Dock = DockStyle.Fill, IntegralHeight = false, Font = new Font("Segoe UI", 10.5F) };
    private readonly DataGridView _slotlar = new();
    /// <summary>
    /// Assigning a Value outside Minimum/Maximum throws ArgumentOutOfRangeException, which is why
    /// the stored settings are clamped to these same ranges before assignment.
    /// </summary>
    private readonly NumericUpDown _cols = new() { Minimum = 1, Maximum = 10, Width = 60 };
    private readonly NumericUpDown _rows = new() { Minimum = 1, Maximum = 12, Width = 60 };
    private readonly Label _durum = new() { AutoSize = true, ForeColor = UiTema.MetinSoluk, Margin = new Padding(12, 8, 0, 0) };
    /// <summary>
    /// Index-aligned with the items of _gruplar and with _slotListe's grid rows; SeciliGrup and
    /// SeciliSlot read by the control's index, so any change to one side must be mirrored on the
    /// other.
    /// </summary>
    private List<TusGrup> _grupListe = new();
    private List<TusSlot> _slotListe = new();
    /// <summary>
    /// Set only by GrupTasi and cleared by SiraKaydet; true means the order in _grupListe is not
    /// yet stored.
    /// </summary>
    private bool _siraDegisti;

    public TusYonetimForm()
    {
        Text = "CyvoDor — TUS Yönetim";
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(1080, 680);
        MinimumSize = new Size(880, 520);
        BackColor = UiTema.Panel;
        Font = new Font("Segoe UI", 10F);
        Icon = UiTema.UygulamaSimgesi;
        KeyPreview = true;

        // ---- Sol: gruplar ----
        var sol = new Panel { Dock = DockStyle.Left, Width = 300, Padding = new Padding(12, 6, 6, 8) };
        var grupBtn = new TableLayoutPanel { Dock = DockStyle.Bottom, Height = 132, ColumnCount = 2, RowCount = 3 };
        grupBtn.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50)); grupBtn.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        grupBtn.Controls.Add(Btn("+ Yeni Grup", UiTema.Basari, GrupEkle), 0, 0);
        grupBtn.Controls.Add(Btn("Adı Değiştir", UiTema.Vurgu, GrupAdlandir), 1, 0);
        grupBtn.Controls.Add(Btn("▲ Yukarı", UiTema.GriButon, () => GrupTasi(-1)), 0, 1);
        grupBtn.Controls.Add(Btn("▼ Aşağı", UiTema.GriButon, () => GrupTasi(+1)), 1, 1);
        grupBtn.Controls.Add(Btn("Grubu Sil", UiTema.Tehlike, GrupSil), 0, 2);
        grupBtn.Controls.Add(Btn("Silinenler…", UiTema.GriButon, GrupGeriAl), 1, 2);
        sol.Controls.Add(_gruplar);
        sol.Controls.Add(grupBtn);
        sol.Controls.Add(new Label { Text = "TUS Grupları", Dock = DockStyle.Top, Height = 26, Font = new Font("Segoe UI", 10F, FontStyle.Bold) });
        // Called without seciliSira, so a fresh group selection highlights no row.
        _gruplar.SelectedIndexChanged += (_, _) => SlotlariYukle();

        // ---- Sağ: tuş yerleri ----
        UiTema.IzgaraStil(_slotlar);
        _slotlar.Dock = DockStyle.Fill;
        _slotlar.MultiSelect = false;
        _slotlar.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        // Each tuple is header, fill weight and format; a null format becomes "".
        foreach (var (b, a, f) in new (string, int, string?)[] { ("Sıra", 10, "0"), ("Ürün", 50, null), ("Fiyat", 16, "N2"), ("Barkod", 24, null) })
            _slotlar.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = b, FillWeight = a, ReadOnly = true, DefaultCellStyle = { Format = f ?? "", FormatProvider = Tr } });
        // RowIndex is -1 for the header row, so double-clicking a header does not open the assign
        // dialog.
        _slotlar.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) UrunAta(); };
        var sag = new Panel { Dock = DockStyle.Fill, Padding = new Padding(6, 6, 12, 8) };
        var slotBtn = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 48, WrapContents = false, Padding = new Padding(0, 6, 0, 0) };
        slotBtn.Controls.Add(Btn("Ürün Ata…", UiTema.Basari, UrunAta, 120));
        slotBtn.Controls.Add(Btn("Boşalt", UiTema.Tehlike, SlotBosalt, 90));
        slotBtn.Controls.Add(Btn("▲", UiTema.GriButon, () => SlotTasi(-1), 50));
        slotBtn.Controls.Add(Btn("▼", UiTema.GriButon, () => SlotTasi(+1), 50));
        slotBtn.Controls.Add(Btn("Başka Gruba…", UiTema.Vurgu, BaskaGruba, 130));
        slotBtn.Controls.Add(Btn("Resim Sihirbazı…", Color.FromArgb(147, 51, 234), ResimSihirbazi, 150));
        sag.Controls.Add(_slotlar);
        sag.Controls.Add(slotBtn);
        sag.Controls.Add(new Label { Text = "Tuş yerleri (çift tık: ürün ata)", Dock = DockStyle.Top, Height = 26, Font = new Font("Segoe UI", 10F, FontStyle.Bold) });

        // ---- Üst: ızgara boyutu ----
        var ust = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 46, Padding = new Padding(12, 8, 12, 4), WrapContents = false };
        ust.Controls.Add(new Label { Text = "Satış ekranı tuş ızgarası — sütun:", AutoSize = true, Margin = new Padding(0, 6, 6, 0) });
        ust.Controls.Add(_cols);
        ust.Controls.Add(new Label { Text = "satır:", AutoSize = true, Margin = new Padding(12, 6, 6, 0) });
        ust.Controls.Add(_rows);
        ust.Controls.Add(_durum);
        // Defaults are 3 columns and 4 rows; clamping keeps an out-of-range stored value from
        // throwing on assignment.
        _cols.Value = Math.Clamp(Ayarlar.Tam("tus_cols", 3), 1, 10);
        _rows.Value = Math.Clamp(Ayarlar.Tam("tus_rows", 4), 1, 12);
        // Written on every change, including each arrow click; there is no separate save step for
        // grid size.
        _cols.ValueChanged += (_, _) => Ayarlar.Yaz("tus_cols", (int)_cols.Value);
        _rows.ValueChanged += (_, _) => Ayarlar.Yaz("tus_rows", (int)_rows.Value);

        // Docking runs from the last-added control to the first, so the title bar takes the top
        // edge, then the size strip, then the left panel, and sag fills what remains.
        Controls.Add(sag);
        Controls.Add(sol);
        Controls.Add(ust);
        Controls.Add(UiTema.BaslikBar(this, "TUS Yönetim", 44));

        // Works while a child control has focus because KeyPreview is on.
        KeyDown += (_, e) => { if (e.KeyCode == Keys.Escape) Close(); };
        // Id 0 matches no group in GruplariYukle, so the first group is selected.
        Load += (_, _) => GruplariYukle(0);
        // Stores a pending group reorder on any form closing.
        FormClosing += (_, _) => SiraKaydet();
    }

    /// <summary>
    /// A width of 0 docks the button to fill its table cell; otherwise it gets a fixed 36-pixel
    /// height. Grey buttons get the theme's text color.
    /// </summary>
    private static PosButton Btn(string t, Color renk, Action tik, int genislik = 0)
    {
        var b = new PosButton { Text = t, Renk = renk, Margin = new Padding(2), Font = new Font("Segoe UI", 9.5F, FontStyle.Bold) };
        if (renk == UiTema.GriButon) b.UstMetin = UiTema.Metin;
        if (genislik > 0) b.Size = new Size(genislik, 36); else b.Dock = DockStyle.Fill;
        b.Click += (_, _) => tik();
        return b;
    }

    /// <summary>
    /// Null when nothing is selected or when the index falls outside _grupListe.
    /// </summary>
    private TusGrup? SeciliGrup => _gruplar.SelectedIndex >= 0 && _gruplar.SelectedIndex < _grupListe.Count ? _grupListe[_gruplar.SelectedIndex] : null;
    /// <summary>
    /// Follows CurrentRow, not Selected, so code that changes the selection must also move
    /// CurrentCell.
    /// </summary>
    private TusSlot? SeciliSlot => (_slotlar.CurrentRow?.Index ?? -1) is var i && i >= 0 && i < _slotListe.Count ? _slotListe[i] : null;

    private void Hata(string ne, Exception ex) => Mesaj.Hata(this, ne + ":\n" + ex.Message, "TUS Yönetim");

    /// <summary>
    /// Saves a pending reorder first, because the list is replaced with a fresh read from
    /// TusServis. Setting SelectedIndex fires SlotlariYukle through the event; an empty list fires
    /// nothing, so the grid is cleared explicitly.
    /// </summary>
    private void GruplariYukle(int seciliId)
    {
        try
        {
            SiraKaydet();
            _grupListe = TusServis.Gruplar();
            _gruplar.Items.Clear();
            foreach (var g in _grupListe) _gruplar.Items.Add(g.Ad);
            // For example, after a delete seciliId is 0, FindIndex returns -1, and index 0 is
            // selected.
            int i = _grupListe.FindIndex(g => g.Id == seciliId);
            if (_grupListe.Count > 0) _gruplar.SelectedIndex = i >= 0 ? i : 0;
            else SlotlariYukle();
        }
        catch (Exception ex) { Hata("Gruplar alınamadı", ex); }
    }

    private void SlotlariYukle(int seciliSira = -1)
    {
        // Cleared before the group check so the grid and the status line are empty when no group
        // is selected.
        _slotlar.Rows.Clear();
        _slotListe = new();
        if (SeciliGrup is not { } g) { _durum.Text = ""; return; }
        try
        {
            _slotListe = TusServis.SlotlariGetir(g.Id);
            foreach (var s in _slotListe)
                _slotlar.Rows.Add(s.Sira, s.StokId > 0 ? s.Adi : "(boş)", s.StokId > 0 ? s.SFiyat1 : null, s.Barkod);
            // For example, 12 slots with 5 filled gives "Name: 5 ürün / 12 yer".
            _durum.Text = $"{g.Ad}: {_slotListe.Count(s => s.StokId > 0)} ürün / {_slotListe.Count} yer";
            int i = _slotListe.FindIndex(s => s.Sira == seciliSira);
            // Setting CurrentCell as well keeps SeciliSlot on the highlighted row.
            if (i >= 0) { _slotlar.ClearSelection(); _slotlar.Rows[i].Selected = true; _slotlar.CurrentCell = _slotlar.Rows[i].Cells[1]; }
        }
        catch (Exception ex) { Hata("Tuş yerleri alınamadı", ex); }
    }

    // ---- Gruplar ----
    private void GrupEkle()
    {
        string? ad = MetinGirDialog.Sor(this, "Yeni TUS Grubu", "Grup adı", "", 50, true);
        if (string.IsNullOrWhiteSpace(ad)) return;
        try
        {
            // Saves the pending order first, so the new group's sequence value (count + 1) lands
            // after the last stored position.
            SiraKaydet();
            TusServis.GrupEkle(ad.Trim(), _grupListe.Count + 1);
            LogServis.Ekle("TUSGRUP", 0, "TUS grubu eklendi: " + ad.Trim());
            // The new id is found by name from a fresh read; with duplicate names the last match
            // wins, and with no match id 0 selects the first group.
            var yeni = TusServis.Gruplar().LastOrDefault(g => g.Ad == ad.Trim());
            GruplariYukle(yeni?.Id ?? 0);
        }
        catch (Exception ex) { Hata("Grup eklenemedi", ex); }
    }

    private void GrupAdlandir()
    {
        if (SeciliGrup is not { } g) return;
        string? ad = MetinGirDialog.Sor(this, "Grup Adı", "Yeni ad", g.Ad, 50, true);
        // A name that is unchanged after trimming makes no service call.
        if (string.IsNullOrWhiteSpace(ad) || ad.Trim() == g.Ad) return;
        try { TusServis.GrupAdiGuncelle(g.Id, ad); GruplariYukle(g.Id); }
        catch (Exception ex) { Hata("Ad değiştirilemedi", ex); }
    }

    private void GrupSil()
    {
        if (SeciliGrup is not { } g) return;
        if (!Mesaj.Onay(this, $"'{g.Ad}' grubu silinsin mi?\n(Tuş yerleri korunur; 'Silinenler' ile geri alınabilir.)", "TUS Yönetim")) return;
        // Reloads with id 0, which selects the first remaining group.
        try { TusServis.GrupSil(g.Id, g.Ad); GruplariYukle(0); }
        catch (Exception ex) { Hata("Grup silinemedi", ex); }
    }

    private void GrupGeriAl()
    {
        try
        {
            var silinen = TusServis.SilinenGruplar();
            if (silinen.Count == 0) { Mesaj.Bilgi(this, "Silinmiş grup yok.", "TUS Yönetim"); return; }
            using var d = new Form { Text = "Silinen Gruplar", StartPosition = FormStartPosition.CenterParent, ClientSize = new Size(320, 360), FormBorderStyle = FormBorderStyle.FixedDialog, MinimizeBox = false, MaximizeBox = false, Font = Font };
            var lb = new ListBox { Dock = DockStyle.Fill, IntegralHeight = false };
            foreach (var g in silinen) lb.Items.Add(g.Ad);
            var al = new PosButton { Text = "Geri Al", Renk = UiTema.Basari, Dock = DockStyle.Bottom, Height = 40 };
            // Closing only with a selected item keeps lb.SelectedIndex valid at the silinen
            // lookup; the window's close box leaves the result as Cancel.
            al.Click += (_, _) => { if (lb.SelectedIndex >= 0) { d.DialogResult = DialogResult.OK; d.Close(); } };
            lb.DoubleClick += (_, _) => { if (lb.SelectedIndex >= 0) { d.DialogResult = DialogResult.OK; d.Close(); } };
            d.Controls.Add(lb); d.Controls.Add(al);
            if (d.ShowDialog(this) != DialogResult.OK) return;
            // List box items were added in silinen order, so the index maps directly.
            var sec = silinen[lb.SelectedIndex];
            TusServis.GrupGeriAl(sec.Id, sec.Ad);
            GruplariYukle(sec.Id);
        }
        catch (Exception ex) { Hata("Silinen gruplar alınamadı", ex); }
    }

    /// <summary>
    /// Swaps neighbours in memory only and rewrites both ListBox texts to keep items aligned with
    /// _grupListe. Selecting j fires the slot reload for the moved group. For example, i = 2 with
    /// yon -1 swaps with index 1.
    /// </summary>
    private void GrupTasi(int yon)
    {
        int i = _gruplar.SelectedIndex, j = i + yon;
        // Moving the top item up or the bottom item down does nothing.
        if (i < 0 || j < 0 || j >= _grupListe.Count) return;
        (_grupListe[i], _grupListe[j]) = (_grupListe[j], _grupListe[i]);
        _gruplar.Items[i] = _grupListe[i].Ad;
        _gruplar.Items[j] = _grupListe[j].Ad;
        _siraDegisti = true;
        _gruplar.SelectedIndex = j;
    }

    /// <summary>Değişmiş grup sırasını kaydeder (liste sırası = SIRA).</summary>
    private void SiraKaydet()
    {
        if (!_siraDegisti) return;
        // Cleared before the call, so after a failed save a later call does nothing until another
        // move sets the flag again.
        _siraDegisti = false;
        try { TusServis.GrupSiraKaydet(_grupListe); }
        catch (Exception ex) { Hata("Grup sırası kaydedilemedi", ex); }
    }

    // ---- Tuş yerleri ----
    private void UrunAta()
    {
        if (SeciliSlot is not { } s) return;
        string? ara = MetinGirDialog.Sor(this, "Ürün Ata", $"{s.Sira}. tuşa atanacak ürün (barkod ya da ad)", "", 60, true);
        if (string.IsNullOrWhiteSpace(ara)) return;
        try
        {
            // No hits gives a warning, one hit is used directly, and several open UrunSec; a null
            // from the picker returns without assigning.
            var bulunan = SatisServis.StokAra(ara.Trim());
            if (bulunan.Count == 0) { Mesaj.Uyari(this, "Ürün bulunamadı: " + ara.Trim(), "TUS Yönetim"); return; }
            StokBilgi stok = bulunan.Count == 1 ? bulunan[0] : UrunSec(bulunan)!;
            if (stok == null) return;
            // Maps stock id to the groups already holding it; a confirmation is needed only for an
            // id that is already assigned.
            var atanmis = TusServis.AtanmisStoklar();
            if (atanmis.TryGetValue(stok.StokId, out var nerede)
                && !Mesaj.Onay(this, $"{stok.Adi} zaten şu gruplarda var: {nerede}\nYine de atansın mı?", "TUS Yönetim")) return;
            TusServis.SlotAta(s.TusStokId, stok.StokId, stok.Barkod);
            // Reloads with the slot's Sira so the same key stays selected.
            SlotlariYukle(s.Sira);
        }
        catch (Exception ex) { Hata("Ürün atanamadı", ex); }
    }

    /// <summary>
    /// Rows are added in list order, so CurrentRow's index maps to liste. Pressing "Seç" with no
    /// current row returns null.
    /// </summary>
    private StokBilgi? UrunSec(List<StokBilgi> liste)
    {
        using var d = new Form { Text = "Ürün Seç", StartPosition = FormStartPosition.CenterParent, ClientSize = new Size(560, 420), MinimizeBox = false, MaximizeBox = false, Font = Font };
        var g = new DataGridView { Dock = DockStyle.Fill };
        UiTema.IzgaraStil(g);
        g.MultiSelect = false; g.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        g.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Ürün", FillWeight = 55, ReadOnly = true });
        g.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Barkod", FillWeight = 25, ReadOnly = true });
        g.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Fiyat", FillWeight = 20, ReadOnly = true, DefaultCellStyle = { Format = "N2", FormatProvider = Tr } });
        foreach (var x in liste) g.Rows.Add(x.Adi, x.Barkod, x.SFiyat1);
        var sec = new PosButton { Text = "Seç", Renk = UiTema.Basari, Dock = DockStyle.Bottom, Height = 40 };
        sec.Click += (_, _) => { d.DialogResult = DialogResult.OK; d.Close(); };
        g.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) { d.DialogResult = DialogResult.OK; d.Close(); } };
        d.Controls.Add(g); d.Controls.Add(sec);
        if (d.ShowDialog(this) != DialogResult.OK) return null;
        int i = g.CurrentRow?.Index ?? -1;
        return i >= 0 && i < liste.Count ? liste[i] : null;
    }

    private void SlotBosalt()
    {
        // An empty slot is ignored.
        if (SeciliSlot is not { } s || s.StokId <= 0) return;
        try { TusServis.SlotTemizle(s.TusStokId); SlotlariYukle(s.Sira); }
        catch (Exception ex) { Hata("Tuş boşaltılamadı", ex); }
    }

    /// <summary>
    /// Swaps the slot's contents with its neighbour through SlotTakas and then selects the
    /// neighbour's Sira, so the selection follows the moved product. For example, moving Sira 3
    /// down leaves Sira 4 selected.
    /// </summary>
    private void SlotTasi(int yon)
    {
        if (SeciliSlot is not { } s) return;
        int i = _slotListe.IndexOf(s), j = i + yon;
        if (j < 0 || j >= _slotListe.Count) return;
        try { TusServis.SlotTakas(s.TusStokId, _slotListe[j].TusStokId); SlotlariYukle(_slotListe[j].Sira); }
        catch (Exception ex) { Hata("Yer değiştirilemedi", ex); }
    }

    private void BaskaGruba()
    {
        // Needs a filled slot and a selected group.
        if (SeciliSlot is not { } s || s.StokId <= 0 || SeciliGrup is not { } g) return;
        // The current group is excluded; lb items follow hedefler's order, so the selected index
        // maps to the target.
        var hedefler = _grupListe.Where(x => x.Id != g.Id).ToList();
        if (hedefler.Count == 0) { Mesaj.Uyari(this, "Başka grup yok.", "TUS Yönetim"); return; }
        using var d = new Form { Text = "Hedef Grup", StartPosition = FormStartPosition.CenterParent, ClientSize = new Size(300, 340), FormBorderStyle = FormBorderStyle.FixedDialog, MinimizeBox = false, MaximizeBox = false, Font = Font };
        var lb = new ListBox { Dock = DockStyle.Fill, IntegralHeight = false };
        foreach (var h in hedefler) lb.Items.Add(h.Ad);
        var tamam = new PosButton { Text = "Taşı", Renk = UiTema.Vurgu, Dock = DockStyle.Bottom, Height = 40 };
        tamam.Click += (_, _) => { if (lb.SelectedIndex >= 0) { d.DialogResult = DialogResult.OK; d.Close(); } };
        d.Controls.Add(lb); d.Controls.Add(tamam);
        if (d.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            // A false result means the target group has no empty slot; the grid is reloaded in
            // either case.
            if (!TusServis.SlotBaskaGrubaTasi(s.TusStokId, hedefler[lb.SelectedIndex].Id, s.StokId, s.Barkod))
                Mesaj.Uyari(this, "Hedef grupta boş tuş yeri yok.", "TUS Yönetim");
            SlotlariYukle(s.Sira);
        }
        catch (Exception ex) { Hata("Taşınamadı", ex); }
    }

    private void ResimSihirbazi()
    {
        if (SeciliGrup is not { } g) return;
        // The wizard is modal and receives the group list; the using block disposes it after it
        // closes.
        using (var f = new TusResimSihirbazForm(g.Id, _grupListe)) f.ShowDialog(this);
        // Reloads without seciliSira, so no row stays selected afterwards.
        SlotlariYukle();
    }
}
