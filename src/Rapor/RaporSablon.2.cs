/*
 * Defines a user-editable print template, which is a flat list of positioned elements, together
 * with factories that build the stock templates for labels, generic lists, 72 mm roll receipts and
 * A4 documents. Each factory creates a RaporSablon, sets its band heights in millimetres and
 * appends RaporEleman objects to Elemanlar. Some elements are added directly; others come from
 * helpers that lay out weighted table columns (DetayTabloEkle, TeklifKolonlariEkle) or shared
 * voucher header and footer blocks (DekontUstGovde, DekontAltGovde). Weighted columns are scaled
 * to a fixed printable width: 190 mm for portrait pages and 277 mm for the one landscape template.
 * Templates round-trip through JsonYaz and JsonOku, and BantElemanlari returns a band's elements.
 */
using System.Drawing;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ElmeMex.Masaustu.Rapor;

/// <summary>Tek bir rapora (ör. "Ürün Etiketi") ait alan şablonu. Kullanıcı bunları düzenleyebilir.</summary>
public sealed class RaporSablon
{
    /// <summary>
    /// Id and Varsayilan are marked JsonIgnore, so JsonYaz never writes them and JsonOku leaves
    /// them at 0 and false; whoever stores or imports a template has to assign them afterwards.
    /// </summary>
    [JsonIgnore] public int Id { get; set; }
    [JsonIgnore] public bool Varsayilan { get; set; }
    /// <summary>
    /// Each factory fills Ad with a fixed Turkish title, except VarsayilanListe, which appends "
    /// Listesi" to the source's Baslik.
    /// </summary>
    public string Ad { get; set; } = "";
    /// <summary>
    /// Every factory copies kaynak.Anahtar into this key, so a template stays tied to the source it
    /// was built from.
    /// </summary>
    public string VeriKaynak { get; set; } = "";          // örn URUNLER
    /// <summary>
    /// Defaults to Etiket, so JSON without a Tur property deserializes as a label template, and
    /// BantElemanlari then ignores Bant for it.
    /// </summary>
    public SablonTuru Tur { get; set; } = SablonTuru.Etiket;
    public bool SayfaModu { get; set; }                    // false = toplu termal etiket makinası (sıralı), true = kâğıda basılacak tasarım
    /// <summary>
    /// Only VarsayilanMuhasebeFisiDovizliBelge sets this, and it pairs it with a 277 mm layout
    /// width instead of the 190 mm used by the portrait factories.
    /// </summary>
    public bool Yatay { get; set; }                        // A4 sayfa modu: dikey (210x297) veya yatay (297x210)

    // Etiket
    public float EtiketW { get; set; } = 50f;
    /// <summary>
    /// The default label elements reach down to 29.5 mm (price row 22.5 + 7), just inside this 30
    /// mm height; their widths are derived from EtiketW.
    /// </summary>
    public float EtiketH { get; set; } = 30f;
    /// <summary>
    /// No factory changes Sutun or the gap and margin values below, so every stock template keeps
    /// one column, 2 mm gaps and 2 mm margins.
    /// </summary>
    public int Sutun { get; set; } = 1;
    public float SutunAra { get; set; } = 2f;
    public float SatirAra { get; set; } = 2f;
    public float KenarSol { get; set; } = 2f;
    public float KenarUst { get; set; } = 2f;
    /// <summary>
    /// Only the order and bill receipt factories set this, to 72, and they lay all their elements
    /// out inside X 0–72; every other factory leaves it 0.
    /// </summary>
    public float TermalGenislikMM { get; set; }            // >0 ise termal rulo adisyon fişi modu (80 → 72 mm)

    // Liste — bantlar (mm)
    public float UstBantH { get; set; } = 20f;             // sayfa üst bantı (sayfa başına tek)
    /// <summary>
    /// Every factory keeps Y + H of each Ust, Detay and Alt element within the matching height,
    /// with Detay and Alt coordinates restarting at 0; enlarging a band's content means raising its
    /// height here too.
    /// </summary>
    public float DetayH { get; set; } = 7f;                // kayıt bandı (kayıt başına tekrar)
    public float AltBantH { get; set; } = 10f;             // sayfa alt bantı (sayfa başına tek)

    /// <summary>
    /// One list holds the elements of every band; factories only append, so the list order is
    /// insertion order, and BantElemanlari keeps that order within a band because Where preserves
    /// sequence.
    /// </summary>
    public List<RaporEleman> Elemanlar { get; set; } = new();

    /// <summary>
    /// For Etiket templates the band argument is ignored and the whole list is returned, so the
    /// label factory never sets Bant and still gets all its elements; for every other kind, only
    /// elements whose Bant equals b are returned.
    /// </summary>
    public IEnumerable<RaporEleman> BantElemanlari(RaporBant b) =>
        Tur == SablonTuru.Etiket ? Elemanlar : Elemanlar.Where(e => e.Bant == b);

    private static readonly JsonSerializerOptions JsonAyar = new()
    {
        WriteIndented = false,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,        // Türkçe / sembol (₺)
    };

    // ---------- JSON (kalıcılık + İçe/Dışa Aktar) ----------
    public string JsonYaz() => JsonSerializer.Serialize(this, JsonAyar);

    /// <summary>
    /// Returns null instead of throwing, both for malformed text and for the JSON literal null.
    /// Because the catch is untyped, a null argument or any other exception also comes back as
    /// null, so callers cannot tell these cases apart.
    /// </summary>
    public static RaporSablon? JsonOku(string json)
    {
        // Properties absent from the JSON keep their initializer values, for example band heights
        // of 20/7/10 and a Tur of Etiket.
        try { return JsonSerializer.Deserialize<RaporSablon>(json, JsonAyar); }
        catch { return null; }
    }

    // ---------- Varsayılan şablonlar ----------
    public static RaporSablon VarsayilanEtiket(RaporVeriKaynak kaynak)
    {
        // Only Ad, Tur and VeriKaynak are set here. The 50×30 mm size, single column and margins
        // come from the property defaults. The element widths below are computed from EtiketW: 50
        // − 3 = 47 mm for name and price, and 50 − 8 = 42 mm for the barcode.
        var s = new RaporSablon
        {
            Ad = "Standart Etiket",
            Tur = SablonTuru.Etiket,
            VeriKaynak = kaynak.Anahtar,
        };
        // Etiket: üstte ürün adı, barkod ortalı, isteğe bağlı fiyat alt satır
        string? ad = AlanBul(kaynak, "STOKADI", "ADI", "AD", "ACIKLAMA")
                     ?? kaynak.Alanlar.FirstOrDefault()?.Ad ?? "";
        // The name field is looked up by trying STOKADI, ADI, AD and ACIKLAMA in order; if none
        // matches, the source's first field name is used, and "" if it has none. The barcode tries
        // BARKOD then KODU, and falls back to the name field when neither exists.
        string? barkodAlan = AlanBul(kaynak, "BARKOD", "KODU") ?? ad;
        // The price field tries FIYAT1, SFIYAT1 and FIYAT in order; no match leaves "", which
        // skips the price element below.
        string fiyat = AlanBul(kaynak, "FIYAT1", "SFIYAT1", "FIYAT") ?? "";

        // The name element is bold 8 pt at Hiza 1 and occupies Y 1.5–9.5 mm; because it is an Alan
        // element, Metin holds the bare field name.
        s.Elemanlar.Add(new RaporEleman
        {
            Tur = ElemanTuru.Alan, Metin = ad, X = 1.5f, Y = 1.5f, W = s.EtiketW - 3, H = 8,
            FontPt = 8, Kalin = true, Hiza = 1,
        });
        // The barcode element spans Y 10–22 mm with 4 mm side insets; Metin is the field name
        // chosen above, which may be the name field.
        s.Elemanlar.Add(new RaporEleman
        {
            Tur = ElemanTuru.Barkod, Metin = barkodAlan, X = 4, Y = 10, W = s.EtiketW - 8, H = 12,
            FontPt = 7, Hiza = 1,
        });
        if (fiyat.Length > 0)
        {
            // The price is a Metin element, not an Alan element, so the field name is wrapped in
            // braces inside literal text: with FIYAT1 found, Metin becomes "{FIYAT1} ₺", with
            // Format N2 stored alongside it.
            s.Elemanlar.Add(new RaporEleman
            {
                Tur = ElemanTuru.Metin, Metin = "{" + fiyat + "} ₺", Format = "N2",
                X = 1.5f, Y = 22.5f, W = s.EtiketW - 3, H = 7, FontPt = 13, Kalin = true, Hiza = 1,
            });
        }
        return s;
    }

    /// <summary>
    /// Builds a generic table report from the source's field list. The header band holds a title
    /// and a date/time/page line. Each field gets one column, whose width is its share of Agirlik
    /// across 190 mm, with a header cell, a detail cell and, for numeric fields only, a footer
    /// cell. Columns run left to right in kaynak.Alanlar order, and the footer also gets a rule and
    /// a record count token.
    /// </summary>
    public static RaporSablon VarsayilanListe(RaporVeriKaynak kaynak)
    {
        // With DetayH 6.5 and detail cells at Y 0.5 with H 5.5, each record row has 0.5 mm above
        // and below its text.
        var s = new RaporSablon
        {
            Ad = kaynak.Baslik + " Listesi",
            Tur = SablonTuru.Liste,
            VeriKaynak = kaynak.Anahtar,
            UstBantH = 20,
            DetayH = 6.5f,
            AltBantH = 10,
        };
        // Every column position is scaled to this width; the title is limited to 145 mm, and the
        // date/page text takes X 130–190.
        const float sayfaW = 190f;
        // Üst bant: başlık (sol) + tarih/saat/sayfa (sağ)
        s.Elemanlar.Add(new RaporEleman
        {
            Tur = ElemanTuru.Metin, Bant = RaporBant.Ust, Metin = kaynak.Baslik,
            X = 0f, Y = 0f, W = sayfaW - 45f, H = 8, FontPt = 15, Kalin = true,
        });
        // Colours are stored as packed ARGB ints through Color.ToArgb; the three-argument FromArgb
        // gives an opaque colour with alpha 255.
        s.Elemanlar.Add(new RaporEleman
        {
            Tur = ElemanTuru.Metin, Bant = RaporBant.Ust, Metin = "{#TARIH} {#SAAT}   Sayfa {#SAYFA}",
            X = sayfaW - 60f, Y = 1.5f, W = 60f, H = 5, FontPt = 8, Hiza = 2,
            RenkArgb = Color.FromArgb(100, 116, 139).ToArgb(),
        });
        // Her alan için: kolon başlığı (üst bant), değer (detay bandı), sayısalsa toplam (alt bant)
        int top = Math.Max(1, kaynak.Alanlar.Sum(a => a.Agirlik));
        // The weight total above is floored at 1 so that all-zero weights cannot cause a division
        // by zero. bx is the running left edge of the next column. For example, weights 2, 1 and 1
        // give a total of 4, widths of 95, 47.5 and 47.5 mm, and left edges at 0, 95 and 142.5.
        float bx = 0f;
        foreach (var a in kaynak.Alanlar)
        {
            // cw is a float because sayfaW is a float; each cell is made cw − 1 wide, so
            // neighbouring columns keep a 1 mm gap.
            float cw = sayfaW * a.Agirlik / top;
            // Header cells sit at Y 13.5–19, between the title and the rule at 19.4. Numeric
            // fields get Hiza 2 and the others 0, the same rule the detail cells use, so headings
            // and values line up.
            s.Elemanlar.Add(new RaporEleman
            {
                Tur = ElemanTuru.Metin, Bant = RaporBant.Ust, Metin = a.Baslik,
                X = bx, Y = 13.5f, W = cw - 1, H = 5.5f, FontPt = 8.5f, Kalin = true,
                Hiza = a.Sayisal ? 2 : 0,
            });
            // The detail cell names the field directly (Alan type) and carries the field's Fmt, or
            // "" when Fmt is null.
            s.Elemanlar.Add(new RaporEleman
            {
                Tur = ElemanTuru.Alan, Bant = RaporBant.Detay, Metin = a.Ad,
                Format = a.Fmt ?? "", X = bx, Y = 0.5f, W = cw - 1, H = 5.5f,
                FontPt = 8.5f, Hiza = a.Sayisal ? 2 : 0,
            });
            if (a.Sayisal)
            {
                // The footer cell repeats the same field name and format in the Alt band, bold and
                // at Hiza 2; non-numeric fields get nothing here, so their column is blank in the
                // footer.
                s.Elemanlar.Add(new RaporEleman
                {
                    Tur = ElemanTuru.Alan, Bant = RaporBant.Alt, Metin = a.Ad,
                    Format = a.Fmt ?? "", X = bx, Y = 2, W = cw - 1, H = 6,
                    FontPt = 9, Kalin = true, Hiza = 2,
                });
            }
            // The next column starts after the full cw, not after cw − 1, which is what leaves the
            // 1 mm gap.
            bx += cw;
        }
        // Üst bant: ince çizgi (title/kolon başı ayırıcı)
        s.Elemanlar.Add(new RaporEleman
        {
            Tur = ElemanTuru.Cizgi, Bant = RaporBant.Ust,
            X = 0f, Y = 19.4f, W = sayfaW, H = 0.4f, CizgiKalin = 0.4f,
            RenkArgb = Color.FromArgb(30, 41, 59).ToArgb(),
        });
        // Alt bant: ayraç çizgi
        s.Elemanlar.Add(new RaporEleman
        {
            Tur = ElemanTuru.Cizgi, Bant = RaporBant.Alt,
            X = 0f, Y = 0.6f, W = sayfaW, H = 0.4f, CizgiKalin = 0.4f,
            RenkArgb = Color.FromArgb(30, 41, 59).ToArgb(),
        });
        // Alt bant: sayfa kayıt sayısı (sol)
        s.Elemanlar.Add(new RaporEleman
        {
            Tur = ElemanTuru.Metin, Bant = RaporBant.Alt, Metin = "{#KAYIT} kayıt",
            X = 0f, Y = 2, W = 40, H = 6, FontPt = 9, Kalin = true,
        });
        return s;
    }

    /// <summary>Sipariş fişi (termal rulo 72 mm).</summary>
    public static RaporSablon VarsayilanSiparisFisi(RaporVeriKaynak kaynak)
    {
        // Fixed 72 mm order slip with no prices. The detail row puts quantity and product name on
        // one line, with note and extras on two smaller lines below. That stack is why DetayH is
        // 11.5: the note reaches 5.6 + 3 = 8.6 and the extras reach 8.5 + 3 = 11.5.
        var s = new RaporSablon
        {
            Ad = "Standart Sipariş Fişi",
            Tur = SablonTuru.Liste,
            VeriKaynak = kaynak.Anahtar,
            TermalGenislikMM = 72f,
            UstBantH = 20f,
            DetayH = 11.5f,        // ürün + not + ilave 3 satır
            AltBantH = 4f,
        };
        // muted and dark are computed once as ARGB ints and shared by every element below that
        // sets RenkArgb.
        int muted = Color.FromArgb(100, 116, 139).ToArgb();
        int dark  = Color.FromArgb(30, 41, 59).ToArgb();

        // Üst bant
        s.Elemanlar.Add(new RaporEleman { Tur = ElemanTuru.Metin, Bant = RaporBant.Ust, Metin = "SİPARİŞ",
            X = 0, Y = 0, W = 72, H = 5.5f, FontPt = 13, Kalin = true, Hiza = 1 });
        // These are Metin elements, so field values such as {MASANO} are written in braces inside
        // literal text; an Alan element would carry the bare field name instead.
        s.Elemanlar.Add(new RaporEleman { Tur = ElemanTuru.Metin, Bant = RaporBant.Ust, Metin = "Masa: {MASANO}   Salon: {SALON}",
            X = 0, Y = 6, W = 72, H = 4.2f, FontPt = 9, Kalin = true });
        s.Elemanlar.Add(new RaporEleman { Tur = ElemanTuru.Metin, Bant = RaporBant.Ust, Metin = "Garson: {GARSON}   Kişi: {KISI}",
            X = 0, Y = 10.3f, W = 72, H = 4, FontPt = 8 });
        s.Elemanlar.Add(new RaporEleman { Tur = ElemanTuru.Metin, Bant = RaporBant.Ust, Metin = "Fiş No: {FISNO}    {#TARIH} {#SAAT}",
            X = 0, Y = 14.3f, W = 72, H = 4, FontPt = 8, RenkArgb = muted });
        s.Elemanlar.Add(new RaporEleman { Tur = ElemanTuru.Cizgi, Bant = RaporBant.Ust,
            X = 0, Y = 19f, W = 72, H = 0.4f, CizgiKalin = 0.4f, RenkArgb = dark });

        // Detay bandı
        s.Elemanlar.Add(new RaporEleman { Tur = ElemanTuru.Alan, Bant = RaporBant.Detay, Metin = "ADET", Format = "0.##",
            X = 0,  Y = 0,   W = 10, H = 5.5f, FontPt = 10, Kalin = true });
        // ADET takes X 0–10 with format "0.##", which shows a whole quantity without a decimal
        // part and at most two decimals otherwise; URUNADI follows at 11–72, leaving a 1 mm gap.
        s.Elemanlar.Add(new RaporEleman { Tur = ElemanTuru.Alan, Bant = RaporBant.Detay, Metin = "URUNADI",
            X = 11, Y = 0,   W = 61, H = 5.5f, FontPt = 10, Kalin = true });
        // Note and extras are indented 4 mm and run to the 72 mm edge (4 + 68), in italics and the
        // muted colour.
        s.Elemanlar.Add(new RaporEleman { Tur = ElemanTuru.Alan, Bant = RaporBant.Detay, Metin = "NOT",
            X = 4, Y = 5.6f, W = 68, H = 3, FontPt = 7.5f, Italik = true, RenkArgb = muted });
        s.Elemanlar.Add(new RaporEleman { Tur = ElemanTuru.Alan, Bant = RaporBant.Detay, Metin = "ILAVELER",
            X = 4, Y = 8.5f, W = 68, H = 3, FontPt = 7.5f, Italik = true, RenkArgb = muted });

        // Alt bant: ince alt ayraç
        s.Elemanlar.Add(new RaporEleman { Tur = ElemanTuru.Cizgi, Bant = RaporBant.Alt,
            X = 0, Y = 0.4f, W = 72, H = 0.3f, CizgiKalin = 0.3f, RenkArgb = muted });
        return s;
    }

    /// <summary>Adisyon fişi varsayılanı. Termal rulo 72 mm.</summary>
    public static RaporSablon VarsayilanAdisyonFisi(RaporVeriKaynak kaynak)
    {
        // Bill receipt on the same 72 mm roll. It differs from the order slip in three ways: a
        // customer line in the header, price and amount columns in the detail row, and a payment
        // summary in a 48 mm footer. The detail columns are ADET 0–9, URUNADI 10–43, FIYAT 44–58
        // and TUTAR 59–72, each 1 mm apart.
        var s = new RaporSablon
        {
            Ad = "Standart Adisyon Fişi",
            Tur = SablonTuru.Liste,
            VeriKaynak = kaynak.Anahtar,
            TermalGenislikMM = 72f,
            UstBantH = 24f,       // Fiş No + tarih/saat + Cari + ayraç
            DetayH = 11.5f,       // ürün 5.5 + not 3 + ilave 3
            AltBantH = 48f,       // toplam + tahsilat + döviz + ayraç
        };
        int muted = Color.FromArgb(100, 116, 139).ToArgb();
        int dark  = Color.FromArgb(30, 41, 59).ToArgb();

        // Üst bant
        s.Elemanlar.Add(new RaporEleman { Tur = ElemanTuru.Metin, Bant = RaporBant.Ust, Metin = "ADİSYON",
            X = 0, Y = 0, W = 72, H = 5.5f, FontPt = 13, Kalin = true, Hiza = 1 });
        s.Elemanlar.Add(new RaporEleman { Tur = ElemanTuru.Metin, Bant = RaporBant.Ust, Metin = "Masa: {MASANO}   Salon: {SALON}",
            X = 0, Y = 6,  W = 72, H = 4.2f, FontPt = 9, Kalin = true });
        s.Elemanlar.Add(new RaporEleman { Tur = ElemanTuru.Metin, Bant = RaporBant.Ust, Metin = "Garson: {GARSON}   Kişi: {KISI}",
            X = 0, Y = 10.3f, W = 72, H = 4, FontPt = 8 });
        s.Elemanlar.Add(new RaporEleman { Tur = ElemanTuru.Metin, Bant = RaporBant.Ust, Metin = "Fiş No: {FISNO}    {#TARIH} {#SAAT}",
            X = 0, Y = 14.3f, W = 72, H = 4, FontPt = 8, RenkArgb = muted });
        s.Elemanlar.Add(new RaporEleman { Tur = ElemanTuru.Metin, Bant = RaporBant.Ust, Metin = "Cari: {MUSTERIADI}",
            X = 0, Y = 18.3f, W = 72, H = 4, FontPt = 8 });
        // The header rule sits at 23 mm because the extra Cari line occupies 18.3–22.3; 23.4 still
        // fits in the 24 mm band.
        s.Elemanlar.Add(new RaporEleman { Tur = ElemanTuru.Cizgi, Bant = RaporBant.Ust,
            X = 0, Y = 23f, W = 72, H = 0.4f, CizgiKalin = 0.4f, RenkArgb = dark });

        // Detay bandı
        s.Elemanlar.Add(new RaporEleman { Tur = ElemanTuru.Alan, Bant = RaporBant.Detay, Metin = "ADET", Format = "0.##",
            X = 0,  Y = 0,   W = 9,  H = 5.5f, FontPt = 8.5f });
        s.Elemanlar.Add(new RaporEleman { Tur = ElemanTuru.Alan, Bant = RaporBant.Detay, Metin = "URUNADI",
            X = 10, Y = 0,   W = 33, H = 5.5f, FontPt = 8.5f });
        // FIYAT and TUTAR use N2 and Hiza 2, matching the numeric columns of the other templates.
        s.Elemanlar.Add(new RaporEleman { Tur = ElemanTuru.Alan, Bant = RaporBant.Detay, Metin = "FIYAT", Format = "N2",
            X = 44, Y = 0,   W = 14, H = 5.5f, FontPt = 8.5f, Hiza = 2 });
        s.Elemanlar.Add(new RaporEleman { Tur = ElemanTuru.Alan, Bant = RaporBant.Detay, Metin = "TUTAR", Format = "N2",
            X = 59, Y = 0,   W = 13, H = 5.5f, FontPt = 8.5f, Hiza = 2 });
        s.Elemanlar.Add(new RaporEleman { Tur = ElemanTuru.Alan, Bant = RaporBant.Detay, Metin = "NOT",
            X = 4, Y = 5.6f, W = 68, H = 3, FontPt = 7.5f, Italik = true, RenkArgb = muted });
        s.Elemanlar.Add(new RaporEleman { Tur = ElemanTuru.Alan, Bant = RaporBant.Detay, Metin = "ILAVELER",
            X = 4, Y = 8.5f, W = 68, H = 3, FontPt = 7.5f, Italik = true, RenkArgb = muted });

        // Alt bant
        s.Elemanlar.Add(new RaporEleman { Tur = ElemanTuru.Cizgi, Bant = RaporBant.Alt,
            X = 0, Y = 0.5f, W = 72, H = 0.4f, CizgiKalin = 0.4f, RenkArgb = dark });
        // Footer rows pair a label at X 0–36 with a value at 36–72. TOPLAM is at 2.5, then NAKIT,
        // KART and ACIK follow 3.8 mm apart, at 9.5, 13.3 and 17.1.
        s.Elemanlar.Add(new RaporEleman { Tur = ElemanTuru.Metin, Bant = RaporBant.Alt, Metin = "TOPLAM:",
            X = 0, Y = 2.5f, W = 36, H = 6, FontPt = 11, Kalin = true });
        s.Elemanlar.Add(new RaporEleman { Tur = ElemanTuru.Alan, Bant = RaporBant.Alt, Metin = "TOPLAM", Format = "N2",
            X = 36, Y = 2.5f, W = 36, H = 6, FontPt = 11, Kalin = true, Hiza = 2 });
        s.Elemanlar.Add(new RaporEleman { Tur = ElemanTuru.Metin, Bant = RaporBant.Alt, Metin = "Nakit:",
            X = 0, Y = 9.5f, W = 36, H = 4, FontPt = 8, RenkArgb = muted });
        s.Elemanlar.Add(new RaporEleman { Tur = ElemanTuru.Alan, Bant = RaporBant.Alt, Metin = "NAKIT", Format = "N2",
            X = 36, Y = 9.5f, W = 36, H = 4, FontPt = 8, Hiza = 2, RenkArgb = muted });
        s.Elemanlar.Add(new RaporEleman { Tur = ElemanTuru.Metin, Bant = RaporBant.Alt, Metin = "Kredi Kartı:",
            X = 0, Y = 13.3f, W = 36, H = 4, FontPt = 8, RenkArgb = muted });
        s.Elemanlar.Add(new RaporEleman { Tur = ElemanTuru.Alan, Bant = RaporBant.Alt, Metin = "KART", Format = "N2",
            X = 36, Y = 13.3f, W = 36, H = 4, FontPt = 8, Hiza = 2, RenkArgb = muted });
        s.Elemanlar.Add(new RaporEleman { Tur = ElemanTuru.Metin, Bant = RaporBant.Alt, Metin = "Açık Hesap:",
            X = 0, Y = 17.1f, W = 36, H = 4, FontPt = 8, RenkArgb = muted });
        s.Elemanlar.Add(new RaporEleman { Tur = ElemanTuru.Alan, Bant = RaporBant.Alt, Metin = "ACIK", Format = "N2",
            X = 36, Y = 17.1f, W = 36, H = 4, FontPt = 8, Hiza = 2, RenkArgb = muted });
        // This short rule covers only the value half (X 36–72) and separates the payment rows from
        // KALAN at 22.4.
        s.Elemanlar.Add(new RaporEleman { Tur = ElemanTuru.Cizgi, Bant = RaporBant.Alt,
            X = 36, Y = 21.6f, W = 36, H = 0.3f, CizgiKalin = 0.3f, RenkArgb = dark });
        s.Elemanlar.Add(new RaporEleman { Tur = ElemanTuru.Metin, Bant = RaporBant.Alt, Metin = "KALAN TAHSİLAT:",
            X = 0, Y = 22.4f, W = 40, H = 6, FontPt = 11, Kalin = true });
        s.Elemanlar.Add(new RaporEleman { Tur = ElemanTuru.Alan, Bant = RaporBant.Alt, Metin = "KALAN", Format = "N2",
            X = 36, Y = 22.4f, W = 36, H = 6, FontPt = 11, Kalin = true, Hiza = 2 });
        // The four currency equivalent fields are full-width Alan rows with no Format, stepping
        // 3.8 mm from 28.4 to 39.8.
        s.Elemanlar.Add(new RaporEleman { Tur = ElemanTuru.Alan, Bant = RaporBant.Alt, Metin = "EURKARSILIK",
            X = 0, Y = 28.4f, W = 72, H = 4, FontPt = 8, RenkArgb = muted });
        s.Elemanlar.Add(new RaporEleman { Tur = ElemanTuru.Alan, Bant = RaporBant.Alt, Metin = "USDKARSILIK",
            X = 0, Y = 32.2f, W = 72, H = 4, FontPt = 8, RenkArgb = muted });
        s.Elemanlar.Add(new RaporEleman { Tur = ElemanTuru.Alan, Bant = RaporBant.Alt, Metin = "GBPKARSILIK",
            X = 0, Y = 36,   W = 72, H = 4, FontPt = 8, RenkArgb = muted });
        s.Elemanlar.Add(new RaporEleman { Tur = ElemanTuru.Alan, Bant = RaporBant.Alt, Metin = "RUBKARSILIK",
            X = 0, Y = 39.8f, W = 72, H = 4, FontPt = 8, RenkArgb = muted });
        // The stamp ends at 43.6 + 4 = 47.6 mm, the lowest point of the 48 mm footer.
        s.Elemanlar.Add(new RaporEleman { Tur = ElemanTuru.Metin, Bant = RaporBant.Alt, Metin = "{#TARIH} {#SAAT}  {#KULLANICI}",
            X = 0, Y = 43.6f, W = 72, H = 4, FontPt = 6.5f, RenkArgb = muted });
        return s;
    }

    // ---------- FATURA ----------
    private static string? AlanBul(RaporVeriKaynak kaynak, params string[] adaylar) =>
        adaylar.Select(a => kaynak.Alan(a)?.Ad).FirstOrDefault(ad => ad != null);

    /// <summary>
    /// Adds one table column per tuple: a bold heading in the Ust band at baslikY and a value cell
    /// in the Detay band. Each column's width is its weight's share of the total, scaled to sayfaW.
    /// With the invoice weights (sum 102), STOKADI gets 190 × 26 / 102 ≈ 48.4 mm. Callers must
    /// leave room for baslikY + 5 in UstBantH and 6 mm in DetayH, and draw their own rules.
    /// </summary>
    private static void DetayTabloEkle(RaporSablon s, RaporVeriKaynak kaynak, float sayfaW, float baslikY,
        params (string alan, float genislik, bool sayisal, string fmt)[] kolonlar)
    {
        // An empty tuple list gives a total of 0, but the loop then never runs, so no division
        // happens.
        float toplam = kolonlar.Sum(k => k.genislik);
        float bx = 0f;
        foreach (var (ad, genislik, sayisal, fmt) in kolonlar)
        {
            float cw = sayfaW * genislik / toplam;
            string baslik = kaynak.Alan(ad)?.Baslik ?? ad;
            // Heading and value share X, width (cw − 1) and the Hiza choice, which is 2 for
            // numeric tuples and 0 otherwise. The heading uses the source's Baslik for the field,
            // or the raw field name when the source has no such field.
            s.Elemanlar.Add(new RaporEleman { Tur = ElemanTuru.Metin, Bant = RaporBant.Ust, Metin = baslik,
                X = bx, Y = baslikY, W = cw - 1, H = 5, FontPt = 8, Kalin = true, Hiza = sayisal ? 2 : 0 });
            s.Elemanlar.Add(new RaporEleman { Tur = ElemanTuru.Alan, Bant = RaporBant.Detay, Metin = ad, Format = fmt,
                X = bx, Y = 0.5f, W = cw - 1, H = 5.5f, FontPt = 8.5f, Hiza = sayisal ? 2 : 0 });
            bx += cw;
        }
    }

    /// <summary>
    /// Portrait invoice. The header holds the title, the number and date on the right, then the
    /// customer name, address and tax line. Below that comes the line-item table from
    /// DetayTabloEkle, and a totals block on the right of the footer. UstBantH 36 covers headings
    /// at 29.5–34.5 and a light rule at 35.2.
    /// </summary>
    public static RaporSablon VarsayilanFaturaBelge(RaporVeriKaynak kaynak)
    {
        var s = new RaporSablon
        {
            Ad = "Standart Fatura Tasarımı",
            Tur = SablonTuru.Liste,
            VeriKaynak = kaynak.Anahtar,
            UstBantH = 36f,
            DetayH = 6.5f,
            AltBantH = 26f,
        };
        const float sayfaW = 190f;
        // Üst bant — fatura bilgileri
        s.Elemanlar.Add(new RaporEleman
        {
            Tur = ElemanTuru.Metin, Bant = RaporBant.Ust, Metin = "FATURA",
            X = 0, Y = 0, W = 90, H = 9, FontPt = 17, Kalin = true,
        });
        // FATNO is a bare Alan element at X 120–190, whereas the date below it is a Metin element
        // with {TARIH} inside a literal label.
        s.Elemanlar.Add(new RaporEleman
        {
            Tur = ElemanTuru.Alan, Bant = RaporBant.Ust, Metin = "FATNO",
            X = 120, Y = 0, W = 70, H = 5.5f, FontPt = 9.5f, Kalin = true, Hiza = 2,
        });
        s.Elemanlar.Add(new RaporEleman
        {
            Tur = ElemanTuru.Metin, Bant = RaporBant.Ust, Metin = "Tarih: {TARIH}",
            X = 120, Y = 5.5f, W = 70, H = 5, FontPt = 8.5f, Hiza = 2,
        });
        s.Elemanlar.Add(new RaporEleman
        {
            Tur = ElemanTuru.Alan, Bant = RaporBant.Ust, Metin = "UNVANI",
            X = 0, Y = 11, W = 190, H = 5.5f, FontPt = 10, Kalin = true,
        });
        s.Elemanlar.Add(new RaporEleman
        {
            Tur = ElemanTuru.Alan, Bant = RaporBant.Ust, Metin = "ADRES",
            X = 0, Y = 16.3f, W = 190, H = 5, FontPt = 8.5f,
        });
        s.Elemanlar.Add(new RaporEleman
        {
            Tur = ElemanTuru.Metin, Bant = RaporBant.Ust, Metin = "Vergi D./No: {VD} / {VDNO}    Fiş Türü: {FISTUR}",
            X = 0, Y = 21.3f, W = 190, H = 5, FontPt = 8.5f,
        });
        s.Elemanlar.Add(new RaporEleman
        {
            Tur = ElemanTuru.Cizgi, Bant = RaporBant.Ust,
            X = 0, Y = 27.5f, W = 190, H = 0.4f, CizgiKalin = 0.4f,
            RenkArgb = Color.FromArgb(30, 41, 59).ToArgb(),
        });
        // The nine column weights (26, 10, 9, 8, 11, 7, 11, 9, 11) sum to 102; for example, KODU
        // gets 190 × 10 / 102 ≈ 18.6 mm and KDVORAN ≈ 13.0 mm. The headings start 2 mm below the
        // dark rule at 27.5.
        DetayTabloEkle(s, kaynak, sayfaW, baslikY: 29.5f,
            ("STOKADI", 26f, false, ""), ("KODU", 10f, false, ""), ("MIKTAR", 9f, true, "N2"),
            ("BIRIM", 8f, false, ""), ("FIYAT", 11f, true, "N2"), ("KDVORAN", 7f, true, "N0"),
            ("NET", 11f, true, "N2"), ("SATIRKDV", 9f, true, "N2"), ("TUTAR", 11f, true, "N2"));
        // This lighter rule closes the header band under the headings; 35.2 + 0.4 = 35.6 stays
        // under UstBantH 36.
        s.Elemanlar.Add(new RaporEleman
        {
            Tur = ElemanTuru.Cizgi, Bant = RaporBant.Ust,
            X = 0, Y = 35.2f, W = 190, H = 0.4f, CizgiKalin = 0.3f,
            RenkArgb = Color.FromArgb(148, 163, 184).ToArgb(),
        });
        // Alt bant
        s.Elemanlar.Add(new RaporEleman
        {
            Tur = ElemanTuru.Cizgi, Bant = RaporBant.Alt,
            X = 0, Y = 0.6f, W = 190, H = 0.4f, CizgiKalin = 0.4f,
            RenkArgb = Color.FromArgb(30, 41, 59).ToArgb(),
        });
        // The totals grid puts labels at X 100–145 (sayfaW − 90, 45 wide) and values at 146–190
        // (sayfaW − 44, 44 wide), with rows at Y 3, 9 and 16.
        s.Elemanlar.Add(new RaporEleman
        {
            Tur = ElemanTuru.Metin, Bant = RaporBant.Alt, Metin = "Net Toplam:",
            X = sayfaW - 90f, Y = 3, W = 45, H = 5.5f, FontPt = 9, Hiza = 2,
        });
        s.Elemanlar.Add(new RaporEleman
        {
            Tur = ElemanTuru.Alan, Bant = RaporBant.Alt, Metin = "NTOPLAM", Format = "N2",
            X = sayfaW - 44f, Y = 3, W = 44, H = 5.5f, FontPt = 9, Hiza = 2,
        });
        s.Elemanlar.Add(new RaporEleman
        {
            Tur = ElemanTuru.Metin, Bant = RaporBant.Alt, Metin = "KDV:",
            X = sayfaW - 90f, Y = 9, W = 45, H = 5.5f, FontPt = 9, Hiza = 2,
        });
        s.Elemanlar.Add(new RaporEleman
        {
            Tur = ElemanTuru.Alan, Bant = RaporBant.Alt, Metin = "KDV", Format = "N2",
            X = sayfaW - 44f, Y = 9, W = 44, H = 5.5f, FontPt = 9, Hiza = 2,
        });
        s.Elemanlar.Add(new RaporEleman
        {
            Tur = ElemanTuru.Metin, Bant = RaporBant.Alt, Metin = "GENEL TOPLAM:",
            X = sayfaW - 90f, Y = 16, W = 45, H = 7, FontPt = 11.5f, Kalin = true, Hiza = 2,
        });
        s.Elemanlar.Add(new RaporEleman
        {
            Tur = ElemanTuru.Alan, Bant = RaporBant.Alt, Metin = "GTOPLAM", Format = "N2",
            X = sayfaW - 44f, Y = 16, W = 44, H = 7, FontPt = 11.5f, Kalin = true, Hiza = 2,
        });
        // The stamp occupies X 0–100 and Y 19–24, left of the total labels, so it can share the
        // bottom of the 26 mm footer with GENEL TOPLAM.
        s.Elemanlar.Add(new RaporEleman
        {
            Tur = ElemanTuru.Metin, Bant = RaporBant.Alt, Metin = "{#TARIH} {#SAAT}  {#KULLANICI}",
            X = 0, Y = 19, W = 100, H = 5, FontPt = 7.5f,
            RenkArgb = Color.FromArgb(100, 116, 139).ToArgb(),
        });
        return s;
    }

    /// <summary>
    /// Quotation layout. It starts with a dark brand band carrying company details in white, then a
    /// salutation and cover text, a title, a tinted meta row and the item table from
    /// TeklifKolonlariEkle. The footer holds a dark grand-total bar, the terms text and a one-line
    /// company footer. Unlike the other factories, colours are set through Renk with Color values
    /// rather than RenkArgb ints. UstBantH 98 ends exactly where the column headings end (91 + 7).
    /// </summary>
    public static RaporSablon VarsayilanTeklifBelge(RaporVeriKaynak kaynak)
    {
        var s = new RaporSablon
        {
            Ad = "Standart Teklif Tasarımı",
            Tur = SablonTuru.Liste,
            VeriKaynak = kaynak.Anahtar,
            UstBantH = 98f,        // marka bandı + başlık + alıcı + tablo üstü
            DetayH = 7f,
            AltBantH = 65f,        // toplam + şartlar + imza
        };
        // These Color values are shared by the elements below and passed to TeklifKolonlariEkle
        // for its heading bar and heading text.
        var koyu = Color.FromArgb(30, 41, 59);
        var orta = Color.FromArgb(100, 116, 139);
        var acik = Color.FromArgb(226, 232, 240);
        var beyaz = Color.White;
        const float gw = 190f;

        // Üst marka bandı
        s.Elemanlar.Add(new RaporEleman { Tur = ElemanTuru.Cizgi, Bant = RaporBant.Ust, X = 0, Y = 10, W = gw, H = 1, CizgiKalin = 20f, Renk = koyu });
        // The company texts over Y 2.5–16.5 are white, or light grey for the address, so they are
        // only readable over the 20-thick dark line at Y 10 that is added just before them; keep
        // that line ahead of them in Elemanlar.
        s.Elemanlar.Add(new RaporEleman { Tur = ElemanTuru.Alan, Bant = RaporBant.Ust, Metin = "FIRMAUNVAN", X = 4f, Y = 2.5f, W = 130, H = 8, FontPt = 15, Kalin = true, Renk = beyaz });
        s.Elemanlar.Add(new RaporEleman { Tur = ElemanTuru.Alan, Bant = RaporBant.Ust, Metin = "FIRMAADRES", X = 4f, Y = 11.5f, W = 130, H = 5, FontPt = 7.5f, Renk = Color.FromArgb(203, 213, 225) });
        // The contact lines sit in the last 74 mm (X 116–190) at Hiza 2, beside the company name's
        // 130 mm box.
        s.Elemanlar.Add(new RaporEleman { Tur = ElemanTuru.Metin, Bant = RaporBant.Ust, Metin = "Tel: {FIRMATEL}", X = gw - 74f, Y = 4, W = 74, H = 5, FontPt = 8.5f, Hiza = 2, Renk = beyaz });
        s.Elemanlar.Add(new RaporEleman { Tur = ElemanTuru.Metin, Bant = RaporBant.Ust, Metin = "E-posta: {FIRMAEMAIL}", X = gw - 74f, Y = 9.5f, W = 74, H = 5, FontPt = 8.5f, Hiza = 2, Renk = beyaz });

        // Alıcı ve başlık
        s.Elemanlar.Add(new RaporEleman { Tur = ElemanTuru.Metin, Bant = RaporBant.Ust, Metin = "Sayın {HITAP},", X = 0, Y = 26, W = gw, H = 6, FontPt = 10.5f, Kalin = true, Renk = koyu });
        // ACIKLAMA gets a 16 mm tall box (Y 33–49), the tallest in the header, followed by the
        // closing lines from Y 51 to 66.5.
        s.Elemanlar.Add(new RaporEleman { Tur = ElemanTuru.Alan, Bant = RaporBant.Ust, Metin = "ACIKLAMA", X = 0, Y = 33, W = gw, H = 16, FontPt = 9, Renk = koyu });
        s.Elemanlar.Add(new RaporEleman { Tur = ElemanTuru.Metin, Bant = RaporBant.Ust, Metin = "Saygılarımızla,", X = 0, Y = 51, W = gw, H = 5, FontPt = 9, Renk = koyu });
        s.Elemanlar.Add(new RaporEleman { Tur = ElemanTuru.Alan, Bant = RaporBant.Ust, Metin = "HAZIRLAYAN", X = 0, Y = 56.5f, W = gw, H = 5, FontPt = 9.5f, Kalin = true, Renk = koyu });
        // FIRMAUNVAN appears twice, as the brand heading and again here under the preparer, both
        // as Alan elements reading the same field.
        s.Elemanlar.Add(new RaporEleman { Tur = ElemanTuru.Alan, Bant = RaporBant.Ust, Metin = "FIRMAUNVAN", X = 0, Y = 61.5f, W = gw, H = 5, FontPt = 9, Renk = orta });
        s.Elemanlar.Add(new RaporEleman { Tur = ElemanTuru.Metin, Bant = RaporBant.Ust, Metin = "FİYAT TEKLİFİ", X = 0, Y = 68, W = gw, H = 8, FontPt = 14, Kalin = true, Hiza = 1, Renk = koyu });

        // Meta satırı + ince çizgi
        s.Elemanlar.Add(new RaporEleman { Tur = ElemanTuru.Cizgi, Bant = RaporBant.Ust, X = 0, Y = 80.5f, W = gw, H = 1, CizgiKalin = 7f, Renk = acik });
        // The three meta texts span Y 77.5–83.5, centred on the light 7-thick line added just
        // before at Y 80.5: the date at Hiza 0, the number at Hiza 1 and the validity at Hiza 2.
        s.Elemanlar.Add(new RaporEleman { Tur = ElemanTuru.Metin, Bant = RaporBant.Ust, Metin = "Tarih: {TARIH}", X = 4f, Y = 77.5f, W = 60, H = 6, FontPt = 8.5f, Renk = koyu });
        s.Elemanlar.Add(new RaporEleman { Tur = ElemanTuru.Metin, Bant = RaporBant.Ust, Metin = "Teklif No: {TEKLIFNO}", X = 65, Y = 77.5f, W = 60, H = 6, FontPt = 8.5f, Kalin = true, Hiza = 1, Renk = koyu });
        s.Elemanlar.Add(new RaporEleman { Tur = ElemanTuru.Metin, Bant = RaporBant.Ust, Metin = "Geçerlilik: {VADE}", X = gw - 64f, Y = 77.5f, W = 60, H = 6, FontPt = 8.5f, Hiza = 2, Renk = koyu });

        // Detay tablosu (Ürün/Hizmet) — başlık koyu çubuk
        TeklifKolonlariEkle(s, kaynak, sayfaW: gw, baslikY: 91f, koyu, beyaz);

        // Alt bant: toplam kutusu
        s.Elemanlar.Add(new RaporEleman { Tur = ElemanTuru.Cizgi, Bant = RaporBant.Alt, X = 0, Y = 4.5f, W = gw, H = 1, CizgiKalin = 9f, Renk = koyu });
        // The label (X 0–130), GTOPLAM (132–172) and DOVIZ (173–190) are white texts placed over
        // the 9-thick dark line added just before at Y 4.5.
        s.Elemanlar.Add(new RaporEleman { Tur = ElemanTuru.Metin, Bant = RaporBant.Alt, Metin = "GENEL TOPLAM", X = 0, Y = 1, W = gw - 60f, H = 9, FontPt = 11, Kalin = true, Hiza = 2, Renk = beyaz });
        s.Elemanlar.Add(new RaporEleman { Tur = ElemanTuru.Alan, Bant = RaporBant.Alt, Metin = "GTOPLAM", Format = "N2", X = gw - 58f, Y = 1, W = 40, H = 9, FontPt = 11, Kalin = true, Hiza = 2, Renk = beyaz });
        s.Elemanlar.Add(new RaporEleman { Tur = ElemanTuru.Alan, Bant = RaporBant.Alt, Metin = "DOVIZ", X = gw - 17f, Y = 1, W = 17, H = 9, FontPt = 9, Hiza = 0, Renk = beyaz });

        // Şartlar
        s.Elemanlar.Add(new RaporEleman { Tur = ElemanTuru.Metin, Bant = RaporBant.Alt, Metin = "Notlar ve Koşullar", X = 0, Y = 16, W = gw, H = 5, FontPt = 9.5f, Kalin = true, Renk = koyu });
        // SARTLARMETNI gets a 32 mm box (Y 21–53), the largest in the footer; the rule at 55 and
        // the company line at 58–63 follow inside AltBantH 65.
        s.Elemanlar.Add(new RaporEleman { Tur = ElemanTuru.Alan, Bant = RaporBant.Alt, Metin = "SARTLARMETNI", X = 0, Y = 21, W = gw, H = 32, FontPt = 8, Renk = orta });

        // Alt altbilgi
        s.Elemanlar.Add(new RaporEleman { Tur = ElemanTuru.Cizgi, Bant = RaporBant.Alt, X = 0, Y = 55, W = gw, H = 0.3f, CizgiKalin = 0.3f, Renk = Color.FromArgb(148, 163, 184) });
        // A single Metin line holds three braced fields; the "|" separators are literal text, not
        // part of any token.
        s.Elemanlar.Add(new RaporEleman { Tur = ElemanTuru.Metin, Bant = RaporBant.Alt, Metin = "Bu teklif {FIRMAUNVAN} tarafından hazırlanmıştır.  |  {FIRMAEMAIL}  |  {FIRMATEL}", X = 0, Y = 58, W = gw, H = 5, FontPt = 7.5f, Hiza = 1, Renk = orta });
        return s;
    }

    /// <summary>
    /// Same weighted layout as DetayTabloEkle, but with a fixed column set, 7 mm white headings and
    /// 6 mm detail cells (the caller's DetayH is 7). The weights sum to 136, so SIRA gets 190 × 6 /
    /// 136 ≈ 8.4 mm and ADI 190 × 38 / 136 ≈ 53.1 mm. The heading text falls back to the raw field
    /// name when the source has no such field.
    /// </summary>
    private static void TeklifKolonlariEkle(RaporSablon s, RaporVeriKaynak kaynak, float sayfaW, float baslikY, Color koyu, Color beyaz)
    {
        var kolonlar = new (string alan, float w, bool sayisal, string fmt)[]
        {
            ("SIRA", 6, true, "0"), ("ADI", 38, false, ""), ("MARKA", 16, false, ""),
            ("MIKTAR", 13, true, "N2"), ("BIRIM", 10, false, ""), ("FIYAT", 20, true, "N2"),
            ("KDVORAN", 11, true, "N0"), ("TUTAR", 22, true, "N2"),
        };
        float toplam = kolonlar.Sum(k => k.w);
        // Başlık satırı üstünde koyu kalın çizgi
        s.Elemanlar.Add(new RaporEleman { Tur = ElemanTuru.Cizgi, Bant = RaporBant.Ust, X = 0, Y = baslikY + 3.5f, W = sayfaW, H = 1, CizgiKalin = 7f, Renk = koyu });
        float bx = 0f;
        foreach (var (alan, w, sayisal, fmt) in kolonlar)
        {
            float cw = sayfaW * w / toplam;
            // SIRA stores format "0" and KDVORAN "N0", so both are whole numbers; the amount
            // columns use N2.
            string baslik = kaynak.Alan(alan)?.Baslik ?? alan;
            s.Elemanlar.Add(new RaporEleman { Tur = ElemanTuru.Metin, Bant = RaporBant.Ust, Metin = baslik, X = bx, Y = baslikY, W = cw - 1, H = 7, FontPt = 8, Kalin = true, Hiza = sayisal ? 2 : 0, Renk = beyaz });
            s.Elemanlar.Add(new RaporEleman { Tur = ElemanTuru.Alan, Bant = RaporBant.Detay, Metin = alan, Format = fmt, X = bx, Y = 0.5f, W = cw - 1, H = 6, FontPt = 8.5f, Hiza = sayisal ? 2 : 0 });
            bx += cw;
        }
    }

    /// <summary>
    /// Warehouse transfer slip. The header has the number and date on the right, the source and
    /// destination lines (CSUBE/CDEPO and GSUBE/GDEPO), and ACIKLAMA. A six-column table follows,
    /// then totals of TADET and TTUTAR. The header geometry, with a rule at 27.5 and headings at
    /// 29.5, matches the invoice, so it also needs UstBantH 36.
    /// </summary>
    public static RaporSablon VarsayilanDepoFisBelge(RaporVeriKaynak kaynak)
    {
        var s = new RaporSablon
        {
            Ad = "Standart Depo Fişi Tasarımı",
            Tur = SablonTuru.Liste,
            VeriKaynak = kaynak.Anahtar,
            UstBantH = 36f,
            DetayH = 6.5f,
            AltBantH = 18f,
        };
        const float sayfaW = 190f;
        // Üst bant
        s.Elemanlar.Add(new RaporEleman { Tur = ElemanTuru.Metin, Bant = RaporBant.Ust, Metin = "DEPO FİŞİ",
            X = 0, Y = 0, W = 90, H = 9, FontPt = 17, Kalin = true });
        s.Elemanlar.Add(new RaporEleman { Tur = ElemanTuru.Alan, Bant = RaporBant.Ust, Metin = "ENO",
            X = 120, Y = 0, W = 70, H = 5.5f, FontPt = 9.5f, Kalin = true, Hiza = 2 });
        s.Elemanlar.Add(new RaporEleman { Tur = ElemanTuru.Metin, Bant = RaporBant.Ust, Metin = "Tarih: {TARIH}",
            X = 120, Y = 5.5f, W = 70, H = 5, FontPt = 8.5f, Hiza = 2 });
        s.Elemanlar.Add(new RaporEleman { Tur = ElemanTuru.Metin, Bant = RaporBant.Ust, Metin = "Çıkış: {CSUBE} / {CDEPO}",
            X = 0, Y = 11, W = 190, H = 5.5f, FontPt = 9 });
        s.Elemanlar.Add(new RaporEleman { Tur = ElemanTuru.Metin, Bant = RaporBant.Ust, Metin = "Giriş: {GSUBE} / {GDEPO}",
            X = 0, Y = 16.3f, W = 190, H = 5.5f, FontPt = 9 });
        s.Elemanlar.Add(new RaporEleman { Tur = ElemanTuru.Alan, Bant = RaporBant.Ust, Metin = "ACIKLAMA",
            X = 0, Y = 21.6f, W = 190, H = 5, FontPt = 8.5f });
        s.Elemanlar.Add(new RaporEleman { Tur = ElemanTuru.Cizgi, Bant = RaporBant.Ust,
            X = 0, Y = 27.5f, W = 190, H = 0.4f, CizgiKalin = 0.4f, RenkArgb = Color.FromArgb(30, 41, 59).ToArgb() });
        // Detay tablosu
        DetayTabloEkle(s, kaynak, sayfaW, baslikY: 29.5f,
            ("STOKADI", 30, false, ""), ("BARKOD", 18, false, ""), ("MIKTAR", 13, true, "N2"),
            ("BIRIM", 11, false, ""), ("FIYAT", 14, true, "N2"), ("TUTAR", 18, true, "N2"));
        // Alt bant
        s.Elemanlar.Add(new RaporEleman { Tur = ElemanTuru.Cizgi, Bant = RaporBant.Alt,
            X = 0, Y = 0.6f, W = 190, H = 0.4f, CizgiKalin = 0.4f, RenkArgb = Color.FromArgb(30, 41, 59).ToArgb() });
        // Column weights 30, 18, 13, 11, 14 and 18 sum to 104, giving STOKADI 190 × 30 / 104 ≈
        // 54.8 mm. The totals reuse the invoice grid (labels 100–145, values 146–190), and the
        // stamp at 13–18 ends exactly at AltBantH 18.
        s.Elemanlar.Add(new RaporEleman { Tur = ElemanTuru.Metin, Bant = RaporBant.Alt, Metin = "Toplam Adet:",
            X = sayfaW - 90f, Y = 3, W = 45, H = 5.5f, FontPt = 9, Hiza = 2 });
        s.Elemanlar.Add(new RaporEleman { Tur = ElemanTuru.Alan, Bant = RaporBant.Alt, Metin = "TADET", Format = "N2",
            X = sayfaW - 44f, Y = 3, W = 44, H = 5.5f, FontPt = 9, Hiza = 2 });
        s.Elemanlar.Add(new RaporEleman { Tur = ElemanTuru.Metin, Bant = RaporBant.Alt, Metin = "TOPLAM TUTAR:",
            X = sayfaW - 90f, Y = 10, W = 45, H = 7, FontPt = 11.5f, Kalin = true, Hiza = 2 });
        s.Elemanlar.Add(new RaporEleman { Tur = ElemanTuru.Alan, Bant = RaporBant.Alt, Metin = "TTUTAR", Format = "N2",
            X = sayfaW - 44f, Y = 10, W = 44, H = 7, FontPt = 11.5f, Kalin = true, Hiza = 2 });
        s.Elemanlar.Add(new RaporEleman { Tur = ElemanTuru.Metin, Bant = RaporBant.Alt, Metin = "{#TARIH} {#SAAT}  {#KULLANICI}",
            X = 0, Y = 13, W = 100, H = 5, FontPt = 7.5f,
            RenkArgb = Color.FromArgb(100, 116, 139).ToArgb() });
        return s;
    }

    /// <summary>
    /// Spa sales slip. The header has the slip number, date and time, and lines for the guest,
    /// hotel and venue, plus ACIKLAMA. A seven-column service table follows, then a footer with
    /// totals, ODEMELER and the stamp. The header date uses {TARIH} {SAAT} without the # prefix
    /// that the stamp's tokens carry, so these are separate tokens.
    /// </summary>
    public static RaporSablon VarsayilanSpaFisBelge(RaporVeriKaynak kaynak)
    {
        var s = new RaporSablon
        {
            Ad = "Standart Spa Fişi Tasarımı",
            Tur = SablonTuru.Liste,
            VeriKaynak = kaynak.Anahtar,
            UstBantH = 40f,
            DetayH = 6.5f,
            AltBantH = 34f,
        };
        const float sayfaW = 190f;
        int koyu = Color.FromArgb(30, 41, 59).ToArgb();
        int orta = Color.FromArgb(100, 116, 139).ToArgb();
        // Üst bant
        s.Elemanlar.Add(new RaporEleman { Tur = ElemanTuru.Metin, Bant = RaporBant.Ust, Metin = "SPA SATIŞ FİŞİ",
            X = 0, Y = 0, W = 100, H = 9, FontPt = 17, Kalin = true });
        s.Elemanlar.Add(new RaporEleman { Tur = ElemanTuru.Metin, Bant = RaporBant.Ust, Metin = "Fiş No: {FISNO}",
            X = 120, Y = 0, W = 70, H = 5.5f, FontPt = 9.5f, Kalin = true, Hiza = 2 });
        s.Elemanlar.Add(new RaporEleman { Tur = ElemanTuru.Metin, Bant = RaporBant.Ust, Metin = "Tarih: {TARIH} {SAAT}",
            X = 120, Y = 5.5f, W = 70, H = 5, FontPt = 8.5f, Hiza = 2 });
        s.Elemanlar.Add(new RaporEleman { Tur = ElemanTuru.Metin, Bant = RaporBant.Ust, Metin = "Misafir: {MISAFIR}   Oda: {ODANO}   Kişi: {KISI}",
            X = 0, Y = 11, W = 190, H = 5.5f, FontPt = 9.5f, Kalin = true });
        s.Elemanlar.Add(new RaporEleman { Tur = ElemanTuru.Metin, Bant = RaporBant.Ust, Metin = "Otel: {OTEL}   Tel: {TEL}",
            X = 0, Y = 16.5f, W = 190, H = 5, FontPt = 8.5f });
        s.Elemanlar.Add(new RaporEleman { Tur = ElemanTuru.Metin, Bant = RaporBant.Ust, Metin = "Mekan: {MEKAN}   Satış Personeli: {SATISCI}",
            X = 0, Y = 21.5f, W = 190, H = 5, FontPt = 8.5f });
        s.Elemanlar.Add(new RaporEleman { Tur = ElemanTuru.Alan, Bant = RaporBant.Ust, Metin = "ACIKLAMA",
            X = 0, Y = 26.5f, W = 190, H = 5, FontPt = 8.5f, RenkArgb = orta });
        s.Elemanlar.Add(new RaporEleman { Tur = ElemanTuru.Cizgi, Bant = RaporBant.Ust,
            X = 0, Y = 32f, W = 190, H = 0.4f, CizgiKalin = 0.4f, RenkArgb = koyu });
        // Detay tablosu
        DetayTabloEkle(s, kaynak, sayfaW, baslikY: 33.5f,
            ("SAATARALIK", 14, false, ""), ("HIZMET", 30, false, ""), ("GOREVLI", 18, false, ""),
            ("FIYAT", 12, true, "N2"), ("IND", 8, true, "N2"), ("NET", 12, true, "N2"), ("DOVIZ", 7, false, ""));
        // Alt bant
        s.Elemanlar.Add(new RaporEleman { Tur = ElemanTuru.Cizgi, Bant = RaporBant.Alt,
            X = 0, Y = 0.6f, W = 190, H = 0.4f, CizgiKalin = 0.4f, RenkArgb = koyu });
        // Column weights 14, 30, 18, 12, 8, 12 and 7 sum to 101, so HIZMET gets 190 × 30 / 101 ≈
        // 56.4 mm; the headings start at 33.5, which is why the header band is 40 mm. Each footer
        // total is a single Metin line that mixes braced fields with labels, at Hiza 2 over X
        // 70–190.
        s.Elemanlar.Add(new RaporEleman { Tur = ElemanTuru.Metin, Bant = RaporBant.Alt, Metin = "Toplam: {TUTAR} {DOVIZ}   İndirim: {INDIRIM}",
            X = 70, Y = 3, W = 120, H = 5.5f, FontPt = 9, Hiza = 2 });
        s.Elemanlar.Add(new RaporEleman { Tur = ElemanTuru.Metin, Bant = RaporBant.Alt, Metin = "NET: {NETTUTAR} {DOVIZ}   ({NETTL} TL)",
            X = 70, Y = 9, W = 120, H = 7, FontPt = 11.5f, Kalin = true, Hiza = 2 });
        // ODEMELER gets a full-width 10 mm Alan box (Y 17–27) above the stamp at 28–33, inside
        // AltBantH 34.
        s.Elemanlar.Add(new RaporEleman { Tur = ElemanTuru.Alan, Bant = RaporBant.Alt, Metin = "ODEMELER",
            X = 0, Y = 17, W = 190, H = 10, FontPt = 8.5f });
        s.Elemanlar.Add(new RaporEleman { Tur = ElemanTuru.Metin, Bant = RaporBant.Alt, Metin = "{#TARIH} {#SAAT}  {#KULLANICI}",
            X = 0, Y = 28, W = 100, H = 5, FontPt = 7.5f, RenkArgb = orta });
        return s;
    }

    /// <summary>
    /// Service form built mostly through the local functions M and Ci. M adds a Metin element from
    /// a band, text, box, size, boldness and Hiza (0 by default); Ci adds a full-width 0.4 rule.
    /// Because M only creates Metin elements, every field is written in braces, such as {UNVANI}.
    /// The header has two 92 mm columns, customer at X 0 and device at X 98, then the request and
    /// fault boxes and the parts table. The footer holds work done, totals and signature captions.
    /// </summary>
    public static RaporSablon VarsayilanServisFormBelge(RaporVeriKaynak kaynak)
    {
        var s = new RaporSablon
        {
            Ad = "Standart Servis Formu Tasarımı",
            Tur = SablonTuru.Liste,
            VeriKaynak = kaynak.Anahtar,
            UstBantH = 92f,
            DetayH = 6.5f,
            AltBantH = 62f,
        };
        // Ci captures w and koyu, so changing them changes every rule; orta is used only by the
        // stamp, which is added directly.
        const float w = 190f;
        int koyu = Color.FromArgb(30, 41, 59).ToArgb();
        int orta = Color.FromArgb(100, 116, 139).ToArgb();

        // Üst bant — başlık + durum
        M(RaporBant.Ust, "SERVİS FORMU", 0, 0, 100, 9, 17, true);
        M(RaporBant.Ust, "Form No: {FORMNO}", 110, 0, 80, 5.5f, 9.5f, true, 2);
        M(RaporBant.Ust, "Tarih: {TARIH} {SAAT}", 110, 5.5f, 80, 5, 8.5f, false, 2);
        M(RaporBant.Ust, "Durum: {DURUM}", 110, 10.5f, 80, 5, 8.5f, true, 2);
        // The rules at 16.5 and 49 split the header into the title block, the customer/device
        // columns and the request/fault boxes.
        Ci(RaporBant.Ust, 16.5f);
        M(RaporBant.Ust, "MÜŞTERİ", 0, 18, 90, 5, 8.5f, true);
        M(RaporBant.Ust, "{UNVANI}", 0, 23, 92, 5, 9, true);
        M(RaporBant.Ust, "{ADRES}", 0, 28, 92, 9, 8, false);
        M(RaporBant.Ust, "Yetkili: {YETKILI}", 0, 37, 92, 5, 8.5f, false);
        M(RaporBant.Ust, "Tel: {CEPTEL}   {EMAIL}", 0, 42, 92, 5, 8.5f, false);

        M(RaporBant.Ust, "CİHAZ / ARAÇ", 98, 18, 92, 5, 8.5f, true);
        M(RaporBant.Ust, "{MARKA} {MODEL}", 98, 23, 92, 5, 9, true);
        M(RaporBant.Ust, "Seri No: {SERINO}   Plaka: {PLAKANO}", 98, 28, 92, 5, 8.5f, false);
        M(RaporBant.Ust, "Şasi: {SASINO}   Motor: {MOTORNO}", 98, 33, 92, 5, 8.5f, false);
        M(RaporBant.Ust, "Km: {KM}   Renk: {RENK}", 98, 38, 92, 5, 8.5f, false);
        M(RaporBant.Ust, "Ek: {EKBILGI}", 98, 43, 92, 5, 8.5f, false);
        Ci(RaporBant.Ust, 49);
        M(RaporBant.Ust, "Müşteri Talebi", 0, 50.5f, 92, 5, 8.5f, true);
        // TALEP and ARIZA get 18 mm boxes (Y 55.5–73.5), the tallest in the header, before the
        // technician line at 74.
        M(RaporBant.Ust, "{TALEP}", 0, 55.5f, 92, 18, 8, false);
        M(RaporBant.Ust, "Tespit Edilen Arıza", 98, 50.5f, 92, 5, 8.5f, true);
        M(RaporBant.Ust, "{ARIZA}", 98, 55.5f, 92, 18, 8, false);
        M(RaporBant.Ust, "Teknisyen: {GOREVLI}", 0, 74, w, 5, 8.5f, false);
        M(RaporBant.Ust, "KULLANILAN PARÇA / İŞÇİLİK", 0, 80, w, 5, 8.5f, true);
        // Column weights 38, 10, 9, 13, 8, 7 and 15 sum to exactly 100, so each unit is 1.9 mm:
        // ADI is 72.2 mm and TUTAR 28.5 mm. The headings at 85.5–90.5 fit UstBantH 92.
        DetayTabloEkle(s, kaynak, sayfaW: w, baslikY: 85.5f,
            ("ADI", 38, false, ""), ("MIKTAR", 10, true, "N2"), ("BIRIM", 9, false, ""),
            ("FIYAT", 13, true, "N2"), ("IND", 8, true, "N2"), ("KDV", 7, true, "N0"), ("TUTAR", 15, true, "N2"));

        // Alt bant — toplamlar + imzalar
        Ci(RaporBant.Alt, 0.6f);
        // The footer puts the ISLEM text box at X 0–120 with a 22 mm height, and the totals grid
        // on the right (labels 122–152, values 152–190).
        M(RaporBant.Alt, "Yapılan İşlemler", 0, 2, 120, 5, 8.5f, true);
        M(RaporBant.Alt, "{ISLEM}", 0, 7, 120, 22, 8, false);
        M(RaporBant.Alt, "Toplam:", 122, 2, 30, 5.5f, 9, false, 2);
        M(RaporBant.Alt, "{TOPLAM}", 152, 2, 38, 5.5f, 9, false, 2);
        M(RaporBant.Alt, "İndirim:", 122, 8, 30, 5.5f, 9, false, 2);
        M(RaporBant.Alt, "{INDIRIM}", 152, 8, 38, 5.5f, 9, false, 2);
        M(RaporBant.Alt, "GENEL TOPLAM:", 122, 14.5f, 30, 7, 10.5f, true, 2);
        M(RaporBant.Alt, "{NETTOPLAM}", 152, 14.5f, 38, 7, 11.5f, true, 2);
        // Signature captions sit in three columns at X 0, 65 and 130; only the first two get a
        // name field and an "İmza" line below.
        M(RaporBant.Alt, "Teslim Eden (Servise)", 0, 34, 60, 5, 8.5f, true);
        M(RaporBant.Alt, "{TESLIMEDEN}", 0, 39, 60, 5, 8.5f, false);
        M(RaporBant.Alt, "Teslim Alan (Servisten)", 65f, 34, 60, 5, 8.5f, true);
        M(RaporBant.Alt, "{TESLIMALAN}", 65f, 39, 60, 5, 8.5f, false);
        M(RaporBant.Alt, "İmza", 0, 48, 60, 5, 8f, false);
        M(RaporBant.Alt, "İmza", 65f, 48, 60, 5, 8f, false);
        M(RaporBant.Alt, "Servis Yetkilisi", 130, 34, 60, 5, 8.5f, true);
        // The stamp is added directly rather than through M because it needs RenkArgb orta, and M
        // sets no colour.
        s.Elemanlar.Add(new RaporEleman { Tur = ElemanTuru.Metin, Bant = RaporBant.Alt, Metin = "{#TARIH} {#SAAT}  {#KULLANICI}",
            X = 0, Y = 56, W = 100, H = 5, FontPt = 7.5f, RenkArgb = orta });

        // The local functions below are declared after the return; C# allows calling them earlier
        // in the method, and they capture s from this scope.
        return s;

        // Elements built here keep RaporEleman's default colour and format; callers pass hiza 2
        // for the top-right entries and the totals.
        void M(RaporBant b, string metin, float x, float y, float g, float h, float pt, bool kalin, int hiza = 0)
            => s.Elemanlar.Add(new RaporEleman { Tur = ElemanTuru.Metin, Bant = b, Metin = metin,
                X = x, Y = y, W = g, H = h, FontPt = pt, Kalin = kalin, Hiza = hiza });
        void Ci(RaporBant b, float y) => s.Elemanlar.Add(new RaporEleman { Tur = ElemanTuru.Cizgi, Bant = b,
            X = 0, Y = y, W = w, H = 0.4f, CizgiKalin = 0.4f, RenkArgb = koyu });
    }

    /// <summary>
    /// Shared header for all four voucher factories. It is parameterised by sayfaW, so it scales
    /// between 190 and 277 mm. The title spans sayfaW − 70, with FISNO and the date in the last 70
    /// mm. Below come the FISHESAP, BELGENO and ACIKLAMA lines and a rule at 27.5. BELGENO is 40%
    /// of the width: 76 mm at 190 and 110.8 mm at 277. Callers put headings at 29.5, so they need
    /// UstBantH ≥ 34.5, and all of them use 36.
    /// </summary>
    private static void DekontUstGovde(RaporSablon s, string baslikMetni, float sayfaW)
    {
        s.Elemanlar.Add(new RaporEleman { Tur = ElemanTuru.Metin, Bant = RaporBant.Ust, Metin = baslikMetni,
            X = 0, Y = 0, W = sayfaW - 70, H = 9, FontPt = 15, Kalin = true });
        s.Elemanlar.Add(new RaporEleman { Tur = ElemanTuru.Alan, Bant = RaporBant.Ust, Metin = "FISNO",
            X = sayfaW - 70, Y = 0, W = 70, H = 5.5f, FontPt = 9.5f, Kalin = true, Hiza = 2 });
        s.Elemanlar.Add(new RaporEleman { Tur = ElemanTuru.Metin, Bant = RaporBant.Ust, Metin = "Tarih: {TARIH}",
            X = sayfaW - 70, Y = 5.5f, W = 70, H = 5, FontPt = 8.5f, Hiza = 2 });
        s.Elemanlar.Add(new RaporEleman { Tur = ElemanTuru.Metin, Bant = RaporBant.Ust, Metin = "Fiş Hesabı: {FISHESAP}",
            X = 0, Y = 11, W = sayfaW, H = 5.5f, FontPt = 9 });
        s.Elemanlar.Add(new RaporEleman { Tur = ElemanTuru.Metin, Bant = RaporBant.Ust, Metin = "Belge No: {BELGENO}",
            X = 0, Y = 16.3f, W = sayfaW * 0.4f, H = 5, FontPt = 8.5f });
        s.Elemanlar.Add(new RaporEleman { Tur = ElemanTuru.Alan, Bant = RaporBant.Ust, Metin = "ACIKLAMA",
            X = 0, Y = 21.3f, W = sayfaW, H = 5, FontPt = 8.5f });
        s.Elemanlar.Add(new RaporEleman { Tur = ElemanTuru.Cizgi, Bant = RaporBant.Ust,
            X = 0, Y = 27.5f, W = sayfaW, H = 0.4f, CizgiKalin = 0.4f, RenkArgb = Color.FromArgb(30, 41, 59).ToArgb() });
    }

    /// <summary>
    /// Shared footer: a rule, GENEL TOPLAM and TOPLAMTUTAR on the right at sayfaW − 90 and sayfaW −
    /// 44, TUTARYAZIYLA in italics on the left, two signature blocks and the stamp. Each signature
    /// block is a rule at Y 21 with its caption at 22, inset 8 mm inside its half page; at 190 mm
    /// the left block spans 8–87 and the right 103–182. The stamp ends at 34, so callers need
    /// AltBantH ≥ 34.
    /// </summary>
    private static void DekontAltGovde(RaporSablon s, float sayfaW, string imzaSol, string imzaSag)
    {
        s.Elemanlar.Add(new RaporEleman { Tur = ElemanTuru.Cizgi, Bant = RaporBant.Alt,
            X = 0, Y = 0.6f, W = sayfaW, H = 0.4f, CizgiKalin = 0.4f, RenkArgb = Color.FromArgb(30, 41, 59).ToArgb() });
        s.Elemanlar.Add(new RaporEleman { Tur = ElemanTuru.Metin, Bant = RaporBant.Alt, Metin = "GENEL TOPLAM:",
            X = sayfaW - 90f, Y = 3, W = 45, H = 7, FontPt = 11.5f, Kalin = true, Hiza = 2 });
        s.Elemanlar.Add(new RaporEleman { Tur = ElemanTuru.Alan, Bant = RaporBant.Alt, Metin = "TOPLAMTUTAR", Format = "N2",
            X = sayfaW - 44f, Y = 3, W = 44, H = 7, FontPt = 11.5f, Kalin = true, Hiza = 2 });
        // TUTARYAZIYLA is sayfaW − 92 wide and stops 2 mm before the total label at sayfaW − 90
        // (98 vs 100 mm at 190).
        s.Elemanlar.Add(new RaporEleman { Tur = ElemanTuru.Alan, Bant = RaporBant.Alt, Metin = "TUTARYAZIYLA",
            X = 0, Y = 3, W = sayfaW - 92, H = 10, FontPt = 8.5f, Italik = true });
        s.Elemanlar.Add(new RaporEleman { Tur = ElemanTuru.Metin, Bant = RaporBant.Alt, Metin = imzaSol,
            X = 8, Y = 22, W = sayfaW / 2 - 16, H = 5, FontPt = 8.5f, Hiza = 1 });
        s.Elemanlar.Add(new RaporEleman { Tur = ElemanTuru.Cizgi, Bant = RaporBant.Alt,
            X = 8, Y = 21, W = sayfaW / 2 - 16, H = 0.3f, CizgiKalin = 0.3f, RenkArgb = Color.FromArgb(148, 163, 184).ToArgb() });
        s.Elemanlar.Add(new RaporEleman { Tur = ElemanTuru.Metin, Bant = RaporBant.Alt, Metin = imzaSag,
            X = sayfaW / 2 + 8, Y = 22, W = sayfaW / 2 - 16, H = 5, FontPt = 8.5f, Hiza = 1 });
        s.Elemanlar.Add(new RaporEleman { Tur = ElemanTuru.Cizgi, Bant = RaporBant.Alt,
            X = sayfaW / 2 + 8, Y = 21, W = sayfaW / 2 - 16, H = 0.3f, CizgiKalin = 0.3f, RenkArgb = Color.FromArgb(148, 163, 184).ToArgb() });
        s.Elemanlar.Add(new RaporEleman { Tur = ElemanTuru.Metin, Bant = RaporBant.Alt, Metin = "{#TARIH} {#SAAT}  {#KULLANICI}",
            X = 0, Y = 29, W = 100, H = 5, FontPt = 7.5f, RenkArgb = Color.FromArgb(100, 116, 139).ToArgb() });
    }

    /// <summary>
    /// Receipt voucher: the shared header and footer around a three-column table. Weights 70, 70
    /// and 30 (sum 170) give HESAP and ACIKLAMA2 190 × 70 / 170 ≈ 78.2 mm each and TUTAR ≈ 33.5 mm.
    /// It differs from the payment voucher only in its title and signature captions.
    /// </summary>
    public static RaporSablon VarsayilanTahsilatDekontu(RaporVeriKaynak kaynak)
    {
        var s = new RaporSablon
        {
            Ad = "Standart Tahsilat Dekontu",
            Tur = SablonTuru.Liste,
            VeriKaynak = kaynak.Anahtar,
            UstBantH = 36f,
            DetayH = 6f,
            AltBantH = 36f,
        };
        const float sayfaW = 190f;
        DekontUstGovde(s, "TAHSİLAT DEKONTU", sayfaW);
        DetayTabloEkle(s, kaynak, sayfaW, baslikY: 29.5f,
            ("HESAP", 70f, false, ""), ("ACIKLAMA2", 70f, false, ""), ("TUTAR", 30f, true, "N2"));
        DekontAltGovde(s, sayfaW, "Teslim Eden", "Teslim Alan / Kasiyer");
        return s;
    }

    /// <summary>
    /// Payment voucher with the same geometry as the receipt voucher; only the title and the two
    /// signature captions differ.
    /// </summary>
    public static RaporSablon VarsayilanTediyeDekontu(RaporVeriKaynak kaynak)
    {
        var s = new RaporSablon
        {
            Ad = "Standart Tediye Dekontu",
            Tur = SablonTuru.Liste,
            VeriKaynak = kaynak.Anahtar,
            UstBantH = 36f,
            DetayH = 6f,
            AltBantH = 36f,
        };
        const float sayfaW = 190f;
        DekontUstGovde(s, "TEDİYE DEKONTU", sayfaW);
        DetayTabloEkle(s, kaynak, sayfaW, baslikY: 29.5f,
            ("HESAP", 70f, false, ""), ("ACIKLAMA2", 70f, false, ""), ("TUTAR", 30f, true, "N2"));
        DekontAltGovde(s, sayfaW, "Ödeyen (Yetkili)", "Teslim Alan");
        return s;
    }

    /// <summary>
    /// Ledger slip with separate BORC and ALACAK columns. The weights 55, 55, 30 and 30 still sum
    /// to 170, so the amount columns keep the ≈ 33.5 mm width that TUTAR has in the vouchers, and
    /// the text columns shrink to ≈ 61.5 mm.
    /// </summary>
    public static RaporSablon VarsayilanMuhasebeFisiBelge(RaporVeriKaynak kaynak)
    {
        var s = new RaporSablon
        {
            Ad = "Standart Muhasebe Fişi",
            Tur = SablonTuru.Liste,
            VeriKaynak = kaynak.Anahtar,
            UstBantH = 36f,
            DetayH = 6f,
            AltBantH = 36f,
        };
        const float sayfaW = 190f;
        DekontUstGovde(s, "MUHASEBE FİŞİ", sayfaW);
        DetayTabloEkle(s, kaynak, sayfaW, baslikY: 29.5f,
            ("HESAP", 55f, false, ""), ("ACIKLAMA2", 55f, false, ""), ("BORC", 30f, true, "N2"), ("ALACAK", 30f, true, "N2"));
        DekontAltGovde(s, sayfaW, "Düzenleyen", "Onaylayan / Yetkili");
        return s;
    }

    /// <summary>
    /// The only landscape template: Yatay is true and sayfaW is 277, which the shared helpers scale
    /// to (a 207 mm title and 122.5 mm signature lines). The weights sum to 186, giving HESAP 277 ×
    /// 40 / 186 ≈ 59.6 mm, DOVIZ ≈ 17.9 mm, KUR ≈ 20.8 mm with N4 (four decimals), and ≈ 29.8 mm
    /// for each amount column.
    /// </summary>
    public static RaporSablon VarsayilanMuhasebeFisiDovizliBelge(RaporVeriKaynak kaynak)
    {
        var s = new RaporSablon
        {
            Ad = "Standart Muhasebe Fişi (Dövizli)",
            Tur = SablonTuru.Liste,
            VeriKaynak = kaynak.Anahtar,
            UstBantH = 36f,
            DetayH = 6f,
            AltBantH = 36f,
            Yatay = true,   // 10+ sütun — A4 yatay
        };
        const float sayfaW = 277f;
        DekontUstGovde(s, "MUHASEBE FİŞİ (DÖVİZLİ)", sayfaW);
        DetayTabloEkle(s, kaynak, sayfaW, baslikY: 29.5f,
            ("HESAP", 40f, false, ""), ("ACIKLAMA2", 40f, false, ""), ("DOVIZ", 12f, false, ""),
            ("KUR", 14f, true, "N4"), ("DBORC", 20f, true, "N2"), ("DALACAK", 20f, true, "N2"),
            ("BORC", 20f, true, "N2"), ("ALACAK", 20f, true, "N2"));
        DekontAltGovde(s, sayfaW, "Düzenleyen", "Onaylayan / Yetkili");
        return s;
    }
}
