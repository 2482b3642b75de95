/*
 * Shows a cash-handover sheet for one chosen date, with each row's sales, collections and payments
 * and two editable columns for the amounts actually received. The date picker, the cashier
 * checkbox, the Filtrele button and the form's Load event all call Filtrele. Filtrele asks
 * KasaTeslimGunlukServis to prepare the sheet, and Yenile then reloads _satirlar and rebuilds the
 * grid rows. _satirlar is the shared state: grid row i is _satirlar[i], and CellFormatting,
 * HucreBitti, OzetMetni and KaydetTikla all read it. Editing a received cell recalculates that
 * row's totals in both the list and the grid, and saving asks for a yes/no confirmation first.
 */
using System.Globalization;
using ElmeMex.Masaustu.Auth;
using ElmeMex.Masaustu.Data;
using ElmeMex.Masaustu.Satis;

namespace ElmeMex.Masaustu.Forms;

/// <summary>
/// Kasa Teslim — Günlük Kasa Teslim bordrosu. Bir tarihteki (varsayılan dün) satışları kasiyer başına —
/// Nakit Satış / Kredi Kartı Satış / Cari Satış / Nakit Tahsilat / Nakit Ödemeler / Kart İle Tahsilat /
/// Kart İle Ödeme — gösteren günlük toplam tablosu. Operatör <c>Nakit Alınan</c> /
/// <c>K.Kartı Alınan</c> hücrelerini elle düzenleyince <c>Toplam Alınan</c> ve <c>Açık / Fazla</c>
/// canlı güncellenir; <c>Kaydet</c> (evet/hayır) bordroyu kaydeder. Veriler
/// <see cref="KasaTeslimGunlukServis"/>'den.
/// </summary>
public sealed class KasaTeslimGunlukForm : Form
{
    /// <summary>
    /// All N2 formatting and the parsing in Sayi use this culture, with a dot for thousands and a
    /// comma for decimals, so text the grid shows can be parsed back by Sayi.
    /// </summary>
    private static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");
    private readonly DateTimePicker _tarih = new() { Format = DateTimePickerFormat.Short, Width = 140 };
    private readonly CheckBox _kasiyerCheck = new() { Text = "Kasiyerlere Göre Göster", AutoSize = true, Checked = true };
    private readonly DataGridView _grid = new();
    private readonly Label _durum = new();
    private PosButton _filtreleBtn = null!;
    private PosButton _kaydetBtn = null!;
    /// <summary>
    /// Index-aligned with grid rows. Yenile replaces it and rebuilds the rows together, and
    /// handlers index it by e.RowIndex.
    /// </summary>
    private List<KasaTeslimGunlukSatir> _satirlar = [];
    /// <summary>
    /// Re-entrancy guard, because several events can call Filtrele.
    /// </summary>
    private bool _calisiyor;
    /// <summary>
    /// Whether the last Hazirla ran in restricted mode. Yenile uses it to add a hint when the
    /// result is empty.
    /// </summary>
    private bool _sonResmi;

    public KasaTeslimGunlukForm()
    {
        Text = "CyvoDor — Günlük Kasa Teslim";
        FormBorderStyle = FormBorderStyle.Sizable;
        StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = true;
        MinimizeBox = false;
        ShowInTaskbar = false;
        ClientSize = new Size(1180, 620);
        MinimumSize = new Size(900, 460);
        BackColor = UiTema.Panel;
        Font = new Font("Segoe UI", 10F);
        Icon = UiTema.UygulamaSimgesi;

        // Önce Fill gövde, sonra alt bar, seçenekler ve başlık eklenir.
        Controls.Add(Govde());
        // Docking lays out the most recently added controls first, so the title bar, options and
        // bottom bar claim their edges before the Fill body, added first, takes the remaining
        // space.
        Controls.Add(AltBar());
        Controls.Add(Secenekler());
        Controls.Add(UiTema.BaslikBar(this, "Günlük Kasa Teslim", 48));

        // Set before the ValueChanged handler is attached, so this assignment does not trigger
        // Filtrele; the first load happens on Load.
        _tarih.Value = DateTime.Today.AddDays(-1);
        _tarih.ValueChanged += (_, _) => Filtrele();
        _kasiyerCheck.CheckedChanged += (_, _) => Filtrele();
        Load += (_, _) => Filtrele();
    }

    private Control Secenekler()
    {
        // Tarih: [____] [ ] Kasiyerlere Göre Göster [Filtrele]
        Panel p = new() { Dock = DockStyle.Top, Height = 56, BackColor = UiTema.Panel, Padding = new(14, 10, 14, 10) };
        p.Controls.Add(new Label { Text = "Tarih:", AutoSize = true, ForeColor = UiTema.Metin, Font = new Font("Segoe UI", 9.5F, FontStyle.Bold), Location = new Point(0, 12) });
        _tarih.Font = new Font("Segoe UI", 10F);
        _tarih.Location = new Point(46, 7);
        p.Controls.Add(_tarih);
        _kasiyerCheck.Font = new Font("Segoe UI", 9.5F, FontStyle.Bold);
        _kasiyerCheck.ForeColor = UiTema.Metin;
        _kasiyerCheck.Location = new Point(206, 11);
        p.Controls.Add(_kasiyerCheck);
        _filtreleBtn = new PosButton
        {
            Text = "Filtrele",
            Renk = UiTema.Vurgu,
            RenkAlt = UiTema.VurguKoyu,
            Size = new Size(120, 36),
            Location = new Point(436, 4),
            Font = new Font("Segoe UI", 9.5F, FontStyle.Bold)
        };
        _filtreleBtn.Click += (_, _) => Filtrele();
        p.Controls.Add(_filtreleBtn);
        return p;
    }

    private Control Govde()
    {
        // Dock.Fill içerik paneli (ızgara).
        Panel govde = new() { Dock = DockStyle.Fill, BackColor = UiTema.Panel, Padding = new(14, 4, 14, 4) };

        UiTema.IzgaraStil(_grid);
        _grid.Dock = DockStyle.Fill;
        // The grid allows editing, but DatumSutunu makes every column read-only except the two
        // marked editable.
        _grid.ReadOnly = false;

        // Sütunlar; tarih ortalı, kasiyer sola, tutarlar sağa hizalı.
        DatumSutunu("tarih", "Tarih", 70, DataGridViewContentAlignment.MiddleCenter);
        // The call order fixes the column order, which Yenile's Rows.Add fills by position. The
        // column names are what HucreBitti and CellFormatting look up.
        DatumSutunu("kasiyer", "Kasiyer", 95, DataGridViewContentAlignment.MiddleLeft);
        DatumSutunu("nakitsatis", "Nakit Satış", 95, DataGridViewContentAlignment.MiddleRight);
        DatumSutunu("kartsatis", "Kredi Kartı Satış", 110, DataGridViewContentAlignment.MiddleRight);
        DatumSutunu("carisatis", "Cari Satış", 85, DataGridViewContentAlignment.MiddleRight);
        DatumSutunu("nakittahsilat", "Nakit Tahsilat", 90, DataGridViewContentAlignment.MiddleRight);
        DatumSutunu("nakitodeme", "Nakit Ödemeler", 90, DataGridViewContentAlignment.MiddleRight);
        DatumSutunu("karttahsilat", "Kart İle Tahsilat", 95, DataGridViewContentAlignment.MiddleRight);
        DatumSutunu("kartodeme", "Kart İle Ödeme", 90, DataGridViewContentAlignment.MiddleRight);
        DatumSutunu("tahsilat", "Toplam Tahsilat", 105, DataGridViewContentAlignment.MiddleRight);
        DatumSutunu("nakita", "Nakit Alınan", 95, DataGridViewContentAlignment.MiddleRight, duzenlenebilir: true);
        DatumSutunu("kkartia", "K.Kartı Alınan", 95, DataGridViewContentAlignment.MiddleRight, duzenlenebilir: true);
        DatumSutunu("tltutar", "Toplam Alınan", 100, DataGridViewContentAlignment.MiddleRight);
        DatumSutunu("acikfazla", "Açık / Fazla", 90, DataGridViewContentAlignment.MiddleRight);

        // Nakit Satış / Kredi Kartı Satış / Toplam Tahsilat sütunları vurgu rengi + Bold.
        foreach (string ad in new[] { "nakitsatis", "kartsatis", "tahsilat" })
        {
            // Columns are looked up by name, so these must match the names passed to DatumSutunu.
            _grid.Columns[ad].DefaultCellStyle.BackColor = UiTema.Vurgu;
            _grid.Columns[ad].DefaultCellStyle.ForeColor = Color.White;
            _grid.Columns[ad].DefaultCellStyle.Font = new Font(_grid.Font, FontStyle.Bold);
        }

        _grid.CellFormatting += (_, e) =>
        {
            // Skips header cells (index -1) and any grid row with no matching list entry.
            if (e.ColumnIndex < 0 || e.RowIndex < 0 || e.RowIndex >= _satirlar.Count)
                return;
            if (_grid.Columns[e.ColumnIndex].Name != "acikfazla")
                return;
            // The colour comes from the list value, not the cell text. Zero keeps the default
            // style. For example, 900 received against 1,000 collected gives -100, shown in the
            // danger colour; a positive overage gets the accent colour.
            decimal af = _satirlar[e.RowIndex].AcikFazla;
            if (af == 0)
                return;
            e.CellStyle.BackColor = af < 0 ? UiTema.Tehlike : UiTema.Vurgu;
            e.CellStyle.ForeColor = Color.White;
            e.CellStyle.Font = new Font(_grid.Font, FontStyle.Bold);
        };
        // Fires after an edit is committed, so the cell already holds the typed text.
        _grid.CellEndEdit += (_, e) => HucreBitti(e.RowIndex, e.ColumnIndex);

        govde.Controls.Add(_grid);
        return govde;
    }

    private Control AltBar()
    {
        // Solda durum metni, sağda Kaydet / Çıkış.
        Panel alt = new() { Dock = DockStyle.Bottom, Height = 64, BackColor = UiTema.Panel, Padding = new(14, 10, 14, 12) };
        _durum.Dock = DockStyle.Fill;
        _durum.TextAlign = ContentAlignment.MiddleLeft;
        _durum.ForeColor = UiTema.MetinSoluk;
        _durum.Font = new Font("Segoe UI", 9.5F, FontStyle.Bold);
        _kaydetBtn = new PosButton
        {
            Text = "Kasa Teslim Kaydet (F5)",
            Renk = UiTema.Basari,
            RenkAlt = UiTema.BasariKoyu,
            Dock = DockStyle.Right,
            Width = 220,
            Font = new Font("Segoe UI", 11F, FontStyle.Bold)
        };
        _kaydetBtn.Click += (_, _) => KaydetTikla();
        PosButton cik = new()
        {
            Text = "Çıkış (Esc)",
            Renk = UiTema.GriButon,
            UstMetin = UiTema.Metin,
            Dock = DockStyle.Right,
            Width = 130,
            Margin = new Padding(0, 0, 8, 0)
        };
        cik.Click += (_, _) => Close();
        alt.Controls.Add(_durum);
        alt.Controls.Add(_kaydetBtn);
        alt.Controls.Add(cik);
        return alt;
    }

    /// <summary>Seçili tarih için bordroyu hazırlar ve ızgarayı yeniler; durum <c>DurumYaz</c> ile gösterilir.</summary>
    private void Filtrele()
    {
        // A call arriving while a preparation is running is dropped, not queued.
        if (_calisiyor)
            return;
        _calisiyor = true;
        UseWaitCursor = true;
        DurumYaz("Hazırlanıyor…");
        try
        {
            // Restricted mode applies when the "Yazarkasa Bağlı" parameter is true and the user
            // lacks TamYetki; it is passed to Hazirla.
            _sonResmi = ParamServis.Bool("Yazarkasa Bağlı", false) && !Oturum.Yetki.TamYetki;
            // Listele is called with only the date, so the cashier grouping and the mode reach the
            // rows only through this call.
            KasaTeslimGunlukServis.Hazirla(_tarih.Value.Date, _kasiyerCheck.Checked, _sonResmi);
            Yenile();
        }
        catch (Exception ex)
        {
            // On failure Yenile has not replaced anything, so the grid and _satirlar keep their
            // previous content.
            DurumYaz("Hazırlanamadı: " + ex.Message, hata: true);
            Mesaj.Goster(this, "Günlük kasa teslim hazırlanamadı:\n" + ex.Message, "CyvoDor", MessageBoxButtons.OK,
                MessageBoxIcon.Error);
        }
        finally
        {
            // Reset in finally so an exception cannot leave the form permanently ignoring filter
            // requests.
            _calisiyor = false;
            UseWaitCursor = false;
        }
    }

    private void Yenile()
    {
        // The list is replaced before the rows are cleared and re-added in the same order, keeping
        // row i matched to _satirlar[i].
        _satirlar = KasaTeslimGunlukServis.Listele(_tarih.Value.Date);
        _grid.Rows.Clear();
        // Every row shows the picker's date, not a date taken from the row data.
        string tarihMetni = _tarih.Value.ToString("dd.MM.yyyy");
        foreach (KasaTeslimGunlukSatir s in _satirlar)
        {
            _grid.Rows.Add(
                tarihMetni,
                s.Yetkili,
                s.NakitSatis.ToString("N2", Tr),
                s.KartSatis.ToString("N2", Tr),
                s.CariSatis.ToString("N2", Tr),
                s.NakitTahsilat.ToString("N2", Tr),
                s.NakitOdeme.ToString("N2", Tr),
                s.KartTahsilat.ToString("N2", Tr),
                s.KartOdeme.ToString("N2", Tr),
                s.ToplamTahsilat.ToString("N2", Tr),
                s.NakitAlinan.ToString("N2", Tr),
                s.KartAlinan.ToString("N2", Tr),
                s.ToplamAlinan.ToString("N2", Tr),
                s.AcikFazla.ToString("N2", Tr));
        }
        // An empty result is shown in the error colour. In restricted mode the text explains that
        // only sales with a register receipt are counted.
        if (_satirlar.Count == 0)
            DurumYaz("0 satır — " + tarihMetni + ". Bu tarihte satış yok" + (_sonResmi ? " (ya da RESMI moddasınız — yalnız ÖKC/yazarkasa fişi kesilmiş satışlar sayılır; TamYetki kullanıcıyla deneyin)." : "."), hata: true);
        else
            DurumYaz(OzetMetni(tarihMetni));
    }

    /// <summary>Nakit/K.Kartı Alınan değiştiğinde <c>Toplam Alınan</c>
    /// ve <c>Açık / Fazla</c> hücreleri canlı güncellenir.</summary>
    private void HucreBitti(int satir, int kolon)
    {
        // Ignores header edits and rows outside the list.
        if (satir < 0 || satir >= _satirlar.Count)
            return;
        string ad = _grid.Columns[kolon].Name;
        if (ad != "nakita" && ad != "kkartia")
            return;
        DataGridViewRow r = _grid.Rows[satir];
        KasaTeslimGunlukSatir s = _satirlar[satir];
        // Sayi turns unparseable or empty text into 0, so clearing a cell sets that amount to
        // zero.
        decimal yeni = Sayi(r.Cells[kolon].Value?.ToString());
        if (ad == "nakita")
            s.NakitAlinan = yeni;
        else
            s.KartAlinan = yeni;
        // Example: 800 cash plus 150 card gives ToplamAlinan 950; against ToplamTahsilat 1,000,
        // AcikFazla is -50, a shortage.
        s.ToplamAlinan = s.NakitAlinan + s.KartAlinan;
        s.AcikFazla = s.ToplamAlinan - s.ToplamTahsilat;
        // Both editable cells are rewritten in N2 form, so typed "1500" shows as "1.500,00" and
        // parses the same way next time.
        r.Cells["nakita"].Value = s.NakitAlinan.ToString("N2", Tr);
        r.Cells["kkartia"].Value = s.KartAlinan.ToString("N2", Tr);
        r.Cells["tltutar"].Value = s.ToplamAlinan.ToString("N2", Tr);
        r.Cells["acikfazla"].Value = s.AcikFazla.ToString("N2", Tr);
        // Forces a repaint so CellFormatting recolours the Açık / Fazla cell for the new value.
        _grid.InvalidateRow(satir);
        DurumYaz(OzetMetni(_tarih.Value.ToString("dd.MM.yyyy")));
    }

    private string OzetMetni(string tarihMetni)
    {
        // Totals cover every row in the list, including edits that have not been saved yet.
        decimal tahsilat = _satirlar.Sum(s => s.ToplamTahsilat);
        decimal alinan = _satirlar.Sum(s => s.ToplamAlinan);
        decimal acik = _satirlar.Sum(s => s.AcikFazla);
        return $"{_satirlar.Count} satır — {tarihMetni}   ·   Toplam Tahsilat: {tahsilat.ToString("N2", Tr)} ₺   ·   " +
               $"Toplam Alınan: {alinan.ToString("N2", Tr)} ₺   ·   Açık/Fazla: {acik.ToString("N2", Tr)} ₺";
    }

    private void KaydetTikla()
    {
        // Nothing to save for an empty list; the service is not called.
        if (_satirlar.Count == 0)
        {
            DurumYaz("Kaydedilecek satır yok.", hata: true);
            return;
        }
        DialogResult r = Mesaj.Goster(this, "Kasa Kayıt edilsin mi?", "CyvoDor",
            MessageBoxButtons.YesNo, MessageBoxIcon.Question);
        if (r != DialogResult.Yes)
            return;
        try
        {
            UseWaitCursor = true;
            // Sends the list including the operator's edits. On an exception only a message box
            // appears, and the status line keeps its previous text.
            KasaTeslimGunlukServis.Kaydet(_satirlar);
            DurumYaz("✓ " + OzetMetni(_tarih.Value.ToString("dd.MM.yyyy")) + "   ·   kaydedildi.");
        }
        catch (Exception ex)
        {
            Mesaj.Goster(this, "Kaydedilemedi:\n" + ex.Message, "CyvoDor", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            UseWaitCursor = false;
        }
    }

    private void DurumYaz(string metin, bool hata = false)
    {
        // Error text uses the danger colour; normal text uses the muted colour.
        _durum.ForeColor = hata ? UiTema.Tehlike : UiTema.MetinSoluk;
        _durum.Text = metin;
    }

    private static decimal Sayi(string? s)
    {
        // Example: "₺ 1.234,50" becomes "1.234,50"; because it contains a comma, the dots are
        // removed, giving "1234,50", which parses to 1234.50. "12.5" has no comma, so the dot
        // becomes a comma and it parses to 12.5.
        string t = (s ?? "").Trim().Replace("₺", "").Replace(" ", "");
        t = t.Contains(',') ? t.Replace(".", "") : t.Replace('.', ',');
        // Parse failure returns 0 rather than throwing.
        return decimal.TryParse(t, NumberStyles.Number, Tr, out decimal d) ? d : 0m;
    }

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // Returning true consumes Esc and F5 here, so they act form-wide no matter which control
        // has focus.
        if (keyData == Keys.Escape)
        {
            Close();
            return true;
        }
        if (keyData == Keys.F5)
        {
            KaydetTikla();
            return true;
        }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    private void DatumSutunu(string ad, string bas, int fw, DataGridViewContentAlignment hiz, bool duzenlenebilir = false)
    {
        // fw becomes the column's FillWeight. Only columns created with duzenlenebilir true are
        // editable.
        DataGridViewTextBoxColumn c = new()
        {
            Name = ad,
            HeaderText = bas,
            FillWeight = fw,
            ReadOnly = !duzenlenebilir,
            // Sütunlar sıralanamaz (başlık tıklaması etkisiz).
            SortMode = DataGridViewColumnSortMode.NotSortable,
            DefaultCellStyle = { Alignment = hiz }
        };
        if (duzenlenebilir)
        {
            // Düzenlenebilir sütunlar: açık yeşil zemin, düzenleme ipucu.
            c.DefaultCellStyle.BackColor = Color.FromArgb(233, 250, 233);
            c.DefaultCellStyle.ForeColor = UiTema.TusMetin;
        }
        _grid.Columns.Add(c);
    }
}
