/*
 * Builds the print data for a service form and sends it to a printer through a list-type report
 * template. `Kaynak` flattens the form into a one-row header table of preformatted strings plus a
 * parts table with decimal columns. It also describes every field for the template designer.
 * `Yazdir` builds that source, asks the user for a template under the `ServisFormBelge` key, and
 * renders and prints it. Print errors are shown as a message instead of propagating.
 */
using System.Data;
using System.Drawing.Printing;
using ElmeMex.Masaustu.Rapor;
using ElmeMex.Masaustu.TeknikServis;

namespace ElmeMex.Masaustu.Forms;

/// <summary>Servis formunun liste şablonuyla basılan çıktısı.</summary>
internal static class ServisFormYazdir
{
    /// <summary>
    /// Key under which templates for this document are stored and looked up.
    /// </summary>
    public const string Anahtar = "ServisFormBelge";

    public static RaporVeriKaynak Kaynak(ServisFormKayit f)
    {
        // Numbers in the header are formatted with Turkish culture, so 1234.5 with N2 prints as
        // "1.234,50". Dates use a fixed dd.MM.yyyy pattern.
        var tr = System.Globalization.CultureInfo.GetCultureInfo("tr-TR");
        var baslik = new DataTable();
        // Every header field is a string column. The same list also feeds the field descriptions
        // below, so a new header field needs both a column value here and a row assignment.
        string[] hane = ["FORMNO", "TARIH", "SAAT", "DURUM", "UNVANI", "ADRES", "YETKILI", "CEPTEL", "EMAIL", "MARKA", "MODEL",
            "SERINO", "PLAKANO", "SASINO", "MOTORNO", "KM", "RENK", "EKBILGI", "TALEP", "ARIZA", "ISLEM", "GOREVLI",
            "TESLIMEDEN", "TESLIMALAN", "TOPLAM", "INDIRIM", "NETTOPLAM", "FATURANO"];
        foreach (var h in hane) baslik.Columns.Add(h, typeof(string));
        var r = baslik.NewRow();
        r["FORMNO"] = f.FormNo;
        r["TARIH"] = f.Tarih.ToString("dd.MM.yyyy");
        // The colon is escaped so it prints literally, for example "09:05".
        r["SAAT"] = f.Saat.ToString(@"hh\:mm");
        r["DURUM"] = f.DurumAdi;
        r["UNVANI"] = f.Unvani;
        r["ADRES"] = f.Adres;
        r["YETKILI"] = f.Yetkili;
        r["CEPTEL"] = f.CepTel;
        r["EMAIL"] = f.Email;
        r["MARKA"] = f.Marka;
        r["MODEL"] = f.Model;
        r["SERINO"] = f.SeriNo;
        r["PLAKANO"] = f.PlakaNo;
        r["SASINO"] = f.SasiNo;
        r["MOTORNO"] = f.MotorNo;
        // An empty mileage prints as an empty string rather than "0".
        r["KM"] = f.Km?.ToString("N0", tr) ?? "";
        r["RENK"] = f.Renk;
        r["EKBILGI"] = f.EkBilgi;
        r["TALEP"] = f.MusteriTalebi;
        r["ARIZA"] = f.TespitEdilenAriza;
        r["ISLEM"] = f.YapilanIslemler;
        r["GOREVLI"] = f.GorevliAdi;
        r["TESLIMEDEN"] = f.TeslimEden;
        r["TESLIMALAN"] = f.TeslimAlan;
        r["TOPLAM"] = f.Toplam.ToString("N2", tr);
        r["INDIRIM"] = f.Indirim.ToString("N2", tr);
        r["NETTOPLAM"] = f.NetToplam.ToString("N2", tr);
        r["FATURANO"] = f.FaturaNo;
        baslik.Rows.Add(r);

        // Line values stay decimal, so the number formatting is left to each field's Fmt in the
        // template.
        var t = new DataTable();
        t.Columns.Add("ADI", typeof(string));
        t.Columns.Add("BARKOD", typeof(string));
        t.Columns.Add("MIKTAR", typeof(decimal));
        t.Columns.Add("BIRIM", typeof(string));
        t.Columns.Add("FIYAT", typeof(decimal));
        t.Columns.Add("IND", typeof(decimal));
        t.Columns.Add("KDV", typeof(decimal));
        t.Columns.Add("TUTAR", typeof(decimal));
        foreach (var p in f.Parcalar)
        {
            // Açıklama varsa adın yanına eklenir; ad yoksa yalnız açıklama yazılır.
            string adi = p.Adi.Length > 0 ? (p.Aciklama.Length > 0 ? p.Adi + " — " + p.Aciklama : p.Adi) : p.Aciklama;
            // Values are positional and must follow the column order added above.
            t.Rows.Add(adi, p.Barkod, p.Miktar, p.Birim, p.BFiyat, p.IndYuzde, p.Kdv, p.KdvliTutar);
        }

        // Header fields use their column name as the caption. Only the line fields get readable
        // captions and number formats.
        var alanlar = hane.Select(c => new RaporAlan { Ad = c, Baslik = c }).ToList();
        alanlar.AddRange(new[]
        {
            new RaporAlan { Ad = "ADI", Baslik = "Parça / İşçilik" },
            new RaporAlan { Ad = "BARKOD", Baslik = "Barkod" },
            new RaporAlan { Ad = "MIKTAR", Baslik = "Miktar", Sayisal = true, Fmt = "N2" },
            new RaporAlan { Ad = "BIRIM", Baslik = "Birim" },
            new RaporAlan { Ad = "FIYAT", Baslik = "Fiyat", Sayisal = true, Fmt = "N2" },
            new RaporAlan { Ad = "IND", Baslik = "İnd %", Sayisal = true, Fmt = "N2" },
            new RaporAlan { Ad = "KDV", Baslik = "KDV %", Sayisal = true, Fmt = "N0" },
            new RaporAlan { Ad = "TUTAR", Baslik = "Tutar", Sayisal = true, Fmt = "N2" }
        });
        return new RaporVeriKaynak
        {
            Anahtar = Anahtar,
            Baslik = "Servis Formu",
            Tablo = t,
            BaslikSatir = r,
            Alanlar = alanlar
        };
    }

    /// <summary>Şablon seçtirip servis formunu yazıcıya gönderir.</summary>
    public static void Yazdir(IWin32Window? sahip, ServisFormKayit f)
    {
        var kaynak = Kaynak(f);
        // The dialog offers `VarsayilanServisFormBelge` as the default. If the user cancels or no
        // template is chosen, nothing is printed.
        var (ok, sablon) = SablonSecDialog.Sec(sahip, kaynak, SablonTuru.Liste, false, RaporSablon.VarsayilanServisFormBelge);
        if (!ok || sablon == null) return;
        try
        {
            // The print document is disposed after printing.
            using var pd = RaporMotor.ListeDoc(sablon, kaynak);
            RaporMotor.YazdirSecerek(sahip, pd);
        }
        catch (Exception ex)
        {
            // Any exception from building or printing the document is caught here and shown to the
            // user.
            Mesaj.Goster(sahip, "Yazdırılamadı:\n" + ex.Message, "CyvoDor", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
