/*
 * Creates or edits a quotation. Yukle fills the currency and condition lists, loads an existing
 * quotation's header, lines and conditions when one was given, and only then attaches the
 * VAT-included handler. Line edits flow through SatirBitti, which looks up stock by barcode or
 * code, then SatirHesapla and ToplamYaz; Kalem turns a grid row into a TeklifKalem whose computed
 * totals feed both the row and the summary label. Kaydet commits pending edits, validates, builds
 * TeklifBaslik, the line list and the numbered conditions, then calls TeklifServis.Guncelle or
 * Ekle.
 */
using System.Globalization;
using ElmeMex.Masaustu.Satis;

namespace ElmeMex.Masaustu.Forms;

/// <summary>
/// Teklif kartı: cari, tarih, vade, döviz ve açıklama; satırlar (stoktan ya da serbest metin,
/// miktar, birim, fiyat, KDV) ve teklif şartları (hazır şart tanımlarından ya da elle).
/// <see cref="TeklifServis.Ekle"/> / <see cref="TeklifServis.Guncelle"/> ile yazılır.
/// </summary>
public sealed class TeklifKartForm : BaseKartForm
{
    /// <summary>
    /// Null means a new quotation; otherwise it supplies the id, number and branch that Kaydet
    /// keeps.
    /// </summary>
    private readonly TeklifBaslik? _duzelt;
    /// <summary>
    /// The selected account; it stays 0 until CariSec or the loaded quotation sets it, and Kaydet
    /// refuses to save while it is 0.
    /// </summary>
    private int _hesapId;
    private readonly TextBox _no = TanimUi.Kutu(160), _cari = new() { ReadOnly = true, BackColor = UiTema.KutuZemin, Size = new(300, 26) },
        _kur = TanimUi.Kutu(90), _aciklama = TanimUi.Kutu(420);
    private readonly DateTimePicker _tarih = new() { Format = DateTimePickerFormat.Short, Size = new(130, 26) };
    private readonly DateTimePicker _vade = new() { Format = DateTimePickerFormat.Short, Size = new(130, 26), ShowCheckBox = true, Checked = false };
    private readonly ComboBox _doviz = TanimUi.Combo(90), _sartSec = TanimUi.Combo(420);
    private readonly CheckBox _kdvDahil = new() { Text = "Fiyatlar KDV dahil", AutoSize = true };
    private readonly DataGridView _satir = new(), _sart = new();
    private readonly Label _toplam = new() { AutoSize = true, Font = new Font("Segoe UI", 11f, FontStyle.Bold), ForeColor = UiTema.Metin };

    protected override string EkranBaslik => _duzelt != null ? "Teklif — " + _duzelt.TeklifNo : "Yeni Teklif";

    public TeklifKartForm(TeklifBaslik? duzelt)
    {
        _duzelt = duzelt;
        FormBorderStyle = FormBorderStyle.Sizable;
        MaximizeBox = true;
        ClientSize = new Size(1080, 720);
    }

    protected override Control Govde()
    {
        var dis = new Panel { Dock = DockStyle.Fill, BackColor = UiTema.Panel };
        var ust = new Panel { Dock = DockStyle.Top, Height = 200, Padding = new Padding(16) };
        var cariSec = new PosButton { Text = "Cari Seç…", Width = 100, Height = 26, Renk = UiTema.Vurgu, RenkAlt = UiTema.VurguKoyu, Yaricap = 6 };
        cariSec.Click += (_, _) => CariSec();
        TanimUi.Satir(ust, "Teklif No", _no, 0);
        TanimUi.Satir(ust, "Cari", Yan(_cari, cariSec), 1);
        TanimUi.Satir(ust, "Tarih / Vade", Yan(_tarih, _vade), 2);
        TanimUi.Satir(ust, "Döviz / Kur", Yan(Yan(_doviz, _kur), _kdvDahil), 3);
        _aciklama.Location = new Point(580, 16);
        ust.Controls.Add(new Label { Text = "Açıklama", AutoSize = true, Location = new Point(580, 0), ForeColor = UiTema.MetinSoluk });
        ust.Controls.Add(_aciklama);
        _toplam.Location = new Point(580, 140);
        ust.Controls.Add(_toplam);

        Izgara(_satir, ("barkod", "Barkod / Kod", 12), ("adi", "Ürün / Hizmet", 30), ("marka", "Marka", 10), ("miktar", "Miktar", 8),
            ("birim", "Birim", 7), ("fiyat", "Birim Fiyat", 10), ("kdv", "KDV %", 6), ("toplam", "Toplam", 10));
        // The total column is computed by SatirHesapla and cannot be typed into.
        _satir.Columns["toplam"].ReadOnly = true;
        // Every finished cell edit goes through SatirBitti, passing the column name so a barcode
        // cell also triggers the stock lookup.
        _satir.CellEndEdit += (_, e) => SatirBitti(e.RowIndex, _satir.Columns[e.ColumnIndex].Name);
        _satir.UserDeletedRow += (_, _) => ToplamYaz();

        var sartPanel = new Panel { Dock = DockStyle.Bottom, Height = 190, Padding = new Padding(8) };
        Izgara(_sart, ("sira", "Sıra", 8), ("metin", "Şart Metni", 92));
        var sartUst = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 36 };
        var ekle = new PosButton { Text = "Şartı Ekle", Width = 110, Height = 28, Renk = UiTema.Basari, RenkAlt = UiTema.BasariKoyu };
        ekle.Click += (_, _) =>
        {
            // The condition's order number is the current row count; with the grid's empty new row
            // counted, the first added condition gets 1. The row Tag keeps the definition id.
            if (_sartSec.SelectedItem is TeklifSartTanim t)
                _sart.Rows[_sart.Rows.Add(_sart.Rows.Count, t.Metin)].Tag = t.Id;
        };
        sartUst.Controls.Add(new Label { Text = "Hazır şart:", AutoSize = true, Margin = new Padding(0, 8, 4, 0) });
        sartUst.Controls.Add(_sartSec);
        sartUst.Controls.Add(ekle);
        sartPanel.Controls.Add(_sart);
        sartPanel.Controls.Add(sartUst);

        dis.Controls.Add(_satir);
        dis.Controls.Add(sartPanel);
        dis.Controls.Add(ust);
        return dis;
    }

    private static Control Yan(Control a, Control b)
    {
        var f = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Height = 28, Margin = new Padding(0) };
        a.Margin = new Padding(0, 0, 8, 0); b.Margin = new Padding(0);
        f.Controls.Add(a); f.Controls.Add(b);
        return f;
    }

    private static void Izgara(DataGridView g, params (string Ad, string Baslik, int W)[] kolonlar)
    {
        UiTema.IzgaraStil(g);
        g.Dock = DockStyle.Fill;
        g.AllowUserToAddRows = true;
        g.AllowUserToDeleteRows = true;
        g.ReadOnly = false;
        g.RowHeadersVisible = false;
        g.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        g.EditMode = DataGridViewEditMode.EditOnKeystrokeOrF2;
        foreach (var (ad, b, w) in kolonlar)
            g.Columns.Add(new DataGridViewTextBoxColumn { Name = ad, HeaderText = b, FillWeight = w, SortMode = DataGridViewColumnSortMode.NotSortable });
    }

    private void CariSec()
    {
        // Leaves the account unchanged when the dialog is cancelled or returns no selection.
        using var d = new OdemeForm.CariSecDialog(null);
        if (d.ShowDialog(this) != DialogResult.OK || d.Secili == null) return;
        _hesapId = d.Secili.HesapId;
        _cari.Text = d.Secili.Kodu + " — " + d.Secili.Aciklama;
    }

    protected override void Yukle()
    {
        _doviz.Items.AddRange(new object[] { "TL", "USD", "EUR", "GBP" });
        _doviz.SelectedIndex = 0;
        foreach (TeklifSartTanim t in TeklifServis.SartTanimListele(Common.KayitDurum.Aktif)) _sartSec.Items.Add(t);
        if (_sartSec.Items.Count > 0) _sartSec.SelectedIndex = 0;
        if (_duzelt != null)
        {
            _no.Text = _duzelt.TeklifNo;
            _hesapId = _duzelt.HesapId;
            _cari.Text = _duzelt.Unvan;
            _tarih.Value = _duzelt.Tarih;
            // The due date box stays unchecked unless the quotation has a due date.
            if (_duzelt.Vade is DateTime v) { _vade.Checked = true; _vade.Value = v; }
            // A stored currency missing from the fixed list falls back to "TL".
            _doviz.SelectedItem = _doviz.Items.Cast<string>().FirstOrDefault(x => x == _duzelt.Doviz) ?? "TL";
            _kur.Text = _duzelt.Kur.ToString("0.####", Tr);
            _aciklama.Text = _duzelt.Aciklama;
            var satirlar = TeklifServis.Satirlar(_duzelt.TeklifId);
            // The box is ticked only when there is at least one line and every line is
            // VAT-included; mixed lines leave it unticked.
            _kdvDahil.Checked = satirlar.Count > 0 && satirlar.All(s => s.KdvDahil);
            foreach (TeklifKalem k in satirlar)
            {
                int r = _satir.Rows.Add(k.Barkod, k.Adi, k.Marka, k.Miktar.ToString("0.###", Tr), k.Birim, k.BFiyat.ToString("0.####", Tr), k.KdvOran.ToString("0.##", Tr), k.Toplam.ToString("N2", Tr));
                // The row Tag holds the stock id, which Kalem reads back; free-text rows have no
                // int Tag and save as stock 0.
                _satir.Rows[r].Tag = k.StokId;
            }
            foreach (TeklifSart s in TeklifServis.SartlarGetir(_duzelt.TeklifId))
                _sart.Rows[_sart.Rows.Add(s.Sira, s.Metin)].Tag = s.TanimId;
        }
        else
        {
            // A new number is "T" followed by ten digits: two-digit year, month, day, hour and
            // minute.
            _no.Text = "T" + DateTime.Now.ToString("yyMMddHHmm");
            _kur.Text = "1";
        }
        // Attached after loading, so setting the box in Yukle does not recompute the loaded rows;
        // later toggles recompute every real row and the summary.
        _kdvDahil.CheckedChanged += (_, _) => { foreach (DataGridViewRow r in _satir.Rows) if (!r.IsNewRow) SatirHesapla(r); ToplamYaz(); };
        ToplamYaz();
    }

    private static decimal Say(object? v) =>
        decimal.TryParse((v?.ToString() ?? "").Replace('.', ',').Trim(), NumberStyles.Any, Tr, out decimal d) ? d : 0m;

    /// <summary>Barkod/kod girilince stok bulunur ve satır doldurulur; sayısal alanlarda toplam yenilenir.</summary>
    private void SatirBitti(int ri, string kolon)
    {
        // Ignores invalid row indexes and the grid's empty new row.
        if (ri < 0 || ri >= _satir.Rows.Count || _satir.Rows[ri].IsNewRow) return;
        var r = _satir.Rows[ri];
        if (kolon == "barkod")
        {
            string q = r.Cells["barkod"].Value?.ToString()?.Trim() ?? "";
            if (q.Length > 0)
            {
                try
                {
                    var liste = FaturaServis.StokAra(q);
                    // An exact barcode or code match, ignoring case, wins; otherwise a search that
                    // returned exactly one stock is taken, and anything else leaves the row
                    // unchanged.
                    FaturaStok? s = liste.FirstOrDefault(x => string.Equals(x.Barkod, q, StringComparison.OrdinalIgnoreCase)
                                                           || string.Equals(x.Kodu, q, StringComparison.OrdinalIgnoreCase))
                                    ?? (liste.Count == 1 ? liste[0] : null);
                    if (s != null)
                    {
                        r.Tag = s.StokId;
                        r.Cells["adi"].Value = s.Adi;
                        r.Cells["birim"].Value = s.Birim;
                        r.Cells["kdv"].Value = s.SatisKdv.ToString("0.##", Tr);
                        // Converts the stock's price 1 to the form's VAT mode: with 20% VAT, a
                        // VAT-included price of 120 becomes 100 when the box is unticked, and an
                        // excluding price of 100 becomes 120 when it is ticked; matching modes
                        // keep the price as is.
                        decimal f = _kdvDahil.Checked || !s.SFiyat1Kdv ? s.SFiyat1 : s.SFiyat1 / (1m + s.SatisKdv / 100m);
                        if (_kdvDahil.Checked && !s.SFiyat1Kdv) f = s.SFiyat1 * (1m + s.SatisKdv / 100m);
                        r.Cells["fiyat"].Value = Math.Round(f, 4).ToString("0.####", Tr);
                        // A missing or non-positive quantity becomes 1 once a stock is found.
                        if (Say(r.Cells["miktar"].Value) <= 0) r.Cells["miktar"].Value = "1";
                    }
                    else DurumYaz(liste.Count == 0 ? "Stok bulunamadı — serbest satır olarak kalır: " + q : $"{liste.Count} stok eşleşti — tam barkod/kod yazın.");
                }
                catch (Exception ex) { Uyar("Stok arama hatası: " + ex.Message); }
            }
        }
        SatirHesapla(r);
        ToplamYaz();
    }

    private TeklifKalem Kalem(DataGridViewRow r) => new()
    {
        StokId = r.Tag is int id ? id : 0,
        Barkod = r.Cells["barkod"].Value?.ToString()?.Trim() ?? "",
        Adi = r.Cells["adi"].Value?.ToString()?.Trim() ?? "",
        Marka = r.Cells["marka"].Value?.ToString()?.Trim() ?? "",
        Miktar = Say(r.Cells["miktar"].Value),
        Birim = (r.Cells["birim"].Value?.ToString()?.Trim() is { Length: > 0 } b) ? b : "ADET",
        BFiyat = Say(r.Cells["fiyat"].Value),
        KdvOran = Say(r.Cells["kdv"].Value),
        KdvDahil = _kdvDahil.Checked,
    };

    private void SatirHesapla(DataGridViewRow r) => r.Cells["toplam"].Value = Kalem(r).Toplam.ToString("N2", Tr);

    private List<TeklifKalem> Kalemler() =>
        _satir.Rows.Cast<DataGridViewRow>().Where(r => !r.IsNewRow).Select(Kalem).Where(k => k.Adi.Length > 0).ToList();

    private void ToplamYaz()
    {
        var k = Kalemler();
        _toplam.Text = $"Net {k.Sum(x => x.Net):N2} · KDV {k.Sum(x => x.KdvTutar):N2} · TOPLAM {k.Sum(x => x.Toplam):N2} {_doviz.SelectedItem}";
    }

    protected override bool Kaydet()
    {
        // Commits any cell still being edited so its value is read below.
        _satir.EndEdit(); _sart.EndEdit();
        if (_no.Text.Trim().Length == 0) { Uyar("Teklif no girin.", _no); return false; }
        if (_hesapId <= 0) { Uyar("Cari seçin."); return false; }
        var kalemler = Kalemler();
        if (kalemler.Count == 0) { Uyar("En az bir satır girin."); return false; }
        // Checked after unnamed rows are dropped, so only named lines need a positive quantity.
        if (kalemler.Any(k => k.Miktar <= 0)) { Uyar("Miktarı sıfır olan satır var."); return false; }
        string doviz = _doviz.SelectedItem as string ?? "TL";
        // For TL the rate is always 1 and the rate box is ignored.
        decimal kur = doviz == "TL" ? 1m : Say(_kur.Text);
        if (kur <= 0) { Uyar("Kur girin.", _kur); return false; }
        var sartlar = _sart.Rows.Cast<DataGridViewRow>().Where(r => !r.IsNewRow && (r.Cells["metin"].Value?.ToString()?.Trim().Length ?? 0) > 0)
            .Select((r, i) => new TeklifSart { TanimId = r.Tag as int?, Metin = r.Cells["metin"].Value!.ToString()!.Trim(), Sira = (int)Math.Max(i + 1, Say(r.Cells["sira"].Value)) })
            .ToList();
        var b = new TeklifBaslik
        {
            TeklifId = _duzelt?.TeklifId ?? 0, TeklifNo = _no.Text.Trim(), Tarih = _tarih.Value.Date,
            Vade = _vade.Checked ? _vade.Value.Date : null, HesapId = _hesapId, SubeId = _duzelt?.SubeId ?? Auth.Oturum.Kullanici.SubeId,
            Doviz = doviz, Kur = kur, Aciklama = _aciklama.Text.Trim(),
        };
        if (_duzelt != null) TeklifServis.Guncelle(_duzelt.TeklifId, b, kalemler, sartlar);
        else TeklifServis.Ekle(b, kalemler, sartlar);
        return true;
    }
}
