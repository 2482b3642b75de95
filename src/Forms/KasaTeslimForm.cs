/*
 * Records a cash handover. The expected amount in the drawer comes from KasaServis.Ozet; the user
 * enters the amount taken and the amount left, and the difference is shown as short (−) or over
 * (+) before KasaServis.TeslimEkle saves it. The summary grid and the cashier box share
 * _ozetSatirlar: selecting a summary row fills the cashier box, and every change to the cashier,
 * taken or left text reruns FarkGoster. The lower grid lists the chosen day's handovers from
 * _teslimler, whose order matches the grid rows so that Sil can map the current row back to a
 * record. Both lists load when the form loads and reload after a save or delete.
 */
using System.Globalization;
using ElmeMex.Masaustu.Auth;
using ElmeMex.Masaustu.Satis;

namespace ElmeMex.Masaustu.Forms;

/// <summary>
/// Kasa Teslim: kasadaki beklenen tutar (kasiyer bazında ya da toplam, <see cref="KasaServis.Ozet"/>),
/// teslim alınan tutar ve kasada bırakılan girilerek teslim kaydı; aradaki fark açık (−) / fazla (+)
/// olarak yazılır. Alttaki liste seçilen günün teslimleridir; yetkili kullanıcı silebilir.
/// </summary>
public sealed class KasaTeslimForm : Form
{
    /// <summary>
    /// Used for parsing typed amounts and for the grids' number formats.
    /// </summary>
    private static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");
    private readonly CheckBox _kasiyerBazli = new() { Text = "Kasiyerlere göre", AutoSize = true, Checked = true };
    private readonly DataGridView _ozet = new(), _liste = new();
    private readonly ComboBox _yetkili = new() { Width = 220 };
    private readonly TextBox _teslim = new() { Width = 140, TextAlign = HorizontalAlignment.Right };
    private readonly TextBox _kalan = new() { Width = 140, TextAlign = HorizontalAlignment.Right };
    private readonly Label _beklenen = new() { AutoSize = true, Font = new Font("Segoe UI", 10F, FontStyle.Bold) };
    private readonly Label _fark = new() { AutoSize = true, Font = new Font("Segoe UI", 10F, FontStyle.Bold) };
    private readonly DateTimePicker _gun = new() { Format = DateTimePickerFormat.Short, Width = 130 };
    /// <summary>
    /// Kept index-aligned with the rows of _ozet; OzetYenile rebuilds both together.
    /// </summary>
    private List<KasaOzetSatir> _ozetSatirlar = new();
    /// <summary>
    /// Kept index-aligned with the rows of _liste, which Sil relies on to find the selected record.
    /// </summary>
    private List<KasaTeslimSatir> _teslimler = new();

    public KasaTeslimForm()
    {
        Text = "CyvoDor — Anlık Kasa Teslim";
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(980, 640);
        MinimumSize = new Size(820, 520);
        BackColor = UiTema.Panel;
        Font = new Font("Segoe UI", 10F);
        Icon = UiTema.UygulamaSimgesi;
        KeyPreview = true;

        UiTema.IzgaraStil(_ozet);
        _ozet.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Kasiyer", FillWeight = 60 });
        _ozet.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Kasadaki Tutar", FillWeight = 40, DefaultCellStyle = { Format = "N2", FormatProvider = Tr, Alignment = DataGridViewContentAlignment.MiddleRight } });
        _ozet.SelectionChanged += (_, _) =>
        {
            int i = _ozet.CurrentRow?.Index ?? -1;
            // A TOPLAM row is not copied into the cashier box. FarkGoster still runs, so the
            // expected figure updates either way.
            if (i >= 0 && i < _ozetSatirlar.Count && _ozetSatirlar[i].Yetkili != "TOPLAM") _yetkili.Text = _ozetSatirlar[i].Yetkili;
            FarkGoster();
        };

        UiTema.IzgaraStil(_liste);
        // Each tuple gives header, fill weight and format. Columns with an N format are
        // right-aligned; Zaman uses a date-time pattern.
        foreach (var (b, a, f) in new (string, int, string?)[] { ("Zaman", 22, "dd.MM.yyyy HH:mm"), ("Kasiyer", 30, null), ("Teslim (TL)", 16, "N2"), ("Açık/Fazla", 16, "N2"), ("Kasada Kalan", 16, "N2") })
            _liste.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = b, FillWeight = a, DefaultCellStyle = { Format = f ?? "", FormatProvider = Tr, Alignment = f?.StartsWith("N") == true ? DataGridViewContentAlignment.MiddleRight : DataGridViewContentAlignment.MiddleLeft } });

        // Giriş alanı
        var giris = new TableLayoutPanel { Dock = DockStyle.Right, Width = 400, ColumnCount = 2, Padding = new Padding(12) };
        giris.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 150));
        giris.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        // Adds a caption label and its control as one row of the two-column layout.
        void Satir(string et, Control c) { giris.Controls.Add(new Label { Text = et, AutoSize = true, Margin = new Padding(0, 8, 0, 0) }); giris.Controls.Add(c); }
        Satir("Kasiyer", _yetkili);
        Satir("Beklenen", _beklenen);
        Satir("Teslim alınan (TL)", _teslim);
        Satir("Kasada bırakılan", _kalan);
        Satir("Açık / Fazla", _fark);
        var kaydet = new PosButton { Text = "✓ Teslim Al", Renk = UiTema.Basari, RenkAlt = UiTema.BasariKoyu, Size = new Size(200, 44), Font = new Font("Segoe UI", 11F, FontStyle.Bold), Margin = new Padding(0, 12, 0, 0) };
        kaydet.Click += (_, _) => Kaydet();
        giris.Controls.Add(new Label());
        giris.Controls.Add(kaydet);
        // Any change to the taken, left or cashier text recomputes the difference as the user
        // types.
        _teslim.TextChanged += (_, _) => FarkGoster();
        _kalan.TextChanged += (_, _) => FarkGoster();
        _yetkili.TextChanged += (_, _) => FarkGoster();

        var ustGovde = new Panel { Dock = DockStyle.Top, Height = 300 };
        var ozetKutu = new Panel { Dock = DockStyle.Fill, Padding = new Padding(12, 6, 6, 6) };
        ozetKutu.Controls.Add(_ozet);
        _ozet.Dock = DockStyle.Fill;
        var ozetUst = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 34, WrapContents = false };
        ozetUst.Controls.Add(new Label { Text = "Kasa özeti (şu an)", AutoSize = true, Font = new Font("Segoe UI", 10F, FontStyle.Bold), Margin = new Padding(0, 6, 16, 0) });
        ozetUst.Controls.Add(_kasiyerBazli);
        ozetKutu.Controls.Add(ozetUst);
        ustGovde.Controls.Add(ozetKutu);
        ustGovde.Controls.Add(giris);

        var altKutu = new Panel { Dock = DockStyle.Fill, Padding = new Padding(12, 6, 12, 6) };
        _liste.Dock = DockStyle.Fill;
        altKutu.Controls.Add(_liste);
        var altUst = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 40, WrapContents = false };
        altUst.Controls.Add(new Label { Text = "Teslimler:", AutoSize = true, Font = new Font("Segoe UI", 10F, FontStyle.Bold), Margin = new Padding(0, 8, 8, 0) });
        altUst.Controls.Add(_gun);
        var sil = new PosButton { Text = "Seçili Teslimi Sil", Renk = UiTema.Tehlike, RenkAlt = UiTema.TehlikeKoyu, Size = new Size(160, 32), Margin = new Padding(16, 0, 0, 0) };
        sil.Click += (_, _) => Sil();
        altUst.Controls.Add(sil);
        altKutu.Controls.Add(altUst);

        Controls.Add(altKutu);
        Controls.Add(ustGovde);
        Controls.Add(UiTema.BaslikBar(this, "Anlık Kasa Teslim", 44));

        // This assignment comes before ValueChanged is attached, so it does not trigger a list
        // load; Load does the first load instead.
        _gun.Value = DateTime.Today;
        _gun.ValueChanged += (_, _) => ListeYenile();
        _kasiyerBazli.CheckedChanged += (_, _) => OzetYenile();
        KeyDown += (_, e) => { if (e.KeyCode == Keys.Escape) Close(); };
        // Both lists are first read when the form loads.
        Load += (_, _) => { OzetYenile(); ListeYenile(); };
    }

    /// <summary>
    /// Blank text gives null, meaning nothing was entered. Turkish format is tried first
    /// (1.234,56), then invariant (1234.56); text that neither accepts is also null.
    /// </summary>
    private static decimal? Sayi(string s)
    {
        s = s.Trim();
        if (s.Length == 0) return null;
        return decimal.TryParse(s, NumberStyles.Number, Tr, out var d) || decimal.TryParse(s, NumberStyles.Number, CultureInfo.InvariantCulture, out d) ? d : null;
    }

    /// <summary>Seçilen kasiyerin (kasiyer bazlı değilse toplamın) kasada görünen tutarı.</summary>
    private decimal Beklenen()
    {
        string y = _yetkili.Text.Trim();
        // Matches the cashier text against the summary rows, ignoring case. With no match, a
        // single-total summary falls back to its first row, while a per-cashier summary gives an
        // expected amount of 0.
        var s = _ozetSatirlar.FirstOrDefault(x => string.Equals(x.Yetkili, y, StringComparison.CurrentCultureIgnoreCase))
             ?? (_kasiyerBazli.Checked ? null : _ozetSatirlar.FirstOrDefault());
        return s?.Tutar ?? 0m;
    }

    private void FarkGoster()
    {
        decimal b = Beklenen();
        _beklenen.Text = b.ToString("N2", Tr) + " ₺";
        decimal? t = Sayi(_teslim.Text), k = Sayi(_kalan.Text);
        if (t is null) { _fark.Text = "—"; _fark.ForeColor = UiTema.MetinSoluk; return; }
        // Difference = taken + left − expected, with a blank left amount counting as 0. Example:
        // expected 1.000, taken 900, left 50 gives −50, shown as açık.
        decimal f = t.Value + (k ?? 0m) - b;
        _fark.Text = (f > 0 ? "+" : "") + f.ToString("N2", Tr) + " ₺" + (f < 0 ? "  (açık)" : f > 0 ? "  (fazla)" : "");
        // Red for short, warning colour for over, success colour for an exact match.
        _fark.ForeColor = f < 0 ? UiTema.Tehlike : f > 0 ? UiTema.Uyari : UiTema.Basari;
    }

    private void OzetYenile()
    {
        try
        {
            // Rows are read as of now; the checkbox chooses per-cashier rows or a single total.
            _ozetSatirlar = KasaServis.Ozet(_kasiyerBazli.Checked, DateTime.Now);
            _ozet.Rows.Clear();
            foreach (var s in _ozetSatirlar) _ozet.Rows.Add(s.Yetkili.Length > 0 ? s.Yetkili : "(Kasiyersiz)", s.Tutar);
            _yetkili.Items.Clear();
            // The TOPLAM row stays in the grid but is not offered as a cashier choice.
            foreach (var s in _ozetSatirlar.Where(s => s.Yetkili != "TOPLAM")) _yetkili.Items.Add(s.Yetkili);
            // Fills the cashier box only when it is empty, so a selection survives a refresh. The
            // default is the signed-in user's code, or TOPLAM when not grouped by cashier.
            if (_yetkili.Text.Length == 0) _yetkili.Text = _kasiyerBazli.Checked ? (Oturum.Kullanici?.Kodu ?? "") : "TOPLAM";
            FarkGoster();
        }
        catch (Exception ex) { Mesaj.Hata(this, "Kasa özeti alınamadı:\n" + ex.Message); }
    }

    private void ListeYenile()
    {
        try
        {
            // The from and to dates are the same, so only the chosen day is listed.
            _teslimler = KasaServis.TeslimListe(_gun.Value.Date, _gun.Value.Date);
            _liste.Rows.Clear();
            // Shows AktifZaman when it has a value, otherwise Tarih.
            foreach (var t in _teslimler) _liste.Rows.Add(t.AktifZaman ?? t.Tarih, t.Yetkili, t.TlTutar, t.AcikFazla, t.Kalan);
        }
        catch (Exception ex) { Mesaj.Hata(this, "Teslim listesi alınamadı:\n" + ex.Message); }
    }

    private void Kaydet()
    {
        string y = _yetkili.Text.Trim();
        if (y.Length == 0) { Mesaj.Uyari(this, "Kasiyer seçin."); _yetkili.Focus(); return; }
        decimal? t = Sayi(_teslim.Text), k = Sayi(_kalan.Text);
        // The taken amount is required and may not be negative.
        if (t is null || t < 0) { Mesaj.Uyari(this, "Teslim alınan tutarı girin."); _teslim.Focus(); return; }
        // The left amount is optional. A null k passes this check because a lifted comparison with
        // null is false.
        if (k < 0) { Mesaj.Uyari(this, "Kasada bırakılan tutar eksi olamaz."); _kalan.Focus(); return; }
        // The difference is recomputed here with the same formula as FarkGoster, not read back
        // from the label.
        decimal fark = t.Value + (k ?? 0m) - Beklenen();
        // The confirmation mentions the short/over amount only when it is nonzero.
        if (!Mesaj.Onay(this, $"{y} — {t.Value.ToString("N2", Tr)} ₺ teslim alınsın mı?" + (fark != 0 ? $"\nAçık/Fazla: {fark.ToString("N2", Tr)} ₺" : ""), "Kasa Teslim")) return;
        try
        {
            // Saves the cashier, amount taken, difference and amount left, stamped with the
            // current time.
            KasaServis.TeslimEkle(y, t.Value, fark, k, DateTime.Now);
            _teslim.Clear(); _kalan.Clear();
            // The summary is reloaded so the expected amount reflects this handover. The list is
            // moved to today, where the new record appears. Setting _gun already reloads the list
            // if the date changes; the explicit call covers the case where it was already today.
            OzetYenile();
            _gun.Value = DateTime.Today;
            ListeYenile();
        }
        catch (Exception ex) { Mesaj.Hata(this, "Teslim kaydedilemedi:\n" + ex.Message); }
    }

    private void Sil()
    {
        int i = _liste.CurrentRow?.Index ?? -1;
        // No selection, or an index past the loaded records, does nothing.
        if (i < 0 || i >= _teslimler.Count) return;
        // Deleting needs either full authority or the sale-cancel right.
        if (!(Oturum.Yetki.TamYetki || Oturum.Yetki.SatisIptal)) { Mesaj.Uyari(this, "Teslim silme yetkiniz yok."); return; }
        var t = _teslimler[i];
        if (!Mesaj.Onay(this, $"{t.Yetkili} — {t.TlTutar.ToString("N2", Tr)} ₺ teslimi silinsin mi?", "Kasa Teslim")) return;
        try
        {
            // The service gets the record id together with its cashier and amount; both lists are
            // then reloaded.
            KasaServis.TeslimSil(t.Id, t.Yetkili, t.TlTutar);
            OzetYenile();
            ListeYenile();
        }
        catch (Exception ex) { Mesaj.Hata(this, "Silinemedi:\n" + ex.Message); }
    }
}
