/*
 * Manages register section definitions. The list shows code, name, VAT rate and device section
 * number, colours section numbers of 0 or blank, and counts the zero ones in the summary. Add and
 * edit open OkcKisimKartForm modally and reload on OK. The card edits all four values, with
 * numeric boxes bounded to 0–100 for VAT and 0–999 for the section number. Deleting counts the
 * active stock items that use the section by its code and warns that register sales stop for them.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using ElmeMex.Masaustu.Auth;
using ElmeMex.Masaustu.Common;
using ElmeMex.Masaustu.Satis;

namespace ElmeMex.Masaustu.Forms;

/// <summary>
/// ÖKC Kısım Tanımları — stok kartındaki ÖKC Kısım seçiminin kaynağı. Yazarkasa satışında
/// KDV/kısım bu tanımdan çözülür; kısım no 0 = o kısma bağlı ürünlerde satış DURUR.
/// </summary>
public sealed class OkcKisimListForm : BaseListForm<OkcKisimTanim>
{
    protected override string EkranBaslik => "Yazarkasa Kısım Tanımları (ÖKC)";
    protected override string AramaIpucu => "Kod ya da ad ara…";
    protected override bool EkleVar => true;
    protected override bool DuzeltVar => true;
    protected override bool SilVar => true;
    protected override string LogKaynak => "GELIRGRUP";
    protected override int LogKayitId(OkcKisimTanim k) => k.Id;
    protected override (string, string)? GeriAlHedef => ("GELIRGRUP", "GGID");

    protected override void KolonlariKur()
    {
        Kol("kodu", "Kodu", 8);
        Kol("adi", "Adı", 26);
        Kol("kdv", "KDV %", 7, hiz: DataGridViewContentAlignment.MiddleRight);
        Kol("okc", "ÖKC Kısım No", 10, hiz: DataGridViewContentAlignment.MiddleCenter);
    }

    protected override System.Collections.Generic.IEnumerable<OkcKisimTanim> Getir(GridSorgu sorgu)
    {
        // Same filtering as the other lists: trim, return everything of the chosen status on an
        // empty query, else a case-insensitive substring match on Kodu or Adi.
        var k = TanimServis.Kisimlar(sorgu.Durum);
        var q = sorgu.Arama.Trim();
        if (q.Length == 0) return k;
        return k.Where(x => x.Kodu.Contains(q, System.StringComparison.OrdinalIgnoreCase)
                         || x.Adi.Contains(q, System.StringComparison.OrdinalIgnoreCase));
    }

    protected override object[] SatirDegerleri(OkcKisimTanim k) => new object[] { k.Kodu, k.Adi, k.Kdv, k.OkcKdvId };

    /// <summary>
    /// The pattern "0" or "" binds to metin, so the danger colour applies only in the "okc" column
    /// and only for a zero or empty value. A KDV cell showing "0" stays plain.
    /// </summary>
    protected override Color? HucreRengi(string kolonAd, string metin)
        => kolonAd == "okc" && metin is "0" or "" ? UiTema.Tehlike : null;

    protected override string OzetMetni(System.Collections.Generic.IReadOnlyList<OkcKisimTanim> k)
        => $"{k.Count} kısım · kısım no'suz {k.Count(x => x.OkcKdvId == 0)}";

    protected override string DosyaAdi() => "OkcKisimTanimlari";

    protected override void YeniEkle()
    {
        using var f = new OkcKisimKartForm(null);
        if (f.ShowDialog(this) == DialogResult.OK) Yenile();
    }

    protected override void Duzenle(OkcKisimTanim k)
    {
        using var f = new OkcKisimKartForm(k);
        if (f.ShowDialog(this) == DialogResult.OK) Yenile();
    }

    protected override void SilKaydi(OkcKisimTanim k)
    {
        if (SeciliDurum == Common.KayitDurum.Silinen) { Bilgi("Bu kayıt zaten silinmiş."); return; }
        if (!Oturum.Yetki.TamYetki) { Mesaj.Goster(this, "Kısım silme yetkiniz yok.", "CyvoDor", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }

        int kullanan = 0;
        // Usage is counted by section code, not by id. A failed lookup is swallowed, leaving 0 and
        // dropping the warning from the dialog.
        try { kullanan = TanimServis.KisimKullanan(k.Kodu); } catch { /* uyarı öğesi */ }
        var uyari = kullanan > 0
            ? $"\n\n⚠ Bu kısma bağlı {kullanan} AKTİF STOK var — yazarkasa satışında kısım çözülemez, SATIŞ DURUR."
            : "";
        if (Mesaj.Goster(this, $"“{k.Kodu} — {k.Adi}” kısmı silinsin mi?{uyari}", "CyvoDor",
            MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;

        // The service receives both the id and the section code.
        TanimServis.KisimSil(k.Id, k.Kodu);
        Yenile();
    }
}

/// <summary>ÖKC Kısım kartı. Kısım No 0 = cihazda bu kısım YOK → yazarkasa satışı durur (kısım çözülemez).</summary>
public sealed class OkcKisimKartForm : BaseKartForm
{
    private readonly OkcKisimTanim? _k;
    protected override string EkranBaslik => _k == null ? "Yeni ÖKC Kısmı" : "ÖKC Kısmı Düzelt";

    private readonly TextBox _kodu = TanimUi.Kutu(120);
    private readonly TextBox _adi = TanimUi.Kutu(360);
    private readonly NumericUpDown _kdv = new()
    {
        Minimum = 0, Maximum = 100, DecimalPlaces = 0,
        Width = 120, Font = new Font("Segoe UI", 10F),
    };
    private readonly NumericUpDown _okcNo = new()
    {
        Minimum = 0, Maximum = 999, DecimalPlaces = 0,
        Width = 120, Font = new Font("Segoe UI", 10F),
    };

    public OkcKisimKartForm(OkcKisimTanim? k) { _k = k; ClientSize = new Size(620, 380); }

    protected override Control Govde()
    {
        var p = new Panel { Dock = DockStyle.Fill, BackColor = UiTema.Panel, Padding = new Padding(16) };
        TanimUi.Satir(p, "Kısım Kodu", _kodu, 0);
        TanimUi.Satir(p, "Kısım Adı", _adi, 1);
        TanimUi.Satir(p, "KDV %", _kdv, 2);
        TanimUi.Satir(p, "ÖKC Kısım No", _okcNo, 3);
        // This label sits at a fixed location rather than coming from TanimUi.Satir, so it does
        // not move if the rows above change.
        p.Controls.Add(new Label
        {
            Text = "ÖKC Kısım No = yazarkasa CİHAZINDAKİ kısım (section) numarası.\n"
                 + "0 bırakılırsa bu kısma bağlı ürünlerde yazarkasa satışı DURUR\n"
                 + "(kısım çözülemez). Kısım Kodu, stok kartındaki ÖKC Kısım seçimidir.",
            Location = new Point(150, 184), AutoSize = true,
            ForeColor = UiTema.MetinSoluk, Font = new Font("Segoe UI", 8.5F),
        });
        return p;
    }

    protected override void Yukle()
    {
        if (_k == null) return;
        _kodu.Text = _k.Kodu;
        _adi.Text = _k.Adi;
        // Values are clamped before assignment because NumericUpDown throws when Value falls
        // outside Minimum–Maximum. A stored rate of 120 loads as 100 and a section number of -1 as
        // 0, and those clamped values are what a save writes back.
        _kdv.Value = Math.Clamp(_k.Kdv, 0m, 100m);
        _okcNo.Value = Math.Clamp(_k.OkcKdvId, 0, 999);
    }

    protected override bool Kaydet()
    {
        // The section number is cast to int, and with zero decimal places the box holds a whole
        // number. Id 0 marks a new section, and Kaydet returns true whenever the call does not
        // throw.
        TanimServis.KisimKaydet(_k?.Id ?? 0, _kodu.Text, _adi.Text, _kdv.Value, (int)_okcNo.Value);
        return true;
    }
}
