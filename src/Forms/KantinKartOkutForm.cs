/*
 * Looks up a student by card number, shows their card type, balance and period spending, and hands
 * the chosen record back to the caller. The constructor builds the layout through Govde, and Satir
 * adds the label rows. Enter in the card box runs Ara, which either fills the labels and enables
 * the start button or resets them through Temizle with an error message. SatisaBasla reads the
 * state Ara left in _bulunan and _kalanBakiye, asks for confirmation when the balance is not
 * positive, and closes the dialog with OK.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using ElmeMex.Masaustu.Satis;

namespace ElmeMex.Masaustu.Forms;

/// <summary>
/// Kantin "Kart Okut" penceresi. Kasiyer bir öğrencinin kartını okuyunca (ya da Kart Numarası
/// ile elle aratınca) o öğrenciyi bulur, kart türü + kalan bakiye + limit özetini gösterir,
/// "Satışa Başla" ile seçili öğrenciyi döndürür.
/// </summary>
public sealed class KantinKartOkutForm : Form
{
    private readonly TextBox _kartNo;
    private readonly Label _adSoyad = new();
    private readonly Label _kartTuru = new();
    private readonly Label _bakiyeLbl = new();
    private readonly Label _gunlukLbl = new();
    private readonly Label _haftalikLbl = new();
    private readonly Label _aylikLbl = new();
    private readonly Label _durum = new();
    /// <summary>
    /// Assigned in Govde, which the constructor calls, so it is set before any event can reach Ara
    /// or Temizle.
    /// </summary>
    private PosButton _basla = null!;

    /// <summary>
    /// Set only by a successful Ara, cleared by Temizle, and read by SatisaBasla; it stays null
    /// until a search passes every check.
    /// </summary>
    private RestoranCari? _bulunan;
    private decimal _kalanBakiye;

    private static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");

    /// <summary>
    /// Set only when SatisaBasla closes with DialogResult.OK, so callers should read it only after
    /// an OK result.
    /// </summary>
    public RestoranCari? Secili { get; private set; }

    public KantinKartOkutForm()
    {
        _kartNo = new TextBox { Font = new Font("Segoe UI", 16f), BorderStyle = BorderStyle.FixedSingle, Dock = DockStyle.Top, Height = 44 };

        Text = "Kart Okut";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = false; MinimizeBox = false; ShowInTaskbar = false;
        ClientSize = new Size(520, 460);
        BackColor = UiTema.Arkaplan;
        Font = new Font("Segoe UI", 10.5f);
        // Lets the form-level Escape handler run even while the card text box has focus.
        KeyPreview = true;

        Controls.Add(Govde());
        KeyDown += (_, e) => { if (e.KeyCode == Keys.Escape) { DialogResult = DialogResult.Cancel; Close(); } };
        // Focuses the card box on display so a scanned card number goes straight into it.
        Shown += (_, _) => _kartNo.Focus();
    }

    private Control Govde()
    {
        var gov = new Panel { Dock = DockStyle.Fill, Padding = new Padding(14) };
        _kartNo.Margin = new Padding(0, 0, 0, 10);
        // Suppressing the key stops the default Enter handling once the search has run.
        _kartNo.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) { e.Handled = true; e.SuppressKeyPress = true; Ara(); } };

        var grp = new GroupBox { Text = "Öğrenci Bilgisi", Dock = DockStyle.Top, Height = 250, Padding = new Padding(12),
            Font = new Font("Segoe UI", 9.5f, FontStyle.Bold), BackColor = UiTema.Panel };
        // Each Satir call moves y down by 34, so the six rows sit at 26, 60, 94, 128, 162 and 196.
        int y = 26;
        Satir(grp, "Ad Soyad", _adSoyad, ref y);
        Satir(grp, "Kart Türü", _kartTuru, ref y);
        Satir(grp, "Bakiye", _bakiyeLbl, ref y);
        Satir(grp, "Günlük", _gunlukLbl, ref y);
        Satir(grp, "Haftalık", _haftalikLbl, ref y);
        Satir(grp, "Aylık", _aylikLbl, ref y);

        _durum.Dock = DockStyle.Top; _durum.Height = 40; _durum.AutoSize = false; _durum.TextAlign = ContentAlignment.MiddleLeft;
        _durum.ForeColor = UiTema.MetinSoluk; _durum.Font = new Font("Segoe UI", 9.5f); _durum.Text = "Kart okutun ya da Kart No yazıp Enter'a basın…";

        var alt = new Panel { Dock = DockStyle.Bottom, Height = 60, Padding = new Padding(0, 10, 0, 0) };
        var vazgec = new PosButton { Text = "✕  Vazgeç", Renk = UiTema.Tehlike, RenkAlt = UiTema.TehlikeKoyu, Dock = DockStyle.Right, Width = 140, Font = new Font("Segoe UI", 11f, FontStyle.Bold) };
        vazgec.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };
        _basla = new PosButton { Text = "✓  Satışa Başla", Renk = UiTema.Basari, RenkAlt = UiTema.BasariKoyu, Dock = DockStyle.Fill, Enabled = false, Font = new Font("Segoe UI", 12f, FontStyle.Bold) };
        _basla.Click += (_, _) => SatisaBasla();
        alt.Controls.Add(_basla); alt.Controls.Add(vazgec);

        // Docking is laid out from the last-added control first, so alt takes the bottom edge,
        // _kartNo the top, grp goes under it and _durum under grp.
        gov.Controls.Add(_durum);
        gov.Controls.Add(grp);
        gov.Controls.Add(_kartNo);
        gov.Controls.Add(alt);
        return gov;
    }

    /// <summary>
    /// Places the caption at x=12 and the value label at x=220 on the same row, resets the value to
    /// "—", and advances y for the next row.
    /// </summary>
    private static void Satir(Control kap, string etiket, Label deger, ref int y)
    {
        kap.Controls.Add(new Label { Text = etiket, AutoSize = true, ForeColor = UiTema.MetinSoluk, Font = new Font("Segoe UI", 9.5f), Location = new Point(12, y + 3) });
        deger.AutoSize = true; deger.ForeColor = UiTema.Metin; deger.Font = new Font("Segoe UI", 11f, FontStyle.Bold);
        deger.Location = new Point(220, y); deger.Text = "—";
        kap.Controls.Add(deger);
        y += 34;
    }

    // -------------------------------------------------------------
    //  Aratma + okuma
    // -------------------------------------------------------------

    private void Ara()
    {
        void PeriyotYaz(Label lbl, decimal harcanan, decimal limit)
        {
            // A limit of 0 or less shows the spent amount as limitless. When a limit is set, the
            // text turns red once spending reaches it, for example 50 spent of a 50 limit.
            lbl.Text = limit > 0 ? $"{harcanan:N2} / {limit:N2} ₺" : $"{harcanan:N2} ₺ (limitsiz)";
            lbl.ForeColor = limit > 0 && harcanan >= limit ? UiTema.Tehlike : UiTema.Metin;
        }

        var no = _kartNo.Text.Trim();
        // The box is cleared before the lookup, so the next scan starts empty even if this search
        // fails.
        _kartNo.Clear();
        if (no.Length == 0) return;

        RestoranCari? cari;
        (decimal Kalan, decimal Gunluk, decimal Haftalik, decimal Aylik) ozet;
        try { cari = RestoranTanimServis.KartNoIleGetir(no); }
        catch (Exception ex) { Temizle(); _durum.ForeColor = UiTema.Tehlike; _durum.Text = "Arama hatası: " + ex.Message; return; }

        if (cari is null) { Temizle(); _durum.ForeColor = UiTema.Tehlike; _durum.Text = $"“{no}” kartına kayıtlı bir öğrenci bulunamadı."; return; }
        // A card with no linked account (HesapId ≤ 0) is rejected before any state is stored.
        if (cari.HesapId <= 0) { Temizle(); _durum.ForeColor = UiTema.Tehlike; _durum.Text = $"{cari.Unvan} — bu karta bağlı bir Muhasebe Hesabı (veli) yok, açık hesaba işlenemez."; return; }

        _bulunan = cari;
        // If the summary fails, zeros are used, so the student still appears but with a balance of
        // 0, which later triggers the confirmation.
        try { ozet = RestoranTanimServis.KantinKartOzeti(cari.Id); } catch { ozet = (0, 0, 0, 0); }

        _adSoyad.Text = cari.Unvan;
        // Any card type other than the two listed is shown as "Satış".
        _kartTuru.Text = cari.KartTuru switch { "ODENMEZ" => "Ödenmez", "PERSONEL" => "Personel", _ => "Satış" };
        // The summary's Kalan is negated for display: -25 gives a balance of 25, and 10 gives -10,
        // which is shown in red.
        _kalanBakiye = -ozet.Kalan;
        _bakiyeLbl.Text = $"{_kalanBakiye:N2} ₺";
        _bakiyeLbl.ForeColor = _kalanBakiye <= 0 ? UiTema.Tehlike : UiTema.Metin;
        PeriyotYaz(_gunlukLbl, ozet.Gunluk, cari.GunlukLimit);
        PeriyotYaz(_haftalikLbl, ozet.Haftalik, cari.HaftalikLimit);
        PeriyotYaz(_aylikLbl, ozet.Aylik, cari.AylikLimit);

        if (_kalanBakiye <= 0) { _durum.ForeColor = UiTema.Tehlike; _durum.Text = "⚠ Bakiye yok — \"Satışa Başla\" onay isteyecek."; }
        else { _durum.ForeColor = UiTema.Basari; _durum.Text = "Bulundu — \"Satışa Başla\" ile devam edin."; }
        _basla.Enabled = true;
    }

    private void Temizle()
    {
        _bulunan = null;
        _kalanBakiye = 0;
        _basla.Enabled = false;
        _adSoyad.Text = _kartTuru.Text = _bakiyeLbl.Text = _gunlukLbl.Text = _haftalikLbl.Text = _aylikLbl.Text = "—";
        foreach (var l in new[] { _bakiyeLbl, _gunlukLbl, _haftalikLbl, _aylikLbl }) l.ForeColor = UiTema.Metin;
    }

    private void SatisaBasla()
    {
        if (_bulunan is null) return;
        // Any answer other than Yes leaves the dialog open with the student still selected.
        if (_kalanBakiye <= 0 && Mesaj.Goster(this, $"{_bulunan.Unvan} — bakiye yok (Kalan: {_kalanBakiye:N2} ₺).\n\nYine de satışa başlanılsın mı?",
                "CyvoDor", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;

        Secili = _bulunan;
        DialogResult = DialogResult.OK;
        Close();
    }
}
