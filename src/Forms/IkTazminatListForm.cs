/*
 * Lists severance and notice pay records for a chosen year in a grid built on BaseListForm,
 * sending add and edit to IkTazminatKartForm and delete to IkTazminatServis. The overrides give
 * the base list its columns, rows, cell colour and summary. Users without the UcretGor right get
 * an empty list, a notice in place of the help text, and a summary saying they lack the right. A
 * change of year, a card closed with OK, or a completed delete calls Yenile to reload.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using ElmeMex.Masaustu.Common;
using ElmeMex.Masaustu.IK;

namespace ElmeMex.Masaustu.Forms;

/// <summary>
/// Kıdem / İhbar Tazminatı listesi. Kayıtlar yıla göre süzülür; eklenir,
/// düzeltilir, silinir. Tutarlar çıkış ayının bordrosuna ek kazanç olarak girer.
/// </summary>
public sealed class IkTazminatListForm : BaseListForm<IkTazminat>
{
    private readonly ComboBox _yil = IkDonemUi.Yil();
    private readonly IkYetki _y = IkYetki.Al();

    protected override string EkranBaslik => "Kıdem / İhbar Tazminatı";
    protected override bool EkleVar => true;
    protected override bool DuzeltVar => true;
    protected override bool SilVar => true;
    protected override bool DurumSekmeleriVar => false;
    protected override string AramaIpucu => "Personel, sicil no…";
    protected override string LogKaynak => "IK_TAZMINAT";
    protected override int LogKayitId(IkTazminat x) => x.Id;

    protected override Control UstFiltreBar()
    {
        var bar = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            Height = 44,
            Padding = new Padding(8, 4, 8, 0),
            BackColor = UiTema.Panel,
            WrapContents = false,
        };
        _yil.Items.Add("Tümü");
        // Offers next year down to five years back, seven years in all, after the Tümü entry, and
        // the current year is preselected.
        for (int y = DateTime.Today.Year + 1; y >= DateTime.Today.Year - 5; y--) _yil.Items.Add(y);
        _yil.SelectedItem = DateTime.Today.Year;
        _yil.SelectedIndexChanged += (_, _) => Yenile();
        bar.Controls.Add(SpaUi.BarEtiket("Yıl:"));
        bar.Controls.Add(_yil);
        // Only users with the UcretGor right see the explanation; other users get the control from
        // IkDonemUi.UcretYok.
        bar.Controls.Add(_y.UcretGor
            ? new Label
            {
                Text = "Kaydedilen tutarlar çıkış ayının bordrosuna ek kazanç (Kıdem / İhbar / İzin Ücreti) "
                       + "olarak girer — sonra Bordro → Hesapla.",
                AutoSize = true,
                ForeColor = UiTema.MetinSoluk,
                Font = new Font("Segoe UI", 9f),
                Margin = new Padding(14, 11, 0, 0),
            }
            : IkDonemUi.UcretYok());
        return bar;
    }

    protected override void KolonlariKur()
    {
        Kol("cikis", "Çıkış", 8, DataGridViewContentAlignment.MiddleCenter);
        Kol("sicil", "Sicil", 6);
        Kol("ad", "Personel", 14);
        Kol("dep", "Departman", 10, varsayilanGizli: true);
        Kol("kod", "Çıkış Kodu", 5, DataGridViewContentAlignment.MiddleCenter);
        Kol("sure", "Kıdem Süresi", 10);
        Kol("giy", "Giydirilmiş Brüt", 9, DataGridViewContentAlignment.MiddleRight, "N2");
        Kol("kidem", "Kıdem", 9, DataGridViewContentAlignment.MiddleRight, "N2");
        Kol("ihbar", "İhbar", 9, DataGridViewContentAlignment.MiddleRight, "N2");
        Kol("izin", "İzin Ücreti", 9, DataGridViewContentAlignment.MiddleRight, "N2");
        Kol("toplam", "Toplam (brüt)", 10, DataGridViewContentAlignment.MiddleRight, "N2");
        Kol("donem", "Bordro Dönemi", 7, DataGridViewContentAlignment.MiddleCenter);
        Kol("ack", "Açıklama", 14, varsayilanGizli: true);
    }

    protected override IEnumerable<IkTazminat> Getir(GridSorgu sorgu)
    {
        if (!_y.UcretGor) return Array.Empty<IkTazminat>();
        // Tümü is not an int, so choosing it sends year 0 to Liste.
        var liste = IkTazminatServis.Liste(_yil.SelectedItem is int y ? y : 0, false);
        string q = sorgu.Arama.Trim();
        // An empty search returns the whole list for the year; the name match ignores case, but
        // the sicil number match is case-sensitive.
        return q.Length == 0 ? liste
            : liste.Where(x => x.PersonelAdi.Contains(q, StringComparison.CurrentCultureIgnoreCase)
                               || x.SicilNo.Contains(q));
    }

    /// <summary>
    /// The thirteen values must stay in the same order as the columns in KolonlariKur. The period
    /// is a two-digit month, a dot and the year, so month 3 becomes 03 followed by the year.
    /// </summary>
    protected override object[] SatirDegerleri(IkTazminat x) =>
    [
        IkUi.T(x.CikisTarihi), x.SicilNo, x.PersonelAdi, x.DepartmanAdi, x.CikisKodu, x.KidemSure,
        x.Giydirilmis, x.KidemTutar, x.IhbarTutar, x.IzinTutar, x.Toplam,
        $"{x.Ay:00}.{x.Yil}", x.Aciklama,
    ];

    /// <summary>
    /// Every cell in the toplam column gets the same colour, whatever its text.
    /// </summary>
    protected override Color? HucreRengi(string kolonAd, string metin)
        => kolonAd == "toplam" ? Color.FromArgb(22, 163, 74) : null;

    protected override string OzetMetni(IReadOnlyList<IkTazminat> k)
        => !_y.UcretGor ? "Ücret yetkisi yok"
            : $"{k.Count} çıkış  ·  kıdem {k.Sum(x => x.KidemTutar):N2}  ·  ihbar {k.Sum(x => x.IhbarTutar):N2}  ·  izin {k.Sum(x => x.IzinTutar):N2}  ·  toplam {k.Sum(x => x.Toplam):N2}";

    protected override void YeniEkle()
    {
        // A null record opens the card for a new entry.
        using var f = new IkTazminatKartForm(null);
        if (f.ShowDialog(this) == DialogResult.OK) Yenile();
    }

    protected override void Duzenle(IkTazminat x)
    {
        using var f = new IkTazminatKartForm(x);
        if (f.ShowDialog(this) == DialogResult.OK) Yenile();
    }

    protected override void SilKaydi(IkTazminat x)
    {
        // Nothing is deleted unless the user confirms; a service error is shown as an info
        // message, and the list is not reloaded.
        if (!Mesaj.Onay(this, x.PersonelAdi + " tazminat hesabı ve bordroya yazdığı kalemler silinsin mi?", "CyvoDor")) return;
        try { IkTazminatServis.Sil(x); Yenile(); }
        catch (Exception ex) { Bilgi(ex.Message); }
    }
}
