/*
 * Lists construction-contract section definitions and edits them in a small card dialog. The list
 * asks InsaatProjeServis for the definitions of the selected status tab and filters them in memory
 * by name. Add and edit open ProjeBolumTanimKartForm, which is empty for a new record or filled
 * from an existing one, and the grid reloads only when that dialog returns OK. Delete passes three
 * checks in turn: the record must not already be deleted, the user must have full authority, and
 * the user must confirm. The card trims and checks the name, then sends one object to the service,
 * with Id 0 for a new definition.
 */
using ElmeMex.Masaustu.Auth;
using ElmeMex.Masaustu.Common;
using ElmeMex.Masaustu.InsaatProje;

namespace ElmeMex.Masaustu.Forms;

/// <summary>"Bölüm Tanımları" listesi — inşaat sözleşmesi bölümlerinin adları; ara, ekle, düzelt, sil.</summary>
public sealed class ProjeBolumTanimListForm : BaseListForm<ProjeBolumTanim>
{
    protected override string EkranBaslik => "Bölüm Tanımları";
    protected override string AramaIpucu => "Bölüm adı ara…";
    protected override bool EkleVar => true;
    protected override bool DuzeltVar => true;
    protected override bool SilVar => true;
    protected override string LogKaynak => "PROJEBOLUMTANIM";
    protected override int LogKayitId(ProjeBolumTanim t) => t.Id;
    /// <summary>
    /// Table and key-column pair handed to the base list form through its GeriAlHedef hook.
    /// </summary>
    protected override (string, string)? GeriAlHedef => ("PROJEBOLUMTANIM", "TANIMID");

    protected override void KolonlariKur()
    {
        Kol("adi", "Bölüm Adı", 30);
        Kol("sira", "Sıra", 8, DataGridViewContentAlignment.MiddleRight);
    }

    protected override IEnumerable<ProjeBolumTanim> Getir(GridSorgu sorgu)
    {
        var liste = InsaatProjeServis.BolumTanimlar(sorgu.Durum);
        var q = sorgu.Arama.Trim();
        // An empty or all-blank search returns the whole list; otherwise a case-insensitive
        // substring match on the name applies, so "kaba" keeps "Kaba İnşaat".
        return q.Length == 0 ? liste : liste.Where(t => t.Adi.Contains(q, StringComparison.OrdinalIgnoreCase));
    }

    protected override object?[] SatirDegerleri(ProjeBolumTanim t) => [t.Adi, t.Sira];

    protected override string OzetMetni(IReadOnlyList<ProjeBolumTanim> k) => $"{k.Count} bölüm tanımı";

    protected override void YeniEkle()
    {
        using var f = new ProjeBolumTanimKartForm(null);
        if (f.ShowDialog(this) == DialogResult.OK) Yenile();
    }

    protected override void Duzenle(ProjeBolumTanim t)
    {
        using var f = new ProjeBolumTanimKartForm(t);
        if (f.ShowDialog(this) == DialogResult.OK) Yenile();
    }

    protected override void SilKaydi(ProjeBolumTanim t)
    {
        // SeciliDurum is the status tab the base form is showing; in the deleted tab this only
        // informs and calls nothing.
        if (SeciliDurum == KayitDurum.Silinen) { Bilgi("Bu kayıt zaten silinmiş."); return; }
        // Only users with TamYetki may delete; anyone else gets a warning box and the record is
        // left as is.
        if (!Oturum.Yetki.TamYetki)
        {
            Mesaj.Goster(this, "Bölüm tanımı silme yetkiniz yok.", "CyvoDor", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        if (!Mesaj.Onay(this, "\"" + t.Adi + "\" bölüm tanımı silinsin mi?\n(Bu tanımı kullanan mevcut sözleşme bölümleri etkilenmez.)")) return;
        // Both the id and the name go to the service, then the grid is reloaded from the service.
        InsaatProjeServis.BolumTanimSil(t.Id, t.Adi);
        Yenile();
    }
}

/// <summary>Bölüm tanımı ekle/düzelt kartı — adı + sırası.</summary>
public sealed class ProjeBolumTanimKartForm : BaseKartForm
{
    /// <summary>
    /// Null means a new definition; it sets the title and makes Kaydet send Id 0.
    /// </summary>
    private readonly ProjeBolumTanim? _t;
    protected override string EkranBaslik => _t == null ? "Yeni Bölüm Tanımı" : "Bölüm Tanımı Düzelt";

    private readonly TextBox _adi = TanimUi.Kutu(320);
    /// <summary>
    /// The 0–999 range here is the same range Yukle clamps stored values to.
    /// </summary>
    private readonly NumericUpDown _sira = new() { Minimum = 0, Maximum = 999, Width = 120, Font = new Font("Segoe UI", 10F) };

    public ProjeBolumTanimKartForm(ProjeBolumTanim? t)
    {
        _t = t;
        ClientSize = new Size(500, 220);
    }

    protected override Control Govde()
    {
        var govde = new Panel { Dock = DockStyle.Fill, BackColor = UiTema.Panel, Padding = new Padding(16) };
        TanimUi.Satir(govde, "Bölüm Adı", _adi, 0);
        TanimUi.Satir(govde, "Sıra", _sira, 1);
        return govde;
    }

    protected override void Yukle()
    {
        if (_t == null) return;
        _adi.Text = _t.Adi;
        // Clamped because a NumericUpDown rejects values outside Minimum/Maximum; a stored 1500
        // shows as 999 and is saved back as 999.
        _sira.Value = Math.Clamp(_t.Sira, 0, 999);
    }

    protected override bool Kaydet()
    {
        var adi = _adi.Text.Trim();
        if (adi.Length == 0) { Uyar("Bölüm adı boş olamaz.", _adi); return false; }
        // `_t?.Id ?? 0` keeps the existing Id for an update and gives 0 for a new record.
        InsaatProjeServis.BolumTanimKaydet(new ProjeBolumTanim { Id = _t?.Id ?? 0, Adi = adi, Sira = (int)_sira.Value });
        return true;
    }
}
