/*
 * Plain data shapes with no behaviour: a mutable slip row with two depot ids and names, totals and
 * a flag, plus three immutable records of counts, missing names and cost lines.
 */
using Microsoft.Data.SqlClient;

namespace ElmeMex.Masaustu.Satis;

public sealed class UretimFisSatiri
{
    public int DepoFisId;
    public DateTime Tarih;
    public string Islem = "", Aciklama = "";
    public int CDepoId, GDepoId;
    public string CDepoAdi = "", GDepoAdi = "";
    public decimal TAdet, TTutar;
    public bool Uretildi;
}

public sealed record UretimSonucu(int UretilenFis, int TuketimSatiri, int ReceteYokFis);
public sealed record UretimAktarimSonucu(int OlusturulanFis, IReadOnlyList<string> EksikDepartmanlar);
public sealed record UretimMaliyetSatiri(DateTime Tarih, string MalzemeAdi, string DepoAdi, string Birim, decimal Miktar, decimal BirimMaliyet)
{
    /// <summary>
    /// Computed on each read and never stored, e.g. Miktar 2.5 at BirimMaliyet 4 gives 10.
    /// </summary>
    public decimal Tutar => Miktar * BirimMaliyet;
}
