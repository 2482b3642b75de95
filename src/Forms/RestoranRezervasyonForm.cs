/*
 * Lists restaurant reservations for the picked date range and lets the user add, edit, delete, or
 * mark a reservation as no-show or cancelled through RestoranRezervasyonServis. The grid is
 * reloaded after each successful change. _liste holds the loaded records in the same order as the
 * grid rows, so the current row index leads straight to its record. Getir rebuilds both together
 * and tries to reselect the previously selected record by Id. In restaurant mode, "Masaya Oturt"
 * checks the selected reservation, stores it in OturtulacakRez and closes the form with
 * DialogResult.OK so the caller can read it.
 */
using System.Globalization;
using ElmeMex.Masaustu.Satis;

namespace ElmeMex.Masaustu.Forms;

/// <summary>
/// Restoran rezervasyonları: tarih aralığındaki kayıtlar; Yeni / Düzelt (RestoranRezervasyonKartForm), Sil,
/// Gelmedi / İptal. Restoran POS'tan açıldığında (restoranMod) seçili bekleyen rezervasyon "Masaya Oturt" ile
/// geri döner (OturtulacakRez) ve POS o masada adisyon başlatır.
/// </summary>
public sealed class RestoranRezervasyonForm : Form
{
    private static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");
    private readonly bool _restoranMod;
    private readonly DateTimePicker _bas = new() { Format = DateTimePickerFormat.Short, Width = 120 };
    private readonly DateTimePicker _bit = new() { Format = DateTimePickerFormat.Short, Width = 120 };
    private readonly DataGridView _grid = new();
    /// <summary>
    /// Parallel to the grid rows: index i here is row i there. It is replaced only when Listele
    /// succeeds.
    /// </summary>
    private List<RestoranRezervasyon> _liste = new();

    /// <summary>"Masaya Oturt" ile seçilen rezervasyon (restoranMod); yoksa null.</summary>
    public RestoranRezervasyon? OturtulacakRez { get; private set; }

    /// <summary>
    /// restoranMod only decides whether the "Masaya Oturt" button is created.
    /// </summary>
    public RestoranRezervasyonForm(bool restoranMod = false)
    {
        _restoranMod = restoranMod;
        Text = "CyvoDor — Rezervasyonlar";
        StartPosition = FormStartPosition.CenterParent;
        WindowState = FormWindowState.Maximized;
        MinimumSize = new Size(1000, 600);
        BackColor = UiTema.Arkaplan;
        Font = new Font("Segoe UI", 10.5f);
        KeyPreview = true;
        _bas.Value = DateTime.Today;
        // The default range is today plus seven days. Getir adds one more day to the end, so the
        // last day's reservations are included.
        _bit.Value = DateTime.Today.AddDays(7);

        UiTema.IzgaraStil(_grid);
        _grid.Dock = DockStyle.Fill;
        // Each tuple gives a column name, a header and a FillWeight. The column order must match
        // the values passed to Rows.Add in Getir.
        foreach (var (ad, baslik, w) in new[] { ("tarih", "Tarih", 12), ("saat", "Saat", 12), ("ad", "Ad Soyad", 20), ("tel", "Telefon", 13),
                     ("kisi", "Kişi", 6), ("salon", "Salon", 12), ("masa", "Masa", 12), ("durum", "Durum", 9), ("not", "Not", 18) })
            _grid.Columns[_grid.Columns.Add(ad, baslik)].FillWeight = w;
        // Double-clicking a header gives RowIndex -1, which is ignored.
        _grid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) Duzelt(); };

        var ust = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 54, BackColor = UiTema.Panel, Padding = new Padding(12, 8, 12, 6), WrapContents = false };
        ust.Controls.Add(new Label { Text = "Tarih:", AutoSize = true, Margin = new Padding(0, 9, 4, 0), Font = new Font("Segoe UI", 9.5f, FontStyle.Bold) });
        _bas.Margin = new Padding(0, 5, 4, 0);
        _bit.Margin = new Padding(0, 5, 10, 0);
        ust.Controls.Add(_bas);
        ust.Controls.Add(_bit);
        var alt = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 62, BackColor = UiTema.Panel, Padding = new Padding(10, 8, 10, 8), WrapContents = false };
        // Top-bar buttons are 36 high and bottom-bar buttons 44. When no second colour a is given,
        // UstMetin is set to the theme text colour.
        PosButton Btn(Control kap, string t, Color r, Color? a, int w, Action tik)
        {
            var b = new PosButton { Text = t, Size = new Size(w, kap == ust ? 36 : 44), Margin = new Padding(3), Yaricap = 8, Renk = r, RenkAlt = a, Font = new Font("Segoe UI", 9.5f, FontStyle.Bold) };
            if (a is null) b.UstMetin = UiTema.Metin;
            b.Click += (_, _) => tik();
            kap.Controls.Add(b);
            return b;
        }
        Btn(ust, "Getir", UiTema.Vurgu, UiTema.VurguKoyu, 90, Getir);
        Btn(ust, "Bugün", UiTema.GriButon, null, 80, () => { _bas.Value = DateTime.Today; _bit.Value = DateTime.Today; Getir(); });
        // Created only in restaurant mode, as the first button of the bottom bar.
        if (_restoranMod)
            Btn(alt, "Masaya Oturt", UiTema.Basari, UiTema.BasariKoyu, 150, Oturt);
        Btn(alt, "Yeni", Color.FromArgb(8, 145, 178), Color.FromArgb(14, 116, 144), 110, Yeni);
        Btn(alt, "Düzelt", UiTema.Mor, UiTema.Koyult(UiTema.Mor, 30), 110, Duzelt);
        Btn(alt, "Gelmedi", Color.FromArgb(217, 119, 6), Color.FromArgb(146, 64, 14), 110, () => DurumYap(RestoranRezervasyonServis.Gelmedi));
        Btn(alt, "İptal", Color.FromArgb(100, 116, 139), Color.FromArgb(71, 85, 105), 100, () => DurumYap(RestoranRezervasyonServis.Iptal));
        Btn(alt, "Sil", UiTema.Tehlike, UiTema.TehlikeKoyu, 90, Sil);
        Btn(alt, "Kapat (Esc)", UiTema.GriButon, null, 120, Close);

        // WinForms docks later-added controls first, so the title bar ends up above the top bar,
        // and the Fill grid, added first, takes the space left between the bars.
        Controls.Add(_grid);
        Controls.Add(ust);
        Controls.Add(alt);
        Controls.Add(UiTema.BaslikBar(this, "Rezervasyonlar"));
        Load += (_, _) => Getir();
    }

    private void Getir()
    {
        // The selected Id is taken before the rows are cleared, so the same record can be
        // reselected after the reload.
        var secili = Secili()?.Id;
        // The end passed is midnight after the end date. For a range of the 10th to the 17th,
        // Listele gets the 10th 00:00 and the 18th 00:00. If the read fails, the old list and rows
        // stay as they were.
        try { _liste = RestoranRezervasyonServis.Listele(_bas.Value.Date, _bit.Value.Date.AddDays(1)); }
        catch (Exception ex) { Mesaj.Hata(this, "Rezervasyonlar okunamadı:\n" + ex.Message, "CyvoDor"); return; }
        _grid.Rows.Clear();
        foreach (var r in _liste)
        {
            // The date shows the Turkish short weekday. A late reservation shows "Gecikti" in
            // place of its status name.
            int i = _grid.Rows.Add(r.Baslangic.ToString("dd.MM.yyyy ddd", Tr), $"{r.Baslangic:HH:mm}-{r.Bitis:HH:mm}", r.AdSoyad, r.Telefon,
                r.Kisi, r.DepAdi, r.MasaNolar, r.Gecikti ? "Gecikti" : r.DurumAdi, r.Aciklama);
            var satir = _grid.Rows[i];
            // Late rows are red, reservations no longer waiting are dimmed, and waiting ones keep
            // the default colour.
            if (r.Gecikti) satir.DefaultCellStyle.ForeColor = UiTema.Tehlike;
            else if (r.Durum != RestoranRezervasyonServis.Bekliyor) satir.DefaultCellStyle.ForeColor = UiTema.MetinSoluk;
            // If the old Id is no longer in the range, the grid keeps its default current row.
            if (r.Id == secili) _grid.CurrentCell = satir.Cells[0];
        }
    }

    /// <summary>
    /// Returns null when there is no current row or the row index lies beyond _liste.
    /// </summary>
    private RestoranRezervasyon? Secili() =>
        _grid.CurrentRow is { Index: >= 0 } s && s.Index < _liste.Count ? _liste[s.Index] : null;

    /// <summary>
    /// Same as Secili, but it warns the user before returning null.
    /// </summary>
    private RestoranRezervasyon? SeciliZorunlu()
    {
        var r = Secili();
        if (r is null) Mesaj.Uyari(this, "Önce listeden bir rezervasyon seçin.", "CyvoDor");
        return r;
    }

    private void Yeni()
    {
        using var f = new RestoranRezervasyonKartForm(null);
        if (f.ShowDialog(this) == DialogResult.OK) Getir();
    }

    private void Duzelt()
    {
        var r = SeciliZorunlu();
        if (r is null) return;
        // Loads a fresh copy by Id, falling back to the listed record when Getir returns null.
        using var f = new RestoranRezervasyonKartForm(RestoranRezervasyonServis.Getir(r.Id) ?? r);
        if (f.ShowDialog(this) == DialogResult.OK) Getir();
    }

    private void DurumYap(int durum)
    {
        var r = SeciliZorunlu();
        if (r is null) return;
        // The confirmation names the target status through DurumAdi. If the user declines, nothing
        // changes.
        if (!Mesaj.Onay(this, $"{r.AdSoyad} ({r.Baslangic:dd.MM HH:mm}) rezervasyonu \"{RestoranRezervasyonServis.DurumAdi(durum)}\" yapılsın mı?", "CyvoDor")) return;
        // If the update fails, the error is shown and the grid is not reloaded.
        try { RestoranRezervasyonServis.DurumGuncelle(r.Id, durum); }
        catch (Exception ex) { Mesaj.Hata(this, ex.Message, "CyvoDor"); return; }
        Getir();
    }

    private void Sil()
    {
        var r = SeciliZorunlu();
        if (r is null) return;
        if (!Mesaj.Onay(this, $"{r.AdSoyad} ({r.Baslangic:dd.MM HH:mm}) rezervasyonu silinsin mi?", "CyvoDor")) return;
        // The name is passed along with the Id.
        try { RestoranRezervasyonServis.Sil(r.Id, r.AdSoyad); }
        catch (Exception ex) { Mesaj.Hata(this, ex.Message, "CyvoDor"); return; }
        Getir();
    }

    private void Oturt()
    {
        var r = SeciliZorunlu();
        if (r is null) return;
        // Only a waiting reservation that has at least one table can be seated. Otherwise the user
        // is warned and the form stays open.
        if (r.Durum != RestoranRezervasyonServis.Bekliyor) { Mesaj.Uyari(this, "Yalnız bekleyen rezervasyon masaya oturtulabilir.", "CyvoDor"); return; }
        if (r.MasaIdler.Count == 0) { Mesaj.Uyari(this, "Bu rezervasyona masa atanmamış — önce Düzelt ile masa seçin.", "CyvoDor"); return; }
        // Set before closing so the caller can read it once the form reports OK.
        OturtulacakRez = r;
        DialogResult = DialogResult.OK;
        Close();
    }

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // Escape closes without setting OturtulacakRez.
        if (keyData == Keys.Escape) { Close(); return true; }
        return base.ProcessCmdKey(ref msg, keyData);
    }
}
