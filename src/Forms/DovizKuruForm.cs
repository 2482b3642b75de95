/*
 * Shows and edits the exchange rates stored for one day. Picking a date reloads the grid from
 * SatisServis.KurDetay. The fetch button replaces the grid with rates from the central bank
 * without saving them. Kaydet reads the grid back, validates it, writes it with
 * SatisServis.KurKaydet and reloads. The grid is the only state these paths share, so typed or
 * fetched rows are lost if the date changes before saving: the ValueChanged handler reloads from
 * the database.
 */
using System.Globalization;
using ElmeMex.Masaustu.Common;
using ElmeMex.Masaustu.Data;
using ElmeMex.Masaustu.Satis;

namespace ElmeMex.Masaustu.Forms;

/// <summary>
/// Döviz Kuru: seçilen günün döviz alış/satış kurları (DOVIZISL, <see cref="SatisServis.KurDetay"/>);
/// elle girilir ya da TCMB'den (<see cref="TcmbKur.Getir"/>) alınıp kaydedilir.
/// </summary>
public sealed class DovizKuruForm : Form
{
    /// <summary>
    /// Turkish culture, used for the N4 display and for parsing typed rates, where a comma is the
    /// decimal separator.
    /// </summary>
    private static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");
    /// <summary>
    /// Currencies requested from the central bank; their order here also sets the row order of the
    /// fetched rates.
    /// </summary>
    private static readonly string[] Dovizler = { "USD", "EUR", "GBP", "RUB" };
    private readonly DateTimePicker _tarih = new() { Format = DateTimePickerFormat.Short, Width = 130 };
    private readonly DataGridView _grid = new();
    private readonly Label _durum = new() { AutoSize = true, ForeColor = UiTema.MetinSoluk, Margin = new Padding(12, 8, 0, 0) };

    public DovizKuruForm()
    {
        Text = "CyvoDor — Döviz Kuru";
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(640, 460);
        MinimumSize = new Size(520, 360);
        BackColor = UiTema.Panel;
        Font = new Font("Segoe UI", 10F);
        Icon = UiTema.UygulamaSimgesi;
        KeyPreview = true;

        UiTema.IzgaraStil(_grid);
        _grid.Dock = DockStyle.Fill;
        _grid.ReadOnly = false;
        // Editable, with a new-row line, so rates can be typed and currencies added by hand.
        _grid.AllowUserToAddRows = true;
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "kodu", HeaderText = "Döviz", FillWeight = 30 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "alis", HeaderText = "Alış", FillWeight = 35, DefaultCellStyle = { Format = "N4", FormatProvider = Tr, Alignment = DataGridViewContentAlignment.MiddleRight } });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "satis", HeaderText = "Satış", FillWeight = 35, DefaultCellStyle = { Format = "N4", FormatProvider = Tr, Alignment = DataGridViewContentAlignment.MiddleRight } });
        var govde = new Panel { Dock = DockStyle.Fill, Padding = new Padding(12, 4, 12, 8) };
        govde.Controls.Add(_grid);

        var ust = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 48, Padding = new Padding(12, 8, 12, 4), WrapContents = false };
        ust.Controls.Add(new Label { Text = "Tarih:", AutoSize = true, Margin = new Padding(0, 7, 6, 0) });
        ust.Controls.Add(_tarih);
        ust.Controls.Add(_durum);

        var alt = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 56, Padding = new Padding(12, 8, 12, 8), FlowDirection = FlowDirection.RightToLeft };
        var kaydet = new PosButton { Text = "✓ Kaydet", Renk = UiTema.Basari, RenkAlt = UiTema.BasariKoyu, Size = new Size(130, 38), Margin = new Padding(8, 0, 0, 0) };
        kaydet.Click += (_, _) => Kaydet();
        var tcmb = new PosButton { Text = "TCMB'den Al", Renk = UiTema.Vurgu, RenkAlt = UiTema.VurguKoyu, Size = new Size(150, 38), Margin = new Padding(8, 0, 0, 0) };
        tcmb.Click += (_, _) => TcmbdenAl();
        alt.Controls.Add(kaydet);
        alt.Controls.Add(tcmb);

        Controls.Add(govde);
        Controls.Add(alt);
        Controls.Add(ust);
        Controls.Add(UiTema.BaslikBar(this, "Döviz Kuru", 44));

        // Set before ValueChanged is wired, so this assignment triggers no load; the first load
        // comes from the Load event.
        _tarih.Value = DateTime.Today;
        _tarih.ValueChanged += (_, _) => Yukle();
        // KeyPreview lets the form see Esc even while a grid cell has focus.
        KeyDown += (_, e) => { if (e.KeyCode == Keys.Escape) Close(); };
        Load += (_, _) => Yukle();
    }

    private void Yukle()
    {
        // Cleared before the try, so a read failure leaves an empty grid instead of the previous
        // day's rates.
        _grid.Rows.Clear();
        try
        {
            var kurlar = SatisServis.KurDetay(_tarih.Value.Date);
            foreach (var (kodu, alis, satis) in kurlar) _grid.Rows.Add(kodu, alis, satis);
            _durum.Text = kurlar.Count == 0 ? "Bu güne kur girilmemiş." : $"{kurlar.Count} döviz";
        }
        catch (Exception ex) { Mesaj.Hata(this, "Kurlar okunamadı:\n" + ex.Message); }
    }

    private void TcmbdenAl()
    {
        try
        {
            Cursor = Cursors.WaitCursor;
            var kurlar = TcmbKur.Getir(_tarih.Value.Date, Dovizler);
            // An empty result means no rate was published for that date; the grid keeps what it
            // had.
            if (kurlar.Count == 0) { Mesaj.Uyari(this, $"{_tarih.Value:dd.MM.yyyy} için TCMB kuru yayımlanmamış."); return; }
            _grid.Rows.Clear();
            // Sorts by position in Dovizler, so USD comes before EUR; a code not in the list gets
            // -1 and sorts first.
            foreach (var (kodu, (alis, satis)) in kurlar.OrderBy(k => Array.IndexOf(Dovizler, k.Key)))
                _grid.Rows.Add(kodu, alis, satis);
            _durum.Text = $"TCMB: {kurlar.Count} döviz alındı — kaydetmeyi unutmayın.";
        }
        catch (Exception ex) { Mesaj.Hata(this, "TCMB kurları alınamadı:\n" + ex.Message); }
        finally { Cursor = Cursors.Default; }
    }

    /// <summary>
    /// Loaded rows already hold decimals and pass straight through. Typed text is tried in Turkish
    /// format, then in invariant format, and anything unparsable becomes 0. For example, "36,5"
    /// gives 36.5.
    /// </summary>
    private static decimal Sayi(object? v) => v switch
    {
        null => 0m,
        decimal d => d,
        _ => decimal.TryParse(v.ToString(), NumberStyles.Number, Tr, out var d) ? d
           : decimal.TryParse(v.ToString(), NumberStyles.Number, CultureInfo.InvariantCulture, out d) ? d : 0m,
    };

    private void Kaydet()
    {
        // Commits the cell being edited so that its value is read below.
        _grid.EndEdit();
        // Keys ignore case, so a code entered twice keeps the rates of its last row.
        var kurlar = new Dictionary<string, (decimal Alis, decimal Satis)>(StringComparer.OrdinalIgnoreCase);
        foreach (DataGridViewRow r in _grid.Rows)
        {
            if (r.IsNewRow) continue;
            string kod = (r.Cells["kodu"].Value?.ToString() ?? "").Trim().ToUpperInvariant();
            if (kod.Length == 0) continue;
            decimal alis = Sayi(r.Cells["alis"].Value), satis = Sayi(r.Cells["satis"].Value);
            // A missing or non-positive buy rate stops the whole save, and nothing is written.
            if (alis <= 0) { Mesaj.Uyari(this, $"{kod}: alış kuru girin."); return; }
            // A missing sell rate falls back to the buy rate, so 36.5 / 0 is saved as 36.5 / 36.5.
            kurlar[kod] = (alis, satis > 0 ? satis : alis);
        }
        if (kurlar.Count == 0) { Mesaj.Uyari(this, "Kaydedilecek kur yok."); return; }
        try
        {
            SatisServis.KurKaydet(_tarih.Value.Date, kurlar);
            LogServis.Yaz("DOVIZISL", "KAYDET", $"{_tarih.Value:dd.MM.yyyy} kurları kaydedildi ({kurlar.Count} döviz)", 0);
            // Reloads so the grid shows what was actually stored.
            Yukle();
        }
        catch (Exception ex) { Mesaj.Hata(this, "Kurlar kaydedilemedi:\n" + ex.Message); }
    }
}
