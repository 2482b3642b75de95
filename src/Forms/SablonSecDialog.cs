/*
 * Shows a modal list of print-template choices for one data source and template type, and returns
 * the user's pick through the static Sec method. The list holds an optional template-less entry,
 * then the screen's built-in template from _yerlesik, then the saved templates from SablonDepo.
 * Each Secenek records whether it is saved, and Durum enables the buttons from that. Preview,
 * set-default, copy and delete act on the selected entry; after a store change, Doldur rebuilds
 * the list and reselects by Id. Onayla stores the pick in _secilen before closing with OK, and Sec
 * reads it after the dialog returns.
 */
using System.Drawing;
using System.Windows.Forms;
using ElmeMex.Masaustu.Rapor;

namespace ElmeMex.Masaustu.Forms;

/// <summary>
/// Yazdırmadan önce şablon seçimi: firmanın kayıtlı şablonları (<see cref="SablonDepo"/>), ekranın
/// yerleşik şablonu ve izin varsa şablonsuz standart döküm. Seçili şablon önizlenebilir, firmanın
/// varsayılanı yapılabilir, adıyla kopyalanarak kaydedilebilir ya da silinebilir.
/// </summary>
public sealed class SablonSecDialog : Form
{
    /// <summary>Listedeki bir seçenek; Sablon null ise şablonsuz standart döküm.</summary>
    private sealed record Secenek(string Ad, RaporSablon? Sablon, bool Kayitli)
    {
        /// <summary>
        /// The ListBox shows items through ToString, so the display text is Ad.
        /// </summary>
        public override string ToString() => Ad;
    }

    private readonly RaporVeriKaynak _kaynak;
    private readonly SablonTuru _tur;
    private readonly bool _sablonsuzIzin;
    /// <summary>
    /// Called on every Doldur with _kaynak, so each refresh builds a new built-in template.
    /// </summary>
    private readonly Func<RaporVeriKaynak, RaporSablon> _yerlesik;
    private readonly ListBox _liste = new();
    private readonly PosButton _sec, _onizle, _varsayilan, _kopyala, _sil;
    /// <summary>
    /// When the dialog closes with OK, null here means the template-less entry was chosen.
    /// </summary>
    private RaporSablon? _secilen;

    /// <summary>
    /// Şablon seçtirir. Vazgeçilirse (false, null); şablonsuz döküm seçilirse (true, null); aksi halde
    /// (true, şablon). <paramref name="varsayilan"/> ekranın yerleşik şablonunu üretir (null ise türün
    /// genel etiket/liste şablonu).
    /// </summary>
    public static (bool ok, RaporSablon? sablon) Sec(IWin32Window? sahip, RaporVeriKaynak kaynak, SablonTuru tur,
        bool sablonsuzIzin, Func<RaporVeriKaynak, RaporSablon>? varsayilan)
    {
        using var f = new SablonSecDialog(kaynak, tur, sablonsuzIzin, varsayilan);
        DialogResult r = sahip == null ? f.ShowDialog() : f.ShowDialog(sahip);
        // Cancel gives (false, null), while OK on the template-less entry gives (true, null).
        // Callers can tell these apart only by the bool.
        return r == DialogResult.OK ? (true, f._secilen) : (false, null);
    }

    private SablonSecDialog(RaporVeriKaynak kaynak, SablonTuru tur, bool sablonsuzIzin, Func<RaporVeriKaynak, RaporSablon>? varsayilan)
    {
        _kaynak = kaynak;
        _tur = tur;
        _sablonsuzIzin = sablonsuzIzin;
        // Without a supplied builder, label types fall back to VarsayilanEtiket and all others to
        // VarsayilanListe.
        _yerlesik = varsayilan ?? (tur == SablonTuru.Etiket ? RaporSablon.VarsayilanEtiket : RaporSablon.VarsayilanListe);

        DialogKalip.FormKur(this, "Şablon Seç", 620, 440);

        var baslikPanel = new Panel { Dock = DockStyle.Top, Height = 62, BackColor = UiTema.Marka };
        baslikPanel.Controls.Add(new Label
        {
            Text = tur == SablonTuru.Etiket ? "Etiket Şablonu" : "Yazdırma Şablonu", ForeColor = Color.White, AutoSize = true,
            Font = new Font("Segoe UI", 13f, FontStyle.Bold), Location = new Point(14, 6)
        });
        baslikPanel.Controls.Add(new Label
        {
            Text = string.IsNullOrWhiteSpace(kaynak.Baslik) ? kaynak.Anahtar : kaynak.Baslik,
            ForeColor = UiTema.Karistir(Color.White, UiTema.Marka, 0.25f), AutoSize = true, UseMnemonic = false,
            Font = new Font("Segoe UI", 9.5f), Location = new Point(16, 36)
        });

        var orta = new Panel { Dock = DockStyle.Fill, Padding = new Padding(14, 12, 8, 10), BackColor = UiTema.Arkaplan };
        _liste.Dock = DockStyle.Fill;
        _liste.Font = new Font("Segoe UI", 11f);
        // IntegralHeight false lets the list fill its docked area exactly instead of snapping to
        // whole rows.
        _liste.IntegralHeight = false;
        _liste.BorderStyle = BorderStyle.FixedSingle;
        _liste.BackColor = UiTema.Panel;
        _liste.ForeColor = UiTema.Metin;
        _liste.SelectedIndexChanged += (_, _) => Durum();
        // Double-clicking an entry picks it like the Seç button.
        _liste.DoubleClick += (_, _) => Onayla();
        orta.Controls.Add(_liste);

        var sag = new FlowLayoutPanel
        {
            Dock = DockStyle.Right, Width = 176, FlowDirection = FlowDirection.TopDown, WrapContents = false,
            Padding = new Padding(4, 12, 14, 0), BackColor = UiTema.Arkaplan
        };
        PosButton Dugme(string metin, Color renk, Color? alt, Action tik)
        {
            var b = new PosButton
            {
                Text = metin, Renk = renk, RenkAlt = alt, Size = new Size(156, 38), Margin = new Padding(0, 0, 0, 8),
                Font = new Font("Segoe UI", 9.5f, FontStyle.Bold)
            };
            if (alt is null) b.UstMetin = UiTema.Metin;
            b.Click += (_, _) => tik();
            sag.Controls.Add(b);
            return b;
        }
        _sec = Dugme("Seç (Enter)", UiTema.Basari, UiTema.BasariKoyu, Onayla);
        _onizle = Dugme("Önizle", UiTema.Vurgu, UiTema.VurguKoyu, Onizle);
        _varsayilan = Dugme("Varsayılan Yap", UiTema.GriButon, null, VarsayilanYap);
        _kopyala = Dugme("Kopyala / Kaydet", UiTema.GriButon, null, Kopyala);
        _sil = Dugme("Sil", UiTema.Tehlike, UiTema.TehlikeKoyu, Sil);

        var alt = DialogKalip.AltSerit(this, null);

        Controls.Add(orta);
        Controls.Add(sag);
        Controls.Add(alt);
        Controls.Add(baslikPanel);
        // Called with null, so the firm's default saved template is preselected if there is one.
        Doldur(null);
    }

    private Secenek? Secili => _liste.SelectedItem as Secenek;

    /// <summary>Seçenekleri yükler; <paramref name="seciliId"/> verilirse o kayıtlı şablon, yoksa firmanın varsayılanı seçilir.</summary>
    private void Doldur(int? seciliId)
    {
        List<RaporSablon> kayitli;
        // If reading the store fails, the saved list is empty and the template-less and built-in
        // entries are still offered.
        try { kayitli = SablonDepo.Listele(_kaynak.Anahtar, _tur); }
        catch (Exception ex)
        {
            kayitli = new();
            Mesaj.Uyari(this, "Kayıtlı şablonlar okunamadı; yerleşik şablon kullanılabilir.\n" + ex.Message);
        }
        _liste.BeginUpdate();
        _liste.Items.Clear();
        // The order is fixed: template-less (only if allowed), then built-in, then the saved
        // templates.
        if (_sablonsuzIzin) _liste.Items.Add(new Secenek("Şablonsuz — standart döküm", null, false));
        RaporSablon yerlesik = _yerlesik(_kaynak);
        _liste.Items.Add(new Secenek("Yerleşik şablon" + (string.IsNullOrWhiteSpace(yerlesik.Ad) ? "" : " — " + yerlesik.Ad), yerlesik, false));
        foreach (RaporSablon s in kayitli)
            _liste.Items.Add(new Secenek(s.Ad + (s.Varsayilan ? "   ★ varsayılan" : ""), s, true));
        _liste.EndUpdate();

        // Only saved entries are tested. With an Id, the entry with that Id wins; otherwise the
        // first default wins. With no match, index 0 is selected: the template-less entry when
        // allowed, else the built-in one.
        int ix = -1;
        for (int i = 0; i < _liste.Items.Count; i++)
        {
            var o = (Secenek)_liste.Items[i];
            if (!o.Kayitli || o.Sablon is null) continue;
            if (seciliId is int id ? o.Sablon.Id == id : o.Sablon.Varsayilan) { ix = i; break; }
        }
        _liste.SelectedIndex = ix >= 0 ? ix : 0;
        Durum();
    }

    private void Durum()
    {
        Secenek? o = Secili;
        _sec.Enabled = o != null;
        // Preview and copy need a template, so both are off for the template-less entry.
        _onizle.Enabled = o?.Sablon != null;
        _kopyala.Enabled = o?.Sablon != null;
        // Set-default needs a saved template that is not already the default. Delete only needs a
        // saved entry.
        _varsayilan.Enabled = o is { Kayitli: true, Sablon.Varsayilan: false };
        _sil.Enabled = o is { Kayitli: true };
    }

    private void Onayla()
    {
        if (Secili is not Secenek o) return;
        // Either the entry's template, or null for the template-less entry.
        _secilen = o.Sablon;
        DialogResult = DialogResult.OK;
        Close();
    }

    private void Onizle()
    {
        if (Secili?.Sablon is not RaporSablon s) return;
        try
        {
            // The document kind follows the template's own Tur, not _tur. The document is disposed
            // once Onizle returns.
            using var doc = s.Tur == SablonTuru.Etiket ? RaporMotor.EtiketDoc(s, _kaynak) : RaporMotor.ListeDoc(s, _kaynak);
            RaporMotor.Onizle(this, doc);
        }
        catch (Exception ex) { Mesaj.Hata(this, "Önizleme açılamadı:\n" + ex.Message); }
    }

    private void VarsayilanYap()
    {
        if (Secili is not { Kayitli: true, Sablon: RaporSablon s }) return;
        try
        {
            SablonDepo.VarsayilanYap(s.Id, _kaynak.Anahtar, _tur);
            // Reloads the list so the star moves and the same template stays selected.
            Doldur(s.Id);
        }
        catch (Exception ex) { Mesaj.Hata(this, "Varsayılan yapılamadı:\n" + ex.Message); }
    }

    /// <summary>Seçili şablonu (yerleşik ya da kayıtlı) yeni adla firmanın şablonu olarak kaydeder.</summary>
    private void Kopyala()
    {
        if (Secili?.Sablon is not RaporSablon s) return;
        // The prompt is prefilled with the current name. A cancelled or blank answer stops the
        // copy.
        string? ad = MetinGirDialog.Sor(this, "Şablonu Kaydet", "Yeni şablonun adı:", s.Ad, 100, true)?.Trim();
        if (string.IsNullOrEmpty(ad)) return;
        // The JSON round trip yields a separate object, so the changes below do not touch the
        // listed template.
        RaporSablon? kopya = RaporSablon.JsonOku(s.JsonYaz());
        if (kopya is null) { Mesaj.Hata(this, "Şablon kopyalanamadı."); return; }
        // The Id is reset before saving. If Kaydet leaves it at 0, Doldur finds no match and falls
        // back to the default.
        kopya.Id = 0;
        kopya.Ad = ad!;
        // The copy is bound to this screen's source key and type, whatever the original carried.
        kopya.VeriKaynak = _kaynak.Anahtar;
        kopya.Tur = _tur;
        try
        {
            SablonDepo.Kaydet(kopya);
            Doldur(kopya.Id);
        }
        catch (Exception ex) { Mesaj.Hata(this, "Şablon kaydedilemedi:\n" + ex.Message); }
    }

    private void Sil()
    {
        if (Secili is not { Kayitli: true, Sablon: RaporSablon s }) return;
        if (!Mesaj.Onay(this, $"“{s.Ad}” şablonu silinsin mi?")) return;
        try
        {
            SablonDepo.Sil(s.Id);
            // The deleted entry is gone, so selection falls back to the default or index 0.
            Doldur(null);
        }
        catch (Exception ex) { Mesaj.Hata(this, "Şablon silinemedi:\n" + ex.Message); }
    }

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        => DialogKalip.Tus(this, keyData, Onayla) || base.ProcessCmdKey(ref msg, keyData);
}
