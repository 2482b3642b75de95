using ElmeMex.Masaustu.Data;
using ElmeMex.Masaustu.Satis;

namespace ElmeMex.Masaustu.Forms;

public sealed partial class AnaForm
{
    /// <summary>
    /// Menü öğeleri: (modül, ad) EkranYetkiHaritasi'ndaki adlarla aynıdır; her biri açtığı ekranı üretir.
    /// </summary>
    private static readonly Ekran[] Ekranlar =
    [
        // Genel Tanımlar
        new("Genel Tanımlar", "Kullanıcı Tanımları", a => new KullaniciTanimForm("")),
        new("Genel Tanımlar", "Parametreler", a => new ParametrelerForm()),
        new("Genel Tanımlar", "Tanımlar", a => new TanimlarForm()),
        // Satış
        new("Satış", "Perakende Satış", a => new SatisForm()),
        new("Satış", "Fiş Yönetimi", a => new FisYonetimForm()),
        new("Satış", "Satış Dashboard", a => new DashboardForm()),
        new("Satış", "Kasa Teslim", a => ParamServis.Bool("Günlük Kasa Teslim Aktif") ? new KasaTeslimGunlukForm() : new KasaTeslimForm()),
        new("Satış", "Bakiye Yükleme Talepleri", a => new KantinBakiyeTalepListForm()),
        new("Satış", "Terazi PLU Dosyası", a => new TeraziPluForm()),
        new("Satış", "Barkod Hazırla", a => new BarkodHazirlaForm()),
        new("Satış", "TUS Yönetim", a => new TusYonetimForm()),
        new("Satış", "Döviz Kuru", a => new DovizKuruForm()),
        // Muhasebe, Stok
        new("Satış", "Stok Fiyat", _ => new StokFiyatlandirmaForm()),
        new("Muhasebe", "Stok Fiyat", _ => new StokFiyatlandirmaForm()),
        new("Satış", "Depo Fişleri", _ => new DepoFisListForm()),
        new("Stok", "Depo Fişleri", _ => new DepoFisListForm()),
        new("Üretim", "Depo Fişleri", _ => new DepoFisListForm()),
        new("Satış", "Stok Sayımı", _ => new SayimForm()),
        new("Stok", "Stok Sayımı", _ => new SayimForm()),
        new("Üretim", "Envanter Raporu", _ => new EnvanterRaporForm()),
        new("Muhasebe", "Muhasebe Fişleri", _ => new MuhasebeFisListForm()),
        new("Muhasebe", "Çek Senet Listesi", _ => new CekSenetListForm()),
        new("Muhasebe", "Çek Karnesi", _ => new CekKarneListForm()),
        new("Muhasebe", "Banka Ekstre", _ => new BankaEkstreListForm()),
        new("Muhasebe", "Muhasebe Dashboard", _ => new MuhasebeDashboardForm()),
        new("Muhasebe", "Araç Yükleme Listesi", _ => new AracYuklemeRaporForm()),
        new("Stok", "Cari Stok Anlaşmaları", _ => new StokAnlasmaListForm()),
        new("Muhasebe", "Mutabakat", _ => new MutabakatListForm()),
        new("Satış", "Hesaplar (Cari)", _ => new CariListForm()),
        new("Muhasebe", "Hesaplar (Cari)", _ => new CariListForm()),
        new("Halı Saha", "Hesaplar (Cari)", _ => new CariListForm()),
        new("Teknik Servis", "Hesaplar (Cari)", _ => new CariListForm()),
        new("Emlak İnşaat", "Hesaplar (Cari)", _ => new CariListForm()),
        new("Spa", "Hesaplar (Cari)", _ => new CariListForm()),
        new("Stok", "Cariler", _ => new CariListForm()),
        new("Satış", "Stok Kartı", _ => new StokListForm()),
        new("Muhasebe", "Stok Kartı", _ => new StokListForm()),
        new("Halı Saha", "Stok Kartı", _ => new StokListForm()),
        new("Üretim", "Stok Kartı", _ => new StokListForm()),
        new("Stok", "Stok Kartı", _ => new StokListForm()),
        new("Stok", "Stok Grupları", _ => new StokGrupListForm()),
        new("Satış", "Fatura", _ => new FaturaListForm()),
        new("Muhasebe", "Fatura", _ => new FaturaListForm()),
        new("Stok", "Fatura", _ => new FaturaListForm()),
        new("Teknik Servis", "Fatura", _ => new FaturaListForm()),
        new("Muhasebe", "Teklif", _ => new TeklifListForm()),
        new("Stok", "Teklif", _ => new TeklifListForm()),
        new("Muhasebe", "Sipariş", _ => new SiparisListForm()),
        new("Stok", "Sipariş", _ => new SiparisListForm()),
        new("Üretim", "Siparişler", _ => new SiparisListForm()),
        new("Halı Saha", "Genel Dashboard", _ => new GenelDashboardForm()),
        // Restoran POS
        new("Restoran POS", "Adisyon POS Satış", _ => new RestoranPosForm()),
        new("Restoran POS", "Departman / Salon", _ => new DepartmanListForm()),
        new("Restoran POS", "Masa Tanımları", _ => new MasaListForm()),
        new("Restoran POS", "Masa Planı", _ => new RestoranMasaPlaniForm()),
        new("Restoran POS", "Restoran Dashboard", _ => new RestoranDashboardForm()),
        new("Restoran POS", "Üretim ve Aktarım", _ => new RestoranUretimForm()),
        new("Restoran POS", "Garson / Kasiyer", _ => new GarsonListForm()),
        new("Restoran POS", "Üye / Cari Kartlar", _ => new RestoranCariListForm()),
        new("Restoran POS", "Pos Yazıcı Nokta", _ => new PosYaziciListForm()),
        new("Restoran POS", "Departman Yazıcı", _ => new DepYaziciListForm()),
        new("Restoran POS", "Ürün Ek İlaveler", _ => new EkOzellikListForm()),
        new("Restoran POS", "İndirim Tanımları", _ => new RestoranIndirimListForm()),
        new("Restoran POS", "Menü Grupları", _ => new MenuGrupListForm()),
        new("Restoran POS", "Yiyecek İçecek Menüsü", _ => new MenuUrunListForm()),
        // İnsan Kaynakları
        // Tur Bilet, Rent a Car, Halı Saha, Spa, Emlak İnşaat, İnşaat Proje, Teknik Servis, Üretim
        new("Tur Bilet", "Bölgeler", _ => new TurBolgeListForm()),
        new("Tur Bilet", "Beldeler", _ => new TurBeldeListForm()),
        new("Tur Bilet", "Rehberler", _ => new TurRehberListForm()),
        new("Tur Bilet", "Şoförler", _ => new TurSoforListForm()),
        new("Tur Bilet", "Araçlar", _ => new TurAracListForm()),
        new("Tur Bilet", "Oteller", _ => new TurOtelListForm()),
        new("Tur Bilet", "Tur Programları", _ => new TurProgramListForm()),
        new("Tur Bilet", "Acenteler", _ => new TurAcenteListForm()),
        new("Tur Bilet", "Rezervasyonlar", _ => new TurRezervasyonListForm()),
        new("Rent a Car", "Kiralamalar", _ => new RentCarKiralamaListForm()),
        new("Rent a Car", "Kiralama Ajandası", _ => new RentCarAjandaForm()),
        new("Rent a Car", "Araçlar", _ => new RentCarAracListForm()),
        new("Rent a Car", "Müşteriler", _ => new RentCarMusteriListForm()),
        new("Rent a Car", "Araç Gelir/Gider", _ => new RentCarAracIslemListForm()),
        new("Rent a Car", "Raporlama", _ => new RentCarRaporForm()),
        new("Rent a Car", "Bölgeler", _ => new TurBolgeListForm()),
        new("Rent a Car", "Oteller", _ => new TurOtelListForm()),
        new("Rent a Car", "Şoförler", _ => new TurSoforListForm()),
        new("Halı Saha", "Saha Ajandası", _ => new SahaAjandaForm()),
        new("Halı Saha", "Rezervasyon Listesi", _ => new RezervasyonListForm()),
        new("Halı Saha", "Saha Tanımları", _ => new SahaListForm()),
        new("Halı Saha", "Abonelikler", _ => new SahaAboneListForm()),
        new("Halı Saha", "Saha Raporu", _ => new HaliSahaGunlukRaporForm(DateTime.Today, Ayarlar.Tam("SahaAjandaBaslangicSaat", 8), Ayarlar.Tam("SahaAjandaBitisSaat", 24))),
        new("Spa", "Spa Ajanda", _ => new SpaAjandaForm()),
        new("Spa", "Spa Gelir Analizi", _ => new SpaGelirRaporForm()),
        new("Spa", "Spa Kasa Raporu", _ => new SpaKasaRaporForm()),
        new("Spa", "Spa Komisyon (Prim) Raporu", _ => new SpaPrimRaporForm()),
        new("Spa", "Spa Hizmet Raporu", _ => new SpaHizmetRaporForm()),
        new("Spa", "Hizmetler", _ => new HizmetListForm()),
        new("Spa", "Hizmet Grupları", _ => new HizmetGrupListForm()),
        new("Spa", "Spa Görevlileri", _ => new SpaGorevliListForm()),
        new("Spa", "Spa Mekanları", _ => new SpaMekanListForm()),
        new("Spa", "Oteller", _ => new TurOtelListForm()),
        new("Emlak İnşaat", "Emlak Satış", _ => new EmlakSatisListForm()),
        new("Emlak İnşaat", "Emlak Kiralama", _ => new EmlakKiraListForm()),
        new("Emlak İnşaat", "Satış Görüşmeleri", _ => new EmlakGorusmeListForm()),
        new("Emlak İnşaat", "Emlak Durum Analizi", _ => new EmlakDurumRaporForm()),
        new("Emlak İnşaat", "Proje Blokları", _ => new ProjeBlokListForm()),
        new("Emlak İnşaat", "Proje Emlak Tipleri", _ => new ProjeEmlakTipListForm()),
        new("Emlak İnşaat", "Taşınmaz Türleri", _ => new EmlakTipListForm()),
        new("Emlak İnşaat", "Satış Temsilcileri", _ => new SatisTemsilciListForm()),
        new("İnşaat Proje", "Sözleşmeler", _ => new ProjeSozlesmeListForm()),
        new("İnşaat Proje", "Bölüm Tanımları", _ => new ProjeBolumTanimListForm()),
        new("İnşaat Proje", "Yapılan İş Tanımları", _ => new ProjeIsTanimListForm()),
        new("Teknik Servis", "Servis Formları", _ => new ServisFormListForm()),
        new("Teknik Servis", "Teknik Servis Dashboard", _ => new TeknikServisDashboardForm()),
        new("Teknik Servis", "Servis Durumları", _ => new ServisDurumListForm()),
        new("Teknik Servis", "Servis Görevlileri", _ => new ServisGorevliListForm()),
        new("Teknik Servis", "Hizmet Sözleşmeleri", _ => new SozlesmeListForm()),
        new("Teknik Servis", "Sözleşme Faturaları", _ => new SozlesmeFaturaForm()),
        new("Üretim", "Üretim Reçeteleri", _ => new UretimReceteListForm()),
        new("Üretim", "Üretim Fişleri", _ => new UretimFisListForm()),
        new("Üretim", "Üretim Analizi", _ => new UretimAnalizForm()),
        new("Üretim", "Dönem Sonu Maliyet", _ => new DonemMaliyetRaporForm()),
        new("Üretim", "Satış Kârlılığı", _ => new SatisKarlilikRaporForm()),
    ];

    /// <summary>Oturum açılışında arka planda yapılan işler; hataları açılışı bozmaz.</summary>
    private async void BaslangicIsleri()
    {
        _ = Task.Run(SurumTakipServis.Bildir);
        _ = Task.Run(KurOtomatik.GunlukDene);
        _ = Task.Run(StokOnbellekOtomatik.GunlukDene);
        var surum = await Task.Run(GuncellemeServis.MevcutGuncelleme);
        if (surum != null && !IsDisposed)
        {
            using var d = new Updater.GuncellemeDialog(surum, false);
            d.ShowDialog(this);
        }
    }
}
