/*
 * Defines two list screens built on BaseListForm: a per-project status analysis and a rental
 * contract list. Each screen overrides the base hooks in the same way. UstFiltreBar builds filter
 * controls whose callbacks write into private fields. Getir reads those fields, fetches rows from
 * EmlakServis and then narrows them in memory by the search text. SatirDegerleri turns each row
 * into cell values in the order KolonlariKur declares the columns, and OzetMetni sums the listed
 * rows into a summary line. The rental screen also opens EmlakKiraKartForm dialogs for add, edit
 * and copy, and deletes through EmlakServis.KiraSil.
 */
using System.Drawing;
using System.Windows.Forms;
using ElmeMex.Masaustu.Common;
using ElmeMex.Masaustu.Emlak;

namespace ElmeMex.Masaustu.Forms;

/// <summary>
/// Proje durum analizi: fiyatlar, ödenmiş/kalan tahsilatlar ve satış ilerleyişi tek satırda.
/// "Rapor dövizine göre hazırla" seçilirse döviz filtresi devre dışı kalır.
/// </summary>
public sealed class EmlakDurumRaporForm : BaseListForm<EmlakDurumSatir>
{
    protected override string EkranBaslik => "Emlak Durum Analizi";
    protected override string AramaIpucu => "Proje ara…";
    protected override bool DurumSekmeleriVar => false;
    protected override bool BelgeVar => false;

    /// <summary>
    /// The default range runs from January 1 of the current year to today; the date bar callbacks
    /// overwrite both fields.
    /// </summary>
    private DateTime _t1 = new(DateTime.Today.Year, 1, 1);
    private DateTime _t2 = DateTime.Today;
    private string _doviz = ""; // boş = hepsi
    private bool _raporDovizi;

    protected override Control UstFiltreBar()
    {
        var dvz = EmlakUi.DovizCombo(90, EmlakServis.Dovizler());
        // The blank entry at index 0 lets the user pick the empty currency filter back after
        // choosing a currency.
        dvz.Items.Insert(0, "");
        dvz.Margin = new Padding(4, 6, 0, 0);
        // This only stores the trimmed text; it takes effect when Getir runs on the next reload.
        dvz.TextChanged += (_, _) => _doviz = dvz.Text.Trim();
        var chk = new CheckBox
        {
            Text = "Rapor dövizine göre hazırla (EURO)",
            AutoSize = true,
            ForeColor = UiTema.Metin,
            Font = new Font("Segoe UI", 9.5F),
            Margin = new Padding(12, 10, 0, 0)
        };
        // While checked, the combo is disabled but _doviz keeps its last value, and both fields
        // are passed to DurumRaporu together.
        chk.CheckedChanged += (_, _) => { _raporDovizi = chk.Checked; dvz.Enabled = !chk.Checked; };
        var fl = new FlowLayoutPanel { AutoSize = true, WrapContents = false, BackColor = UiTema.Panel, Margin = new Padding(8, 0, 0, 0) };
        fl.Controls.Add(new Label { Text = "Döviz:", AutoSize = true, ForeColor = UiTema.Metin, Font = new Font("Segoe UI", 9.5F, FontStyle.Bold), Margin = new Padding(12, 10, 0, 0) });
        fl.Controls.Add(dvz);
        fl.Controls.Add(chk);
        // The currency panel is handed to the date bar as an extra control, and Yenile is passed
        // as the reload callback.
        return EmlakUi.TarihBar(_t1, _t2, v => _t1 = v, v => _t2 = v, Yenile, fl);
    }

    protected override void KolonlariKur()
    {
        Kol("proje", "Proje", 18, DataGridViewContentAlignment.MiddleLeft);
        Kol("liste", "Brüt Sözleşme Toplam", 10, DataGridViewContentAlignment.MiddleRight, "N2");
        Kol("ind", "İndirim", 8, DataGridViewContentAlignment.MiddleRight, "N2");
        Kol("net", "Net Sözleşme Toplam", 10, DataGridViewContentAlignment.MiddleRight, "N2");
        Kol("kom", "Komisyon", 8, DataGridViewContentAlignment.MiddleRight, "N2");
        Kol("komnet", "Komisyon Hariç Net", 10, DataGridViewContentAlignment.MiddleRight, "N2");
        Kol("komode", "Ödenen Komisyon", 9, DataGridViewContentAlignment.MiddleRight, "N2");
        Kol("borc", "Alıcı Borç Hesabı (120)", 10, DataGridViewContentAlignment.MiddleRight, "N2");
        Kol("tahsil", "Tahsilat", 9, DataGridViewContentAlignment.MiddleRight, "N2");
        Kol("kalant", "Kalan Tahsilat", 9, DataGridViewContentAlignment.MiddleRight, "N2");
        Kol("toplam", "Toplam Daire", 6, DataGridViewContentAlignment.MiddleRight, "0");
        Kol("satilan", "Satılan", 6, DataGridViewContentAlignment.MiddleRight, "0");
        Kol("kalan", "Kalan", 6, DataGridViewContentAlignment.MiddleRight, "0");
    }

    protected override IEnumerable<EmlakDurumSatir> Getir(GridSorgu sorgu)
    {
        // The service query ignores the search text, so the search box only filters the rows
        // already fetched.
        var satirlar = EmlakServis.DurumRaporu(_t1, _t2, _doviz, _raporDovizi);
        var q = sorgu.Arama.Trim();
        // The match is case-insensitive on the project name only; for example, "park" keeps a
        // project named "Yeni Park Evleri".
        return q.Length == 0 ? satirlar : satirlar.Where(x => x.Proje.Contains(q, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// There are 13 values for the 13 columns, in the same order. The integer unit counts are cast
    /// to decimal so that every numeric cell is decimal, and the "0" format of the last three
    /// columns applies to them.
    /// </summary>
    protected override object?[] SatirDegerleri(EmlakDurumSatir x) =>
        [x.Proje, x.ListeFiyati, x.Indirim, x.NetFiyat, x.Komisyon, x.KomHaricNet, x.KomOdemeleri,
         x.AliciBorc, x.Tahsilat, x.KalanTahsilat, (decimal)x.ToplamDaire, (decimal)x.Satilan, (decimal)x.Kalan];

    /// <summary>
    /// The totals cover only the rows passed in. For two projects with net 100 and 250, the text
    /// starts "2 proje · net 350" followed by two decimals.
    /// </summary>
    protected override string OzetMetni(IReadOnlyList<EmlakDurumSatir> k) =>
        $"{k.Count} proje · net {k.Sum(x => x.NetFiyat):N2} · tahsilat {k.Sum(x => x.Tahsilat):N2} · kalan tahsilat {k.Sum(x => x.KalanTahsilat):N2} · satılan {k.Sum(x => x.Satilan)} / {k.Sum(x => x.ToplamDaire)} daire";

    protected override string DosyaAdi() => "EmlakDurumAnalizi";
}

/// <summary>Emlak Kiralama ekranı.</summary>
public sealed class EmlakKiraListForm : BaseListForm<EmlakKira>
{
    protected override string EkranBaslik => "Emlak Kiralama";
    protected override string AramaIpucu => "Kiracı, kiraya veren, adres, daire ara…";
    protected override bool EkleVar => true;
    protected override bool DuzeltVar => true;
    protected override bool SilVar => true;
    protected override bool CogaltVar => true;
    protected override string LogKaynak => "EMLAKKIRALAMA";
    protected override int LogKayitId(EmlakKira x) => x.Id;
    protected override (string, string)? GeriAlHedef => ("EMLAKKIRALAMA", "EMLAKKIRALAMAID");

    /// <summary>
    /// The rental list opens on the last twelve months up to today.
    /// </summary>
    private DateTime _t1 = DateTime.Today.AddYears(-1);
    private DateTime _t2 = DateTime.Today;

    protected override Control UstFiltreBar() => EmlakUi.TarihBar(_t1, _t2, v => _t1 = v, v => _t2 = v, Yenile);

    protected override void KolonlariKur()
    {
        Kol("tarih", "Tarih", 8, DataGridViewContentAlignment.MiddleCenter);
        Kol("kiralanan", "Kiralanan Mülk", 8, DataGridViewContentAlignment.MiddleLeft);
        Kol("proje", "Proje", 11, DataGridViewContentAlignment.MiddleLeft);
        Kol("daire", "Daire", 8, DataGridViewContentAlignment.MiddleLeft);
        Kol("tapu", "Tapu Dairesi", 9, DataGridViewContentAlignment.MiddleLeft, varsayilanGizli: true);
        Kol("mah", "Mahalle", 10, DataGridViewContentAlignment.MiddleLeft);
        Kol("cadde", "Cadde Sokak", 10, DataGridViewContentAlignment.MiddleLeft, varsayilanGizli: true);
        Kol("no", "Daire Bina No", 7, DataGridViewContentAlignment.MiddleLeft);
        Kol("kv", "Kiraya Veren Ad Soyad", 13, DataGridViewContentAlignment.MiddleLeft);
        Kol("kvtel", "Kiraya Veren Telefon", 9, DataGridViewContentAlignment.MiddleLeft, varsayilanGizli: true);
        Kol("kiraci", "Kiracı Ad Soyad", 13, DataGridViewContentAlignment.MiddleLeft);
        Kol("kiracitel", "Kiracı Telefon", 9, DataGridViewContentAlignment.MiddleLeft);
        Kol("bas", "Kira Başlangıç", 8, DataGridViewContentAlignment.MiddleCenter);
        Kol("sure", "Süre", 4, DataGridViewContentAlignment.MiddleRight, "0");
        Kol("bit", "Kira Bitiş", 8, DataGridViewContentAlignment.MiddleCenter);
        Kol("aylik", "Aylık Kira", 8, DataGridViewContentAlignment.MiddleRight, "N2");
        Kol("yillik", "Yıllık Kira", 8, DataGridViewContentAlignment.MiddleRight, "N2", varsayilanGizli: true);
        Kol("dvz", "Döviz", 5, DataGridViewContentAlignment.MiddleCenter);
        Kol("kapora", "Kapora", 7, DataGridViewContentAlignment.MiddleRight, "N2", varsayilanGizli: true);
        Kol("kom", "Komisyon", 7, DataGridViewContentAlignment.MiddleRight, "N2", varsayilanGizli: true);
        Kol("odeme", "Ödeme Şekli", 7, DataGridViewContentAlignment.MiddleLeft, varsayilanGizli: true);
        Kol("amac", "Kullanım Amacı", 7, DataGridViewContentAlignment.MiddleLeft, varsayilanGizli: true);
        Kol("durumu", "Durumu", 7, DataGridViewContentAlignment.MiddleLeft, varsayilanGizli: true);
        Kol("sozlesme", "Sözleşme Durumu", 8, DataGridViewContentAlignment.MiddleLeft);
    }

    protected override IEnumerable<EmlakKira> Getir(GridSorgu sorgu)
    {
        // sorgu.Durum goes to the service, while the search text is applied below in memory.
        var k = EmlakServis.Kiralar(_t1, _t2, sorgu.Durum);
        var q = sorgu.Arama.Trim();
        return q.Length == 0
            ? k
            : k.Where(x => x.KiraciAdSoyad.Contains(q, StringComparison.OrdinalIgnoreCase) ||
                           x.KvAdSoyad.Contains(q, StringComparison.OrdinalIgnoreCase) ||
                           x.Mahalle.Contains(q, StringComparison.OrdinalIgnoreCase) ||
                           x.CaddeSokak.Contains(q, StringComparison.OrdinalIgnoreCase) ||
                           x.DaireNo.Contains(q, StringComparison.OrdinalIgnoreCase) ||
                           x.DaireAdi.Contains(q, StringComparison.OrdinalIgnoreCase) ||
                           x.KiraciTelefon.Contains(q));
    }

    /// <summary>
    /// There are 24 values for the 24 columns, in column order; the start and end dates go through
    /// EmlakUi.Tarih and the month count is cast to decimal.
    /// </summary>
    protected override object?[] SatirDegerleri(EmlakKira x) =>
    [
        x.Tarih.ToString("dd.MM.yyyy"), x.Kiralanan, x.ProjeAdi, x.DaireAdi, x.TapuDairesi, x.Mahalle,
        x.CaddeSokak, x.DaireNo, x.KvAdSoyad, x.KvTelefon, x.KiraciAdSoyad, x.KiraciTelefon,
        EmlakUi.Tarih(x.KiraBaslangic), (decimal)x.SureAy, EmlakUi.Tarih(x.KiraBitis), x.AylikKira, x.YillikKira,
        x.KiraDoviz, x.Kapora, x.EmlakKomisyon, x.OdemeSekli, x.KullanimAmaci, x.Durumu, x.SozlesmeDurumu
    ];

    /// <summary>
    /// The end date is parsed back from the cell text with the current culture, and text that does
    /// not parse gets no colour. The comparison is strict, so an end date of yesterday is red and
    /// an end date of today is not.
    /// </summary>
    protected override Color? HucreRengi(string kolonAd, string metin) => kolonAd switch
    {
        "sozlesme" when metin is "BİTTİ" or "İPTAL" => Color.FromArgb(220, 38, 38),
        "bit" when DateTime.TryParse(metin, out var d) && d < DateTime.Today => Color.FromArgb(220, 38, 38),
        _ => null
    };

    /// <summary>
    /// Rows are grouped by currency so amounts in different currencies are never added together.
    /// For example, two TL contracts at 10000 and 5000 plus one EUR contract at 800 give "3 kontrat
    /// · aylık 15000 TL · aylık 800 EUR", with N2 formatting, in order of first appearance.
    /// </summary>
    protected override string OzetMetni(IReadOnlyList<EmlakKira> k) =>
        $"{k.Count} kontrat · " + string.Join(" · ", k.GroupBy(x => x.KiraDoviz).Select(g => $"aylık {g.Sum(x => x.AylikKira):N2} {g.Key}"));

    protected override string DosyaAdi() => "EmlakKiralama";

    /// <summary>
    /// Id 0 opens an empty card; the copy passes 0 with kopyaId, so the card is a new record
    /// prefilled from the source.
    /// </summary>
    protected override void YeniEkle() => Ac(new EmlakKiraKartForm(0));
    protected override void Duzenle(EmlakKira x) => Ac(new EmlakKiraKartForm(x.Id));
    protected override void Cogalt(EmlakKira x) => Ac(new EmlakKiraKartForm(0, kopyaId: x.Id));
    /// <summary>
    /// The dialog is disposed after it closes, and the list reloads only when the card reports a
    /// change through Degisti.
    /// </summary>
    private void Ac(EmlakKiraKartForm f) { using (f) { f.ShowDialog(this); if (f.Degisti) Yenile(); } }

    protected override void SilKaydi(EmlakKira x)
    {
        // Rows shown under the deleted-records tab cannot be deleted again.
        if (SeciliDurum == KayitDurum.Silinen) { Bilgi("Bu kayıt zaten silinmiş."); return; }
        if (!Mesaj.Onay(this, $"{x.Tarih:dd.MM.yyyy} — {x.KiraciAdSoyad} kira kontratı silinsin mi?")) return;
        // The second argument joins the tenant name and daire no with a single backslash between
        // spaces.
        EmlakServis.KiraSil(x.Id, x.KiraciAdSoyad + " \\ " + x.DaireNo);
        Yenile();
    }
}
