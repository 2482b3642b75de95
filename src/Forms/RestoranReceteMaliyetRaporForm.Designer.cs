using ElmeMex.Masaustu.Common;
using ElmeMex.Masaustu.Satis;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace ElmeMex.Masaustu.Forms;

/// <summary>Reçete Maliyet Raporu — gruplu (satış fiyat / maliyet / kâr marjı).</summary>
public sealed class RestoranReceteMaliyetRaporForm : BaseGruplamaliRaporForm<ReceteMaliyetSatir>
{
    protected override string EkranBaslik => "Reçete Maliyet Raporu";
    protected override bool GrupToplamVar => true;
    protected override bool DurumSekmeleriVar => false;
    protected override string AramaIpucu => "Ürün / grup ara…";

    protected override void KolonlariKur()
    {
        Kol("GRUP", "Grup", 18);
        Kol("URUN", "Ürün", 26);
        Kol("SFIYAT", "Satış Fiyatı", 12, DataGridViewContentAlignment.MiddleRight, "N2");
        Kol("MALIYET", "Reçete Maliyeti", 12, DataGridViewContentAlignment.MiddleRight, "N2");
        Kol("MALZEME", "Malzeme Sayısı", 10, DataGridViewContentAlignment.MiddleRight, "N0");
        Kol("KAR", "Kâr", 12, DataGridViewContentAlignment.MiddleRight, "N2");
        Kol("KARMARJI", "Kâr Marjı %", 10, DataGridViewContentAlignment.MiddleRight, "N1");
    }

    protected override IEnumerable<ReceteMaliyetSatir> Getir(GridSorgu sorgu) =>
        RestoranRaporServis.ReceteMaliyetRapor(sorgu.Arama);

    protected override object[] SatirDegerleri(ReceteMaliyetSatir k) =>
    [
        k.Grup, k.UrunAdi, k.SatisFiyati, k.ReceteMaliyeti, k.MalzemeSayisi, k.Kar, k.KarMarji
    ];

    protected override Color? HucreRengi(string kolonAd, string metin) => kolonAd switch
    {
        "MALZEME" when metin == "0" => UiTema.Uyari,     // reçetesiz satır
        "KAR" when metin.StartsWith('-') => UiTema.Tehlike,
        _ => null,
    };

    protected override string OzetMetni(IReadOnlyList<ReceteMaliyetSatir> k) =>
        $"{k.Count} ürün   ·   {k.Count(x => x.MalzemeSayisi == 0)} reçetesiz   ·   " +
        $"Toplam Satış Fiyatı {k.Sum(x => x.SatisFiyati).ToString("N2", Tr)}   ·   " +
        $"Toplam Reçete Maliyeti {k.Sum(x => x.ReceteMaliyeti).ToString("N2", Tr)}   ·   " +
        $"Kâr {k.Sum(x => x.Kar).ToString("N2", Tr)}";

    protected override void VarsayilanGruplama()
    {
        if (Izgara.GroupColumnDescriptions.Count == 0)
            Izgara.GroupColumnDescriptions.Add(new Syncfusion.WinForms.DataGrid.GroupColumnDescription { ColumnName = "GRUP" });
    }
}
