/*
 * Plain data holders for technical service reports: one service form row, one summary row and one
 * part-usage row. Their computed properties derive status, durations, delays and averages from the
 * stored fields each time they are read, using today's date where needed.
 */
namespace ElmeMex.Masaustu.TeknikServis;

/// <summary>Teknik Servis formu / tablo satırı.</summary>
public sealed class ServisRaporForm
{
    public int Id;
    public string FormNo = "";
    public DateTime Tarih;
    public DateTime? PlanTarih, BitisTarih;
    public int DurumId, DurumSira;
    public string DurumAdi = "";
    public string RenkKodu = "";
    public int CariId;
    public string CariKodu = "", Unvan = "", CepTel = "";
    public string Marka = "", Model = "", SeriNo = "";
    public string Ariza = "";
    public int GorevliId;
    public string Gorevli = "";
    public decimal PrimOran, Net;
    public int FatId;
    public string FaturaNo = "";
    public bool Onayli;

    /// <summary>
    /// Completion depends only on whether an end date is set, not on DurumId or DurumAdi.
    /// </summary>
    public bool Tamamlandi => BitisTarih.HasValue;
    public bool Faturali => FatId > 0;
    /// <summary>
    /// Counts whole calendar days with times dropped. For example, opened on the 3rd at 23:00 and
    /// finished on the 5th at 01:00 gives 2. An end date before Tarih is clamped to 0.
    /// </summary>
    public int? SureGun => BitisTarih == null ? null : Math.Max(0, (BitisTarih.Value.Date - Tarih.Date).Days);
    public int BekleyenGun => Math.Max(0, (DateTime.Today - Tarih.Date).Days);
    /// <summary>
    /// A plan date equal to today is not late. When this is true, GecikmeGun counts days from the
    /// plan date to today, so it is at least 1.
    /// </summary>
    public bool Gecikti => !Tamamlandi && PlanTarih != null && PlanTarih.Value.Date < DateTime.Today;
    public int GecikmeGun => Gecikti ? (DateTime.Today - PlanTarih!.Value.Date).Days : 0;

    /// <summary>Sıralama/filtre için cari anahtarı (ID + normalize edilmiş ünvan).</summary>
    public string CariAnahtar => CariId + "|" + string.Join(' ', Unvan.Split(' ', StringSplitOptions.RemoveEmptyEntries)).ToUpper(new System.Globalization.CultureInfo("tr-TR"));
}

/// <summary>Özet raporunun tek satırı.</summary>
public sealed class ServisOzetSatir
{
    public int Sira;
    public string Kodu = "", Adi = "", Ek = "";
    public int Adet, Acik, Tamamlanan, Geciken, Faturali;
    public decimal Tutar, Faturalanan, Faturasiz;
    public decimal? OrtSure;
    public DateTime? IlkServis, SonServis;
    public decimal PrimOran, Prim, Oran;
    public string RenkKodu = "";
}

/// <summary>Parça kullanım raporu satırı.</summary>
public sealed class ServisParcaRaporSatir
{
    public int StokId;
    public string Barkod = "", Adi = "", Birim = "";
    public decimal Miktar, Tutar;
    public int FormSayisi;
    /// <summary>
    /// Zero quantity returns 0 instead of dividing. Tutar 10 over Miktar 3 gives 3.33.
    /// </summary>
    public decimal OrtFiyat => Miktar == 0 ? 0 : Math.Round(Tutar / Miktar, 2);
}
