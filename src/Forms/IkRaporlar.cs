/*
 * These are the HR report screens. Each is a list form that declares its grid columns, loads rows,
 * turns each row into cell values and writes a footer summary. The reports are a personnel roster,
 * entry and exit movements within a date range, and seniority with annual leave entitlement. A
 * shared static helper builds the top filter bar controls and supplies text search, day-count
 * formatting and a head count taken from the last movement. In every form, SatirDegerleri must
 * return its values in the exact order the columns are added in KolonlariKur, and conditional
 * columns and values must be added under the same conditions.
 */
using System.Globalization;
using System.Linq;
using ElmeMex.Masaustu.Common;
using ElmeMex.Masaustu.IK;

namespace ElmeMex.Masaustu.Forms;

/// <summary>Raporlara özel üst çubuk parçaları.</summary>
internal static class IkRaporUi
{
    public static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");

    /// <summary>
    /// Turning off wrapping keeps all filter controls on one row of the fixed 46-pixel bar instead
    /// of pushing them onto a second, hidden line.
    /// </summary>
    public static FlowLayoutPanel Bar() => new()
    {
        Dock = DockStyle.Top, Height = 46, Padding = new Padding(8, 6, 8, 0),
        BackColor = UiTema.Panel, WrapContents = false,
    };

    public static DateTimePicker Tarih(DateTime t) => new()
    {
        Format = DateTimePickerFormat.Short, Width = 120, Value = t,
        Margin = new Padding(4, 6, 4, 0), Font = new Font("Segoe UI", 10f),
    };

    /// <summary>
    /// A drop-down-only combo is filled from the given texts. Its initial selection is capped at
    /// the last item, so 5 with three items selects index 2. An empty list yields -1, meaning
    /// nothing is selected.
    /// </summary>
    public static ComboBox Secim(IEnumerable<string> ogeler, int secili, int w = 200)
    {
        var c = new ComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDownList, Width = w,
            Font = new Font("Segoe UI", 10f), Margin = new Padding(6, 6, 0, 0),
        };
        foreach (var o in ogeler) c.Items.Add(o);
        c.SelectedIndex = Math.Min(secili, c.Items.Count - 1);
        return c;
    }

    public static PosButton Getir(Action tikla)
    {
        var b = new PosButton
        {
            Text = "Getir", Renk = UiTema.Vurgu, RenkAlt = UiTema.VurguKoyu,
            Size = new Size(100, 32), Margin = new Padding(10, 3, 0, 0),
            Font = new Font("Segoe UI", 10f, FontStyle.Bold),
        };
        // Forms pass their reload method here, so a click re-runs the report with the current
        // filter values.
        b.Click += (_, _) => tikla();
        return b;
    }

    /// <summary>Satırın arama metninde, büyük/küçük harf ayırmadan arar; arama boşsa listenin tamamı döner.</summary>
    public static IEnumerable<T> Ara<T>(IEnumerable<T> liste, string? arama, Func<T, string> metin)
    {
        // A null or whitespace-only search trims to empty and returns the list unchanged.
        // Otherwise the match is a culture-aware, case-insensitive substring test, so "ali"
        // matches "Ali Veli".
        var q = (arama ?? "").Trim();
        return string.IsNullOrEmpty(q)
            ? liste
            : liste.Where(x => metin(x).Contains(q, StringComparison.CurrentCultureIgnoreCase));
    }

    /// <summary>Gün cinsinden bir süreyi insan diline çevirir: "yıl ay" / "ay".</summary>
    public static string Kidem(int gun)
    {
        // The arithmetic uses 30-day months and 365-day years with integer division. For example,
        // 200 days gives "6 ay", and 400 days gives 400/365 = 1 year and (400%365)/30 = 35/30 = 1
        // month, so "1 yıl 1 ay". A value of 29 gives "0 ay".
        if (gun < 365) return $"{gun / 30} ay";
        return $"{gun / 365} yıl {(gun % 365) / 30} ay";
    }

    /// <summary>O tarih itibarıyla "son giriş/çıkış" hareketine göre halen işyerinde görünüyor mu.</summary>
    public static int CalisanSayisi(ILookup<int, IkHareket> girisCikis, DateTime tarih)
    {
        // Each lookup group holds one person's movements. A person counts only when their latest
        // movement on or before the date is an entry, so people with no movement by then are not
        // counted.
        var n = 0;
        foreach (var g in girisCikis)
        {
            // Only calendar dates are compared with the cutoff. When two movements share the same
            // timestamp, the one with the higher Id is treated as the later one.
            var son = g.Where(h => h.Tarih.Date <= tarih.Date).OrderBy(h => h.Tarih).ThenBy(h => h.Id).LastOrDefault();
            if (son?.Tip == IkSabit.HareketGiris) n++;
        }
        return n;
    }
}

/// <summary>
/// PERSONEL KÜNYE RAPORU: her çalışanın kimlik, görev, giriş–çıkış, sigorta, iletişim ve banka bilgileri tek tabloda.
/// Özel bilgiler ve ücret yalnız yetkisi olana gösterilir.
/// </summary>
public sealed class IkKunyeRaporForm : BaseListForm<IkPersonel>
{
    /// <summary>
    /// The permission snapshot is read once per form instance. Both the column setup and the row
    /// builder check the same flags, which keeps the optional columns and their values in step.
    /// </summary>
    private readonly IkYetki _y = IkYetki.Al();

    protected override string EkranBaslik => "Personel Künye Listesi";
    protected override bool PdfVar => true;
    protected override string AramaIpucu => "Ad, TC, sicil, departman…";

    protected override void KolonlariKur()
    {
        Kol("sicil", "Sicil", 6, DataGridViewContentAlignment.MiddleLeft);
        Kol("tc", "TC Kimlik No", 9, DataGridViewContentAlignment.MiddleLeft);
        Kol("ad", "Adı Soyadı", 14, DataGridViewContentAlignment.MiddleLeft);
        Kol("cins", "Cinsiyet", 5, DataGridViewContentAlignment.MiddleLeft);
        Kol("dt", "Doğum Tarihi", 7, DataGridViewContentAlignment.MiddleCenter);
        Kol("yas", "Yaş", 4, DataGridViewContentAlignment.MiddleRight, "0");
        Kol("dy", "Doğum Yeri", 8, DataGridViewContentAlignment.MiddleLeft, null, null, true);
        Kol("baba", "Baba Adı", 8, DataGridViewContentAlignment.MiddleLeft, null, null, true);
        Kol("ana", "Ana Adı", 8, DataGridViewContentAlignment.MiddleLeft, null, null, true);
        Kol("mh", "Medeni Hali", 7, DataGridViewContentAlignment.MiddleLeft, null, null, true);
        Kol("isy", "SGK İşyeri", 10, DataGridViewContentAlignment.MiddleLeft);
        Kol("sube", "Şube", 9, DataGridViewContentAlignment.MiddleLeft);
        Kol("dep", "Departman", 10, DataGridViewContentAlignment.MiddleLeft);
        Kol("poz", "Pozisyon", 10, DataGridViewContentAlignment.MiddleLeft);
        Kol("mk", "Meslek Kodu", 7, DataGridViewContentAlignment.MiddleLeft, null, null, true);
        Kol("giris", "İşe Giriş", 7, DataGridViewContentAlignment.MiddleCenter);
        Kol("kidem", "Kıdem", 7, DataGridViewContentAlignment.MiddleLeft);
        Kol("cikis", "Çıkış", 7, DataGridViewContentAlignment.MiddleCenter);
        Kol("ckod", "Çıkış Kodu", 5, DataGridViewContentAlignment.MiddleLeft, null, null, true);
        Kol("sig", "Sigorta Türü", 10, DataGridViewContentAlignment.MiddleLeft, null, null, true);
        Kol("cs", "Çalışma Şekli", 8, DataGridViewContentAlignment.MiddleLeft, null, null, true);
        Kol("szl", "Sözleşme", 8, DataGridViewContentAlignment.MiddleLeft, null, null, true);
        Kol("egt", "Eğitim", 8, DataGridViewContentAlignment.MiddleLeft, null, null, true);
        Kol("cep", "Cep Telefonu", 8, DataGridViewContentAlignment.MiddleLeft);
        Kol("mail", "E-posta", 10, DataGridViewContentAlignment.MiddleLeft, null, null, true);
        Kol("il", "İl / İlçe", 9, DataGridViewContentAlignment.MiddleLeft, null, null, true);
        Kol("adres", "Adres", 14, DataGridViewContentAlignment.MiddleLeft, null, null, true);
        Kol("banka", "Banka", 8, DataGridViewContentAlignment.MiddleLeft, null, null, true);
        Kol("iban", "IBAN", 14, DataGridViewContentAlignment.MiddleLeft, null, null, true);
        Kol("bes", "BES", 4, DataGridViewContentAlignment.MiddleCenter, null, null, true);
        // Optional columns go last, in the same order that SatirDegerleri appends them: private
        // data first, then pay.
        if (_y.OzelBilgi)
        {
            Kol("kan", "Kan Grubu", 5, DataGridViewContentAlignment.MiddleLeft, null, null, true);
            Kol("eng", "Engellilik", 7, DataGridViewContentAlignment.MiddleLeft, null, null, true);
        }
        if (_y.UcretGor)
        {
            Kol("ucret", "Ücret", 8, DataGridViewContentAlignment.MiddleRight, "N2");
            Kol("utip", "Ücret Tipi", 7, DataGridViewContentAlignment.MiddleLeft, null, null, true);
        }
    }

    /// <summary>
    /// The status filter and the search text go straight to the service, so no local search step is
    /// applied to this report.
    /// </summary>
    protected override IEnumerable<IkPersonel> Getir(GridSorgu sorgu) =>
        IkServis.Personeller(sorgu.Durum, sorgu.Arama);

    protected override object[] SatirDegerleri(IkPersonel x)
    {
        // A missing age becomes 0 so the numeric "0" format still applies. Province and district
        // are joined with " / " and empty parts are skipped, so "Ankara" with an empty district
        // shows just "Ankara".
        var liste = new List<object?>
        {
            x.SicilNo, x.Tckn, x.AdSoyad, x.Cinsiyet, IkUi.T(x.DogumTarihi), (decimal?)IkSabit.Yas(x.DogumTarihi, DateTime.Today) ?? 0, x.DogumYeri, x.BabaAdi, x.AnaAdi, x.MedeniHal,
            x.IsyeriAdi, x.DepoAdi, x.DepartmanAdi, x.PozisyonAdi, x.MeslekKodu,
            IkUi.T(x.IseGirisTarihi), IkPersonelListForm.KidemMetni(x), IkUi.T(x.CikisTarihi), x.CikisKodu,
            IkSabit.Ad(IkSabit.SigortaTurleri, x.SigortaTuru), IkSabit.Ad(IkSabit.CalismaSekilleri, x.CalismaSekli), IkSabit.Ad(IkSabit.SozlesmeTurleri, x.SozlesmeTuru), x.EgitimDurumu,
            x.CepTel, x.Email, string.Join(" / ", new[] { x.Il, x.Ilce }.Where(s => s.Length > 0)), x.Adres,
            x.Banka, IkSabit.IbanBicim(x.Iban), x.BesKatilim ? "Evet" : "",
        };
        if (_y.OzelBilgi) { liste.Add(x.KanGrubu); liste.Add(x.Engellilik > 0 ? IkSabit.Ad(IkSabit.Engellilik, x.Engellilik) : ""); }
        // Pay type and gross/net text appear only when pay is above zero. Otherwise that cell is
        // blank, but the pay cell still shows the amount.
        if (_y.UcretGor) { liste.Add(x.Ucret); liste.Add(x.Ucret > 0 ? IkSabit.Ad(IkSabit.UcretTipleri, x.UcretTipi) + " " + IkSabit.Ad(IkSabit.BrutNet, x.UcretBrutNet) : ""); }
        return liste.ToArray();
    }

    /// <summary>
    /// The footer counts the rows currently listed.
    /// </summary>
    protected override string OzetMetni(IReadOnlyList<IkPersonel> k) => $"{k.Count} personel";
}

/// <summary>İşe giriş / işten çıkış raporunda tek satır: bir giriş veya bir çıkış hareketi.</summary>
public sealed class IkGirisCikisSatir
{
    public DateTime Tarih;
    public string Islem = "";
    /// <summary>
    /// This is true only for exit movements. The footer counts rely on this flag rather than on the
    /// Islem text.
    /// </summary>
    public bool Cikis;
    public string Sicil = "";
    public string Ad = "";
    public string Departman = "";
    public string Pozisyon = "";
    public string Sube = "";
    public string Isyeri = "";
    public string Detay = "";
    public string Aciklama = "";
}

/// <summary>
/// İŞE GİRİŞ / İŞTEN ÇIKIŞ RAPORU: seçilen tarih aralığındaki giriş ve/veya çıkış hareketleri, personel kartı bilgileriyle birlikte.
/// </summary>
public sealed class IkGirisCikisRaporForm : BaseListForm<IkGirisCikisSatir>
{
    /// <summary>
    /// The date range defaults to January 1 of the current year through today. It is set when the
    /// form is built and read again on each reload.
    /// </summary>
    private readonly DateTimePicker _t1 = IkRaporUi.Tarih(new DateTime(DateTime.Today.Year, 1, 1));
    private readonly DateTimePicker _t2 = IkRaporUi.Tarih(DateTime.Today);
    /// <summary>
    /// Index 0 selects both movement types, 1 selects entries only and 2 selects exits only. The
    /// mapping is applied in Getir.
    /// </summary>
    private readonly ComboBox _tur = IkRaporUi.Secim(new[] { "Giriş ve Çıkışlar", "Yalnız Girişler", "Yalnız Çıkışlar" }, 0, 170);

    protected override string EkranBaslik => "İşe Giriş / İşten Çıkış Raporu";
    protected override bool DurumSekmeleriVar => false;
    protected override bool PdfVar => true;
    /// <summary>
    /// The period label prints the two picker values in their on-screen order. The swap in Getir
    /// only affects the query.
    /// </summary>
    protected override string RaporDonem => $"{_t1.Value:dd.MM.yyyy} - {_t2.Value:dd.MM.yyyy}";

    protected override Control? UstFiltreBar()
    {
        var bar = IkRaporUi.Bar();
        bar.Controls.Add(SpaUi.BarEtiket("Tarih:"));
        bar.Controls.Add(_t1);
        bar.Controls.Add(SpaUi.BarEtiket("—"));
        bar.Controls.Add(_t2);
        bar.Controls.Add(_tur);
        bar.Controls.Add(IkRaporUi.Getir(Yenile));
        return bar;
    }

    protected override void KolonlariKur()
    {
        Kol("t", "Tarih", 8, DataGridViewContentAlignment.MiddleCenter);
        Kol("islem", "İşlem", 8, DataGridViewContentAlignment.MiddleLeft);
        Kol("sicil", "Sicil", 6, DataGridViewContentAlignment.MiddleLeft);
        Kol("ad", "Adı Soyadı", 16, DataGridViewContentAlignment.MiddleLeft);
        Kol("dep", "Departman", 11, DataGridViewContentAlignment.MiddleLeft);
        Kol("poz", "Pozisyon", 11, DataGridViewContentAlignment.MiddleLeft);
        Kol("sube", "Şube", 10, DataGridViewContentAlignment.MiddleLeft);
        Kol("isy", "SGK İşyeri", 10, DataGridViewContentAlignment.MiddleLeft, null, null, true);
        Kol("detay", "Çıkış Kodu / Yer", 18, DataGridViewContentAlignment.MiddleLeft);
        Kol("ack", "Açıklama", 16, DataGridViewContentAlignment.MiddleLeft);
    }

    /// <summary>
    /// Movements in the chosen range and of the chosen types are combined with personnel card data,
    /// sorted by date and then narrowed by the search text.
    /// </summary>
    protected override IEnumerable<IkGirisCikisSatir> Getir(GridSorgu sorgu)
    {
        // Time parts are dropped, and a reversed range is swapped. Picking 10.03 and then 01.02
        // queries 01.02 through 10.03.
        var b = _t1.Value.Date; var c = _t2.Value.Date;
        if (c < b) (b, c) = (c, b);
        // Any selection other than 1 or 2, including -1, asks for both entries and exits.
        int[] tipler = _tur.SelectedIndex == 1 ? new[] { IkSabit.HareketGiris } : _tur.SelectedIndex == 2 ? new[] { IkSabit.HareketCikis } : new[] { IkSabit.HareketGiris, IkSabit.HareketCikis };
        // All personnel are keyed by Id, so a movement whose person is not in this dictionary is
        // dropped by the Where filter below rather than causing a failed lookup.
        var personel = IkServis.TumPersonel().ToDictionary(p => p.Id);
        // The search runs after sorting and looks only at name, registry number and department,
        // not at detail or note text.
        var liste = IkRaporUi.Ara(
            IkServis.Hareketler(0, tipler, b, c).Where(h => personel.ContainsKey(h.PersonelId)).Select(h =>
            {
                var p = personel[h.PersonelId];
                return new IkGirisCikisSatir
                {
                    Tarih = h.Tarih, Islem = h.TipAdi, Cikis = h.Tip == IkSabit.HareketCikis,
                    Sicil = p.SicilNo, Ad = p.AdSoyad, Departman = p.DepartmanAdi, Pozisyon = p.PozisyonAdi,
                    Sube = p.DepoAdi, Isyeri = p.IsyeriAdi,
                    Detay = h.YeniDeger, Aciklama = h.Aciklama,
                };
            }).OrderBy(s => s.Tarih).ToList(),
            sorgu.Arama, s => $"{s.Ad} {s.Sicil} {s.Departman}");
        return liste;
    }

    protected override object[] SatirDegerleri(IkGirisCikisSatir s) =>
        new object[] { s.Tarih.ToString("dd.MM.yyyy"), s.Islem, s.Sicil, s.Ad, s.Departman, s.Pozisyon, s.Sube, s.Isyeri, s.Detay, s.Aciklama };

    /// <summary>
    /// Only the operation column is coloured. Text equal to "İşten Çıkış" is shown in the danger
    /// colour and any other value in green, so the colour depends on the exact movement type name.
    /// </summary>
    protected override Color? HucreRengi(string kolonAd, string metin) => kolonAd == "islem"
        ? (metin == "İşten Çıkış" ? UiTema.Tehlike : Color.FromArgb(22, 163, 74))
        : null;

    /// <summary>
    /// Each row counts as either an entry or an exit by its Cikis flag, so the two numbers add up
    /// to the row count.
    /// </summary>
    protected override string OzetMetni(IReadOnlyList<IkGirisCikisSatir> k) =>
        $"{k.Count(x => !x.Cikis)} giriş  ·  {k.Count(x => x.Cikis)} çıkış";
}

/// <summary>Kıdem raporunda tek satır: kıdem süresi, yaş, yıllık izin hakkı ve sonraki yıldönümü.</summary>
public sealed class IkKidemSatir
{
    public IkPersonel P = null!;
    public DateTime Baslangic;
    public int Yil, Ay, Gun, ToplamGun, IzinHakki, YildonumuKalan;
    public int? Yas;
    public DateTime SonrakiYildonumu;
}

/// <summary>
/// KIDEM VE YILLIK İZİN HAKKI: aktif personelin kıdem başlangıcından (yoksa işe giriş tarihinden) bugüne kıdemi,
/// yaşa ve kıdem yılına göre yıllık izin hakkı ve bir sonraki yıldönümüne kalan gün.
/// </summary>
public sealed class IkKidemRaporForm : BaseListForm<IkKidemSatir>
{
    protected override string EkranBaslik => "Kıdem ve Yıllık İzin Hakkı";
    protected override bool DurumSekmeleriVar => false;
    protected override bool PdfVar => true;

    protected override void KolonlariKur()
    {
        Kol("sicil", "Sicil", 6, DataGridViewContentAlignment.MiddleLeft);
        Kol("ad", "Adı Soyadı", 16, DataGridViewContentAlignment.MiddleLeft);
        Kol("dep", "Departman", 11, DataGridViewContentAlignment.MiddleLeft);
        Kol("sube", "Şube", 10, DataGridViewContentAlignment.MiddleLeft);
        Kol("giris", "İşe Giriş", 8, DataGridViewContentAlignment.MiddleCenter);
        Kol("bas", "Kıdem Başlangıcı", 8, DataGridViewContentAlignment.MiddleCenter);
        Kol("kidem", "Kıdem", 10, DataGridViewContentAlignment.MiddleLeft);
        Kol("gun", "Toplam Gün", 7, DataGridViewContentAlignment.MiddleRight, "N0");
        Kol("yas", "Yaş", 5, DataGridViewContentAlignment.MiddleRight, "0");
        Kol("izin", "Yıllık İzin (iş günü)", 8, DataGridViewContentAlignment.MiddleRight, "0");
        Kol("yd", "Sonraki Yıldönümü", 8, DataGridViewContentAlignment.MiddleCenter);
        Kol("kalan", "Kalan Gün", 6, DataGridViewContentAlignment.MiddleRight, "N0");
    }

    protected override IEnumerable<IkKidemSatir> Getir(GridSorgu sorgu)
    {
        var bugun = DateTime.Today;
        var liste = new List<IkKidemSatir>();
        // Only active personnel are loaded, with no search at the service level. The search text
        // is applied at the end instead.
        foreach (var p in IkServis.Personeller(KayitDurum.Aktif, null))
        {
            // The seniority start falls back to the hire date. A person with neither date is left
            // out of the report.
            if ((p.KidemBaslangic ?? p.IseGirisTarihi) is not { } t0) continue;
            var (yil, ay, gun) = IkSabit.Kidem(t0, bugun);
            var yas = IkSabit.Yas(p.DogumTarihi, bugun);
            // For example, a start of 15.06.2018 and a today of 01.03.2024 give 5 whole years if
            // Kidem returns 5. The next anniversary is then 15.06.2024, and YildonumuKalan is the
            // number of days until that date.
            var yd = t0.AddYears(yil + 1);                                 // bir sonraki kıdem yıldönümü
            liste.Add(new IkKidemSatir
            {
                P = p, Baslangic = t0, Yil = yil, Ay = ay, Gun = gun, ToplamGun = (int)(bugun - t0.Date).TotalDays,
                Yas = yas, IzinHakki = IkSabit.YillikIzinHakki(yil, yas),
                SonrakiYildonumu = yd, YildonumuKalan = (int)(yd - bugun).TotalDays,
            });
        }
        // The longest service comes first. The search text covers name, registry number and
        // department.
        return IkRaporUi.Ara(liste.OrderByDescending(s => s.ToplamGun), sorgu.Arama, s => $"{s.P.AdSoyad} {s.P.SicilNo} {s.P.DepartmanAdi}");
    }

    /// <summary>
    /// Values follow the column order. Numbers are given as decimals so the N0 and 0 formats apply,
    /// and a missing age is shown as 0.
    /// </summary>
    protected override object[] SatirDegerleri(IkKidemSatir s) =>
        new object[]
        {
            s.P.SicilNo, s.P.AdSoyad, s.P.DepartmanAdi, s.P.DepoAdi, IkUi.T(s.P.IseGirisTarihi), IkUi.T(s.Baslangic),
            $"{s.Yil} yıl {s.Ay} ay {s.Gun} gün", (decimal)s.ToplamGun, (decimal?)s.Yas ?? 0, (decimal)s.IzinHakki, s.SonrakiYildonumu.ToString("dd.MM.yyyy"), (decimal)s.YildonumuKalan,
        };

    /// <summary>
    /// The empty case is handled first because Average throws on an empty sequence. The average day
    /// count is truncated to an int and then formatted. For example, 800 days gives 800/365 = 2
    /// years and 70/30 = 2 months, shown as "2 yıl 2 ay".
    /// </summary>
    protected override string OzetMetni(IReadOnlyList<IkKidemSatir> k) =>
        k.Count == 0 ? "0 personel" : $"{k.Count} personel  ·  ortalama kıdem {IkRaporUi.Kidem((int)k.Average(x => x.ToplamGun))}";
}

/// <summary>Dağılımlarda tek satırlık özet: kaç kişi, oranı, ortalama yaş / kıdem.</summary>
public sealed class IkDagilimSatir
{
    public string Grup = "";
    public int Sayi, Kadin, Erkek;
    public decimal Oran;
    public decimal OrtYas, OrtKidemYil;
}
