/*
 * Builds the report data for a spa sale receipt and prints it through a template the user picks.
 * Kaynak turns the receipt into two tables: a one-row header table of preformatted strings, and a
 * detail table with one row per service line. It also lists the fields a template can place.
 * Yazdir calls Kaynak, lets the user choose a list template (offering a default), renders the
 * document and sends it to print, showing any failure in a message box.
 */
using System.Data;
using System.Drawing.Printing;
using ElmeMex.Masaustu.Rapor;
using ElmeMex.Masaustu.Spa;

namespace ElmeMex.Masaustu.Forms;

/// <summary>
/// Spa satış fişinin yazdırılması.
/// </summary>
internal static class SpaFisYazdir
{
    /// <summary>
    /// Set as the Anahtar of every data source that Kaynak returns.
    /// </summary>
    public const string Anahtar = "SpaFisBelge";

    public static RaporVeriKaynak Kaynak(SpaFis f, List<SpaIslem> islemler, List<SpaOdeme> odemeler)
    {
        // With Turkish culture, N2 amounts use a dot for grouping and a comma for decimals, for
        // example 1.234,50.
        var tr = System.Globalization.CultureInfo.GetCultureInfo("tr-TR");
        var baslik = new DataTable();
        string[] ad = { "FISNO", "TARIH", "SAAT", "MISAFIR", "ODANO", "KISI", "TEL",
                        "OTEL", "MEKAN", "SATISCI", "ACIKLAMA", "TUTAR", "INDIRIM",
                        "NETTUTAR", "DOVIZ", "NETTL", "ODEMELER" };
        foreach (var a in ad) baslik.Columns.Add(a, typeof(string));
        var br = baslik.NewRow();
        br["FISNO"] = f.Id.ToString();
        br["TARIH"] = f.Tarih.ToString("dd.MM.yyyy");
        br["SAAT"] = f.Saat.ToString("HH:mm");
        br["MISAFIR"] = f.Misafir;
        br["ODANO"] = f.OdaNo;
        br["KISI"] = f.Kisi.ToString();
        br["TEL"] = f.Tel;
        br["OTEL"] = f.OtelAdi;
        br["MEKAN"] = f.MekanAdi;
        br["SATISCI"] = f.SatisciAdi;
        br["ACIKLAMA"] = f.Aciklama;
        br["TUTAR"] = f.Tutar.ToString("N2", tr);
        br["INDIRIM"] = f.IndTutar.ToString("N2", tr);
        br["NETTUTAR"] = f.NetTutar.ToString("N2", tr);
        br["DOVIZ"] = f.Doviz;
        br["NETTL"] = f.NetTl.ToString("N2", tr);
        // Payments are summed per pair of type and currency, and the pairs are joined with a dot
        // separator. For example, two payments of 50 and 30 with the same type and EUR become one
        // entry ending "80,00 EUR". With no payments the field stays empty.
        br["ODEMELER"] = odemeler.Count == 0 ? "" : "Tahsilat: " +
            string.Join("  ·  ", odemeler.GroupBy(o => new { o.Tur, o.Doviz })
                .Select(g => $"{g.Key.Tur} {g.Sum(o => o.Tutar).ToString("N2", tr)} {g.Key.Doviz}"));
        baslik.Rows.Add(br);

        var tablo = new DataTable();
        foreach (var (a, t) in new[] { ("SAATARALIK", typeof(string)), ("HIZMET", typeof(string)),
                                       ("PAKET", typeof(string)), ("GOREVLI", typeof(string)),
                                       ("SURE", typeof(decimal)), ("FIYAT", typeof(decimal)),
                                       ("IND", typeof(decimal)), ("NET", typeof(decimal)),
                                       ("DOVIZ", typeof(string)), ("NETTL", typeof(decimal)) })
            tablo.Columns.Add(a, t);
        foreach (var i in islemler)
        {
            // A start time alone gives "14:00", and a start and end give "14:00-15:30". Without a
            // start the range is empty, even when an end is set.
            string aralik = i.Baslangic is { } b0
                ? $"{b0:HH:mm}" + (i.Bitis is { } b1 ? $"-{b1:HH:mm}" : "")
                : "";
            // The values are positional, so their order must match the column order above. Sure is
            // cast to decimal so it fits the SURE column.
            tablo.Rows.Add(aralik, i.HizmetAdi, i.PaketAdi, i.GorevliAdi,
                (decimal)i.Sure, i.BirimFiyat, i.IndOran, i.Net, i.Doviz, i.NetTl);
        }

        // Every header column gets a field whose caption equals its column name, so templates can
        // place header values by name; the row fields follow with readable captions. A name that is
        // also a row column (DOVIZ) keeps only its row field, so the table heading reads "Dvz".
        var alanlar = new List<RaporAlan>(ad.Where(a => !tablo.Columns.Contains(a)).Select(a => new RaporAlan { Ad = a, Baslik = a }));
        alanlar.AddRange(new[]
        {
            new RaporAlan { Ad = "SAATARALIK", Baslik = "Saat" },
            new RaporAlan { Ad = "HIZMET", Baslik = "Hizmet" },
            new RaporAlan { Ad = "PAKET", Baslik = "Paket" },
            new RaporAlan { Ad = "GOREVLI", Baslik = "Görevli" },
            new RaporAlan { Ad = "SURE", Baslik = "Süre", Sayisal = true, Fmt = "N0" },
            new RaporAlan { Ad = "FIYAT", Baslik = "Fiyat", Sayisal = true, Fmt = "N2" },
            new RaporAlan { Ad = "IND", Baslik = "İnd %", Sayisal = true, Fmt = "N2" },
            new RaporAlan { Ad = "NET", Baslik = "Net", Sayisal = true, Fmt = "N2" },
            new RaporAlan { Ad = "DOVIZ", Baslik = "Dvz" },
            new RaporAlan { Ad = "NETTL", Baslik = "Net TL", Sayisal = true, Fmt = "N2" },
        });
        return new RaporVeriKaynak { Anahtar = Anahtar, Baslik = "Spa Satış Fişi",
            Tablo = tablo, BaslikSatir = br, Alanlar = alanlar };
    }

    public static void Yazdir(IWin32Window sahip, SpaFis f,
        List<SpaIslem> islemler, List<SpaOdeme> odemeler)
    {
        var kaynak = Kaynak(f, islemler, odemeler);
        var (tamam, sablon) = SablonSecDialog.Sec(sahip, kaynak,
            SablonTuru.Liste, false, RaporSablon.VarsayilanSpaFisBelge);
        // If the user cancels or no template comes back, the method returns without printing
        // anything.
        if (!tamam || sablon == null) return;
        try
        {
            // The document is disposed once the print call returns. Errors from building or
            // printing are shown to the user instead of reaching the caller.
            using var doc = RaporMotor.ListeDoc(sablon, kaynak);
            RaporMotor.YazdirSecerek(sahip, doc);
        }
        catch (Exception ex)
        {
            Mesaj.Goster(sahip, "Yazdırılamadı:\n" + ex.Message, "CyvoDor",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
