/*
 * Provides the list screens and edit dialogs for salons/departments and their tables, built on
 * generic list and card base forms. Each list form declares its columns, fetches records from
 * RestoranTanimServis for the selected record state, applies a case-insensitive text search, and
 * turns each record into a row array. Add and edit open a modal card form, and the list reloads
 * with Yenile only when the dialog returns OK. Card forms fill their controls in Yukle and save in
 * Kaydet, returning false after a warning when input is invalid. The table list can also create a
 * run of consecutively numbered tables from a selected one.
 */
using ElmeMex.Masaustu.Common;
using ElmeMex.Masaustu.Satis;

namespace ElmeMex.Masaustu.Forms;

/// <summary>Departman/Salon + Masa tanım ekranları.</summary>
public sealed class DepartmanListForm : BaseListForm<DepartmanTanim>
{
    protected override string EkranBaslik => "Departman / Salon Tanımları";
    protected override string AramaIpucu => "Kod ya da salon adı ara…";
    protected override bool EkleVar => true;
    protected override bool DuzeltVar => true;
    protected override bool SilVar => true;
    protected override string LogKaynak => "DEPART";
    protected override int LogKayitId(DepartmanTanim d) => d.Id;
    protected override (string, string)? GeriAlHedef => ("DEPART", "DEPARTMANID");

    protected override void KolonlariKur()
    {
        // SatirDegerleri returns values in this same column order: code, name, table count, then
        // food, drink and other warehouse names.
        Kol("kodu", "Kodu", 10);
        Kol("adi", "Salon Adı", 30);
        Kol("masa", "Masa Sayısı", 10, DataGridViewContentAlignment.MiddleRight);
        Kol("depoy", "Yiyecek Deposu", 16);
        Kol("depoi", "İçecek Deposu", 16);
        Kol("depod", "Diğer Deposu", 16);
    }

    protected override IEnumerable<DepartmanTanim> Getir(GridSorgu sorgu)
    {
        var l = RestoranTanimServis.Departmanlar(sorgu.Durum);
        // A search that is blank after trimming returns the whole list; otherwise a record matches
        // when its code or name contains the text, ignoring case, so "sal" matches "Salon A".
        var q = sorgu.Arama.Trim();
        return q.Length == 0 ? l : l.Where(d =>
            d.Kodu.Contains(q, StringComparison.OrdinalIgnoreCase)
            || d.Adi.Contains(q, StringComparison.OrdinalIgnoreCase));
    }

    protected override object?[] SatirDegerleri(DepartmanTanim d) => new object?[]
    {
        d.Kodu, d.Adi, d.MasaSayi, d.DepoYAdi, d.DepoIAdi, d.DepoDAdi,
    };

    protected override string OzetMetni(IReadOnlyList<DepartmanTanim> k) => $"{k.Count} salon/departman";
    protected override string DosyaAdi() => "DepartmanSalonTanimlari";

    protected override void YeniEkle()
    {
        // Passing null opens the card in new-record mode, which also switches its title to the
        // "Yeni" caption.
        using var f = new DepartmanKartForm(null);
        if (f.ShowDialog(this) == DialogResult.OK) Yenile();
    }

    protected override void Duzenle(DepartmanTanim d)
    {
        using var f = new DepartmanKartForm(d);
        if (f.ShowDialog(this) == DialogResult.OK) Yenile();
    }

    protected override void SilKaydi(DepartmanTanim d)
    {
        // While the deleted-records view is selected, delete only shows a notice.
        if (SeciliDurum == KayitDurum.Silinen) { Bilgi("Bu kayıt zaten silinmiş."); return; }
        // Only users with full authority may delete.
        if (!Auth.Oturum.Yetki.TamYetki)
        {
            Mesaj.Goster(this, "Departman/salon silme yetkiniz yok.", "CyvoDor",
                MessageBoxButtons.OK, MessageBoxIcon.Warning); return;
        }
        // Bağlı aktif masa varsa kullanıcı uyarılır — onaylarsa devam.
        int bagli = 0;
        // If the count lookup throws, bagli stays 0, so the prompt simply appears without the
        // linked-table warning.
        try { bagli = RestoranTanimServis.DepartmanKullanan(d.Id); } catch { /* uyarı olmadan devam */ }
        var uyari = bagli > 0
            ? $"\n\n⚠ Bu salona bağlı {bagli} AKTİF MASA var — masalar salonsuz kalır." : "";
        if (Mesaj.Goster(this, $"“{d.Kodu} — {d.Adi}” salonu silinsin mi?{uyari}", "CyvoDor",
                MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
        // Runs only after the user answers Yes; the deletion goes ahead even when active tables
        // are linked.
        RestoranTanimServis.DepartmanSil(d.Id, d.Adi);
        Yenile();
    }
}

public sealed class DepartmanKartForm : BaseKartForm
{
    protected override string EkranBaslik => _d is null ? "Yeni Departman / Salon" : "Departman / Salon Düzelt";
    private readonly DepartmanTanim? _d;
    private readonly TextBox _kodu = TanimUi.Kutu(120);
    private readonly TextBox _adi = TanimUi.Kutu(360);
    private readonly ComboBox _depoY = TanimUi.Combo(260);
    private readonly ComboBox _depoI = TanimUi.Combo(260);
    private readonly ComboBox _depoD = TanimUi.Combo(260);
    /// <summary>
    /// Starts empty and is filled in Yukle; DepoDoldur reads it, so it must be loaded first.
    /// </summary>
    private List<FaturaTanim> _depolar = [];

    public DepartmanKartForm(DepartmanTanim? d)
    {
        _d = d;
        ClientSize = new Size(620, 380);
    }

    protected override Control Govde()
    {
        var p = new Panel { Dock = DockStyle.Fill, BackColor = UiTema.Panel, Padding = new Padding(16) };
        TanimUi.Satir(p, "Kodu", _kodu, 0);
        TanimUi.Satir(p, "Salon Adı", _adi, 1);
        TanimUi.Satir(p, "Yiyecek Deposu", _depoY, 2);
        TanimUi.Satir(p, "İçecek Deposu", _depoI, 3);
        TanimUi.Satir(p, "Diğer Deposu", _depoD, 4);
        return p;
    }

    /// <summary>
    /// Rebuilds the combo as a placeholder string at index 0 followed by every warehouse, then
    /// selects the warehouse whose Id equals seciliId. If none matches, as with id 0 for a new
    /// record, the placeholder is selected.
    /// </summary>
    private void DepoDoldur(ComboBox c, int seciliId)
    {
        c.Items.Clear();
        c.Items.Add("— (yok) —");
        foreach (FaturaTanim dp in _depolar) c.Items.Add(dp);
        var bulundu = false;
        foreach (var it in c.Items)
        {
            // The placeholder is a string, so only FaturaTanim items can match here.
            if (it is FaturaTanim f && f.Id == seciliId)
            {
                c.SelectedItem = it; bulundu = true; break;
            }
        }
        if (!bulundu) c.SelectedIndex = 0;
    }

    protected override void Yukle()
    {
        // Loaded before the three DepoDoldur calls, which all draw from this list.
        _depolar = FaturaServis.Depolar();
        // With no record, 0 is passed, so each warehouse box starts on the placeholder.
        DepoDoldur(_depoY, _d?.DepoYId ?? 0);
        DepoDoldur(_depoI, _d?.DepoIId ?? 0);
        DepoDoldur(_depoD, _d?.DepoDId ?? 0);
        if (_d is null) return;
        _kodu.Text = _d.Kodu;
        _adi.Text = _d.Adi;
    }

    protected override bool Kaydet()
    {
        // The placeholder, or no selection, maps to 0, which DepoDoldur maps back to the
        // placeholder when the record is reopened.
        int DepoId(ComboBox c) => c.SelectedItem is FaturaTanim f ? f.Id : 0;
        // Id 0 marks a new department; code and name go to the service exactly as typed, without
        // checks here.
        RestoranTanimServis.DepartmanKaydet(_d?.Id ?? 0, _kodu.Text, _adi.Text,
            DepoId(_depoY), DepoId(_depoI), DepoId(_depoD));
        return true;
    }
}

/// <summary>Masa tanım listesi — Departman/Salon bilgisiyle.</summary>
public sealed class MasaListForm : BaseListForm<MasaTanim>
{
    protected override string EkranBaslik => "Masa Tanımları";
    protected override string AramaIpucu => "Masa no, salon ya da grup ara…";
    protected override bool EkleVar => true;
    protected override bool DuzeltVar => true;
    protected override bool SilVar => true;
    protected override bool CogaltVar => true;
    protected override string LogKaynak => "MASALAR";
    protected override int LogKayitId(MasaTanim m) => m.Id;
    protected override (string, string)? GeriAlHedef => ("MASALAR", "MASAID");

    protected override void KolonlariKur()
    {
        Kol("masano", "Masa No", 12);
        Kol("salon", "Salon", 20);
        Kol("kisi", "Kişi Sayısı", 10, DataGridViewContentAlignment.MiddleRight);
        Kol("grup", "Masa Grubu", 14);
        Kol("aciklama", "Açıklama", 24);
    }

    protected override IEnumerable<MasaTanim> Getir(GridSorgu sorgu)
    {
        // Search also covers the salon name and table group, so typing a salon name lists all of
        // its tables.
        var l = RestoranTanimServis.Masalar(sorgu.Durum, false);
        var q = sorgu.Arama.Trim();
        return q.Length == 0 ? l : l.Where(m =>
            m.MasaNo.Contains(q, StringComparison.OrdinalIgnoreCase)
            || m.DepartmanAdi.Contains(q, StringComparison.OrdinalIgnoreCase)
            || m.MasaGrup.Contains(q, StringComparison.OrdinalIgnoreCase));
    }

    protected override object?[] SatirDegerleri(MasaTanim m) => new object?[]
    {
        m.MasaNo, m.DepartmanAdi, m.KisiSayisi, m.MasaGrup, m.Aciklama,
    };

    protected override string OzetMetni(IReadOnlyList<MasaTanim> k) => $"{k.Count} masa";
    protected override string DosyaAdi() => "MasaTanimlari";

    protected override void YeniEkle()
    {
        using var f = new MasaKartForm(null);
        if (f.ShowDialog(this) == DialogResult.OK) Yenile();
    }

    protected override void Duzenle(MasaTanim m)
    {
        using var f = new MasaKartForm(m);
        if (f.ShowDialog(this) == DialogResult.OK) Yenile();
    }

    /// <summary>Seçili masadan itibaren N adet ardışık numaralı masa oluşturur.</summary>
    protected override void Cogalt(MasaTanim m)
    {
        // Returns null when the dialog is cancelled; the default count is 1.
        var n = AdetNumpadDialog.Sor(this, "Masa Çoğalt",
            $"“{m.MasaNo}” masasından itibaren kaç adet ardışık masa oluşturulsun?", 1);
        if (n is null) return;

        // The lazy prefix and trailing digit group split the table number, e.g. "A07" gives prefix
        // "A" and digits "07".
        var match = System.Text.RegularExpressions.Regex.Match(m.MasaNo, @"^(.*?)(\d+)$");
        if (!match.Success)
        {
            Mesaj.Goster(this, "Masa no sayı ile bitmiyor, ardışık çoğaltılamaz.",
                "CyvoDor", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        var onEk = match.Groups[1].Value;
        var sayiKisim = match.Groups[2].Value;
        // The digit width keeps leading zeros: "A07" continues as "A08", "A09" becomes "A10", and
        // "A99" becomes "A100", because PadLeft never truncates.
        var basSifir = sayiKisim.Length;
        var mevcutNum = int.Parse(sayiKisim);

        int eklenen = 0, atlanan = 0, deneme = 0;
        // Stops after n tables are added or after n*20+50 attempts, e.g. at most 110 attempts for
        // n=3, so a long run of taken numbers cannot loop forever.
        while (eklenen < n.Value && deneme < n.Value * 20 + 50)
        {
            deneme++;
            mevcutNum++;
            var yeniNo = onEk + mevcutNum.ToString().PadLeft(basSifir, '0');
            try
            {
                // Id 0 creates a new table that copies the source table's salon, seats, group and
                // description.
                RestoranTanimServis.MasaKaydet(0, yeniNo, m.DepartmanId, m.KisiSayisi,
                    m.MasaGrup, m.Aciklama);
                eklenen++;
            }
            catch { atlanan++; }   // (aynı masa no zaten varsa atla)
        }
        // The list refreshes before the summary, which mentions skips only when there were any.
        Yenile();
        Mesaj.Goster(this,
            atlanan == 0 ? $"{eklenen} masa eklendi." :
            $"{eklenen} masa eklendi, {atlanan} numara zaten kullanıldığından atlandı.",
            "CyvoDor", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    protected override void SilKaydi(MasaTanim m)
    {
        if (SeciliDurum == KayitDurum.Silinen) { Bilgi("Bu kayıt zaten silinmiş."); return; }
        if (!Auth.Oturum.Yetki.TamYetki)
        {
            Mesaj.Goster(this, "Masa silme yetkiniz yok.", "CyvoDor",
                MessageBoxButtons.OK, MessageBoxIcon.Warning); return;
        }
        // Masada açık adisyon varsa kullanıcı uyarılır — onaylarsa devam.
        int acik = 0;
        // A failed lookup leaves acik at 0, so the prompt appears without the open-check warning.
        try { acik = RestoranTanimServis.MasaAcikAdisyon(m.Id); } catch { /* uyarı olmadan devam */ }
        // This is only a warning; answering Yes still deletes the table.
        var uyari = acik > 0 ? "\n\n⚠ Bu masada AÇIK ADİSYON var — önce kapatın." : "";
        if (Mesaj.Goster(this, $"“{m.MasaNo}” masası silinsin mi?{uyari}", "CyvoDor",
                MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
        RestoranTanimServis.MasaSil(m.Id, m.MasaNo);
        Yenile();
    }
}

public sealed class MasaKartForm : BaseKartForm
{
    protected override string EkranBaslik => _m is null ? "Yeni Masa" : "Masa Düzelt";
    private readonly MasaTanim? _m;
    private readonly TextBox _masaNo = TanimUi.Kutu(140);
    private readonly ComboBox _salon = TanimUi.Combo(280);
    private readonly TextBox _kisi = TanimUi.Kutu(80);
    private readonly TextBox _grup = TanimUi.Kutu(180);
    private readonly TextBox _aciklama = TanimUi.Kutu(360);

    public MasaKartForm(MasaTanim? m)
    {
        _m = m;
        ClientSize = new Size(620, 360);
    }

    protected override Control Govde()
    {
        var p = new Panel { Dock = DockStyle.Fill, BackColor = UiTema.Panel, Padding = new Padding(16) };
        TanimUi.Satir(p, "Masa No", _masaNo, 0);
        TanimUi.Satir(p, "Salon", _salon, 1);
        TanimUi.Satir(p, "Kişi Sayısı", _kisi, 2);
        TanimUi.Satir(p, "Masa Grubu", _grup, 3);
        TanimUi.Satir(p, "Açıklama", _aciklama, 4);
        return p;
    }

    protected override void Yukle()
    {
        // Salon (Departman) listesi
        foreach (var d in RestoranTanimServis.DepartmanlarSecim()) _salon.Items.Add(d);

        // A new table defaults to the first salon, if there is one.
        if (_m is null)
        {
            if (_salon.Items.Count > 0) _salon.SelectedIndex = 0;
            return;
        }
        _masaNo.Text = _m.MasaNo;

        // Every item was added as a DepartmanTanim just above, so this cast loop is valid.
        foreach (DepartmanTanim d in _salon.Items)
        {
            if (d.Id == _m.DepartmanId) { _salon.SelectedItem = d; break; }
        }
        // If the table's salon is not in the selection list, the first salon is chosen instead.
        if (_salon.SelectedItem is null && _salon.Items.Count > 0) _salon.SelectedIndex = 0;

        // A seat count of zero or less is shown as an empty box.
        _kisi.Text = _m.KisiSayisi > 0 ? _m.KisiSayisi.ToString() : "";
        _grup.Text = _m.MasaGrup;
        _aciklama.Text = _m.Aciklama;
    }

    protected override bool Kaydet()
    {
        // Saving needs a salon; the warning is shown on the salon box and the dialog stays open.
        if (_salon.SelectedItem is not DepartmanTanim dep) { Uyar("Salon seçiniz.", _salon); return false; }
        int kisi = 0;
        // An empty box means 0 seats; " 4 " is saved as 4, while "abc" is rejected.
        if (_kisi.Text.Trim().Length > 0 && !int.TryParse(_kisi.Text.Trim(), out kisi))
        { Uyar("Kişi sayısı bir tam sayı olmalı.", _kisi); return false; }

        // Id 0 creates a new table; otherwise the existing record is updated.
        RestoranTanimServis.MasaKaydet(_m?.Id ?? 0, _masaNo.Text, dep.Id, kisi, _grup.Text, _aciklama.Text);
        return true;
    }
}
