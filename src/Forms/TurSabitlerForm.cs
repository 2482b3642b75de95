/*
 * Two list screens, one for tour regions and one for tour hotels, plus the add/edit card for a
 * region. Each list form loads records for the chosen state from its service and filters them in
 * memory by the search text. It then turns each record into a row whose values follow the column
 * order set in KolonlariKur. Adding or editing opens a modal card and reloads the list only when
 * the card closes with OK. Deleting checks the viewed state, then full permission, then asks for
 * confirmation before calling the service and reloading.
 */
using System.Data;
using ElmeMex.Masaustu.Auth;
using ElmeMex.Masaustu.Common;
using ElmeMex.Masaustu.Tur;
using Dock=System.Windows.Forms.DockStyle;

namespace ElmeMex.Masaustu.Forms;

//
//  TURCU SABİTLERİ — Bölge / Otel
//  Tur Bölgeleri (T_BOLGE) ve Tur Otelleri (T_OTELLER). Diğer tanım
//  ekranları gibi BaseListForm'u takip eder (sorgu + ilerleyişli dolum,
//  kolon seçimi, ekle/düzelt/sil).
//

/// <summary>Tur Bölgeleri.</summary>
public sealed class TurBolgeListForm : BaseListForm<TurBolge>
{
    protected override string EkranBaslik => "Tur Bölgeleri";
    protected override string AramaIpucu   => "Bölge adı ara…";
    protected override bool EkleVar   => true;
    protected override bool DuzeltVar => true;
    protected override bool SilVar    => true;

    protected override string LogKaynak => "T_BOLGE";
    protected override int LogKayitId(TurBolge b) => b.Id;
    /// <summary>
    /// The table and key-column pair given to the base form, using the same table name as
    /// LogKaynak; LogKayitId supplies the record Id.
    /// </summary>
    protected override (string, string)? GeriAlHedef => ("T_BOLGE", "BOLGEID");

    protected override void KolonlariKur()
    {
        // The column order must match the array from SatirDegerleri: name, fee, currency.
        Kol("bolge", "Bölge", 30);
        Kol("ucret", "Ücret", 12, DataGridViewContentAlignment.MiddleRight, "N2");
        Kol("ucretDvz", "Döviz", 8, DataGridViewContentAlignment.MiddleCenter);
    }

    protected override IEnumerable<TurBolge> Getir(GridSorgu sorgu)
    {
        // Only the state filter goes to the service. A blank or all-space search returns the full
        // list, and otherwise the match is a case-insensitive substring. For example, " ant " is
        // trimmed to "ant" and matches "Antalya".
        var liste = TurBolgeServis.Bolgeler(sorgu.Durum);
        var q = sorgu.Arama.Trim();
        if (q.Length == 0) return liste;
        return liste.Where(b => b.Bolge.Contains(q, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Same order as the columns set in KolonlariKur.
    /// </summary>
    protected override object?[] SatirDegerleri(TurBolge b) => [b.Bolge, b.Ucret, b.UcretDvz];

    protected override string OzetMetni(IReadOnlyList<TurBolge> k) => $"{k.Count} bölge";

    protected override string DosyaAdi() => "TurBolgeleri";

    protected override void YeniEkle()
    {
        // A null record puts the card in new-record mode. Cancelling skips Yenile, so the grid is
        // not reloaded.
        using var f = new TurBolgeKartForm(null);
        if (f.ShowDialog(this) == DialogResult.OK) Yenile();
    }

    protected override void Duzenle(TurBolge b)
    {
        using var f = new TurBolgeKartForm(b);
        if (f.ShowDialog(this) == DialogResult.OK) Yenile();
    }

    protected override void SilKaydi(TurBolge b)
    {
        // The checks run in order: the viewed state, then permission, then confirmation. The
        // service is called only after all three pass.
        if (SeciliDurum == KayitDurum.Silinen) { Bilgi("Bu kayıt zaten silinmiş."); return; }
        if (!Oturum.Yetki.TamYetki) { Mesaj.Goster(this, "Bölge silme yetkiniz yok.", "NovaBulut", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }

        if (Mesaj.Goster(this, $"\"{b.Bolge}\" bölgesi silinsin mi?\n(Bu bölgeyi kullanan belde/otel/araç kayıtları etkilenmez.)", "NovaBulut", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        TurBolgeServis.BolgeSil(b.Id, b.Bolge);
        Yenile();
    }
}

/// <summary>T_BOLGE için yeni/düzeltme kartı.</summary>
public sealed class TurBolgeKartForm : BaseKartForm
{
    /// <summary>
    /// The title depends on whether an existing record was passed in.
    /// </summary>
    protected override string EkranBaslik => _b == null ? "Yeni Tur Bölgesi" : "Tur Bölgesi Düzelt";

    private readonly TurBolge? _b;
    private readonly TextBox     _bolge    = TanimUi.Kutu(280);
    private readonly TextBox     _ucret    = TanimUi.Kutu(120);
    private readonly ComboBox    _ucretDvz = TanimUi.Combo(100);

    public TurBolgeKartForm(TurBolge? b)
    {
        _b = b;
        ClientSize = new Size(500, 260);
    }

    protected override Control Govde()
    {
        var pnl = new Panel { Dock = Dock.Fill, BackColor = UiTema.Panel, Padding = new Padding(16) };
        TanimUi.Satir(pnl, "Bölge Adı", _bolge, 0);
        TanimUi.Satir(pnl, "Ücret", _ucret, 1);
        TanimUi.Satir(pnl, "Döviz", _ucretDvz, 2);
        return pnl;
    }

    protected override void Yukle()
    {
        // The currency list is filled here, so calling Yukle twice would add the items twice. A
        // new record defaults to index 0, TL. A stored currency missing from the list, such as
        // "CHF", gives IndexOf -1 and also falls back to TL.
        _ucretDvz.Items.AddRange(new object[] { "TL", "USD", "EUR", "GBP" });
        if (_b == null) { _ucretDvz.SelectedIndex = 0; return; }
        _bolge.Text    = _b.Bolge;
        // The "0.##" format drops trailing zeros. For example, 150.50 shows as "150.5" and 200
        // shows as "200". Both this and the TryParse in Kaydet use the current culture.
        _ucret.Text    = _b.Ucret.ToString("0.##");
        var idx = _ucretDvz.Items.IndexOf(_b.UcretDvz);
        _ucretDvz.SelectedIndex = idx >= 0 ? idx : 0;
    }

    protected override bool Kaydet()
    {
        var bolge = _bolge.Text.Trim();
        if (bolge.Length == 0) { Uyar("Bölge adı boş olamaz.", _bolge); return false; }
        // Zero is accepted. Text that does not parse, or a value such as "-5", is rejected with
        // the focus on the fee box.
        if (!decimal.TryParse(_ucret.Text.Trim(), out var ucret) || ucret < 0)
        { Uyar("Ücret geçersiz.", _ucret); return false; }

        try
        {
            // An Id of 0 marks a new record. Any exception from the service is shown next to the
            // name box, and Kaydet returns false.
            TurBolgeServis.BolgeKaydet(_b?.Id ?? 0, bolge, ucret, _ucretDvz.Text);
        }
        catch (Exception ex) { Uyar(ex.Message, _bolge); return false; }
        return true;
    }
}

/// <summary>Tur Otelleri.</summary>
public sealed class TurOtelListForm : BaseListForm<TurOtel>
{
    protected override string EkranBaslik => "Tur Otelleri";
    protected override string AramaIpucu   => "Otel adı ara…";
    protected override bool EkleVar   => true;
    protected override bool DuzeltVar => true;
    protected override bool SilVar    => true;

    protected override string LogKaynak => "T_OTELLER";
    protected override int LogKayitId(TurOtel o) => o.Id;
    protected override (string, string)? GeriAlHedef => ("T_OTELLER", "OTELLERID");

    protected override void KolonlariKur()
    {
        Kol("kodu", "Otel Kodu", 10);
        Kol("otelAdi", "Otel Adı", 22);
        Kol("beldeAdi", "Belde", 16);
        Kol("bolgeAdi", "Bölge", 14);
        Kol("yetkili", "Yetkili", 16);
        // The distance is shown right-aligned with one decimal place.
        Kol("uzaklikKm", "Km", 8, DataGridViewContentAlignment.MiddleRight, "N1");
        Kol("siraNo", "Sıra", 6, DataGridViewContentAlignment.MiddleCenter);
        Kol("cepTel", "Cep Tel", 14);
        Kol("tel", "Telefon", 14);
        Kol("hesapAdi", "Hesap", 18);
        Kol("doviz", "Döviz", 7, DataGridViewContentAlignment.MiddleCenter);
    }

    protected override IEnumerable<TurOtel> Getir(GridSorgu sorgu)
    {
        var liste = TurOtelServis.Oteller(sorgu.Durum);
        var q = sorgu.Arama.Trim();
        if (q.Length == 0) return liste;
        // A hotel matches when either its name or its code contains the trimmed search text.
        return liste.Where(o => o.OtelAdi.Contains(q, StringComparison.OrdinalIgnoreCase)
                             || o.Kodu.Contains(q, StringComparison.OrdinalIgnoreCase));
    }

    protected override object?[] SatirDegerleri(TurOtel o)
        => [o.Kodu, o.OtelAdi, o.BeldeAdi, o.BolgeAdi, o.Yetkili, o.UzaklikKm, o.SiraNo, o.CepTel, o.Tel, o.HesapAdi, o.Doviz];

    protected override string OzetMetni(IReadOnlyList<TurOtel> k) => $"{k.Count} otel";

    protected override string DosyaAdi() => "TurOtelleri";

    protected override void YeniEkle()
    {
        using var f = new TurOtelKartForm(null);
        if (f.ShowDialog(this) == DialogResult.OK) Yenile();
    }

    protected override void Duzenle(TurOtel o)
    {
        using var f = new TurOtelKartForm(o);
        if (f.ShowDialog(this) == DialogResult.OK) Yenile();
    }

    protected override void SilKaydi(TurOtel o)
    {
        if (SeciliDurum == KayitDurum.Silinen) { Bilgi("Bu kayıt zaten silinmiş."); return; }
        if (!Oturum.Yetki.TamYetki) { Mesaj.Goster(this, "Otel silme yetkiniz yok.", "NovaBulut", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }

        // This follows the same order of checks as the region delete; only the confirmation text
        // differs.
        if (Mesaj.Goster(this, $"\"{o.OtelAdi}\" oteli silinsin mi?", "NovaBulut", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        TurOtelServis.OtelSil(o.Id, o.OtelAdi);
        Yenile();
    }
}
