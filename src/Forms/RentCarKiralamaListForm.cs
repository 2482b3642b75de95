/*
 * Lists car rentals for a date range chosen in its own filter bar, which replaces the status tabs.
 * Each reload asks RentCarKiralamaServis for the range currently in the two pickers and then
 * filters by plate or customer name. Add and edit open RentCarKiralamaKartForm; delete cancels a
 * rental; the extra actions move it from reserved to rented, open the return dialog, or print the
 * contract. Each action checks the rental's status first and reloads the list after changing it.
 */
using ElmeMex.Masaustu.Data;
using ElmeMex.Masaustu.RentCar;

namespace ElmeMex.Masaustu.Forms;

/// <summary>Kiralamalar listesi: tarih aralığıyla kesişen kiralamalar; teslim et, teslim al, sözleşme yazdır, iptal.</summary>
public sealed class RentCarKiralamaListForm : BaseListForm<RentCarKiralama>
{
    private readonly DateTimePicker _bas = new() { Format = DateTimePickerFormat.Short, Width = 110, Font = new Font("Segoe UI", 10F) };
    private readonly DateTimePicker _bit = new() { Format = DateTimePickerFormat.Short, Width = 110, Font = new Font("Segoe UI", 10F) };

    public RentCarKiralamaListForm()
    {
        // The default range runs from one month before today to one month after.
        _bas.Value = DateTime.Today.AddMonths(-1);
        _bit.Value = DateTime.Today.AddMonths(1);
    }

    protected override string EkranBaslik => "Kiralamalar";
    protected override string AramaIpucu => "Plaka / müşteri ara…";
    protected override bool EkleVar => true;
    protected override bool DuzeltVar => true;
    protected override bool SilVar => true;
    /// <summary>
    /// With no status tabs, rentals of every status within the range are listed together.
    /// </summary>
    protected override bool DurumSekmeleriVar => false;
    protected override string LogKaynak => "RENTCAR_KIRALAMA";
    protected override int LogKayitId(RentCarKiralama k) => k.Id;

    protected override Control UstFiltreBar()
    {
        var wrap = new Panel { Height = 40, Dock = DockStyle.Top, BackColor = UiTema.Panel };
        var akis = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, Padding = new Padding(8, 6, 8, 4) };
        akis.Controls.Add(new Label { Text = "Tarih:", AutoSize = true, Margin = new Padding(0, 6, 4, 0), ForeColor = UiTema.Metin, Font = new Font("Segoe UI", 9.5F, FontStyle.Bold) });
        _bas.Margin = new Padding(0, 2, 6, 0);
        akis.Controls.Add(_bas);
        akis.Controls.Add(new Label { Text = "–", AutoSize = true, Margin = new Padding(0, 6, 6, 0) });
        _bit.Margin = new Padding(0, 2, 10, 0);
        akis.Controls.Add(_bit);
        var getir = new PosButton { Text = "Getir", Renk = UiTema.Vurgu, Size = new Size(90, 28), Font = new Font("Segoe UI", 9.5F, FontStyle.Bold) };
        // The picker values are read only when the list reloads, and this button triggers that
        // reload.
        getir.Click += (_, _) => Yenile();
        akis.Controls.Add(getir);
        wrap.Controls.Add(akis);
        return wrap;
    }

    protected override void KolonlariKur()
    {
        Kol("bas", "Teslim", 11, DataGridViewContentAlignment.MiddleCenter);
        Kol("bit", "Dönüş", 11, DataGridViewContentAlignment.MiddleCenter);
        Kol("plaka", "Plaka", 9);
        Kol("arac", "Araç", 12);
        Kol("musteri", "Müşteri", 15);
        Kol("tel", "Telefon", 10);
        Kol("gun", "Gün", 5, DataGridViewContentAlignment.MiddleRight, "0.#");
        Kol("toplam", "Toplam", 9, DataGridViewContentAlignment.MiddleRight, "N2");
        Kol("kalan", "Kalan", 9, DataGridViewContentAlignment.MiddleRight, "N2");
        Kol("dvz", "Dvz", 4, DataGridViewContentAlignment.MiddleCenter);
        Kol("durum", "Durum", 10, DataGridViewContentAlignment.MiddleCenter);
    }

    protected override IEnumerable<RentCarKiralama> Getir(Common.GridSorgu sorgu)
    {
        // Uses the current picker values; the search text only filters what the service returned.
        var liste = RentCarKiralamaServis.Kiralamalar(_bas.Value, _bit.Value);
        var q = sorgu.Arama.Trim();
        if (q.Length == 0) return liste;
        return liste.Where(k => k.AracPlaka.Contains(q, StringComparison.OrdinalIgnoreCase)
            || k.MusteriAdi.Contains(q, StringComparison.OrdinalIgnoreCase));
    }

    protected override object?[] SatirDegerleri(RentCarKiralama k) =>
    [
        k.BasTarihi.ToString("dd.MM.yyyy HH:mm"), (k.GercekBitTarihi ?? k.BitTarihi).ToString("dd.MM.yyyy HH:mm"),
        k.AracPlaka, k.AracAdi, k.MusteriAdi, k.MusteriTel, k.GunSayisi, k.ToplamTutar, k.Kalan, k.Dvz, k.DurumAdi,
    ];

    /// <summary>
    /// Colours only the status column, and only by its displayed text; any other status keeps the
    /// default colour.
    /// </summary>
    protected override Color? HucreRengi(string kolonAd, string metin) => kolonAd != "durum" ? null : metin switch
    {
        "Aktif (Kirada)" => UiTema.Vurgu,
        "Tamamlandı" => UiTema.Basari,
        _ => null,
    };

    protected override string OzetMetni(IReadOnlyList<RentCarKiralama> k) =>
        $"{k.Count} kiralama — Toplam {k.Sum(x => x.ToplamTutar):N2} / Kalan {k.Sum(x => x.Kalan):N2}";

    protected override IEnumerable<(string, Action<RentCarKiralama>)> EkIslemler =>
    [
        ("Teslim Et (Kirada)", TeslimEt),
        ("Teslim Al", TeslimAl),
        ("Sözleşme Yazdır", SozlesmeYazdir),
    ];

    protected override void YeniEkle()
    {
        using var f = new RentCarKiralamaKartForm(null);
        if (f.ShowDialog(this) == DialogResult.OK) Yenile();
    }

    protected override void Duzenle(RentCarKiralama k)
    {
        using var f = new RentCarKiralamaKartForm(k);
        if (f.ShowDialog(this) == DialogResult.OK) Yenile();
    }

    protected override void SilKaydi(RentCarKiralama k)
    {
        // Only completed rentals are refused here; every other status goes on to the confirmation.
        if (k.Durum == RentCarKiralamaDurum.Tamamlandi) { Bilgi("Teslim alınmış kiralama iptal edilemez."); return; }
        if (!Mesaj.Onay(this, $"\"{k.AracPlaka} — {k.MusteriAdi}\" kiralaması iptal edilsin mi?")) return;
        // The service gets the id and a label built from plate and customer name.
        RentCarKiralamaServis.KiralamaIptal(k.Id, $"{k.AracPlaka} \\ {k.MusteriAdi}");
        Yenile();
    }

    private void TeslimEt(RentCarKiralama k)
    {
        // Only a reserved rental can be handed over; it is moved straight to Aktif without a
        // dialog.
        if (k.Durum != RentCarKiralamaDurum.Rezerve) { Bilgi("Yalnız rezerve durumdaki kiralama teslim edilir."); return; }
        RentCarKiralamaServis.KiralamaDurumGuncelle(k.Id, RentCarKiralamaDurum.Aktif);
        Yenile();
    }

    private void TeslimAl(RentCarKiralama k)
    {
        // Completed, cancelled and blocked rentals are refused; any other status opens the return
        // dialog.
        if (k.Durum is RentCarKiralamaDurum.Tamamlandi or RentCarKiralamaDurum.Iptal or RentCarKiralamaDurum.Blokaj)
        { Bilgi("Bu kiralama teslim alınamaz: " + k.DurumAdi + "."); return; }
        using var f = new RentCarTeslimAlForm(k);
        if (f.ShowDialog(this) == DialogResult.OK) Yenile();
    }

    private void SozlesmeYazdir(RentCarKiralama k)
    {
        // The customer is loaded afresh by id, because the printer needs the full customer record.
        var musteri = RentCarMusteriServis.MusteriGetir(k.MusteriId);
        if (musteri == null) { Bilgi("Kiralamanın müşteri kaydı bulunamadı."); return; }
        // The third argument is passed as null, and the printer name comes from the "FisYazici"
        // setting.
        new RentCarSozlesmeYazdirici(k, musteri, null).Onizle(this, Ayarlar.Al("FisYazici"));
    }
}
