/*
 * Three settings screens share one pattern: printer points, department-to-printer assignments, and
 * product add-ons. Each list screen subclasses BaseListForm and supplies its column setup, a fetch
 * for the selected record state, per-row cell values, a summary line and an export file name. Add
 * and edit open a BaseKartForm dialog modally, passing null for a new record or the row for an
 * edit, and call Yenile only when the dialog returns OK. Deletes go through the same gate order:
 * already-deleted view, then full permission, then a Yes/No confirmation.
 */
using System.Drawing;
using System.Windows.Forms;
using ElmeMex.Masaustu.Auth;
using ElmeMex.Masaustu.Satis;

namespace ElmeMex.Masaustu.Forms;

// ── 1. POS Yazıcı Nokta Tanımı ──────────────────────────────────────────────
public sealed class PosYaziciListForm : BaseListForm<PosYaziciTanim>
{
    protected override string EkranBaslik => "Pos Yazıcı Nokta Tanımı";
    protected override string AramaIpucu => "Hedef yeri ya da yazıcı adı ara…";
    protected override bool EkleVar => true;
    protected override bool DuzeltVar => true;
    protected override bool SilVar => true;
    protected override string LogKaynak => "POSYAZICITIP";
    protected override int LogKayitId(PosYaziciTanim p) => p.Id;
    /// <summary>
    /// Hands the base class a name pair whose first name is the same as LogKaynak.
    /// </summary>
    protected override (string, string)? GeriAlHedef => ("POSYAZICITIP", "POSYAZICITIPID");

    protected override void KolonlariKur()
    {
        // Columns are positional: their order must match the array order returned by
        // SatirDegerleri, here target place first and printer name second.
        Kol("hedef", "Yazıcı Hedef Yeri", 20);
        Kol("yazici", "Yazıcı Adı", 30);
    }

    protected override IEnumerable<PosYaziciTanim> Getir(Common.GridSorgu sorgu)
    {
        List<PosYaziciTanim> tum = RestoranTanimServis.YaziciNoktalari(sorgu.Durum);
        string q = sorgu.Arama.Trim();
        return q.Length == 0
            ? tum
            : tum.Where(p => p.HedefYeri.Contains(q, StringComparison.OrdinalIgnoreCase)
            || p.YaziciAdi.Contains(q, StringComparison.OrdinalIgnoreCase));
    }

    protected override object[] SatirDegerleri(PosYaziciTanim p) => [p.HedefYeri, p.YaziciAdi];

    protected override string OzetMetni(IReadOnlyList<PosYaziciTanim> k) => $"{k.Count} yazıcı noktası";
    protected override string DosyaAdi() => "PosYaziciNoktaTanimi";

    protected override void YeniEkle()
    {
        using PosYaziciKartForm f = new(null);
        // A null argument puts the card form in new-record mode, where Kaydet saves with Id 0.
        if (f.ShowDialog(this) == DialogResult.OK) Yenile();
    }

    protected override void Duzenle(PosYaziciTanim p)
    {
        using PosYaziciKartForm f = new(p);
        if (f.ShowDialog(this) == DialogResult.OK) Yenile();
    }

    protected override void SilKaydi(PosYaziciTanim p)
    {
        // In the deleted-records view there is nothing to delete, so this only informs the user
        // and stops.
        if (SeciliDurum == Common.KayitDurum.Silinen) { Bilgi("Bu kayıt zaten silinmiş."); return; }
        // Only full permission may delete; anyone else gets a warning and nothing changes.
        if (!Oturum.Yetki.TamYetki)
        {
            Mesaj.Goster(this, "Yazıcı noktası silme yetkiniz yok.", "CyvoDor", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        int bagli = 0;
        // Any failure while counting linked assignments is swallowed. bagli then stays 0, so the
        // warning note is dropped and the user can still confirm the delete.
        try { bagli = RestoranTanimServis.YaziciNoktasiKullanan(p.Id); } catch { /* savunmacı */ }
        // For example, bagli = 3 appends a line saying 3 active department assignments will be
        // left dangling. At 0 the note is empty.
        string not = bagli > 0 ? $"\n\n⚠ Bu noktaya bağlı {bagli} AKTİF departman ataması var — atamalar kopuk kalır." : "";
        if (Mesaj.Goster(this, "“" + p.HedefYeri + "” yazıcı noktası silinsin mi?" + not,
                "CyvoDor", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
        // Both the id and the target name are passed to the service.
        RestoranTanimServis.YaziciNoktasiSil(p.Id, p.HedefYeri);
        Yenile();
    }
}

public sealed class PosYaziciKartForm : BaseKartForm
{
    /// <summary>
    /// Null means the form adds a new point; otherwise it edits this one. This choice drives the
    /// title and the Id sent on save.
    /// </summary>
    private readonly PosYaziciTanim? _p;

    public PosYaziciKartForm(PosYaziciTanim? p)
    {
        _p = p;
        ClientSize = new Size(620, 220);
    }

    protected override string EkranBaslik => _p is null ? "Yeni Yazıcı Noktası" : "Yazıcı Noktası Düzelt";

    private readonly TextBox _hedef = TanimUi.Kutu(280);
    private readonly ComboBox _yazici = TanimUi.Combo(280);

    protected override Control Govde()
    {
        Panel v = new() { Dock = DockStyle.Fill, BackColor = UiTema.Panel, Padding = new Padding(16) };
        TanimUi.Satir(v, "Hedef Yeri", _hedef, 0);
        TanimUi.Satir(v, "Varsayılan Yazıcı", _yazici, 1);
        return v;
    }

    protected override void Yukle()
    {
        // Index 0 is a sentinel meaning "no printer". Kaydet turns it back into an empty string,
        // so that text is never stored.
        _yazici.Items.Add("— (yok) —");
        // Lists the printers installed on the machine running the form.
        foreach (string p in System.Drawing.Printing.PrinterSettings.InstalledPrinters) _yazici.Items.Add(p);
        if (_p is null) { _yazici.SelectedIndex = 0; return; }
        _hedef.Text = _p.HedefYeri;
        // A saved printer name that is not installed on this machine is appended. It stays
        // selectable and is written back unchanged on save instead of being lost. An empty saved
        // name selects the sentinel.
        if (_p.YaziciAdi.Length > 0 && !_yazici.Items.Contains(_p.YaziciAdi)) _yazici.Items.Add(_p.YaziciAdi);
        _yazici.SelectedItem = _p.YaziciAdi.Length > 0 ? _p.YaziciAdi : "— (yok) —";
    }

    protected override bool Kaydet()
    {
        // With nothing selected, SelectedItem is null and the value falls back to an empty string.
        string yazici = _yazici.SelectedItem as string ?? "";
        if (yazici == "— (yok) —") yazici = "";
        // Id 0 marks an insert; an existing point keeps its own Id.
        RestoranTanimServis.YaziciNoktasiKaydet(_p?.Id ?? 0, _hedef.Text, yazici);
        return true;
    }
}

// ── 2. Departman Yazıcı Tanımları ───────────────────────────────────────────
public sealed class DepYaziciListForm : BaseListForm<DepYaziciTanim>
{
    protected override string EkranBaslik => "Departman Yazıcı Tanımları";
    protected override string AramaIpucu => "Departman ya da yazıcı noktası ara…";
    protected override bool EkleVar => true;
    protected override bool DuzeltVar => true;
    protected override bool SilVar => true;
    protected override string LogKaynak => "DEPYAZICI";
    protected override int LogKayitId(DepYaziciTanim d) => d.Id;
    protected override (string, string)? GeriAlHedef => ("DEPYAZICI", "DEPYAZICIID");

    protected override void KolonlariKur()
    {
        Kol("departman", "Departman", 18);
        Kol("nokta", "Yazıcı Noktası", 16);
        Kol("yazici", "Yazıcı Adı", 24);
        Kol("turu", "Türü", 14, hiz: DataGridViewContentAlignment.MiddleCenter);
    }

    protected override IEnumerable<DepYaziciTanim> Getir(Common.GridSorgu sorgu)
    {
        List<DepYaziciTanim> tum = RestoranTanimServis.DepartmanYazicilari(sorgu.Durum);
        string q = sorgu.Arama.Trim();
        return q.Length == 0
            ? tum
            : tum.Where(d => d.DepartmanAdi.Contains(q, StringComparison.OrdinalIgnoreCase)
            || d.HedefYeri.Contains(q, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// A Turu of 1 shows as Adisyon; every other value shows as Sipariş.
    /// </summary>
    protected override object[] SatirDegerleri(DepYaziciTanim d)
        => [d.DepartmanAdi, d.HedefYeri, d.YaziciAdi, d.Turu == 1 ? "Adisyon" : "Sipariş"];

    protected override string OzetMetni(IReadOnlyList<DepYaziciTanim> k) => $"{k.Count} atama";
    protected override string DosyaAdi() => "DepartmanYaziciTanimlari";

    protected override void YeniEkle()
    {
        using DepYaziciKartForm f = new(null);
        if (f.ShowDialog(this) == DialogResult.OK) Yenile();
    }

    protected override void Duzenle(DepYaziciTanim d)
    {
        using DepYaziciKartForm f = new(d);
        if (f.ShowDialog(this) == DialogResult.OK) Yenile();
    }

    protected override void SilKaydi(DepYaziciTanim d)
    {
        if (SeciliDurum == Common.KayitDurum.Silinen) { Bilgi("Bu kayıt zaten silinmiş."); return; }
        if (!Oturum.Yetki.TamYetki)
        {
            Mesaj.Goster(this, "Silme yetkiniz yok.", "CyvoDor", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        if (Mesaj.Goster(this, $"“{d.DepartmanAdi} → {d.HedefYeri}” ataması silinsin mi?",
                "CyvoDor", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
        RestoranTanimServis.DepartmanYazicisiSil(d.Id);
        Yenile();
    }
}

public sealed class DepYaziciKartForm : BaseKartForm
{
    private readonly DepYaziciTanim? _d;

    public DepYaziciKartForm(DepYaziciTanim? d)
    {
        _d = d;
        ClientSize = new Size(620, 320);
    }

    protected override string EkranBaslik => _d is null ? "Yeni Departman Yazıcısı" : "Departman Yazıcısı Düzelt";

    private readonly ComboBox _departman = TanimUi.Combo(280);
    private readonly ComboBox _nokta = TanimUi.Combo(280);
    private readonly ComboBox _yazici = TanimUi.Combo(280);
    /// <summary>
    /// Both radio buttons sit in the same panel, so WinForms makes them exclusive. Sipariş starts
    /// checked, which makes new records default to Turu 0.
    /// </summary>
    private readonly RadioButton _siparis = new() { Text = "Sipariş", AutoSize = true, ForeColor = UiTema.Metin, Font = new Font("Segoe UI", 10f), Checked = true };
    private readonly RadioButton _adisyon = new() { Text = "Adisyon", AutoSize = true, ForeColor = UiTema.Metin, Font = new Font("Segoe UI", 10f), Margin = new Padding(16, 0, 0, 0) };

    protected override Control Govde()
    {
        Panel v = new() { Dock = DockStyle.Fill, BackColor = UiTema.Panel, Padding = new Padding(16) };
        TanimUi.Satir(v, "Departman", _departman, 0);
        TanimUi.Satir(v, "Yazıcı Noktası", _nokta, 1);
        TanimUi.Satir(v, "Yazıcı", _yazici, 2);

        // The output-type row is placed with fixed coordinates below the three combo rows that
        // TanimUi.Satir lays out.
        Label tvEt = new() { Text = "Çıktı Türü", AutoSize = true, ForeColor = UiTema.Metin, Font = new Font("Segoe UI", 9.5f), Location = new Point(16, 146) };
        _siparis.Location = new Point(150, 142);
        _adisyon.Location = new Point(260, 142);
        v.Controls.Add(tvEt);
        v.Controls.Add(_siparis);
        v.Controls.Add(_adisyon);
        return v;
    }

    protected override void Yukle()
    {
        foreach (DepartmanTanim dep in RestoranTanimServis.DepartmanlarSecim()) _departman.Items.Add(dep);
        // Only active printer points are offered for selection.
        foreach (PosYaziciTanim n in RestoranTanimServis.YaziciNoktalari(Common.KayitDurum.Aktif)) _nokta.Items.Add(n);
        _yazici.Items.Add("— (yok) —");
        foreach (string p in System.Drawing.Printing.PrinterSettings.InstalledPrinters) _yazici.Items.Add(p);
        if (_d is null)
        {
            // A new record preselects the first department and point when the lists are not empty.
            // With an empty list, Kaydet later refuses to save.
            if (_departman.Items.Count > 0) _departman.SelectedIndex = 0;
            if (_nokta.Items.Count > 0) _nokta.SelectedIndex = 0;
            _yazici.SelectedIndex = 0;
            return;
        }
        // Items come from a fresh query, so matching is by Id rather than by instance. If the
        // stored department or point is not in the list, for example an inactive point, nothing is
        // selected and Kaydet asks for a choice.
        foreach (DepartmanTanim item in _departman.Items)
            if (item.Id == _d.DepartmanId) { _departman.SelectedItem = item; break; }
        foreach (PosYaziciTanim item in _nokta.Items)
            if (item.Id == _d.YaziciTipiId) { _nokta.SelectedItem = item; break; }
        if (_d.YaziciAdi.Length > 0 && !_yazici.Items.Contains(_d.YaziciAdi)) _yazici.Items.Add(_d.YaziciAdi);
        _yazici.SelectedItem = _d.YaziciAdi.Length > 0 ? _d.YaziciAdi : "— (yok) —";
        // A Turu other than 0 or 1 leaves both buttons unchecked, and saving then stores 0.
        _siparis.Checked = _d.Turu == 0;
        _adisyon.Checked = _d.Turu == 1;
    }

    protected override bool Kaydet()
    {
        // Returns false without saving when a required choice is missing. Uyar is given the
        // control to point at.
        DepartmanTanim? dep = _departman.SelectedItem as DepartmanTanim;
        if (dep is null) { Uyar("Departman seçiniz.", _departman); return false; }
        PosYaziciTanim? nokta = _nokta.SelectedItem as PosYaziciTanim;
        if (nokta is null) { Uyar("Yazıcı noktası seçiniz.", _nokta); return false; }
        string yazici = _yazici.SelectedItem as string ?? "";
        if (yazici == "— (yok) —") yazici = "";
        // Output type is stored as 1 for Adisyon and 0 for Sipariş, the same mapping the list form
        // displays.
        RestoranTanimServis.DepartmanYazicisiKaydet(_d?.Id ?? 0, dep.Id, nokta.Id, yazici, _adisyon.Checked ? 1 : 0);
        return true;
    }
}

// ── 3. Ürün Ek İlaveler ─────────────────────────────────────────────────────
public sealed class EkOzellikListForm : BaseListForm<EkOzellikTanim>
{
    protected override string EkranBaslik => "Ürün Ek İlaveler";
    protected override string AramaIpucu => "Grup ya da açıklama ara…";
    protected override bool EkleVar => true;
    protected override bool DuzeltVar => true;
    protected override bool SilVar => true;
    protected override string LogKaynak => "EKOZELLIK";
    protected override int LogKayitId(EkOzellikTanim e) => e.Id;
    protected override (string, string)? GeriAlHedef => ("EKOZELLIK", "EKOZELLIKID");

    protected override void KolonlariKur()
    {
        Kol("grup", "Grup Adı", 16);
        Kol("ozellik", "Ek İstek / İlave Açıklama", 30);
        // The price column applies N2 formatting to the raw decimal value supplied by
        // SatirDegerleri.
        Kol("fiyat", "Ek Fiyat", 10, hiz: DataGridViewContentAlignment.MiddleRight, fmt: "N2");
        Kol("ikram", "İkram mı?", 9, hiz: DataGridViewContentAlignment.MiddleCenter);
        Kol("manuel", "Manuel mi?", 9, hiz: DataGridViewContentAlignment.MiddleCenter);
        Kol("tum", "Tüm Ürünlerde", 9, hiz: DataGridViewContentAlignment.MiddleCenter);
    }

    protected override IEnumerable<EkOzellikTanim> Getir(Common.GridSorgu sorgu)
    {
        List<EkOzellikTanim> tum = RestoranTanimServis.EkOzellikler(sorgu.Durum);
        string q = sorgu.Arama.Trim();
        return q.Length == 0
            ? tum
            : tum.Where(e => e.Grup.Contains(q, StringComparison.OrdinalIgnoreCase)
            || e.Ozellik.Contains(q, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Boolean flags show "Evet" when true and a blank cell when false, so only set flags stand
    /// out.
    /// </summary>
    protected override object[] SatirDegerleri(EkOzellikTanim e)
        => [e.Grup, e.Ozellik, e.Fiyat, e.Ikram ? "Evet" : "", e.Manuel ? "Evet" : "", e.TumUrunler ? "Evet" : ""];

    protected override string OzetMetni(IReadOnlyList<EkOzellikTanim> k) => $"{k.Count} ek istek/ilave";
    protected override string DosyaAdi() => "UrunEkIlaveler";

    protected override void YeniEkle()
    {
        using EkOzellikKartForm f = new(null);
        if (f.ShowDialog(this) == DialogResult.OK) Yenile();
    }

    protected override void Duzenle(EkOzellikTanim e)
    {
        using EkOzellikKartForm f = new(e);
        if (f.ShowDialog(this) == DialogResult.OK) Yenile();
    }

    protected override void SilKaydi(EkOzellikTanim e)
    {
        // Same gate order as the other screens: deleted view, then permission, then confirmation.
        if (SeciliDurum == Common.KayitDurum.Silinen) { Bilgi("Bu kayıt zaten silinmiş."); return; }
        if (!Oturum.Yetki.TamYetki)
        {
            Mesaj.Goster(this, "Silme yetkiniz yok.", "CyvoDor", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        if (Mesaj.Goster(this, "“" + e.Ozellik + "” silinsin mi?", "CyvoDor", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
        // The description is passed along with the id, as the printer-point delete passes its
        // target name.
        RestoranTanimServis.EkOzellikSil(e.Id, e.Ozellik);
        Yenile();
    }
}
