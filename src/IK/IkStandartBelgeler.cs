/*
 * Holds the fixed texts of a set of standard human-resources documents and hands them out as one
 * ordered list of (name, order, text) entries. Each text is a compile-time string constant built
 * by joining literal lines, and several of them end with the shared Imza2 signature block. The
 * first read of Tumu builds the list with Kur and caches it in _tumu, and every later read returns
 * that same list. Inside the texts, a line may open with '#' plus a letter as a style marker, '\t'
 * splits a line into columns, and bracketed tags such as [ADSOYAD] or [?Açıklama] mark where
 * values go. This class never fills, parses or checks any of them.
 */
namespace ElmeMex.Masaustu.IK
{
    /// <summary>
    /// Standart IK evrak metin sablonlari (is sozlesmesi, policeler, formlar...).
    /// Metinler '#' biciminde stiller tasir, sablonlarda [Tag] yer tutuculari kullanilir.
    /// </summary>
    public static class IkStandartBelgeler
    {
        /// <summary>
        /// Public label for this whole set of documents, so callers can name the group without
        /// touching the list. Because it is a const, C# copies its value into each caller at
        /// compile time. A change to the text here therefore reaches another assembly only after
        /// that assembly is rebuilt. The tuples in Tumu carry only a name, an order number and a
        /// text, so the group label is not stored on any entry.
        /// </summary>
        public const string Grup = "Standart Belgeler";

        /// <summary>
        /// Cache behind Tumu. It stays null until the first read. The getter uses the
        /// null-coalescing form: while _tumu is null it calls Kur, stores the result here and
        /// returns it, and after that it returns the stored list. Kur therefore normally runs once,
        /// and all callers share one list instance. The field's tuple elements are named (Ad, Sira,
        /// Metin), while Kur returns an unnamed (string, int, string) list. C# treats tuple element
        /// names as labels only, so the assignment compiles and callers still see Ad, Sira and
        /// Metin. Callers receive the list typed as IReadOnlyList.
        /// </summary>
        private static System.Collections.Generic.List<(string Ad, int Sira, string Metin)> _tumu;

        /// <summary>Belge adi, sira ve metin listesi (bir kez kurulur).</summary>
        public static System.Collections.Generic.IReadOnlyList<(string Ad, int Sira, string Metin)> Tumu =>
            _tumu ?? (_tumu = Kur());

        /// <summary>
        /// Builds the list with a collection initializer holding 22 entries, each a Turkish display
        /// name, an order number and one of the constant texts below. The order numbers run 1
        /// through 22 in the same order as the entries, so list position i holds Sira i+1. For
        /// example, position 0 is the entry form with Sira 1 and position 21 is the exit cover
        /// letter with Sira 22. Nothing in this method checks that Sira values are unique or
        /// consecutive, so a new document needs its constant, its tuple and a fitting number kept
        /// in step by hand. Each call returns a fresh list, and the caching happens in Tumu.
        /// </summary>
        private static System.Collections.Generic.List<(string, int, string)> Kur() => new()
        {
            ("İşe Giriş Formu", 1, IseGirisFormu),
            ("Belirsiz Süreli İş Sözleşmesi", 2, BelirsizSureliSozlesme),
            ("Belirli Süreli İş Sözleşmesi", 3, BelirliSureliSozlesme),
            ("Fazla Çalışma Muvafakatnamesi", 4, FazlaCalismaMuvafakat),
            ("Oryantasyon Formu", 5, OryantasyonFormu),
            ("İş Sağlığı ve Güvenliği Kuralları Talimatı", 6, IsgKurallariTalimati),
            ("İş Sağlığı ve Güvenliği Taahhütnamesi", 7, IsgTaahhutname),
            ("İş Güvenliği Eğitim Tutanağı", 8, IsgEgitimTutanagi),
            ("KVKK Aydınlatma Metni (Çalışanlar İçin)", 9, KvkkAydinlatma),
            ("Kişisel Verilerin Korunması Protokolü", 10, KvkkProtokol),
            ("Üniforma Talep Formu", 11, UniformaTalep),
            ("Lojman Kullanım Talimatı", 12, LojmanTalimati),
            ("Lojman Yerleşim Formu", 13, LojmanYerlesim),
            ("Lojman Yazısı (İlgili Makama)", 14, LojmanYazisi),
            ("Zimmet Teslim Tutanağı", 15, ZimmetTutanagi),
            ("Performans Değerlendirme Formu", 16, PerformansFormu),
            ("Personel Memnuniyet Anketi", 17, MemnuniyetAnketi),
            ("İstifa Dilekçesi", 18, IstifaDilekcesi),
            ("Personel İlişik Kesme Formu", 19, IlisikKesmeFormu),
            ("Çalışma Belgesi (İş Kanunu m.28)", 20, CalismaBelgesi),
            ("Feragatname / İbraname", 21, Feragatname),
            ("İşten Çıkış Üst Yazısı", 22, CikisUstYazisi),
        };

        // Belgelerin altindaki standart iki sutunlu imza blogu.
        private const string Imza2 =
            "\n#K İŞÇİ\tİŞVEREN / İŞVEREN VEKİLİ\n" +
            "Adı Soyadı: [ADSOYAD]\tAdı Soyadı: [ISVERENVEKILI]\n" +
            "İmza\tİmza - Kaşe";

        // ===== Metinler =====

        private const string IseGirisFormu =
            "#F [FIRMAUNVAN]\n" +
            "#T PERSONEL İŞE GİRİŞ FORMU\n" +
            "#R Tarih: [BUGUN]\n\n" +
            "#B KİMLİK BİLGİLERİ\n" +
            "Adı Soyadı: [ADSOYAD]\tTC Kimlik No: [TCKN]\n" +
            "Doğum Tarihi / Yeri: [DOGUMTARIHI] / [DOGUMYERI]\tBaba / Ana Adı: [BABAADI] / [ANAADI]\n" +
            "Cinsiyet / Medeni Hal: [CINSIYET] / [MEDENIHAL]\tUyruk: [UYRUK]\n" +
            "Adres: [ADRES] [ILCE] / [IL]\n" +
            "Telefon: [CEPTEL]\tE-posta: [EMAIL]\n" +
            "Eğitim: [EGITIM] [OKUL] [BOLUM]\n\n" +
            "#B İŞ BİLGİLERİ\n" +
            "SGK İşyeri: [ISYERI]\tİşyeri SGK Sicil No: [ISYERISGKNO]\n" +
            "Departman: [DEPARTMAN]\tPozisyon / Ünvan: [POZISYON] / [UNVAN]\n" +
            "Görevi: [GOREVI]\tSGK Meslek Kodu: [MESLEKKODU]\n" +
            "İşe Giriş Tarihi: [ISEGIRIS]\tSözleşme Türü: [SOZLESME]\n" +
            "Çalışma Şekli: [CALISMASEKLI]\tDeneme Süresi Bitiş: [DENEMEBITIS]\n" +
            "Ücret: [UCRET] [UCRETTIPI]\tBanka / IBAN: [BANKA] [IBAN]\n\n" +
            "#B TESLİM EDİLEN BELGELER\n" +
            "[?Teslim Edilen Belgeler]\n\n" +
            "#B AÇIKLAMA\n" +
            "[?Açıklama]\n\n" +
            "Yukarıdaki bilgilerin doğruluğunu beyan eder, formun bir nüshasını teslim aldığımı kabul ederim." +
            Imza2;

        /// <summary>
        /// Text of the indefinite-term employment contract. Its #B headings are numbered 1 through
        /// 16, and its closing sentence states in words that the contract has sixteen articles. No
        /// code ties the two together, so adding or removing a heading also means editing that
        /// sentence. Employee values come in through tags such as [ADSOYAD], [TCKN], [DOGUMYERI],
        /// [UCRET] and [UCRETTIPI]. Workplace values come through [FIRMAUNVAN], [ISYERIADRES],
        /// [ISYERISGKNO] and, in article 14.3 only, [ISYERIIL]. Quoted terms inside the text are
        /// escaped as \". The text ends with a #S attachment line and then Imza2, whose leading
        /// newline starts the signature header on its own line.
        /// </summary>
        private const string BelirsizSureliSozlesme =
            "#F [FIRMAUNVAN]\n" +
            "#T BELİRSİZ SÜRELİ İŞ SÖZLEŞMESİ\n" +
            "#R Sicil No: [SICILNO]\n" +
            "Aşağıda isim (unvan) ve adresi yazılı bulunan İşveren ile işçi arasında, tamamen kendi istek ve serbest iradeleri ile ve belirtilen şartlarda \"Belirsiz Süreli İş Sözleşmesi\" yapılmıştır. Taraflar bundan sonra \"İşveren\" ve \"İşgören\" olarak anılacaktır.\n\n" +
            "#B 1. Taraflar\n" +
            "#K a) İşverenin\nÜnvanı: [FIRMAUNVAN]\nAdresi: [ISYERIADRES]\nSGK İşyeri Sicil No: [ISYERISGKNO]\n" +
            "#K b) İşgörenin\nAdı Soyadı: [ADSOYAD]\tT.C. Kimlik No: [TCKN]\n" +
            "Doğum Yeri / Tarihi: [DOGUMYERI] / [DOGUMTARIHI]\tTelefon: [CEPTEL]\n" +
            "İkamet Adresi: [ADRES] [ILCE] / [IL]\n\n" +
            "#B 2. Yapılacak İş (İşgörenin Görevi)\n[POZISYON] - [DEPARTMAN]\n\n" +
            "#B 3. İşe Başlama Tarihi\n[ISEGIRIS]\n\n" +
            "#B 4. Ücreti (TL)\nİşgörenin aylık ücreti [UCRET] TL ([UCRETTIPI]) olup banka kanalı ile kendisine ödenecektir.\nHazırlama ve tamamlama çalışmaları iş süresinden sayılmaz. İşgören, işveren talep ettiği takdirde işverenin belirlediği gün ve saatlerde fazla çalışma yapacağını şimdiden kabul ve taahhüt eder. Fazla mesai ancak işgörenin çalıştığı bölümün / birimin yetkilisinin veya İşverenin yazılı onayı ile yapılır. Yazılı onay verilmeyen hallerde işgören fazla çalışma iddiasında bulunamaz.\n\n" +
            "#B 5. İşgörenin Çalışma Yerleri\nİşverenin Türkiye sınırları içindeki değişik işyerlerinde ve yeni açılacak işyerlerinde İşveren veya Vekilinin göstereceği yerlerdir. İşçi, İşverence gerekli görülmesi halinde, İşverenin Türkiye'nin değişik yerlerindeki işyerlerinde ve İşverenin göstereceği işlerde aynı ücret ve özlük hakları devam etmek kaydıyla çalışmayı ve bu durumun çalışma şartlarında esaslı değişiklik olmadığını peşinen kabul eder. İşgören, görevini İş Kanununa, işyeri yönetmeliğine, iş organizasyonuna ve işverenin yayınladığı diğer yönetmeliklere, sirküler hükümlerine, üstlerinin sözlü ve yazılı talimatlarına uygun olarak yapmayı kabul ve taahhüt eder.\n\n" +
            "#B 6. İşyeri Görev Değişikliği\nİşveren, yönetim ve organizasyon gereği işgöreni, işin yapılabilmesi için işgörenin meslek ve sanatı ile ilgili veya yapabileceği mesleki tecrübe ve teknik bilgisine uygun bütün görevlerde geçici ya da devamlı çalıştırabilir. İşgören görevin kendisine uygun olmadığı bahanesiyle görevin yapılmasından kaçınamaz. İşveren, işgörenin ücretinde indirim yapmaksızın yapılan işin nevini değiştirmekte serbesttir. İşveren, işgöreni şirkete bağlı aynı veya değişik illerdeki diğer işyerlerine daimî veya geçici olarak aynı veya değişik göreve tayin etmekte serbesttir. İşgören şirkete bağlı bir işyerinden diğer bir işyerine naklinin (tayininin) işin ve işletmenin gereği icabı olduğunu kabul ederek, tayin olacağı yeni işyerine gitmeyi ve belirtilen süre içerisinde görevine başlamayı kabul ve taahhüt eder. Aksi halde hakkında yasal hükümler uygulanır. İşyerinin devri veya işin bir bölümünün devri halinde, işgören iş koşullarında, ücret ve görevinde önemli değişiklikler olmadıkça yeni işverenle çalışmayı peşinen kabul ve taahhüt eder. Bu takdirde, işverenle yeni işveren arasında akdedilen sözleşme ile birlikte işgören ile yeni işveren arasında işbu sözleşme aynen uygulanır.\n\n" +
            "#B 7. Ücret ve Fazla Mesai\n" +
            "a) Ücretler ayda bir ödenir. Ücret çalışılmış süreler için verilir. Bunun için günlük puantaj kaydı nedeni ile gerekli olan; işe giriş ve çıkış saatlerinin tespiti için imza cetveli, kart basma sistemi, parmak izi, retina veya yüz tanıma gibi dijital personel devam kontrol sistemlerinden birisi kullanılır ve işçi buna karşı koyamaz, uymayı ve düzenli uygulamayı taahhüt eder. İşgörene hak etmiş olduğu ücretleri ertesi ay içinde öder. Aylık ilan edilmiş ücretlere hafta tatili, ulusal bayram ve genel tatil günlerinde çalışılmadan ödenmesi gereken ücretler de dahildir.\n" +
            "b) İşgören işverenin istemi halinde işin gereği olarak, normal çalışma süresi dışında işverence düzenlenecek ve yasal koşullar çerçevesinde fazla çalışmaya işbu sözleşme ile muvafakat etmiştir. Fazla mesai uygulaması işveren vekilinin yazılı onayına bağlıdır. İşgören işveren vekilinin yazılı onayını belgelemeden fazla mesai talebinde bulunamaz. Fazla mesai ücretleri 4857 sayılı yasa uyarınca zamlı olarak ödenir veya bu çalışmalar karşılığı fazla çalışılan her saat karşılığı gerek hafta diliminde gerekse uygun bir zamanda serbest zaman olarak kullanmayı işgören bu sözleşme ile kabul eder.\n" +
            "c) İşveren, işgöreni işin gereklerine göre ulusal bayram, hafta tatili ve genel tatil günlerinde çalıştırabilir. İşgören bu durumlarda istenen çalışmayı yapacağını, bununla beraber vardiyalı çalışma düzenine de uymayı kabul eder. Bu sürelerde çalıştırılan işgörenin ücreti 4857 sayılı yasa uyarınca ödenir.\n\n" +
            "#B 8. Çalışma Şartları ve Süresi\n" +
            "#K A) Genel Olarak\n" +
            "a.1 Bu İş Sözleşmesinde; işgören kendi el yazısı ile İş Başvuru Formu veya Özgeçmişinde beyan ettiği vasıf, eğitim ve bilgiye sahip olduğu kabul edilerek İş Sözleşmesinin tarafı olmuştur. İşe alınma ve atama işlemleri sırasında, haiz olması gereken özellik ve şartlar hakkında verdiği tüm bilgilerin, ibraz ettiği tüm belgelerin doğru ve tam olduğunu ve gerçeği yansıttığını beyan eder. Bu beyanların doğru çıkmaması veya yanıltıcı beyan verilmesi halinde İşverenin İş Sözleşmesini bildirimsiz ve tazminatsız feshetme hakkı vardır.\n" +
            "a.2 İşgören, işyerinin özelliği itibariyle haftada 6 gün görev başında bulunacaktır. Hafta tatilinin hangi gün kullanılacağı işveren tarafından belirlenir. İşveren haftalık kanuni çalışma süresini günlere bölmekle, günlük işe başlama, ara dinlenmesi ve işin sona erme zamanlarını tespit etmekte ve değiştirmekte serbest olup, kimi işçiler için aralıklı (antraklı) çalışma şekli uygulayabilir. Ara dinlenmesi saatleri işveren tarafından belirlenir ve çalışma programına göre değiştirilebilir. İşgören, işverenin belirleyeceği mesai saatleri içinde görevi başında bulunup, işverenin vereceği görev emrini zamanında ve hatasız olarak yerine getirmekle yükümlüdür. İşverenin fazla mesai, hafta tatili ve genel tatil günlerinde çalışılmasına dair yazılı bir emri olmadıkça normal çalışma saatleri dışında veya tatil günlerinde çalışma yapılamaz, yazılı talimat olmaksızın yapılacak çalışmalar karşılığında fazla mesai adı altında hiçbir ücret ödenmez.\n" +
            "a.3 İş Kanununun 63. maddesi uyarınca; işyerinde gerektiği zaman personel, denkleştirme süreli (yoğunlaştırılmış iş haftası) çalışmayı kabul eder. Haftalık normal çalışma süresi, işin gerektirdiği yoğunluk durumuna göre günde 11 (on bir) saati, haftalık 45 (kırk beş) saati aşmamak koşulu ile haftanın çalışılan günlerine dağıtılabilir. Bu durumlarda işveren bu çalışma şekli ile ilgili süre ve günler için talimat yayınlar. İşgören gerektiğinde bu şekilde çalışmayı kabul eder.\n" +
            "a.4 İşgören 4857 sayılı İş Kanununun 64. maddesi uyarınca telafi çalışması yapılmasını kabul eder, telafi çalışması yapılması durumunda bu telafi çalışmaları fazla çalışma veya fazla sürelerle çalışma sayılmaz.\n" +
            "a.5 İş Kanununun 17, 18, 19, 20, 21. maddelerinin uygulanması ile ilgili olarak; birim amirleri, kendi personeli ile ilgili denetlemekle, izlemekle, gerektiğinde yeterlilik ve davranışları konusunda tutanak tanzim etmekle, rutin bir şekilde performans değerleme süreçlerini uygulamakla ve ilgili hakkında işlem yapmak üzere işverene veya işveren vekiline bildirimde bulunmakla yükümlüdürler.\n" +
            "a.6 4857 sayılı İş Kanununun 17. maddesinde belirtilen ihbar öneline uymadan işi terk etmesi halinde; hak edişinden ihbar öneline tekabül eden ücret tutarı mahsup edilerek ödeme yapılır.\n" +
            "#K B) Özel Olarak\n" +
            "b.1 Deneme süresi iki aydır. Deneme süresince taraflarca ihbarsız ve tazminatsız olarak feshedilebilir. İşgörenin çalıştığı günler için ücret hakkı saklıdır.\n" +
            "b.2 Personel Yönetmeliği, Personel El Kitapçığı, İş Sağlığı ve İş Güvenliği Talimatı, Lojman Kullanım Talimatı işbu sözleşmenin ayrılmaz parçasıdır. İşgören bunların bütün hükümlerini okuduğunu ve kabul ettiğini beyan eder; işyerinde ve eklentilerinde, sosyal yardım amacı ile kendisine tahsis edilmiş lojman ve toplu taşıtla işyerine gidiş geliş için sağlanmış araçlarda da çalışma mevzuatı ve işveren tarafından belirlenmiş bulunan çalışma şartlarına, iş disiplinine, genel görgü ve ahlak kurallarına uymaya, İş Kanununun 25. maddesinde belirtilen hallerde bulunmamaya, üçüncü kişilerin hak ve hürriyetine saygılı olmaya, İş Sağlığı ve İş Güvenliği kurallarına, işyeri yetkilileri tarafından çıkartılmış ve çıkarılacak olan Yönetmelik, Genelge, Sirküler, Talimat, yazılı ve sözlü emirler gibi tüm düzenlemelere ve iç yazışmalara uymayı kabul ve taahhüt eder.\n" +
            "b.3 İşgören işyerindeki çalışma esasları, uygulanacak disiplin hükümleri ve hizmet sözleşmesinin sona ermesi yönünde Personel Yönetmeliği ile üstlerince yayınlanan talimatlara uymayı kabul eder.\n" +
            "b.4 İşgören, şahsi alet ve edevatını işyerine sokmamayı, üzerinde taşımamayı, işyerine giriş ve çıkışlarda üstünün ve yanındaki eşyaların aranmasında itiraz etmeyeceğini taahhüt eder.\n" +
            "b.5 Mesai saatleri içinde ve dışında müşterilerle laubali olmak, şakalaşmak, el ve kol hareketleri yapmak, misafirlerle tesis içinde ya da dışında iş ilişkisi dışında ilişkiler kurmak, görgü ve ahlak kurallarına aykırı hareketlerde bulunmak, iş ciddiyetine yakışmayacak derecede samimi olmak, misafirin izni olmadan veya bir yaralanma ya da acil durum dışında misafirle fiziki temas kurmak yasak olup, cinsel tacizin tespiti halinde TCK madde 102 ve 105 gereğince ayrıca yargı yoluna gidilir.\n" +
            "b.6 İşgören görevini yapma ve yapmama karşılığında kimseden menfaat sağlayamaz. İşgören, işveren veya yetkili kılınmış amirlerin bilgisi dışında görevine ilişkin hediye, ikramiye vb. edinim ve yararlanmalar kabul edemez, bu gibi menfaatlerin sağlanması için vaat alamaz, telkinde bulunamaz.\n" +
            "b.7 İşgören, işveren tarafından kendisine verilen görevleri itina ile ve işverenin hak ve menfaatlerini gözeterek yerine getirmeyi, verimli ve uyumlu çalışmayı, işverenin yetkili kıldığı amirler tarafından verilen emir ve talimatları eksiksiz ve zamanında uygulamayı, bu uygulama işverenin zararına yol açacak şekilde mütalaa edildiğinde bu hususu mertebe silsilesine uyarak amirlerine yazılı olarak bildirmeyi taahhüt eder.\n" +
            "b.8 İşgören meslek ve sanatının olduğunu beyan etmiş olup, bu meslek ve sanatının gerektirdiği ehliyete (uzmanlığa) haiz olduğunu belirtmiştir. Bu beyanın yanlış ve eksik olması halinde, 4857 sayılı yasa gereği işbu sözleşmenin feshedileceğini bilmektedir. İşveren ayrıca yanlış ve eksik beyandan doğan zararların tazminini işçiden istemek hakkına sahiptir.\n" +
            "b.9 İşgören işbu sözleşmenin yürürlüğü süresince başka bir işte çalışamaz. Ticaret yapamaz, ücretsiz de olsa sürekli veya geçici hiçbir hizmet akdi kabul edemez. Aksi halde işveren işbu sözleşmeyi ihbarsız ve tazminatsız feshedebilir.\n" +
            "b.10 İşgören işe girerken, işverene verdiği sağlık raporu doğru olarak kabul edilip, ileride çıkacak hastalık ve sakatlıklardan dolayı kendisi sorumludur. İşgören, işverence alınacak sağlık tedbirlerine ve aşı gibi koruyucu hekimliğin gerektirdiği tedbirlere de uymayı kabul etmiştir.\n" +
            "b.11 İşgören, kendisine işinde kullanılmak üzere teslim edilen malzeme, araç ve gereçleri işyeri dışına çıkarmamayı, amacı dışında kullanmamayı taahhüt eder; işyerine giriş ve çıkışlarında üstünün ve yanındaki eşyaların, işyerindeki dolap ve çalışma / lojman odasının aranmasına karşı koymayacağını, güvenlik personelinin bu amaçlı talimatlarına uyacağını taahhüt eder.\n" +
            "b.12 İşgören, işyerine alkollü içki veya uyuşturucu madde almış olarak gelmemeyi ve bu maddeleri işyerinde kullanmamayı, kapalı ve toplum mekânları ile işyeri tarafından yasaklanmış bölgelerde sigara içmemeyi, çalışması ile ilgili olmayan eşya ve maddeler ile taşınması ya da kullanılması yasaklanmış maddeleri işyerine sokmamayı, işyerinde konaklayan misafirlerle toplum ahlak ve iyi niyet kurallarına, iş ahlakına ve adabına uygun olmayacak şekilde ilişkiye girmemeyi, maddi çıkar ve menfaat sağlayıcı alışveriş ilişkisine girmemeyi taahhüt eder.\n" +
            "b.13 İşgören, işyerindeki makine, alet ve teçhizatı usulüne uygun olarak ve özenle kullanmayı, koruyucu tedbirleri almayı, işveren tarafından sağlanmış Kişisel Koruyucu Malzemeleri gerektiği gibi kullanmayı, İş Sağlığı ve Güvenliği ile ilgili ve işyerinde düzenlenen diğer tüm eğitimlere katılmayı, görevi ile ilgili olmayan işlerle uğraşmamayı, kendisine teslim edilmemiş makine, alet ve edevatı kullanmamayı taahhüt eder. İşveren, işgörenin kendi tedbirsizlik ve kusuru ile kendisine emanet edilen demirbaş ve diğer makine, alet, edevata ya da üçüncü kişilere zarar vermesi halinde, bu zarar ve ziyanı işçiden talep etmek hakkını saklı tutar.\n" +
            "b.14 Meslek ve sanatıyla ilgili olarak işgörenin doğrudan doğruya veya dolaylı olarak kullandığı alet, makine ve malzeme kendisine bir tutanakla teslim edilmemiş olsa bile, işgörene teslim edilmiş sayılacaktır. Mesleki bilgisizlik, usulüne uygun olarak kullanmamak, özensizlik veya dikkatsizlik nedeniyle kendisine teslim edilen bu alet ve donanım, takım, demirbaş ve malzemelerde aşırı yıpranma, bozulma, kırılma, fazla kayıp vb. gibi hallere neden olduğu takdirde ya da üçüncü kişilere zarar vermesi halinde bu zarar ve ziyanın işverence kendisinden talep edileceğini bilmektedir.\n" +
            "b.15 İşgörene kadro görevine ve işyerinde çalışma sürelerine göre mesai saatlerine rastlayan öğünlerde ve işverence belirlenen mahallerde ücretsiz yemek verilecektir.\n" +
            "b.16 İşveren, işgörene kalınacak yer tahsis etmek zorunda değildir. Ancak işçiye kalınacak yer tahsis etmesi halinde işçi kendisine verilen her türlü araç, gereç ve demirbaşı en iyi şekilde kullanmaya ve bunlara kendi kusur ve ihmaliyle vereceği zararları tazminle zorunlu olup, herhangi bir sebeple görevinden ayrılması halinde bu gibi eşyaları noksansız olarak işverene devretmeye mecburdur.\n" +
            "b.17 İşe geliş ve gidişlerde işverenin sosyal amaçla yaptığı taşımacılıkla ilgili işçiye karşı hukuki ve cezai bir sorumluluğu yoktur. Bu süreler iş süresinden sayılmaz. Aynı şekilde işçiye tahsis edilen lojman ve benzeri sosyal katkılarda işveren zorunlu değildir. İşverenin, işçilerin bir bölümüne sözleşme gereği olmaksızın, sosyal yardım amaçlı kalınacak yer tahsis etmesi, işçiler bakımından kazanılmış hak niteliğinde olmayıp, süreklilik arz edeceği anlamına gelmez.\n" +
            "b.18 İşverenin, işçilerin bir bölümüne veya tümüne sözleşme gereği olmaksızın, teşvik amaçlı olarak yapacağı süreklilik arz etmeyen nakdi ve ayni ödemeler, işçiler bakımından kazanılmış hak niteliğinde olmayıp, tekrarlanacağı anlamına gelmez.\n" +
            "b.19 İş Sözleşmesine ilişkin fesih ihbarı ve diğer ihbar, ihtar ya da ceza bildirimleri yazılı olarak yapılır. Yazılı bildirimin işçi tarafından imzadan imtina edilmek suretiyle alınmaması durumunda, durum işverenin yetkililerince bir tutanak ile tespit edilir ve işçiye tebligat bu tutanak tarihinde yapılmış sayılır.\n\n" +
            "#B 9. Sözleşmenin Askıya Alınması\n" +
            "İşyerinin mevsimlik (sezonluk) işyeri olmasından dolayı; işbu sözleşme mevsimlik (sezonluk) olup, turizm mevsiminin bitiminde askıya alınır, sözleşmenin askıya alınacağı tarih, mevsim bitiminden en geç 15 (on beş) gün önce işgörene işveren tarafından yazılı olarak bildirilir; ayrıca ekonomik, teknolojik, yapısal ve turizm sektörünü ilgilendiren krizler sebepleri ile ya da işyerinde hizmet verilen konaklayan misafir sayısının azalması sebebi ile faaliyetin önemli ölçüde azalması veya durması nedeni ile de askıya alınabilir. Anılan nedenlerin esaslı bir neden olduğunu taraflar peşinen kabul ederler; sözleşmenin askıda kaldığı bu süre içerisinde işçiye ücret vb. adı altında hiçbir ödeme yapılamaz. Belirtilen nedenlerin ortadan kalkması ya da iş mevsiminin başlaması ile bu durumun işçiye en geç 15 (on beş) gün önce yazılı olarak bildirilmesiyle iş sözleşmesi yenilenir. İşgören bu hükmü kabul eder; bu sözleşme kapsamında çalıştığı işin niteliği gereği mevsimlik bir iş olduğunu kabul ve taahhüt eder. Askı süresinin sonunda bu sözleşmede belirtilen adresine işveren tarafından yapılacak çağrı üzerine işine tekrar geri dönmediği takdirde işverenin haklı sebeple derhal tazminatsız fesih hakkı doğduğunu ve bu sebeple iş akdinin feshi durumunda askı dönemine ilişkin tüm ücret, hafta tatili vs. ücretleri ve tazminat ile ilgili her türlü dava haklarından kesin olarak ve gayrikabili rücu surette feragat ettiğini kabul ve taahhüt eder. Tesis doluluk ve sezon başlama durumuna göre kıdem sırasınca işgörenler işe başlatılır.\n\n" +
            "#B 10. Adres Bildirme Yükümlülüğü\n" +
            "İşgören sezon sonu işyerinden ayrılırken açık adresini işverene bildirmekle yükümlüdür. İşbu sözleşmede beyan etmiş olduğu adresin sabit olduğunu, bu adrese yapılacak olan tebligatların aynen kendisine yapılmış sayılacağını, bu adres değişikliğinde yeni adresini işverene yazılı olarak bir hafta içerisinde bildirmek zorunda olduğunu, bu görevi yerine getirmemekten dolayı işverenin uğrayacağı zararları ödemek zorunda kalacağını bilmektedir.\n\n" +
            "#B 11. Aile Durumu Bildirme Yükümlülüğü\n" +
            "İşgören aile durumundaki değişikliği (evlilik, çocuk doğumu, çocuk veya eş ölümü, boşanma, eşinin çalışma durumu) 15 gün içinde işverene bildirmekle yükümlüdür.\n\n" +
            "#B 12. Özen Borcu\n" +
            "Mevzuat hükümlerine, işverenin yazılı, sözlü talimatlarına ve bu sözleşmedeki yazılı hususlara aykırı hareket eden, görevinin gereği olan dikkat ve itinayı, takip ve koruma hizmetlerini ihmal eden işgörenin sözleşmesi ihbarsız ve tazminatsız feshedilebilir. Ayrıca, işgören bu sebeplerle işverenin maruz kalacağı zararı tazmin etmekle yükümlüdür. İşyerinin bir konaklama kurumu olması yönünden, işgören, konaklayanlara karşı en üst düzeyde nezaket kurallarının gereklerini yerine getirmekle yükümlüdür. Bu yükümlülük sözleşmenin devamının temel şartlarındandır.\n\n" +
            "#B 13. Yıllık İzin\n" +
            "İş Kanununa göre işgörenin yıllık izni hak etmesi halinde, her hizmet yılına karşılık yıllık izin gelecek hizmet yılı içinde kullanılır. Ancak işin ve işyerinin özelliği gereği hak edilen veya edilecek olan yıllık izni kullandırma tarihi işveren tarafından tayin olunur. Yıllık izin 10 günden aşağı olmamak üzere işveren tarafından 3 (üç)'e bölünebilir.\n\n" +
            "#B 14. Rekabet Yasağı\n" +
            "14.1 İşgören görevi dolayısıyla edindiği şirket faaliyetleri ve işyeri ile ilgili her türlü bilgi ve sırları çalışırken ve işten ayrıldıktan sonra da açıklayamaz ve şirket yönetiminin izni olmadan hiçbir şahsa, makama, basın ve yayın organına bilgi veremez.\n" +
            "14.2 İşgören, işbu sözleşme süresince veya sözleşmenin her ne nedenle olursa olsun sona ermesinden sonra; İşveren'e ait hiçbir bilgi, ticari, mali ve teknik belge, kayıt, liste, defter ve projeyi İşveren'in yazılı onayı olmadan açıklamayacağını; kendi şahsi faaliyetleri için ve/veya ücret mukabili olsun ya da olmasın başka kişi, kurum ve/veya kuruluşlar yararına kullanmayacağını; görevi gereği bilgisayar sistemlerinden yararlanıyorsa İşveren'e ait hiçbir bilgiyi herhangi bir depolama ve saklama ünitesine kaydetmeyeceğini; işinin niteliği gereği kaydetmesi gerekse bile söz konusu kayıtları işyeri dışına çıkartmayacağını; İşveren'in yazılı onayını almadan, görevi gerektirmediği takdirde, hiçbir şekilde İşveren'in ticari unvanını, işletme adını, markalarını, resim ve modellerini, fikri haklarını reklam, tanıtım, promosyon da dahil olmak üzere hiçbir amaçla kullanmayacağını kabul, beyan ve taahhüt eder. Çalışan; bu maddede sayılan beyan ve taahhütlerine aykırı davranması halinde İşveren'in her türlü zarar, ziyan ve diğer tüm fazlaya dair talep hakları saklı kalmak kaydı ile her türlü zararı tazmin etmeyi kabul, beyan ve taahhüt eder.\n" +
            "14.3 İşgören, iş sözleşmesinin herhangi bir nedenle sona ermesinden sonra [ISYERIIL] ili genelinde 2 yıl süresince, aynı sektörde faaliyet gösteren, rekabet içinde bulunan gerçek ve tüzel kişilerin personel, şirket ya da ortağı olarak aynı konularda araştırma, geliştirme ve her türlü haksız rekabet yaratacak çalışmalarda bulunmayacağını ve aynı sektörde faaliyet gösteren işyerlerinde işletme aleyhine çalışma yapmayacağını kabul ve taahhüt eder. İşgören, rekabet yasağı maddelerine uymadığı takdirde son aylık ücretinin en az 10 katı tutarında bir cezai şartı herhangi bir itirazda bulunmaksızın derhal ödemeyi kabul ve taahhüt eder.\n\n" +
            "#B 15. Diğer Hükümler\n" +
            "a) Sözleşme ile ilgili değişiklikler tarafların her ikisinin de imzası olmak kaydı ile yazılı şekle tabi olup, sözleşme hükümlerinden bir kısmının geçersiz olması, diğer hükümlerinin yürürlüğüne halel getirmez.\n" +
            "b) Yukarıda belirtilen hükümlerden herhangi birine aykırılık halinde; ihbarsız ve kıdem tazminatı ödemeksizin iş akdi feshedilir; yukarıdakilerden bir ya da birkaç nedenle sözleşmenin işveren tarafından feshinde işçi hiçbir hak talep edemez.\n" +
            "c) Sözleşmenin işveren tarafından feshinde; fesih bildiriminde sebep gösterilmediği veya gösterilen sebebin geçerli olmadığı hususunda ortaya çıkacak uyuşmazlıklar ve sözleşmenin tatbikinde doğacak uyuşmazlıklar bir ay içinde seçiminde her iki tarafın da mutabık kalacağı Özel Hakem'e götürülür.\n" +
            "d) Sözleşmenin uygulanmasında çıkacak uyuşmazlıklara, işyerinin bulunduğu yerdeki mahkemeler ve icra daireleri yetkilidir.\n\n" +
            "#B 16. Kişisel Verilerin Korunması\n" +
            "İşverenin KVK Kanunu kapsamında ve Kişisel Verileri Koruma Politikası ilkeleri çerçevesinde kişisel verilerin işlenmesi ve korunması ile ilgili işçi ile yapmış olduğu işbu hizmet sözleşmesine ek protokol işbu ana sözleşmenin ayrılmaz bir eki ve parçasıdır.\n\n" +
            "İşbu sözleşme on altı maddeden ibaret olup [BUGUN] tarihinde imzalanmış ve iki suret olarak tanzim edilmiş, bir sureti işgörene verilmiş, okunarak imzalanmakla işveren işgörene iş ve ücret vermeyi, işgören de belirtilen şartlarla iş görmeyi karşılıklı olarak kabul, beyan ve taahhüt etmişlerdir.\n" +
            "#S Eki: İşyeri Yönetmelikleri (İç Yönetmelik, Personel Yönetmeliği, Disiplin Yönetmeliği, talimatlar, İşyeri Temel İlkeleri, KVKK Aydınlatma Metni, KVKK Protokolü vb.)" +
            Imza2;

        /// <summary>
        /// Text of the fixed-term employment contract, the counterpart of BelirsizSureliSozlesme.
        /// Its parties section is an unnumbered #B heading with #K sub-parts 1) and 2), and the #B
        /// headings after it run from 3 to 15. The closing sentence says in words that the contract
        /// has fifteen articles, which matches the last heading number, so it must be edited
        /// together with any change to the headings. Besides the tags the indefinite contract uses,
        /// article 6 needs [SOZLESMEBITIS] as the end date beside [ISEGIRIS] as the start date.
        /// [FIRMAUNVAN] also appears inside sentences, once followed directly by the Turkish suffix
        /// 'da. The text closes with Imza2.
        /// </summary>
        private const string BelirliSureliSozlesme =
            "#F [FIRMAUNVAN]\n" +
            "#T BELİRLİ SÜRELİ İŞ SÖZLEŞMESİ\n" +
            "#R Sicil No: [SICILNO]\n" +
            "Aşağıda isim (unvan) ve adresi yazılı bulunan İşveren ile işçi arasında, tamamen kendi istek ve serbest iradeleri ile ve belirtilen şartlarda \"Belirli Süreli İş Sözleşmesi\" yapılmıştır. Taraflar bundan sonra \"İşveren\" ve \"İşgören\" olarak anılacaktır.\n\n" +
            "#B Taraflar\n" +
            "#K 1) İşverenin\nÜnvanı: [FIRMAUNVAN]\nAdresi: [ISYERIADRES]\nSGK İşyeri Sicil No: [ISYERISGKNO]\n" +
            "#K 2) İşgörenin\nAdı Soyadı: [ADSOYAD]\tT.C. Kimlik No: [TCKN]\n" +
            "Doğum Yeri / Tarihi: [DOGUMYERI] / [DOGUMTARIHI]\tTelefon: [CEPTEL]\n" +
            "İkamet Adresi: [ADRES] [ILCE] / [IL]\n\n" +
            "#B 3. Yapılacak İş (İşgörenin Görevi)\n[POZISYON] - [DEPARTMAN]\n" +
            "#B 4. İşe Başlama Tarihi\n[ISEGIRIS]\n" +
            "#B 5. Ücreti (TL)\nİşgörenin aylık ücreti [UCRET] TL ([UCRETTIPI]) olup banka kanalı ile kendisine ödenecektir. İşbu hizmet sözleşmesi yukarıdaki adreslerde mukim taraflar arasında aşağıdaki koşullarda imzalanmıştır. Bundan böyle [FIRMAUNVAN] işveren, [ADSOYAD] personel olarak adlandırılacaktır.\n" +
            "#B 6. Sözleşme Süresi\nİşbu sözleşme [ISEGIRIS] tarihinden [SOZLESMEBITIS] tarihi mesai bitimine kadar geçerlidir. Sürenin sonunda sözleşme herhangi bir ihbara lüzum kalmaksızın sona erer. İşbu sözleşme işyerinin yaz aylarında çalışması, kış aylarında ise kapalı olması nedeni ile belirli süreli iş sözleşmesi olarak düzenlenmiştir.\n" +
            "#B 7. Çalışma Yeri ve Görevi\n[FIRMAUNVAN]'da görevi verilmiş ve bu görev kendisi tarafından kabul edilmiştir. Personel, görevini İş Kanununa, işyeri yönetmeliğine, iş organizasyonuna ve işverenin yayınladığı diğer yönetmeliklere, sirküler hükümlerine, üstlerinin sözlü ve yazılı talimatlarına uygun olarak yapmayı kabul ve taahhüt eder. Ayrıca personel tecrübe ve mesleki birikimine uygun olarak şirketin vereceği diğer işleri ve görevleri yapmayı kabul ve taahhüt eder. Bu hizmetleri karşılığında belirtilen aylık ücret dışında herhangi bir ücret talep edemez. Personel, işveren veya işverenin göstereceği başka işveren ile hâlen çalıştığı işyeri ve başka işyerlerinde (başka il olabilir) geçici iş ilişkisi ile çalışmayı da kabul ve taahhüt eder.\n" +
            "#B 8. İşyeri Görev Değişikliği\nİşveren yönetim ve organizasyon gereği personeli, işin yapılabilmesi için personelin meslek ve sanatı ile ilgili veya yapabileceği bütün görevlerde geçici ya da devamlı çalıştırabilir. Personel görevin kendisine uygun olmadığı bahanesiyle görevin yapılmasından kaçınamaz. İşveren personelin ücretinde indirim yapmaksızın yapılan işin nevini değiştirmekte serbesttir. İşveren, personeli şirkete bağlı aynı veya değişik illerdeki diğer işyerlerine daimi veya geçici olarak aynı veya değişik göreve tayin etmekte serbesttir. Personel şirkete bağlı bir işyerinden diğer bir işyerine naklinin (tayininin) işletmenin niteliği icabı olduğunu kabul ederek, tayin olacağı yeni işyerine gitmeyi ve belirtilen süre içerisinde görevine başlamayı kabul eder. Aksi halde hakkında yasal hükümler uygulanır. İşyerinin devri veya işin bir bölümünün devri halinde, personel iş koşullarında, ücret ve görevinde önemli değişiklikler olmadıkça yeni işverenle çalışmayı peşinen kabul ve taahhüt eder.\n" +
            "#B 9. Ücret ve Fazla Mesai\n" +
            "a) Ücretler ayda bir ödenir. Ücret çalışılmış süreler için verilir. Aylık maktu ilan edilmiş ücrete fazla çalışma ücreti, hafta tatili, ulusal bayram ve genel tatil günlerinde çalışılmadan ödenmesi gereken ücretler de dahildir.\n" +
            "b) Personel işverenin istemi halinde işin gereği olarak, normal çalışma süresi dışında işverence düzenlenecek ve yasal koşullar çerçevesinde fazla çalışmaya işbu sözleşme ile muvafakat etmiştir. Fazla mesai uygulaması işveren vekilinin yazılı onayına bağlıdır. Personel işveren vekilinin yazılı onayını belgelemeden fazla mesai talebinde bulunamaz. Fazla mesainin yıllık 270 saati geçmesi halinde bu çalışmalar karşılığı fazla çalışılan her saat karşılığı gerek hafta diliminde gerekse sezonun uygun bir zamanı için serbest zaman olarak kullanmayı personel bu sözleşme ile kabul eder.\n" +
            "c) Personel, ay sonunda tahakkuk eden ve kendisine ücret bordrosu ile bildirilen ödemelere bir hafta içerisinde yazılı olarak itiraz etmediği sürece, o aya ait hizmetinden doğan bütün haklarını, ücretini, fazla mesai ücretini, ulusal bayram, hafta ve genel tatil ücretlerini almış olduğunu kabul eder.\n" +
            "d) İşveren, personeli işin gereklerine göre ulusal bayram, hafta tatili ve genel tatil günlerinde çalıştırabilir. Bu sürelerde çalıştırılan personelin ücreti 4857 sayılı yasa uyarınca ödenir.\n" +
            "e) Personel bu durumlarda istenen çalışmayı yapacağını, vardiyalı çalışma düzeninde bu düzene uymayı kabul eder.\n" +
            "f) Personelin ücretine yapılacak zam tamamen işverenin inisiyatifindedir.\n" +
            "#B 10. Çalışma Şartları ve Süresi\n" +
            "#K A) Genel Olarak\n" +
            "a.1) Personel, işyerinin özelliği itibariyle haftada 6 gün görev başında bulunacaktır. Hafta tatilini hangi gün kullanacağı işveren tarafından belirlenir. Hafta içinde kendisine hafta tatili verilen personel için Pazar günü iş günü sayılır. İşveren haftalık kanuni çalışma süresini günlere bölmekle, günlük işe başlama, ara dinlenmesi ve işin sona erme zamanlarını tespit etmekte ve değiştirmekte serbest olup, personel işverenin belirleyeceği mesai saatleri içinde görevi başında bulunup, işveren veya işveren vekilinin vereceği görev emrini zamanında ve hatasız olarak yerine getirmekle yükümlüdür. İşverenin fazla mesai, hafta tatili ve genel tatil günlerinde çalışmasına dair yazılı bir emri olmadıkça normal çalışma saatleri dışında veya tatil günlerinde yapılacak çalışmalar karşılığında fazla mesai adı altında hiçbir ücret ödenmez.\n" +
            "a.2) Haftalık normal çalışma süresi, işin gerektirdiği yoğunluk durumuna göre günde 11 saati aşmamak koşulu ile haftanın çalışılan günlerine dağıtılabilir. Bu durumlarda işveren bu çalışma şekli ile ilgili süre ve günler için memorandum yayınlar. Personel gerektiğinde bu şekilde çalışmayı kabul eder.\n" +
            "a.3) 4857 sayılı yasanın 64. maddesi gereğince telafi çalışması yapılması durumunda bu telafi çalışmaları fazla çalışma veya fazla sürelerle çalışma sayılmaz.\n" +
            "a.4) Personelin işveren tarafından belirlenen ve işyerinde ilan edilen çalışma saatlerine uymaması ve mesaiye geç kalması halinde çalışmadığı saat ücreti kesilir. Bir ay içinde iki defa geç gelen personele ihtar verilir. İhtar almış personel bir daha işe geç gelirse o gün işbaşı yaptırılmaz ve işe gelmemiş kabul edilir ve o günkü ücreti ile hafta tatili ücreti kesilir.\n" +
            "#K B) Özel Olarak\n" +
            "b.1) Deneme süresi 2 aydır. Deneme süresince sözleşme taraflarca ihbarsız ve tazminatsız olarak fesih edilebilir. İşçinin çalıştığı günler için ücret hakkı saklıdır.\n" +
            "b.2) Personel Yönetmeliği işbu sözleşmenin ayrılmaz parçasıdır.\n" +
            "b.3) Personel işyerindeki çalışma esasları, uygulanacak disiplin hükümleri ve hizmet sözleşmesinin sona ermesi yönünde personel yönetmeliği ile Genel Müdürlük ve üstlerince yayınlanan sözleşmeye uymayı kabul eder.\n" +
            "b.4) Personel, istendiğinde hizmet içi veya görevin gerektirdiği diğer eğitimlere katılmak zorundadır. Bu çeşit personelden zorunlu hizmet talep edilebilir.\n" +
            "b.5) Personel, şahsi alet ve edevatını işyerine sokmamayı, üzerinde taşımamayı, işyerine giriş ve çıkışlarda üstünün ve yanındaki eşyaların aranmasında itiraz etmeyeceğini taahhüt etmiştir.\n" +
            "b.6) Personel işbu sözleşmenin ayrılmaz parçasını teşkil eden personel yönetmeliğinin bütün hükümlerini okuduğunu ve kabul ettiğini beyan eder.\n" +
            "b.7) Personel görevi dolayısıyla edindiği şirket faaliyetleri ve işyeri ile ilgili her türlü bilgi ve sırları çalışırken ve işten ayrıldıktan sonra da açıklayamaz ve şirketin yönetiminin izni olmadan hiçbir şahsa, makama, basın ve yayın organına bilgi veremez. Personelin bu hükümlere aykırı hareket etmesi halinde işverenin tazminat hakkı saklıdır.\n" +
            "b.8) Personel görevini yapma ve yapmama karşılığında kimseden menfaat sağlayamaz.\n" +
            "b.9) Personel meslek ve sanatının olduğunu beyan etmiş olup, bu meslek ve sanatının gerektirdiği ehliyete (uzmanlığa) haiz olduğunu belirtmiştir. Bu beyanın yanlış veya eksik olması halinde, 4857 sayılı yasa gereği işbu sözleşmenin fesih edileceğini bilmektedir. İşveren ayrıca yanlış ve eksik beyandan doğan zararların tazminini personelden istemek hakkına sahiptir.\n" +
            "b.10) Personel işbu sözleşmenin yürürlüğü süresince başka bir işte çalışamaz. Ticaret yapamaz, ücretsiz de olsa sürekli veya geçici hiçbir hizmet akdi kabul edemez. Aksi halde işveren işbu sözleşmeyi ihbarsız ve tazminatsız fesih edebilir. İşveren izin verip vermemekte serbesttir.\n" +
            "b.11) Personelin işe girerken işverene verdiği sağlık raporu doğru olarak kabul edilip, ileride çıkacak hastalık ve sakatlıklardan dolayı kendisi sorumludur. İşçi, işverence alınacak sağlık tedbirlerine ve aşı gibi koruyucu hekimliğin gerektirdiği tedbirlere de uymayı kabul etmiştir.\n" +
            "b.12) Meslek ve sanatıyla ilgili olarak personelin doğrudan doğruya veya dolaylı olarak kullandığı alet, makine ve malzeme kendisine bir tutanakla teslim edilmemiş olsa bile, personele teslim edilmiş sayılacaktır. Mesleki bilgisizlik, usulüne uygun olarak kullanmamak, özensizlik veya dikkatsizlik nedeniyle kendisine teslim edilen bu alet ve ekipman, takım, demirbaş ve malzemelerde aşırı yıpranma, bozulma, kırılma, fazla kayıp vb. gibi hallere neden olduğu takdirde bu zarar ve ziyanın işverence kendisinden talep edileceğini bilmektedir.\n" +
            "b.13) Personele kadro görevine ve işyerinde çalışma sürelerine göre mesai saatlerine rastlayan öğünlerde ve işverence belirlenen mahallerde ücretsiz yemek verilecektir.\n" +
            "b.14) İşveren personele kalınacak yer tahsis etmek zorunda değildir. Ancak personele kalınacak yer tahsis etmesi halinde personel kendisine verilen her türlü araç gereç ve demirbaşı en iyi şekilde kullanmayı ve bunlara kendi kusur ve ihmaliyle vereceği zararları tazminle zorunlu olup, herhangi bir sebeple görevinden ayrılması halinde bu gibi eşyaları noksansız olarak işverene devretmeye mecburdur.\n" +
            "b.15) İşe geliş ve gidişlerde işverenin sosyal amaçla yaptığı taşımacılıkla ilgili personele karşı hukuki ve cezai bir sorumluluğu yoktur. Bu süreler iş süresinden sayılmaz. Aynı şekilde personele tahsis edilen lojman ve benzeri sosyal katkılarda işveren zorunlu değildir.\n" +
            "b.16) İşveren, personele evlilik halinde 3 gün, ana-baba-kardeş-eş ve çocuklarının ölümü halinde 3 gün izin verir.\n" +
            "#B 11. Adres Bildirme Yükümlülüğü\n" +
            "Personel işbu sözleşmede beyan etmiş olduğu adresin sabit olduğunu, bu adrese yapılacak olan tebligatların aynen kendisine yapılmış sayılacağını, bu adres değişikliğinde yeni adresini bir hafta içinde işverene yazılı olarak bildirmek zorunda olduğunu, bu görevini yerine getirmemekten dolayı işverenin uğrayacağı zararları ödemek zorunda kalacağını bilmektedir.\n" +
            "#B 12. Özen Borcu\n" +
            "Mevzuat hükümlerine, işverenin yazılı, sözlü talimatlarına ve bu sözleşmedeki yazılı hususlara aykırı hareket eden, görevinin gereği olan dikkat ve itinayı, takip ve koruma hizmetlerini ihmal eden personelden zararın bedelini ücretinden kesme hakkı mevcut olup, sözleşmesi ihbarsız ve tazminatsız fesih edilebilir. Ayrıca personel bu sebeplerle işverenin maruz kalacağı zararı tazmin etmekle yükümlüdür. İşyerinin bir konaklama kurumu olması yönünden, personel, konaklayanlara karşı en üst düzeyde nezaket kurallarının gereklerini yerine getirmekle yükümlüdür.\n" +
            "#B 13. İş Sağlığı ve Güvenliği\n" +
            "İşçi işbaşı yapmadan önce firma tarafından verilen İş Sağlığı ve İş Güvenliği eğitiminin gereklerini yerine getirmekle yükümlüdür. Bu yükümlülük sözleşmenin devamının temel şartlarındandır.\n" +
            "#B 14. KVKK\n" +
            "a) Çalışan bu sözleşme / taahhüt ile, işe başlangıç tarihinden itibaren ve istihdam süresi boyunca ve sonrasında; a.1) başta 6698 sayılı Kişisel Verilerin Korunması Kanunu (KVKK) olmak üzere yürürlükteki tüm kişisel veri koruma mevzuatına uygun hareket etmekle ve kişisel verilerin KVKK'ya uygun işlenebilmesi için işveren tarafından alınmış teknik ve idari tüm tedbirleri uygulamakla yükümlü olduğunu; a.2) işveren nezdindeki istihdamı dolayısıyla erişimi bulunan kişisel verilere yalnız kendisine tanımlanan iş faaliyetleri kapsamında erişim ve/veya değişiklik yetkisi bulunduğunun bilincinde olduğunu kabul ve beyan etmektedir.\n" +
            "b) Çalışan işbu hükümde sayılan yükümlülüklere uymadığı takdirde işverenin; b.1) Disiplin / Etik Kuruluna sevk ederek çalışan hakkında disiplin tedbiri uygulama, b.2) yükümlülüklerine aykırı davranışından dolayı işveren nezdinde doğan zararların tazminini isteme, b.3) 4857 sayılı İş Kanununun ilgili maddelerince çalışanın iş sözleşmesini geçerli veya haklı sebeple derhal feshetme hakkının saklı olduğunu kabul ve beyan etmektedir.\n\n" +
            "#B 15. Son Hükümler\n" +
            "Sözleşmede düzenlenmemiş konularda kanun ve mevzuat hükümleri saklıdır. Uyuşmazlıklarda çözüm mercii mahkeme ve icra daireleridir.\n\n" +
            "İşbu sözleşme on beş maddeden ibaret olup [BUGUN] tarihinde imzalanmış ve iki suret olarak tanzim edilmiştir." +
            Imza2;

        /// <summary>
        /// Text of the overtime consent form. Its two #B sections each number their items from 1
        /// again, so item numbers repeat between the sections. The consent paragraph holds one
        /// [?...] tag whose label includes an example in parentheses. The whole bracket, label and
        /// example included, is a single tag and has to stay intact when the wording around it is
        /// edited. Imza2 is not used here. The text ends with its own #K block that names only the
        /// consenting employee through [ADSOYAD], [DEPARTMAN] and [TCKN], followed by a bare
        /// "İmzası:". Neither [ISVERENVEKILI] nor an employer column appears anywhere in this text.
        /// </summary>
        private const string FazlaCalismaMuvafakat =
            "#F [FIRMAUNVAN]\n" +
            "#T FAZLA ÇALIŞMA MUVAFAKATNAMESİ\n" +
            "#B Ücret ve Fazla Mesai\n" +
            "1 - Ücretler ayda bir ödenir. Ücret çalışılmış süreler için verilir. İşçiye hak etmiş olduğu ücretleri ertesi ay içinde öder. Aylık maktu ilan edilmiş ücrete hafta tatili, ulusal bayram ve genel tatil günlerinde çalışılmadan ödenmesi gereken ücretler de dahildir.\n" +
            "2 - İşçi işverenin istemi halinde işin gereği olarak, normal çalışma süresi dışında işverence düzenlenecek ve yasal koşullar çerçevesinde fazla çalışmaya işbu muvafakatname ile muvafakat etmiştir. Fazla mesai uygulaması işverenin yazılı onayına bağlıdır. İşçi işverenin yazılı onayını belgelemeden fazla mesai talebinde bulunamaz. Fazla mesai ücretleri 4857 sayılı yasa uyarınca zamlı olarak ödenir veya bu çalışmalar karşılığı fazla çalışılan her saat karşılığı gerek hafta diliminde gerekse uygun bir zamanda serbest zaman olarak kullanmayı işçi bu taahhütname ile kabul eder.\n" +
            "3 - İşçinin herhangi bir aya ait bordroyu veya hesap pusulasını imza etmesi, o aya ait hizmetinden doğan bütün haklarını, ücretini, fazla mesai ücretini, ulusal bayram, hafta ve genel tatil ücretlerini almış olduğunu ve işvereni ibra etmiş olduğunu gösterir.\n" +
            "4 - İşveren, işçiyi işin gereklerine göre ulusal bayram, hafta tatili ve genel tatil günlerinde çalıştırabilir. Bu sürelerde çalıştırılan işçinin ücreti 4857 sayılı yasa uyarınca ödenir.\n" +
            "5 - İşçi bu durumlarda istenen çalışmayı yapacağını, bununla beraber vardiyalı çalışma düzenine de uymayı kabul eder.\n" +
            "#B Çalışma Şartları ve Süresi\n" +
            "1 - İşçi, işyerinin özelliği itibariyle haftada 6 gün görev başında bulunacaktır. Hafta tatilinin hangi gün kullanılacağı işveren tarafından belirlenir. İşveren haftalık kanuni çalışma süresini günlere bölmekle, günlük işe başlama, ara dinlenmesi ve işin sona erme zamanlarını tespit etmekte ve değiştirmekte serbest olup, işçi işverenin belirleyeceği mesai saatleri içinde görevi başında bulunacaktır. İşverenin fazla mesai, hafta tatili ve genel tatil günlerinde çalışılmasına dair yazılı bir emri olmadıkça normal çalışma saatleri dışında veya tatil günlerinde yapılacak çalışmalar karşılığında fazla mesai adı altında hiçbir ücret ödenmez.\n" +
            "2 - Haftalık normal çalışma süresi, işin gerektirdiği yoğunluk durumuna göre günde on bir saati aşmamak koşulu ile haftanın çalışılan günlerine dağıtılabilir. İşçi gerektiğinde bu şekilde çalışmayı kabul eder.\n" +
            "3 - 4857 sayılı yasanın 64. maddesi gereğince telafi çalışması yapılması durumunda bu telafi çalışmaları fazla çalışma veya fazla sürelerle çalışma sayılmaz.\n" +
            "4 - 4857 sayılı İş Kanununun 69. maddesi gereğince işverenin, işin gereği olarak göreceği lüzum üzerine talebi halinde yasal sınırlar dahilinde; gece çalışma yapmayı, postalar halinde vardiyalı çalışmayı hiçbir etki altında kalmaksızın kabul ediyorum.\n\n" +
            "Çalışmakta olduğum [FIRMAUNVAN] ünvanlı işyerinde, işverenin gerekli gördüğü zamanlarda ve hafta tatili, resmî ve dinî tatil günlerinde de işlerin aksatılmadan yürütülmesi için [?Muvafakat Dönemi (ör. 01.01.2026 - 31.12.2026)] tarihleri arasında istenilen gün ve saatte fazla mesai yapmaya ve denkleştirme esası içerisinde çalışmaya muvafakatım olduğunu kabul ve beyan ederim. Bu fazla mesai karşılığını işverenin uygun göreceği 6 ay içerisinde serbest zaman izni olarak da kullanmayı beyan ve taahhüt ederim.\nYukarıda yazılı çalışma şartlarımı ve zamanlarımı okuduğumu, net bir şekilde anladığımı ve kabul ettiğimi ayrıca ibra ederim.\n\n" +
            "#R Tarih: [BUGUN]\n" +
            "#K Muvafakat Eden Çalışanın\nAdı Soyadı: [ADSOYAD]\tDepartmanı: [DEPARTMAN]\nT.C. Kimlik No: [TCKN]\tİmzası:";

        /// <summary>
        /// Text of the orientation checklist. Each checklist row starts with "( )" as a tick box
        /// and contains two tab characters, which gives three cells. These line up with the
        /// three-cell #K header row above each list (subject, date, name and signature), and the
        /// dotted runs are blanks for handwriting. A row with a different number of tabs would not
        /// match its header, so new rows should copy an existing one. Section 1 has nine rows and
        /// section 2 has six, and each list is followed by a "Notlar:" line. The participant
        /// confirmation takes the training period from a [?...] tag. The text ends with a #S line
        /// instead of Imza2.
        /// </summary>
        private const string OryantasyonFormu =
            "#F [FIRMAUNVAN]\n" +
            "#T ORYANTASYON FORMU\n" +
            "#K İşe Alınan Personelin\nAdı Soyadı: [ADSOYAD]\tDepartmanı: [DEPARTMAN]\n" +
            "Pozisyonu: [POZISYON]\tİşe Giriş Tarihi: [ISEGIRIS]\n\n" +
            "#B 1. İnsan Kaynakları\n" +
            "#K Konu\tTarih\tAdı / İmza\n" +
            "( ) Kuruluşumuzun tanıtımı\t........\t....................\n" +
            "( ) Çalışma saati ve ortak sorumluluklar anlatıldı\t........\t....................\n" +
            "( ) Maaş - ücret bilgileri anlatıldı\t........\t....................\n" +
            "( ) Kuruluşumuzun politika ve kuralları anlatıldı\t........\t....................\n" +
            "( ) Operasyon politikası anlatıldı\t........\t....................\n" +
            "( ) İşyeri, iş güvenliği ve muhtemel tehlikeler hakkında bilgi verildi\t........\t....................\n" +
            "( ) Kuruluş organizasyon yapısı anlatıldı\t........\t....................\n" +
            "( ) Kuruluş fiziksel yapısı gösterildi\t........\t....................\n" +
            "( ) Diğer: ..............................................\t........\t....................\n" +
            "Notlar:\n\n" +
            "#B 2. Departman / Birim\n" +
            "#K Konu\tTarih\tAdı / İmza\n" +
            "( ) Lojman kullanma ve servis araçları kullanma talimatı okutuldu\t........\t....................\n" +
            "( ) Çalışacağı birimin ve pozisyonun tanıtımı\t........\t....................\n" +
            "( ) Görev ilişkisi olan diğer birimlerin tanıtımı\t........\t....................\n" +
            "( ) Kullanacağı ekipmanların tanıtımı\t........\t....................\n" +
            "( ) Çalışacağı bölümün tesis planındaki yeri ve ilgili bölümlerin gösterilmesi\t........\t....................\n" +
            "( ) Görevi ile ilgili çevresel değerlerin tanıtımı\t........\t....................\n" +
            "Notlar:\n" +
            "( ) Oryantasyon programı tamamlandı, işbaşı yapabilir.\n\n" +
            "#B 3. Katılımcı Onayı\n" +
            "[?Oryantasyon Başlangıç - Bitiş Tarihleri] tarihleri arasında formda gösterilen konularda oryantasyon eğitimini tamamladım.\n" +
            "Katılımcı: [ADSOYAD]\tTarih / İmza: ....................\n\n" +
            "#K Departman Müdürü\tİnsan Kaynakları Müdürü\n" +
            "Tarih / İmza\tTarih / İmza\n" +
            "#S Bu form kişinin personel dosyasında muhafaza edilir.";

        /// <summary>
        /// Text of the occupational health and safety rules instruction. It has five #B sections:
        /// general rules with 25 items, fire with 4, machinery with 4, freight lift with 5 and
        /// electrical with 12, and numbering restarts at 1 under each heading. Electrical rules 11
        /// and 12 pack lettered sub-items, a) to e) and a) to g), into one line each rather than
        /// separate lines. The header uses both [POZISYON] and [GOREVI], which are separate tags.
        /// The text ends with its own two-column #K notification block instead of Imza2. It pairs
        /// [ISVERENVEKILI] with [ADSOYAD] and puts [BUGUN] in both columns, so both parties carry
        /// the same date.
        /// </summary>
        private const string IsgKurallariTalimati =
            "#F [FIRMAUNVAN]\n" +
            "#T İŞYERİNDE UYULACAK İŞ SAĞLIĞI VE GÜVENLİĞİ KURALLARI TALİMATI\n" +
            "Adı Soyadı: [ADSOYAD]\tPozisyonu: [POZISYON]\n" +
            "Departmanı: [DEPARTMAN]\tGörevi: [GOREVI]\n\n" +
            "#B Genel Kurallar\n" +
            "1. İşyeri ilan tahtası veya panosuna, işyerinin muhtelif kısımlarına asılmış bulunan veya asılacak olan işçi sağlığı ve iş güvenliği kuralları okunacak ve bu kurallara uyulacak.\n" +
            "2. İşyerinde işçi sağlığı ve iş güvenliği konusunda asılmış ve asılacak olan tüm tedbirlere tam olarak uyulacak.\n" +
            "3. İşyeri sorumlu ve ilgilileri tarafından, zaman zaman tarafımıza bildirilecek yazılı ve sözlü kurallara uyulacak.\n" +
            "4. Şahsınıza verilen görevi, size tarif edildiği şekilde yapın, kendi işinizden başka bir işe karışmayın, amirinizin verdiği emirlere uyun.\n" +
            "5. İşyerinin muhtelif yerlerine, çeşitli maksatlar için asılmış bulunan uyarı (ikaz) levhaları tek tek okunacak, bu levhalardaki uyarılara muhakkak uyulacak.\n" +
            "6. Uyarı (ikaz) levhalarının yerleri ilgili ve sorumluların haberi ve izni olmadan değiştirilmeyecektir.\n" +
            "7. İşin gereği olarak şahsınıza verilen kişisel koruyucuları (örneğin baret, emniyet / güvenlik kemeri, lastik çizme, gözlük vb.) devamlı olarak kullanın. Bu malzemeleri eskitir, kırar veya kaybederseniz amirinize haber vererek derhal yenisini alınız. İşinizin gereği ve kendi can güvenliğiniz için çok lüzumlu olan bu koruyucuları almadan işbaşı yapmayın.\n" +
            "8. Düşme ve kayma tehlikesi olan ve üç metreden daha yüksek kısımlarda çalışırken muhakkak surette güvenlik kemerinizi belinize takın ve halatı sağlam bir yere geçirdikten sonra kancaya takın. Güvenlik kemerinin halatı kısa geldiği takdirde kendir halat alın ve bunu güvenlik kemerinin kancasına sıkıca bağladıktan ve ilave kendir halatın diğer ucunu sağlam bir yere tutturduktan sonra çalışmaya başlayın.\n" +
            "9. Şahsınıza verilen kişisel koruyucu malzemeleri iyi ve temiz bir şekilde kullanın, muhafaza edin.\n" +
            "10. Beraber çalıştığınız işçi arkadaşları ve işyerinde çalışan diğer işçileri kazaya uğratmayacak şekilde çalışın.\n" +
            "11. İşyerinizde çalıştığınız sürece sivri uçları veya keskin kenarları bulunan malzeme ve artıkları gelişigüzel atmayın ve ortalıkta bulundurmayın.\n" +
            "12. İşyerinizde çalıştığınız sürece kazaya sebep olacak veya çalışanları tehlikeli durumlara düşürecek şekilde malzeme istif etmeyin ve araçları gelişigüzel yerlere bırakmayın.\n" +
            "13. Cam, saç ve çimento harçlı levhalardan yapılmış veya eskimiş, yıpranmış ve dayanıklılığı azalmış çatılarda çalışacağınız zaman ilk önce işyeri ilgili ve sorumlularından çatı merdiveni temin edin ve bunu kullanın. Buralarda tam güvenlik sağlanmadıkça çalışmayın.\n" +
            "14. İnşaat süresince, betonarme merdiven ve sahanlıklarının boşluk tarafına ahşaptan sağlam şekilde korkuluk yapınız. Bu korkulukları, esas korkuluk yapılıncaya kadar sökmeyin.\n" +
            "15. İnşaatın veya işin yürütümü sırasında yapılan geçitlere sağlam şekilde korkuluk yapın ve bu korkulukları, geçit sökülünceye kadar sökmeyin.\n" +
            "16. Tavan veya döşemelerdeki çeşitli maksatlar için bırakılan boşluk ve deliklere (örneğin asansör, aydınlık boşluğu vb.) korkuluk yapın veya bu deliklerin üstlerini geçici bir süre uygun bir şekilde kapatın. Korkuluk veya kapakları işyeri ilgili ve sorumlularının haberi ve izni olmadan sökmeyin.\n" +
            "17. İnşaat kenarında boşluk veya delik civarında korkuluk veya kapak yok ise herhangi bir nedenle gezmeyin, bulunmayın, oturmayın ve yatmayın.\n" +
            "18. İşyeri sahası içinde hiçbir şekilde yatmayın ve uyumayın.\n" +
            "19. İşyerinde şaka yapmayın.\n" +
            "20. Yürürken önünüze bakın.\n" +
            "21. Girilmesi yasaklanan yerlere girmeyin.\n" +
            "22. Kuvvetli rüzgâr olan kısımlarda yetkili ve sorumluların (kendi amirlerinizin) izni olmadan çalışmayın.\n" +
            "23. İşyeri içinde veya civarında bulunan deniz, havuz, su birikintisi, dere, nehir gibi yerlere kati surette girmeyin. İşyeri sahası içinde bu gibi yerlerde çalışmanız gerekiyorsa, işyeri ilgili ve sorumlularının gerekli güvenlik tedbirlerini almasından sonra sadece işin gereği olarak girin.\n" +
            "24. İşyerinden izinsiz ayrılmayın. İşyerinde misafir, hemşehri ve akraba kabul etmeyin.\n" +
            "25. Meydana gelebilecek ufak bir iş kazasını işyeri ilgili ve sorumlularına haber verin.\n\n" +
            "#B Yangın ile İlgili Kurallar\n" +
            "1. Sigara içilmesi yasaklanan yerlerde sigara içmeyin, ateş yakmayın, açık alevli cihaz kullanmayın, kaynak yapmayın. İşyerinde meydana gelen en küçük bir yangını derhal sorumlu ve ilgililerine haber verin veya verdirin.\n" +
            "2. Yağ, akaryakıt, boya veya organik tozlar gibi parlayıcı maddelerin yangınlarında ve alçak gerilim tesislerindeki yangınlarda su kullanmayın.\n" +
            "3. Parlayıcı sıvılar, yağlar veya boyalardan doğacak yangınlarda, içinde köpük, karbon tetraklorür, karbondioksit ve bikarbonat tozu veya diğer etkili maddeler bulunan yangın söndürme cihazlarını kullanın.\n" +
            "4. Gerilim altındaki elektrik tesis ve cihazlarında çıkan yangınlarda karbondioksitli, bikarbonat tozlu veya benzeri etkili diğer tiplerde yangın söndürme cihazları kullanın.\n\n" +
            "#B Makine ile İlgili Kurallar\n" +
            "1. Her türlü arıza ve aksamayı derhal sorumlu ve ilgililere haber verin.\n" +
            "2. Arızalı alet, cihaz, makine ve tezgâh kullanmayın.\n" +
            "3. Çalışan makineye el ile veya başka bir malzeme ile müdahale etmeyin. Makine çalışırken yağlamayın, tamirat yapmayın veya bakım işlemine girişmeyin.\n" +
            "4. Makine durdurulduktan sonra yapılacak yağlama, tamirat ve bakım sonucunda makineye ait koruyucuları muhakkak yerine takın. Koruyucuları olmayan makineleri çalıştırmayın veya kullanmayın. Makinenin çalıştırıldığı kısımdaki uyarı levhasına muhakkak uyun.\n\n" +
            "#B Yük Asansörü ile İlgili Kurallar\n" +
            "1. Yük asansörü ile kapasitesinden daha fazla yük taşımayın.\n" +
            "2. Yük asansörü ile kesin olarak inip çıkmayın.\n" +
            "3. Yük asansörü katlarda durduğu zaman asansöre yaklaşın ve işinizi görün.\n" +
            "4. Yük asansörünün katlarda durduğu yere gerekli güvenlik tedbiri almadan yaklaşmayın.\n" +
            "5. Yük asansörünün alt tarafına yaklaşmayın.\n\n" +
            "#B Elektrik ile İlgili Kurallar\n" +
            "1. Elektrik ile ilgili arızaları elektrikçiye veya elektrik servisine yahut amirinize haber verin.\n" +
            "2. Sorumlu ve yetkili elektrikçiden başkası elektrik işi ile ilgili olarak uğraşamaz. Yasak ve tehlikelidir.\n" +
            "3. Pano veya tabloya müdahale edilmesi için pano veya tablo üzerine, çevresine hiçbir şey koymayın.\n" +
            "4. Pano veya tablo çevresine su dökmek, su sıkmak kati surette yasaktır.\n" +
            "5. İşyerinin muhtelif kısımlarında bulunan enerji nakil hattına herhangi bir nedenle yaklaşmayın ve dokunmayın. Ayrıca bu hatlara demir, boru ve buna benzer malzemeleri yaklaştırmayın ve dokundurmayın. Ölüm tehlikesi vardır.\n" +
            "6. Hat, motor, sigorta ve diğer bütün elektrik tesis ve tesisatlarında tehlike mevcuttur. Bu gibi yerlerde yapılacak işlemler (örneğin sigorta buşonu değişmesi vb.) ancak sorumlu ve yetkili kişiler tarafından gerilim olmadığı zaman yapılacaktır.\n" +
            "7. Elektrik tesisatını, aydınlatma ve kuvvet tesislerini ancak sorumlu ve yetkili elektrikçi yapabilir. Bakım, onarım, lamba takılması veya değiştirilmesi, şalter ve buna benzer elemanların takılması veya değiştirilmesi ancak sorumlu ve yetkili elektrikçi tarafından yapılabilir. Yetkisiz kimseler kati surette bu işlerle uğraşamazlar.\n" +
            "8. Sorumlu ve yetkili kişiler tarafından kontrol edilmeyen topraklamayı kullanmayın. Topraklamaya dokunmayın.\n" +
            "9. Şalteri devreden çıkarın, sonra fişi çekin veya sokun.\n" +
            "10. Yer altındaki elektrik kablolarına boru veya kazık çakmak veyahut başka bir işlem yapmak kati surette yasaktır. Ölüm tehlikesi vardır.\n" +
            "11. Elektrikli el aletlerinde uyulacak kurallar: a) Elektrikli aleti kullanmadan önce kontrol edin. b) Güvenlik topraklaması arızalı olan aleti kullanmayın. c) Dar ve rutubetli yerlerde küçük gerilimle (42 volt) çalışın. d) Hareketli ve döner kısımları korunmamış alet kullanmayın. e) Elektrikli alet ile parlayıcı ve patlayıcı ortamda çalışmayın.\n" +
            "12. Elektrik tesislerinde yapılacak çalışmalar ile ilgili kurallar: a) Şalteri serbestçe açın (bıçaklı şalterlerde bir önceki şalter açılacaktır). b) Şalterin devreye girmemesi için gerekli güvenlik tedbirlerini alın. c) Gerilim kontrolü yapın ve gerilim olmadığına emin olun. d) Topraklayın ve kısa devre yapın. e) Gerilim altındaki kısımların veya bölmelerin kapaklarını kapatın. f) İşiniz bittikten sonra, gerilim verileceği zaman yukarıda açıklanan işlemleri tersten başlayarak yapın. g) Yukarıda açıklanan işlemleri sorumlu ve yetkili elektrikçiler yapacaktır.\n\n" +
            "İşyeri tarafından tutanak halinde hazırlanan İşyerinde Uyulacak İşçi Sağlığı ve İş Güvenliği Kuralları'nı okudum. Bir suretini aldım, diğer suretini de işyerine verdim. Tutanakta açıklanan kurallara uyacağımı beyan ve kabul ederim. İşbu tutanağı tam sıhhatte olarak, kendi rızamla bilerek ve isteyerek imzaladım.\n\n" +
            "#K TEBLİĞ EDEN\tTEBELLÜĞ EDEN\n" +
            "Adı Soyadı: [ISVERENVEKILI]\tAdı Soyadı: [ADSOYAD]\nİmza / Tarih: [BUGUN]\tİmza / Tarih: [BUGUN]";

        /// <summary>
        /// Text of the health and safety undertaking. A #K identity block places [ADSOYAD],
        /// [BABAADI], [DOGUMYERI] / [DOGUMTARIHI] and [TCKN] in two tab-separated columns. Eight
        /// numbered first-person pledges follow, and only their wording fixes that count. Pledge 7
        /// ends with a [?...] tag for the protective equipment handed over, so that value is placed
        /// inline right after the colon rather than on a line of its own. The date stands on a #R
        /// line. The closing #K block pairs [ISVERENVEKILI] with [ADSOYAD] in two columns, and the
        /// text ends without Imza2.
        /// </summary>
        private const string IsgTaahhutname =
            "#F [FIRMAUNVAN]\n" +
            "#T İŞ SAĞLIĞI VE GÜVENLİĞİ TAAHHÜTNAMESİ\n" +
            "#K İşçinin Bilgileri\nAdı ve Soyadı: [ADSOYAD]\tBaba Adı: [BABAADI]\nDoğum Yeri ve Tarihi: [DOGUMYERI] / [DOGUMTARIHI]\tT.C. Kimlik No: [TCKN]\n\n" +
            "Yukarıda kimliği yazılı personelimizin işyerimizde aşağıda belirtilen şartlara muhakkak surette riayet ederek çalışacağına dair bu talimat ve tutanak muhteviyatı, tarafların serbest irade ve arzusu tahtında tanzim ve imza edilmiştir.\n" +
            "1. İşyerinde alınmış iş güvenliği tedbirlerine tamamen uyacağım.\n" +
            "2. İşyeri ilan tahtasına bir örneği asılmış bulunan İşyeri İş Güvenliği Talimatlarını okudum, bu talimatlara aynen uyacağım.\n" +
            "3. İşyerinin iş güvenliği tedbirlerini belirten ikaz ve levhaları gördüm ve okudum, bu levhalardaki ikazları daima dikkate alacağım.\n" +
            "4. Bana verilen görevi bana tarif edildiği şekilde yapacağım. Kendi işimden başka bir işe karışmayacağım. Amirimin verdiği emre uyacağım.\n" +
            "5. Elektrik ile çalışan hiçbir alet, cihaz ve tezgâha dokunmayacağım, bütün kablo ve aksamına, elektrik tesisatına el sürmeyeceğim, arızayı yetkili elektrikçiye bildireceğim.\n" +
            "6. İşimin icap ettiği kişisel emniyet malzemesinin işyerinde bulunduğunu biliyorum. İşimin türüne göre bana teslim edilen koruyucu malzemeyi iş zamanında daima kullanacağım; bu malzemeyi eskitir, kırar veya kaybedersem amirime hemen haber vererek yenisini isteyeceğim; işimin icap ettirdiği koruyucu malzemeyi almadan işbaşı yapmayacağım.\n" +
            "7. Teslim aldığım kişisel koruyucu malzeme şunlardır: [?Teslim Alınan Kişisel Koruyucu Malzemeler]\n" +
            "8. İşyerinden izinsiz ayrılmayacağım. Amirimden izinsiz işyerinde misafir, hemşehri, akraba kabul etmeyeceğim.\n\n" +
            "#R Tarih: [BUGUN]\n" +
            "#K İŞYERİ YETKİLİSİ\tİŞÇİ\nAdı Soyadı: [ISVERENVEKILI]\tAdı Soyadı: [ADSOYAD]\nİmza\tİmza";

        /// <summary>
        /// Text of the safety training record. Its main paragraph places [FIRMAUNVAN], [POZISYON]
        /// and [ADSOYAD] inside running text, so those values land mid-sentence among Turkish
        /// suffixes and words. The trainer and the training topics and duration come from two
        /// [?...] tags, each after a label on its own line. The date line here is a plain "Tarih:
        /// [BUGUN]" with no #R marker. The signature block has the same two columns as Imza2 in
        /// reverse order, with the employer and "İmza - Kaşe" on the left and the worker on the
        /// right.
        /// </summary>
        private const string IsgEgitimTutanagi =
            "#F [FIRMAUNVAN]\n" +
            "#T İŞ GÜVENLİĞİ EĞİTİM TUTANAĞI\n\n" +
            "[FIRMAUNVAN] ünvanlı işyerinde [POZISYON] görevi yapan [ADSOYAD] isimli personele yaptığı işlerde özellikle maruz kalabileceği tehlikeler, yangın halinde alınması gereken tedbirler, artık ve saçıntıların etkisiz hale getirilmesi, yük asansörünün kullanım şekilleri hususlarında alıştırma ve tecrübe suretiyle yeterli bilgiler verilmiştir.\n" +
            "Yukarıda adı geçen işçi bu hususlarda yeterli bilgilere sahip olduğu tespit edildikten sonra işe başlamıştır.\n\n" +
            "Eğitimi veren: [?Eğitimi Veren (Ad Soyad / Ünvan)]\nEğitim konuları ve süresi: [?Eğitim Konuları ve Süresi]\n\n" +
            "Tarih: [BUGUN]\n" +
            "#K İŞVEREN / İŞVEREN VEKİLİ\tİŞÇİ\nAdı Soyadı: [ISVERENVEKILI]\tAdı Soyadı: [ADSOYAD]\nİmza - Kaşe\tİmza";

        /// <summary>
        /// Text of the employee personal-data information notice. It has eight #B sections. The
        /// data categories appear as ten numbered lines, while the processing purposes and the
        /// data-subject rights are numbered inline as 1), 2) and so on within single paragraphs.
        /// The written application address reuses [ISYERIADRES]. The contact e-mail and phone come
        /// from two [?...] tags and not from named tags. Quoted titles inside the text are escaped
        /// as \". The text ends with a one-line acknowledgement that places [ADSOYAD] and [BUGUN]
        /// in two tab-separated cells. It has neither a #K signature block nor Imza2.
        /// </summary>
        private const string KvkkAydinlatma =
            "#F [FIRMAUNVAN]\n" +
            "#T ÇALIŞANLAR İÇİN KVKK AYDINLATMA METNİ\n" +
            "#B Veri Sorumlusu\n" +
            "6698 sayılı Kişisel Verilerin Korunması Kanunu (KVKK) uyarınca, veri sorumlusu sıfatıyla [FIRMAUNVAN] tarafından birtakım kişisel verileriniz işlenmektedir.\n" +
            "#B İşlenen Kişisel Veriler\n" +
            "1. Kimlik verileri (adı soyadı, uyruğu, T.C. kimlik / pasaport numarası, doğum yeri, doğum tarihi, ana adı, baba adı, medeni hali, cinsiyeti, nüfus cüzdanında yer alan bilgiler)\n" +
            "2. İletişim verileri (adresi, telefon numarası, e-posta adresi, yakınlarına ait bilgileri)\n" +
            "3. Özlük verileri (adli sicil kaydı, askerlik durum belgesi, SGK sicil numarası, görevi, brüt ücreti, işe giriş çıkış tarihi, işten çıkış sebebi, bordro, vergi kimlik bilgileri, BES bilgileri)\n" +
            "4. Hukuki işlem verileri (adli makamlarla yazışmalardaki bilgiler, dava dosyasındaki bilgiler)\n" +
            "5. Finansal bilgiler (banka hesap bilgileri)\n" +
            "6. İşlem güvenliği bilgileri (IP adresi bilgileri, internet sitesi giriş çıkış bilgileri, şifre ve parola bilgileri)\n" +
            "7. Görsel ve işitsel kayıtlar (çalışanın fotoğrafı)\n" +
            "8. Mesleki deneyim verileri (öğrenim durumu / diploma bilgileri, önceki iş bilgileri, yabancı dil bilgisi, kurs / seminer / eğitimlere ait bilgiler)\n" +
            "9. Sağlık verileri (engellilik durumu, kan grubu, kişisel sağlık bilgileri, sigara kullanıp kullanmadığı)\n" +
            "10. Fiziksel mekân güvenliği verileri (giriş çıkış kayıt bilgileri, güvenlik kamerası bilgileri)\n" +
            "#B Kişisel Verilerin İşlenme Amaçları\n" +
            "Yukarıda sayılan kişisel veriler; 1) çalışanlar için iş akdi ve mevzuat kaynaklı yükümlülüklerin yerine getirilmesi, 2) çalışanlar için yan haklar ve menfaatleri süreçlerinin yürütülmesi, 3) insan kaynakları süreçlerinin yürütülmesi, 4) iletişim faaliyetlerinin yürütülmesi, 5) hukuk işlerinin takibi ve yürütülmesi, 6) yetkili kişi, kurum ve kuruluşlara bilgi verilmesi, 7) finans ve muhasebe işlerinin yürütülmesi, 8) görevlendirme süreçlerinin yönetilmesi, 9) acil durum yönetimi süreçlerinin yürütülmesi, 10) iş sağlığı / güvenliği faaliyetlerinin yürütülmesi, 11) fiziksel mekân güvenliğinin sağlanması amaçları ile sınırlı olarak kaydedilmektedir.\n" +
            "#B Kişisel Veri İşlenmesinin Hukuki Sebebi\n" +
            "Bu kişisel veriler, 6698 sayılı Kanun'un 5. maddesinin 2. fıkrasının: (a) bendine (kanunlarda açıkça öngörülmesi); (c) bendine (bir sözleşmenin kurulması veya ifasıyla doğrudan doğruya ilgili olması kaydıyla, sözleşmenin taraflarına ait kişisel verilerin işlenmesinin gerekli olması); (ç) bendine (veri sorumlusunun hukuki yükümlülüğünü yerine getirebilmesi için zorunlu olması); (e) bendine (bir hakkın tesisi, kullanılması veya korunması için veri işlemenin zorunlu olması); (f) bendine (ilgili kişinin temel hak ve özgürlüklerine zarar vermemek kaydıyla, veri sorumlusunun meşru menfaatleri için veri işlenmesinin zorunlu olması) hukuki sebeplerine dayalı olarak işlenmektedir.\n" +
            "Adli sicil kaydı 6698 sayılı Kanun'un 6. maddesinin 3. fıkrası gereğince kanunda öngörüldüğü için açık rıza alınmaksızın, sağlık bilgileri ise 6698 sayılı Kanun'un 6. maddesinin 2. fıkrası doğrultusunda açık rıza verilmesi halinde işlenecektir.\n" +
            "#B Kişisel Verilerin Toplanma Yöntemi\n" +
            "Bu kişisel veriler, yukarıda belirtilen hukuki sebeplere dayalı olarak formlar, sözleşmeler, güvenlik kameraları ya da bilgisayar aracılığıyla, kısmen otomatik veya otomatik olarak ya da bir veri kayıt sisteminin parçası olmak kaydıyla otomatik olmayan yollarla işlenmektedir.\n" +
            "#B Kişisel Verilerin Aktarılması\n" +
            "Tüm bu kişisel veriler, ilgili kamu kurumları ve talep halinde adli merciler dışında üçüncü kişiler ile paylaşılmamaktadır. Bahse konu kişisel verilerin hiçbiri yurt dışına aktarılmamaktadır. İşlenen tüm kişisel veriler KVKK hükümlerine uygun idari ve teknik tedbirlerin alınması suretiyle muhafaza edilmektedir.\n" +
            "#B Kişisel Veri Sahibinin (İlgili Kişinin) Hakları\n" +
            "Kanunun \"ilgili kişinin haklarını düzenleyen\" 11. maddesi kapsamında veri sorumlusuna başvurarak kendisiyle ilgili; 1) kişisel veri işlenip işlenmediğini öğrenme, 2) kişisel veri işlenmişse buna ilişkin bilgi talep etme, 3) kişisel verilerin işlenme amacını ve bunların amacına uygun kullanılıp kullanılmadığını öğrenme, 4) yurt içinde veya yurt dışında kişisel verilerin aktarıldığı üçüncü kişileri bilme, 5) kişisel verilerin eksik veya yanlış işlenmiş olması halinde bunların düzeltilmesini isteme, 6) Kanunun 7. maddesinde belirtilen şartlar çerçevesinde kişisel verilerin silinmesini veya yok edilmesini isteme, 7) (d) ve (e) bentleri uyarınca yapılan işlemlerin, kişisel verilerin aktarıldığı üçüncü kişilere bildirilmesini isteme, 8) işlenen kişisel verilerin münhasıran otomatik sistemler vasıtasıyla analiz edilmesi suretiyle kendi aleyhine bir sonucun ortaya çıkmasına itiraz etme, 9) kişisel verilerin kanuna aykırı olarak işlenmesi sebebiyle zarara uğraması halinde zararın giderilmesini talep etme haklarına sahiptir.\n" +
            "\"Veri Sorumlusuna Başvuru Usul ve Esasları Hakkında Tebliğ\" uyarınca; veri sahipleri bu taleplerini Türkçe olarak iletmek zorundadır. Taleplerin yazılı olarak, KEP adresi ile veya ilgili kişi tarafından veri sorumlusuna daha önce bildirilen ve sisteminde kayıtlı bulunan elektronik posta adresinin kullanılması suretiyle iletilmesi gerekmektedir. Başvurular ilgili tebliğin 5. maddesinin 2. fıkrasında sayılan zorunlu unsurları barındırmalıdır, aksi takdirde değerlendirmeye alınmayacaktır.\n" +
            "#B Veri Sorumlusu İletişim Bilgileri\n" +
            "Yazılı Başvuru Adresi: [ISYERIADRES]\n" +
            "E-posta: [?Veri Sorumlusu E-posta]\tTel: [?Veri Sorumlusu Telefon]\n\n" +
            "Aydınlatma metnini okudum, bir nüshasını teslim aldım.\n" +
            "Adı Soyadı: [ADSOYAD]\tTarih / İmza: [BUGUN]";

        /// <summary>
        /// Text of the personal-data protection protocol. Item 9 states in words that the protocol
        /// has 12 items, and the text indeed has twelve numbered paragraphs, so any change to the
        /// numbering must also update item 9. Item 11 ends with a semicolon and runs on into item
        /// 12, whose next line holds the two consent choices. These are two "( )" options split by
        /// a tab, each followed by its own dotted signature blank. The parties paragraph uses
        /// [ISYERIADRES], [FIRMAUNVAN], [POZISYON] and [ADSOYAD]. The closing #K block puts
        /// [FIRMAUNVAN] in the employer column in place of [ISVERENVEKILI].
        /// </summary>
        private const string KvkkProtokol =
            "#F [FIRMAUNVAN]\n" +
            "#T KİŞİSEL VERİLERİN KORUNMASI PROTOKOLÜ\n" +
            "İşbu kişisel verilerin korunması protokolü, 6698 sayılı Kişisel Verilerin Korunması Kanunu kapsamında, iş ilişkisi nedeniyle elde edilen veya işlenen her türlü kişisel verinin özel hayatın gizliliği esası çerçevesinde işlenmesi usul ve esaslarını belirlemek üzere düzenlenmiştir.\n" +
            "İş ilişkisinin tarafları, [ISYERIADRES] adresinde kurulu bulunan [FIRMAUNVAN] (bundan sonra \"İŞVEREN\" olarak anılacaktır) ve [POZISYON] unvanıyla görev yapan [ADSOYAD] isimli kişi (bundan sonra \"PERSONEL\" olarak anılacaktır) olup 6698 sayılı Kişisel Verilerin Korunması Kanunu'na göre \"kişisel verilerin sahibi\" PERSONEL, \"veri sorumlusu\" ise İŞVEREN'dir.\n" +
            "1. Kişisel veri, kimliği belirli veya belirlenebilir gerçek kişiye ilişkin her türlü bilgiyi ifade etmekte olup, 4857 sayılı İş Kanununun 75. maddesince düzenlenen özlük dosyasında muhafaza edilen tüm bilgi ve belgeler kişisel veri kapsamındadır. Özlük dosyasında yer alan kimlik fotokopisi, adli sicil kaydı, ikametgâh, fotoğraf, cv, diploma, askerlik durumunu gösterir belge, sağlık raporları, işe giriş bildirgesi, işten ayrılış bildirgesi, aylık prim ve hizmet belgesi, aile durum bildirimi, engelliliği gösterir rapor, vergi indirim yazısı ve eğitim belgeleri, iş sözleşmesi ve iş ilişkisinden kaynaklanan diğer yasal belgelerde yer alan tüm bilgiler kişisel veri olarak kabul edilmiştir.\n" +
            "2. Personel, iş ilişkisinin yürütümü açısından yasal olarak tutulması gereken ve kendisinden istenen kişisel verileri işverene vermek zorundadır. Kişisel veri kapsamındaki bilgi ve belgelerin usulüne uygun şekilde verilmemesi nedeniyle, işverenin yerine getiremediği yasal yükümlülükler nedeniyle doğabilecek zararlardan personel sorumludur.\n" +
            "3. Kişisel verilerin elde edilmesi, depolanması, kaydedilmesi, muhafaza edilmesi, değiştirilmesi gibi verilerin üzerinde yapılan her türlü işlemin usulüne göre yapılması işveren sorumluluğundadır. İşveren, verilerin usulüne uygun olarak işlenmemesi nedeniyle doğabilecek zararlardan dolayı 6698 sayılı Kanun kapsamında hukuki işlemlerin yapılabileceğini kabul etmiştir.\n" +
            "4. İşveren, tüm kişisel verileri iş ilişkisinin ispatlanması, ücret ve ücrete ilişkin bilgilerin kayıt altına alınması, Maliye, Sosyal Güvenlik Kurumu ve diğer kurumlara yasal bildirimlerin yapılabilmesi, iş sağlığı ve güvenliği esaslarının uygulanabilmesi, kanunlardan doğan yükümlülüklerin yerine getirilmesi, çalışma koşullarının belirlenmesi amacıyla kullanmayı kabul etmiştir. Personel, kişisel verilerin yasal yükümlülükler çerçevesinde işleneceğinin bilgisine sahiptir.\n" +
            "5. Personel, kendisine ait kişisel verilerin ne şekilde işlendiğine dair bilgileri, veriyi işleyen olarak işveren tarafından yetkilendirilen insan kaynakları sorumlusundan alabilecektir. Personel, kişisel verilerin işlenmesine yönelik bilgi alacağı birim ve sorumluyu tanımış ve kabul etmiştir.\n" +
            "6. Personel, kendisine ait kişisel verilerin yanında işin niteliği gereğiyle, görev ve unvanının getirdiği sorumluluk çerçevesinde elde ettiği kişisel verileri 6698 sayılı Kişisel Verilerin Korunması Kanununda belirtilen usul ve esaslara uygun şekilde muhafaza edeceğini kabul etmiştir.\n" +
            "7. Personelin işverene iletmiş olduğu kimlik, adres vs. gibi bazı personele ait kişisel verilerin işveren tarafından işin yürütümü ile ilgili olarak kullanılabileceğine, personelin bu kullanıma peşinen muvafakat ettiğini ve Kişisel Verilerin Korunması Kanununa aykırılık teşkil etmediğini beyan ve taahhüt etmiştir.\n" +
            "8. Personel, görevi nedeniyle veya göreviyle ilgili olmasa dahi şirket ve faaliyet alanı ile ilgili bilgi veya sırları veya diğer çalışanlara, misafirlere, tedarikçilere ait kişisel verileri şirketin yazılı onayı olmaksızın kullanmayacağını, saklamayacağını, ifşa etmeyeceğini, ücret bilgisi dâhil iş hayatına ilişkin tüm bilgi ve sırları üçüncü şahıslarla paylaşmayacağını, Kişisel Verilerin Korunması Kanunu'na aykırı hareket etmeyeceğini taahhüt etmiştir.\n" +
            "9. İşbu protokol toplamda 12 maddeden ibaret olup, taraflar protokolde yer alan düzenlemelerin uygulanmasını kabul etmiş ve mutabık kalmışlardır.\n" +
            "10. [FIRMAUNVAN] (Veri Sorumlusu) tarafından hazırlanan aydınlatma formu ile çalışan - işveren ilişkisi bakımından işlenecek olan kişisel verilerimin neler olduğu, bu verilerin ne amaçla işleneceği, işlenmesindeki hukuki sebebin ne olduğu, hangi yöntemlerle toplandığı, yurt içinde ve yurt dışında başka kişi ya da kurumlara aktarılıp aktarılmayacağı ve veri sahibi olarak haklarımın neler olduğu hususlarında bilgilendirildim.\n" +
            "11. İşverenim tarafından işlenecek kişisel verilerimden sağlık verilerimin (engellilik bilgisi, kan grubu, kişisel sağlık bilgileri vs.) kaydedilmesine, hukuki ilişki ve sonrasında ilgili yasal mevzuatta belirtilen süre boyunca muhafaza edilmesine;\n" +
            "12. Kişisel verilerinizin işlenmesine yönelik tercihinizi belirtiniz:\n" +
            "( ) RIZAM VARDIR   İmza: ....................\t( ) RIZAM YOKTUR   İmza: ....................\n\n" +
            "#R Tarih: [BUGUN]\n" +
            "#K PERSONEL\tİŞVEREN / VERİ SORUMLUSU\nAdı Soyadı: [ADSOYAD]\t[FIRMAUNVAN]\nİmza\tİmza - Kaşe";

        /// <summary>
        /// Text of the uniform request, a short internal note. It has a #R date line, an addressee
        /// line, and two tab-separated lines of employee values. The sizes come from [?Beden ve
        /// Ölçüler] instead of a named tag. In the closing #K block, human resources sits on the
        /// left with a date and signature line and the receiving employee on the right. In that
        /// right cell, [ADSOYAD] and the word İmza are separated by spaces and not a tab, so they
        /// stay inside one column. The signature section is written out here and does not use
        /// Imza2.
        /// </summary>
        private const string UniformaTalep =
            "#F [FIRMAUNVAN]\n" +
            "#T ÜNİFORMA TALEP FORMU\n" +
            "#R Tarih: [BUGUN]\n" +
            "Üniforma / Çamaşırhane Sorumlusunun Dikkatine,\n\n" +
            "Adı Soyadı: [ADSOYAD]\tDepartmanı: [DEPARTMAN]\nGörevi: [POZISYON]\tİşbaşı Tarihi: [ISEGIRIS]\n" +
            "Beden / Ölçüler: [?Beden ve Ölçüler]\n\n" +
            "Yukarıda ismi yazılı personelin üniforma işlemleri için gereğinin yapılmasını rica ederim.\n\n" +
            "#K İnsan Kaynakları\tTeslim Alan Personel\nTarih / İmza\tAdı Soyadı: [ADSOYAD]   İmza";

        /// <summary>
        /// Text of the staff-housing rules. It has four #B headings: purpose, scope, responsibility
        /// and application, and the last one holds twelve numbered rules. In two places
        /// [FIRMAUNVAN] is followed directly by the suffix 'da with no space. A company name that
        /// carries trailing spaces would therefore split it from that suffix. The acknowledgement
        /// line places [ADSOYAD] and [BUGUN] in two tab-separated cells. The closing #K block only
        /// names the preparing and approving roles by title and contains no tags.
        /// </summary>
        private const string LojmanTalimati =
            "#F [FIRMAUNVAN]\n" +
            "#T LOJMAN KULLANIM TALİMATI\n" +
            "#B Amaç\n" +
            "[FIRMAUNVAN]'da çalışan personellerin lojmanda yaşam kurallarını belirlemek amaçlanmaktadır.\n" +
            "#B Kapsam\n" +
            "[FIRMAUNVAN] tüm çalışanlarını kapsar.\n" +
            "#B Sorumluluklar\n" +
            "Bu talimatın uygulanmasından İnsan Kaynakları Müdürü sorumludur.\n" +
            "#B Uygulama\n" +
            "1. Lojmanda kalan personelin isim listesi lojman sorumlusunda vardır; lojman sorumlusunun bilgisi dışında oda değişikliği yapılamaz.\n" +
            "2. Lojmanda yangın söndürme cihazları ve ilk yardım dolabı bulunmaktadır, gerekli hallerde kullanılabilir.\n" +
            "3. Zimmetle verilmiş yatak takımı, havlu vb. veya tüm demirbaş malzemeden kullanıcı sorumludur; malzemelerin kötü kullanımından dolayı hasar varsa ilgili kişiden bedeli tahsil edilir.\n" +
            "4. Oda görünümlerini değiştirecek veya bozacak düzenlemeler izinsiz yapılamaz, duvar ve kapılara çivi çakılamaz ya da yapıştırılamaz.\n" +
            "5. Odalarda yiyecek ve alkol bulundurulamaz, kumar oynanmaz.\n" +
            "6. Odalarda yüksek sesle konuşmak ve yüksek sesle müzik dinlemek yasaktır.\n" +
            "7. Oda ve balkonlarda sigara içmek yasaktır (sigara içilen odada konaklayan tüm personeller sorumludur). Sigara yalnız işyerinin belirlediği alanda içilir.\n" +
            "8. Tüp, elektrikli ocak ve benzeri elektrikli aletler kullanmak kesinlikle yasaktır.\n" +
            "9. Oda zeminlerine halı, yolluk vs. sermek yasaktır. Odalarda sadece bilgisayar bulundurulabilir.\n" +
            "10. Lojmanda kalan tüm personel birbirlerini rahatsız edecek davranışlardan kaçınmalıdır; lojman bir toplu yaşam alanıdır ve kişilerin birbirlerine saygılı olması gerekmektedir.\n" +
            "11. Lojmana lojman sorumlusunun izni olmadan ziyaretçi kabul edilmesi yasaktır.\n" +
            "12. Lojmandaki kafeterya, spor ve sosyal alanlar sosyal hayatı desteklemek ve geliştirmek amaçlı düşünülmüştür; kullanım kurallarına uyulur.\n\n" +
            "Talimatı okudum, bir nüshasını aldım, kurallara uyacağımı kabul ederim.\n" +
            "Personelin Adı Soyadı: [ADSOYAD]\tTarih / İmza: [BUGUN]\n\n" +
            "#K Hazırlayan\tOnaylayan\nİnsan Kaynakları Müdürü\tGenel Müdür";

        /// <summary>
        /// Text of the housing placement form, laid out in two parts. In the first part, human
        /// resources asks the housing officer to house the employee and signs under a #K line. In
        /// the second part, the housing officer reports the placement back to human resources. That
        /// report sentence embeds three [?...] tags, for floor, room number and permanent or
        /// temporary stay, each directly followed by Turkish words ("kat", "nolu odaya", "olarak").
        /// Their values should therefore be short phrases. The final #K block puts the housing
        /// officer and the employee side by side. The employee cell joins [ADSOYAD] and İmza with
        /// spaces, so they form a single column.
        /// </summary>
        private const string LojmanYerlesim =
            "#F [FIRMAUNVAN]\n" +
            "#T LOJMAN YERLEŞİM FORMU\n" +
            "#R Tarih: [BUGUN]\n" +
            "Lojman Sorumlusunun Dikkatine,\n" +
            "Adı Soyadı: [ADSOYAD]\tDepartmanı: [DEPARTMAN]\nGörevi: [POZISYON]\tİşe Giriş: [ISEGIRIS]\n" +
            "Yukarıda ismi yazılı personelin lojmanımızda konaklaması için gerekli işlemlerin yapılmasını rica ederim.\n" +
            "#K İnsan Kaynakları Müdürü\nTarih / İmza\n\n" +
            "İnsan Kaynakları Müdürlüğünün Dikkatine,\n" +
            "Yukarıda adı geçen personel, personel lojmanı [?Kat] kat [?Oda No] nolu odaya [?Kalıcı / Geçici] olarak yerleştirilmiştir. Bilgilerinize sunarım.\n" +
            "#K Lojman Sorumlusu\tPersonel\nTarih / İmza\tAdı Soyadı: [ADSOYAD]   İmza";

        /// <summary>
        /// Text of the housing letter addressed to an authority. The addressee line is marked #K,
        /// and the body refers to the employee by [ADSOYAD]. A #B identity section then repeats
        /// [ADSOYAD] and adds [TCKN], [SICILNO], [BABAADI], [DOGUMYERI] / [DOGUMTARIHI] and
        /// [CEPTEL] in tab-separated pairs. The housing address comes from [?Lojman Adresi] instead
        /// of a named tag. The text closes with a single human-resources signature cell and no
        /// employee signature, and it does not use Imza2.
        /// </summary>
        private const string LojmanYazisi =
            "#F [FIRMAUNVAN]\n" +
            "#T LOJMAN YAZISI\n" +
            "#R Tarih: [BUGUN]\n" +
            "#K İlgili Makama,\n" +
            "Aşağıda açık kimliği yazılı Sn. [ADSOYAD] işletmemizde çalışmakta olup, işletmemize bağlı aşağıda açık adresi yazılı olan Personel Lojmanımızda kalmaktadır. Bu belge kendi isteği üzerine verilmiştir.\n" +
            "Gereğini bilgilerinize sunarım.\n\n" +
            "#B Kimlik Bilgileri\n" +
            "T.C. Kimlik Numarası: [TCKN]\tSicil No: [SICILNO]\nAdı Soyadı: [ADSOYAD]\tBaba Adı: [BABAADI]\n" +
            "Doğum Yeri / Tarihi: [DOGUMYERI] / [DOGUMTARIHI]\tCep Telefonu: [CEPTEL]\nLojman Adresi: [?Lojman Adresi]\n\n" +
            "#K İnsan Kaynakları\nAdı Soyadı / İmza - Kaşe";

        /// <summary>
        /// Text of the asset handover record. The body sentence places [DEPARTMAN], [POZISYON],
        /// [ADSOYAD] and [SICILNO] mid-sentence, the registry number inside parentheses. The
        /// handed-over items come from one [?Teslim Edilen Eşyalar] tag in its own #B section, so
        /// the whole list sits at that single spot. [?Açıklama] uses the same label as in the entry
        /// form and the exit cover letter. In the closing #K block, the person handing over is
        /// taken from [?Teslim Eden] instead of [ISVERENVEKILI]. The receiver is [ADSOYAD].
        /// </summary>
        private const string ZimmetTutanagi =
            "#F [FIRMAUNVAN]\n" +
            "#T ZİMMET TESLİM TUTANAĞI\n" +
            "#R Tarih: [BUGUN]\n" +
            "Aşağıda yazılı demirbaş / ekipman, [DEPARTMAN] departmanında [POZISYON] olarak görev yapan Sayın [ADSOYAD] (Sicil No [SICILNO]) tarafından sağlam ve çalışır durumda teslim alınmıştır. Zimmetli eşya, işten ayrılma halinde aynı durumda iade edilir; kusurla verilen zarar personelden tahsil edilir.\n\n" +
            "#B Teslim Edilen Eşya ve Adetleri\n" +
            "[?Teslim Edilen Eşyalar]\n\n" +
            "#B Açıklama\n" +
            "[?Açıklama]\n\n" +
            "#K TESLİM EDEN\tTESLİM ALAN\nAdı Soyadı: [?Teslim Eden]\tAdı Soyadı: [ADSOYAD]\nİmza\tİmza";

        /// <summary>
        /// Text of the performance review form. It has two #B sections of ten criteria each. Each
        /// heading line carries a tab and a second "Puan" cell, so the heading itself has two
        /// columns. The #S line sets the scale at 10, 6, 3 or 0 per criterion, so each section can
        /// reach at most 10×10 = 100. For example, four ÇOK İYİ, four İYİ and two ORTA ratings give
        /// 40 + 24 + 6 = 70. The totals and the average are dotted blanks, so the text computes
        /// nothing. Four signing roles follow as two #K pairs.
        /// </summary>
        private const string PerformansFormu =
            "#F [FIRMAUNVAN]\n" +
            "#T PERFORMANS DEĞERLENDİRME FORMU\n" +
            "Adı Soyadı: [ADSOYAD]\tDepartmanı: [DEPARTMAN]\n" +
            "Görevi: [POZISYON]\tDeğerlendirme Tarihi: [BUGUN]\n" +
            "#S Her soru 10 puan değerindedir. Puanlama: ÇOK İYİ (10) - İYİ (6) - ORTA (3) - KÖTÜ (0)\n\n" +
            "#B Kişisel Davranış\tPuan\n" +
            "Şirkete Bağlılık\t......\n" +
            "Misafire Karşı Davranış\t......\n" +
            "Amirlerine Karşı Davranış\t......\n" +
            "Mesai Arkadaşlarına Karşı Davranış\t......\n" +
            "Kendini Geliştirme\t......\n" +
            "Güvenilirlik\t......\n" +
            "Kendine Güven\t......\n" +
            "Genel Ahlak\t......\n" +
            "Dış Görünüşe Verilen Önem\t......\n" +
            "İletişim Kurabilme\t......\n" +
            "#K Toplam\t......\n\n" +
            "#B Mesleki Davranış\tPuan\n" +
            "İş Bilgisi\t......\n" +
            "İş Bilgisini Uygulayabilme\t......\n" +
            "Standartları Başarma\t......\n" +
            "Verilen Eğitimi Alabilme\t......\n" +
            "Sorumlulukları Alabilme\t......\n" +
            "İş Disiplini\t......\n" +
            "Takım Çalışması\t......\n" +
            "İnisiyatif Kullanma\t......\n" +
            "Misafir Hizmeti\t......\n" +
            "Verimlilik\t......\n" +
            "#K Toplam\t......\n\n" +
            "Kişisel Davranış: ......\tMesleki Davranış: ......\tOrtalama Puan: ......\n" +
            "#B Yorum\n" +
            "[?Yorum]\n\n" +
            "#K Departman Müdürü\tİnsan Kaynakları Müdürü\n" +
            "Tarih / İmza\tTarih / İmza\n" +
            "#K İşletme Müdürü\tGenel Müdür (Onay)\n" +
            "Tarih / İmza\tTarih / İmza";

        /// <summary>
        /// Text of the staff satisfaction survey. Question 1 offers yes or no as two tab-separated
        /// "( )" cells. Questions 2 to 8 follow a four-cell #K header, the question plus three
        /// answer columns, and each question line has three tab-separated "( )" cells to match it.
        /// Question 9 asks for six reasons to be ranked 1 to 6, laid out as two lines of three
        /// tabbed cells. Question 10 offers three choice lines. Two free-text sections of three
        /// dotted lines each follow. Only the identity tags at the top are filled, and the text
        /// ends on a dotted line with no signature block.
        /// </summary>
        private const string MemnuniyetAnketi =
            "#F [FIRMAUNVAN]\n" +
            "#T PERSONEL MEMNUNİYET ANKETİ\n" +
            "Adı Soyadı: [ADSOYAD]\tDepartmanı: [DEPARTMAN]\n" +
            "Görevi: [POZISYON]\tTarih: [BUGUN]\n" +
            "Bu anket, çalışmakta olduğunuz işletmenin ve sizin çalışma koşullarınızın değerlendirilmesi amacıyla hazırlanmıştır. Sizlerin daha iyi bir çalışma ortamında çalışması hepimizin ortak başarısını sağlayacaktır.\n\n" +
            "1. Genel anlamda işletmemizde çalıştığınız için mutlu musunuz?\t( ) Evet\t( ) Hayır\n\n" +
            "#K Değerlendirme Soruları\tKatılmıyorum\tKararsızım\tKatılıyorum\n" +
            "2. İşimi severek yapıyorum.\t( )\t( )\t( )\n" +
            "3. İşletmemin amaçlarını biliyor ve misafir memnuniyetine önem veriyorum.\t( )\t( )\t( )\n" +
            "4. Departmanımda görev dağılımının adil olarak yapıldığını düşünüyorum.\t( )\t( )\t( )\n" +
            "5. Departmanımda takım çalışmasının uyumlu olduğunu düşünüyorum.\t( )\t( )\t( )\n" +
            "6. Departmanımda çalışma düzenimden memnunum.\t( )\t( )\t( )\n" +
            "7. İşletmemizde yemekhaneden ve sunulan yemeklerden memnunum.\t( )\t( )\t( )\n" +
            "8. Departman Müdürümüzün tavır ve davranışları motive edici yöndedir.\t( )\t( )\t( )\n\n" +
            "#B 9. Bu İşletmede Bulunma Nedenleriniz (1'den 6'ya sıralayınız)\n" +
            "İş Güvencesi: ......\tMaaş: ......\tSosyal İmkânlar: ......\n" +
            "Eğitim İmkânları: ......\tMeslekte (Kariyerde) İlerleme: ......\tİyi Bir Çalışma Ortamı: ......\n\n" +
            "#B 10. İş Değiştirmeye Karar Verirsem\n" +
            "( ) Turizm sektöründe devam etmek istiyorum.\n" +
            "( ) Turizm sektörü dışında farklı bir sektör düşünüyorum.\n" +
            "( ) Hayır, düşünmüyorum.\n\n" +
            "#B İşletmemizde sizi olumsuz etkileyen 3 şey nedir?\n" +
            "1. ....................................................................\n" +
            "2. ....................................................................\n" +
            "3. ....................................................................\n" +
            "#B İşletmemizde sizi olumlu etkileyen 3 şey nedir?\n" +
            "1. ....................................................................\n" +
            "2. ....................................................................\n" +
            "3. ....................................................................";

        /// <summary>
        /// Text of the resignation letter. It is addressed through two #K lines. The second line
        /// uses [ISYERIILCE] / [ISYERIIL], and of these tags [ISYERIILCE] appears in no other text
        /// here. The body sentence holds two [?...] tags separated only by a space: first the
        /// reason, whose label includes an example in parentheses, then the date. That date is
        /// followed by "tarihi itibariyle", so it should be a bare date. The closing is five
        /// separate #R lines, each carrying its own marker, ending with a bare "İmza:". Imza2 is
        /// not used.
        /// </summary>
        private const string IstifaDilekcesi =
            "#F [FIRMAUNVAN]\n" +
            "#T İSTİFA DİLEKÇESİ\n\n" +
            "#K [FIRMAUNVAN] İNSAN KAYNAKLARI MÜDÜRLÜĞÜNE,\n" +
            "#K [ISYERIILCE] / [ISYERIIL]\n\n" +
            "İşyerinizde [ISEGIRIS] tarihinden bu yana [POZISYON] görevinde çalışmaktayım. [?İstifa Nedeni (ör. Özel nedenlerimden dolayı)] [?İstifa Tarihi] tarihi itibariyle kendi isteğimle istifa ediyorum.\n" +
            "Gereğini bilgilerinize arz ederim.\n\n" +
            "#R Saygılarımla,\n#R Tarih: [BUGUN]\n#R Adı Soyadı: [ADSOYAD]\n#R T.C. Kimlik No: [TCKN]\n#R İmza:";

        /// <summary>
        /// Text of the clearance form used when employment ends. Its two #K header blocks cover the
        /// workplace and the employee, and the employee block adds [CIKISTARIHI] and [CIKISNEDENI].
        /// The department sign-off table has a four-cell #K header, and each of its six rows
        /// contains three tabs to match. The first row puts [DEPARTMAN] in parentheses inside the
        /// row label, so the employee's own department becomes one row. In each row, the second
        /// cell holds both "( ) Var" and "( ) Yok" joined by spaces, so they stay inside one cell.
        /// The closing block has Imza2's layout with PERSONEL in place of İŞÇİ.
        /// </summary>
        private const string IlisikKesmeFormu =
            "#F [FIRMAUNVAN]\n" +
            "#T PERSONEL İLİŞİK KESME FORMU\n" +
            "#K İşyerinin\nÜnvanı: [FIRMAUNVAN]\tSGK Sicil No: [ISYERISGKNO]\nAdresi: [ISYERIADRES]\n" +
            "#K İlişiği Kesilecek Personelin\nAdı Soyadı: [ADSOYAD]\tT.C. Kimlik No: [TCKN]\nDepartmanı: [DEPARTMAN]\tÜnvanı / Görevi: [POZISYON]\nİşe Giriş Tarihi: [ISEGIRIS]\tİşten Çıkış Tarihi: [CIKISTARIHI]\nİşten Ayrılış Nedeni: [CIKISNEDENI]\tAdresi: [ADRES] [ILCE] / [IL]\n\n" +
            "Değerli Departman Yöneticileri,\n" +
            "Adı geçen personelimizin departmanınızla ilişiği yukarıda belirtilen tarih itibariyle kesilecektir. Çalışanınızın zimmetli bir malzemesi var ise teslim almanızı, personel borcu veya avansı var ise bildirmenizi, teslim alamaz iseniz açıklayarak aşağıya belirtmenizi rica ederim.\n" +
            "#K İnsan Kaynakları Müdürü\tTarih: [BUGUN]\n\n" +
            "#B Departman Onayları (lütfen X koyarak işaretleyiniz)\n" +
            "#K Departman\tİlişiği Var / Yok\tVarsa Belirtiniz\tİmza\n" +
            "Departmanı ([DEPARTMAN])\t( ) Var  ( ) Yok\t..................\t..........\n" +
            "Güvenlik\t( ) Var  ( ) Yok\t..................\t..........\n" +
            "Lojman\t( ) Var  ( ) Yok\t..................\t..........\n" +
            "Muhasebe (borç / avans)\t( ) Var  ( ) Yok\t..................\t..........\n" +
            "Bilgi İşlem (kart, yüz okuma, cihaz)\t( ) Var  ( ) Yok\t..................\t..........\n" +
            "İnsan Kaynakları (SGK çıkış, isimlik, dolap anahtarı)\t( ) Var  ( ) Yok\t..................\t..........\n\n" +
            "#K PERSONEL\tİŞVEREN / İŞVEREN VEKİLİ\nAdı Soyadı: [ADSOYAD]\tAdı Soyadı: [ISVERENVEKILI]\nİmza\tİmza - Kaşe";

        /// <summary>
        /// Text of the employment certificate. Two #K identity blocks cover the worker and the
        /// workplace. The line labelled as the work done at the workplace takes [DEPARTMAN], and
        /// the worker's duty takes [POZISYON]. The tax-base tags [GVMATRAH] and [KUMGVMATRAH]
        /// appear only here and in the exit cover letter. The closing paragraph repeats [ADSOYAD],
        /// [ISEGIRIS] and [CIKISTARIHI], so each of these values is printed twice. The text ends
        /// with a single-column #K employer block using [ISVERENVEKILI]. It has no employee
        /// signature and does not use Imza2.
        /// </summary>
        private const string CalismaBelgesi =
            "#F [FIRMAUNVAN]\n" +
            "#T ÇALIŞMA BELGESİ\n" +
            "#K İşçinin\nAdı ve Soyadı: [ADSOYAD]\tBaba Adı: [BABAADI]\nDoğum Yeri / Tarihi: [DOGUMYERI] / [DOGUMTARIHI]\tT.C. Kimlik No: [TCKN]\n" +
            "#K Çalıştığı İşyerinin\nÜnvanı: [FIRMAUNVAN]\tSGK Sicil No: [ISYERISGKNO]\nAdresi: [ISYERIADRES]\n" +
            "İşyerinde Yapılan İş: [DEPARTMAN]\tİşçinin Görevi: [POZISYON]\nİşe Başlama Tarihi: [ISEGIRIS]\tİşten Ayrılış Tarihi: [CIKISTARIHI]\n" +
            "Son Ay Gelir Vergisi Matrahı: [GVMATRAH]\tYıl Kümülatif G.V. Matrahı: [KUMGVMATRAH]\n\n" +
            "Yukarıda kimliği ve çalıştığı işyeri belirtilen [ADSOYAD], [ISEGIRIS] ile [CIKISTARIHI] tarihleri arasında işyerimizde çalışmıştır. İşbu çalışma belgesi 4857 sayılı İş Kanunu'nun 28. maddesine istinaden düzenlenmiş ve kendisine verilmiştir.\n\n" +
            "Düzenleme Tarihi: [BUGUN]\n" +
            "#K İŞVEREN VEYA İŞVEREN VEKİLİ\nAdı Soyadı: [ISVERENVEKILI]\nİmza - Kaşe";

        /// <summary>
        /// Text of the waiver and release statement, written in the first person. [FIRMAUNVAN]
        /// appears twice in it, along with [DEPARTMAN], [POZISYON], [ISEGIRIS] and [CIKISTARIHI].
        /// The paid amount and its explanation come from one [?...] tag. The employee's identity
        /// and the date follow in tab-separated lines with a bare "İmza:". A #S witness statement
        /// then repeats [ADSOYAD]. The final #K block gives two witness columns with no tags, so
        /// those names are left for handwriting. The text has no employer signature and does not
        /// use Imza2.
        /// </summary>
        private const string Feragatname =
            "#F [FIRMAUNVAN]\n" +
            "#T FERAGATNAME / İBRANAME\n\n" +
            "[FIRMAUNVAN] işletmesi [DEPARTMAN] departmanında [POZISYON] olarak [ISEGIRIS] tarihinde göreve başladım. Çalıştığım görevimden [CIKISTARIHI] tarihinde ayrılmış bulunmaktayım.\n" +
            "Çalıştığım süre ile ilgili olarak [FIRMAUNVAN] nezdinde İş Hukuku ve Borçlar Hukuku'ndan doğan herhangi bir alacağım bulunmadığını; ücret, fazla mesai, hafta tatili, genel tatil, yıllık izin ücreti ve diğer tüm hak ve alacaklarımı eksiksiz aldığımı; mezkur şirketteki çalışmalarımdan dolayı doğmuş veya doğabilecek her türlü maddi, manevi ve diğer yasal haklarımdan feragat ettiğimi; bu vesile ile işveren, işveren vekili, diğer şirket yetkili ve sorumlularını ibra ettiğimi kabul, beyan ve taahhüt ederim.\n" +
            "Ödenen tutar / açıklama: [?Ödenen Tutar ve Açıklama]\n\n" +
            "Adı Soyadı: [ADSOYAD]\tBaba Adı: [BABAADI]\nT.C. Kimlik No: [TCKN]\tTarih: [BUGUN]\nİmza:\n\n" +
            "#S Yukarıda yazılı metnin [ADSOYAD] isimli şahısa okunduğuna, kendisinin anladığına ve tüm yazıları kabul ettiğine tanıklık ederiz.\n" +
            "#K ŞAHİT\tŞAHİT\nAdı Soyadı / İmza\tAdı Soyadı / İmza";

        /// <summary>
        /// Text of the exit cover letter, the last entry that Kur adds. Four tab-separated lines
        /// carry the identity, date and tax-base values, the same tax-base tags as in
        /// CalismaBelgesi. The status sentence is built around a [?Durum ...] tag whose label
        /// includes an example in parentheses. The sentence ends right after the closing bracket
        /// with a period, so the value should finish the sentence without its own final stop.
        /// [?Açıklama] appears again. The signatures pair the human-resources manager with the
        /// department head under #K, then add a single witness column. None of the signature lines
        /// contain tags.
        /// </summary>
        private const string CikisUstYazisi =
            "#F [FIRMAUNVAN]\n" +
            "#T İŞTEN ÇIKIŞ ÜST YAZISI\n" +
            "#R Tarih: [BUGUN]\n" +
            "Adı ve Soyadı: [ADSOYAD]\tDepartmanı: [DEPARTMAN]\nGörevi: [POZISYON]\tSicil No: [SICILNO]\nİşe Giriş Tarihi: [ISEGIRIS]\tİşten Çıkış Tarihi: [CIKISTARIHI]\nSon Ay Gelir Vergisi Matrahı: [GVMATRAH]\tYıl Kümülatif G.V. Matrahı: [KUMGVMATRAH]\n\n" +
            "Yukarıda bilgileri bulunan kişi, çıkışında [?Durum (ör. feragatname / ibraname evraklarını imzalamamış, zimmetlerini teslim etmemiştir)].\n" +
            "Açıklama: [?Açıklama]\n\n" +
            "#K İnsan Kaynakları Müdürü\tDepartman Amiri\nAdı Soyadı / İmza\tAdı Soyadı / İmza\n" +
            "#K Şahit\nAdı Soyadı / İmza";
    }
}
