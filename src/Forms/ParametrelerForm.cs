/*
 * Builds a fixed-size dialog that shows every entry of the static definition table as one editor
 * row, spreads those rows over five tabs, and writes all edited values back in a single pass when
 * the user saves. Each definition's type string chooses the editor control, how its current value
 * is read, and how that control is turned back into a stored string. The Yerel flag chooses the
 * store: the machine's local settings through Ayarlar, or the server parameter store through
 * ParamServis, which also takes the section name. The _kontrol dictionary is filled while the rows
 * are built and is keyed by definition key; it is the only link between the layout code and
 * Kaydet. The two program-date rows and the theme button act at once, outside Kaydet, and the
 * device test saves first and then probes the fiscal device.
 */
using System.Drawing.Printing;
using ElmeMex.Masaustu.Data;
using ElmeMex.Masaustu.Ecr;

namespace ElmeMex.Masaustu.Forms;

/// <summary>Parametreler ekranı: üst bar + sekmeler. Parametreler bölümlerine göre Satış / Restoran POS /
/// Halı Saha / Muhasebe / Genel sekmelerine dağıtılır. PARAMETRE (DB) parametreleri sunucuda kalır;
/// TEK MAKİNELİK ayarlar (Yerel=true) bu makinenin yerel ayar dosyasına yazılır.</summary>
public sealed class ParametrelerForm : Form
{
    /// <summary>Bir parametre satırı.</summary>
    private sealed record Tanim(string Section, string Key, string Tip, string Aciklama, bool Yerel = false, string? Etiket = null,
        bool VarsayilanAcik = false);

    /// <summary>
    /// Each entry is read twice: once when the rows are built and once when Kaydet saves. Section
    /// picks the tab (through TabIcin), the heading inside that tab, and the section passed to
    /// ParamServis.Kaydet. Key is the storage key and also the _kontrol key. Tip picks the editor.
    /// Yerel sends the value to local settings instead of the server. Etiket replaces Key as the
    /// visible label. VarsayilanAcik is the default only for server-side bools, because local bools
    /// are read through BaslangicMetin instead. Array order is the on-screen order within each tab.
    /// </summary>
    private static readonly Tanim[] Tanimlar =
    {
        new("Satış", "F2 Nakit Direkt Kapat", "bool", "Modal açmadan tam tutarı nakit kapatır."),
        new("Satış", "F2 Hızlı Döviz Tahsilat", "bool", "F2 Nakit basılınca ödeme modalı yerine döviz kurlarını (Doviz/Tutar/Kur) listeleyen küçük bir pencere açılır; yön tuşlarıyla seçip Enter/Kaydet ile tam tutar o dövizden tahsil edilip fiş direkt kapanır. \"F2 Nakit Direkt Kapat\"tan önce devreye girer; Geri/Esc ile vazgeçilirse normal akışa döner."),
        new("Satış", "F3 Kart Direkt Kapat", "bool", "Modal açmadan tam tutarı kredi kartıyla kapatır."),
        new("Satış", "Satış Beklet Çağır", "bool", "AÇIKKEN (varsayılan) satış ekranında F11 Beklet ve F6 Çağır butonları/kısayolları çalışır. KAPALIYKEN bu iki buton gizlenir ve kısayolları devre dışı kalır; daha önce bekletilmiş fişler silinmez.", VarsayilanAcik: true),
        new("Satış", "BekletFisCikti", "bool", "AÇIKKEN F11 Beklet yapıldığında bekletilen sepetin ürünlü fişi (\"BEKLETİLEN FİŞ — ÖDENMEDİ\") fiş yazıcısına basılır.", Yerel: true, Etiket: "Beklet İşleminde Fiş Çıktısı Verilsin"),
        new("Satış", "BekletQrFis", "bool", "AÇIKKEN F11 Beklet yapıldığında fiş numarasıyla QR kod (ör. B452884) basılır. Müşteri bu fişi kasaya götürür; kasada barkod alanında okutulunca bekletilen fiş sepete eklenir.", Yerel: true, Etiket: "Beklet İşleminde QR Fiş Verilsin"),
        new("Satış", "İndirim Limiti %", "sayi", "Maksimum indirim sınırı (0 = limitsiz)."),
        new("Satış", "Barkod Yoksa Yeni Stok Sor", "bool", "Okutulan barkod bulunamazsa yeni stok kartı açmayı önerir."),
        new("Satış", "Açık Hesap Bakiye Göster", "bool", "Ödeme ekranında Açık Hesap'tan cari seçilince, o carinin GÜNCEL bakiyesi (Borçlu/Alacaklı) cari adının yanında gösterilir."),
        new("Satış", "Barkod Artı İle Miktar", "bool", "Barkod kutusuna sayı yazıp + basıldığı AN seçili (yoksa son) satırın miktarı o değer olur — \"150*\" anında fiyat davranışının miktar karşılığı. Kapalıyken 10+ yazıp Enter yolu yine çalışır."),
        new("Satış", "Barkod Boşken Enter Miktar Artır", "bool", "Barkod kutusu BOŞKEN Enter'a basılınca seçili (yoksa son eklenen) satırın miktarı 1 artırılır — art arda Enter aynı ürünü çoğaltmak için kullanılabilir."),
        new("Satış", "Okutulan Her Ürün Ayrı Satır", "bool", "Açıkken aynı ürün tekrar okutulduğunda (ya da tuştan/aramadan eklendiğinde) mevcut satırın miktarı artmaz, her ekleme sepette ayrı bir satır olur. Kapalıyken aynı barkod ve fiyattaki ürün tek satırda toplanır."),
        new("Satış", "TusYerineStokGrup", "bool", "AÇIKKEN satış ekranının sağındaki HIZLI ÜRÜNLER (TUS) paneli yerine STOK GRUPLARI ve seçilen gruptaki ürünler (en çok 100, üstteki arama kutusuyla daraltılabilir) gösterilir. Tuş grubu/tuşu hiç tanımlamayan müşteriler için — TUS Yönetim ekranına ihtiyaç kalmaz."),
        new("Satış", "Program Tarihini Kullan", "bool", "AÇIKKEN satış fişlerine (TUKETIMFIS.TARIH) sistem tarihi yerine İşlemler → Gün Sonu'ndan yönetilen PROGRAM tarihi (PTARIH, bu firma/şubeye özel) yazılır — gerçek saat (SAAT kolonu) ve kayıt zaman damgası (GERCEKTARIH) etkilenmez, yalnız fişin ait olduğu iş günü değişir. KAPALIYKEN (varsayılan) her zaman sistem tarihi kullanılır. Restoran POS'u AYRI etkiler — bkz. Restoran POS sekmesindeki \"Restoran Program Tarihini Kullan\"."),
        new("Satış", "Gün Sonu Ürün Analizi", "bool", "AÇIKKEN Gün Sonu Raporu'nda (ekran + yazdırma) \"Ürün Bazında\" miktar/tutar bölümü de gösterilir — her satılan ürün ayrı satır olduğundan raporu uzatır. KAPALIYKEN (varsayılan) bu bölüm hem ekranda hem çıktıda atlanır."),
        new("Satış", "Sipariş Fişi Yazdırılsın", "bool", "AÇIKKEN F2 Kaydet ile satış tamamlanınca, stok kartında \"Sipariş Fişi Yazdır\" işaretli ürünler için sepetten ayrıca bir SİPARİŞ FİŞİ \"Sipariş Fişi Yazıcısı\"na (Yazıcı bölümü) basılır — ECR/mali fiş akışı DEĞİŞMEZ, bu ek bir çıktıdır. KAPALIYKEN (varsayılan) hiçbir ek fiş basılmaz."),
        new("Satış", "Kantin Kart Okutma Modu", "bool", "AÇIKKEN Perakende Satış ekranında F8 tuşu fiyat kademesi yerine bir öğrenci/üye kartı okutma penceresi açar (CARIKART — Üye/Cari Kartlar ekranından tanımlanır); kart bulunup \"Satışa Başla\" denince sepete geçilir ve F4 \"Hesaba İşle\"ye döner — basılınca OdemeForm açılmadan sepetin tamamı doğrudan o öğrencinin velisine (Muhasebe Hesabı) açık hesap işlenir, harcama ayrıca öğrenci bazında (CARIKART.KLIMITI + Günlük/Haftalık/Aylık Limit) izlenir. KAPALIYKEN (varsayılan) F8/F4 eskisi gibi (fiyat kademesi / Parçalı ödeme) çalışır."),
        new("Satış", "Günlük Kasa Teslim Aktif", "bool", "AÇIKKEN Ana Menü'deki \"Kasa Teslim\" kutucuğu, Anlık Kasa Teslim yerine GÜNLÜK Kasa Teslim ekranını açar — Delphi Nova Cloud'daki \"Günlük Kasa Teslim\" ekranının birebir karşılığı: seçilen günün kasiyer bazlı satışı (Nakit/Kredi Kartı/Cari) legacy PRL_MARKETKASAISLE3 ile hazırlanır, Nakit/K.Kartı Alınan girilip Kasa Teslim Kaydet ile KASATESLIM tablosuna yazılır. KAPALIYKEN (varsayılan) mevcut Anlık Kasa Teslim ekranı açılmaya devam eder."),
        new("Maliyet", "Maliyet Yöntemi", "maliyet", "Stok maliyetinin hesaplanma yöntemi — Envanter, Dönem Sonu Maliyet ve Satış Kârlılığı raporları ile stok kartındaki Maliyet buna göre hesaplanır. Son Alış: her çıkış son alış fiyatıyla değerlenir (eski davranış). Ağırlıklı Ortalama: her girişte ortalama maliyet yeniden hesaplanır, çıkışlar ortalamadan değerlenir. FIFO: ilk giren ilk çıkar — çıkışlar en eski alış katmanından düşülür, kalan stok son alışlarla değerlenir. Maliyet firma genelinde hesaplanır (depolar arası transfer maliyeti etkilemez). Yöntem dönem başında değiştirilmelidir; değişince tüm maliyetler yeniden hesaplanır."),
        new("Teknik Servis", "Toplu sözleşme fatura Kdv oranı", "sayi", "Sözleşme Faturaları ekranında toplu kesilen faturaların KDV oranı (%). Boş = %20. Sözleşme \"KDV dahil\" ise bedel bu orana göre KDV hariç fiyata çevrilir."),
        new("Emlak", "Komisyon Reel net Rakam üstünden hesaplansın 0  BRUT*0.85-REEL Hesaplansın", "bool", "AÇIKKEN (varsayılan) Emlak Satış'ta komisyon oranından tutar: Net Fiyat − Liste Fiyatı × (100 − oran) / 100. KAPALIYKEN: Net Fiyat × oran / 100.", Etiket: "Komisyon liste fiyatı üstünden hesaplansın", VarsayilanAcik: true),
        new("Emlak", "Varsayılan kendi mülkümüz işaretli gelsin", "bool", "AÇIKKEN yeni Emlak Satış sözleşmesinde \"Kendi Dairemiz (340 Hesaplara göre)\" işaretli gelir."),
        new("Emlak", "Entegrasyon fiş farkının yazılacağı HESAPID", "hesap", "Emlak Satış muhasebe entegrasyonunda borç ve alacak eşit çıkmazsa farkın (\"SATIŞ FARKI\") yazılacağı hesap. Seçilmezse fark satırı yazılmaz.", Etiket: "Entegrasyon fiş farkı hesabı"),
        new("Emlak", "Genel Emlak Analiz Komisyon Gider Hesabı", "metin", "Emlak Durum Analizi'nde \"Ödenen Komisyon\" kolonunun okunduğu komisyon gider hesap KODU (varsayılan 653.01).", Etiket: "Emlak analiz komisyon gider hesap kodu"),
        new("Spa", "SPA Satış Dovizi", "metin", "Spa Ajanda → Ödeme Al ekranında satış toplamının ve alınan tutarın gösterildiği döviz (TL, EURO, USD, GBP, RUB). Boş = TL.", Etiket: "Spa satış dövizi"),
        new("Stok", "Stok çıkış işlemlerinde bakiye kontrol et", "bool", "AÇIKKEN Satış Faturası girerken her stok satırında seçili deponun güncel stok bakiyesi (\"Depo Bakiye\" kolonu) gösterilir; satırdaki miktar bakiyeden fazlaysa kırmızı yazılır (kayıt engellenmez). Depo değiştirilince bakiyeler yenilenir. KAPALIYKEN (varsayılan) kolon görünmez ve bakiye sorgusu yapılmaz."),
        new("Stok", "Satış Fiyatı Değişince Barkod Sor", "bool", "AÇIKKEN Stok Kartı'nda (düzeltmede) Satış Fiyat 1 değiştirilip Kaydet'e basılınca \"Barkod/etiket hazırlansın mı?\" diye sorulur; Evet denirse o ürün 1 adet doğrudan Barkod Hazırla kuyruğuna eklenmiş olarak ekran açılır. KAPALIYKEN (varsayılan) hiç sorulmaz."),
        new("Stok", "Stokları Otomatik Yerele Aktar", "bool", "AÇIKKEN satış ekranının offline modunda kullanılan yerel stok önbelleği (fiyat/döviz dahil) + TUS grupları/butonları + TUS ürünlerinin görselleri her gün ilk girişte otomatik tazelenir — sunucuyu tek seferde meşgul etmemek için stok kısmı 500'erli sayfalar halinde, aralarında birkaç saniye bekleyerek arka planda çalışır (~3 dakikada tamamlanır). KAPALIYKEN (varsayılan) yalnız Servis → \"Stokları Yerele İndir\" ile elle tetiklenir."),
        new("Restoran POS", "Siparişler Yazdırılsın", "bool", "AÇIKKEN Restoran POS'ta \"Kaydet\" (Sipariş Kaydet) ve \"Bekleyenleri Gönder\" tıklanınca yeni/serbest kalan sipariş satırları GERÇEKTEN mutfak/bar yazıcısına basılır (ürün kartındaki 1./2. Sipariş Yazıcısı, yoksa salonun Departman Yazıcısı). KAPALIYKEN (varsayılan) yalnız \"gönderildi\" işaretlenir, fiziksel baskı yapılmaz. MAKİNEYE ÖZELDİR — yalnız o an açık olduğunuz bilgisayarı etkiler; sipariş yazıcısına GERÇEKTEN bağlı terminalde açın, diğerlerinde kapalı bırakın.", Yerel: true),
        new("Restoran POS", "RestoranTaranacakDepartmanlar", "metin", "Web/mobilden (pos.cyvodor.com) girilen sipariş ve adisyonların otomatik arka plan taramasının bu bilgisayarda hangi departman/salonlarla sınırlı olacağını belirler — Departman/Salon Tanımları ekranındaki KODU değerlerini virgülle yazın (ör. \"10,11,12,13\"). BOŞ (varsayılan) = TÜM departmanlar taranır. Kasiyerin masaüstünde elle girdiği siparişleri ETKİLEMEZ (onlar zaten anında basılır). Birden fazla yazıcılı terminal varsa her biri kendi salonlarının kodlarını yazıp web taramasını paylaşabilir.", Yerel: true, Etiket: "Taranacak Departmanlar (Kodu)"),
        new("Restoran POS", "Çıktılar Önizlemeli Basılsın", "bool", "AÇIKKEN \"Adisyon Yaz\" ve mutfağa/bara gönderilen sipariş fişleri yazıcıya basılmadan önce ÖNİZLEME penceresinde açılır — gerçek bir yazıcı olmadan şablon tasarımını/çıktıyı görmek için. KAPALIYKEN (varsayılan) ikisi de doğrudan hedef yazıcıya basılır."),
        new("Restoran POS", "Masa Planı Görünümü", "bool", "AÇIKKEN Adisyon POS Satış ekranındaki masa alanı sabit ızgara yerine \"Masa Planı Tasarım\"da çizilen masaları (gerçek konum+şekilleriyle) gösterir. KAPALIYKEN (varsayılan) mevcut sabit ızgara kalır."),
        new("Restoran POS", "Restoran Program Tarihini Kullan", "bool", "AÇIKKEN Restoran POS adisyonlarına (ADISYON.TARIH) sistem tarihi yerine Restoran POS → Gün Sonu'ndan yönetilen kendi PROGRAM tarihi (RESTORAN_PTARIH, bu firma/şubeye özel, market'in Program Tarihi'nden BAĞIMSIZ) yazılır — gerçek açılış saati (ASAATI) etkilenmez, yalnız adisyonun ait olduğu iş günü değişir. KAPALIYKEN (varsayılan) her zaman sistem tarihi kullanılır."),
        new("Restoran POS", "MusteriEkranRestoran", "bool", "Çift monitörlü kasada İKİNCİ EKRANDA müşteriye sipariş satırları + kalan tutar + döviz karşılıkları gösterilir; hesap kapanınca teşekkür mesajı. Restoran POS sekmesi yeniden açılınca uygulanır.", Yerel: true, Etiket: "Restoran POS İkinci Ekran (Müşteri)"),
        new("Restoran POS", "RestoranPosTamEkran", "bool", "Adisyon POS Satış ekranı sekme yerine kenarlıksız TAM EKRAN pencere açılır (görev çubuğu dahil kaplar — düşük çözünürlüklü kasalarda önerilir). Kapatma: üst bardaki Kapat ya da Ctrl+W.", Yerel: true, Etiket: "Restoran POS Tam Ekran"),
        new("Restoran POS", "Garson Şifre Sor", "bool", "AÇIKKEN (varsayılan) Restoran POS her açılışında isim+PIN (Garson/Kasiyer Girişi) zorunlu sorulur. KAPALIYKEN bu sorulmaz — CyvoDor'a giren kullanıcının Kullanıcı Tanımları'ndaki \"Rest. Garson\" eşlemesiyle OTOMATİK giriş yapılır (eşleme yoksa yine isim+PIN sorulur, ekran kilitli kalmaz). Her iki durumda da \"Kilitle\" ile garson değiştirmek için isim+PIN HER ZAMAN sorulur.", VarsayilanAcik: true),
        new("Restoran POS", "RestoranAdisyonYazMasalaraDon", "bool", "AÇIKKEN \"Adisyon Yaz\" ile hesap fişi basıldıktan sonra otomatik olarak masa listesine dönülür. KAPALIYKEN (varsayılan) masa içinde kalınır. Yazdırma hata verirse her iki durumda da masada kalınır.", Yerel: true, Etiket: "Adisyon Yaz Sonrası Masalara Dön"),
        new("Restoran POS", "RestoranGonderilenSatirSil", "bool", "AÇIKKEN bu bilgisayarda mutfağa/bara gönderilmiş (sipariş verilmiş) satırlar da \"Satır Sil\" ile silinebilir. KAPALIYKEN (varsayılan) gönderilmiş satırlar silinemez. Ödemesi alınmış satırlar her iki durumda da silinemez.", Yerel: true, Etiket: "Sipariş Verilen Satır Silinebilir"),
        new("Restoran POS", "RestoranOtoKilitSn", "sayi", "Restoran POS masa listesinde bu kadar SANİYE hiç dokunulmazsa (klavye/fare/ekran) ekran otomatik kilitlenir; açmak için ekrana dokunup garson isim+PIN girilir. 0 ya da boş = otomatik kilitlenmez (ör. 90 = 90 saniye). Masa içindeyken veya açık bir pencere varken kilitlenmez. MAKİNEYE ÖZELDİR, kaydedince hemen geçerli olur.", Yerel: true, Etiket: "Masa Listesinde Otomatik Kilit (sn)"),
        new("Restoran POS", "Adisyon Kişi Seçimi Gözüksün", "bool", "AÇIKKEN Restoran POS sipariş ekranında sepetin üstünde 1-10 KİŞİ (koltuk) tuşları görünür; seçilen kişi numarası eklenen ürünlere yazılır (Kişiye Göre ödeme için). KAPALIYKEN (varsayılan) bu bar gizlenir, sepete yer açılır. Restoran POS sekmesi yeniden açılınca uygulanır."),
        new("Restoran POS", "Rezervasyon Oturma Süresi (dk)", "sayi", "Yeni rezervasyonda varsayılan oturma süresi (dakika) — masa bu süre boyunca başka rezervasyona verilmez. Rezervasyon kartında her kayıt için ayrıca değiştirilebilir. Boş = 120 dk."),
        new("Restoran POS", "Rezervasyon Masa Rezerve Gösterimi (dk)", "sayi", "Rezervasyon saatinden bu kadar dakika ÖNCE masa, POS masa ekranında müşteri adı + saatle \"Rezerve\" görünür; masaya dokununca \"Masaya Oturt\" sorulur. Boş = 60 dk."),
        new("Restoran POS", "Rezervasyon Gelmedi Toleransı (dk)", "sayi", "Rezervasyon saatinin üzerinden bu kadar dakika geçip müşteri gelmediyse rezervasyon \"Gecikti\" (kırmızı) görünür ve masa POS'ta serbest kalır. Boş = 30 dk."),
        new("Cari", "DekontKarsiHesap", "hesap", "Borç/Alacak Dekontu girişinde karşı hesap otomatik olarak burada seçilen hesapla açılır (formdaki \"Seç…\" ile yine değiştirilebilir; ✕ = otomatik gelmesin).", Yerel: true, Etiket: "Dekont Karşı Hesabı"),
        new("Cari", "CariIslemAktarKarsiHesap", "hesap", "Servis → \"Excel'den Cari İşlem Aktarımı\" ekranında Karşı Hesap kutusu otomatik olarak burada seçilen hesapla (genel işlem/devir hesabı) açılır — ekranda \"Seç…\" ile o aktarım oturumuna özel değiştirilebilir.", Yerel: true, Etiket: "Cari İşlem Aktarım Karşı Hesabı"),
        new("Cari", "AcikHesapFisOlustur", "bool", "AÇIKKEN her açık hesap (veresiye) satışında otomatik bir Muhasebe Fişi oluşur: müşteri hesabına BORÇ, satılan ürünün Stok Grubu → \"Satış Hesap Kodu\"na (Tanımlar → Stok Grupları) ALACAK yazılır. O grup için hesap tanımlı değilse aşağıdaki \"Açık Hesap Varsayılan Gelir Hesabı\" kullanılır. KAPALIYKEN (varsayılan) hiçbir otomatik fiş oluşmaz — mevcut davranış."),
        new("Cari", "AcikHesapVarsayilanGelirHesabi", "hesap", "\"Açık Hesap Satışlar İçin Fiş Oluştur\" açıkken, satılan ürünün Stok Grubu'nda \"Satış Hesap Kodu\" TANIMLI DEĞİLSE otomatik fişin ALACAK tarafı bu hesaba yazılır."),
        new("Cari", "Risk Limiti Aşımında Satışı Engelle", "bool", "AÇIKKEN, açık hesap satışında cari hesabın Risk Limiti (Hesap Kartı) aşılıyorsa satışa KESİNLİKLE izin verilmez — kasiyer onayla geçemez, satış iptal olur. KAPALIYKEN (varsayılan) kasiyere uyarı gösterilip \"yine de devam edilsin mi?\" onayı sorulur, Evet derse satış devam eder. Limit tanımsız (0) olan hesaplarda bu parametreden bağımsız kontrol hiç yapılmaz."),
        new("Cari", "FaturaVarsayilanHesap", "hesap", "Fatura İşlemleri → \"Muhasebeleştir\" ile fatura(lar) gerçek Muhasebe Fişi'ne dönüştürülürken, KDV oranı için KDVTANIM'da ya da satırın stok grubu/hesabı TANIMLI DEĞİLSE ilgili tutar bu hesaba yazılır. Boşsa ve tanımsız bir hesapla karşılaşılırsa o fatura muhasebeleştirilmez, sebebi raporlanır."),
        new("Görünüm", "Tema", "tema", "Uygulama renk teması: Açık / Koyu / Kurumsal / Kırmızı. Seçim bu makineye kaydedilir; yeni tema uygulama yeniden başlatılınca uygulanır.", Yerel: true, Etiket: "Tema"),
        new("Görünüm", "SatisGorunum", "gorunum", "Satış ekranı ölçüleri. Otomatik: ekran yüksekliği 860 px altındaysa kompakt. Değişiklik satış sekmesi yeniden açılınca uygulanır.", Yerel: true, Etiket: "Satış Görünümü"),
        new("Görünüm", "SatisTamEkran", "bool", "Satış ekranı sekme yerine kenarlıksız TAM EKRAN pencere açılır (görev çubuğu dahil kaplar — sepete maksimum alan). Kapatma: üst bardaki × ya da Ctrl+W.", Yerel: true, Etiket: "Satış Tam Ekran"),
        new("Görünüm", "SepetSagda", "bool", "Satış ekranında SEPET (barkod, ödeme, numpad) bölümü SAĞDA, hızlı ürünler (TUS) SOLDA gösterilir. Kapalı = sepet solda (varsayılan). Satış sekmesi yeniden açılınca uygulanır.", Yerel: true, Etiket: "Sepet Sağda"),
        new("Görünüm", "SatisToplamYazi", "sayi", "Satış ekranında sepet altındaki GENEL TOPLAM tutarının yazı boyu (punto, 12-40). 0 = otomatik (normal 26, kompakt 17). Satış sekmesi yeniden açılınca uygulanır.", Yerel: true, Etiket: "Genel Toplam Yazı Boyu"),
        new("Görünüm", "SepetYazi", "sayi", "Satış ekranında SEPET satırlarının yazı boyu (punto, 9-18). 0 = otomatik (normal 10,5, kompakt 9,5). Satır yüksekliği yazıyla birlikte büyür — dokunmatikte satır seçimi ve −/+ isabeti de artar. Satış sekmesi yeniden açılınca uygulanır.", Yerel: true, Etiket: "Sepet Yazı Boyu"),
        new("Görünüm", "SatisDovizYazi", "sayi", "Satış ekranında GENEL TOPLAM'ın altındaki DÖVİZLİ TOPLAMLAR (USD/EUR/GBP/RUB karşılıkları) yazı boyu (punto, 8-30). 0 = otomatik (normal 13, kompakt 10,5). Satış sekmesi yeniden açılınca uygulanır.", Yerel: true, Etiket: "Dövizli Toplamlar Yazı Boyu"),
        new("Görünüm", "MusteriDovizYazi", "sayi", "Müşteri ekranındaki (2. monitör) DÖVİZLİ TOPLAMLAR yazı boyu (punto, 8-40). 0 = otomatik (14). Satış sekmesi yeniden açılınca uygulanır.", Yerel: true, Etiket: "Müşteri Ekranı Dövizli Toplamlar Yazı Boyu"),
        new("Görünüm", "TusAdRenk", "renk", "TUS ürün tuşlarında ÜRÜN ADI yazı rengi (✕ = otomatik: beyaz). Satış sekmesi yeniden açılınca uygulanır.", Yerel: true, Etiket: "TUS Ürün Adı Rengi"),
        new("Görünüm", "TusFiyatRenk", "renk", "TUS ürün tuşlarında FİYAT yazı rengi (✕ = otomatik: resimli tuşta sarı, düz tuşta koyu mavi).", Yerel: true, Etiket: "TUS Fiyat Rengi"),
        new("Görünüm", "MusteriEkran", "bool", "Çift monitörlü kasada İKİNCİ EKRANDA müşteriye sepet + toplam + döviz karşılıkları gösterilir; satış bitince teşekkür mesajı. Satış sekmesi yeniden açılınca uygulanır.", Yerel: true, Etiket: "Satış İkinci Ekran (Müşteri)"),
        new("Görünüm", "Müşteri Ekranı Ünvanı", "metin", "Müşteri ekranı başlığında ve teşekkür ekranında görünen market ünvanı (boşsa firma kodu)."),
        new("Görünüm", "Müşteri Ekranı Mesajı", "metin", "Satış tamamlanınca müşteri ekranında gösterilen yazı. Boşsa: Teşekkür Ederiz, Yine Bekleriz..."),
        new("Görünüm", "MusteriEkranLogo", "resim", "Müşteri ekranında (2. monitör) karşılama/teşekkür ekranında ünvanın yerine büyük, satış sırasında üst barın solunda küçük gösterilir. PNG/JPG seçin (şeffaf PNG en iyi sonucu verir). ✕ = logo yok (ünvan yazısı gösterilir). Satış ve Restoran POS ikinci ekranı ORTAK kullanır; MAKİNEYE ÖZELDİR, Satış / Restoran POS sekmesi yeniden açılınca uygulanır.", Yerel: true, Etiket: "Müşteri Ekranı Logosu"),
        new("Görünüm", "MusteriEkranZemin", "renk", "Müşteri ekranında karşılama/teşekkür ekranının ZEMİN rengi ve üst bardaki logo plakasının rengi — logonun arka planıyla aynı renk seçilirse logo zemine kaynaşır. Açık bir renk seçilirse yazılar otomatik koyulaşır. ✕ = otomatik (koyu lacivert zemin, beyaz plaka). Satış / Restoran POS sekmesi yeniden açılınca uygulanır.", Yerel: true, Etiket: "Müşteri Ekranı Zemin Rengi"),
        new("Görünüm", "MusteriEkranLogoBoyut", "sayi", "Müşteri ekranında karşılama/teşekkür ekranındaki LOGONUN büyüklüğü — ekran genişliğinin yüzdesi (20-95). 0 = otomatik (60). Büyüdükçe logo yüksekliği de artar, \"Hoş Geldiniz\" yazısı aşağı kayar. Satış / Restoran POS sekmesi yeniden açılınca uygulanır.", Yerel: true, Etiket: "Müşteri Ekranı Logo Büyüklüğü (%)"),
        new("Donanım", "Yazarkasa Bağlı", "bool", "EFT-POS / Yazarkasa aktif. Açıkken 0/negatif (iade) fiş F2 ile kesilemez."),
        new("Donanım", "Terazi Barkod Aktif", "bool", "Tartılı (terazi) barkod çözümlemesini aç/kapat."),
        new("Donanım", "Terazi Barkod Önekleri", "metin", "Virgülle önekler (örn: 27,28,29)."),
        new("Donanım", "Terazi Barkod Bölen", "sayi", "Miktar böleni (gram→kg = 1000)."),
        new("Terazi (Canlı KG)", "TeraziAktif", "bool", "COM porttan canlı ağırlık okuma (ETERAZI=1 ürünlerde tartım popup'ı).", Yerel: true, Etiket: "Terazi Aktif"),
        new("Terazi (Canlı KG)", "TeraziOnay", "bool", "Terazili ürün sepete alınırken canlı KG / Fiyat / Toplam penceresi açılır ve Tamam beklenir (varsayılan AÇIK). KAPALIYKEN pencere çıkmaz: tuşa basıldığı ANDAKİ ağırlık doğrudan miktar olur; ağırlık okunamazsa (0) elle KG sorulur.", Yerel: true, Etiket: "Tartım Onay Penceresi"),
        new("Terazi (Canlı KG)", "TeraziPort", "metin", "Terazinin bağlı olduğu COM portu (örn: COM3). Makineye özeldir.", Yerel: true, Etiket: "COM Portu"),
        new("Terazi (Canlı KG)", "TeraziBaud", "sayi", "Baud hızı (varsayılan 9600; veri/parite/stop = 8N1).", Yerel: true, Etiket: "Baud Hızı"),
        new("Terazi PLU Dosyası", "TeraziCasProgram", "metin", "CAS terazi programının tam yolu (ör. C:\\CAS\\CL-Works.exe). Terazi PLU Dosyası ekranında Excel dosyası yazıldıktan sonra bu program açılır. Boşsa program açılmaz, yalnız dosya yazılır.", Yerel: true, Etiket: "CAS Program Yolu"),
        new("Terazi PLU Dosyası", "TeraziPluKlasor", "metin", "CAS.xls / CASCL3000.xls dosyalarının yazılacağı klasör. Boşsa (varsayılan) CyvoDor'un kurulu olduğu klasör kullanılır — orada yazma izni yoksa buraya başka bir klasör yazın.", Yerel: true, Etiket: "Dosya Klasörü"),
        new("E-Fatura", "EfaturaTest", "bool", "AÇIKKEN e-fatura gönderim/gelen liste/içeri alma İzibiz TEST portalına gider (efaturatest.izibiz.com.tr — GİB'e gitmez, veritabanına yazmaz). KAPALIYKEN (varsayılan) SUBELER'deki GERÇEK İzibiz kimlik bilgileriyle GİB'e GERÇEK gönderim yapılır — dikkatli kullanın.", Yerel: true, Etiket: "E-Fatura Test Modu"),
        new("E-Fatura", "E-Faturada Cari Bakiye Yazdır", "bool", "AÇIKKEN e-Fatura / e-Arşiv çıktısının Notlar (açıklama) bölümüne carinin FATURA TARİHİ itibarıyla bakiyesi eklenir (ör. \"Cari Bakiye (11.11.2026 itibarıyla): 12.345,67 TL Borç\" — o günün hareketleri ve bu fatura dahil). Önizlemede de görünür. KAPALIYKEN (varsayılan) bakiye yazılmaz."),
        new("Yazıcı", "Fiş Döviz Toplamlı", "bool", "Fiş çıktısında TOPLAM'ın altına USD ve EUR karşılığı + kullanılan kur basılır (kur girilmemiş dövizin satırı çıkmaz)."),
        new("Yazıcı", "Fiş KDV Matrah Dağılımı", "bool", "Fiş çıktısında TOPLAM'ın altına (ödemelerden önce) KDV oranına göre gruplanmış Matrah/Kdv Tutar satırları basılır."),
        new("Yazıcı", "FisMarketAdi", "metin", "Fiş başlığında BÜYÜK basılan market adı (boş = firma kodu).", Yerel: true, Etiket: "Fiş Market Adı"),
        new("Yazıcı", "FisTelefon", "metin", "Fiş başlığının altına \"Tel: …\" olarak basılan telefon numarası (boş = basılmaz).", Yerel: true, Etiket: "Fiş Telefon"),
        new("Yazıcı", "FisAltBilgi", "metin", "Fişin en altına (teşekkür yazısının altına) basılan serbest not (örn. \"Bu belge mali değer taşımaz.\"); boş = basılmaz.", Yerel: true, Etiket: "Fiş Alt Bilgi"),
        new("Yazıcı", "FisDogrudanYazdir", "bool", "Fişi önizleme göstermeden doğrudan yazdırır.", Yerel: true, Etiket: "Fişi Doğrudan Yazdır"),
        new("Yazıcı", "YazdirBaslangicAktif", "bool", "AÇIKKEN Satış ekranındaki \"Yazdır\" çipi HER AÇILIŞTA Aktif başlar — F2/F3 direkt kapatmalar otomatik fiş çıktısı verir. KAPALIYKEN (varsayılan) çip Pasif başlar.", Yerel: true, Etiket: "Yazdır Çipi Aktif Başlasın"),
        new("Yazıcı", "FisYazici", "yazici", "Fiş (termal) yazıcısı. Boş = Windows varsayılan yazıcısı.", Yerel: true, Etiket: "Fiş Yazıcısı"),
        new("Yazıcı", "FisKagitMm", "kagit", "Fiş kağıt genişliği (termal): 58mm=28, 80mm=42 karakter.", Yerel: true, Etiket: "Fiş Kağıt Genişliği"),
        new("Yazıcı", "BarkodYazici", "yazici", "Barkod/etiket yazıcısı (Barkod Hazırla ekranında kullanılacak).", Yerel: true, Etiket: "Barkod Yazıcısı"),
        new("Yazıcı", "SiparisYazici", "yazici", "Stok kartında \"Sipariş Fişi Yazdır\" işaretli ürünler F2 Kaydet'te bu yazıcıya basılır (\"Sipariş Fişi Yazdırılsın\" parametresi de AÇIK olmalı).", Yerel: true, Etiket: "Sipariş Fişi Yazıcısı"),
        new("Yazarkasa", "EcrAktif", "bool", "INPOS yazarkasa entegrasyonu aktif. Satışta fiş cihaza gönderilir.", Yerel: true, Etiket: "Yazarkasa Aktif"),
        new("Yazarkasa", "EcrAppNo", "sayi", "Uygulama no — gmp3.exe eşlemesindeki numarayla AYNI olmalı (CyvoDor uygulama kodu = 60982, test = 1).", Yerel: true, Etiket: "Uygulama No"),
        new("Yazarkasa", "EcrSicil", "metin", "Cihaz sicil no (12 hane).", Yerel: true, Etiket: "Cihaz Sicil No"),
        new("Yazarkasa", "EcrIp", "metin", "Eşlenen IP (boş = 0.0.0.0 tüm arayüzler).", Yerel: true, Etiket: "IP Adresi"),
        new("Yazarkasa", "EcrPort", "sayi", "TCP port (eşlemede belirlenen; varsayılan 4242).", Yerel: true, Etiket: "Port"),
        new("Yazarkasa", "Veresiye ÖKC Fişi", "bool", "TAMAMI açık hesap (veresiye) satışta da cihazda VERESİYE fişi kesilir. Kapalıyken tam veresiye ÖKC'ye gitmez (yalnız cari borç); nakit/kart karışımlı satışlar her zaman gider."),
        new("Yazarkasa", "Pil Kullanım Aktif", "bool", ""),
        new("Döviz", "Kurları Otomatik Al", "bool", "Açıkken her gün ilk girişte TCMB kurları otomatik alınıp kaydedilir (bugüne kur girilmişse dokunulmaz). Kapalıyken kurlar Döviz Kuru ekranından elle girilir ya da \"Kurları Al\" ile aktarılır."),
        new("Halı Saha", "Ajanda Arama Sadece Dönem ve İleri", "bool", "AÇIKKEN Saha Ajandası \"Ara\" yalnız o an gösterilen dönemin başlangıcından itibaren (geçmiş HARİÇ) arar. KAPALIYKEN tüm geçmiş+gelecek taranır.", VarsayilanAcik: true),
    };

    /// <summary>
    /// Shown as the first item in every printer combo. YaziciDeger turns it back into an empty
    /// string on save, so an unset printer is stored as "" and never as this label text.
    /// </summary>
    private const string VarsayilanYaziciEtiket = "(Varsayılan yazıcı)";
    /// <summary>
    /// Maps each definition Key to its editor control; the row builder writes it and Kaydet reads
    /// it. Keys with no entry here are skipped on save, so a definition without a control is never
    /// written.
    /// </summary>
    private readonly Dictionary<string, Control> _kontrol = new();
    /// <summary>
    /// One shared status line. Kaydet, the device test and both program-date buttons all write a
    /// colour and a text to it, and whichever ran last is what stays on screen.
    /// </summary>
    private readonly Label _durum = new();

    public ParametrelerForm()
    {
        Text = "CyvoDor — Parametreler";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterScreen;
        MaximizeBox = false;
        MinimizeBox = false;
        ClientSize = new Size(720, 680);
        BackColor = UiTema.Panel;
        Font = new Font("Segoe UI", 10f);

        // Reloads the server parameters before any row reads them, so the checkboxes and text
        // boxes start from the current stored values.
        ParamServis.Yenile();
        // WinForms docks controls in reverse order of addition. The header (added last) takes the
        // top, the bottom bar comes next, and the tab body added first fills whatever space
        // remains. Changing this order changes which control gets squeezed.
        Controls.Add(Icerik());                                           // dolgu (Fill)
        Controls.Add(AltBar());                                           // alt, sabit
        Controls.Add(Baslik());                                           // üst, sabit

        // Applied last, once every tab and editor control already exists on the form.
        EnterGecis.Uygula(this);
    }

    // ── Üst bar ────────────
    private Panel Baslik() => UiTema.BaslikBar(this, "Parametreler");

    // ── Alt komut şeridi (KAYDET / KAPAT) ───────
    private Panel AltBar()
    {
        // A 60 px strip docked to the bottom. It holds the status label on the left and the three
        // command buttons on the right.
        var bar = new Panel { Dock = DockStyle.Bottom, Height = 60, BackColor = UiTema.Panel, Padding = new Padding(16, 10, 16, 12) };

        // A fixed 200 px left slot, so long messages such as a device test result may not fit in
        // full.
        _durum.Dock = DockStyle.Left;
        _durum.Width = 200;
        _durum.TextAlign = ContentAlignment.MiddleLeft;
        _durum.Font = new Font("Segoe UI", 9.5f, FontStyle.Bold);

        var kaydet = new PosButton { Text = "✓  Kaydet", Renk = UiTema.Basari, RenkAlt = UiTema.BasariKoyu,
            Dock = DockStyle.Right, Width = 170, Font = new Font("Segoe UI", 11f, FontStyle.Bold) };
        // Saving writes every row at once. Nothing on the tabs is stored until this runs.
        kaydet.Click += (_, _) => Kaydet();
        var kapat = new PosButton { Text = "Kapat", Renk = UiTema.GriButon, UstMetin = UiTema.Metin,
            Dock = DockStyle.Right, Width = 110, Margin = new Padding(0, 0, 8, 0) };
        // Closes without saving, so unsaved row edits are lost. Actions that already ran on their
        // own stay in effect: program-date changes, theme changes and copied logo files.
        kapat.Click += (_, _) => Close();
        var yzTest = new PosButton { Text = "Yazarkasa Testi", Renk = UiTema.Vurgu, RenkAlt = UiTema.VurguKoyu,
            Dock = DockStyle.Right, Width = 150, Margin = new Padding(0, 0, 8, 0),
            Font = new Font("Segoe UI", 9.5f, FontStyle.Bold) };
        // The test saves the form first and then probes the device; see YazarkasaTest.
        yzTest.Click += (_, _) => YazarkasaTest();

        // The buttons are all docked Right and laid out in reverse order of addition. Read from
        // the right edge, they appear as Yazarkasa Testi, Kapat, then Kaydet, with the status
        // label filling the left.
        bar.Controls.Add(_durum);
        bar.Controls.Add(kaydet);
        bar.Controls.Add(kapat);
        bar.Controls.Add(yzTest);
        return bar;
    }

    // ── Gövde: sekmeler ─────────
    //
    // Tanimlar bölümlerine (Section) göre Satış/Restoran POS/Halı Saha/Muhasebe/Genel
    // sekmelerine dağıtılır.
    private static readonly string[] TabSirasi = { "Satış", "Restoran POS", "Halı Saha", "Muhasebe", "Genel" };

    /// <summary>Section değerine göre parametrenin hangi sekmede görüneceği.</summary>
    private static string TabIcin(string section) => section switch
    {
        "Satış" or "Stok" => "Satış",
        "Restoran POS" => "Restoran POS",
        "Halı Saha" => "Halı Saha",
        "Döviz" or "Emlak" or "Cari" or "E-Fatura" or "Maliyet" or "Teknik Servis" => "Muhasebe",
        "Spa" => "Satış",
        _ => "Genel",
    };

    /// <summary>
    /// Builds one TabPage per name in TabSirasi, in that fixed order. It hands each tab's share of
    /// the definitions to IcerikDoldur, which draws them into a scrolling panel.
    /// </summary>
    private Control Icerik()
    {
        var tabCtrl = new TabControl { Dock = DockStyle.Fill, Font = new Font("Segoe UI", 9.5f, FontStyle.Bold) };

        // GroupBy keeps the table order inside each group. For example, the Satış tab receives the
        // Satış rows first, then Spa, then Stok, because that is where their first entries fall in
        // Tanimlar.
        var gruplaVeTabla = Tanimlar.GroupBy(d => TabIcin(d.Section)).ToDictionary(g => g.Key, g => g.ToList());
        // Only these five names get a tab. TabIcin maps every section to one of them, with unknown
        // sections going to Genel, so every definition lands on some tab.
        foreach (var tabAdi in TabSirasi)
        {
            // AutoScroll lets a tab with many rows scroll. The rows are placed by absolute
            // Location, and the panel's scroll range grows to cover the lowest one.
            var kok = new Panel { Dock = DockStyle.Fill, AutoScroll = true, Padding = new Padding(16, 10, 16, 10), BackColor = UiTema.Panel };
            var tab = new TabPage(tabAdi) { BackColor = UiTema.Panel };
            tab.Controls.Add(kok);
            tabCtrl.TabPages.Add(tab);

            // Shows a placeholder label when a tab receives no definitions. The current table
            // gives all five tabs at least one entry.
            if (!gruplaVeTabla.TryGetValue(tabAdi, out var listesi) || listesi.Count == 0)
            {
                kok.Controls.Add(new Label { Text = "Bu bölümde henüz parametre yok.", AutoSize = true, ForeColor = UiTema.MetinSoluk, Font = new Font("Segoe UI", 9.5f, FontStyle.Italic), Location = new Point(4, 10) });
                continue;
            }

            // Row layout happens only for tabs that have definitions.
            IcerikDoldur(kok, listesi);
        }
        return tabCtrl;
    }

    /// <summary>
    /// Lays out the rows top-down using a running y cursor. A new section heading adds 36 px. Each
    /// row then takes 22 px for its label and editor, 30 px for a description if it has one, and a
    /// 10 px gap. Trace for a first row with a description: y starts at 6, the heading is drawn at
    /// 14, y becomes 42, the label sits at 42, and y ends at 104.
    /// </summary>
    private void IcerikDoldur(Panel kok, List<Tanim> tanimlar)
    {
        int y = 6;
        // A heading is drawn whenever the section differs from the previous row's. Rows of one
        // section must stay adjacent in Tanimlar, or that section gets a second heading.
        string? sonSection = null;
        foreach (var d in tanimlar)
        {
            // Section (bölüm) başlığı.
            if (d.Section != sonSection)
            {
                sonSection = d.Section;
                // The heading uses the raw section name in invariant upper case and sits 8 px
                // below the cursor.
                kok.Controls.Add(new Label { Text = d.Section.ToUpperInvariant(), AutoSize = true, ForeColor = UiTema.Vurgu,
                    Font = new Font("Segoe UI", 10f, FontStyle.Bold), Location = new Point(2, y + 8) });
                y += 36;
            }

            // The label shows Etiket when it is set, otherwise the key itself. For example,
            // TeraziPort shows "COM Portu", while "Yazarkasa Bağlı" has no Etiket and shows its
            // key.
            kok.Controls.Add(new Label { Text = d.Etiket ?? d.Key, AutoSize = true, ForeColor = UiTema.Metin,
                Font = new Font("Segoe UI", 10f, FontStyle.Bold), Location = new Point(4, y) });

            Control giris;
            if (d.Tip == "bool")
            {
                // Local bools count as on only when the stored text is exactly "1", and the
                // fallback comes from BaslangicMetin. For TeraziOnay, with nothing stored, that
                // fallback is "1", so the box starts checked. Server bools are read by
                // ParamServis.Bool, using VarsayilanAcik as the default.
                bool acik = d.Yerel ? BaslangicMetin(d) == "1" : ParamServis.Bool(d.Key, d.VarsayilanAcik);
                var cb = new CheckBox { Checked = acik, AutoSize = true, Text = "Açık", Location = new Point(430, y),
                    Font = new Font("Segoe UI", 9.5f), ForeColor = UiTema.Metin };
                // Keeps the caption in step with later clicks.
                cb.CheckedChanged += (_, _) => cb.Text = cb.Checked ? "Açık" : "Kapalı";
                // Checked was set in the initializer before the handler was attached, so no event
                // fired. This line sets the starting caption to match.
                cb.Text = cb.Checked ? "Açık" : "Kapalı";
                giris = cb;
            }
            else if (d.Tip == "yazici")
            {
                var cb = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(300, y - 2),
                    Size = new Size(220, 28), Font = new Font("Segoe UI", 9.5f) };
                // Index 0 is always the placeholder, so an empty stored value has a matching item
                // to select.
                cb.Items.Add(VarsayilanYaziciEtiket);
                foreach (string yz in PrinterSettings.InstalledPrinters) cb.Items.Add(yz);
                // Printer names are always read from local settings, whatever the Yerel flag says.
                // Every printer definition in the table is local anyway.
                string mevcut = Ayarlar.Al(d.Key) ?? "";
                // A saved printer that is no longer installed is added back as an item, so it
                // stays selected and is saved back unchanged instead of silently being dropped.
                if (mevcut.Length > 0 && !cb.Items.Contains(mevcut)) cb.Items.Add(mevcut);
                cb.SelectedItem = mevcut.Length > 0 ? mevcut : VarsayilanYaziciEtiket;
                giris = cb;
            }
            else if (d.Tip == "kagit")
            {
                var cb = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(300, y - 2),
                    Size = new Size(220, 28), Font = new Font("Segoe UI", 9.5f),
                    Items = { "58 mm  (28 karakter)", "80 mm  (42 karakter)" } };
                // A missing or non-numeric value falls back to 58.
                int n = int.TryParse(Ayarlar.Al(d.Key), out var v) ? v : 58;
                // Any width of 76 or more selects the 80 mm item, everything else 58 mm. For
                // example, "80" gives index 1, while "58", "70" or an empty value give index 0. On
                // save, Kaydet writes back only "80" or "58".
                cb.SelectedIndex = n >= 76 ? 1 : 0;
                giris = cb;
            }
            else if (d.Tip == "maliyet")
            {
                var cb = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(300, y - 2),
                    Size = new Size(260, 28), Font = new Font("Segoe UI", 9.5f) };
                cb.Items.Add("Son Alış Fiyatı");
                cb.Items.Add("Ağırlıklı Ortalama");
                cb.Items.Add("FIFO (İlk Giren İlk Çıkar)");
                // The server value is trimmed and upper-cased before matching, so " fifo " selects
                // FIFO. Any other text, including an empty value, selects Son Alış, which Kaydet
                // then stores as "SONALIS".
                cb.SelectedIndex = ParamServis.Metin(d.Key).Trim().ToUpperInvariant() switch { "ORTALAMA" => 1, "FIFO" => 2, _ => 0 };
                giris = cb;
            }
            else if (d.Tip == "gorunum")
            {
                var cb = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(300, y - 2),
                    Size = new Size(220, 28), Font = new Font("Segoe UI", 9.5f) };
                cb.Items.Add("Otomatik (ekrana göre)");
                cb.Items.Add("Geniş (dokunmatik)");
                cb.Items.Add("Kompakt (düşük çözünürlük)");
                // The match is case-sensitive against the lowercase codes Kaydet writes. Anything
                // else, including an empty value, shows Otomatik, which is saved back as "".
                cb.SelectedIndex = Ayarlar.Al(d.Key) switch { "genis" => 1, "kompakt" => 2, _ => 0 };
                giris = cb;
            }
            else if (d.Tip == "renk")
            {
                // Renk seçici: seçili renkle boyanan buton + Seç… (ColorDialog); ✕ = otomatik.
                var btn = new Button { Location = new Point(300, y - 3), Size = new Size(186, 30), FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI", 9.5f, FontStyle.Bold), Tag = Ayarlar.Al(d.Key) ?? "" };
                // The Tag string is the stored value, and RenkCoz decides whether it is a colour.
                // If it is, the button is painted in that colour, with white text when perceived
                // brightness (R·299 + G·587 + B·114) / 1000 is below 128, otherwise dark text.
                // Pure red gives 76 and white text; yellow gives 225 and dark text. An unparseable
                // or empty Tag shows the automatic caption but is still saved as-is.
                void Sunum() { var c = UiTema.RenkCoz(btn.Tag as string); btn.BackColor = c ?? UiTema.KutuZemin; btn.ForeColor = c is null ? Color.FromArgb(30, 41, 59) : (c.Value.R * 299 + c.Value.G * 587 + c.Value.B * 114) / 1000 < 128 ? Color.White : Color.FromArgb(30, 41, 59); btn.Text = c is null ? "(otomatik) — Seç…" : ((string)btn.Tag!).ToUpperInvariant(); }
                Sunum();
                btn.Click += (_, _) =>
                {
                    using var dlg = new ColorDialog { FullOpen = true };
                    // The dialog opens on the current colour when the Tag parses; otherwise it
                    // opens on its own default.
                    if (UiTema.RenkCoz(btn.Tag as string) is { } mevcutRenk) dlg.Color = mevcutRenk;
                    // The chosen colour is stored as "#RRGGBB" in upper-case hex, and only after
                    // OK; cancelling leaves the previous Tag untouched.
                    if (dlg.ShowDialog(this) == DialogResult.OK) { btn.Tag = $"#{dlg.Color.R:X2}{dlg.Color.G:X2}{dlg.Color.B:X2}"; Sunum(); }
                };
                var silRenk = new Button { Text = "✕", Location = new Point(490, y - 3), Size = new Size(30, 30), FlatStyle = FlatStyle.Flat,
                    Font = new Font("Segoe UI", 9.5f, FontStyle.Bold), ForeColor = UiTema.Metin, BackColor = UiTema.KutuZemin };
                // Clearing the Tag means "automatic". It is saved as an empty string.
                silRenk.Click += (_, _) => { btn.Tag = ""; Sunum(); };
                kok.Controls.Add(silRenk);
                giris = btn;
            }
            else if (d.Tip == "hesap")
            {
                // The Tag holds "id|kod|ad". Local definitions read it from Ayarlar and server
                // ones from ParamServis.Metin, and Kaydet writes it back to the same store.
                var btn = new Button { Location = new Point(300, y - 3), Size = new Size(186, 30), FlatStyle = FlatStyle.Flat,
                    Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
                    Tag = (d.Yerel ? Ayarlar.Al(d.Key) : ParamServis.Metin(d.Key)) ?? "",             // "id|kod|ad"
                    ForeColor = UiTema.Metin, BackColor = UiTema.KutuZemin, AutoEllipsis = true, TextAlign = ContentAlignment.MiddleLeft };
                void Sunum()
                {
                    // The split is capped at 3 parts, so an account name that itself contains '|'
                    // stays whole in the third part.
                    var p = ((string)btn.Tag!).Split('|', 3);
                    // The display reads as a chosen account only when all three parts exist and
                    // the id is non-empty. For example, "15|120.01|Kasa" shows "Kasa  (120.01)",
                    // while "" or "|120.01|Kasa" shows the not-selected caption.
                    btn.Text = p.Length == 3 && p[0].Length > 0 ? $"{p[2]}  ({p[1]})" : "(seçilmedi) — Seç…";
                }
                Sunum();
                btn.Click += (_, _) =>
                {
                    // A null result means the picker was cancelled, and the previous selection is
                    // kept.
                    var secilen = CariIslemForm.HesapSecDialog.Sec(this);
                    if (secilen == null) return;
                    // Rebuilt in the same id|kod|ad order that Sunum splits and that the consuming
                    // screens read from the stored value.
                    btn.Tag = $"{secilen.HesapId}|{secilen.Kodu}|{secilen.Ad}";
                    Sunum();
                };
                var sil = new Button { Text = "✕", Location = new Point(490, y - 3), Size = new Size(30, 30), FlatStyle = FlatStyle.Flat,
                    Font = new Font("Segoe UI", 9.5f, FontStyle.Bold), ForeColor = UiTema.Metin, BackColor = UiTema.KutuZemin };
                sil.Click += (_, _) => { btn.Tag = ""; Sunum(); };
                kok.Controls.Add(sil);
                giris = btn;
            }
            else if (d.Tip == "resim")
            {
                // Logo seçici: Seç… → dosya seç → AppData\CyvoDor altına kopyalanır; ✕ = logo yok.
                var btn = new Button { Location = new Point(300, y - 3), Size = new Size(186, 30), FlatStyle = FlatStyle.Flat,
                    Font = new Font("Segoe UI", 9.5f, FontStyle.Bold), Tag = Ayarlar.Al(d.Key) ?? "", ForeColor = UiTema.Metin, BackColor = UiTema.KutuZemin,
                    AutoEllipsis = true, TextAlign = ContentAlignment.MiddleLeft };
                // Shows only the file name for a stored path that still exists on disk. A path
                // that has since disappeared gets its own caption, but the stale path stays in the
                // Tag until the user replaces or clears it.
                void Sunum() { var p = (string)btn.Tag!; btn.Text = p.Length == 0 ? "(seçilmedi) — Seç…" : File.Exists(p) ? Path.GetFileName(p) : "(dosya bulunamadı) — Seç…"; }
                Sunum();
                // The key is copied into a local so the click handler keeps its own value for
                // building the target file name.
                var anahtar = d.Key;
                btn.Click += (_, _) =>
                {
                    using var dlg = new OpenFileDialog { Title = "Logo seçin", Filter = "Resim (*.png;*.jpg;*.jpeg;*.bmp)|*.png;*.jpg;*.jpeg;*.bmp" };
                    if (dlg.ShowDialog(this) != DialogResult.OK) return;
                    try
                    {
                        // Opening the image and disposing it at once rejects unreadable files
                        // before anything is copied; the failure lands in the catch below.
                        using (System.Drawing.Image.FromFile(dlg.FileName)) { } // önce doğrula
                        var klasor = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CyvoDor");
                        Directory.CreateDirectory(klasor);
                        // The copy is named after the definition key plus the source extension in
                        // lower case. For example, "Logo.PNG" chosen for MusteriEkranLogo becomes
                        // MusteriEkranLogo.png inside a fixed subfolder of the user's roaming
                        // application-data folder.
                        var hedef = Path.Combine(klasor, anahtar + Path.GetExtension(dlg.FileName).ToLowerInvariant());
                        // Skips the copy when the user picks the file already in the target place.
                        // Without this check, File.Copy would try to copy the file onto itself.
                        // The copy happens at once, but only the path is stored, and only when
                        // Kaydet runs.
                        if (!string.Equals(Path.GetFullPath(dlg.FileName), Path.GetFullPath(hedef), StringComparison.OrdinalIgnoreCase))
                            File.Copy(dlg.FileName, hedef, overwrite: true);
                        btn.Tag = hedef;
                        Sunum();
                    }
                    catch (Exception ex) { Mesaj.Hata(this, "Resim okunamadı:\n" + ex.Message); }
                };
                var sil = new Button { Text = "✕", Location = new Point(490, y - 3), Size = new Size(30, 30), FlatStyle = FlatStyle.Flat,
                    Font = new Font("Segoe UI", 9.5f, FontStyle.Bold), ForeColor = UiTema.Metin, BackColor = UiTema.KutuZemin };
                sil.Click += (_, _) => { btn.Tag = ""; Sunum(); };
                kok.Controls.Add(sil);
                giris = btn;
            }
            else if (d.Tip == "tema")
            {
                // Tema seçici: seçim kendi diyaloğunda yapılır.
                var btn = new PosButton { Text = "Tema Seç…   (şu an: " + UiTema.Aktif.Ad + ")", Renk = UiTema.Vurgu,
                    RenkAlt = UiTema.VurguKoyu, Location = new Point(300, y - 4), Size = new Size(220, 32),
                    Font = new Font("Segoe UI", 9.5f, FontStyle.Bold) };
                // The theme is chosen and stored by its own dialog. This button is still
                // registered in _kontrol, which is why Kaydet must skip the tema type before
                // casting controls.
                btn.Click += (_, _) => TemaSecimDialog.Ac(this);
                giris = btn;
            }
            else
            {
                // Every remaining type, such as metin and sayi, becomes a plain text box seeded by
                // BaslangicMetin. Kaydet saves its trimmed text.
                var tb = new TextBox { Text = BaslangicMetin(d), Location = new Point(360, y - 2), Size = new Size(160, 28),
                    BorderStyle = BorderStyle.FixedSingle, Font = new Font("Segoe UI", 10f), BackColor = UiTema.KutuZemin };
                giris = tb;
            }
            kok.Controls.Add(giris);
            // A later definition with the same key would replace the earlier control here, and
            // only the last one would be saved.
            _kontrol[d.Key] = giris;
            y += 22;

            // Entries with an empty description, such as Pil Kullanım Aktif, get no hint line and
            // skip its 30 px.
            if (!string.IsNullOrEmpty(d.Aciklama))
            {
                // The hint box has a fixed size rather than AutoSize, so every description takes
                // the same two-line slot and the y cursor math stays exact.
                kok.Controls.Add(new Label { Text = d.Aciklama, AutoSize = false, Size = new Size(500, 30),
                    ForeColor = UiTema.MetinSoluk, Font = new Font("Segoe UI", 8.5f), Location = new Point(4, y) });
                y += 30;
            }
            y += 10;

            // ── "Program Tarihini Kullan" anahtarının altında: mevcut iş gününü göster + doğrudan ayarla ──
            if (d.Key == "Program Tarihini Kullan")
            {
                // When no program date is stored, the picker starts at today. This row is drawn
                // right under its switch and reads the date directly, not through Tanimlar.
                var ptarih = ElmeMex.Masaustu.Satis.GunSonuServis.PtarihOku() ?? DateTime.Today;
                kok.Controls.Add(new Label { Text = "Program Tarihi", AutoSize = true, ForeColor = UiTema.Metin, Font = new Font("Segoe UI", 10f, FontStyle.Bold), Location = new Point(4, y) });
                var ptPicker = new DateTimePicker { Format = DateTimePickerFormat.Short, Value = ptarih, Location = new Point(300, y - 2), Size = new Size(140, 28), Font = new Font("Segoe UI", 9.5f) };
                kok.Controls.Add(ptPicker);
                var bas = new PosButton { Text = "Bu Tarihe Ayarla", Renk = UiTema.GriButon, UstMetin = UiTema.Metin, Location = new Point(450, y - 4), Size = new Size(160, 30), Font = new Font("Segoe UI", 9f, FontStyle.Bold) };
                bas.Click += (_, _) =>
                {
                    // Only users with full authority may move the business day. Everyone else gets
                    // a warning and nothing changes.
                    if (!ElmeMex.Masaustu.Auth.Oturum.Yetki.TamYetki) { Mesaj.Goster(this, "Program tarihini değiştirme yetkiniz yok (tam yetki gerekir).", "CyvoDor", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
                    if (Mesaj.Goster(this, $"İş günü {ptPicker.Value:dd.MM.yyyy} tarihine ayarlansın mı?", "CyvoDor", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
                    // The date is written at once through GunSonuServis, independent of Kaydet and
                    // of whether the switch above is on. Failures only show on the status line.
                    try { ElmeMex.Masaustu.Satis.GunSonuServis.PtarihAyarla(ptPicker.Value.Date); _durum.ForeColor = UiTema.Basari; _durum.Text = "✓ Program tarihi ayarlandı"; }
                    catch (Exception ex) { _durum.ForeColor = UiTema.Tehlike; _durum.Text = "Hata: " + ex.Message; }
                };
                kok.Controls.Add(bas);
                // The extra row advances y exactly like a normal row: 22 px for label and
                // controls, then 44 px for its fixed 40 px explanation box.
                y += 22;
                kok.Controls.Add(new Label { Text = "Bu firma/şubenin çalışma (iş) gününü doğrudan seçilen tarihe çeker — Gün Sonu'ndaki Günü Kapat/Geri Al'ın ±1 günlük adımına bağlı kalmadan (test / geriye dönük düzeltme için). \"Program Tarihini Kullan\" KAPALIYKEN bu tarih satış fişlerine yansımaz.", AutoSize = false, Size = new Size(600, 40), ForeColor = UiTema.MetinSoluk, Font = new Font("Segoe UI", 8.5f), Location = new Point(4, y) });
                y += 44;
            }

            // ── Restoran POS'un kendi bağımsız iş günü tarihi (RESTORAN_PTARIH): göster + doğrudan ayarla ──
            if (d.Key == "Restoran Program Tarihini Kullan")
            {
                // Same pattern as the market program date above, but it reads and writes through
                // RestoranGunSonuServis, so the two business days are kept separately.
                var ptarih = ElmeMex.Masaustu.Satis.RestoranGunSonuServis.PtarihOku() ?? DateTime.Today;
                kok.Controls.Add(new Label { Text = "Restoran Program Tarihi", AutoSize = true, ForeColor = UiTema.Metin, Font = new Font("Segoe UI", 10f, FontStyle.Bold), Location = new Point(4, y) });
                var rptPicker = new DateTimePicker { Format = DateTimePickerFormat.Short, Value = ptarih, Location = new Point(300, y - 2), Size = new Size(140, 28), Font = new Font("Segoe UI", 9.5f) };
                kok.Controls.Add(rptPicker);
                var bas = new PosButton { Text = "Bu Tarihe Ayarla", Renk = UiTema.GriButon, UstMetin = UiTema.Metin, Location = new Point(450, y - 4), Size = new Size(160, 30), Font = new Font("Segoe UI", 9f, FontStyle.Bold) };
                bas.Click += (_, _) =>
                {
                    // The same full-authority check as the market date, with its own message text.
                    if (!ElmeMex.Masaustu.Auth.Oturum.Yetki.TamYetki) { Mesaj.Goster(this, "Restoran program tarihini değiştirme yetkiniz yok (tam yetki gerekir).", "CyvoDor", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
                    if (Mesaj.Goster(this, $"Restoran POS iş günü {rptPicker.Value:dd.MM.yyyy} tarihine ayarlansın mı?", "CyvoDor", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
                    // Applied immediately and stored apart from the market date, with the result
                    // shown on the shared status line.
                    try { ElmeMex.Masaustu.Satis.RestoranGunSonuServis.PtarihAyarla(rptPicker.Value.Date); _durum.ForeColor = UiTema.Basari; _durum.Text = "✓ Restoran program tarihi ayarlandı"; }
                    catch (Exception ex) { _durum.ForeColor = UiTema.Tehlike; _durum.Text = "Hata: " + ex.Message; }
                };
                kok.Controls.Add(bas);
                // The taller 52 px explanation box gets 56 px of cursor advance so the next row
                // does not overlap it.
                y += 22;
                kok.Controls.Add(new Label { Text = "Bu firma/şubenin Restoran POS iş gününü doğrudan seçilen tarihe çeker — Restoran POS → Gün Sonu'ndaki Günü Kapat/Geri Al'ın ±1 günlük adımına bağlı kalmadan (test / geriye dönük düzeltme için). Market'in \"Program Tarihi\"nden BAĞIMSIZ, ayrı bir tablo (RESTORAN_PTARIH). \"Restoran Program Tarihini Kullan\" KAPALIYKEN bu tarih adisyonlara yansımaz.", AutoSize = false, Size = new Size(600, 52), ForeColor = UiTema.MetinSoluk, Font = new Font("Segoe UI", 8.5f), Location = new Point(4, y) });
                y += 56;
            }
        }
    }

    /// <summary>
    /// Gives the starting text for a row. Local keys use the stored value when it is non-empty,
    /// otherwise a per-key fallback, otherwise "". Server keys are read through ParamServis.
    /// </summary>
    private static string BaslangicMetin(Tanim d)
    {
        if (d.Yerel)
        {
            string? ini = Ayarlar.Al(d.Key);
            if (!string.IsNullOrEmpty(ini)) return ini;
            // These fallbacks only seed the editor. They reach the settings file only when the
            // user saves, because Kaydet then writes the editor text. An explicitly stored empty
            // value also falls back here.
            return d.Key switch { "TeraziBaud" => "9600", "EcrPort" => "4242", "EcrAppNo" => "60982", "TeraziOnay" => "1", _ => "" };
        }
        // Server numbers are formatted with at most three decimals and no trailing zeros, so 1000
        // shows as "1000" and 0 as "0". Any other type returns the raw server text.
        return d.Tip == "sayi" ? ParamServis.Sayi(d.Key).ToString("0.###") : ParamServis.Metin(d.Key);
    }

    private static string YaziciDeger(ComboBox c)
    {
        string s = c.SelectedItem?.ToString() ?? "";
        // Turns the placeholder item back into "", so "use the default printer" is stored as an
        // empty value. A combo with no selection also gives "".
        return s == VarsayilanYaziciEtiket ? "" : s;
    }

    private void YazarkasaTest()
    {
        // Saves first, so the test runs against the values currently on screen. If saving fails,
        // the test still runs, and its result replaces the save error on the status line.
        Kaydet();
        // Called only after the new values are stored, so anything Yazarkasa holds is cleared once
        // the saved settings are final.
        Yazarkasa.Sifirla();
        try
        {
            UseWaitCursor = true;
            _durum.ForeColor = UiTema.Metin;
            _durum.Text = "Cihaz bağlantısı bekleniyor…";
            // Repaints the label immediately. BaglantiTest runs synchronously on the UI thread, so
            // without this the waiting message would not show until the test ended.
            _durum.Refresh();
            // Whatever message the provider returns is shown as-is. Only the ok flag decides
            // between the success and danger colours.
            var (ok, mesaj) = Yazarkasa.Saglayici.BaglantiTest();
            _durum.ForeColor = ok ? UiTema.Basari : UiTema.Tehlike;
            _durum.Text = mesaj;
        }
        catch (Exception ex) { _durum.ForeColor = UiTema.Tehlike; _durum.Text = "Test hatası: " + ex.Message; }
        finally { UseWaitCursor = false; }
    }

    private void Kaydet()
    {
        try
        {
            UseWaitCursor = true;
            // Walks the definition table rather than the dictionary, so every value is written in
            // table order with its own section and Yerel flag.
            foreach (var d in Tanimlar)
            {
                // Theme rows hold a button, not a value editor. Without this skip, the fallback
                // branch below would cast that button to TextBox and throw.
                if (d.Tip == "tema") continue; // tema kendi diyaloğunda kaydedilir
                // Definitions with no registered control are left untouched in their store.
                if (!_kontrol.TryGetValue(d.Key, out var c)) continue;
                // Turns each control back into the string format that its reader in IcerikDoldur
                // expects. Bools become "1" or "0", paper becomes "80" or "58", costing method
                // becomes ORTALAMA, FIFO or SONALIS, layout becomes genis, kompakt or "", and
                // button-based editors store their Tag. Every cast relies on the control type
                // picked for that same Tip when the row was built.
                string deger = d.Tip == "bool" ? (((CheckBox)c).Checked ? "1" : "0")
                    : d.Tip == "yazici" ? YaziciDeger((ComboBox)c)
                    : d.Tip == "kagit" ? (((ComboBox)c).SelectedIndex == 1 ? "80" : "58")
                    : d.Tip == "maliyet" ? (((ComboBox)c).SelectedIndex switch { 1 => "ORTALAMA", 2 => "FIFO", _ => "SONALIS" })
                    : d.Tip == "gorunum" ? (((ComboBox)c).SelectedIndex switch { 1 => "genis", 2 => "kompakt", _ => "" })
                    : d.Tip == "renk" ? (string?)((Button)c).Tag ?? ""
                    : d.Tip == "hesap" ? (string?)((Button)c).Tag ?? ""
                    : d.Tip == "resim" ? (string?)((Button)c).Tag ?? ""
                    : ((TextBox)c).Text.Trim();
                // Each value is written separately. If one write throws, the loop stops, the
                // values already written stay stored, and the error appears on the status line.
                if (d.Yerel) Ayarlar.Yaz(d.Key, deger);
                else ParamServis.Kaydet(d.Section, d.Key, deger);
            }
            // Reloads the server parameters so that ParamServis reads made after this point see
            // the values just saved.
            ParamServis.Yenile();
            _durum.ForeColor = UiTema.Basari;
            _durum.Text = "✓ Kaydedildi";
        }
        catch (Exception ex) { _durum.ForeColor = UiTema.Tehlike; _durum.Text = "Hata: " + ex.Message; }
        finally { UseWaitCursor = false; }
    }
}
