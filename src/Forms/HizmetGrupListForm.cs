/*
 * Provides a list screen and an editing dialog for HizmetGrup records. HizmetGrupListForm fills
 * the BaseListForm hooks: settings, columns, a fetch with an in-memory text filter, row values,
 * and add, edit and delete actions. Add and edit open HizmetGrupKartForm modally and call Yenile
 * only when the dialog returns OK. The dialog takes null for a new group or an existing
 * HizmetGrup. It lays out its controls in Govde, fills them in Yukle, and in Kaydet builds a fresh
 * HizmetGrup from the controls for SpaServis.HizmetGrupKaydet.
 */
using ElmeMex.Masaustu.Common;
using ElmeMex.Masaustu.Spa;

namespace ElmeMex.Masaustu.Forms;

public sealed class HizmetGrupListForm : BaseListForm<HizmetGrup>
{
    protected override string EkranBaslik => "Hizmet Grupları";
    protected override bool EkleVar => true;
    protected override bool DuzeltVar => true;
    protected override bool SilVar => true;
    protected override bool BelgeVar => false;
    protected override string LogKaynak => "SGRUP";
    protected override int LogKayitId(HizmetGrup x) => x.Id;
    protected override (string, string)? GeriAlHedef => ("SGRUP", "SGRUPID");

    protected override void KolonlariKur()
    {
        Kol("kodu", "Grup Kodu", 12);
        Kol("adi", "Grup Adı", 30);
        Kol("ana", "Ana Grup Adı", 20);
        Kol("pos", "Pos Aktif", 7, hiz: System.Windows.Forms.DataGridViewContentAlignment.MiddleCenter);
        // The "0" format applies to the decimal that SatirDegerleri makes from HizmetSayi, so the
        // count shows with no decimal places.
        Kol("sayi", "Hizmet Sayısı", 8, hiz: System.Windows.Forms.DataGridViewContentAlignment.MiddleRight, fmt: "0");
    }

    protected override IEnumerable<HizmetGrup> Getir(GridSorgu sorgu)
    {
        var liste = SpaServis.HizmetGruplari(sorgu.Durum);
        // SpaServis filters by status only. Blank or whitespace search text returns that list
        // unchanged. Otherwise a group is kept when Adi or Kodu contains the trimmed text,
        // ignoring case, so "  sa " matches code "SAC".
        var q = sorgu.Arama.Trim();
        return q.Length == 0 ? liste : liste.Where(x => x.Adi.Contains(q, StringComparison.OrdinalIgnoreCase) || x.Kodu.Contains(q, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Values are positional and must follow the column order set in KolonlariKur: kodu, adi, ana,
    /// pos, sayi.
    /// </summary>
    protected override object?[] SatirDegerleri(HizmetGrup x) => [x.Kodu, x.Adi, x.AnaGrupAdi, x.PosAktif ? "Evet" : "Hayır", (decimal)x.HizmetSayi];

    protected override void YeniEkle()
    {
        using var f = new HizmetGrupKartForm(null);
        if (f.ShowDialog(this) == System.Windows.Forms.DialogResult.OK) Yenile();
    }

    protected override void Duzenle(HizmetGrup x)
    {
        using var f = new HizmetGrupKartForm(x);
        if (f.ShowDialog(this) == System.Windows.Forms.DialogResult.OK) Yenile();
    }

    protected override void SilKaydi(HizmetGrup x)
    {
        // Checks SeciliDurum, the status the list is currently showing, rather than anything on
        // the record itself.
        if (SeciliDurum == KayitDurum.Silinen) { Bilgi("Bu kayıt zaten silinmiş."); return; }
        if (!Mesaj.Onay(this, $"“{x.Adi}” silinsin mi?")) return;
        // If HizmetGrupSil throws, its message is shown as a warning and Yenile is skipped, so the
        // grid keeps its current rows.
        try
        {
            SpaServis.HizmetGrupSil(x.Id, x.Adi);
            Yenile();
        }
        catch (Exception ex) { Mesaj.Uyari(this, ex.Message); }
    }
}

public sealed class HizmetGrupKartForm : BaseKartForm
{
    /// <summary>
    /// Null means a new group. It decides the title, whether Yukle fills anything, and the Id sent
    /// by Kaydet.
    /// </summary>
    private readonly HizmetGrup? _duzelt;
    protected override string EkranBaslik => _duzelt is null ? "Yeni Hizmet Grubu" : "Hizmet Grubu Düzelt";

    private readonly TextBox _kodu = UretimUi.Kutu(150);
    private readonly TextBox _adi = UretimUi.Kutu(260);
    private readonly TextBox _ana = UretimUi.Kutu(260);
    private readonly CheckBox _pos = new() { Text = "Pos Aktif", AutoSize = true, ForeColor = UiTema.Metin };
    /// <summary>
    /// Seven account pickers, each tied to one Muh* field of HizmetGrup in both Yukle and Kaydet.
    /// </summary>
    private readonly EmlakHesapKutu _ma = new(300), _mai = new(300), _maia = new(300), _ms = new(300), _msi = new(300), _msia = new(300), _msarf = new(300);

    public HizmetGrupKartForm(HizmetGrup? duzelt)
    {
        _duzelt = duzelt;
        ClientSize = new Size(900, 400);
    }

    protected override System.Windows.Forms.Control Govde()
    {
        var g = new System.Windows.Forms.Panel { Dock = System.Windows.Forms.DockStyle.Fill, BackColor = UiTema.Panel };

        // The two group boxes sit side by side: this one spans x 12 to 392 and the accounts box
        // spans 400 to 888, within the 900-wide client area.
        var ust = EmlakUi.Grup("Hizmet Grubu", 12, 10, 380, 290);
        EmlakUi.Alan(ust, "Grup Kodu", 14, _kodu, 110, 30);
        EmlakUi.Alan(ust, "Grup Adı", 14, _adi, 110, 64);
        EmlakUi.Alan(ust, "Ana Grup Adı", 14, _ana, 110, 98);
        _pos.Location = new Point(110, 134);
        ust.Controls.Add(_pos);
        g.Controls.Add(ust);

        var muh = EmlakUi.Grup("Muhasebe Hesapları", 400, 10, 488, 290);
        EmlakUi.Alan(muh, "Alış Muhasebe Hesabı", 12, _ma, 176, 28);
        EmlakUi.Alan(muh, "Alış İndirim Muh Hesabı", 12, _mai, 176, 64);
        EmlakUi.Alan(muh, "Alış İade Muh Hesabı", 12, _maia, 176, 100);
        EmlakUi.Alan(muh, "Satış Muhasebe Hesabı", 12, _ms, 176, 136);
        EmlakUi.Alan(muh, "Satış İndirim Muh Hesabı", 12, _msi, 176, 172);
        EmlakUi.Alan(muh, "Satış İade Muh Hesabı", 12, _msia, 176, 208);
        EmlakUi.Alan(muh, "Sarf / Tüketim Muh Hesabı", 12, _msarf, 176, 244);
        g.Controls.Add(muh);
        return g;
    }

    protected override void Yukle()
    {
        if (_duzelt is null) return;
        _kodu.Text = _duzelt.Kodu; _adi.Text = _duzelt.Adi; _ana.Text = _duzelt.AnaGrupAdi;
        _pos.Checked = _duzelt.PosAktif;
        // Each picker gets the stored account id together with the text SpaServis.HesapMetni
        // returns for that id.
        foreach (var (kutu, id) in new (EmlakHesapKutu K, int I)[]
                 { (_ma, _duzelt.MuhAlis), (_mai, _duzelt.MuhAlisIsk), (_maia, _duzelt.MuhAlisIade), (_ms, _duzelt.MuhSatis), (_msi, _duzelt.MuhSatisIsk), (_msia, _duzelt.MuhSatisIade), (_msarf, _duzelt.MuhSarf) })
            kutu.Ata(id, SpaServis.HesapMetni(id));
    }

    protected override bool Kaydet()
    {
        // The group name is the only required field and is tested after trimming. Input of only
        // spaces returns false before anything is saved.
        if (_adi.Text.Trim().Length == 0) { Uyar("Grup adı girin.", _adi); return false; }
        // Id falls back to 0 when there is no record being edited, so a new group is sent with Id
        // 0.
        SpaServis.HizmetGrupKaydet(new HizmetGrup
        {
            Id = _duzelt?.Id ?? 0,
            Kodu = _kodu.Text,
            Adi = _adi.Text,
            AnaGrupAdi = _ana.Text,
            PosAktif = _pos.Checked,
            MuhAlis = _ma.HesapId,
            MuhAlisIsk = _mai.HesapId,
            MuhAlisIade = _maia.HesapId,
            MuhSatis = _ms.HesapId,
            MuhSatisIsk = _msi.HesapId,
            MuhSatisIade = _msia.HesapId,
            MuhSarf = _msarf.HesapId
        });
        return true;
    }
}
