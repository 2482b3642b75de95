/*
 * Lets the user pick which of eight account fields to overwrite, and whether to apply them to the
 * selected rows or to every row shown in the list, then runs the update off the UI thread. The
 * constructor builds one row per field: a checkbox that enables its editor. When Uygula is
 * clicked, GuncellemeKur validates the checked editors into a CariServis.TopluGuncelleme, and
 * UygulaAsync shows a summary for confirmation. After confirmation it hands the account ids to
 * CariServis.TopluGuncelle on a worker task while progress is written to the status label.
 * Guncellenen keeps the returned count for the caller to read after the dialog closes.
 */
using System.Globalization;
using ElmeMex.Masaustu.Satis;

namespace ElmeMex.Masaustu.Forms;

/// <summary>Cari Kartı: "Hesap Tipi, Std. Vade Gün, Döviz, Risk Limiti, Özel Kod 1/2,
/// Hesap Durumu ve Maliyetli Veresiye" alanlarının toplu güncellenmesi. Tek pencerede hangi
/// alanların yazılacağı seçilir. Güncellenecek bir alan işaretlenmeden Uygula uyarı verir
/// (Uyari). Toplu iş arka plan iş parçacığında (100+ kayıt UI'yi kilitlemesin diye).</summary>
internal sealed class CariTopluGuncelleDialog : Form
{
    /// <summary>
    /// Turkish culture parses the risk limit with ',' as the decimal separator and formats it in
    /// the confirmation summary.
    /// </summary>
    private static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");

    /// <summary>
    /// The two candidate target sets; the radio buttons decide which one UygulaAsync uses.
    /// </summary>
    private readonly IReadOnlyList<CariSatir> _secili;
    private readonly IReadOnlyList<CariSatir> _gorunen;
    private readonly CheckBox _cTip = Cb("Hesap Tipi");
    private readonly CheckBox _cVade = Cb("Std. Vade Gün");
    private readonly CheckBox _cDoviz = Cb("Döviz");
    private readonly CheckBox _cRisk = Cb("Risk Limiti");
    private readonly CheckBox _cOk1 = Cb("Özel Kod 1");
    private readonly CheckBox _cOk2 = Cb("Özel Kod 2");
    private readonly CheckBox _cAktif = Cb("Hesap Durumu");
    private readonly CheckBox _cMaliyet = Cb("Maliyetli Veresiye");
    private readonly ComboBox _tip = Combo();
    private readonly TextBox _vade = Kutu();
    private readonly ComboBox _doviz = Combo(yazilabilir: true);
    private readonly TextBox _risk = Kutu();
    private readonly TextBox _ok1 = Kutu();
    private readonly TextBox _ok2 = Kutu();
    private readonly ComboBox _aktif = Combo();
    private readonly ComboBox _maliyet = Combo();
    private readonly RadioButton _kSecili = new() { AutoSize = true, Font = new Font("Segoe UI", 10f), ForeColor = UiTema.Metin };
    private readonly RadioButton _kTumu = new() { AutoSize = true, Font = new Font("Segoe UI", 10f), ForeColor = UiTema.Metin };
    private readonly PosButton _uygula;
    private readonly Label _durum = new()
    {
        AutoSize = false, Width = 470, Height = 22, ForeColor = UiTema.MetinSoluk,
        Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
    };

    /// <summary>
    /// Set only from the value CariServis.TopluGuncelle returns; if that call throws, it keeps its
    /// previous value.
    /// </summary>
    public int Guncellenen { get; private set; }

    public CariTopluGuncelleDialog(IReadOnlyList<CariSatir> secili, IReadOnlyList<CariSatir> gorunen)
    {
        _secili = secili;
        _gorunen = gorunen;
        Text = "CyvoDor — Hesaplar Toplu Güncelle";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        ClientSize = new Size(520, 560);
        BackColor = UiTema.Panel;
        Font = new Font("Segoe UI", 10f);

        Panel govde = new() { Dock = DockStyle.Fill, Padding = new Padding(20, 12, 20, 8), BackColor = UiTema.Panel };
        int y = 10;
        govde.Controls.Add(new Label
        {
            Text = "Yalnız işaretlediğiniz alanlar güncellenir; diğerleri olduğu gibi kalır.",
            AutoSize = true, Location = new Point(20, y), ForeColor = UiTema.MetinSoluk, Font = new Font("Segoe UI", 9.5f),
        });
        y += 32;

        // The account type list starts on its first entry; if no types exist it has no selection,
        // and GuncellemeKur then refuses the checked field.
        foreach (HesapTip h in CariServis.HesapTipleri())
        {
            _tip.Items.Add(h);
        }
        _tip.DisplayMember = "Ad";
        if (_tip.Items.Count > 0)
        {
            _tip.SelectedIndex = 0;
        }
        _doviz.Items.AddRange(new object[] { "TL", "USD", "EUR", "GBP" });
        _doviz.Text = "TL";
        _aktif.Items.AddRange(new object[] { "Aktif", "Pasif" });
        _aktif.SelectedIndex = 0;
        _maliyet.Items.AddRange(new object[] { "Hayır", "Evet" });
        _maliyet.SelectedIndex = 0;
        UiTema.Ipucu(_vade, "boş = vadeyi kaldır");

        Satir(_cTip, _tip);
        Satir(_cVade, _vade);
        Satir(_cDoviz, _doviz);
        Satir(_cRisk, _risk);
        Satir(_cOk1, _ok1);
        Satir(_cOk2, _ok2);
        Satir(_cAktif, _aktif);
        Satir(_cMaliyet, _maliyet);

        y += 6;
        govde.Controls.Add(new Label { Text = "Uygulanacak kayıtlar", AutoSize = true, Location = new Point(20, y), ForeColor = UiTema.Metin, Font = new Font("Segoe UI", 10f, FontStyle.Bold) });
        y += 26;
        _kSecili.Text = $"Seçili satırlar ({secili.Count})";
        _kTumu.Text = $"Listede görünen tüm kayıtlar ({gorunen.Count})";
        _kSecili.Location = new Point(28, y);
        _kTumu.Location = new Point(28, y + 28);
        // With no selected rows the "selected" option is disabled and "all visible" is
        // preselected; with one or more selected rows the selected option is preselected.
        _kSecili.Enabled = secili.Count > 0;
        (secili.Count > 1 ? _kSecili : _kTumu).Checked = true;
        if (secili.Count == 1)
        {
            _kSecili.Checked = true;
        }
        govde.Controls.Add(_kSecili);
        govde.Controls.Add(_kTumu);
        y += 64;
        _durum.Location = new Point(20, y);
        govde.Controls.Add(_durum);

        Panel alt = new() { Dock = DockStyle.Bottom, Height = 60, Padding = new Padding(16, 10, 16, 10), BackColor = UiTema.Panel };
        _uygula = new PosButton { Text = "Uygula", Renk = UiTema.Basari, RenkAlt = UiTema.BasariKoyu, Dock = DockStyle.Right, Width = 150, Font = new Font("Segoe UI", 10.5f, FontStyle.Bold) };
        PosButton vazgec = new() { Text = "Vazgeç", Renk = UiTema.GriButon, UstMetin = UiTema.Metin, Dock = DockStyle.Right, Width = 120, Font = new Font("Segoe UI", 10.5f, FontStyle.Bold) };
        // The first failing check in GuncellemeKur stops the update and leaves the dialog open.
        _uygula.Click += async (_, _) => await UygulaAsync();
        vazgec.Click += (_, _) => Close();
        // Right-docked controls are laid out from the last added, so Uygula ends up at the far
        // right with the spacer and Vazgeç to its left.
        alt.Controls.Add(vazgec);
        alt.Controls.Add(new Panel { Dock = DockStyle.Right, Width = 8 });
        alt.Controls.Add(_uygula);

        // The Fill panel is added before the bottom bar so it only takes the space the bar leaves.
        Controls.Add(govde);
        Controls.Add(alt);
        CancelButton = vazgec;
        EnterGecis.Uygula(this);

        // Captures govde and y, so each call places its row 40 pixels below the previous one; the
        // call order above fixes the row order.
        void Satir(CheckBox cb, Control editor)
        {
            cb.Location = new Point(20, y + 3);
            editor.Location = new Point(200, y);
            // Each editor stays disabled until its checkbox is ticked, and unticking disables it
            // again, but the value it holds is kept.
            editor.Enabled = false;
            cb.CheckedChanged += (_, _) => { editor.Enabled = cb.Checked; if (cb.Checked) { editor.Focus(); } };
            govde.Controls.Add(cb);
            govde.Controls.Add(editor);
            y += 40;
        }
    }

    private static CheckBox Cb(string t) => new() { Text = t, AutoSize = true, Font = new Font("Segoe UI", 10f, FontStyle.Bold), ForeColor = UiTema.Metin };
    private static ComboBox Combo(bool yazilabilir = false) => new()
    {
        DropDownStyle = yazilabilir ? ComboBoxStyle.DropDown : ComboBoxStyle.DropDownList,
        Width = 280, Font = new Font("Segoe UI", 10f),
    };
    private static TextBox Kutu() => new() { Width = 280, Font = new Font("Segoe UI", 10f), BorderStyle = BorderStyle.FixedSingle };

    /// <summary>
    /// Returns null after showing a warning when a checked field is invalid or nothing was chosen.
    /// Otherwise it returns a TopluGuncelleme holding values only for the ticked fields.
    /// </summary>
    private CariServis.TopluGuncelleme GuncellemeKur()
    {
        CariServis.TopluGuncelleme g = new();
        if (_cTip.Checked)
        {
            if (_tip.SelectedItem is not HesapTip ht)
            {
                Mesaj.Uyari(this, "Hesap tipi seçin.", "CyvoDor");
                return null;
            }
            g.HesapTipId = ht.Id;
        }
        if (_cVade.Checked)
        {
            string v = _vade.Text.Trim();
            if (v.Length == 0)
            {
                // An empty box clears the due-day value rather than setting it. For example, "30"
                // gives VadeGun 30, and "4000" or "abc" shows the warning.
                g.VadeGunBosalt = true;
            }
            else if (int.TryParse(v, out int gun) && gun is >= 0 and <= 3650)
            {
                g.VadeGun = gun;
            }
            else
            {
                Mesaj.Uyari(this, "Vade gün 0-3650 arası bir sayı olmalı (boş = vadeyi kaldır).", "CyvoDor");
                _vade.Focus();
                return null;
            }
        }
        if (_cDoviz.Checked)
        {
            // The currency box also accepts typed text, which is trimmed and upper-cased, so "usd
            // " becomes "USD".
            g.Doviz = _doviz.Text.Trim().ToUpperInvariant();
        }
        if (_cRisk.Checked)
        {
            string r = _risk.Text.Trim();
            if (r.Length == 0)
            {
                // An empty box stores 0, which the warning text describes as unlimited.
                g.RiskLimiti = 0m;
            }
            else if (decimal.TryParse(r.Replace('.', ','), NumberStyles.Number, Tr, out decimal tutar) && tutar >= 0)
            {
                g.RiskLimiti = tutar;
            }
            else
            {
                Mesaj.Uyari(this, "Risk limiti geçerli bir tutar olmalı (0 = sınırsız).", "CyvoDor");
                _risk.Focus();
                return null;
            }
        }
        if (_cOk1.Checked)
        {
            // Special codes are passed as typed; only the confirmation text shows them trimmed.
            g.OzelKod1 = _ok1.Text;
        }
        if (_cOk2.Checked)
        {
            g.OzelKod2 = _ok2.Text;
        }
        if (_cAktif.Checked)
        {
            // Index 0 is "Aktif" and index 1 is "Evet", so each flag is true for that entry.
            g.Aktif = _aktif.SelectedIndex == 0;
        }
        if (_cMaliyet.Checked)
        {
            g.MaliyetFiyat = _maliyet.SelectedIndex == 1;
        }
        // Covers the case where no checkbox led to a value, so the service is never called with an
        // empty update.
        if (g.BosMu)
        {
            Mesaj.Uyari(this, "Güncellenecek en az bir alanı işaretleyin.", "CyvoDor");
            return null;
        }
        return g;
    }

    private async Task UygulaAsync()
    {
        CariServis.TopluGuncelleme guncelleme = GuncellemeKur();
        if (guncelleme == null)
        {
            return;
        }
        // A count of zero is possible when "all visible" is chosen on an empty list.
        IReadOnlyList<CariSatir> hedef = _kSecili.Checked ? _secili : _gorunen;
        if (hedef.Count == 0)
        {
            Mesaj.Uyari(this, "Uygulanacak kayıt yok.", "CyvoDor");
            return;
        }
        // Builds one confirmation line per field carried by the update, read back from the update
        // object rather than from the checkboxes.
        List<string> degisen = [];
        if (guncelleme.HesapTipId.HasValue)
        {
            degisen.Add("Hesap Tipi → " + (_tip.SelectedItem as HesapTip)?.Ad);
        }
        if (guncelleme.VadeGunBosalt)
        {
            degisen.Add("Std. Vade Gün → (boş)");
        }
        else if (guncelleme.VadeGun.HasValue)
        {
            degisen.Add($"Std. Vade Gün → {guncelleme.VadeGun}");
        }
        if (guncelleme.Doviz != null)
        {
            degisen.Add("Döviz → " + guncelleme.Doviz);
        }
        if (guncelleme.RiskLimiti.HasValue)
        {
            degisen.Add("Risk Limiti → " + guncelleme.RiskLimiti.Value.ToString("N2", Tr));
        }
        if (guncelleme.OzelKod1 != null)
        {
            degisen.Add("Özel Kod 1 → \"" + guncelleme.OzelKod1.Trim() + "\"");
        }
        if (guncelleme.OzelKod2 != null)
        {
            degisen.Add("Özel Kod 2 → \"" + guncelleme.OzelKod2.Trim() + "\"");
        }
        if (guncelleme.Aktif.HasValue)
        {
            degisen.Add("Hesap Durumu → " + (guncelleme.Aktif.Value ? "Aktif" : "Pasif"));
        }
        if (guncelleme.MaliyetFiyat.HasValue)
        {
            degisen.Add("Maliyetli Veresiye → " + (guncelleme.MaliyetFiyat.Value ? "Evet" : "Hayır"));
        }
        // The note about codes staying unchanged is added only when the account type is being
        // changed.
        if (!Mesaj.Onay(this, $"{hedef.Count} hesap güncellenecek:\n\n• {string.Join("\n• ", degisen)}"
            + (guncelleme.HesapTipId.HasValue ? "\n\nNot: hesap tipi değişse de cari KODLARI değişmez." : "")
            + "\n\nDevam edilsin mi?", "CyvoDor"))
        {
            return;
        }

        // 100+ kayıtlık toplu iş UI thread'ini dondurmasın diye arka plan iş parçacığında;
        // ilerleme durum satırında gösterilir.
        _uygula.Enabled = false;
        UseWaitCursor = true;
        // The ids are gathered on the UI thread, and their count also forms the denominator of the
        // progress text.
        List<int> ids = hedef.Select(c => c.HesapId).ToList();
        // Created on the UI thread, so the Progress callback posts label updates back to that
        // thread while the worker reports.
        Progress<int> ilerleme = new(n => _durum.Text = $"Güncelleniyor… {n}/{ids.Count}");
        try
        {
            // The await resumes on the UI thread, so the message box and Close below run there.
            Guncellenen = await Task.Run(() => CariServis.TopluGuncelle(ids, guncelleme, ilerleme));
            Mesaj.Bilgi(this, $"{Guncellenen} hesap güncellendi.", "CyvoDor");
            DialogResult = DialogResult.OK;
            Close();
        }
        catch (Exception ex)
        {
            Mesaj.Hata(this, "Toplu güncelleme yarıda kaldı:\n" + ex.Message + "\n\n(Hataya kadar olan kayıtlar güncellendi — listeyi yenileyip kontrol edin.)", "CyvoDor");
            // The dialog still returns OK after a failure because records before the error were
            // already written, so the caller can refresh its list.
            DialogResult = DialogResult.OK;
            Close();
        }
        finally
        {
            UseWaitCursor = false;
            _uygula.Enabled = true;
        }
    }
}
