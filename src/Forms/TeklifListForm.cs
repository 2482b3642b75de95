/*
 * Lists quotes between two dates on top of a generic list base, turning each TeklifBaslik into one
 * grid row and offering add, edit, delete and a "Faturaya Aktar" extra action. The fields _t1 and
 * _t2 hold the range: the filter bar pickers write them and Getir reads them. Changing a picker
 * does not reload the grid by itself; the Listele button calls Yenile. FaturayaAktar opens an
 * invoice card built from the quote's lines and marks the quote once an invoice id comes back.
 * Printing with exactly one row selected builds a report source from a one-row header table and a
 * line table, then prints it with the default quote template.
 */
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using ElmeMex.Masaustu.Auth;
using ElmeMex.Masaustu.Common;
using ElmeMex.Masaustu.Data;
using ElmeMex.Masaustu.Rapor;
using ElmeMex.Masaustu.Satis;

namespace ElmeMex.Masaustu.Forms;

public sealed class TeklifListForm : BaseListForm<TeklifBaslik>
{
    /// <summary>
    /// The range starts on day 1 of the current month and ends today, so a fresh form shows the
    /// month so far.
    /// </summary>
    DateTime _t1 = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
    DateTime _t2 = DateTime.Today;

    protected override string EkranBaslik => "Teklif";
    protected override string AramaIpucu => "Teklif no, ünvan veya açıklama ara…";
    protected override bool DurumSekmeleriVar => true;
    protected override bool EkleVar => true;
    protected override bool DuzeltVar => true;
    protected override bool SilVar => true;
    protected override string LogKaynak => "TEKLIF";
    protected override int LogKayitId(TeklifBaslik t) => t.TeklifId;

    /// <summary>
    /// Adds a single extra action to the base's action set, bound to FaturayaAktar for the chosen
    /// record.
    /// </summary>
    protected override IEnumerable<(string, Action<TeklifBaslik>)>? EkIslemler => new (string, Action<TeklifBaslik>)[]
    { ("Faturaya Aktar", FaturayaAktar) };

    protected override Control UstFiltreBar()
    {
        var f = new FlowLayoutPanel
        {
            Dock = DockStyle.Top, AutoSize = true, BackColor = UiTema.Panel,
            Padding = new Padding(8, 6, 8, 2), WrapContents = false,
        };
        var tarihEt = Etiket("Tarih:");
        // Only the date part of the picker value is stored, dropping any time component.
        var dtp1 = Picker(_t1); dtp1.ValueChanged += (_, _) => _t1 = dtp1.Value.Date;
        var ara = Etiket("—");
        var dtp2 = Picker(_t2); dtp2.ValueChanged += (_, _) => _t2 = dtp2.Value.Date;
        var btn = new PosButton
        {
            Text = "Listele", Renk = Color.FromArgb(37, 99, 235),
            RenkAlt = Color.FromArgb(29, 78, 216), Size = new Size(96, 34),
            Margin = new Padding(10, 2, 0, 2)
        };
        // This button is the only control in the bar that reloads the list after the dates change.
        btn.Click += (_, _) => Yenile();
        f.Controls.Add(tarihEt); f.Controls.Add(dtp1); f.Controls.Add(ara);
        f.Controls.Add(dtp2); f.Controls.Add(btn);
        return f;
    }

    static Label Etiket(string t) => new Label
    {
        Text = t, AutoSize = true, ForeColor = UiTema.Metin,
        Font = new Font("Segoe UI", 9.5f, FontStyle.Bold), Margin = new Padding(8, 10, 4, 0),
    };

    static DateTimePicker Picker(DateTime v) => new DateTimePicker
    {
        Format = DateTimePickerFormat.Short, Value = v, Width = 120,
        Font = new Font("Segoe UI", 10f), Margin = new Padding(0, 5, 0, 0),
    };

    protected override void KolonlariKur()
    {
        // SatirDegerleri returns its values in the same order as these columns, so adding or
        // moving a column means changing both.
        Kol("teklifno", "Teklif No", 10, DataGridViewContentAlignment.MiddleLeft);
        Kol("tarih", "Tarih", 8, DataGridViewContentAlignment.MiddleCenter);
        Kol("vade", "Vade", 8, DataGridViewContentAlignment.MiddleCenter);
        Kol("unvan", "Cari", 24, DataGridViewContentAlignment.MiddleLeft);
        Kol("aciklama", "Açıklama", 18, DataGridViewContentAlignment.MiddleLeft);
        Kol("tutar", "Tutar", 10, DataGridViewContentAlignment.MiddleRight, "N2");
        Kol("doviz", "Döviz", 6, DataGridViewContentAlignment.MiddleCenter);
        Kol("durum", "Durum", 12, DataGridViewContentAlignment.MiddleCenter);
        Kol("fatno", "Fatura", 9, DataGridViewContentAlignment.MiddleCenter);
    }

    protected override IEnumerable<TeklifBaslik> Getir(GridSorgu sorgu) =>
        TeklifServis.Listele(_t1, _t2, sorgu.Durum);

    /// <summary>
    /// A quote without a number shows as "ID:" plus its id, for example "ID:42". The invoice cell
    /// stays empty while FatId is 0 or less.
    /// </summary>
    protected override object[] SatirDegerleri(TeklifBaslik t) => new object[]
    {
        t.TeklifNo.Length > 0 ? t.TeklifNo : $"ID:{t.TeklifId}",
        t.Tarih.ToString("dd.MM.yyyy"),
        t.Vade?.ToString("dd.MM.yyyy") ?? "",
        t.Unvan, t.Aciklama, t.TTutar, t.Doviz,
        t.FtKesildi ? "Faturaya Aktarıldı" : "Teklif",
        t.FatId > 0 ? $"FATID:{t.FatId}" : ""
    };

    /// <summary>
    /// Matches the exact status text written by SatirDegerleri, so both strings must change
    /// together. "Faturaya Aktarıldı" gets the success colour, any other status the faded colour,
    /// and every other column null.
    /// </summary>
    protected override Color? HucreRengi(string kolonAd, string metin) => kolonAd switch
    {
        "durum" => metin == "Faturaya Aktarıldı" ? UiTema.Basari : UiTema.MetinSoluk,
        _ => null,
    };

    /// <summary>
    /// Three quotes of 500 each give "3 teklif — Toplam 1,500.00" under an en-US number format.
    /// </summary>
    protected override string OzetMetni(IReadOnlyList<TeklifBaslik> kayitlar) =>
        $"{kayitlar.Count} teklif — Toplam {kayitlar.Sum(t => t.TTutar):N2}";

    protected override string DosyaAdi() => "TeklifListesi";

    /// <summary>
    /// Passing null opens an empty card. The grid is reloaded only when the dialog closes with OK.
    /// </summary>
    protected override void YeniEkle()
    {
        using var f = new TeklifKartForm(null);
        if (f.ShowDialog(this) == DialogResult.OK) Yenile();
    }

    protected override void Duzenle(TeklifBaslik t)
    {
        using var f = new TeklifKartForm(t);
        if (f.ShowDialog(this) == DialogResult.OK) Yenile();
    }

    /// <summary>
    /// The number is passed along with the id, and the list is refreshed right after the delete
    /// call.
    /// </summary>
    protected override void SilKaydi(TeklifBaslik t)
    {
        TeklifServis.Sil(t.TeklifId, t.TeklifNo);
        Yenile();
    }

    /// <summary>
    /// Refuses quotes already marked as invoiced, and quotes that have no lines, before opening any
    /// invoice form.
    /// </summary>
    void FaturayaAktar(TeklifBaslik t)
    {
        if (t.FtKesildi)
        {
            Mesaj.Goster(this, "Bu teklif zaten faturaya aktarılmış.", "CyvoDor", icon: MessageBoxIcon.Information);
            return;
        }
        var satirlar = TeklifServis.Satirlar(t.TeklifId);
        if (satirlar.Count == 0)
        {
            Mesaj.Goster(this, "Teklif satırı yok, faturaya aktarılamaz.", "CyvoDor", icon: MessageBoxIcon.Warning);
            return;
        }
        using var f = new FaturaKartForm(true, teklifKaynak: new TeklifFaturaKaynak(t, satirlar));
        // Both OK and a positive SonFatId are needed. A cancelled dialog or an unsaved invoice
        // leaves the quote unmarked and the grid unchanged.
        if (f.ShowDialog(this) == DialogResult.OK && f.SonFatId > 0)
        {
            TeklifServis.FaturayaAktarildiIsaretle(t.TeklifId, f.SonFatId);
            Yenile();
        }
    }

    /// <summary>
    /// Returns false when zero or several rows are selected, so nothing is printed here. With one
    /// row it prints and returns true.
    /// </summary>
    protected override bool YazdirOzel()
    {
        if (SeciliKayitlar.Count != 1) return false;
        BelgeYazdir(BelgeKaynagiOlustur(SeciliKayitlar[0]), RaporSablon.VarsayilanTeklifBelge);
        return true;
    }

    /// <summary>TeklifBelge kaynağı: bir satırlık başlık (firma,
    /// teklif/hitap/şart bilgileri) + teklif satırlarının tablosu.</summary>
    static RaporVeriKaynak BelgeKaynagiOlustur(TeklifBaslik t)
    {
        // Loads the lines, the conditions and the sender company chosen by SubeId. The lines feed
        // both the totals and the item table below.
        var satirlar = TeklifServis.Satirlar(t.TeklifId);
        var sartlar = TeklifServis.SartlarGetir(t.TeklifId);
        var firma = TeklifServis.GonderenFirmaBilgisi(t.SubeId);

        string hitap = "";
        // Any failure in the contact lookup is swallowed and leaves hitap empty, so printing goes
        // on without a contact person.
        try { hitap = CariServis.Getir(t.HesapId)?.Yetkili ?? ""; } catch { /* ignored */ }
        // An empty or whitespace-only contact name falls back to the quote's title.
        var hitapGoster = hitap.Trim().Length > 0 ? hitap.Trim() : t.Unvan;

        var baslik = new DataTable
        {
            Columns =
            {
                { "TEKLIFNO", typeof(string) }, { "TARIH", typeof(DateTime) }, { "VADE", typeof(string) },
                { "UNVANI", typeof(string) }, { "HITAP", typeof(string) }, { "ACIKLAMA", typeof(string) },
                { "DOVIZ", typeof(string) }, { "SARTLARMETNI", typeof(string) },
                { "FIRMAUNVAN", typeof(string) }, { "FIRMAADRES", typeof(string) },
                { "FIRMATEL", typeof(string) }, { "FIRMAEMAIL", typeof(string) }, { "HAZIRLAYAN", typeof(string) },
                { "NTOPLAM", typeof(decimal) }, { "KDV", typeof(decimal) }, { "GTOPLAM", typeof(decimal) },
            }
        };
        var br = baslik.NewRow();
        br["TEKLIFNO"] = t.TeklifNo.Length > 0 ? t.TeklifNo : $"ID:{t.TeklifId}";
        br["TARIH"] = t.Tarih;
        br["VADE"] = t.Vade?.ToString("dd.MM.yyyy") ?? "";
        br["UNVANI"] = t.Unvan;
        br["HITAP"] = hitapGoster;
        br["ACIKLAMA"] = t.Aciklama;
        br["DOVIZ"] = t.Doviz;
        // Conditions are sorted by Sira, then numbered from 1 by position, not by their Sira
        // value. Sira 5 and 2 print as "1." for the Sira 2 text and "2." for the Sira 5 text, one
        // per line.
        br["SARTLARMETNI"] = string.Join("\n",
            sartlar.OrderBy(s => s.Sira).Select((s, i) => $"{i + 1}. {s.Metin}"));
        br["FIRMAUNVAN"] = firma.Unvan;
        br["FIRMAADRES"] = firma.Adres;
        br["FIRMATEL"] = firma.Tel;
        br["FIRMAEMAIL"] = firma.Email;
        br["HAZIRLAYAN"] = Oturum.Kullanici.AdSoyad;
        // The header totals are summed from the fetched lines here, not taken from the quote's
        // stored TTutar.
        br["NTOPLAM"] = satirlar.Sum(k => k.Net);
        br["KDV"] = satirlar.Sum(k => k.KdvTutar);
        br["GTOPLAM"] = satirlar.Sum(k => k.Toplam);
        baslik.Rows.Add(br);

        // Each Ad must equal a column name of baslik; the Fmt and Sayisal settings control how the
        // template shows the value.
        var alanlar = new List<RaporAlan>
        {
            new() { Ad = "TEKLIFNO", Baslik = "Teklif No" },
            new() { Ad = "TARIH", Baslik = "Tarih", Fmt = "dd.MM.yyyy" },
            new() { Ad = "VADE", Baslik = "Vade" },
            new() { Ad = "UNVANI", Baslik = "Ünvan" },
            new() { Ad = "HITAP", Baslik = "Hitap" },
            new() { Ad = "ACIKLAMA", Baslik = "Açıklama" },
            new() { Ad = "DOVIZ", Baslik = "Döviz" },
            new() { Ad = "SARTLARMETNI", Baslik = "Teklif Şartları" },
            new() { Ad = "FIRMAUNVAN", Baslik = "Firma Ünvanı" },
            new() { Ad = "FIRMAADRES", Baslik = "Firma Adresi" },
            new() { Ad = "FIRMATEL", Baslik = "Firma Telefon" },
            new() { Ad = "FIRMAEMAIL", Baslik = "Firma E-posta" },
            new() { Ad = "HAZIRLAYAN", Baslik = "Hazırlayan" },
            new() { Ad = "NTOPLAM", Baslik = "Ara Toplam", Sayisal = true, Fmt = "N2" },
            new() { Ad = "KDV", Baslik = "KDV", Sayisal = true, Fmt = "N2" },
            new() { Ad = "GTOPLAM", Baslik = "Genel Toplam", Sayisal = true, Fmt = "N2" },
        };

        // The item table gets one row per quote line, in the order TeklifServis.Satirlar returned
        // them.
        var kalem = new DataTable();
        kalem.Columns.Add("SIRA", typeof(int));
        kalem.Columns.Add("ADI", typeof(string));
        kalem.Columns.Add("MARKA", typeof(string));
        kalem.Columns.Add("MIKTAR", typeof(decimal));
        kalem.Columns.Add("BIRIM", typeof(string));
        kalem.Columns.Add("FIYAT", typeof(decimal));
        kalem.Columns.Add("KDVORAN", typeof(decimal));
        kalem.Columns.Add("TUTAR", typeof(decimal));
        for (var i = 0; i < satirlar.Count; i++)
        {
            var k = satirlar[i];
            // SIRA is the 1-based position in the list. TUTAR takes k.Toplam, the same per-line
            // figure summed into GTOPLAM.
            kalem.Rows.Add(i + 1, k.Adi, k.Marka, k.Miktar, k.Birim, k.BFiyat, k.KdvOran, k.Toplam);
        }
        // Line fields are appended after the header fields, so a single list describes both the
        // header row and the item table.
        alanlar.AddRange(new List<RaporAlan>
        {
            new() { Ad = "SIRA", Baslik = "No", Sayisal = true, Fmt = "0" },
            new() { Ad = "ADI", Baslik = "Ürün/Hizmet" },
            new() { Ad = "MARKA", Baslik = "Marka" },
            new() { Ad = "MIKTAR", Baslik = "Miktar", Sayisal = true, Fmt = "N2" },
            new() { Ad = "BIRIM", Baslik = "Birim" },
            new() { Ad = "FIYAT", Baslik = "Birim Fiyat", Sayisal = true, Fmt = "N2" },
            new() { Ad = "KDVORAN", Baslik = "KDV %", Sayisal = true, Fmt = "N0" },
            new() { Ad = "TUTAR", Baslik = "Tutar", Sayisal = true, Fmt = "N2" },
        });

        // BaslikSatir is the row already added to baslik; only kalem is passed as the table.
        return new RaporVeriKaynak
        {
            Anahtar = "TeklifBelge",
            Baslik = "Teklif",
            Tablo = kalem,
            BaslikSatir = br,
            Alanlar = alanlar,
        };
    }
}
