-- CyvoDor veritabanı şeması (T-SQL, GO ile ayrılmış batch'ler; SQL Server'ın alacağı biçimde).
-- YerelKurulumServis.SemaKur bu dosyayı exe'nin yanındaki dbscript/dbscript.sql'den okur ve
-- merkez veritabanında da firma veritabanında da aynı şekilde çalıştırır. Her bölüm kendi
-- tablolarını ve prosedürlerini ekler; bir tablo yalnız bir yerde tanımlanır. Tablolar
-- "IF OBJECT_ID(...) IS NULL" ile, prosedürler "CREATE OR ALTER" ile yazılır, betik tekrar
-- çalıştırılabilir. Lisans veren ya da modül açan hiçbir satır eklenmez.

-- =====================================================================================
-- core
-- Giriş, oturum, lisans, kullanıcı/yetki, log ve ayarlar: FIRMALAR, NOVAUSER, NOVAUSERD,
-- EKRANLAR, FIRMAMODUL, CONFIG, NOVALOG, NOVAERISIM, SUBELER, DEPO; PR_LOGINKONTROL,
-- PRL_FIRMALAR. Kolonlar çağıranlardan (src/Auth, src/Data, src/Satis/TanimServis.cs,
-- FirmaModulServis.cs ...) okundukları türle çıkarıldı.
-- =====================================================================================

-- Firmalar: lisans (LisansServis), bağlantı (AuthService.FirmaCoz via PRL_FIRMALAR,
-- FirmaModulServis), unvan (FirmaTasiServis).
IF OBJECT_ID(N'dbo.FIRMALAR', N'U') IS NULL
CREATE TABLE dbo.FIRMALAR (
    FIRMAID         INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_FIRMALAR PRIMARY KEY,
    FIRMAKODU       NVARCHAR(50)  NOT NULL,
    UNVANI          NVARCHAR(250) NULL,
    AKTIF           BIT           NULL CONSTRAINT DF_FIRMALAR_AKTIF DEFAULT (0),
    DEMOMODU        BIT           NULL CONSTRAINT DF_FIRMALAR_DEMOMODU DEFAULT (0),
    DEMOBITISTARIH  DATETIME      NULL,
    UYELIKBITIS     DATETIME      NULL,
    UYARIMESAJI     NVARCHAR(500) NULL,
    DBTURU          INT           NULL CONSTRAINT DF_FIRMALAR_DBTURU DEFAULT (1),   -- 1: merkez DB, 0: yerel DB
    YERELSQL        NVARCHAR(200) NULL,
    YERELSQLDB      NVARCHAR(128) NULL,
    YERELSQLUSER    NVARCHAR(128) NULL,
    YERELSQLPASS    NVARCHAR(128) NULL,
    UZAKSQL         NVARCHAR(200) NULL,
    -- bayi yönetimi (servis bölümü: MOBIL_FIRMA_* / MOBIL_BAYI_*): kart, bağlı bayi, işaretler
    FIRMAYETKILI    NVARCHAR(100) NULL,
    CEPTEL          NVARCHAR(50)  NULL,
    ISTEL           NVARCHAR(50)  NULL,
    EMAIL           NVARCHAR(100) NULL,
    WEB             NVARCHAR(100) NULL,
    VD              NVARCHAR(100) NULL,
    VDNO            NVARCHAR(20)  NULL,
    ADRES1          NVARCHAR(250) NULL,
    ADRES2          NVARCHAR(250) NULL,
    IL              NVARCHAR(50)  NULL,
    ILCE            NVARCHAR(50)  NULL,
    BAYIID          INT           NULL CONSTRAINT DF_FIRMALAR_BAYIID DEFAULT (0),   -- 0: merkeze bağlı
    BAYIMI          BIT           NULL CONSTRAINT DF_FIRMALAR_BAYIMI DEFAULT (0),   -- ana bayi
    ALTBAYI         BIT           NULL CONSTRAINT DF_FIRMALAR_ALTBAYI DEFAULT (0),
    SABLONMU        BIT           NULL CONSTRAINT DF_FIRMALAR_SABLONMU DEFAULT (0),
    UYELIKTARIHI    DATETIME      NULL,
    SIL             INT           NULL CONSTRAINT DF_FIRMALAR_SIL DEFAULT (0),
    ADD_DATE        DATETIME      NULL CONSTRAINT DF_FIRMALAR_ADD_DATE DEFAULT (GETDATE()),
    ADD_USERID      INT           NULL,
    EDIT_DATE       DATETIME      NULL,
    EDIT_USERID     INT           NULL
);
GO
IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'UX_FIRMALAR_FIRMAKODU')
CREATE UNIQUE INDEX UX_FIRMALAR_FIRMAKODU ON dbo.FIRMALAR (FIRMAKODU);
GO

-- Şubeler (TanimServis.Subeler/SubeKaydet/SubeSil, EfaturaServis, MutabakatServis, LogServis).
IF OBJECT_ID(N'dbo.SUBELER', N'U') IS NULL
CREATE TABLE dbo.SUBELER (
    SUBEID              INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_SUBELER PRIMARY KEY,
    FIRMAID             INT            NOT NULL,
    SUBEKODU            NVARCHAR(20)   NULL,
    SUBEADI             NVARCHAR(100)  NULL,
    ADRES1              NVARCHAR(250)  NULL,
    ADRES2              NVARCHAR(250)  NULL,
    SUBEIL              NVARCHAR(50)   NULL,
    SUBEILCE            NVARCHAR(50)   NULL,
    SUBETEL             NVARCHAR(50)   NULL,
    SUBEFAX             NVARCHAR(50)   NULL,
    EMAIL               NVARCHAR(100)  NULL,
    WEB                 NVARCHAR(100)  NULL,
    YAZUNVANI           NVARCHAR(250)  NULL,
    SUBEVD              NVARCHAR(100)  NULL,
    SUBEVDNO            NVARCHAR(20)   NULL,
    TSICILNO            NVARCHAR(50)   NULL,
    MERSISNO            NVARCHAR(50)   NULL,
    BANKAIBAN           NVARCHAR(50)   NULL,
    KILITTARIHI         DATETIME       NULL,
    EFATURA_AUTWSDL     NVARCHAR(250)  NULL,
    EFATURA_WSDL        NVARCHAR(250)  NULL,
    EFATURA_KULLANICI   NVARCHAR(100)  NULL,
    EFATURA_PAROLA      NVARCHAR(100)  NULL,
    EFATURA_PREFIKS     NVARCHAR(10)   NULL,
    EFATURA_PKUTUSU     NVARCHAR(250)  NULL,
    EFATURA_GONETIKET   NVARCHAR(250)  NULL,
    EARSIV_WSDL         NVARCHAR(250)  NULL,
    EARSIV_KULLANICI    NVARCHAR(100)  NULL,
    EARSIV_PAROLA       NVARCHAR(100)  NULL,
    EARSIV_PREFIKS      NVARCHAR(10)   NULL,
    EIRSALIYE_WSDL      NVARCHAR(250)  NULL,
    EIRSALIYE_KULLANICI NVARCHAR(100)  NULL,
    EIRSALIYE_PAROLA    NVARCHAR(100)  NULL,
    EIRSALIYE_PREFIKS   NVARCHAR(10)   NULL,
    EIRSALIYE_PKUTUSU   NVARCHAR(250)  NULL,
    IKSUBEID            INT            NULL,
    SUBESQLIP           NVARCHAR(200)  NULL,
    SUBESQLUSER         NVARCHAR(128)  NULL,
    SUBESQLPASS         NVARCHAR(128)  NULL,
    SUBESQLDB           NVARCHAR(128)  NULL,
    SIL                 INT            NULL CONSTRAINT DF_SUBELER_SIL DEFAULT (0),   -- 0 aktif, -1 pasif, -2 silindi
    ADD_DATE            DATETIME       NULL CONSTRAINT DF_SUBELER_ADD_DATE DEFAULT (GETDATE()),
    ADD_USERID          INT            NULL,
    EDIT_DATE           DATETIME       NULL,
    EDIT_USERID         INT            NULL,
    DEL_DATE            DATETIME       NULL,
    DEL_USERID          INT            NULL
);
GO

-- Depolar (TanimServis.Depolar/DepoKaydet/DepoSil, KullaniciServis.Depolar, SubeBaglamServisi;
-- hesap kolonları FirmaTasiServis'in eşleme listesinden).
IF OBJECT_ID(N'dbo.DEPO', N'U') IS NULL
CREATE TABLE dbo.DEPO (
    DEPOID           INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_DEPO PRIMARY KEY,
    FIRMAID          INT           NOT NULL,
    SUBEID           INT           NULL,
    KODU             NVARCHAR(20)  NULL,
    DEPOADI          NVARCHAR(100) NULL,
    ANADEPO          BIT           NULL CONSTRAINT DF_DEPO_ANADEPO DEFAULT (0),
    SUBEFIYATKULLAN  BIT           NULL CONSTRAINT DF_DEPO_SUBEFIYATKULLAN DEFAULT (0),
    MIKTARKONTROL    BIT           NULL CONSTRAINT DF_DEPO_MIKTARKONTROL DEFAULT (0),
    NSATISHESAPID    INT           NULL,
    KKSATISHESAPID   INT           NULL,
    ACIKHESAPID      INT           NULL,
    MERKEZDEPOID     INT           NULL,
    SIL              INT           NULL CONSTRAINT DF_DEPO_SIL DEFAULT (0),
    ADD_DATE         DATETIME      NULL CONSTRAINT DF_DEPO_ADD_DATE DEFAULT (GETDATE()),
    ADD_USERID       INT           NULL,
    EDIT_DATE        DATETIME      NULL,
    EDIT_USERID      INT           NULL,
    DEL_DATE         DATETIME      NULL,
    DEL_USERID       INT           NULL
);
GO

-- Kullanıcılar (PR_LOGINKONTROL, AuthService.YetkiOku, KullaniciServis, IkYetki, LogServis).
-- Bayraklar: Yetki.Oku, KullaniciServis.SatisYetkileri / IkYetkileri ve TAMYETKI.
IF OBJECT_ID(N'dbo.NOVAUSER', N'U') IS NULL
CREATE TABLE dbo.NOVAUSER (
    NOVAUSERID       INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_NOVAUSER PRIMARY KEY,
    FIRMAID          INT           NOT NULL,
    SUBEID           INT           NULL,
    DEPOID           INT           NULL,
    DEPID            INT           NULL,
    GARSONID         INT           NULL,
    KODU             NVARCHAR(50)  NOT NULL,
    SIFRESI          NVARCHAR(100) NULL,
    ADSOYAD          NVARCHAR(100) NULL,
    DEPARTMANI       NVARCHAR(100) NULL,
    GOREVI           NVARCHAR(100) NULL,
    EMAIL            NVARCHAR(100) NULL,
    ADRES            NVARCHAR(250) NULL,
    CEPTEL           NVARCHAR(50)  NULL,
    TAMYETKI         BIT NULL CONSTRAINT DF_NOVAUSER_TAMYETKI DEFAULT (0),
    KAPALISATIS      BIT NULL CONSTRAINT DF_NOVAUSER_KAPALISATIS DEFAULT (0),
    FIYAT123         BIT NULL CONSTRAINT DF_NOVAUSER_FIYAT123 DEFAULT (0),
    OZELFIYAT        BIT NULL CONSTRAINT DF_NOVAUSER_OZELFIYAT DEFAULT (0),
    FIYATDEGISTIR    BIT NULL CONSTRAINT DF_NOVAUSER_FIYATDEGISTIR DEFAULT (0),
    RESIMDEGISTIR    BIT NULL CONSTRAINT DF_NOVAUSER_RESIMDEGISTIR DEFAULT (0),
    RESIMURUNSEC     BIT NULL CONSTRAINT DF_NOVAUSER_RESIMURUNSEC DEFAULT (0),
    INDIRIMVER       BIT NULL CONSTRAINT DF_NOVAUSER_INDIRIMVER DEFAULT (0),
    KASAGOREBILIR    BIT NULL CONSTRAINT DF_NOVAUSER_KASAGOREBILIR DEFAULT (0),
    SATISIPTAL       BIT NULL CONSTRAINT DF_NOVAUSER_SATISIPTAL DEFAULT (0),
    SATISDUZELT      BIT NULL CONSTRAINT DF_NOVAUSER_SATISDUZELT DEFAULT (0),
    SERBESTDEPO      BIT NULL CONSTRAINT DF_NOVAUSER_SERBESTDEPO DEFAULT (0),
    TUTARSALINDIRIM  BIT NULL CONSTRAINT DF_NOVAUSER_TUTARSALINDIRIM DEFAULT (0),
    SATIRSIL         BIT NULL CONSTRAINT DF_NOVAUSER_SATIRSIL DEFAULT (0),
    ISLEMMENU        BIT NULL CONSTRAINT DF_NOVAUSER_ISLEMMENU DEFAULT (0),
    IKYETKI          BIT NULL CONSTRAINT DF_NOVAUSER_IKYETKI DEFAULT (0),
    IKUCRETGOR       BIT NULL CONSTRAINT DF_NOVAUSER_IKUCRETGOR DEFAULT (0),
    IKOZELBILGI      BIT NULL CONSTRAINT DF_NOVAUSER_IKOZELBILGI DEFAULT (0),
    IKIZINYONETICI   BIT NULL CONSTRAINT DF_NOVAUSER_IKIZINYONETICI DEFAULT (0),
    IKIZINONAY       BIT NULL CONSTRAINT DF_NOVAUSER_IKIZINONAY DEFAULT (0),
    IKBORDROONAY     BIT NULL CONSTRAINT DF_NOVAUSER_IKBORDROONAY DEFAULT (0),
    IKONAYGERI       BIT NULL CONSTRAINT DF_NOVAUSER_IKONAYGERI DEFAULT (0),
    IKDONEMGERI      BIT NULL CONSTRAINT DF_NOVAUSER_IKDONEMGERI DEFAULT (0),
    SIL              INT           NULL CONSTRAINT DF_NOVAUSER_SIL DEFAULT (0),   -- -2: silindi
    ADD_DATE         DATETIME      NULL CONSTRAINT DF_NOVAUSER_ADD_DATE DEFAULT (GETDATE()),
    ADD_USERID       INT           NULL,
    EDIT_DATE        DATETIME      NULL,
    EDIT_USERID      INT           NULL,
    DEL_DATE         DATETIME      NULL,
    DEL_USERID       INT           NULL
);
GO
IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_NOVAUSER_FIRMAID_KODU')
CREATE INDEX IX_NOVAUSER_FIRMAID_KODU ON dbo.NOVAUSER (FIRMAID, KODU);
GO

-- Ekran / modül kataloğu (KullaniciServis.Moduller/ModulEkranlari, FirmaModulServis.EkranlariSenkron).
IF OBJECT_ID(N'dbo.EKRANLAR', N'U') IS NULL
CREATE TABLE dbo.EKRANLAR (
    EKRANID        INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_EKRANLAR PRIMARY KEY,
    FIRMAID        INT           NULL,
    EKRANADI       NVARCHAR(150) NULL,
    ANAMODULMU     BIT           NULL CONSTRAINT DF_EKRANLAR_ANAMODULMU DEFAULT (0),
    BAGLIMODULID   INT           NULL,
    EKRANSIRA      INT           NULL CONSTRAINT DF_EKRANLAR_EKRANSIRA DEFAULT (0),
    AKTIF          BIT           NULL CONSTRAINT DF_EKRANLAR_AKTIF DEFAULT (1),
    SIL            INT           NULL CONSTRAINT DF_EKRANLAR_SIL DEFAULT (0)
);
GO

-- Katalog (FIRMAID=1): AnaModulKatalogu modülleri ve EkranYetkiHaritasi ekranları; yetki matrisi (YetkiMatrisiForm) bunları listeler.
-- Yalnız katalogdur: firmada modül açmaz (modülü FIRMAMODUL açar).
IF NOT EXISTS (SELECT 1 FROM dbo.EKRANLAR)
BEGIN
SET IDENTITY_INSERT dbo.EKRANLAR ON;
INSERT INTO dbo.EKRANLAR (EKRANID, FIRMAID, EKRANADI, ANAMODULMU, BAGLIMODULID, EKRANSIRA) VALUES
(277, 1, N'Satış', 1, NULL, 1),
(14, 1, N'Restoran POS', 1, NULL, 2),
(383, 1, N'Halı Saha', 1, NULL, 3),
(1, 1, N'Muhasebe', 1, NULL, 4),
(384, 1, N'İnşaat Proje', 1, NULL, 5),
(347, 1, N'Tur Bilet', 1, NULL, 6),
(15, 1, N'Rent a Car', 1, NULL, 7),
(294, 1, N'Üretim', 1, NULL, 8),
(240, 1, N'Teknik Servis', 1, NULL, 9),
(266, 1, N'Emlak İnşaat', 1, NULL, 10),
(250, 1, N'Spa', 1, NULL, 11),
(6, 1, N'Stok', 1, NULL, 12),
(482, 1, N'İnsan Kaynakları', 1, NULL, 13),
(278, 1, N'Perakende Satış', 0, 277, 1),
(287, 1, N'Üye / Cari Kartlar', 0, 277, 2),
(280, 1, N'Stok Kartı', 0, 277, 3),
(282, 1, N'Stok Fiyat', 0, 277, 4),
(288, 1, N'Barkod Hazırla', 0, 277, 5),
(321, 1, N'Kasa Teslim', 0, 277, 6),
(405, 1, N'Fiş Yönetimi', 0, 277, 7),
(406, 1, N'Fatura', 0, 277, 8),
(407, 1, N'Satış Dashboard', 0, 277, 9),
(408, 1, N'Hesaplar (Cari)', 0, 277, 10),
(409, 1, N'Bakiye Yükleme Talepleri', 0, 277, 11),
(410, 1, N'Depo Fişleri', 0, 277, 12),
(411, 1, N'TUS Yönetim', 0, 277, 13),
(412, 1, N'Döviz Kuru', 0, 277, 14),
(413, 1, N'Satış Raporları', 0, 277, 15),
(19, 1, N'Muhasebe Fişleri', 0, 1, 1),
(414, 1, N'Hesaplar (Cari)', 0, 1, 2),
(415, 1, N'Fatura', 0, 1, 3),
(416, 1, N'Sipariş', 0, 1, 4),
(417, 1, N'Teklif', 0, 1, 5),
(418, 1, N'Çek Senet Listesi', 0, 1, 6),
(419, 1, N'Banka Ekstre', 0, 1, 7),
(420, 1, N'Çek Karnesi', 0, 1, 8),
(421, 1, N'Muhasebe Dashboard', 0, 1, 9),
(422, 1, N'Stok Kartı', 0, 1, 10),
(423, 1, N'Stok Fiyat', 0, 1, 11),
(424, 1, N'Muhasebe Raporları', 0, 1, 12),
(481, 1, N'Mutabakat', 0, 1, 13),
(522, 1, N'Araç Yükleme Listesi', 0, 1, 14),
(105, 1, N'Adisyon POS Satış', 0, 14, 1),
(111, 1, N'Departman / Salon', 0, 14, 2),
(112, 1, N'Masa Tanımları', 0, 14, 3),
(425, 1, N'Masa Planı', 0, 14, 4),
(426, 1, N'Restoran Dashboard', 0, 14, 5),
(427, 1, N'Restoran Raporları', 0, 14, 6),
(428, 1, N'Üretim ve Aktarım', 0, 14, 7),
(173, 1, N'Garson / Kasiyer', 0, 14, 8),
(182, 1, N'Üye / Cari Kartlar', 0, 14, 9),
(120, 1, N'Pos Yazıcı Nokta', 0, 14, 10),
(189, 1, N'Departman Yazıcı', 0, 14, 11),
(325, 1, N'Ürün Ek İlaveler', 0, 14, 12),
(329, 1, N'İndirim Tanımları', 0, 14, 13),
(324, 1, N'Menü Grupları', 0, 14, 14),
(323, 1, N'Yiyecek İçecek Menüsü', 0, 14, 15),
(350, 1, N'Bölgeler', 0, 347, 1),
(351, 1, N'Beldeler', 0, 347, 2),
(365, 1, N'Rehberler', 0, 347, 3),
(352, 1, N'Şoförler', 0, 347, 4),
(378, 1, N'Araçlar', 0, 347, 5),
(349, 1, N'Oteller', 0, 347, 6),
(354, 1, N'Tur Programları', 0, 347, 7),
(348, 1, N'Acenteler', 0, 347, 8),
(353, 1, N'Rezervasyonlar', 0, 347, 9),
(385, 1, N'Saha Ajandası', 0, 383, 1),
(386, 1, N'Rezervasyon Listesi', 0, 383, 2),
(387, 1, N'Saha Tanımları', 0, 383, 3),
(388, 1, N'Abonelikler', 0, 383, 4),
(389, 1, N'Saha Raporu', 0, 383, 5),
(390, 1, N'Genel Dashboard', 0, 383, 6),
(391, 1, N'Hesaplar (Cari)', 0, 383, 7),
(392, 1, N'Stok Kartı', 0, 383, 8),
(393, 1, N'Sözleşmeler', 0, 384, 1),
(394, 1, N'Bölüm Tanımları', 0, 384, 2),
(395, 1, N'Yapılan İş Tanımları', 0, 384, 3),
(396, 1, N'Kiralamalar', 0, 15, 1),
(397, 1, N'Kiralama Ajandası', 0, 15, 2),
(398, 1, N'Araçlar', 0, 15, 3),
(399, 1, N'Müşteriler', 0, 15, 4),
(400, 1, N'Araç Gelir/Gider', 0, 15, 5),
(401, 1, N'Raporlama', 0, 15, 6),
(402, 1, N'Bölgeler', 0, 15, 7),
(403, 1, N'Oteller', 0, 15, 8),
(404, 1, N'Şoförler', 0, 15, 9),
(429, 1, N'Stok Sayımı', 0, 277, 16),
(430, 1, N'Terazi PLU Dosyası', 0, 277, 17),
(295, 1, N'Üretim Reçeteleri', 0, 294, 1),
(296, 1, N'Üretim Fişleri', 0, 294, 2),
(436, 1, N'Üretim Analizi', 0, 294, 3),
(437, 1, N'Stok Kartı', 0, 294, 4),
(438, 1, N'Depo Fişleri', 0, 294, 5),
(439, 1, N'Siparişler', 0, 294, 6),
(440, 1, N'Envanter Raporu', 0, 294, 7),
(441, 1, N'Dönem Sonu Maliyet', 0, 294, 8),
(442, 1, N'Satış Kârlılığı', 0, 294, 9),
(443, 1, N'Servis Formları', 0, 240, 1),
(444, 1, N'Teknik Servis Dashboard', 0, 240, 2),
(445, 1, N'Teknik Servis Raporları', 0, 240, 3),
(446, 1, N'Servis Durumları', 0, 240, 4),
(447, 1, N'Servis Görevlileri', 0, 240, 5),
(448, 1, N'Hizmet Sözleşmeleri', 0, 240, 6),
(449, 1, N'Sözleşme Faturaları', 0, 240, 7),
(450, 1, N'Fatura', 0, 240, 8),
(451, 1, N'Hesaplar (Cari)', 0, 240, 9),
(452, 1, N'Emlak Satış', 0, 266, 1),
(453, 1, N'Emlak Kiralama', 0, 266, 2),
(454, 1, N'Satış Görüşmeleri', 0, 266, 3),
(455, 1, N'Emlak Durum Analizi', 0, 266, 4),
(456, 1, N'Proje Blokları', 0, 266, 5),
(457, 1, N'Proje Emlak Tipleri', 0, 266, 6),
(315, 1, N'Taşınmaz Türleri', 0, 266, 7),
(310, 1, N'Satış Temsilcileri', 0, 266, 8),
(460, 1, N'Hesaplar (Cari)', 0, 266, 9),
(461, 1, N'Spa Ajanda', 0, 250, 1),
(462, 1, N'Spa Gelir Analizi', 0, 250, 2),
(463, 1, N'Spa Kasa Raporu', 0, 250, 3),
(464, 1, N'Spa Komisyon (Prim) Raporu', 0, 250, 4),
(465, 1, N'Spa Hizmet Raporu', 0, 250, 5),
(466, 1, N'Hizmetler', 0, 250, 6),
(255, 1, N'Hizmet Grupları', 0, 250, 7),
(468, 1, N'Spa Görevlileri', 0, 250, 8),
(469, 1, N'Spa Mekanları', 0, 250, 9),
(470, 1, N'Oteller', 0, 250, 10),
(471, 1, N'Hesaplar (Cari)', 0, 250, 11),
(472, 1, N'Cariler', 0, 6, 1),
(473, 1, N'Stok Kartı', 0, 6, 2),
(474, 1, N'Stok Grupları', 0, 6, 3),
(475, 1, N'Fatura', 0, 6, 4),
(476, 1, N'Depo Fişleri', 0, 6, 5),
(477, 1, N'Sipariş', 0, 6, 6),
(478, 1, N'Teklif', 0, 6, 7),
(479, 1, N'Stok Sayımı', 0, 6, 8),
(480, 1, N'Stok Raporları', 0, 6, 9),
(214, 1, N'Cari Stok Anlaşmaları', 0, 6, 10),
(483, 1, N'Personeller', 0, 482, 1),
(484, 1, N'Zimmetler', 0, 482, 2),
(485, 1, N'SGK İşyerleri', 0, 482, 3),
(486, 1, N'Departmanlar', 0, 482, 4),
(487, 1, N'Pozisyonlar', 0, 482, 5),
(488, 1, N'İK Tanımları', 0, 482, 6),
(489, 1, N'İK Dashboard', 0, 482, 7),
(490, 1, N'İK Raporları', 0, 482, 8),
(491, 1, N'Ünvanlar', 0, 482, 9),
(492, 1, N'Bordro Tanımları', 0, 482, 10),
(493, 1, N'Bordro Parametreleri', 0, 482, 11),
(494, 1, N'SGK Kanun Maddeleri', 0, 482, 12),
(495, 1, N'SGK Meslek Kodları', 0, 482, 13),
(496, 1, N'Mesai Tanımları', 0, 482, 14),
(497, 1, N'Ek Ödeme / Kesinti', 0, 482, 15),
(498, 1, N'Resmî Tatiller', 0, 482, 16),
(499, 1, N'İzinler', 0, 482, 17),
(500, 1, N'İzin Bakiyeleri', 0, 482, 18),
(501, 1, N'İzin Türleri', 0, 482, 19),
(502, 1, N'Vardiya Tanımları', 0, 482, 20),
(503, 1, N'Vardiya Planlama', 0, 482, 21),
(504, 1, N'PDKS Hareketleri', 0, 482, 22),
(505, 1, N'PDKS Günlük Özet', 0, 482, 23),
(506, 1, N'Puantaj', 0, 482, 24),
(507, 1, N'Şantiye / Projeler', 0, 482, 25),
(508, 1, N'Hakediş Takibi', 0, 482, 26),
(509, 1, N'Hakediş Gün Kodları', 0, 482, 27),
(510, 1, N'Personel Adayları', 0, 482, 28),
(511, 1, N'Bordro', 0, 482, 29),
(512, 1, N'Personel Avansları', 0, 482, 30),
(513, 1, N'İcra / Nafaka', 0, 482, 31),
(514, 1, N'Sabit Ek Ödeme / Kesintiler', 0, 482, 32),
(515, 1, N'Dönem Ek Ödeme / Kesinti Girişi', 0, 482, 33),
(516, 1, N'Kıdem / İhbar Tazminatı', 0, 482, 34),
(517, 1, N'Bordro Raporları', 0, 482, 35),
(518, 1, N'Hesap Pusulası Raporu', 0, 482, 36),
(519, 1, N'Toplu Bordro Raporu', 0, 482, 37),
(520, 1, N'Aylık İcmal Raporu', 0, 482, 38),
(521, 1, N'İK Kod Listeleri', 0, 482, 39);
SET IDENTITY_INSERT dbo.EKRANLAR OFF;
END
GO

-- Kullanıcı × ekran yetki matrisi (KullaniciServis.YetkiMatrisi/YetkiYaz/ModulEkranlariEkle...).
IF OBJECT_ID(N'dbo.NOVAUSERD', N'U') IS NULL
CREATE TABLE dbo.NOVAUSERD (
    NOVAUSERDID  INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_NOVAUSERD PRIMARY KEY,
    NOVAUSERID   INT NOT NULL,
    FIRMAID      INT NULL,
    SUBEID       INT NULL,
    EKRANID      INT NOT NULL,
    EKRANAC      BIT NULL CONSTRAINT DF_NOVAUSERD_EKRANAC DEFAULT (0),
    YENI         BIT NULL CONSTRAINT DF_NOVAUSERD_YENI DEFAULT (0),
    DUZELT       BIT NULL CONSTRAINT DF_NOVAUSERD_DUZELT DEFAULT (0),
    KAYDET       BIT NULL CONSTRAINT DF_NOVAUSERD_KAYDET DEFAULT (0),
    SIL          BIT NULL CONSTRAINT DF_NOVAUSERD_SIL DEFAULT (0),
    YAZDIR       BIT NULL CONSTRAINT DF_NOVAUSERD_YAZDIR DEFAULT (0),
    RAPOR        BIT NULL CONSTRAINT DF_NOVAUSERD_RAPOR DEFAULT (0),
    LISTEGIRIS   BIT NULL CONSTRAINT DF_NOVAUSERD_LISTEGIRIS DEFAULT (0)
);
GO
IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_NOVAUSERD_NOVAUSERID_EKRANID')
CREATE INDEX IX_NOVAUSERD_NOVAUSERID_EKRANID ON dbo.NOVAUSERD (NOVAUSERID, EKRANID);
GO

-- Firmanın açık modülleri (FirmaModulServis.Getir/YereleSenkron, KullaniciServis.AktifFirmaModulleri).
IF OBJECT_ID(N'dbo.FIRMAMODUL', N'U') IS NULL
CREATE TABLE dbo.FIRMAMODUL (
    FIRMAMODULID  INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_FIRMAMODUL PRIMARY KEY,
    FIRMAID       INT NOT NULL,
    EKRANID       INT NOT NULL,
    AKTIF         BIT NULL CONSTRAINT DF_FIRMAMODUL_AKTIF DEFAULT (0)
);
GO

-- Sunucu ayarları (ParamServis, PROGNAME=ELMEMEX; EmlakServis ve SpaServis de okur).
IF OBJECT_ID(N'dbo.CONFIG', N'U') IS NULL
CREATE TABLE dbo.CONFIG (
    CONFIGID     INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_CONFIG PRIMARY KEY,
    FIRMAID      INT            NOT NULL,
    SUBEID       INT            NOT NULL CONSTRAINT DF_CONFIG_SUBEID DEFAULT (0),
    PROGNAME     NVARCHAR(50)   NOT NULL,
    SECTIONSTR   NVARCHAR(100)  NULL,
    KEYNAME      NVARCHAR(100)  NOT NULL,
    VALUESTR     NVARCHAR(MAX)  NULL,
    ADD_DATE     DATETIME       NULL CONSTRAINT DF_CONFIG_ADD_DATE DEFAULT (GETDATE()),
    EDIT_DATE    DATETIME       NULL
);
GO
IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_CONFIG_ANAHTAR')
CREATE INDEX IX_CONFIG_ANAHTAR ON dbo.CONFIG (FIRMAID, SUBEID, PROGNAME, KEYNAME);
GO

-- İşlem günlüğü (LogServis.Yaz/TumKayitlar/Kayitlar; genişlikler LogServis.Kes ile aynı).
IF OBJECT_ID(N'dbo.NOVALOG', N'U') IS NULL
CREATE TABLE dbo.NOVALOG (
    NOVALOGID      INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_NOVALOG PRIMARY KEY,
    FIRMAID        INT            NULL,
    SUBEID         INT            NULL,
    TARIH          DATE           NULL,
    SAAT           DATETIME       NULL,
    KAYNAK         NVARCHAR(60)   NULL,
    KULLANICIID    INT            NULL,
    ISLEM          NVARCHAR(40)   NULL,
    ISLEMID        INT            NULL,
    ACIKLAMA       NVARCHAR(1600) NULL,
    BILGISAYARADI  NVARCHAR(60)   NULL,
    MACADRES       NVARCHAR(40)   NULL,
    IPADRES        NVARCHAR(40)   NULL
);
GO
IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_NOVALOG_KAYNAK')
CREATE INDEX IX_NOVALOG_KAYNAK ON dbo.NOVALOG (FIRMAID, KAYNAK, ISLEMID);
GO

-- Giriş / çıkış kayıtları (LogServis.ErisimYaz/ErisimKayitlari; DURUMID 0 çıkış, 1 giriş,
-- 2 yetkisiz IP, 3 zorla giriş denemesi).
IF OBJECT_ID(N'dbo.NOVAERISIM', N'U') IS NULL
CREATE TABLE dbo.NOVAERISIM (
    NOVAERISIMID   INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_NOVAERISIM PRIMARY KEY,
    FIRMAID        INT           NULL,
    SUBEID         INT           NULL,
    TARIH          DATE          NULL,
    SAAT           DATETIME      NULL,
    USERID         INT           NULL,
    DURUMID        INT           NULL,
    BILGISAYARADI  NVARCHAR(20)  NULL,
    IPADRESI       NVARCHAR(20)  NULL,
    MACADRES       NVARCHAR(20)  NULL,
    ACIKLAMA       NVARCHAR(30)  NULL
);
GO

-- Giriş denetimi: AuthService.GirisYap ve KasiyerDegistir çağırır; satır dönmezse
-- "Kullanıcı adı veya şifre hatalı." Firma ve kullanıcı kodu büyük/küçük harf duyarsız,
-- şifre duyarlı karşılaştırılır; silinmiş kullanıcı giremez.
CREATE OR ALTER PROCEDURE dbo.PR_LOGINKONTROL
    @FIRMAKODU     NVARCHAR(50),
    @KULLANICIKODU NVARCHAR(50),
    @SIFRESI       NVARCHAR(100)
AS
BEGIN
    SET NOCOUNT ON;
    SELECT TOP 1 U.NOVAUSERID, U.KODU, ISNULL(U.ADSOYAD, '') AS ADSOYAD, U.FIRMAID,
           ISNULL(U.SUBEID, 0) AS SUBEID, ISNULL(U.DEPOID, 1) AS DEPOID,
           ISNULL(U.DEPID, 0) AS DEPID, ISNULL(U.GARSONID, 0) AS GARSONID
      FROM NOVAUSER U WITH (NOLOCK)
      INNER JOIN FIRMALAR F WITH (NOLOCK) ON F.FIRMAID = U.FIRMAID
     WHERE UPPER(F.FIRMAKODU) = UPPER(LTRIM(RTRIM(@FIRMAKODU)))
       AND UPPER(U.KODU) = UPPER(LTRIM(RTRIM(@KULLANICIKODU)))
       AND U.SIFRESI = @SIFRESI COLLATE Turkish_CS_AS
       AND ISNULL(U.SIL, 0) = 0
     ORDER BY U.NOVAUSERID;
END
GO

-- Firma listesi (merkez): AuthService.FirmaCoz @LIMIT='1' ve @PARAMETRE="AND UPPER(FIRMAKODU)='..'"
-- ile çağırır; DBTURU, YERELSQL, YERELSQLDB, YERELSQLUSER, YERELSQLPASS, UZAKSQL okunur.
-- @PARAMETRE çağıranın kurduğu ek WHERE koşuludur.
CREATE OR ALTER PROCEDURE dbo.PRL_FIRMALAR
    @LIMIT     INT = 0,
    @PARAMETRE NVARCHAR(MAX) = N''
AS
BEGIN
    SET NOCOUNT ON;
    DECLARE @SQL NVARCHAR(MAX);
    SET @SQL = N'SELECT '
        + CASE WHEN ISNULL(@LIMIT, 0) > 0 THEN N'TOP (' + CAST(@LIMIT AS NVARCHAR(10)) + N') ' ELSE N'' END
        + N'FIRMAID, FIRMAKODU, UNVANI, AKTIF, DEMOMODU, DEMOBITISTARIH, UYELIKBITIS, UYARIMESAJI, DBTURU,'
        + N' YERELSQL, YERELSQLDB, YERELSQLUSER, YERELSQLPASS, UZAKSQL'
        + N' FROM FIRMALAR WITH (NOLOCK) WHERE ISNULL(SIL, 0) = 0 ' + ISNULL(@PARAMETRE, N'')
        + N' ORDER BY FIRMAID';
    EXEC sp_executesql @SQL;
END
GO

-- =====================================================================================
-- satis
-- Perakende satış (POS): satış fişi, ödeme kırılımı, bekletilen fişler (TUKETIMFIS ACIKLAMA='BEKLEME'),
-- döviz kurları, hızlı satış tuşları (TUS), program tarihi (gün sonu), kasa teslim, ürün resimleri,
-- etiket kuyruğu, açık hesap fiyat güncelleme geçmişi, TalvoVia bakiye talepleri, TSM siparişleri.
-- Kolonlar çağıranlardan (SatisServis, GunSonuServis, KasaServis, TusServis, RaporServis ...) çıkarıldı.
-- =====================================================================================

IF OBJECT_ID(N'dbo.TUKETIMFIS', N'U') IS NULL
CREATE TABLE dbo.TUKETIMFIS (
    DEPOFISID     INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    ENO           NVARCHAR(50) NULL,   -- HareketAktarimServis (servis)
    KHESAPID      INT NULL,
    NAKITHESAPID  INT NULL,
    KKARTIHESAPID INT NULL,
    FIRMAID       INT NOT NULL,
    SUBEID        INT NULL,
    CDEPOID       INT NULL,
    GDEPOID       INT NULL,
    TARIH         DATETIME NULL,
    GERCEKTARIH   DATETIME NULL,
    ISLEM         NVARCHAR(20) NULL,
    TTUTAR        DECIMAL(18,2) NULL,
    TOPLAM        DECIMAL(18,2) NULL,
    ESKITOPLAM    DECIMAL(18,2) NULL,
    NAKIT         DECIMAL(18,2) NULL,
    KKARTI        DECIMAL(18,2) NULL,
    ACIK          DECIMAL(18,2) NULL,
    INDORAN       DECIMAL(18,4) NULL,
    INDTUTAR      DECIMAL(18,2) NULL,
    KDV           DECIMAL(18,2) NULL,
    OTV           DECIMAL(18,2) NULL,
    OIV           DECIMAL(18,2) NULL,
    ISLEMTIPI     INT NULL,
    HESAPID       INT NULL,
    CARIID        INT NULL,
    FIYATKADEME   INT NULL,
    YETKILI       NVARCHAR(50) NULL,
    USERID        INT NULL,
    ACIKLAMA      NVARCHAR(200) NULL,
    OKCFISNO      NVARCHAR(20) NULL,
    MUHFISID      INT NULL,
    MUHFC         INT NULL,
    FATID         INT NULL,
    ARACKABULID   INT NULL,
    SIL           INT NULL DEFAULT 0,
    ADD_DATE      DATETIME NULL,
    ADD_USERID    INT NULL,
    EDIT_DATE     DATETIME NULL,
    EDIT_USERID   INT NULL,
    DEL_DATE      DATETIME NULL,
    DEL_USERID    INT NULL
);
GO
IF OBJECT_ID(N'dbo.TUKETIMFISISL', N'U') IS NULL
CREATE TABLE dbo.TUKETIMFISISL (
    DEPOFISISLID      INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    DEPOFISID         INT NOT NULL,
    FIRMAID           INT NULL,
    STOKID            INT NULL,
    ANASTOKID         INT NULL,
    RGDEPOID          INT NULL,
    ACIKLAMA          NVARCHAR(200) NULL,
    BARKOD            NVARCHAR(50) NULL,
    BIRIM             NVARCHAR(20) NULL,
    FBIRIM            NVARCHAR(20) NULL,
    MIKTAR            DECIMAL(18,4) NULL,
    FMIKTAR           DECIMAL(18,4) NULL,
    BFIYAT            DECIMAL(18,4) NULL,
    FBFIYAT           DECIMAL(18,4) NULL,
    ESKIFIYAT         DECIMAL(18,4) NULL,
    INDORAN           DECIMAL(18,4) NULL,
    KDVORAN           DECIMAL(18,2) NULL,
    KDV               DECIMAL(18,2) NULL,
    OTV               DECIMAL(18,2) NULL,
    OIV               DECIMAL(18,2) NULL,
    TUTAR             DECIMAL(18,2) NULL,
    KATSAYI           DECIMAL(18,4) NULL,
    SFIYAT1           DECIMAL(18,4) NULL,
    SDOVIZ            NVARCHAR(10) NULL,
    KUR               DECIMAL(18,4) NULL,
    RENKID            INT NULL,
    BEDENID           INT NULL,
    OZELFIYAT         BIT NULL,
    ARACKABULID       INT NULL,
    ARACKABULPARCAID  INT NULL,
    SILINDI           INT NULL DEFAULT 0,
    FBMALIYET         DECIMAL(18,4) NULL
);
GO
IF OBJECT_ID(N'dbo.SATISODEME', N'U') IS NULL
CREATE TABLE dbo.SATISODEME (
    SATISODEMEID  INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    DEPOFISID     INT NOT NULL,
    FIRMAID       INT NULL,
    ODEMETURID    INT NULL,
    ODEMETURU     NVARCHAR(50) NULL,
    TUTAR         DECIMAL(18,2) NULL,
    KUR           DECIMAL(18,4) NULL,
    DOVIZ         NVARCHAR(10) NULL,
    CARIID        INT NULL,
    ACIKLAMA      NVARCHAR(100) NULL,
    TARIH         DATETIME NULL
);
GO
IF OBJECT_ID(N'dbo.DOVIZISL', N'U') IS NULL
CREATE TABLE dbo.DOVIZISL (
    DOVIZISLID    INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    FIRMAID       INT NOT NULL,
    KODU          NVARCHAR(10) NOT NULL,
    TARIH         DATETIME NOT NULL,
    DOVIZALIS     DECIMAL(18,6) NULL,
    DOVIZSATIS    DECIMAL(18,6) NULL,
    SIL           INT NULL DEFAULT 0,
    ADD_DATE      DATETIME NULL,
    ADD_USERID    INT NULL
);
GO
IF OBJECT_ID(N'dbo.TUSGRUP', N'U') IS NULL
CREATE TABLE dbo.TUSGRUP (
    TUSGRUPID     INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    FIRMAID       INT NOT NULL,
    SUBEID        INT NOT NULL,
    TUSGRUPADI    NVARCHAR(50) NULL,
    SIRA          INT NULL,
    SIL           INT NULL DEFAULT 0
);
GO
IF OBJECT_ID(N'dbo.TUSSTOK', N'U') IS NULL
CREATE TABLE dbo.TUSSTOK (
    TUSSTOKID     INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    TUSGRUPID     INT NOT NULL,
    STOKID        INT NULL,
    BARKOD        NVARCHAR(50) NULL,
    SIRA          INT NULL,
    AKTIF         INT NULL DEFAULT 1
);
GO
-- TUS grupları: @PARAMETRE çağıranın kurduğu "AND ... ORDER BY ..." filtre metnidir.
CREATE OR ALTER PROCEDURE dbo.MOBIL_TUSGRUP
    @LIMIT     NVARCHAR(10) = '100',
    @PARAMETRE NVARCHAR(MAX) = ''
AS
BEGIN
    SET NOCOUNT ON;
    DECLARE @SQL NVARCHAR(MAX);
    SET @SQL = N'SELECT TOP ' + CAST(CAST(@LIMIT AS INT) AS NVARCHAR(10))
             + N' TUSGRUPID, TUSGRUPADI, SIRA FROM TUSGRUP WHERE 1=1 ' + ISNULL(@PARAMETRE, N'');
    EXEC sp_executesql @SQL;
END
GO
-- TUS grup işlemleri: YENI (ekle), AD (yeniden adlandır), SIRA (sıra), SIL (silindi işaretle).
CREATE OR ALTER PROCEDURE dbo.MOBIL_TUSGRUPISLEM
    @ISLEM      NVARCHAR(10),
    @FIRMAID    NVARCHAR(20),
    @SUBEID     NVARCHAR(20),
    @TUSGRUPID  NVARCHAR(20),
    @TUSGRUPADI NVARCHAR(50) = '',
    @SIRA       NVARCHAR(10) = '99'
AS
BEGIN
    SET NOCOUNT ON;
    IF @ISLEM = 'YENI'
        INSERT INTO TUSGRUP (FIRMAID, SUBEID, TUSGRUPADI, SIRA, SIL)
        VALUES (CAST(@FIRMAID AS INT), CAST(@SUBEID AS INT), @TUSGRUPADI, CAST(@SIRA AS INT), 0);
    ELSE IF @ISLEM = 'AD'
        UPDATE TUSGRUP SET TUSGRUPADI = @TUSGRUPADI
         WHERE TUSGRUPID = CAST(@TUSGRUPID AS INT) AND FIRMAID = CAST(@FIRMAID AS INT) AND SUBEID = CAST(@SUBEID AS INT);
    ELSE IF @ISLEM = 'SIRA'
        UPDATE TUSGRUP SET SIRA = CAST(@SIRA AS INT)
         WHERE TUSGRUPID = CAST(@TUSGRUPID AS INT) AND FIRMAID = CAST(@FIRMAID AS INT) AND SUBEID = CAST(@SUBEID AS INT);
    ELSE IF @ISLEM = 'SIL'
        UPDATE TUSGRUP SET SIL = -2
         WHERE TUSGRUPID = CAST(@TUSGRUPID AS INT) AND FIRMAID = CAST(@FIRMAID AS INT) AND SUBEID = CAST(@SUBEID AS INT);
END
GO
IF OBJECT_ID(N'dbo.PTARIH', N'U') IS NULL
CREATE TABLE dbo.PTARIH (
    PTARIHID      INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    FIRMAID       INT NOT NULL,
    SUBEID        INT NOT NULL,
    TARIH         DATETIME NULL
);
GO
IF OBJECT_ID(N'dbo.KASATESLIM', N'U') IS NULL
CREATE TABLE dbo.KASATESLIM (
    KASATESLIMID     INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    FIRMAID          INT NOT NULL,
    SUBEID           INT NOT NULL,
    TARIH            DATETIME NULL,
    AKTIFZAMAN       DATETIME NULL,
    ISLEM            NVARCHAR(30) NULL,
    YETKILI          NVARCHAR(50) NULL,
    TUTAR            DECIMAL(18,2) NULL,
    KUR              DECIMAL(18,4) NULL,
    DOVIZ            NVARCHAR(10) NULL,
    TLTUTAR          DECIMAL(18,2) NULL,
    KASAACIKFAZLA    DECIMAL(18,2) NULL,
    KALAN            DECIMAL(18,2) NULL,
    NAKITT           DECIMAL(18,2) NULL,
    KKARTIT          DECIMAL(18,2) NULL,
    ACIKHESAP        DECIMAL(18,2) NULL,
    CNAKITTAHSILAT   DECIMAL(18,2) NULL,
    CNAKITODEME      DECIMAL(18,2) NULL,
    CKKARTITAHSILAT  DECIMAL(18,2) NULL,
    CKKARTIODEME     DECIMAL(18,2) NULL,
    NAKITA           DECIMAL(18,2) NULL,
    KKARTIA          DECIMAL(18,2) NULL,
    SIL              INT NULL DEFAULT 0
);
GO
-- Kasadaki nakit (gün başından @AN'a kadar), kasiyer (YETKILI) satırlarıyla: nakit satışlar,
-- eksi yapılan kasa teslimleri; KASAACIKFAZLA teslimlerde yazılan açık(−)/fazla(+). Toplamı kasada
-- kalması gereken tutardır.
CREATE OR ALTER FUNCTION dbo.FNCQ_KASATESLIM_OZET (@FIRMAID INT, @SUBEID INT, @AN DATETIME)
RETURNS TABLE
AS
RETURN
    SELECT ISNULL(f.YETKILI,'') AS YETKILI, SUM(ISNULL(f.NAKIT,0)) AS NETTOPLAM, CAST(0 AS DECIMAL(18,2)) AS KASAACIKFAZLA
      FROM TUKETIMFIS f
     WHERE f.FIRMAID=@FIRMAID AND f.SUBEID=@SUBEID AND f.ISLEM='SATIS' AND ISNULL(f.SIL,0)=0
       AND ISNULL(f.ACIKLAMA,'')<>'BEKLEME'
       AND f.GERCEKTARIH >= CAST(CAST(@AN AS DATE) AS DATETIME) AND f.GERCEKTARIH <= @AN
     GROUP BY ISNULL(f.YETKILI,'')
    UNION ALL
    SELECT ISNULL(k.YETKILI,''), -SUM(ISNULL(k.TLTUTAR,0)), SUM(ISNULL(k.KASAACIKFAZLA,0))
      FROM KASATESLIM k
     WHERE k.FIRMAID=@FIRMAID AND k.SUBEID=@SUBEID AND ISNULL(k.SIL,0)=0 AND k.ISLEM=N'KASA TESLİM'
       AND k.TARIH = CAST(CAST(@AN AS DATE) AS DATETIME) AND k.AKTIFZAMAN <= @AN
     GROUP BY ISNULL(k.YETKILI,'')
GO
-- Aynısı, yalnız yazarkasadan geçen (resmi, OKCFISNO dolu) fişlerle.
CREATE OR ALTER FUNCTION dbo.FNCQ_KASATESLIM_OZET_RESMI (@FIRMAID INT, @SUBEID INT, @AN DATETIME)
RETURNS TABLE
AS
RETURN
    SELECT ISNULL(f.YETKILI,'') AS YETKILI, SUM(ISNULL(f.NAKIT,0)) AS NETTOPLAM, CAST(0 AS DECIMAL(18,2)) AS KASAACIKFAZLA
      FROM TUKETIMFIS f
     WHERE f.FIRMAID=@FIRMAID AND f.SUBEID=@SUBEID AND f.ISLEM='SATIS' AND ISNULL(f.SIL,0)=0
       AND ISNULL(f.ACIKLAMA,'')<>'BEKLEME' AND ISNULL(f.OKCFISNO,'')<>''
       AND f.GERCEKTARIH >= CAST(CAST(@AN AS DATE) AS DATETIME) AND f.GERCEKTARIH <= @AN
     GROUP BY ISNULL(f.YETKILI,'')
    UNION ALL
    SELECT ISNULL(k.YETKILI,''), -SUM(ISNULL(k.TLTUTAR,0)), SUM(ISNULL(k.KASAACIKFAZLA,0))
      FROM KASATESLIM k
     WHERE k.FIRMAID=@FIRMAID AND k.SUBEID=@SUBEID AND ISNULL(k.SIL,0)=0 AND k.ISLEM=N'KASA TESLİM'
       AND k.TARIH = CAST(CAST(@AN AS DATE) AS DATETIME) AND k.AKTIFZAMAN <= @AN
     GROUP BY ISNULL(k.YETKILI,'')
GO
-- Günlük kasa teslim bordrosu: günün satışlarını (nakit / kart / açık hesap) kasiyer başına
-- (@DETAYLI='EVET') ya da tek 'TOPLAM' satırında KASATESLIM'e (ISLEM='GÜNLÜK KASA') hazırlar.
-- Daha önce hazırlanmış satırın hesaplanan kolonları yenilenir; girilen Alınan tutarlar korunur.
CREATE OR ALTER PROCEDURE dbo.PRL_MARKETKASAISLE3
    @TARIH   NVARCHAR(10),
    @FIRMAID NVARCHAR(20),
    @SUBEID  NVARCHAR(20),
    @DETAYLI NVARCHAR(10) = 'EVET',
    @RESMI   BIT = 0
AS
BEGIN
    SET NOCOUNT ON;
    DECLARE @GUN DATETIME, @F INT, @S INT, @KB INT;
    SET @GUN = CAST(CAST(@TARIH AS DATE) AS DATETIME);
    SET @F = CAST(@FIRMAID AS INT);
    SET @S = CAST(@SUBEID AS INT);
    SET @KB = CASE WHEN @DETAYLI = 'EVET' THEN 1 ELSE 0 END;

    -- Öbür görünümün (kasiyer bazlı / toplam) hiç girilmemiş satırları kaldırılır.
    UPDATE KASATESLIM SET SIL = -2
     WHERE FIRMAID=@F AND SUBEID=@S AND TARIH=@GUN AND ISLEM=N'GÜNLÜK KASA' AND ISNULL(SIL,0)=0
       AND ISNULL(NAKITA,0)=0 AND ISNULL(KKARTIA,0)=0
       AND ((@KB=1 AND YETKILI='TOPLAM') OR (@KB=0 AND YETKILI<>'TOPLAM'));

    INSERT INTO KASATESLIM (FIRMAID, SUBEID, TARIH, AKTIFZAMAN, ISLEM, YETKILI, KUR, DOVIZ, NAKITA, KKARTIA, TLTUTAR, KASAACIKFAZLA, SIL)
    SELECT DISTINCT @F, @S, @GUN, GETDATE(), N'GÜNLÜK KASA',
           CASE WHEN @KB=1 THEN ISNULL(f.YETKILI,'') ELSE 'TOPLAM' END, 1, 'TL', 0, 0, 0, 0, 0
      FROM TUKETIMFIS f
     WHERE f.FIRMAID=@F AND f.SUBEID=@S AND f.ISLEM='SATIS' AND ISNULL(f.SIL,0)=0
       AND ISNULL(f.ACIKLAMA,'')<>'BEKLEME' AND CAST(f.TARIH AS DATE)=CAST(@GUN AS DATE)
       AND (@RESMI=0 OR ISNULL(f.OKCFISNO,'')<>'')
       AND NOT EXISTS (SELECT 1 FROM KASATESLIM k
                        WHERE k.FIRMAID=@F AND k.SUBEID=@S AND k.TARIH=@GUN AND k.ISLEM=N'GÜNLÜK KASA' AND ISNULL(k.SIL,0)=0
                          AND k.YETKILI = CASE WHEN @KB=1 THEN ISNULL(f.YETKILI,'') ELSE 'TOPLAM' END);

    UPDATE KASATESLIM SET
        NAKITT = (SELECT ISNULL(SUM(f.NAKIT),0) FROM TUKETIMFIS f
                   WHERE f.FIRMAID=@F AND f.SUBEID=@S AND f.ISLEM='SATIS' AND ISNULL(f.SIL,0)=0
                     AND ISNULL(f.ACIKLAMA,'')<>'BEKLEME' AND CAST(f.TARIH AS DATE)=CAST(@GUN AS DATE)
                     AND (@RESMI=0 OR ISNULL(f.OKCFISNO,'')<>'')
                     AND (@KB=0 OR ISNULL(f.YETKILI,'')=KASATESLIM.YETKILI)),
        KKARTIT = (SELECT ISNULL(SUM(f.KKARTI),0) FROM TUKETIMFIS f
                   WHERE f.FIRMAID=@F AND f.SUBEID=@S AND f.ISLEM='SATIS' AND ISNULL(f.SIL,0)=0
                     AND ISNULL(f.ACIKLAMA,'')<>'BEKLEME' AND CAST(f.TARIH AS DATE)=CAST(@GUN AS DATE)
                     AND (@RESMI=0 OR ISNULL(f.OKCFISNO,'')<>'')
                     AND (@KB=0 OR ISNULL(f.YETKILI,'')=KASATESLIM.YETKILI)),
        ACIKHESAP = (SELECT ISNULL(SUM(f.ACIK),0) FROM TUKETIMFIS f
                   WHERE f.FIRMAID=@F AND f.SUBEID=@S AND f.ISLEM='SATIS' AND ISNULL(f.SIL,0)=0
                     AND ISNULL(f.ACIKLAMA,'')<>'BEKLEME' AND CAST(f.TARIH AS DATE)=CAST(@GUN AS DATE)
                     AND (@RESMI=0 OR ISNULL(f.OKCFISNO,'')<>'')
                     AND (@KB=0 OR ISNULL(f.YETKILI,'')=KASATESLIM.YETKILI)),
        CNAKITTAHSILAT = ISNULL(CNAKITTAHSILAT,0), CNAKITODEME = ISNULL(CNAKITODEME,0),
        CKKARTITAHSILAT = ISNULL(CKKARTITAHSILAT,0), CKKARTIODEME = ISNULL(CKKARTIODEME,0)
     WHERE FIRMAID=@F AND SUBEID=@S AND TARIH=@GUN AND ISLEM=N'GÜNLÜK KASA' AND ISNULL(SIL,0)=0;

    -- Beklenen toplam: nakit + kart satış, cari nakit/kart tahsilat eksi ödemeler.
    UPDATE KASATESLIM SET
        TUTAR = ISNULL(NAKITT,0) + ISNULL(KKARTIT,0) + ISNULL(CNAKITTAHSILAT,0) - ISNULL(CNAKITODEME,0)
              + ISNULL(CKKARTITAHSILAT,0) - ISNULL(CKKARTIODEME,0)
     WHERE FIRMAID=@F AND SUBEID=@S AND TARIH=@GUN AND ISLEM=N'GÜNLÜK KASA' AND ISNULL(SIL,0)=0;
END
GO
IF OBJECT_ID(N'dbo.STOKRESIM', N'U') IS NULL
CREATE TABLE dbo.STOKRESIM (
    STOKRESIMID   INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    FIRMAID       INT NOT NULL,
    SUBEID        INT NULL,
    STOKID        INT NOT NULL,
    RESIM         VARBINARY(MAX) NULL,
    UZANTI        NVARCHAR(10) NULL,
    GENISLIK      INT NULL,
    YUKSEKLIK     INT NULL,
    SIL           INT NULL DEFAULT 0,
    ADD_DATE      DATETIME NULL,
    ADD_USERID    INT NULL,
    EDIT_DATE     DATETIME NULL,
    EDIT_USERID   INT NULL,
    DEL_DATE      DATETIME NULL,
    DEL_USERID    INT NULL
);
GO
-- Etiket kuyruğu: her satır bir etikettir.
IF OBJECT_ID(N'dbo.BARKODADET', N'U') IS NULL
CREATE TABLE dbo.BARKODADET (
    BARKODADETID  INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    FIRMAID       INT NOT NULL,
    SUBEID        INT NULL,
    DEPOID        INT NULL,
    STOKID        INT NOT NULL,
    BRENKID       INT NULL,
    BBEDENID      INT NULL,
    BARKOD        NVARCHAR(50) NULL,
    FIYATI        DECIMAL(18,4) NULL,
    BIRIM         NVARCHAR(20) NULL,
    SACIKLAMA     NVARCHAR(50) NULL
);
GO
-- Etiket kuyruğuna @MIKTAR adet etiket ekler; barkoda özel fiyat/birim varsa o yazılır.
CREATE OR ALTER PROCEDURE dbo.MOBIL_BARKODEKLE
    @MIKTAR   INT = 1,
    @STOKID   INT,
    @RENKID   INT = NULL,
    @BEDENID  INT = NULL,
    @SUBEID   INT = NULL,
    @DEPOID   INT = NULL,
    @FIRMAID  INT,
    @BARKOD   NVARCHAR(50) = '',
    @ACIKLAMA NVARCHAR(50) = ''
AS
BEGIN
    SET NOCOUNT ON;
    DECLARE @FIYAT DECIMAL(18,4), @BIRIM NVARCHAR(20), @I INT;
    SET @FIYAT = 0;
    SET @BIRIM = '';
    IF ISNULL(@BARKOD,'') <> ''
    BEGIN
        SELECT TOP 1 @FIYAT = ISNULL(FIYATI,0), @BIRIM = ISNULL(BIRIM,'')
          FROM BARKOD WHERE FIRMAID=@FIRMAID AND STOKID=@STOKID AND BARKOD=@BARKOD AND ISNULL(SIL,0)=0;
    END
    SET @I = 0;
    WHILE @I < @MIKTAR
    BEGIN
        INSERT INTO BARKODADET (FIRMAID, SUBEID, DEPOID, STOKID, BRENKID, BBEDENID, BARKOD, FIYATI, BIRIM, SACIKLAMA)
        VALUES (@FIRMAID, @SUBEID, @DEPOID, @STOKID, @RENKID, @BEDENID, @BARKOD, @FIYAT, @BIRIM, @ACIKLAMA);
        SET @I = @I + 1;
    END
END
GO
IF OBJECT_ID(N'dbo.ACIKHESAP_FIYAT_GECMISI', N'U') IS NULL
CREATE TABLE dbo.ACIKHESAP_FIYAT_GECMISI (
    ID            INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    FIRMAID       INT NOT NULL,
    TARIH         DATETIME NOT NULL,
    ISLEM         NVARCHAR(20) NULL,
    DEPOFISID     INT NULL,
    DEPOFISISLID  INT NULL,
    HESAPID       INT NULL,
    STOKID        INT NULL,
    URUNADI       NVARCHAR(200) NULL,
    MIKTAR        DECIMAL(18,4) NULL,
    ESKIFIYAT     DECIMAL(18,4) NULL,
    YENIFIYAT     DECIMAL(18,4) NULL,
    ESKITUTAR     DECIMAL(18,2) NULL,
    YENITUTAR     DECIMAL(18,2) NULL,
    FARK          DECIMAL(18,2) NULL,
    USERID        INT NULL
);
GO
-- TalvoVia'dan gelen veli bakiye yükleme talepleri (Planlandi → Onaylandi / Reddedildi).
IF OBJECT_ID(N'dbo.TALVOVIA_BAKIYE_TALEP', N'U') IS NULL
CREATE TABLE dbo.TALVOVIA_BAKIYE_TALEP (
    TALEPID       INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    FIRMAID       INT NOT NULL,
    SUBEID        INT NULL,
    CARIID        INT NULL,
    HESAPID       INT NULL,
    FISID         INT NULL,
    TUTAR         DECIMAL(18,2) NULL,
    NOTU          NVARCHAR(500) NULL,
    DURUM         NVARCHAR(20) NULL DEFAULT 'Planlandi',
    TARIH         DATETIME NULL,
    DEKONT_DOSYA  NVARCHAR(260) NULL,
    RED_NEDENI    NVARCHAR(500) NULL,
    USERID        INT NULL,
    ONAY_USERID   INT NULL,
    ONAY_TARIH    DATETIME NULL
);
GO
IF OBJECT_ID(N'dbo.RESTORAN_TSMSIPARIS', N'U') IS NULL
CREATE TABLE dbo.RESTORAN_TSMSIPARIS (
    ID            INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    FIRMAID       INT NOT NULL,
    FISCOUNTER    INT NOT NULL,
    TSMID         NVARCHAR(100) NULL,
    TSMNO         INT NULL,
    DURUM         NVARCHAR(30) NULL,
    IMZA          NVARCHAR(MAX) NULL,
    TUTAR         DECIMAL(18,2) NULL,
    AKTIF         INT NULL DEFAULT 1,
    HATA          NVARCHAR(500) NULL,
    GUNCELLEME    DATETIME NULL
);
GO

-- =====================================================================================
-- ik
-- İnsan Kaynakları: işyeri, departman, pozisyon, ünvan, kod listeleri, personel (hareket, yakın,
-- belge, zimmet), adaylar, belge şablonları, izin / izin türü / hakediş, vardiya ve plan, PDKS,
-- puantaj, şantiye / hakediş, bordro (parametre, mesai ve ek ödeme tanımları, SGK kanunları,
-- resmî tatiller, bordro / satır / kalem / elle düzeltme, sabit ve dönem kalemleri, avans, icra,
-- tazminat, muhasebe ayarı), kullanıcı dönemi, merkez eşitleme damgası ve merkez tanım
-- tabloları (MERKEZ_IK_*: IkMerkezSenkron kolonları aynı adla eşler). Kolonlar çağıranlardan
-- (IkServis, IkTanimServis, IkBordroServis, IkIzinServis, IkVardiyaServis, IkPuantajServis,
-- IkHakedisServis, IkAdayServis, IkTazminatServis, IkMerkezSenkron ...) okundukları türle çıkarıldı.
-- =====================================================================================


IF OBJECT_ID(N'dbo.IK_ISYERI', N'U') IS NULL
CREATE TABLE dbo.IK_ISYERI (
    IK_ISYERIID INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    FIRMAID INT NOT NULL,
    ADI NVARCHAR(100) NULL,
    SGKSICILNO NVARCHAR(30) NULL,
    SGKMUDURLUK NVARCHAR(100) NULL,
    TEHLIKESINIFI INT NULL,
    NACEKODU NVARCHAR(10) NULL,
    VERGIDAIRESI NVARCHAR(50) NULL,
    VERGINO NVARCHAR(20) NULL,
    IL NVARCHAR(30) NULL,
    ILCE NVARCHAR(30) NULL,
    ADRES NVARCHAR(250) NULL,
    TEL NVARCHAR(30) NULL,
    DEPOID INT NULL,
    ISVERENVEKILI NVARCHAR(100) NULL,
    ACIKLAMA NVARCHAR(250) NULL,
    SIL INT NULL DEFAULT 0,
    ADD_DATE DATETIME NULL, ADD_USERID INT NULL,
    EDIT_DATE DATETIME NULL, EDIT_USERID INT NULL,
    DEL_DATE DATETIME NULL, DEL_USERID INT NULL
);
GO

IF OBJECT_ID(N'dbo.IK_DEPARTMAN', N'U') IS NULL
CREATE TABLE dbo.IK_DEPARTMAN (
    IK_DEPARTMANID INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    FIRMAID INT NOT NULL,
    KODU NVARCHAR(20) NULL,
    ADI NVARCHAR(100) NULL,
    USTID INT NULL,
    YONETICIID INT NULL,
    GIDERHESAPKODU NVARCHAR(30) NULL,
    ACIKLAMA NVARCHAR(250) NULL,
    SIL INT NULL DEFAULT 0,
    ADD_DATE DATETIME NULL, ADD_USERID INT NULL,
    EDIT_DATE DATETIME NULL, EDIT_USERID INT NULL,
    DEL_DATE DATETIME NULL, DEL_USERID INT NULL
);
GO

IF OBJECT_ID(N'dbo.IK_POZISYON', N'U') IS NULL
CREATE TABLE dbo.IK_POZISYON (
    IK_POZISYONID INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    FIRMAID INT NOT NULL,
    ADI NVARCHAR(100) NULL,
    MESLEKKODU NVARCHAR(12) NULL,
    DEPARTMANID INT NULL,
    NORMKADRO INT NULL,
    ACIKLAMA NVARCHAR(250) NULL,
    SIL INT NULL DEFAULT 0,
    ADD_DATE DATETIME NULL, ADD_USERID INT NULL,
    EDIT_DATE DATETIME NULL, EDIT_USERID INT NULL,
    DEL_DATE DATETIME NULL, DEL_USERID INT NULL
);
GO

IF OBJECT_ID(N'dbo.IK_UNVAN', N'U') IS NULL
CREATE TABLE dbo.IK_UNVAN (
    IK_UNVANID INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    FIRMAID INT NOT NULL,
    KODU NVARCHAR(20) NULL,
    ADI NVARCHAR(100) NULL,
    SIRA INT NULL,
    ACIKLAMA NVARCHAR(250) NULL,
    SIL INT NULL DEFAULT 0,
    ADD_DATE DATETIME NULL, ADD_USERID INT NULL,
    EDIT_DATE DATETIME NULL, EDIT_USERID INT NULL,
    DEL_DATE DATETIME NULL, DEL_USERID INT NULL
);
GO

IF OBJECT_ID(N'dbo.IK_KOD', N'U') IS NULL
CREATE TABLE dbo.IK_KOD (
    IK_KODID INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    FIRMAID INT NOT NULL,
    TIP NVARCHAR(20) NOT NULL,
    KODU NVARCHAR(20) NULL,
    ADI NVARCHAR(150) NULL,
    SIRA INT NULL,
    SISTEM BIT NULL,
    MERKEZID INT NULL,
    FIRMADEGISTI BIT NULL,
    SIL INT NULL DEFAULT 0,
    ADD_DATE DATETIME NULL, ADD_USERID INT NULL,
    EDIT_DATE DATETIME NULL, EDIT_USERID INT NULL,
    DEL_DATE DATETIME NULL, DEL_USERID INT NULL
);
GO

IF OBJECT_ID(N'dbo.IK_PERSONEL', N'U') IS NULL
CREATE TABLE dbo.IK_PERSONEL (
    IK_PERSONELID INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    FIRMAID INT NOT NULL,
    SICILNO NVARCHAR(20) NULL,
    TCKN NVARCHAR(11) NULL,
    ADI NVARCHAR(50) NULL,
    SOYADI NVARCHAR(50) NULL,
    CINSIYET NVARCHAR(1) NULL,
    DOGUMTARIHI DATETIME NULL,
    DOGUMYERI NVARCHAR(50) NULL,
    UYRUK NVARCHAR(30) NULL,
    BABAADI NVARCHAR(50) NULL,
    ANAADI NVARCHAR(50) NULL,
    MEDENIHAL NVARCHAR(15) NULL,
    KANGRUBU NVARCHAR(6) NULL,
    ENGELLILIK INT NULL,
    SAGLIKNOTU NVARCHAR(500) NULL,
    CEPTEL NVARCHAR(30) NULL,
    EVTEL NVARCHAR(30) NULL,
    EMAIL NVARCHAR(100) NULL,
    IL NVARCHAR(30) NULL,
    ILCE NVARCHAR(30) NULL,
    ADRES NVARCHAR(300) NULL,
    EGITIMDURUMU NVARCHAR(50) NULL,
    OKUL NVARCHAR(100) NULL,
    BOLUM NVARCHAR(100) NULL,
    ISYERIID INT NULL,
    DEPOID INT NULL,
    DEPARTMANID INT NULL,
    POZISYONID INT NULL,
    UNVANID INT NULL,
    YONETICIID INT NULL,
    PROJEID INT NULL,
    ISEGIRISTARIHI DATETIME NULL,
    KIDEMBASLANGIC DATETIME NULL,
    CIKISTARIHI DATETIME NULL,
    CIKISKODU NVARCHAR(5) NULL,
    CIKISNEDENI NVARCHAR(250) NULL,
    SIGORTATURU INT NULL,
    CALISMASEKLI INT NULL,
    SOZLESMETURU INT NULL,
    SOZLESMEBITIS DATETIME NULL,
    DENEMEBITIS DATETIME NULL,
    BESKATILIM BIT NULL,
    UCRETTIPI INT NULL,
    UCRET DECIMAL(18,2) NULL,
    UCRETBRUTNET INT NULL,
    BANKA NVARCHAR(50) NULL,
    IBAN NVARCHAR(34) NULL,
    ACIKLAMA NVARCHAR(500) NULL,
    ASKIDA BIT NULL,
    ILKSOYADI NVARCHAR(50) NULL,
    KIMLIKTURU NVARCHAR(40) NULL,
    SERINO NVARCHAR(20) NULL,
    CUZDANNO NVARCHAR(20) NULL,
    NUFUSIL NVARCHAR(30) NULL,
    NUFUSILCE NVARCHAR(30) NULL,
    NUFUSMAHALLE NVARCHAR(60) NULL,
    NUFUSKAYITNO NVARCHAR(30) NULL,
    EVLILIKTARIHI DATETIME NULL,
    EMEKLILIKTARIHI DATETIME NULL,
    ADRES2 NVARCHAR(300) NULL,
    BARINMAADRES NVARCHAR(300) NULL,
    POSTAKODU NVARCHAR(10) NULL,
    TEL2 NVARCHAR(30) NULL,
    EMAIL2 NVARCHAR(100) NULL,
    KEPADRES NVARCHAR(100) NULL,
    MEZUNIYETTARIHI DATETIME NULL,
    YABANCIDIL NVARCHAR(100) NULL,
    ARGEPROJEKODU NVARCHAR(30) NULL,
    EHLIYET NVARCHAR(60) NULL,
    PASAPORTNO NVARCHAR(30) NULL,
    ANNEKIZLIKSOYADI NVARCHAR(50) NULL,
    ASKERLIK NVARCHAR(30) NULL,
    TECILNEDENI NVARCHAR(100) NULL,
    VIZEBASLANGIC DATETIME NULL,
    VIZEBITIS DATETIME NULL,
    ODEMESEKLI NVARCHAR(30) NULL,
    ODEMEDOVIZ NVARCHAR(5) NULL,
    MAASGUNU INT NULL,
    BORDROTIPI NVARCHAR(40) NULL,
    KISMISURELIGUN DECIMAL(18,2) NULL,
    BESORAN DECIMAL(18,4) NULL,
    BESEKTUTAR DECIMAL(18,2) NULL,
    GOREVI NVARCHAR(100) NULL,
    PERSONELGRUBU NVARCHAR(50) NULL,
    BIRIM NVARCHAR(50) NULL,
    GRUBAGIRIS DATETIME NULL,
    LOJMANODA NVARCHAR(30) NULL,
    DOLAP NVARCHAR(30) NULL,
    PDKSKARTNO NVARCHAR(30) NULL,
    PDKSID NVARCHAR(30) NULL,
    BANKAKODU NVARCHAR(10) NULL,
    BANKASUBEKODU NVARCHAR(10) NULL,
    HESAPNO NVARCHAR(30) NULL,
    SGKNO NVARCHAR(20) NULL,
    SIGORTAKOLU INT NULL,
    GOREVKODU NVARCHAR(30) NULL,
    SGKKANUNKODU NVARCHAR(10) NULL,
    SGKMESLEKKODU NVARCHAR(12) NULL,
    ISKURMESLEKKODU NVARCHAR(12) NULL,
    ISKURCIKISKODU NVARCHAR(10) NULL,
    TESVIKUYGULA BIT NULL,
    TESVIKBASLANGIC DATETIME NULL,
    TESVIKBITIS DATETIME NULL,
    GVINDORAN DECIMAL(18,4) NULL,
    DVINDORAN DECIMAL(18,4) NULL,
    ONCEKIEKSIKGUN INT NULL,
    ONCEKIKIDEMGUN INT NULL,
    ONCEKIKIDEMODEMETARIHI DATETIME NULL,
    DEVIRTARIHI DATETIME NULL,
    DEVIRGVMATRAH DECIMAL(18,2) NULL,
    DEVIRASGARIGVMATRAH DECIMAL(18,2) NULL,
    DEVIRONCEKIUCRET DECIMAL(18,2) NULL,
    YAKINENGELLILIK INT NULL,
    SIL INT NULL DEFAULT 0,
    ADD_DATE DATETIME NULL, ADD_USERID INT NULL,
    EDIT_DATE DATETIME NULL, EDIT_USERID INT NULL,
    DEL_DATE DATETIME NULL, DEL_USERID INT NULL
);
GO

IF OBJECT_ID(N'dbo.IK_PERSONEL_HAREKET', N'U') IS NULL
CREATE TABLE dbo.IK_PERSONEL_HAREKET (
    IK_PERSONEL_HAREKETID INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    FIRMAID INT NOT NULL,
    PERSONELID INT NOT NULL,
    TARIH DATETIME NULL,
    TIP INT NULL,
    ESKIDEGER NVARCHAR(250) NULL,
    YENIDEGER NVARCHAR(250) NULL,
    UCRET DECIMAL(18,2) NULL,
    UCRETTIPI INT NULL,
    UCRETBRUTNET INT NULL,
    ACIKLAMA NVARCHAR(250) NULL,
    SIL INT NULL DEFAULT 0,
    ADD_DATE DATETIME NULL, ADD_USERID INT NULL,
    EDIT_DATE DATETIME NULL, EDIT_USERID INT NULL,
    DEL_DATE DATETIME NULL, DEL_USERID INT NULL
);
GO

IF OBJECT_ID(N'dbo.IK_PERSONEL_YAKIN', N'U') IS NULL
CREATE TABLE dbo.IK_PERSONEL_YAKIN (
    IK_PERSONEL_YAKINID INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    FIRMAID INT NOT NULL,
    PERSONELID INT NOT NULL,
    YAKINLIK NVARCHAR(30) NULL,
    ADSOYAD NVARCHAR(100) NULL,
    TCKN NVARCHAR(11) NULL,
    DOGUMTARIHI DATETIME NULL,
    TEL NVARCHAR(30) NULL,
    ACILDURUM BIT NULL,
    CALISIYOR BIT NULL,
    ENGELLI BIT NULL,
    ACIKLAMA NVARCHAR(250) NULL,
    SIL INT NULL DEFAULT 0,
    ADD_DATE DATETIME NULL, ADD_USERID INT NULL,
    EDIT_DATE DATETIME NULL, EDIT_USERID INT NULL,
    DEL_DATE DATETIME NULL, DEL_USERID INT NULL
);
GO

IF OBJECT_ID(N'dbo.IK_PERSONEL_BELGE', N'U') IS NULL
CREATE TABLE dbo.IK_PERSONEL_BELGE (
    IK_PERSONEL_BELGEID INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    FIRMAID INT NOT NULL,
    PERSONELID INT NOT NULL,
    BELGETURU NVARCHAR(60) NULL,
    BELGENO NVARCHAR(50) NULL,
    VERILISTARIHI DATETIME NULL,
    GECERLILIKTARIHI DATETIME NULL,
    OZEL BIT NULL,
    ACIKLAMA NVARCHAR(250) NULL,
    SIL INT NULL DEFAULT 0,
    ADD_DATE DATETIME NULL, ADD_USERID INT NULL,
    EDIT_DATE DATETIME NULL, EDIT_USERID INT NULL,
    DEL_DATE DATETIME NULL, DEL_USERID INT NULL
);
GO

IF OBJECT_ID(N'dbo.IK_ZIMMET', N'U') IS NULL
CREATE TABLE dbo.IK_ZIMMET (
    IK_ZIMMETID INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    FIRMAID INT NOT NULL,
    PERSONELID INT NOT NULL,
    ZIMMETTURU NVARCHAR(60) NULL,
    ACIKLAMA NVARCHAR(250) NULL,
    SERINO NVARCHAR(60) NULL,
    ADET DECIMAL(18,2) NULL,
    DEGER DECIMAL(18,2) NULL,
    VERILISTARIHI DATETIME NULL,
    IADETARIHI DATETIME NULL,
    IADEACIKLAMA NVARCHAR(250) NULL,
    SIL INT NULL DEFAULT 0,
    ADD_DATE DATETIME NULL, ADD_USERID INT NULL,
    EDIT_DATE DATETIME NULL, EDIT_USERID INT NULL,
    DEL_DATE DATETIME NULL, DEL_USERID INT NULL
);
GO

IF OBJECT_ID(N'dbo.IK_ADAY', N'U') IS NULL
CREATE TABLE dbo.IK_ADAY (
    IK_ADAYID INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    FIRMAID INT NOT NULL,
    BASVURUTARIHI DATETIME NULL,
    ADI NVARCHAR(50) NULL,
    SOYADI NVARCHAR(50) NULL,
    TCKN NVARCHAR(11) NULL,
    TEL NVARCHAR(30) NULL,
    EMAIL NVARCHAR(100) NULL,
    IL NVARCHAR(30) NULL,
    ILCE NVARCHAR(30) NULL,
    ADRES NVARCHAR(300) NULL,
    NOTLAR NVARCHAR(500) NULL,
    ONCEKIISYERI NVARCHAR(100) NULL,
    ONCEKIGOREVI NVARCHAR(100) NULL,
    ONCEKIMAAS DECIMAL(18,2) NULL,
    BASVURUSEKLI NVARCHAR(50) NULL,
    YABANCIDIL NVARCHAR(100) NULL,
    DURUM INT NULL,
    DEPOID INT NULL,
    DEPARTMANID INT NULL,
    POZISYONID INT NULL,
    PERSONELID INT NULL,
    REF1AD NVARCHAR(100) NULL, REF1GOREV NVARCHAR(100) NULL, REF1TEL NVARCHAR(30) NULL,
    REF2AD NVARCHAR(100) NULL, REF2GOREV NVARCHAR(100) NULL, REF2TEL NVARCHAR(30) NULL,
    REF3AD NVARCHAR(100) NULL, REF3GOREV NVARCHAR(100) NULL, REF3TEL NVARCHAR(30) NULL,
    SIGARA BIT NULL,
    ALKOL BIT NULL,
    ADLISICIL BIT NULL,
    ADLISICILSEBEBI NVARCHAR(250) NULL,
    SIL INT NULL DEFAULT 0,
    ADD_DATE DATETIME NULL, ADD_USERID INT NULL,
    EDIT_DATE DATETIME NULL, EDIT_USERID INT NULL,
    DEL_DATE DATETIME NULL, DEL_USERID INT NULL
);
GO

IF OBJECT_ID(N'dbo.IK_BELGE_SABLON', N'U') IS NULL
CREATE TABLE dbo.IK_BELGE_SABLON (
    IK_BELGE_SABLONID INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    FIRMAID INT NOT NULL,
    BASLIK NVARCHAR(150) NULL,
    GRUP NVARCHAR(50) NULL,
    ICERIK NVARCHAR(MAX) NULL,
    SIRA INT NULL,
    SIL INT NULL DEFAULT 0,
    ADD_DATE DATETIME NULL, ADD_USERID INT NULL,
    EDIT_DATE DATETIME NULL, EDIT_USERID INT NULL,
    DEL_DATE DATETIME NULL, DEL_USERID INT NULL
);
GO

IF OBJECT_ID(N'dbo.IK_KULLANICI_DONEM', N'U') IS NULL
CREATE TABLE dbo.IK_KULLANICI_DONEM (
    IK_KULLANICI_DONEMID INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    FIRMAID INT NOT NULL,
    NOVAUSERID INT NOT NULL,
    YIL INT NULL,
    AY INT NULL,
    ISYERIID INT NULL,
    EDIT_DATE DATETIME NULL
);
GO

IF OBJECT_ID(N'dbo.IK_MERKEZ_SENKRON', N'U') IS NULL
CREATE TABLE dbo.IK_MERKEZ_SENKRON (
    IK_MERKEZ_SENKRONID INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    FIRMAID INT NOT NULL,
    TABLO NVARCHAR(30) NOT NULL,
    DAMGA NVARCHAR(100) NULL,
    TARIH DATETIME NULL
);
GO

IF OBJECT_ID(N'dbo.IK_MESLEKKODU', N'U') IS NULL
CREATE TABLE dbo.IK_MESLEKKODU (
    KODU NVARCHAR(12) NOT NULL,
    ADI NVARCHAR(250) NULL
);
GO

-- Tanımlar (merkezden eşitlenenler MERKEZID / FIRMADEGISTI taşır)

IF OBJECT_ID(N'dbo.IK_BORDRO_PARAMETRE', N'U') IS NULL
CREATE TABLE dbo.IK_BORDRO_PARAMETRE (
    IK_BORDRO_PARAMETREID INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    FIRMAID INT NOT NULL,
    GECERLILIK DATETIME NOT NULL,
    ACIKLAMA NVARCHAR(150) NULL,
    ASGARIUCRETBRUT DECIMAL(18,4) NULL,
    SGKTAVAN DECIMAL(18,4) NULL,
    SGKISCI DECIMAL(18,4) NULL,
    ISSIZLIKISCI DECIMAL(18,4) NULL,
    SGKISVEREN DECIMAL(18,4) NULL,
    ISSIZLIKISVEREN DECIMAL(18,4) NULL,
    SGDPISCI DECIMAL(18,4) NULL,
    SGDPISVEREN DECIMAL(18,4) NULL,
    KISAVADELI DECIMAL(18,4) NULL,
    DAMGAORAN DECIMAL(18,4) NULL,
    KIDEMTAVAN DECIMAL(18,4) NULL,
    BESORAN DECIMAL(18,4) NULL,
    YEMEKISTISNA DECIMAL(18,4) NULL,
    SGKYEMEKISTISNA DECIMAL(18,4) NULL,
    YOLISTISNA DECIMAL(18,4) NULL,
    ASGARIDESTEK DECIMAL(18,4) NULL,
    ENGELLI1 DECIMAL(18,4) NULL,
    ENGELLI2 DECIMAL(18,4) NULL,
    ENGELLI3 DECIMAL(18,4) NULL,
    HAFTALIKSAAT DECIMAL(18,4) NULL,
    GUNLUKSAAT DECIMAL(18,4) NULL,
    FMYILLIKSINIR DECIMAL(18,4) NULL,
    GVDILIM1 DECIMAL(18,4) NULL,
    GVORAN1 DECIMAL(18,4) NULL,
    GVDILIM2 DECIMAL(18,4) NULL,
    GVORAN2 DECIMAL(18,4) NULL,
    GVDILIM3 DECIMAL(18,4) NULL,
    GVORAN3 DECIMAL(18,4) NULL,
    GVDILIM4 DECIMAL(18,4) NULL,
    GVORAN4 DECIMAL(18,4) NULL,
    GVORAN5 DECIMAL(18,4) NULL,
    MERKEZID INT NULL,
    FIRMADEGISTI BIT NULL,
    SIL INT NULL DEFAULT 0,
    ADD_DATE DATETIME NULL, ADD_USERID INT NULL,
    EDIT_DATE DATETIME NULL, EDIT_USERID INT NULL,
    DEL_DATE DATETIME NULL, DEL_USERID INT NULL
);
GO

IF OBJECT_ID(N'dbo.IK_BORDRO_PARAMETRE_MESAI', N'U') IS NULL
CREATE TABLE dbo.IK_BORDRO_PARAMETRE_MESAI (
    IK_BORDRO_PARAMETRE_MESAIID INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    FIRMAID INT NOT NULL,
    PARAMETREID INT NOT NULL,
    BORDROTIPI NVARCHAR(40) NULL,
    MESAIID INT NOT NULL,
    KATSAYI DECIMAL(18,4) NULL,
    VARSAYILAN DECIMAL(18,2) NULL,
    AY1 DECIMAL(18,2) NULL, AY2 DECIMAL(18,2) NULL, AY3 DECIMAL(18,2) NULL, AY4 DECIMAL(18,2) NULL,
    AY5 DECIMAL(18,2) NULL, AY6 DECIMAL(18,2) NULL, AY7 DECIMAL(18,2) NULL, AY8 DECIMAL(18,2) NULL,
    AY9 DECIMAL(18,2) NULL, AY10 DECIMAL(18,2) NULL, AY11 DECIMAL(18,2) NULL, AY12 DECIMAL(18,2) NULL,
    ADD_DATE DATETIME NULL, ADD_USERID INT NULL
);
GO

IF OBJECT_ID(N'dbo.IK_BORDRO_PARAMETRE_EK', N'U') IS NULL
CREATE TABLE dbo.IK_BORDRO_PARAMETRE_EK (
    IK_BORDRO_PARAMETRE_EKID INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    FIRMAID INT NOT NULL,
    PARAMETREID INT NOT NULL,
    BORDROTIPI NVARCHAR(40) NULL,
    EKODEMEID INT NOT NULL,
    TUTAR DECIMAL(18,2) NULL,
    NETTUTAR DECIMAL(18,2) NULL,
    ADD_DATE DATETIME NULL, ADD_USERID INT NULL
);
GO

IF OBJECT_ID(N'dbo.IK_SGKKANUN', N'U') IS NULL
CREATE TABLE dbo.IK_SGKKANUN (
    IK_SGKKANUNID INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    FIRMAID INT NOT NULL,
    KODU NVARCHAR(10) NULL,
    ADI NVARCHAR(200) NULL,
    INDIRIMTURU INT NULL,
    ORAN DECIMAL(18,4) NULL,
    GVTESVIK BIT NULL,
    DVTESVIK BIT NULL,
    BASLANGIC DATETIME NULL,
    BITIS DATETIME NULL,
    ACIKLAMA NVARCHAR(500) NULL,
    MERKEZID INT NULL,
    FIRMADEGISTI BIT NULL,
    SIL INT NULL DEFAULT 0,
    ADD_DATE DATETIME NULL, ADD_USERID INT NULL,
    EDIT_DATE DATETIME NULL, EDIT_USERID INT NULL,
    DEL_DATE DATETIME NULL, DEL_USERID INT NULL
);
GO

IF OBJECT_ID(N'dbo.IK_MESAI_TANIM', N'U') IS NULL
CREATE TABLE dbo.IK_MESAI_TANIM (
    IK_MESAI_TANIMID INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    FIRMAID INT NOT NULL,
    KODU NVARCHAR(10) NULL,
    ADI NVARCHAR(100) NULL,
    TUR INT NULL,
    KATSAYI DECIMAL(18,4) NULL,
    BIRIM INT NULL,
    UCRETLI BIT NULL,
    SGKTABI BIT NULL,
    GVTABI BIT NULL,
    DVTABI BIT NULL,
    MUHHESAPKODU NVARCHAR(30) NULL,
    SIRA INT NULL,
    ACIKLAMA NVARCHAR(250) NULL,
    MERKEZID INT NULL,
    FIRMADEGISTI BIT NULL,
    SIL INT NULL DEFAULT 0,
    ADD_DATE DATETIME NULL, ADD_USERID INT NULL,
    EDIT_DATE DATETIME NULL, EDIT_USERID INT NULL,
    DEL_DATE DATETIME NULL, DEL_USERID INT NULL
);
GO

IF OBJECT_ID(N'dbo.IK_EKODEME_TANIM', N'U') IS NULL
CREATE TABLE dbo.IK_EKODEME_TANIM (
    IK_EKODEME_TANIMID INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    FIRMAID INT NOT NULL,
    KODU NVARCHAR(10) NULL,
    ADI NVARCHAR(100) NULL,
    TUR INT NULL,
    HESAPSEKLI INT NULL,
    HESAPLAMA INT NULL,
    SGKTABI BIT NULL,
    GVTABI BIT NULL,
    DVTABI BIT NULL,
    ISTISNATURU INT NULL,
    VARSAYILANTUTAR DECIMAL(18,2) NULL,
    MUHHESAPKODU NVARCHAR(30) NULL,
    SIRA INT NULL,
    ACIKLAMA NVARCHAR(250) NULL,
    MERKEZID INT NULL,
    FIRMADEGISTI BIT NULL,
    SIL INT NULL DEFAULT 0,
    ADD_DATE DATETIME NULL, ADD_USERID INT NULL,
    EDIT_DATE DATETIME NULL, EDIT_USERID INT NULL,
    DEL_DATE DATETIME NULL, DEL_USERID INT NULL
);
GO

IF OBJECT_ID(N'dbo.IK_RESMITATIL', N'U') IS NULL
CREATE TABLE dbo.IK_RESMITATIL (
    IK_RESMITATILID INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    FIRMAID INT NOT NULL,
    TARIH DATETIME NOT NULL,
    ADI NVARCHAR(100) NULL,
    YARIMGUN BIT NULL,
    MERKEZID INT NULL,
    FIRMADEGISTI BIT NULL,
    SIL INT NULL DEFAULT 0,
    ADD_DATE DATETIME NULL, ADD_USERID INT NULL,
    EDIT_DATE DATETIME NULL, EDIT_USERID INT NULL,
    DEL_DATE DATETIME NULL, DEL_USERID INT NULL
);
GO

IF OBJECT_ID(N'dbo.IK_IZINTURU', N'U') IS NULL
CREATE TABLE dbo.IK_IZINTURU (
    IK_IZINTURUID INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    FIRMAID INT NOT NULL,
    KODU NVARCHAR(10) NULL,
    ADI NVARCHAR(100) NULL,
    UCRETLI BIT NULL,
    YILLIKIZIN BIT NULL,
    SGKEKSIKGUNKODU NVARCHAR(5) NULL,
    VARSAYILANGUN DECIMAL(18,2) NULL,
    BELGEZORUNLU BIT NULL,
    HAFTATATILISAYILIR BIT NULL,
    SAATLIK BIT NULL,
    RENK INT NULL,
    SIRA INT NULL,
    ACIKLAMA NVARCHAR(250) NULL,
    MERKEZID INT NULL,
    FIRMADEGISTI BIT NULL,
    SIL INT NULL DEFAULT 0,
    ADD_DATE DATETIME NULL, ADD_USERID INT NULL,
    EDIT_DATE DATETIME NULL, EDIT_USERID INT NULL,
    DEL_DATE DATETIME NULL, DEL_USERID INT NULL
);
GO

-- İzin, vardiya, PDKS, puantaj

IF OBJECT_ID(N'dbo.IK_IZIN', N'U') IS NULL
CREATE TABLE dbo.IK_IZIN (
    IK_IZINID INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    FIRMAID INT NOT NULL,
    PERSONELID INT NOT NULL,
    IZINTURUID INT NULL,
    BASLANGIC DATETIME NULL,
    BITIS DATETIME NULL,
    GUN DECIMAL(18,2) NULL,
    SAAT DECIMAL(18,2) NULL,
    ISBASI DATETIME NULL,
    DURUM INT NULL,
    VEKILPERSONELID INT NULL,
    IZINADRESI NVARCHAR(250) NULL,
    TELEFON NVARCHAR(30) NULL,
    ACIKLAMA NVARCHAR(500) NULL,
    YONETICIONAYUSERID INT NULL,
    YONETICIONAYTARIHI DATETIME NULL,
    IKONAYUSERID INT NULL,
    IKONAYTARIHI DATETIME NULL,
    RETUSERID INT NULL,
    RETTARIHI DATETIME NULL,
    RETNEDENI NVARCHAR(250) NULL,
    SIL INT NULL DEFAULT 0,
    ADD_DATE DATETIME NULL, ADD_USERID INT NULL,
    EDIT_DATE DATETIME NULL, EDIT_USERID INT NULL,
    DEL_DATE DATETIME NULL, DEL_USERID INT NULL
);
GO

IF OBJECT_ID(N'dbo.IK_IZIN_HAKEDIS', N'U') IS NULL
CREATE TABLE dbo.IK_IZIN_HAKEDIS (
    IK_IZIN_HAKEDISID INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    FIRMAID INT NOT NULL,
    PERSONELID INT NOT NULL,
    HAKTARIHI DATETIME NULL,
    HAKYILI INT NULL,
    GUN DECIMAL(18,2) NULL,
    TIP INT NULL,
    ACIKLAMA NVARCHAR(250) NULL,
    SIL INT NULL DEFAULT 0,
    ADD_DATE DATETIME NULL, ADD_USERID INT NULL,
    EDIT_DATE DATETIME NULL, EDIT_USERID INT NULL,
    DEL_DATE DATETIME NULL, DEL_USERID INT NULL
);
GO

IF OBJECT_ID(N'dbo.IK_VARDIYA', N'U') IS NULL
CREATE TABLE dbo.IK_VARDIYA (
    IK_VARDIYAID INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    FIRMAID INT NOT NULL,
    KODU NVARCHAR(10) NULL,
    ADI NVARCHAR(100) NULL,
    BASLANGIC TIME NULL,
    BITIS TIME NULL,
    MOLADK INT NULL,
    GECE BIT NULL,
    RENK INT NULL,
    SIRA INT NULL,
    ACIKLAMA NVARCHAR(250) NULL,
    SIL INT NULL DEFAULT 0,
    ADD_DATE DATETIME NULL, ADD_USERID INT NULL,
    EDIT_DATE DATETIME NULL, EDIT_USERID INT NULL,
    DEL_DATE DATETIME NULL, DEL_USERID INT NULL
);
GO

IF OBJECT_ID(N'dbo.IK_VARDIYA_PLAN', N'U') IS NULL
CREATE TABLE dbo.IK_VARDIYA_PLAN (
    IK_VARDIYA_PLANID INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    FIRMAID INT NOT NULL,
    PERSONELID INT NOT NULL,
    TARIH DATE NOT NULL,
    GUNTIP INT NULL,
    VARDIYAID INT NULL,
    ADD_DATE DATETIME NULL, ADD_USERID INT NULL
);
GO

IF OBJECT_ID(N'dbo.IK_PDKS', N'U') IS NULL
CREATE TABLE dbo.IK_PDKS (
    IK_PDKSID INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    FIRMAID INT NOT NULL,
    PERSONELID INT NOT NULL,
    ZAMAN DATETIME NOT NULL,
    YON INT NULL,
    KAYNAK INT NULL,
    CIHAZ NVARCHAR(50) NULL,
    ACIKLAMA NVARCHAR(250) NULL,
    SIL INT NULL DEFAULT 0,
    ADD_DATE DATETIME NULL, ADD_USERID INT NULL,
    EDIT_DATE DATETIME NULL, EDIT_USERID INT NULL,
    DEL_DATE DATETIME NULL, DEL_USERID INT NULL
);
GO

IF OBJECT_ID(N'dbo.IK_PUANTAJ', N'U') IS NULL
CREATE TABLE dbo.IK_PUANTAJ (
    IK_PUANTAJID INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    FIRMAID INT NOT NULL,
    YIL INT NOT NULL,
    AY INT NOT NULL,
    ISYERIID INT NOT NULL,
    DURUM INT NULL,
    KILITUSERID INT NULL,
    KILITTARIHI DATETIME NULL,
    ADD_DATE DATETIME NULL, ADD_USERID INT NULL,
    EDIT_DATE DATETIME NULL, EDIT_USERID INT NULL
);
GO

IF OBJECT_ID(N'dbo.IK_PUANTAJ_PERSONEL', N'U') IS NULL
CREATE TABLE dbo.IK_PUANTAJ_PERSONEL (
    IK_PUANTAJ_PERSONELID INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    FIRMAID INT NOT NULL,
    PUANTAJID INT NOT NULL,
    PERSONELID INT NOT NULL,
    SGKGUN DECIMAL(5,2) NULL,
    EKSIKGUN DECIMAL(5,2) NULL,
    EKSIKGUNKODU NVARCHAR(5) NULL
);
GO

IF OBJECT_ID(N'dbo.IK_PUANTAJ_GUN', N'U') IS NULL
CREATE TABLE dbo.IK_PUANTAJ_GUN (
    IK_PUANTAJ_GUNID INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    FIRMAID INT NOT NULL,
    PUANTAJID INT NOT NULL,
    PERSONELID INT NOT NULL,
    TARIH DATE NOT NULL,
    KOD NVARCHAR(10) NULL,
    EKSIKGUNKODU NVARCHAR(5) NULL,
    ELLE BIT NULL
);
GO

IF OBJECT_ID(N'dbo.IK_PUANTAJ_DEGER', N'U') IS NULL
CREATE TABLE dbo.IK_PUANTAJ_DEGER (
    IK_PUANTAJ_DEGERID INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    FIRMAID INT NOT NULL,
    PUANTAJID INT NOT NULL,
    PERSONELID INT NOT NULL,
    MESAIID INT NOT NULL,
    MIKTAR DECIMAL(9,2) NULL,
    ELLE BIT NULL
);
GO

-- Şantiye / hakediş

IF OBJECT_ID(N'dbo.IK_PROJE', N'U') IS NULL
CREATE TABLE dbo.IK_PROJE (
    IK_PROJEID INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    FIRMAID INT NOT NULL,
    KODU NVARCHAR(20) NULL,
    ADI NVARCHAR(100) NULL,
    ADRES NVARCHAR(250) NULL,
    BASLANGIC DATETIME NULL,
    BITIS DATETIME NULL,
    SORUMLU NVARCHAR(100) NULL,
    ACIKLAMA NVARCHAR(250) NULL,
    SIL INT NULL DEFAULT 0,
    ADD_DATE DATETIME NULL, ADD_USERID INT NULL,
    EDIT_DATE DATETIME NULL, EDIT_USERID INT NULL,
    DEL_DATE DATETIME NULL, DEL_USERID INT NULL
);
GO

IF OBJECT_ID(N'dbo.IK_HAKEDIS_KOD', N'U') IS NULL
CREATE TABLE dbo.IK_HAKEDIS_KOD (
    IK_HAKEDIS_KODID INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    FIRMAID INT NOT NULL,
    KODU NVARCHAR(5) NULL,
    ADI NVARCHAR(60) NULL,
    GUN DECIMAL(18,2) NULL,
    UCRET DECIMAL(18,2) NULL,
    RENK INT NULL,
    SIRA INT NULL,
    SIL INT NULL DEFAULT 0,
    ADD_DATE DATETIME NULL, ADD_USERID INT NULL,
    EDIT_DATE DATETIME NULL, EDIT_USERID INT NULL,
    DEL_DATE DATETIME NULL, DEL_USERID INT NULL
);
GO

IF OBJECT_ID(N'dbo.IK_HAKEDIS_GUN', N'U') IS NULL
CREATE TABLE dbo.IK_HAKEDIS_GUN (
    IK_HAKEDIS_GUNID INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    FIRMAID INT NOT NULL,
    PERSONELID INT NOT NULL,
    TARIH DATE NOT NULL,
    KOD NVARCHAR(5) NULL,
    PROJEID INT NULL,
    FMSAAT DECIMAL(9,2) NULL,
    EDIT_DATE DATETIME NULL, EDIT_USERID INT NULL
);
GO

IF OBJECT_ID(N'dbo.IK_HAKEDIS_AY', N'U') IS NULL
CREATE TABLE dbo.IK_HAKEDIS_AY (
    IK_HAKEDIS_AYID INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    FIRMAID INT NOT NULL,
    PERSONELID INT NOT NULL,
    YIL INT NOT NULL,
    AY INT NOT NULL,
    YEVMIYE DECIMAL(18,2) NULL,
    SAATUCRETI DECIMAL(18,2) NULL,
    FMKATSAYI DECIMAL(18,4) NULL,
    EKPRIM DECIMAL(18,2) NULL,
    GAYRIRESMI DECIMAL(18,2) NULL,
    ACIKLAMA NVARCHAR(250) NULL,
    EDIT_DATE DATETIME NULL, EDIT_USERID INT NULL
);
GO

IF OBJECT_ID(N'dbo.IK_HAKEDIS_ODEME', N'U') IS NULL
CREATE TABLE dbo.IK_HAKEDIS_ODEME (
    IK_HAKEDIS_ODEMEID INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    FIRMAID INT NOT NULL,
    PERSONELID INT NOT NULL,
    TARIH DATETIME NULL,
    YIL INT NOT NULL,
    AY INT NOT NULL,
    TUR INT NULL,
    TUTAR DECIMAL(18,2) NULL,
    ACIKLAMA NVARCHAR(250) NULL,
    SIL INT NULL DEFAULT 0,
    ADD_DATE DATETIME NULL, ADD_USERID INT NULL,
    EDIT_DATE DATETIME NULL, EDIT_USERID INT NULL,
    DEL_DATE DATETIME NULL, DEL_USERID INT NULL
);
GO

-- Bordro

IF OBJECT_ID(N'dbo.IK_BORDRO', N'U') IS NULL
CREATE TABLE dbo.IK_BORDRO (
    IK_BORDROID INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    FIRMAID INT NOT NULL,
    YIL INT NOT NULL,
    AY INT NOT NULL,
    ISYERIID INT NOT NULL,
    DURUM INT NULL,
    PARAMETREID INT NULL,
    HESAPTARIHI DATETIME NULL,
    HESAPUSERID INT NULL,
    ONAYTARIHI DATETIME NULL,
    ONAYUSERID INT NULL,
    MUHFISID INT NULL,
    ADD_DATE DATETIME NULL, ADD_USERID INT NULL
);
GO

IF OBJECT_ID(N'dbo.IK_BORDRO_SATIR', N'U') IS NULL
CREATE TABLE dbo.IK_BORDRO_SATIR (
    IK_BORDRO_SATIRID INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    FIRMAID INT NOT NULL,
    BORDROID INT NOT NULL,
    PERSONELID INT NOT NULL,
    UCRETTIPI INT NULL,
    UCRETBRUTNET INT NULL,
    SIGORTATURU INT NULL,
    ADSOYAD NVARCHAR(120) NULL,
    SICILNO NVARCHAR(30) NULL,
    TCKN NVARCHAR(11) NULL,
    DEPARTMAN NVARCHAR(100) NULL,
    MESLEKKODU NVARCHAR(20) NULL,
    KANUNKODU NVARCHAR(10) NULL,
    BORDROTIPI NVARCHAR(40) NULL,
    IBAN NVARCHAR(40) NULL,
    BANKA NVARCHAR(100) NULL,
    EKSIKGUNKODU NVARCHAR(5) NULL,
    UYARI NVARCHAR(500) NULL,
    UCRET DECIMAL(18,2) NULL,
    BRUTUCRET DECIMAL(18,2) NULL,
    SGKGUN DECIMAL(18,2) NULL,
    EKSIKGUN DECIMAL(18,2) NULL,
    UCRETGUN DECIMAL(18,2) NULL,
    TEMELUCRET DECIMAL(18,2) NULL,
    MESAITUTAR DECIMAL(18,2) NULL,
    EKODEMETUTAR DECIMAL(18,2) NULL,
    TOPLAMBRUT DECIMAL(18,2) NULL,
    SGKMATRAH DECIMAL(18,2) NULL,
    SGKDEVIRKULLANILAN DECIMAL(18,2) NULL,
    SGKDEVIR0 DECIMAL(18,2) NULL,
    SGKDEVIR1 DECIMAL(18,2) NULL,
    SGKISCI DECIMAL(18,2) NULL,
    ISSIZLIKISCI DECIMAL(18,2) NULL,
    GVMATRAH DECIMAL(18,2) NULL,
    KUMGVMATRAH DECIMAL(18,2) NULL,
    GVHESAPLANAN DECIMAL(18,2) NULL,
    ASGARIGVMATRAH DECIMAL(18,2) NULL,
    GVISTISNA DECIMAL(18,2) NULL,
    GVINDIRIM DECIMAL(18,2) NULL,
    GV DECIMAL(18,2) NULL,
    ENGELLIINDIRIM DECIMAL(18,2) NULL,
    DVMATRAH DECIMAL(18,2) NULL,
    DVHESAPLANAN DECIMAL(18,2) NULL,
    DVISTISNA DECIMAL(18,2) NULL,
    DV DECIMAL(18,2) NULL,
    NET DECIMAL(18,2) NULL,
    KESINTITOPLAM DECIMAL(18,2) NULL,
    AVANS DECIMAL(18,2) NULL,
    ICRA DECIMAL(18,2) NULL,
    BES DECIMAL(18,2) NULL,
    ELEGECEN DECIMAL(18,2) NULL,
    SGKISVEREN DECIMAL(18,2) NULL,
    ISSIZLIKISVEREN DECIMAL(18,2) NULL,
    TESVIK DECIMAL(18,2) NULL,
    ASGARIDESTEK DECIMAL(18,2) NULL,
    MALIYET DECIMAL(18,2) NULL
);
GO

IF OBJECT_ID(N'dbo.IK_BORDRO_KALEM', N'U') IS NULL
CREATE TABLE dbo.IK_BORDRO_KALEM (
    IK_BORDRO_KALEMID INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    FIRMAID INT NOT NULL,
    BORDROID INT NOT NULL,
    PERSONELID INT NOT NULL,
    TIP INT NULL,
    KAYNAKID INT NULL,
    KODU NVARCHAR(20) NULL,
    ADI NVARCHAR(150) NULL,
    MIKTAR DECIMAL(18,4) NULL,
    BIRIMFIYAT DECIMAL(18,4) NULL,
    TUTAR DECIMAL(18,2) NULL,
    SGKTABI BIT NULL,
    GVTABI BIT NULL,
    DVTABI BIT NULL,
    SIRA INT NULL
);
GO

IF OBJECT_ID(N'dbo.IK_BORDRO_ELLE', N'U') IS NULL
CREATE TABLE dbo.IK_BORDRO_ELLE (
    IK_BORDRO_ELLEID INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    FIRMAID INT NOT NULL,
    BORDROID INT NOT NULL,
    PERSONELID INT NOT NULL,
    TUR INT NULL,
    KAYNAKID INT NULL,
    MIKTAR DECIMAL(18,4) NULL,
    NET BIT NULL,
    KOD NVARCHAR(20) NULL,
    EDIT_DATE DATETIME NULL, EDIT_USERID INT NULL
);
GO

IF OBJECT_ID(N'dbo.IK_PERSONEL_SABITKALEM', N'U') IS NULL
CREATE TABLE dbo.IK_PERSONEL_SABITKALEM (
    IK_PERSONEL_SABITKALEMID INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    FIRMAID INT NOT NULL,
    PERSONELID INT NOT NULL,
    EKODEMEID INT NOT NULL,
    TUTAR DECIMAL(18,2) NULL,
    BASLANGIC DATETIME NULL,
    BITIS DATETIME NULL,
    ACIKLAMA NVARCHAR(250) NULL,
    SIL INT NULL DEFAULT 0,
    ADD_DATE DATETIME NULL, ADD_USERID INT NULL,
    EDIT_DATE DATETIME NULL, EDIT_USERID INT NULL,
    DEL_DATE DATETIME NULL, DEL_USERID INT NULL
);
GO

IF OBJECT_ID(N'dbo.IK_BORDRO_DONEMKALEM', N'U') IS NULL
CREATE TABLE dbo.IK_BORDRO_DONEMKALEM (
    IK_BORDRO_DONEMKALEMID INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    FIRMAID INT NOT NULL,
    YIL INT NOT NULL,
    AY INT NOT NULL,
    PERSONELID INT NOT NULL,
    EKODEMEID INT NOT NULL,
    TUTAR DECIMAL(18,2) NULL,
    ACIKLAMA NVARCHAR(250) NULL,
    SIL INT NULL DEFAULT 0,
    ADD_DATE DATETIME NULL, ADD_USERID INT NULL,
    EDIT_DATE DATETIME NULL, EDIT_USERID INT NULL,
    DEL_DATE DATETIME NULL, DEL_USERID INT NULL
);
GO

IF OBJECT_ID(N'dbo.IK_AVANS', N'U') IS NULL
CREATE TABLE dbo.IK_AVANS (
    IK_AVANSID INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    FIRMAID INT NOT NULL,
    PERSONELID INT NOT NULL,
    TARIH DATETIME NOT NULL,
    TUTAR DECIMAL(18,2) NULL,
    ODEMESEKLI INT NULL,
    TAKSIT INT NULL,
    MAHSUPYIL INT NULL,
    MAHSUPAY INT NULL,
    ACIKLAMA NVARCHAR(250) NULL,
    SIL INT NULL DEFAULT 0,
    ADD_DATE DATETIME NULL, ADD_USERID INT NULL,
    EDIT_DATE DATETIME NULL, EDIT_USERID INT NULL,
    DEL_DATE DATETIME NULL, DEL_USERID INT NULL
);
GO

IF OBJECT_ID(N'dbo.IK_ICRA', N'U') IS NULL
CREATE TABLE dbo.IK_ICRA (
    IK_ICRAID INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    FIRMAID INT NOT NULL,
    PERSONELID INT NOT NULL,
    TEBLIGTARIHI DATETIME NULL,
    DOSYANO NVARCHAR(50) NULL,
    ICRADAIRESI NVARCHAR(150) NULL,
    ALACAKLI NVARCHAR(150) NULL,
    IBAN NVARCHAR(40) NULL,
    TOPLAMBORC DECIMAL(18,2) NULL,
    ORAN DECIMAL(18,4) NULL,
    NAFAKA BIT NULL,
    AYLIKTUTAR DECIMAL(18,2) NULL,
    SIRA INT NULL,
    DURUM INT NULL,
    ACIKLAMA NVARCHAR(250) NULL,
    SIL INT NULL DEFAULT 0,
    ADD_DATE DATETIME NULL, ADD_USERID INT NULL,
    EDIT_DATE DATETIME NULL, EDIT_USERID INT NULL,
    DEL_DATE DATETIME NULL, DEL_USERID INT NULL
);
GO

IF OBJECT_ID(N'dbo.IK_TAZMINAT', N'U') IS NULL
CREATE TABLE dbo.IK_TAZMINAT (
    IK_TAZMINATID INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    FIRMAID INT NOT NULL,
    PERSONELID INT NOT NULL,
    CIKISTARIHI DATETIME NOT NULL,
    CIKISKODU NVARCHAR(5) NULL,
    YIL INT NULL,
    AY INT NULL,
    KIDEMBASLANGIC DATETIME NULL,
    KIDEMGUN INT NULL,
    CIPLAKBRUT DECIMAL(18,2) NULL,
    GIYDIRMEEK DECIMAL(18,2) NULL,
    GIYDIRILMIS DECIMAL(18,2) NULL,
    KIDEMTAVAN DECIMAL(18,2) NULL,
    KIDEMHAK BIT NULL,
    KIDEMESAS DECIMAL(18,2) NULL,
    KIDEMTUTAR DECIMAL(18,2) NULL,
    IHBARHAK BIT NULL,
    IHBARHAFTA DECIMAL(18,2) NULL,
    IHBARTUTAR DECIMAL(18,2) NULL,
    IZINGUN DECIMAL(18,2) NULL,
    IZINTUTAR DECIMAL(18,2) NULL,
    KIDEMKALEMID INT NULL,
    IHBARKALEMID INT NULL,
    IZINKALEMID INT NULL,
    ACIKLAMA NVARCHAR(500) NULL,
    SIL INT NULL DEFAULT 0,
    ADD_DATE DATETIME NULL, ADD_USERID INT NULL,
    EDIT_DATE DATETIME NULL, EDIT_USERID INT NULL,
    DEL_DATE DATETIME NULL, DEL_USERID INT NULL
);
GO

IF OBJECT_ID(N'dbo.IK_MUHASEBE_AYAR', N'U') IS NULL
CREATE TABLE dbo.IK_MUHASEBE_AYAR (
    IK_MUHASEBE_AYARID INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    FIRMAID INT NOT NULL,
    ANAHTAR NVARCHAR(50) NOT NULL,
    DEGER NVARCHAR(250) NULL,
    EDIT_DATE DATETIME NULL, EDIT_USERID INT NULL
);
GO

-- Merkez tanım tabloları (merkez veritabanında; IkMerkezSenkron kolonları aynı adla eşler)

IF OBJECT_ID(N'dbo.MERKEZ_IK_KOD', N'U') IS NULL
CREATE TABLE dbo.MERKEZ_IK_KOD (
    ID INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    TIP NVARCHAR(20) NOT NULL,
    KODU NVARCHAR(20) NULL,
    ADI NVARCHAR(150) NULL,
    SIRA INT NULL,
    SIL INT NULL DEFAULT 0,
    GUNCELLEME DATETIME NULL
);
GO

IF OBJECT_ID(N'dbo.MERKEZ_IK_BORDRO_PARAMETRE', N'U') IS NULL
CREATE TABLE dbo.MERKEZ_IK_BORDRO_PARAMETRE (
    ID INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    GECERLILIK DATETIME NOT NULL,
    ACIKLAMA NVARCHAR(150) NULL,
    ASGARIUCRETBRUT DECIMAL(18,4) NULL,
    SGKTAVAN DECIMAL(18,4) NULL,
    SGKISCI DECIMAL(18,4) NULL,
    ISSIZLIKISCI DECIMAL(18,4) NULL,
    SGKISVEREN DECIMAL(18,4) NULL,
    ISSIZLIKISVEREN DECIMAL(18,4) NULL,
    SGDPISCI DECIMAL(18,4) NULL,
    SGDPISVEREN DECIMAL(18,4) NULL,
    KISAVADELI DECIMAL(18,4) NULL,
    DAMGAORAN DECIMAL(18,4) NULL,
    KIDEMTAVAN DECIMAL(18,4) NULL,
    BESORAN DECIMAL(18,4) NULL,
    YEMEKISTISNA DECIMAL(18,4) NULL,
    SGKYEMEKISTISNA DECIMAL(18,4) NULL,
    YOLISTISNA DECIMAL(18,4) NULL,
    ASGARIDESTEK DECIMAL(18,4) NULL,
    ENGELLI1 DECIMAL(18,4) NULL,
    ENGELLI2 DECIMAL(18,4) NULL,
    ENGELLI3 DECIMAL(18,4) NULL,
    HAFTALIKSAAT DECIMAL(18,4) NULL,
    GUNLUKSAAT DECIMAL(18,4) NULL,
    FMYILLIKSINIR DECIMAL(18,4) NULL,
    GVDILIM1 DECIMAL(18,4) NULL,
    GVORAN1 DECIMAL(18,4) NULL,
    GVDILIM2 DECIMAL(18,4) NULL,
    GVORAN2 DECIMAL(18,4) NULL,
    GVDILIM3 DECIMAL(18,4) NULL,
    GVORAN3 DECIMAL(18,4) NULL,
    GVDILIM4 DECIMAL(18,4) NULL,
    GVORAN4 DECIMAL(18,4) NULL,
    GVORAN5 DECIMAL(18,4) NULL,
    SIL INT NULL DEFAULT 0,
    GUNCELLEME DATETIME NULL
);
GO

IF OBJECT_ID(N'dbo.MERKEZ_IK_SGKKANUN', N'U') IS NULL
CREATE TABLE dbo.MERKEZ_IK_SGKKANUN (
    ID INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    KODU NVARCHAR(10) NULL,
    ADI NVARCHAR(200) NULL,
    INDIRIMTURU INT NULL,
    ORAN DECIMAL(18,4) NULL,
    GVTESVIK BIT NULL,
    DVTESVIK BIT NULL,
    BASLANGIC DATETIME NULL,
    BITIS DATETIME NULL,
    ACIKLAMA NVARCHAR(500) NULL,
    SIL INT NULL DEFAULT 0,
    GUNCELLEME DATETIME NULL
);
GO

IF OBJECT_ID(N'dbo.MERKEZ_IK_MESAI_TANIM', N'U') IS NULL
CREATE TABLE dbo.MERKEZ_IK_MESAI_TANIM (
    ID INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    KODU NVARCHAR(10) NULL,
    ADI NVARCHAR(100) NULL,
    TUR INT NULL,
    KATSAYI DECIMAL(18,4) NULL,
    BIRIM INT NULL,
    UCRETLI BIT NULL,
    SGKTABI BIT NULL,
    GVTABI BIT NULL,
    DVTABI BIT NULL,
    SIRA INT NULL,
    ACIKLAMA NVARCHAR(250) NULL,
    SIL INT NULL DEFAULT 0,
    GUNCELLEME DATETIME NULL
);
GO

IF OBJECT_ID(N'dbo.MERKEZ_IK_EKODEME_TANIM', N'U') IS NULL
CREATE TABLE dbo.MERKEZ_IK_EKODEME_TANIM (
    ID INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    KODU NVARCHAR(10) NULL,
    ADI NVARCHAR(100) NULL,
    TUR INT NULL,
    HESAPSEKLI INT NULL,
    HESAPLAMA INT NULL,
    SGKTABI BIT NULL,
    GVTABI BIT NULL,
    DVTABI BIT NULL,
    ISTISNATURU INT NULL,
    SIRA INT NULL,
    ACIKLAMA NVARCHAR(250) NULL,
    SIL INT NULL DEFAULT 0,
    GUNCELLEME DATETIME NULL
);
GO

IF OBJECT_ID(N'dbo.MERKEZ_IK_RESMITATIL', N'U') IS NULL
CREATE TABLE dbo.MERKEZ_IK_RESMITATIL (
    ID INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    TARIH DATETIME NOT NULL,
    ADI NVARCHAR(100) NULL,
    YARIMGUN BIT NULL,
    SIL INT NULL DEFAULT 0,
    GUNCELLEME DATETIME NULL
);
GO

IF OBJECT_ID(N'dbo.MERKEZ_IK_IZINTURU', N'U') IS NULL
CREATE TABLE dbo.MERKEZ_IK_IZINTURU (
    ID INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    KODU NVARCHAR(10) NULL,
    ADI NVARCHAR(100) NULL,
    UCRETLI BIT NULL,
    YILLIKIZIN BIT NULL,
    SGKEKSIKGUNKODU NVARCHAR(5) NULL,
    VARSAYILANGUN DECIMAL(18,2) NULL,
    BELGEZORUNLU BIT NULL,
    HAFTATATILISAYILIR BIT NULL,
    SAATLIK BIT NULL,
    RENK INT NULL,
    SIRA INT NULL,
    ACIKLAMA NVARCHAR(250) NULL,
    SIL INT NULL DEFAULT 0,
    GUNCELLEME DATETIME NULL
);
GO

IF OBJECT_ID(N'dbo.MERKEZ_IK_MESLEKKODU', N'U') IS NULL
CREATE TABLE dbo.MERKEZ_IK_MESLEKKODU (
    ID INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    KODU NVARCHAR(12) NOT NULL,
    ADI NVARCHAR(250) NULL,
    GUNCELLEME DATETIME NULL
);
GO

-- =====================================================================================
-- genel
-- Genel Tanımlar: stok birimleri, renkler, bedenler, belge sayaçları, kayıtlara eklenen belgeler
-- (BELGELER), rapor şablonları (NOVA_RAPORSABLON), şube XSLT şablonları (SUBESABLON).
-- Kolonlar çağıranlardan (TanimServis, BelgeServis, SablonDepo, EfaturaSablonServis ...) çıkarıldı.
-- =====================================================================================

-- Stok birimleri (TanimServis.Birimler/BirimKaydet/BirimSil; STOK.BIRIMID..BIRIM5ID).
IF OBJECT_ID(N'dbo.SBIRIM', N'U') IS NULL
CREATE TABLE dbo.SBIRIM (
    SBIRIMID       INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_SBIRIM PRIMARY KEY,
    FIRMAID        INT           NOT NULL,
    SUBEID         INT           NULL,
    BIRIM          NVARCHAR(20)  NULL,
    BIRIMACIKLAMA  NVARCHAR(100) NULL,
    SIL            INT           NULL CONSTRAINT DF_SBIRIM_SIL DEFAULT (0),
    ADD_DATE       DATETIME      NULL CONSTRAINT DF_SBIRIM_ADD_DATE DEFAULT (GETDATE()),
    ADD_USERID     INT           NULL,
    EDIT_DATE      DATETIME      NULL,
    EDIT_USERID    INT           NULL,
    DEL_DATE       DATETIME      NULL,
    DEL_USERID     INT           NULL
);
GO

-- Renkler (TanimServis.Renkler/RenkKaydet/RenkSil; BARKOD.RENKID).
IF OBJECT_ID(N'dbo.RENKLER', N'U') IS NULL
CREATE TABLE dbo.RENKLER (
    RENKLERID    INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_RENKLER PRIMARY KEY,
    FIRMAID      INT           NOT NULL,
    SUBEID       INT           NULL,
    RENKKODU     NVARCHAR(20)  NULL,
    RENKADI      NVARCHAR(60)  NULL,
    SIL          INT           NULL CONSTRAINT DF_RENKLER_SIL DEFAULT (0),
    ADD_DATE     DATETIME      NULL CONSTRAINT DF_RENKLER_ADD_DATE DEFAULT (GETDATE()),
    ADD_USERID   INT           NULL,
    EDIT_DATE    DATETIME      NULL,
    EDIT_USERID  INT           NULL,
    DEL_DATE     DATETIME      NULL,
    DEL_USERID   INT           NULL
);
GO

-- Bedenler (TanimServis.Bedenler/BedenKaydet/BedenSil; BARKOD.BEDENID).
IF OBJECT_ID(N'dbo.BEDENLER', N'U') IS NULL
CREATE TABLE dbo.BEDENLER (
    BEDENLERID     INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_BEDENLER PRIMARY KEY,
    FIRMAID        INT           NOT NULL,
    SUBEID         INT           NULL,
    BEDEN          NVARCHAR(20)  NULL,
    BEDENACIKLAMA  NVARCHAR(100) NULL,
    SIL            INT           NULL CONSTRAINT DF_BEDENLER_SIL DEFAULT (0),
    ADD_DATE       DATETIME      NULL CONSTRAINT DF_BEDENLER_ADD_DATE DEFAULT (GETDATE()),
    ADD_USERID     INT           NULL,
    EDIT_DATE      DATETIME      NULL,
    EDIT_USERID    INT           NULL,
    DEL_DATE       DATETIME      NULL,
    DEL_USERID     INT           NULL
);
GO

-- Belge numara sayaçları (TanimServis.Sayaclar/SayacKaydet/SayacSil, EfaturaServis, StokKartServis PLUNO).
IF OBJECT_ID(N'dbo.SAYACLAR', N'U') IS NULL
CREATE TABLE dbo.SAYACLAR (
    SAYACLARID  INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_SAYACLAR PRIMARY KEY,
    FIRMAID     INT           NOT NULL,
    SUBEID      INT           NULL,
    TABLENAME   NVARCHAR(60)  NULL,
    SIRANO      INT           NULL CONSTRAINT DF_SAYACLAR_SIRANO DEFAULT (0),
    SIL         INT           NULL CONSTRAINT DF_SAYACLAR_SIL DEFAULT (0)
);
GO
IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_SAYACLAR_ANAHTAR')
CREATE INDEX IX_SAYACLAR_ANAHTAR ON dbo.SAYACLAR (FIRMAID, TABLENAME, SUBEID);
GO

-- Kayıtlara eklenen belgeler (BelgeServis; IK aday/personel belge sayıları). Dosya Google Drive'da (DRIVEID).
IF OBJECT_ID(N'dbo.BELGELER', N'U') IS NULL
CREATE TABLE dbo.BELGELER (
    BELGELERID     INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_BELGELER PRIMARY KEY,
    FIRMAID        INT           NOT NULL,
    SUBEID         INT           NULL,
    TABLO          NVARCHAR(60)  NOT NULL,
    TABLOID        INT           NOT NULL,
    BELGEGUID      UNIQUEIDENTIFIER NULL,
    BELGEADI       NVARCHAR(260) NULL,
    BELGETURU      NVARCHAR(20)  NULL,
    BELGEACIKLAMA  NVARCHAR(500) NULL,
    DRIVEID        NVARCHAR(200) NULL,
    BOYUT          BIGINT        NULL,
    EKLEMEZAMANI   DATETIME      NULL,
    ADD_USERID     INT           NULL,
    DEL_DATE       DATETIME      NULL,
    DEL_USERID     INT           NULL,
    SIL            INT           NULL CONSTRAINT DF_BELGELER_SIL DEFAULT (0)
);
GO
IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_BELGELER_TABLO')
CREATE INDEX IX_BELGELER_TABLO ON dbo.BELGELER (FIRMAID, TABLO, TABLOID);
GO

-- Rapor / etiket şablonları (SablonDepo; TURU 'ETIKET' ya da 'LISTE', gövde JSON).
IF OBJECT_ID(N'dbo.NOVA_RAPORSABLON', N'U') IS NULL
CREATE TABLE dbo.NOVA_RAPORSABLON (
    SABLONID    INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_NOVA_RAPORSABLON PRIMARY KEY,
    FIRMAID     INT           NOT NULL,
    ADI         NVARCHAR(120) NULL,
    TURU        NVARCHAR(20)  NULL,
    VERIKAYNAK  NVARCHAR(120) NULL,
    SABLONJSON  NVARCHAR(MAX) NULL,
    VARSAYILAN  INT           NULL CONSTRAINT DF_NOVA_RAPORSABLON_VARSAYILAN DEFAULT (0),
    SIL         INT           NULL CONSTRAINT DF_NOVA_RAPORSABLON_SIL DEFAULT (0),
    ADD_DATE    DATETIME      NULL CONSTRAINT DF_NOVA_RAPORSABLON_ADD_DATE DEFAULT (GETDATE()),
    ADD_USERID  INT           NULL,
    UPD_DATE    DATETIME      NULL,
    UPD_USERID  INT           NULL
);
GO

-- Şubeye özel e-Fatura XSLT şablonları (EfaturaSablonServis.Getir/Yukle, SubeKartForm).
IF OBJECT_ID(N'dbo.SUBESABLON', N'U') IS NULL
CREATE TABLE dbo.SUBESABLON (
    SUBESABLONID  INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_SUBESABLON PRIMARY KEY,
    FIRMAID       INT           NOT NULL,
    SUBEID        INT           NOT NULL,
    DOSYAADI      NVARCHAR(260) NULL,
    DOSYA         NVARCHAR(MAX) NULL,
    TURU          NVARCHAR(20)  NULL
);
GO

-- =====================================================================================
-- restoran
-- Restoran POS: salon/masa/garson/yazıcı tanımları, menü ilaveleri, indirimler, alerjen ve reçete,
-- adisyon (ADISYON/ADSSATIR/ADSSATIRILAVE/ADSODEME), program tarihi, rezervasyon, masa planı,
-- üye cari kartları (CARIKART) ve cari kasa hareketleri (KASAMUH); dashboard prosedürleri
-- (MOBIL_RAPOR_RESTORAN_*) ve satır analiz fonksiyonu. Kolonlar çağıranlardan (AdisyonServis,
-- RestoranTanimServis, RestoranRezervasyonServis, RestoranPlanNesneServis, RestoranGunSonuServis,
-- RestoranRaporServis, RestoranYazdirmaServis ...) okundukları türle çıkarıldı.
-- =====================================================================================

IF OBJECT_ID(N'dbo.DEPART', N'U') IS NULL
CREATE TABLE dbo.DEPART (
    DEPARTMANID INT IDENTITY(1,1) PRIMARY KEY,
    FIRMAID INT NOT NULL, SUBEID INT NULL,
    KODU NVARCHAR(10) NULL, ADI NVARCHAR(60) NULL, TUR NVARCHAR(5) NULL,
    DEPOY NVARCHAR(20) NULL, DEPOI NVARCHAR(20) NULL, DEPOD NVARCHAR(20) NULL,
    SIL INT NULL, ADD_DATE DATETIME NULL, ADD_USERID INT NULL, EDIT_DATE DATETIME NULL, EDIT_USERID INT NULL,
    DEL_DATE DATETIME NULL, DEL_USERID INT NULL)
GO
IF OBJECT_ID(N'dbo.MASALAR', N'U') IS NULL
CREATE TABLE dbo.MASALAR (
    MASAID INT IDENTITY(1,1) PRIMARY KEY,
    FIRMAID INT NOT NULL, SUBEID INT NULL,
    MASANO NVARCHAR(40) NULL, DEPID INT NULL, KISIS INT NULL, STATU INT NULL,
    MASAGRUP NVARCHAR(50) NULL, ACIKLAMA NVARCHAR(100) NULL,
    XPOS INT NULL, YPOS INT NULL, SEKIL INT NULL, GENISLIK INT NULL, YUKSEKLIK INT NULL,
    SIL INT NULL, ADD_DATE DATETIME NULL, ADD_USERID INT NULL, EDIT_DATE DATETIME NULL, EDIT_USERID INT NULL,
    DEL_DATE DATETIME NULL, DEL_USERID INT NULL)
GO
IF OBJECT_ID(N'dbo.GARSON', N'U') IS NULL
CREATE TABLE dbo.GARSON (
    GARSONID INT IDENTITY(1,1) PRIMARY KEY,
    FIRMAID INT NOT NULL, SUBEID INT NULL,
    GKODU NVARCHAR(15) NULL, GADI NVARCHAR(60) NULL, GSIFRE NVARCHAR(30) NULL, DEPKODU NVARCHAR(200) NULL,
    GARSONPRIM DECIMAL(18,4) NULL, TELEFON NVARCHAR(30) NULL, PAKETCI BIT NULL,
    YINDIRIM BIT NULL, YADISYONYAZ BIT NULL, YHESAPAL BIT NULL, YODEMESIL BIT NULL, YODEMEDUZELT BIT NULL,
    YGUNSONU BIT NULL, YRAPORLAR BIT NULL, YMASAAKTAR BIT NULL, YYEMEKSEPETI BIT NULL, YYEMEKSEPETIRED BIT NULL,
    YYEMEKSEPETIKABUL BIT NULL, YXRAPORU BIT NULL, YZRAPORU BIT NULL, YIADE BIT NULL, YISLEMMENU BIT NULL,
    YADISYONGOR BIT NULL, YADISYONDUZELT BIT NULL, YADISYONYAZDIR BIT NULL, YRENKSECENEK BIT NULL, YUYECARI BIT NULL,
    YACIKSATIS BIT NULL, YFIYATGUNCELLE BIT NULL, YRESIMDEGISTIR BIT NULL, YMIKTARGIRIS BIT NULL, YSAYIM BIT NULL,
    YGUNKAPATMA BIT NULL, YGUNGERIALMA BIT NULL,
    SIL INT NULL, ADD_DATE DATETIME NULL, ADD_USERID INT NULL, EDIT_DATE DATETIME NULL, EDIT_USERID INT NULL,
    DEL_DATE DATETIME NULL, DEL_USERID INT NULL)
GO
IF OBJECT_ID(N'dbo.POSYAZICITIP', N'U') IS NULL
CREATE TABLE dbo.POSYAZICITIP (
    POSYAZICITIPID INT IDENTITY(1,1) PRIMARY KEY,
    FIRMAID INT NOT NULL, SUBEID INT NULL,
    HEDEFYERI NVARCHAR(60) NULL, YAZICIADI NVARCHAR(150) NULL,
    SIL INT NULL, ADD_DATE DATETIME NULL, ADD_USERID INT NULL, EDIT_DATE DATETIME NULL, EDIT_USERID INT NULL,
    DEL_DATE DATETIME NULL, DEL_USERID INT NULL)
GO
IF OBJECT_ID(N'dbo.DEPYAZICI', N'U') IS NULL
CREATE TABLE dbo.DEPYAZICI (
    DEPYAZICIID INT IDENTITY(1,1) PRIMARY KEY,
    FIRMAID INT NOT NULL, SUBEID INT NULL,
    DEPID INT NULL, YAZICITIPID INT NULL, TURU INT NULL, YAZICIADI NVARCHAR(150) NULL,
    SIL INT NULL, ADD_DATE DATETIME NULL, ADD_USERID INT NULL, EDIT_DATE DATETIME NULL, EDIT_USERID INT NULL,
    DEL_DATE DATETIME NULL, DEL_USERID INT NULL)
GO
IF OBJECT_ID(N'dbo.EKOZELLIK', N'U') IS NULL
CREATE TABLE dbo.EKOZELLIK (
    EKOZELLIKID INT IDENTITY(1,1) PRIMARY KEY,
    FIRMAID INT NOT NULL, SUBEID INT NULL,
    GRUP NVARCHAR(50) NULL, OZELLIK NVARCHAR(100) NULL, FIYAT DECIMAL(18,4) NULL,
    IKRAM BIT NULL, MANUEL BIT NULL, SURE INT NULL, TUMURUNLER BIT NULL,
    SIL INT NULL, ADD_DATE DATETIME NULL, ADD_USERID INT NULL, EDIT_DATE DATETIME NULL, EDIT_USERID INT NULL,
    DEL_DATE DATETIME NULL, DEL_USERID INT NULL)
GO
IF OBJECT_ID(N'dbo.URUNEKOZELLIK', N'U') IS NULL
CREATE TABLE dbo.URUNEKOZELLIK (
    URUNEKOZELLIKID INT IDENTITY(1,1) PRIMARY KEY,
    STOKID INT NULL, EKOZELLIKID INT NULL, FIYAT DECIMAL(18,4) NULL)
GO
IF OBJECT_ID(N'dbo.POSINDIRIM', N'U') IS NULL
CREATE TABLE dbo.POSINDIRIM (
    POSINDIRIMID INT IDENTITY(1,1) PRIMARY KEY,
    FIRMAID INT NOT NULL, SUBEID INT NULL,
    INDIRIMADI NVARCHAR(60) NULL, BASLANGIC DATETIME NULL, BITIS DATETIME NULL,
    INDORAN DECIMAL(18,4) NULL, INDTUTAR DECIMAL(18,4) NULL, INDSIRA INT NULL, MANUEL BIT NULL, AKTIF BIT NULL,
    SIL INT NULL, ADD_DATE DATETIME NULL, ADD_USERID INT NULL, EDIT_DATE DATETIME NULL, EDIT_USERID INT NULL,
    DEL_DATE DATETIME NULL, DEL_USERID INT NULL)
GO
IF OBJECT_ID(N'dbo.POSINDIRIMDETAY', N'U') IS NULL
CREATE TABLE dbo.POSINDIRIMDETAY (
    POSINDIRIMDETAYID INT IDENTITY(1,1) PRIMARY KEY,
    POSINDIRIMID INT NULL, STOKID INT NULL, INDORAN DECIMAL(18,4) NULL, INDTUTAR DECIMAL(18,4) NULL)
GO
IF OBJECT_ID(N'dbo.ALERJEN', N'U') IS NULL
CREATE TABLE dbo.ALERJEN (
    ALERJENID INT IDENTITY(1,1) PRIMARY KEY,
    KODU NVARCHAR(10) NULL, ADI NVARCHAR(60) NULL, SIRA INT NULL, SIL INT NULL)
GO
IF NOT EXISTS (SELECT 1 FROM dbo.ALERJEN)
INSERT INTO dbo.ALERJEN (KODU, ADI, SIRA, SIL) VALUES
    ('GLU', N'Gluten', 1, 0), ('KAB', N'Kabuklular', 2, 0), ('YUM', N'Yumurta', 3, 0), ('BAL', N'Balık', 4, 0),
    ('YER', N'Yer Fıstığı', 5, 0), ('SOY', N'Soya', 6, 0), ('SUT', N'Süt / Laktoz', 7, 0), ('KUR', N'Kabuklu Yemişler', 8, 0),
    ('KRF', N'Kereviz', 9, 0), ('HRD', N'Hardal', 10, 0), ('SUS', N'Susam', 11, 0), ('SLF', N'Sülfitler', 12, 0),
    ('ACB', N'Acı Bakla', 13, 0), ('YUM2', N'Yumuşakçalar', 14, 0)
GO
IF OBJECT_ID(N'dbo.STOK_ALERJEN', N'U') IS NULL
CREATE TABLE dbo.STOK_ALERJEN (
    STOKALERJENID INT IDENTITY(1,1) PRIMARY KEY,
    STOKID INT NOT NULL, ALERJENID INT NOT NULL)
GO
IF OBJECT_ID(N'dbo.RECETE', N'U') IS NULL
CREATE TABLE dbo.RECETE (
    RECETEID INT IDENTITY(1,1) PRIMARY KEY,
    URUNID INT NULL, STOKID INT NULL, STOKKODU NVARCHAR(50) NULL,
    ORAN DECIMAL(18,6) NULL, FIRE DECIMAL(18,6) NULL, BIRIM NVARCHAR(20) NULL,
    SARFDEPOID INT NULL, BMALIYET DECIMAL(18,6) NULL, SUBEID INT NULL)
GO
IF OBJECT_ID(N'dbo.ADISYON', N'U') IS NULL
CREATE TABLE dbo.ADISYON (
    FISCOUNTER INT IDENTITY(1,1) PRIMARY KEY,
    FIRMAID INT NOT NULL, SUBEID INT NULL,
    DEPID INT NULL, DEPKODU NVARCHAR(15) NULL, MASANO NVARCHAR(40) NULL, ILKMASANO NVARCHAR(40) NULL,
    TARIH DATETIME NULL, ASAATI DATETIME NULL, KSAATI DATETIME NULL,
    KISI INT NULL, ACIKLAMA NVARCHAR(50) NULL,
    GARSONID INT NULL, GARSONKODU NVARCHAR(15) NULL, KASIYERID INT NULL, KASIYER NVARCHAR(15) NULL,
    TUR NVARCHAR(10) NULL, ODERNO NVARCHAR(10) NULL, ADISYONNO NVARCHAR(15) NULL,
    TOPLAM DECIMAL(18,4) NULL, STOPLAM DECIMAL(18,4) NULL, INDORAN DECIMAL(18,4) NULL,
    ONAKIT DECIMAL(18,4) NULL, OKK DECIMAL(18,4) NULL, OACIK DECIMAL(18,4) NULL,
    MKNO INT NULL, MUSTERIID INT NULL, MUSTERIADI NVARCHAR(100) NULL,
    MCOUNTER INT NULL, AKTARILDI INT NULL, OKCFISNO NVARCHAR(20) NULL, HESAPYAZZAMAN DATETIME NULL,
    SIL INT NULL)
GO
IF OBJECT_ID(N'dbo.ADSSATIR', N'U') IS NULL
CREATE TABLE dbo.ADSSATIR (
    COUNTER INT IDENTITY(1,1) PRIMARY KEY,
    FISCOUNTER INT NULL, ILKFISCOUNTER INT NULL, STOKID INT NULL,
    ACIKLAMA NVARCHAR(100) NULL, ADET DECIMAL(18,4) NULL, BIRIMFIYAT DECIMAL(18,4) NULL, TUTAR DECIMAL(18,4) NULL,
    EKFIYAT DECIMAL(18,4) NULL, INDORAN DECIMAL(18,4) NULL,
    GARSONKODU NVARCHAR(15) NULL, GARSONID INT NULL, BARKOD NVARCHAR(50) NULL,
    SAAT DATETIME NULL, ADSSATIRUUID UNIQUEIDENTIFIER NULL, H INT NULL,
    IKRAM INT NULL, IADE INT NULL, ZAYII INT NULL, BEKLET INT NULL, GONDERILDI INT NULL, YAZ INT NULL,
    ODENENADET DECIMAL(18,4) NULL, ODENENTUTAR DECIMAL(18,4) NULL,
    SIL INT NULL)
GO
IF OBJECT_ID(N'dbo.ADSSATIRILAVE', N'U') IS NULL
CREATE TABLE dbo.ADSSATIRILAVE (
    ADSSATIRILAVEID INT IDENTITY(1,1) PRIMARY KEY,
    FISCOUNTER INT NULL, ADSSATIRUUID UNIQUEIDENTIFIER NULL, EKOZELLIKID INT NULL)
GO
IF OBJECT_ID(N'dbo.ADSODEME', N'U') IS NULL
CREATE TABLE dbo.ADSODEME (
    ADSODEMEID INT IDENTITY(1,1) PRIMARY KEY,
    FISCOUNTER INT NULL, ODEMETURID INT NULL, ODEMETURU NVARCHAR(20) NULL,
    TUTAR DECIMAL(18,4) NULL, KUR DECIMAL(18,6) NULL, DOVIZ NVARCHAR(5) NULL,
    ALINANPARA DECIMAL(18,4) NULL, PARAUSTU DECIMAL(18,4) NULL,
    KASIYER NVARCHAR(15) NULL, CARIID INT NULL, ZAMAN DATETIME NULL, ACIKLAMA NVARCHAR(30) NULL,
    YETKILIID INT NULL, ISLEMTIPI INT NULL)
GO
IF OBJECT_ID(N'dbo.RESTORAN_PTARIH', N'U') IS NULL
CREATE TABLE dbo.RESTORAN_PTARIH (
    PTARIHID INT IDENTITY(1,1) PRIMARY KEY,
    FIRMAID INT NOT NULL, SUBEID INT NOT NULL, TARIH DATETIME NULL)
GO
IF OBJECT_ID(N'dbo.RESTORAN_REZERVASYON', N'U') IS NULL
CREATE TABLE dbo.RESTORAN_REZERVASYON (
    REZID INT IDENTITY(1,1) PRIMARY KEY,
    FIRMAID INT NOT NULL, SUBEID INT NULL,
    BASLANGIC DATETIME NULL, BITIS DATETIME NULL, ADSOYAD NVARCHAR(100) NULL, TELEFON NVARCHAR(30) NULL,
    KISI INT NULL, DEPID INT NULL, ACIKLAMA NVARCHAR(200) NULL, DURUM INT NULL, DURUMZAMAN DATETIME NULL,
    FISCOUNTER INT NULL,
    SIL INT NULL, ADD_DATE DATETIME NULL, ADD_USERID INT NULL, EDIT_DATE DATETIME NULL, EDIT_USERID INT NULL,
    DEL_DATE DATETIME NULL, DEL_USERID INT NULL)
GO
IF OBJECT_ID(N'dbo.RESTORAN_REZMASA', N'U') IS NULL
CREATE TABLE dbo.RESTORAN_REZMASA (
    REZMASAID INT IDENTITY(1,1) PRIMARY KEY,
    REZID INT NOT NULL, MASAID INT NOT NULL)
GO
IF OBJECT_ID(N'dbo.MASAPLAN_NESNE', N'U') IS NULL
CREATE TABLE dbo.MASAPLAN_NESNE (
    NESNEID INT IDENTITY(1,1) PRIMARY KEY,
    FIRMAID INT NOT NULL, DEPID INT NULL,
    METIN NVARCHAR(30) NULL, SEKIL INT NULL, RENK INT NULL,
    XPOS INT NULL, YPOS INT NULL, GENISLIK INT NULL, YUKSEKLIK INT NULL,
    SIL INT NULL, ADD_DATE DATETIME NULL, ADD_USERID INT NULL, DEL_DATE DATETIME NULL, DEL_USERID INT NULL)
GO
IF OBJECT_ID(N'dbo.CARIKART', N'U') IS NULL
CREATE TABLE dbo.CARIKART (
    CARIID INT IDENTITY(1,1) PRIMARY KEY,
    FIRMAID INT NOT NULL, SUBEID INT NULL,
    KODU NVARCHAR(20) NULL, UNVANI NVARCHAR(150) NULL, GSM NVARCHAR(30) NULL, ISTEL NVARCHAR(30) NULL,
    EMAIL NVARCHAR(100) NULL, ADRES1 NVARCHAR(250) NULL, VD NVARCHAR(60) NULL, VDNO NVARCHAR(20) NULL,
    TCKIMLIKNO NVARCHAR(11) NULL, KARTNO NVARCHAR(50) NULL, KARTTURU NVARCHAR(10) NULL,
    KLIMITI DECIMAL(18,4) NULL, INDORAN DECIMAL(18,4) NULL, HESAPID INT NULL, NOTLAR NVARCHAR(500) NULL,
    EKTUTAR1 DECIMAL(18,4) NULL, EKTUTAR2 DECIMAL(18,4) NULL, EKTUTAR3 DECIMAL(18,4) NULL,
    SIL INT NULL, ADD_DATE DATETIME NULL, ADD_USERID INT NULL, EDIT_DATE DATETIME NULL, EDIT_USERID INT NULL,
    DEL_DATE DATETIME NULL, DEL_USERID INT NULL)
GO
IF OBJECT_ID(N'dbo.KASAMUH', N'U') IS NULL
CREATE TABLE dbo.KASAMUH (
    KASAISLID INT IDENTITY(1,1) PRIMARY KEY,
    FIRMAID INT NOT NULL, SUBEID INT NULL,
    TARIH DATETIME NULL, SAAT DATETIME NULL, DOVIZKODU NVARCHAR(5) NULL, DOVIZTUTAR DECIMAL(18,4) NULL,
    DOVIZKURU DECIMAL(18,6) NULL, TLTUTAR DECIMAL(18,4) NULL, YETKILI NVARCHAR(15) NULL, ENO NVARCHAR(50) NULL,
    ACIKLAMA NVARCHAR(50) NULL, ISLEMTURU NVARCHAR(30) NULL, CARIID INT NULL, ISLEMTIP NVARCHAR(1) NULL,
    KASIYERID INT NULL, KHESAPID INT NULL, MHESAPID INT NULL, MUHFISID INT NULL)
GO
-- Adisyon satır analizi: dönemin (TARIH) silinmemiş adisyonlarının canlı satırları; satış / iade / ikram / zayi
-- ayrımı ve adisyon türü (SATIS, ODENMEZ, PERSONEL).
CREATE OR ALTER FUNCTION dbo.FNCQ_RESTORAN_SATIRANALIZ (@FIRMAID INT, @TARIH1 DATETIME, @TARIH2 DATETIME)
RETURNS TABLE
AS
RETURN (
    SELECT A.FISCOUNTER, S.COUNTER, A.TARIH, A.DEPID, ISNULL(A.GARSONKODU,'') GARSONKODU, S.SAAT,
           ISNULL(S.STOKID,0) STOKID, ISNULL(ST.ADI,'(silinmiş ürün)') URUNADI, ISNULL(G.GRUPADI,'(Grupsuz)') GRUPADI,
           ISNULL(S.ADET,0) ADET, ISNULL(S.TUTAR,0) TUTAR, ISNULL(S.ADET,0) * ISNULL(ST.MALIYET,0) MALIYET,
           CASE WHEN ISNULL(S.ZAYII,0)=1 THEN 'ZAYI' WHEN ISNULL(S.IKRAM,0)=1 THEN 'IKRAM'
                WHEN ISNULL(S.ADET,0) < 0 THEN 'IADE' ELSE 'SATIS' END ISLEMTURU,
           ISNULL(NULLIF(A.TUR,''),'SATIS') ADISYONTUR
      FROM dbo.ADISYON A
      JOIN dbo.ADSSATIR S ON S.FISCOUNTER = A.FISCOUNTER AND ISNULL(S.SIL,0) = 0
      LEFT JOIN dbo.STOK ST ON ST.STOKID = S.STOKID AND ST.FIRMAID = A.FIRMAID
      LEFT JOIN dbo.SGRUP G ON G.SGRUPID = ST.GRUPID
     WHERE A.FIRMAID = @FIRMAID AND ISNULL(A.SIL,0) = 0 AND A.TARIH BETWEEN @TARIH1 AND @TARIH2
)
GO
-- Dashboard özeti: kapanmış adisyon sayısı/ciro/ortalama, ödeme türleri, iade, ikram/zayi maliyeti,
-- ödenmez + personel adisyon tutarı.
CREATE OR ALTER PROCEDURE dbo.MOBIL_RAPOR_RESTORAN_OZET @FIRMAID INT, @TARIH1 DATETIME, @TARIH2 DATETIME
AS
BEGIN
    SELECT
        (SELECT COUNT(*) FROM dbo.ADISYON A WHERE A.FIRMAID=@FIRMAID AND ISNULL(A.SIL,0)=0 AND A.KSAATI IS NOT NULL
            AND A.TARIH BETWEEN @TARIH1 AND @TARIH2 AND ISNULL(NULLIF(A.TUR,''),'SATIS')='SATIS') ADISYONSAYISI,
        ISNULL((SELECT SUM(A.TOPLAM) FROM dbo.ADISYON A WHERE A.FIRMAID=@FIRMAID AND ISNULL(A.SIL,0)=0 AND A.KSAATI IS NOT NULL
            AND A.TARIH BETWEEN @TARIH1 AND @TARIH2 AND ISNULL(NULLIF(A.TUR,''),'SATIS')='SATIS'),0) TOPLAMCIRO,
        ISNULL((SELECT AVG(A.TOPLAM) FROM dbo.ADISYON A WHERE A.FIRMAID=@FIRMAID AND ISNULL(A.SIL,0)=0 AND A.KSAATI IS NOT NULL
            AND A.TARIH BETWEEN @TARIH1 AND @TARIH2 AND ISNULL(NULLIF(A.TUR,''),'SATIS')='SATIS'),0) ORTSEPET,
        ISNULL((SELECT SUM(O.TUTAR) FROM dbo.ADSODEME O JOIN dbo.ADISYON A ON A.FISCOUNTER=O.FISCOUNTER
            WHERE A.FIRMAID=@FIRMAID AND ISNULL(A.SIL,0)=0 AND A.TARIH BETWEEN @TARIH1 AND @TARIH2 AND O.ISLEMTIPI=1),0) NAKITTUTAR,
        ISNULL((SELECT SUM(O.TUTAR) FROM dbo.ADSODEME O JOIN dbo.ADISYON A ON A.FISCOUNTER=O.FISCOUNTER
            WHERE A.FIRMAID=@FIRMAID AND ISNULL(A.SIL,0)=0 AND A.TARIH BETWEEN @TARIH1 AND @TARIH2 AND O.ISLEMTIPI=2),0) KARTTUTAR,
        ISNULL((SELECT SUM(O.TUTAR) FROM dbo.ADSODEME O JOIN dbo.ADISYON A ON A.FISCOUNTER=O.FISCOUNTER
            WHERE A.FIRMAID=@FIRMAID AND ISNULL(A.SIL,0)=0 AND A.TARIH BETWEEN @TARIH1 AND @TARIH2 AND O.ISLEMTIPI=3),0) ACIKTUTAR,
        ISNULL((SELECT -SUM(F.TUTAR) FROM dbo.FNCQ_RESTORAN_SATIRANALIZ(@FIRMAID,@TARIH1,@TARIH2) F WHERE F.ISLEMTURU='IADE'),0) IADETUTAR,
        ISNULL((SELECT SUM(F.MALIYET) FROM dbo.FNCQ_RESTORAN_SATIRANALIZ(@FIRMAID,@TARIH1,@TARIH2) F WHERE F.ISLEMTURU='IKRAM'),0) IKRAMMALIYET,
        ISNULL((SELECT SUM(F.MALIYET) FROM dbo.FNCQ_RESTORAN_SATIRANALIZ(@FIRMAID,@TARIH1,@TARIH2) F WHERE F.ISLEMTURU='ZAYI'),0) ZAYIMALIYET,
        ISNULL((SELECT SUM(A.TOPLAM) FROM dbo.ADISYON A WHERE A.FIRMAID=@FIRMAID AND ISNULL(A.SIL,0)=0 AND A.KSAATI IS NOT NULL
            AND A.TARIH BETWEEN @TARIH1 AND @TARIH2 AND A.TUR IN ('ODENMEZ','PERSONEL')),0) ODENMEZPERSONELTUTAR
END
GO
CREATE OR ALTER PROCEDURE dbo.MOBIL_RAPOR_RESTORAN_ODEME @FIRMAID INT, @TARIH1 DATETIME, @TARIH2 DATETIME
AS
BEGIN
    SELECT ISNULL(NULLIF(O.ODEMETURU,''),'(Belirsiz)') TUR, SUM(O.TUTAR) TUTAR, COUNT(*) ADET
      FROM dbo.ADSODEME O JOIN dbo.ADISYON A ON A.FISCOUNTER=O.FISCOUNTER
     WHERE A.FIRMAID=@FIRMAID AND ISNULL(A.SIL,0)=0 AND A.TARIH BETWEEN @TARIH1 AND @TARIH2
     GROUP BY ISNULL(NULLIF(O.ODEMETURU,''),'(Belirsiz)')
     ORDER BY SUM(O.TUTAR) DESC
END
GO
CREATE OR ALTER PROCEDURE dbo.MOBIL_RAPOR_RESTORAN_SAAT @FIRMAID INT, @TARIH1 DATETIME, @TARIH2 DATETIME
AS
BEGIN
    SELECT DATEPART(HOUR, F.SAAT) SAAT, SUM(F.TUTAR) TUTAR
      FROM dbo.FNCQ_RESTORAN_SATIRANALIZ(@FIRMAID,@TARIH1,@TARIH2) F
     WHERE F.ISLEMTURU IN ('SATIS','IADE') AND F.SAAT IS NOT NULL
     GROUP BY DATEPART(HOUR, F.SAAT)
     ORDER BY DATEPART(HOUR, F.SAAT)
END
GO
CREATE OR ALTER PROCEDURE dbo.MOBIL_RAPOR_RESTORAN_GRUP @FIRMAID INT, @TARIH1 DATETIME, @TARIH2 DATETIME
AS
BEGIN
    SELECT F.GRUPADI AD, SUM(F.ADET) ADET, SUM(F.TUTAR) TUTAR
      FROM dbo.FNCQ_RESTORAN_SATIRANALIZ(@FIRMAID,@TARIH1,@TARIH2) F
     WHERE F.ISLEMTURU IN ('SATIS','IADE')
     GROUP BY F.GRUPADI
     ORDER BY SUM(F.TUTAR) DESC
END
GO
CREATE OR ALTER PROCEDURE dbo.MOBIL_RAPOR_RESTORAN_URUN @FIRMAID INT, @TARIH1 DATETIME, @TARIH2 DATETIME, @TOPN INT
AS
BEGIN
    SELECT TOP (@TOPN) F.URUNADI AD, SUM(F.ADET) ADET, SUM(F.TUTAR) TUTAR, SUM(F.MALIYET) MALIYET
      FROM dbo.FNCQ_RESTORAN_SATIRANALIZ(@FIRMAID,@TARIH1,@TARIH2) F
     WHERE F.ISLEMTURU IN ('SATIS','IADE')
     GROUP BY F.URUNADI
     ORDER BY SUM(F.TUTAR) DESC
END
GO
CREATE OR ALTER PROCEDURE dbo.MOBIL_RAPOR_RESTORAN_GARSON @FIRMAID INT, @TARIH1 DATETIME, @TARIH2 DATETIME
AS
BEGIN
    SELECT ISNULL(G.GADI, ISNULL(NULLIF(A.GARSONKODU,''),'(Belirsiz)')) AD,
           SUM(ISNULL(A.TOPLAM,0)) SATIS,
           ISNULL(SUM((SELECT SUM(O.TUTAR) FROM dbo.ADSODEME O WHERE O.FISCOUNTER=A.FISCOUNTER)),0) TAHSILAT,
           COUNT(*) ADISYONSAYISI,
           AVG(ISNULL(A.TOPLAM,0)) ORTHESAP
      FROM dbo.ADISYON A
      LEFT JOIN dbo.GARSON G ON G.GARSONID=A.GARSONID AND G.FIRMAID=A.FIRMAID
     WHERE A.FIRMAID=@FIRMAID AND ISNULL(A.SIL,0)=0 AND A.KSAATI IS NOT NULL AND A.TARIH BETWEEN @TARIH1 AND @TARIH2
     GROUP BY ISNULL(G.GADI, ISNULL(NULLIF(A.GARSONKODU,''),'(Belirsiz)'))
     ORDER BY SUM(ISNULL(A.TOPLAM,0)) DESC
END
GO
CREATE OR ALTER PROCEDURE dbo.MOBIL_RAPOR_RESTORAN_IADEIKRAMZAYI @FIRMAID INT, @TARIH1 DATETIME, @TARIH2 DATETIME
AS
BEGIN
    SELECT F.ISLEMTURU TUR, F.URUNADI AD, SUM(F.ADET) ADET, SUM(F.TUTAR) TUTAR, SUM(F.MALIYET) MALIYET
      FROM dbo.FNCQ_RESTORAN_SATIRANALIZ(@FIRMAID,@TARIH1,@TARIH2) F
     WHERE F.ISLEMTURU IN ('IADE','IKRAM','ZAYI')
     GROUP BY F.ISLEMTURU, F.URUNADI
     ORDER BY F.ISLEMTURU, F.URUNADI
END
GO
CREATE OR ALTER PROCEDURE dbo.MOBIL_RAPOR_RESTORAN_GUNLUK @FIRMAID INT, @TARIH1 DATETIME, @TARIH2 DATETIME
AS
BEGIN
    SELECT CAST(A.TARIH AS DATE) GUN, SUM(ISNULL(A.TOPLAM,0)) TUTAR
      FROM dbo.ADISYON A
     WHERE A.FIRMAID=@FIRMAID AND ISNULL(A.SIL,0)=0 AND A.KSAATI IS NOT NULL AND A.TARIH BETWEEN @TARIH1 AND @TARIH2
       AND ISNULL(NULLIF(A.TUR,''),'SATIS')='SATIS'
     GROUP BY CAST(A.TARIH AS DATE)
     ORDER BY CAST(A.TARIH AS DATE)
END
GO

-- =====================================================================================
-- servis
-- Servis araçları ve bayi yönetimi: sürüm kataloğu (NOVA_SURUM: GuncellemeServis, Sürüm Yayınla),
-- kurulum/sürüm pusulası (NOVA_SURUM_KULLANIM: SurumTakipServis), DB bakım kaydı (NOVA_DBBAKIM:
-- DbBakimServis), bayi ekranının firma ödemeleri (FIRMA_ODEME) ve işlem kaydı (FIRMA_LOG), ve
-- BayiServis'in MOBIL_BAYI_* / MOBIL_FIRMA_* / MOBIL_SABLON_FIRMALAR prosedürleri (merkezde çalışır).
-- Firma kartı kolonları core bölümündeki FIRMALAR'dadır. Yetki: @ISTEYENFIRMAID ana bayi
-- (FIRMALAR.BAYIMI=1) ise tüm firmalar, alt bayi (ALTBAYI=1) ise kendisi ve kendisine bağlı
-- (BAYIID) firmalar; lisans, bağlı bayi, işaret ve kod değişikliği yalnız ana bayide. Lisans
-- alanlarını yalnız bayinin girdiği değerler yazar.
-- =====================================================================================

IF OBJECT_ID(N'dbo.NOVA_SURUM', N'U') IS NULL
CREATE TABLE dbo.NOVA_SURUM (
    SURUMID     INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_NOVA_SURUM PRIMARY KEY,
    SURUM       NVARCHAR(20)   NOT NULL,
    URL         NVARCHAR(500)  NOT NULL,
    SHA256      NVARCHAR(64)   NULL,
    ZORUNLU     BIT            NULL CONSTRAINT DF_NOVA_SURUM_ZORUNLU DEFAULT (0),
    NOTLAR      NVARCHAR(MAX)  NULL,
    AKTIF       BIT            NULL CONSTRAINT DF_NOVA_SURUM_AKTIF DEFAULT (1),
    TARIH       DATETIME       NULL CONSTRAINT DF_NOVA_SURUM_TARIH DEFAULT (GETDATE()),
    ADD_USERID  INT            NULL
);
GO

IF OBJECT_ID(N'dbo.NOVA_SURUM_KULLANIM', N'U') IS NULL
CREATE TABLE dbo.NOVA_SURUM_KULLANIM (
    KULLANIMID     INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_NOVA_SURUM_KULLANIM PRIMARY KEY,
    FIRMAID        INT           NOT NULL,
    FIRMAKODU      NVARCHAR(50)  NULL,
    BILGISAYARADI  NVARCHAR(100) NOT NULL,
    VERSIYON       NVARCHAR(20)  NULL,
    DBTURU         INT           NULL,
    ILKGORULME     DATETIME      NOT NULL CONSTRAINT DF_NOVA_SURUM_KULLANIM_ILK DEFAULT (GETDATE()),
    SONGUNCELLEME  DATETIME      NOT NULL CONSTRAINT DF_NOVA_SURUM_KULLANIM_SON DEFAULT (GETDATE())
);
GO
IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'UX_NOVA_SURUM_KULLANIM')
CREATE UNIQUE INDEX UX_NOVA_SURUM_KULLANIM ON dbo.NOVA_SURUM_KULLANIM (FIRMAID, BILGISAYARADI);
GO

IF OBJECT_ID(N'dbo.NOVA_DBBAKIM', N'U') IS NULL
CREATE TABLE dbo.NOVA_DBBAKIM (
    BAKIMID   INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_NOVA_DBBAKIM PRIMARY KEY,
    SURUM     NVARCHAR(20)  NULL,
    USERID    INT           NULL,
    BASARILI  INT           NULL,
    HATALI    INT           NULL,
    TARIH     DATETIME      NOT NULL CONSTRAINT DF_NOVA_DBBAKIM_TARIH DEFAULT (GETDATE())
);
GO

IF OBJECT_ID(N'dbo.FIRMA_ODEME', N'U') IS NULL
CREATE TABLE dbo.FIRMA_ODEME (
    ODEMEID      INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_FIRMA_ODEME PRIMARY KEY,
    FIRMAID      INT            NOT NULL,
    ODEMETARIHI  DATETIME       NOT NULL,
    DONEM1       DATETIME       NULL,
    DONEM2       DATETIME       NULL,
    TUTAR        DECIMAL(18,2)  NOT NULL,
    ODEMESEKLI   NVARCHAR(20)   NULL,
    ALANADI      NVARCHAR(100)  NULL,
    ACIKLAMA     NVARCHAR(500)  NULL,
    ISTEYENFIRMAID INT          NULL,
    SIL          INT            NULL CONSTRAINT DF_FIRMA_ODEME_SIL DEFAULT (0),
    ADD_DATE     DATETIME       NULL CONSTRAINT DF_FIRMA_ODEME_ADD_DATE DEFAULT (GETDATE()),
    ADD_USERID   INT            NULL,
    EDIT_DATE    DATETIME       NULL,
    EDIT_USERID  INT            NULL,
    DEL_DATE     DATETIME       NULL,
    DEL_USERID   INT            NULL
);
GO

IF OBJECT_ID(N'dbo.FIRMA_LOG', N'U') IS NULL
CREATE TABLE dbo.FIRMA_LOG (
    FIRMALOGID      INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_FIRMA_LOG PRIMARY KEY,
    FIRMAID         INT            NOT NULL,
    ISTEYENFIRMAID  INT            NULL,
    SAAT            DATETIME       NOT NULL CONSTRAINT DF_FIRMA_LOG_SAAT DEFAULT (GETDATE()),
    ISLEM           NVARCHAR(40)   NULL,
    KULLANICI       NVARCHAR(100)  NULL,
    BILGISAYARADI   NVARCHAR(60)   NULL,
    ACIKLAMA        NVARCHAR(2000) NULL
);
GO

-- Girişte (AuthService → BayiServis.DurumCoz): firma kodunun bayi durumu.
CREATE OR ALTER PROCEDURE dbo.MOBIL_BAYI_DURUM
    @FIRMAKODU NVARCHAR(50)
AS
BEGIN
    SET NOCOUNT ON;
    SELECT TOP 1 FIRMAID, CAST(ISNULL(BAYIMI, 0) AS INT) AS BAYIMI, CAST(ISNULL(ALTBAYI, 0) AS INT) AS ALTBAYI
      FROM FIRMALAR WITH (NOLOCK)
     WHERE UPPER(FIRMAKODU) = UPPER(LTRIM(RTRIM(@FIRMAKODU))) AND ISNULL(SIL, 0) = 0
     ORDER BY FIRMAID;
END
GO

-- Bayinin gördüğü firmalar (BayiFirmaListForm): ana bayi hepsini, alt bayi kendisini ve bağlılarını.
CREATE OR ALTER PROCEDURE dbo.MOBIL_BAYI_FIRMALAR
    @ISTEYENFIRMAID INT
AS
BEGIN
    SET NOCOUNT ON;
    DECLARE @ANA INT, @ALT INT;
    SELECT @ANA = CAST(ISNULL(BAYIMI, 0) AS INT), @ALT = CAST(ISNULL(ALTBAYI, 0) AS INT)
      FROM FIRMALAR WITH (NOLOCK) WHERE FIRMAID = @ISTEYENFIRMAID AND ISNULL(SIL, 0) = 0;
    IF ISNULL(@ANA, 0) = 0 AND ISNULL(@ALT, 0) = 0
    BEGIN
        RAISERROR(N'Bu firmanın bayi yetkisi yok.', 16, 1);
        RETURN;
    END
    SELECT F.FIRMAID, F.FIRMAKODU, ISNULL(F.UNVANI, '') AS UNVANI, ISNULL(F.FIRMAYETKILI, '') AS FIRMAYETKILI,
           ISNULL(F.CEPTEL, '') AS CEPTEL, ISNULL(F.EMAIL, '') AS EMAIL, ISNULL(F.IL, '') AS IL,
           ISNULL(F.DBTURU, 1) AS DBTURU, CAST(ISNULL(F.AKTIF, 0) AS INT) AS AKTIF,
           CAST(ISNULL(F.ALTBAYI, 0) AS INT) AS ALTBAYI, CAST(ISNULL(F.SABLONMU, 0) AS INT) AS SABLONMU,
           F.UYELIKTARIHI, F.UYELIKBITIS, ISNULL(F.UYARIMESAJI, '') AS UYARIMESAJI,
           CAST(ISNULL(F.DEMOMODU, 0) AS INT) AS DEMOMODU, F.DEMOBITISTARIH,
           ISNULL(F.BAYIID, 0) AS BAYIID, ISNULL(B.UNVANI, '') AS BAYIADI,
           (SELECT MAX(O.ODEMETARIHI) FROM FIRMA_ODEME O WITH (NOLOCK) WHERE O.FIRMAID = F.FIRMAID AND ISNULL(O.SIL, 0) = 0) AS SONODEME,
           ISNULL((SELECT SUM(O.TUTAR) FROM FIRMA_ODEME O WITH (NOLOCK) WHERE O.FIRMAID = F.FIRMAID AND ISNULL(O.SIL, 0) = 0), 0) AS TOPLAMODEME
      FROM FIRMALAR F WITH (NOLOCK)
      LEFT JOIN FIRMALAR B WITH (NOLOCK) ON B.FIRMAID = F.BAYIID
     WHERE ISNULL(F.SIL, 0) = 0
       AND (@ANA = 1 OR F.FIRMAID = @ISTEYENFIRMAID OR F.BAYIID = @ISTEYENFIRMAID)
     ORDER BY F.FIRMAKODU;
END
GO

-- Bayi seçimi (ana bayi ve alt bayiler).
CREATE OR ALTER PROCEDURE dbo.MOBIL_BAYI_LISTE
AS
BEGIN
    SET NOCOUNT ON;
    SELECT FIRMAID, FIRMAKODU, ISNULL(UNVANI, '') AS UNVANI
      FROM FIRMALAR WITH (NOLOCK)
     WHERE ISNULL(SIL, 0) = 0 AND (ISNULL(BAYIMI, 0) = 1 OR ISNULL(ALTBAYI, 0) = 1)
     ORDER BY FIRMAKODU;
END
GO

-- Hazır stok kaynağı olarak işaretli (SABLONMU) bulut firmalar, stok ve grup sayılarıyla.
CREATE OR ALTER PROCEDURE dbo.MOBIL_SABLON_FIRMALAR
AS
BEGIN
    SET NOCOUNT ON;
    SELECT F.FIRMAID, F.FIRMAKODU, ISNULL(F.UNVANI, '') AS UNVANI,
           (SELECT COUNT(*) FROM STOK S WITH (NOLOCK) WHERE S.FIRMAID = F.FIRMAID AND ISNULL(S.SIL, 0) = 0) AS STOKSAYI,
           (SELECT COUNT(*) FROM SGRUP G WITH (NOLOCK) WHERE G.FIRMAID = F.FIRMAID AND ISNULL(G.SIL, 0) = 0) AS GRUPSAYI
      FROM FIRMALAR F WITH (NOLOCK)
     WHERE ISNULL(F.SIL, 0) = 0 AND ISNULL(F.SABLONMU, 0) = 1
     ORDER BY F.FIRMAKODU;
END
GO

-- Yeni firma (FirmaOlusturForm): firma satırı bayinin girdiği lisans bitişiyle (NULL = süresiz),
-- merkez şube ve depo, tam yetkili yönetici kullanıcı; @KAYNAKFIRMAID > 0 ise şablon firmanın stok
-- grupları, stokları, barkodları ve parametreleri kopyalanır. Modüller çağıran tarafından yazılır.
CREATE OR ALTER PROCEDURE dbo.MOBIL_FIRMA_OLUSTUR
    @ISTEYENFIRMAID INT,
    @FIRMAKODU      NVARCHAR(50),
    @UNVANI         NVARCHAR(250),
    @YETKILI        NVARCHAR(100) = N'',
    @CEPTEL         NVARCHAR(50) = N'',
    @EMAIL          NVARCHAR(100) = N'',
    @IL             NVARCHAR(50) = N'',
    @ILCE           NVARCHAR(50) = N'',
    @BAYIID         INT = 0,
    @UYELIKBITIS    DATETIME = NULL,
    @ADMINKODU      NVARCHAR(50),
    @ADMINSIFRE     NVARCHAR(100),
    @ADMINAD        NVARCHAR(100) = N'',
    @KAYNAKFIRMAID  INT = 0,
    @USERID         INT = 0
AS
BEGIN
    SET NOCOUNT ON;
    DECLARE @ANA INT, @ALT INT;
    SELECT @ANA = CAST(ISNULL(BAYIMI, 0) AS INT), @ALT = CAST(ISNULL(ALTBAYI, 0) AS INT)
      FROM FIRMALAR WITH (NOLOCK) WHERE FIRMAID = @ISTEYENFIRMAID AND ISNULL(SIL, 0) = 0;
    IF ISNULL(@ANA, 0) = 0 AND ISNULL(@ALT, 0) = 0
    BEGIN
        RAISERROR(N'Bu firmanın bayi yetkisi yok.', 16, 1);
        RETURN;
    END
    -- Alt bayi firmayı yalnız kendisine bağlayabilir.
    IF ISNULL(@ANA, 0) = 0 SET @BAYIID = @ISTEYENFIRMAID;
    SET @FIRMAKODU = UPPER(LTRIM(RTRIM(@FIRMAKODU)));
    IF LEN(@FIRMAKODU) < 2
    BEGIN
        RAISERROR(N'Firma kodu en az 2 karakter olmalı.', 16, 1);
        RETURN;
    END
    IF EXISTS (SELECT 1 FROM FIRMALAR WITH (NOLOCK) WHERE UPPER(FIRMAKODU) = @FIRMAKODU)
    BEGIN
        RAISERROR(N'Bu firma kodu zaten kullanılıyor.', 16, 1);
        RETURN;
    END

    DECLARE @FIRMAID INT, @SUBEID INT, @DEPOID INT;
    DECLARE @KG INT = 0, @KS INT = 0, @KB INT = 0, @KC INT = 0;
    BEGIN TRANSACTION;
    INSERT INTO FIRMALAR (FIRMAKODU, UNVANI, FIRMAYETKILI, CEPTEL, EMAIL, IL, ILCE, BAYIID,
                          AKTIF, DEMOMODU, UYELIKTARIHI, UYELIKBITIS, DBTURU, SIL, ADD_DATE, ADD_USERID)
    VALUES (@FIRMAKODU, @UNVANI, @YETKILI, @CEPTEL, @EMAIL, @IL, @ILCE, ISNULL(@BAYIID, 0),
            0, 0, GETDATE(), @UYELIKBITIS, 1, 0, GETDATE(), @USERID);  -- AKTIF: bayi Firma Yönet'te açana kadar pasif
    SET @FIRMAID = SCOPE_IDENTITY();

    INSERT INTO SUBELER (FIRMAID, SUBEKODU, SUBEADI, YAZUNVANI, SIL, ADD_DATE, ADD_USERID)
    VALUES (@FIRMAID, N'01', N'MERKEZ', @UNVANI, 0, GETDATE(), @USERID);
    SET @SUBEID = SCOPE_IDENTITY();
    INSERT INTO DEPO (FIRMAID, SUBEID, KODU, DEPOADI, ANADEPO, SIL, ADD_DATE, ADD_USERID)
    VALUES (@FIRMAID, @SUBEID, N'01', N'MERKEZ DEPO', 1, 0, GETDATE(), @USERID);
    SET @DEPOID = SCOPE_IDENTITY();
    INSERT INTO NOVAUSER (FIRMAID, SUBEID, DEPOID, KODU, SIFRESI, ADSOYAD, TAMYETKI, SIL, ADD_DATE, ADD_USERID)
    VALUES (@FIRMAID, @SUBEID, @DEPOID, UPPER(LTRIM(RTRIM(@ADMINKODU))), @ADMINSIFRE,
            CASE WHEN LTRIM(RTRIM(ISNULL(@ADMINAD, N''))) = N'' THEN @ADMINKODU ELSE @ADMINAD END, 1, 0, GETDATE(), @USERID);

    IF ISNULL(@KAYNAKFIRMAID, 0) > 0
    BEGIN
        INSERT INTO SGRUP (FIRMAID, SUBEID, GRUPKODU, GRUPADI, ANAGRUPADI, POSAKTIFMI, GRUPTURU, SIL, ADD_DATE, ADD_USERID)
        SELECT @FIRMAID, @SUBEID, G.GRUPKODU, G.GRUPADI, G.ANAGRUPADI, G.POSAKTIFMI, G.GRUPTURU, 0, GETDATE(), @USERID
          FROM SGRUP G WITH (NOLOCK)
         WHERE G.FIRMAID = @KAYNAKFIRMAID AND ISNULL(G.SIL, 0) = 0;
        SET @KG = @@ROWCOUNT;

        INSERT INTO STOK (FIRMAID, SUBEID, GRUPID, STOKGRUPID, BARKOD, KODU, ADI, BIRIM,
                          SFIYAT1, SFIYAT2, SFIYAT3, SDOVIZ1, SFIYAT1KDV, ALISKDV, SATISKDV, SALISFIYAT, STOKTURUID, SIL, ADD_DATE, ADD_USERID)
        SELECT @FIRMAID, @SUBEID,
               (SELECT MIN(Y.SGRUPID) FROM SGRUP Y WHERE Y.FIRMAID = @FIRMAID
                   AND ISNULL(Y.GRUPKODU, N'') = ISNULL(KG.GRUPKODU, N'') AND ISNULL(Y.GRUPADI, N'') = ISNULL(KG.GRUPADI, N'')),
               (SELECT MIN(Y.SGRUPID) FROM SGRUP Y WHERE Y.FIRMAID = @FIRMAID
                   AND ISNULL(Y.GRUPKODU, N'') = ISNULL(KG.GRUPKODU, N'') AND ISNULL(Y.GRUPADI, N'') = ISNULL(KG.GRUPADI, N'')),
               S.BARKOD, S.KODU, S.ADI, S.BIRIM, S.SFIYAT1, S.SFIYAT2, S.SFIYAT3, S.SDOVIZ1, S.SFIYAT1KDV,
               S.ALISKDV, S.SATISKDV, S.SALISFIYAT, S.STOKTURUID, 0, GETDATE(), @USERID
          FROM STOK S WITH (NOLOCK)
          LEFT JOIN SGRUP KG WITH (NOLOCK) ON KG.SGRUPID = S.GRUPID
         WHERE S.FIRMAID = @KAYNAKFIRMAID AND ISNULL(S.SIL, 0) = 0;
        SET @KS = @@ROWCOUNT;

        INSERT INTO BARKOD (FIRMAID, SUBEID, STOKID, BARKOD, ACIKLAMA, BIRIMID, BIRIM, DMIKTAR, FIYATI, BMIKTAR)
        SELECT @FIRMAID, @SUBEID, YS.STOKID, B.BARKOD, B.ACIKLAMA, B.BIRIMID, B.BIRIM, B.DMIKTAR, B.FIYATI, B.BMIKTAR
          FROM BARKOD B WITH (NOLOCK)
          INNER JOIN STOK KS WITH (NOLOCK) ON KS.STOKID = B.STOKID
          INNER JOIN STOK YS WITH (NOLOCK) ON YS.FIRMAID = @FIRMAID AND YS.BARKOD = KS.BARKOD
         WHERE B.FIRMAID = @KAYNAKFIRMAID AND ISNULL(KS.SIL, 0) = 0;
        SET @KB = @@ROWCOUNT;

        INSERT INTO CONFIG (FIRMAID, SUBEID, PROGNAME, SECTIONSTR, KEYNAME, VALUESTR, ADD_DATE)
        SELECT @FIRMAID, 0, C.PROGNAME, C.SECTIONSTR, C.KEYNAME, C.VALUESTR, GETDATE()
          FROM CONFIG C WITH (NOLOCK)
         WHERE C.FIRMAID = @KAYNAKFIRMAID;
        SET @KC = @@ROWCOUNT;
    END
    INSERT INTO FIRMA_LOG (FIRMAID, ISTEYENFIRMAID, ISLEM, KULLANICI, ACIKLAMA)
    VALUES (@FIRMAID, @ISTEYENFIRMAID, N'OLUSTUR', (SELECT TOP 1 ADSOYAD FROM NOVAUSER WITH (NOLOCK) WHERE NOVAUSERID = @USERID),
            N'Firma oluşturuldu \ ' + @FIRMAKODU + N' — ' + ISNULL(@UNVANI, N''));
    COMMIT TRANSACTION;

    SELECT @FIRMAID AS FIRMAID, @KG AS KOPYAGRUP, @KS AS KOPYASTOK, @KB AS KOPYABARKOD, @KC AS KOPYACONFIG;
END
GO

-- Firma kartı (bağlantı alanları dahil).
CREATE OR ALTER PROCEDURE dbo.MOBIL_FIRMA_KART
    @ISTEYENFIRMAID INT,
    @FIRMAID        INT
AS
BEGIN
    SET NOCOUNT ON;
    DECLARE @ANA INT;
    SELECT @ANA = CAST(ISNULL(BAYIMI, 0) AS INT) FROM FIRMALAR WITH (NOLOCK) WHERE FIRMAID = @ISTEYENFIRMAID AND ISNULL(SIL, 0) = 0;
    SELECT ISNULL(UNVANI, '') AS UNVANI, ISNULL(FIRMAYETKILI, '') AS FIRMAYETKILI, ISNULL(CEPTEL, '') AS CEPTEL,
           ISNULL(ISTEL, '') AS ISTEL, ISNULL(EMAIL, '') AS EMAIL, ISNULL(WEB, '') AS WEB, ISNULL(VD, '') AS VD,
           ISNULL(VDNO, '') AS VDNO, ISNULL(ADRES1, '') AS ADRES1, ISNULL(ADRES2, '') AS ADRES2,
           ISNULL(IL, '') AS IL, ISNULL(ILCE, '') AS ILCE, ISNULL(DBTURU, 1) AS DBTURU,
           ISNULL(YERELSQL, '') AS YERELSQL, ISNULL(YERELSQLDB, '') AS YERELSQLDB,
           ISNULL(YERELSQLUSER, '') AS YERELSQLUSER, ISNULL(YERELSQLPASS, '') AS YERELSQLPASS, ISNULL(UZAKSQL, '') AS UZAKSQL
      FROM FIRMALAR WITH (NOLOCK)
     WHERE FIRMAID = @FIRMAID AND ISNULL(SIL, 0) = 0
       AND (ISNULL(@ANA, 0) = 1 OR FIRMAID = @ISTEYENFIRMAID OR BAYIID = @ISTEYENFIRMAID);
END
GO

-- Firma kartı düzelt; @DBTURU gönderilmezse (NULL) bağlantı alanlarına dokunulmaz.
CREATE OR ALTER PROCEDURE dbo.MOBIL_FIRMA_DUZELT
    @ISTEYENFIRMAID INT,
    @FIRMAID        INT,
    @UNVANI         NVARCHAR(250),
    @YETKILI        NVARCHAR(100) = N'',
    @CEPTEL         NVARCHAR(50) = N'',
    @ISTEL          NVARCHAR(50) = N'',
    @EMAIL          NVARCHAR(100) = N'',
    @WEB            NVARCHAR(100) = N'',
    @VD             NVARCHAR(100) = N'',
    @VDNO           NVARCHAR(20) = N'',
    @ADRES1         NVARCHAR(250) = N'',
    @ADRES2         NVARCHAR(250) = N'',
    @IL             NVARCHAR(50) = N'',
    @ILCE           NVARCHAR(50) = N'',
    @USERID         INT = 0,
    @DBTURU         INT = NULL,
    @YERELSQL       NVARCHAR(200) = NULL,
    @YERELSQLDB     NVARCHAR(128) = NULL,
    @YERELSQLUSER   NVARCHAR(128) = NULL,
    @YERELSQLPASS   NVARCHAR(128) = NULL,
    @UZAKSQL        NVARCHAR(200) = NULL
AS
BEGIN
    SET NOCOUNT ON;
    DECLARE @ANA INT;
    SELECT @ANA = CAST(ISNULL(BAYIMI, 0) AS INT) FROM FIRMALAR WITH (NOLOCK) WHERE FIRMAID = @ISTEYENFIRMAID AND ISNULL(SIL, 0) = 0;
    IF NOT EXISTS (SELECT 1 FROM FIRMALAR WITH (NOLOCK) WHERE FIRMAID = @FIRMAID AND ISNULL(SIL, 0) = 0
                     AND (ISNULL(@ANA, 0) = 1 OR FIRMAID = @ISTEYENFIRMAID OR BAYIID = @ISTEYENFIRMAID))
    BEGIN
        RAISERROR(N'Firma bulunamadı ya da bu bayiye bağlı değil.', 16, 1);
        RETURN;
    END
    UPDATE FIRMALAR SET UNVANI = @UNVANI, FIRMAYETKILI = @YETKILI, CEPTEL = @CEPTEL, ISTEL = @ISTEL,
           EMAIL = @EMAIL, WEB = @WEB, VD = @VD, VDNO = @VDNO, ADRES1 = @ADRES1, ADRES2 = @ADRES2,
           IL = @IL, ILCE = @ILCE, EDIT_DATE = GETDATE(), EDIT_USERID = @USERID
     WHERE FIRMAID = @FIRMAID;
    IF @DBTURU IS NOT NULL
        UPDATE FIRMALAR SET DBTURU = @DBTURU, YERELSQL = @YERELSQL, YERELSQLDB = @YERELSQLDB,
               YERELSQLUSER = @YERELSQLUSER, YERELSQLPASS = @YERELSQLPASS, UZAKSQL = @UZAKSQL
         WHERE FIRMAID = @FIRMAID;
END
GO

-- Lisans (yalnız ana bayi): bayinin girdiği bitiş, aktiflik, uyarı ve demo alanları aynen yazılır.
CREATE OR ALTER PROCEDURE dbo.MOBIL_FIRMA_LISANS
    @ISTEYENFIRMAID INT,
    @FIRMAID        INT,
    @UYELIKBITIS    DATETIME = NULL,
    @AKTIF          INT,
    @UYARIMESAJI    NVARCHAR(500) = N'',
    @DEMOMODU       INT = 0,
    @DEMOBITISTARIH DATETIME = NULL,
    @USERID         INT = 0
AS
BEGIN
    SET NOCOUNT ON;
    IF NOT EXISTS (SELECT 1 FROM FIRMALAR WITH (NOLOCK) WHERE FIRMAID = @ISTEYENFIRMAID AND ISNULL(BAYIMI, 0) = 1 AND ISNULL(SIL, 0) = 0)
    BEGIN
        RAISERROR(N'Lisans yalnız ana bayi tarafından değiştirilebilir.', 16, 1);
        RETURN;
    END
    UPDATE FIRMALAR SET UYELIKBITIS = @UYELIKBITIS, AKTIF = @AKTIF, UYARIMESAJI = @UYARIMESAJI,
           DEMOMODU = @DEMOMODU, DEMOBITISTARIH = @DEMOBITISTARIH, EDIT_DATE = GETDATE(), EDIT_USERID = @USERID
     WHERE FIRMAID = @FIRMAID AND ISNULL(SIL, 0) = 0;
END
GO

-- Bağlı bayi (yalnız ana bayi); 0 = merkez.
CREATE OR ALTER PROCEDURE dbo.MOBIL_FIRMA_BAYIATA
    @ISTEYENFIRMAID INT,
    @FIRMAID        INT,
    @BAYIID         INT,
    @USERID         INT = 0
AS
BEGIN
    SET NOCOUNT ON;
    IF NOT EXISTS (SELECT 1 FROM FIRMALAR WITH (NOLOCK) WHERE FIRMAID = @ISTEYENFIRMAID AND ISNULL(BAYIMI, 0) = 1 AND ISNULL(SIL, 0) = 0)
    BEGIN
        RAISERROR(N'Bağlı bayi yalnız ana bayi tarafından değiştirilebilir.', 16, 1);
        RETURN;
    END
    IF @BAYIID = @FIRMAID
    BEGIN
        RAISERROR(N'Firma kendi bayisi olamaz.', 16, 1);
        RETURN;
    END
    UPDATE FIRMALAR SET BAYIID = ISNULL(@BAYIID, 0), EDIT_DATE = GETDATE(), EDIT_USERID = @USERID WHERE FIRMAID = @FIRMAID;
END
GO

-- Alt bayi / şablon işaretleri (yalnız ana bayi).
CREATE OR ALTER PROCEDURE dbo.MOBIL_FIRMA_ISARET
    @ISTEYENFIRMAID INT,
    @FIRMAID        INT,
    @ALAN           NVARCHAR(20),
    @DEGER          INT,
    @USERID         INT = 0
AS
BEGIN
    SET NOCOUNT ON;
    IF NOT EXISTS (SELECT 1 FROM FIRMALAR WITH (NOLOCK) WHERE FIRMAID = @ISTEYENFIRMAID AND ISNULL(BAYIMI, 0) = 1 AND ISNULL(SIL, 0) = 0)
    BEGIN
        RAISERROR(N'İşaretler yalnız ana bayi tarafından değiştirilebilir.', 16, 1);
        RETURN;
    END
    IF @ALAN = N'ALTBAYI'
        UPDATE FIRMALAR SET ALTBAYI = @DEGER, EDIT_DATE = GETDATE(), EDIT_USERID = @USERID WHERE FIRMAID = @FIRMAID;
    ELSE IF @ALAN = N'SABLON'
        UPDATE FIRMALAR SET SABLONMU = @DEGER, EDIT_DATE = GETDATE(), EDIT_USERID = @USERID WHERE FIRMAID = @FIRMAID;
    ELSE
        RAISERROR(N'Bilinmeyen işaret.', 16, 1);
END
GO

-- Firma kodu değiştir (yalnız ana bayi); kod benzersiz kalır.
CREATE OR ALTER PROCEDURE dbo.MOBIL_FIRMA_KODU_DEGISTIR
    @ISTEYENFIRMAID INT,
    @FIRMAID        INT,
    @YENIFIRMAKODU  NVARCHAR(50),
    @USERID         INT = 0
AS
BEGIN
    SET NOCOUNT ON;
    IF NOT EXISTS (SELECT 1 FROM FIRMALAR WITH (NOLOCK) WHERE FIRMAID = @ISTEYENFIRMAID AND ISNULL(BAYIMI, 0) = 1 AND ISNULL(SIL, 0) = 0)
    BEGIN
        RAISERROR(N'Firma kodu yalnız ana bayi tarafından değiştirilebilir.', 16, 1);
        RETURN;
    END
    SET @YENIFIRMAKODU = UPPER(LTRIM(RTRIM(@YENIFIRMAKODU)));
    IF LEN(@YENIFIRMAKODU) < 2
    BEGIN
        RAISERROR(N'Firma kodu en az 2 karakter olmalı.', 16, 1);
        RETURN;
    END
    IF EXISTS (SELECT 1 FROM FIRMALAR WITH (NOLOCK) WHERE UPPER(FIRMAKODU) = @YENIFIRMAKODU AND FIRMAID <> @FIRMAID)
    BEGIN
        RAISERROR(N'Bu firma kodu zaten kullanılıyor.', 16, 1);
        RETURN;
    END
    UPDATE FIRMALAR SET FIRMAKODU = @YENIFIRMAKODU, EDIT_DATE = GETDATE(), EDIT_USERID = @USERID WHERE FIRMAID = @FIRMAID;
END
GO

-- Lisans ödemesi kaydet (@ODEMEID=0 yeni); dönem sonu girilmişse lisans bitişi o tarihe ileri
-- taşınır (geri çekilmez; süresiz lisans süresiz kalır). Dönüş: firmanın UYELIKBITIS'i.
CREATE OR ALTER PROCEDURE dbo.MOBIL_FIRMA_ODEME_KAYDET
    @ISTEYENFIRMAID INT,
    @ODEMEID        INT = 0,
    @FIRMAID        INT,
    @ODEMETARIHI    DATETIME,
    @DONEM1         DATETIME = NULL,
    @DONEM2         DATETIME = NULL,
    @TUTAR          DECIMAL(18,2),
    @ODEMESEKLI     NVARCHAR(20) = N'',
    @ALANADI        NVARCHAR(100) = N'',
    @ACIKLAMA       NVARCHAR(500) = N'',
    @USERID         INT = 0
AS
BEGIN
    SET NOCOUNT ON;
    DECLARE @ANA INT;
    SELECT @ANA = CAST(ISNULL(BAYIMI, 0) AS INT) FROM FIRMALAR WITH (NOLOCK) WHERE FIRMAID = @ISTEYENFIRMAID AND ISNULL(SIL, 0) = 0;
    IF NOT EXISTS (SELECT 1 FROM FIRMALAR WITH (NOLOCK) WHERE FIRMAID = @FIRMAID AND ISNULL(SIL, 0) = 0
                     AND (ISNULL(@ANA, 0) = 1 OR FIRMAID = @ISTEYENFIRMAID OR BAYIID = @ISTEYENFIRMAID))
    BEGIN
        RAISERROR(N'Firma bulunamadı ya da bu bayiye bağlı değil.', 16, 1);
        RETURN;
    END
    IF ISNULL(@TUTAR, 0) <= 0
    BEGIN
        RAISERROR(N'Ödeme tutarı sıfırdan büyük olmalı.', 16, 1);
        RETURN;
    END
    IF ISNULL(@ODEMEID, 0) = 0
        INSERT INTO FIRMA_ODEME (FIRMAID, ODEMETARIHI, DONEM1, DONEM2, TUTAR, ODEMESEKLI, ALANADI, ACIKLAMA,
                                 ISTEYENFIRMAID, SIL, ADD_DATE, ADD_USERID)
        VALUES (@FIRMAID, @ODEMETARIHI, @DONEM1, @DONEM2, @TUTAR, @ODEMESEKLI, @ALANADI, @ACIKLAMA,
                @ISTEYENFIRMAID, 0, GETDATE(), @USERID);
    ELSE
        UPDATE FIRMA_ODEME SET ODEMETARIHI = @ODEMETARIHI, DONEM1 = @DONEM1, DONEM2 = @DONEM2, TUTAR = @TUTAR,
               ODEMESEKLI = @ODEMESEKLI, ALANADI = @ALANADI, ACIKLAMA = @ACIKLAMA, EDIT_DATE = GETDATE(), EDIT_USERID = @USERID
         WHERE ODEMEID = @ODEMEID AND FIRMAID = @FIRMAID AND ISNULL(SIL, 0) = 0;
    IF @DONEM2 IS NOT NULL
        UPDATE FIRMALAR SET UYELIKBITIS = @DONEM2, EDIT_DATE = GETDATE(), EDIT_USERID = @USERID
         WHERE FIRMAID = @FIRMAID AND UYELIKBITIS IS NOT NULL AND UYELIKBITIS < @DONEM2;
    SELECT UYELIKBITIS FROM FIRMALAR WITH (NOLOCK) WHERE FIRMAID = @FIRMAID;
END
GO

-- Firmanın ödemeleri (@FIRMAID=0: bayinin gördüğü tüm firmalar), en yeni üstte.
CREATE OR ALTER PROCEDURE dbo.MOBIL_FIRMA_ODEMELER
    @ISTEYENFIRMAID INT,
    @FIRMAID        INT = 0
AS
BEGIN
    SET NOCOUNT ON;
    DECLARE @ANA INT;
    SELECT @ANA = CAST(ISNULL(BAYIMI, 0) AS INT) FROM FIRMALAR WITH (NOLOCK) WHERE FIRMAID = @ISTEYENFIRMAID AND ISNULL(SIL, 0) = 0;
    SELECT O.ODEMEID, O.FIRMAID, F.FIRMAKODU, ISNULL(F.UNVANI, '') AS UNVANI, O.ODEMETARIHI, O.DONEM1, O.DONEM2,
           O.TUTAR, ISNULL(O.ODEMESEKLI, '') AS ODEMESEKLI, ISNULL(O.ALANADI, '') AS ALANADI,
           ISNULL(O.ACIKLAMA, '') AS ACIKLAMA, ISNULL(U.ADSOYAD, '') AS TAHSILEDEN
      FROM FIRMA_ODEME O WITH (NOLOCK)
      INNER JOIN FIRMALAR F WITH (NOLOCK) ON F.FIRMAID = O.FIRMAID
      LEFT JOIN NOVAUSER U WITH (NOLOCK) ON U.NOVAUSERID = O.ADD_USERID
     WHERE ISNULL(O.SIL, 0) = 0
       AND (ISNULL(@FIRMAID, 0) = 0 OR O.FIRMAID = @FIRMAID)
       AND (ISNULL(@ANA, 0) = 1 OR F.FIRMAID = @ISTEYENFIRMAID OR F.BAYIID = @ISTEYENFIRMAID)
     ORDER BY O.ODEMETARIHI DESC, O.ODEMEID DESC;
END
GO

-- Ödeme sil (işaretleyerek); lisans bitişi geri alınmaz.
CREATE OR ALTER PROCEDURE dbo.MOBIL_FIRMA_ODEME_SIL
    @ISTEYENFIRMAID INT,
    @ODEMEID        INT,
    @USERID         INT = 0
AS
BEGIN
    SET NOCOUNT ON;
    DECLARE @ANA INT;
    SELECT @ANA = CAST(ISNULL(BAYIMI, 0) AS INT) FROM FIRMALAR WITH (NOLOCK) WHERE FIRMAID = @ISTEYENFIRMAID AND ISNULL(SIL, 0) = 0;
    UPDATE O SET SIL = 1, DEL_DATE = GETDATE(), DEL_USERID = @USERID
      FROM FIRMA_ODEME O
      INNER JOIN FIRMALAR F ON F.FIRMAID = O.FIRMAID
     WHERE O.ODEMEID = @ODEMEID
       AND (ISNULL(@ANA, 0) = 1 OR F.FIRMAID = @ISTEYENFIRMAID OR F.BAYIID = @ISTEYENFIRMAID);
    IF @@ROWCOUNT = 0
        RAISERROR(N'Ödeme bulunamadı ya da bu bayiye ait değil.', 16, 1);
END
GO

CREATE OR ALTER PROCEDURE dbo.MOBIL_FIRMA_LOG_EKLE
    @ISTEYENFIRMAID INT,
    @FIRMAID        INT,
    @ISLEM          NVARCHAR(40),
    @ACIKLAMA       NVARCHAR(2000) = N'',
    @KULLANICI      NVARCHAR(100) = N'',
    @BILGISAYARADI  NVARCHAR(60) = N''
AS
BEGIN
    SET NOCOUNT ON;
    INSERT INTO FIRMA_LOG (FIRMAID, ISTEYENFIRMAID, ISLEM, KULLANICI, BILGISAYARADI, ACIKLAMA)
    VALUES (@FIRMAID, @ISTEYENFIRMAID, @ISLEM, @KULLANICI, @BILGISAYARADI, @ACIKLAMA);
END
GO

-- Firmanın işlem kaydı (LogGosterDialog kolonları: SAAT, ISLEM, KULLANICI, BILGISAYARADI, ACIKLAMA).
CREATE OR ALTER PROCEDURE dbo.MOBIL_FIRMA_LOG
    @ISTEYENFIRMAID INT,
    @FIRMAID        INT
AS
BEGIN
    SET NOCOUNT ON;
    DECLARE @ANA INT;
    SELECT @ANA = CAST(ISNULL(BAYIMI, 0) AS INT) FROM FIRMALAR WITH (NOLOCK) WHERE FIRMAID = @ISTEYENFIRMAID AND ISNULL(SIL, 0) = 0;
    SELECT L.SAAT, L.ISLEM, L.KULLANICI, L.BILGISAYARADI, L.ACIKLAMA
      FROM FIRMA_LOG L WITH (NOLOCK)
      INNER JOIN FIRMALAR F WITH (NOLOCK) ON F.FIRMAID = L.FIRMAID
     WHERE L.FIRMAID = @FIRMAID
       AND (ISNULL(@ANA, 0) = 1 OR F.FIRMAID = @ISTEYENFIRMAID OR F.BAYIID = @ISTEYENFIRMAID)
     ORDER BY L.SAAT DESC, L.FIRMALOGID DESC;
END
GO

-- =====================================================================================
-- moduller
-- Tur Bilet, Rent a Car, Halı Saha, Spa, Emlak İnşaat, İnşaat Proje, Teknik Servis, Üretim ve
-- hatırlatmalar. Kolonlar ve türleri bu modüllerin servislerinin SQL'inden ve okudukları türden
-- (DrUzanti.Tam/Ondalik/Str/Bool, DateTime, TimeSpan) çıkarıldı. Muhasebe fişi satırları
-- PRL_REZMUHFIS / PRL_EMLAKSATIS_HESAPISL2 ile üretilir; fiş başlığı ve toplamları muhasebe
-- bölümünün MUH_FIS / MUH_HESAPISL / PRE_MUHFISTOPLAM / FNMUH_FISNO_VER nesneleridir.
-- =====================================================================================

-- Tur Bilet (src/Tur, Tur* ekranları): bölge, belde, rehber, şoför, araç, otel, program, acente, acente fiyat tarifesi, tur rezervasyonu, program-otel alış saatleri.
IF OBJECT_ID(N'dbo.T_BOLGE', N'U') IS NULL
CREATE TABLE dbo.T_BOLGE (
    BOLGEID              INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_T_BOLGE PRIMARY KEY,
    ADD_DATE             DATETIME NULL,
    ADD_USERID           INT NULL,
    BOLGE                NVARCHAR(500) NULL,
    DEL_DATE             DATETIME NULL,
    DEL_USERID           INT NULL,
    EDIT_DATE            DATETIME NULL,
    EDIT_USERID          INT NULL,
    FIRMAID              INT NULL,
    SIL                  INT NULL CONSTRAINT DF_T_BOLGE_SIL DEFAULT (0),
    SUBEID               INT NULL,
    UCRET                DECIMAL(18,4) NULL,
    UCRETDVZ             NVARCHAR(500) NULL
);
GO
IF OBJECT_ID(N'dbo.T_BELDE', N'U') IS NULL
CREATE TABLE dbo.T_BELDE (
    BELDEID              INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_T_BELDE PRIMARY KEY,
    ADD_DATE             DATETIME NULL,
    ADD_USERID           INT NULL,
    ARACFIYATI           DECIMAL(18,4) NULL,
    BELDEADI             NVARCHAR(500) NULL,
    BELDESIRANO          INT NULL,
    BOLGEID              INT NULL,
    DEL_DATE             DATETIME NULL,
    DEL_USERID           INT NULL,
    DVZ                  NVARCHAR(500) NULL,
    EDIT_DATE            DATETIME NULL,
    EDIT_USERID          INT NULL,
    FIRMAID              INT NULL,
    KISIFIYATI           DECIMAL(18,4) NULL,
    SIL                  INT NULL CONSTRAINT DF_T_BELDE_SIL DEFAULT (0),
    SUBEID               INT NULL,
    UZAKLIK              INT NULL
);
GO
IF OBJECT_ID(N'dbo.T_REHBER', N'U') IS NULL
CREATE TABLE dbo.T_REHBER (
    REHBERID             INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_T_REHBER PRIMARY KEY,
    ACENTAID             INT NULL,
    ADD_DATE             DATETIME NULL,
    ADD_USERID           INT NULL,
    ADRES                NVARCHAR(500) NULL,
    ADSOYAD              NVARCHAR(500) NULL,
    DEL_DATE             DATETIME NULL,
    DEL_USERID           INT NULL,
    EDIT_DATE            DATETIME NULL,
    EDIT_USERID          INT NULL,
    EMAIL                NVARCHAR(500) NULL,
    FIRMAID              INT NULL,
    SIL                  INT NULL CONSTRAINT DF_T_REHBER_SIL DEFAULT (0),
    SUBEID               INT NULL,
    TELEFON              NVARCHAR(500) NULL
);
GO
IF OBJECT_ID(N'dbo.T_SOFOR', N'U') IS NULL
CREATE TABLE dbo.T_SOFOR (
    SOFORID              INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_T_SOFOR PRIMARY KEY,
    ACIKLAMA             NVARCHAR(500) NULL,
    ADD_DATE             DATETIME NULL,
    ADD_USERID           INT NULL,
    ADISOYADI            NVARCHAR(500) NULL,
    ADRES                NVARCHAR(500) NULL,
    ARACKAPASITE         INT NULL,
    ARACMARKA            NVARCHAR(500) NULL,
    ARACMODEL            NVARCHAR(500) NULL,
    ARACPLAKA            NVARCHAR(500) NULL,
    ATANANKISI           INT NULL,
    BELDEID              INT NULL,
    BOLGEID              INT NULL,
    CALISIYOR            BIT NULL,
    CEPTEL               NVARCHAR(500) NULL,
    DEL_DATE             DATETIME NULL,
    DEL_USERID           INT NULL,
    EDIT_DATE            DATETIME NULL,
    EDIT_USERID          INT NULL,
    FIRMAID              INT NULL,
    GRUP                 NVARCHAR(500) NULL,
    HESAPID              INT NULL,
    KODU                 NVARCHAR(500) NULL,
    KULLANICIKODU        NVARCHAR(500) NULL,
    KULLANICISIFRE       NVARCHAR(500) NULL,
    SIL                  INT NULL CONSTRAINT DF_T_SOFOR_SIL DEFAULT (0),
    SUBEID               INT NULL,
    TEL                  NVARCHAR(500) NULL
);
GO
IF OBJECT_ID(N'dbo.T_ARAC', N'U') IS NULL
CREATE TABLE dbo.T_ARAC (
    ARACID               INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_T_ARAC PRIMARY KEY,
    ADD_DATE             DATETIME NULL,
    ADD_USERID           INT NULL,
    AKTIF                BIT NULL,
    ARACNOT              NVARCHAR(MAX) NULL,
    ARACSAHIBI           NVARCHAR(500) NULL,
    ARACSAHIBITEL        NVARCHAR(500) NULL,
    BOLGEID              INT NULL,
    DEL_DATE             DATETIME NULL,
    DEL_USERID           INT NULL,
    DOLUKISI             INT NULL,
    EDIT_DATE            DATETIME NULL,
    EDIT_USERID          INT NULL,
    FIRMAID              INT NULL,
    KAPASITE             INT NULL,
    MARKA                NVARCHAR(500) NULL,
    MODELYILI            NVARCHAR(500) NULL,
    PLAKA                NVARCHAR(500) NULL,
    PROGRAMID            INT NULL,
    SIL                  INT NULL CONSTRAINT DF_T_ARAC_SIL DEFAULT (0),
    SOFORID              INT NULL,
    SUBEID               INT NULL
);
GO
IF OBJECT_ID(N'dbo.T_OTELLER', N'U') IS NULL
CREATE TABLE dbo.T_OTELLER (
    OTELLERID            INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_T_OTELLER PRIMARY KEY,
    ADD_DATE             DATETIME NULL,
    ADD_USERID           INT NULL,
    ADRES                NVARCHAR(500) NULL,
    AKSAMSAAT            TIME NULL,
    BELDEID              INT NULL,
    BOLGEID              INT NULL,
    CEPTEL               NVARCHAR(500) NULL,
    DEL_DATE             DATETIME NULL,
    DEL_USERID           INT NULL,
    DOVIZ                NVARCHAR(500) NULL,
    EDIT_DATE            DATETIME NULL,
    EDIT_USERID          INT NULL,
    FAX                  NVARCHAR(500) NULL,
    FIRMAADI             NVARCHAR(500) NULL,
    FIRMAID              INT NULL,
    HESAPID              INT NULL,
    IL                   NVARCHAR(500) NULL,
    ILCE                 NVARCHAR(500) NULL,
    KODU                 NVARCHAR(500) NULL,
    OGLENSAAT            TIME NULL,
    OTELADI              NVARCHAR(500) NULL,
    SIL                  INT NULL CONSTRAINT DF_T_OTELLER_SIL DEFAULT (0),
    SIRANO               INT NULL,
    STDSAAT              TIME NULL,
    SUBEID               INT NULL,
    TEL                  NVARCHAR(500) NULL,
    UZAKLIKKM            DECIMAL(18,4) NULL,
    YETKILI              NVARCHAR(500) NULL
);
GO
IF OBJECT_ID(N'dbo.T_PROGRAMLAR', N'U') IS NULL
CREATE TABLE dbo.T_PROGRAMLAR (
    PROGRAMID            INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_T_PROGRAMLAR PRIMARY KEY,
    ACENTACCKFIYATI      DECIMAL(18,4) NULL,
    ACENTAFIYATI         DECIMAL(18,4) NULL,
    ADD_DATE             DATETIME NULL,
    ADD_USERID           INT NULL,
    BASLAMASAATI         TIME NULL,
    DEL_DATE             DATETIME NULL,
    DEL_USERID           INT NULL,
    DVZ                  NVARCHAR(500) NULL,
    EDIT_DATE            DATETIME NULL,
    EDIT_USERID          INT NULL,
    FIRMAID              INT NULL,
    GELIRHESAPID         INT NULL,
    MUNFERITCCKFIYATI    DECIMAL(18,4) NULL,
    MUNFERITFIYATI       DECIMAL(18,4) NULL,
    PROGRAMADI           NVARCHAR(500) NULL,
    PROGRAMKODU          NVARCHAR(500) NULL,
    SIL                  INT NULL CONSTRAINT DF_T_PROGRAMLAR_SIL DEFAULT (0),
    SUBEID               INT NULL,
    ZAMANTURU            NVARCHAR(500) NULL
);
GO
IF OBJECT_ID(N'dbo.T_ACENTALAR', N'U') IS NULL
CREATE TABLE dbo.T_ACENTALAR (
    ACENTALARID          INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_T_ACENTALAR PRIMARY KEY,
    ADD_DATE             DATETIME NULL,
    ADD_USERID           INT NULL,
    ADRES                NVARCHAR(500) NULL,
    ADRES2               NVARCHAR(500) NULL,
    AKTIF                BIT NULL,
    ANAACENTAID          INT NULL,
    BELDEID              INT NULL,
    CARIISLE             BIT NULL,
    CEPTEL               NVARCHAR(500) NULL,
    DEL_DATE             DATETIME NULL,
    DEL_USERID           INT NULL,
    DVZ                  NVARCHAR(500) NULL,
    EDIT_DATE            DATETIME NULL,
    EDIT_USERID          INT NULL,
    EMAIL                NVARCHAR(500) NULL,
    FATURAKESME          BIT NULL,
    FAX                  NVARCHAR(500) NULL,
    FIRMAID              INT NULL,
    HESAPID              INT NULL,
    IL                   NVARCHAR(500) NULL,
    ILCE                 NVARCHAR(500) NULL,
    KODU                 NVARCHAR(500) NULL,
    KULLANICIKODU        NVARCHAR(500) NULL,
    KULLANICISIFRE       NVARCHAR(500) NULL,
    KURTARIHI            BIT NULL,
    ODEMEYONTEMI         NVARCHAR(500) NULL,
    OZELKOD              NVARCHAR(500) NULL,
    PRFIYATIKULLAN       BIT NULL,
    REHBER               NVARCHAR(500) NULL,
    SIL                  INT NULL CONSTRAINT DF_T_ACENTALAR_SIL DEFAULT (0),
    SUBEID               INT NULL,
    TEL                  NVARCHAR(500) NULL,
    UNVANI               NVARCHAR(500) NULL,
    VD                   NVARCHAR(500) NULL,
    VDNO                 NVARCHAR(500) NULL,
    WEB                  NVARCHAR(500) NULL,
    YETKILI              NVARCHAR(500) NULL
);
GO
IF OBJECT_ID(N'dbo.T_ACENTAFIYAT', N'U') IS NULL
CREATE TABLE dbo.T_ACENTAFIYAT (
    ACENTAFIYATID        INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_T_ACENTAFIYAT PRIMARY KEY,
    ACENTALARID          INT NULL,
    BASLANGIC            DATETIME NULL,
    BITIS                DATETIME NULL,
    CCKFIYAT             DECIMAL(18,4) NULL,
    DBLFIYAT             DECIMAL(18,4) NULL,
    DOVIZ                NVARCHAR(500) NULL,
    EKFIYAT              DECIMAL(18,4) NULL,
    KISIFIYAT            DECIMAL(18,4) NULL,
    PROGRAMID            INT NULL
);
GO
IF OBJECT_ID(N'dbo.T_TURREZ', N'U') IS NULL
CREATE TABLE dbo.T_TURREZ (
    REZERVASYONID        INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_T_TURREZ PRIMARY KEY,
    ACENTAID             INT NULL,
    ACIKHESAP            DECIMAL(18,4) NULL,
    ADD_DATE             DATETIME NULL,
    ADD_USERID           INT NULL,
    ARACPLAKAID          INT NULL,
    BELDEID              INT NULL,
    BELDESIRA            INT NULL,
    BOLGEID              INT NULL,
    CCK                  DECIMAL(18,4) NULL,
    DEL_DATE             DATETIME NULL,
    DEL_USERID           INT NULL,
    DOVIZKODU            NVARCHAR(500) NULL,
    DOVIZKURU            DECIMAL(18,4) NULL,
    EDIT_DATE            DATETIME NULL,
    EDIT_USERID          INT NULL,
    EKFIYAT              DECIMAL(18,4) NULL,
    ENO                  NVARCHAR(500) NULL,
    FATID                INT NULL,
    FIRMAID              INT NULL,
    FREECCK              DECIMAL(18,4) NULL,
    FREEKISI             DECIMAL(18,4) NULL,
    GENELNOT             NVARCHAR(MAX) NULL,
    GSOFORID             INT NULL,
    KAPORA               DECIMAL(18,4) NULL,
    KISI                 DECIMAL(18,4) NULL,
    KKALINAN             DECIMAL(18,4) NULL,
    MISAFIRADI           NVARCHAR(500) NULL,
    MISAFIRNOTU          NVARCHAR(MAX) NULL,
    MUHFISID             INT NULL,
    NAKITALINAN          DECIMAL(18,4) NULL,
    ODANO                NVARCHAR(500) NULL,
    ODEMENOTU            NVARCHAR(MAX) NULL,
    OTELID               INT NULL,
    OTELKM               DECIMAL(18,4) NULL,
    OTELSIRA             INT NULL,
    PROGRAMID            INT NULL,
    PROGRAMOTELSIRAID    INT NULL,
    REHBER               NVARCHAR(500) NULL,
    REZDURUMU            NVARCHAR(500) NULL,
    REZUUID              UNIQUEIDENTIFIER NULL,
    SAAT                 TIME NULL,
    SATISTARIHI          DATETIME NULL,
    SATISTUTARI          DECIMAL(18,4) NULL,
    SIL                  INT NULL CONSTRAINT DF_T_TURREZ_SIL DEFAULT (0),
    SUBEID               INT NULL,
    TAHSILAT             DECIMAL(18,4) NULL,
    TAHSILATDOVIZ        NVARCHAR(500) NULL,
    TAHSILATKUR          DECIMAL(18,4) NULL,
    TARIH                DATETIME NULL,
    TEKNEID              INT NULL,
    TELEFON              NVARCHAR(500) NULL,
    TLTUTAR              DECIMAL(18,4) NULL,
    TOPLAMKISI           DECIMAL(18,4) NULL,
    TOPLAMUCRET          DECIMAL(18,4) NULL,
    TSOFORID             INT NULL,
    UYRUK                NVARCHAR(500) NULL,
    ZAMANTIPI            NVARCHAR(500) NULL
);
GO
IF OBJECT_ID(N'dbo.T_PROGRAMOTEL', N'U') IS NULL
CREATE TABLE dbo.T_PROGRAMOTEL (
    PROGRAMOTELSIRAID    INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_T_PROGRAMOTEL PRIMARY KEY,
    AKSAMSAAT            TIME NULL,
    FIRMAID              INT NULL,
    OGLENSAAT            TIME NULL,
    OTELID               INT NULL,
    PROGRAMID            INT NULL,
    SABAHSAAT            TIME NULL,
    SIL                  INT NULL CONSTRAINT DF_T_PROGRAMOTEL_SIL DEFAULT (0)
);
GO

-- Rent a Car (src/RentCar, RentCar* ekranları): araç, müşteri, kiralama + ek hizmetleri, araç gelir/gider.
IF OBJECT_ID(N'dbo.RENTCAR_ARAC', N'U') IS NULL
CREATE TABLE dbo.RENTCAR_ARAC (
    ARACID               INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_RENTCAR_ARAC PRIMARY KEY,
    ADD_DATE             DATETIME NULL,
    ADD_USERID           INT NULL,
    AKTIF                BIT NULL,
    AYLIKUCRET           DECIMAL(18,4) NULL,
    BOLGEID              INT NULL,
    DEL_DATE             DATETIME NULL,
    DEL_USERID           INT NULL,
    DISKAYNAKADI         NVARCHAR(500) NULL,
    DISKAYNAKHESAPID     INT NULL,
    DVZ                  NVARCHAR(500) NULL,
    EDIT_DATE            DATETIME NULL,
    EDIT_USERID          INT NULL,
    FIRMAID              INT NULL,
    GUNLUKUCRET          DECIMAL(18,4) NULL,
    HAFTALIKUCRET        DECIMAL(18,4) NULL,
    KATEGORI             NVARCHAR(500) NULL,
    KM                   INT NULL,
    KOLTUKSAYISI         INT NULL,
    MARKA                NVARCHAR(500) NULL,
    MODEL                NVARCHAR(500) NULL,
    MODELYILI            NVARCHAR(500) NULL,
    MOTORNO              NVARCHAR(500) NULL,
    NOTLAR               NVARCHAR(MAX) NULL,
    PLAKA                NVARCHAR(500) NULL,
    RENK                 NVARCHAR(500) NULL,
    SAHIPLIK             INT NULL,
    SASINO               NVARCHAR(500) NULL,
    SIL                  INT NULL CONSTRAINT DF_RENTCAR_ARAC_SIL DEFAULT (0),
    SUBEID               INT NULL,
    VITES                NVARCHAR(500) NULL,
    YAKITTIPI            NVARCHAR(500) NULL
);
GO
IF OBJECT_ID(N'dbo.RENTCAR_MUSTERI', N'U') IS NULL
CREATE TABLE dbo.RENTCAR_MUSTERI (
    MUSTERIID            INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_RENTCAR_MUSTERI PRIMARY KEY,
    ADD_DATE             DATETIME NULL,
    ADD_USERID           INT NULL,
    ADRES                NVARCHAR(500) NULL,
    ADSOYAD              NVARCHAR(500) NULL,
    CARIID               INT NULL,
    DEL_DATE             DATETIME NULL,
    DEL_USERID           INT NULL,
    DOGUMTARIHI          DATETIME NULL,
    EDIT_DATE            DATETIME NULL,
    EDIT_USERID          INT NULL,
    EHLIYETNO            NVARCHAR(500) NULL,
    EHLIYETSINIFI        NVARCHAR(500) NULL,
    EHLIYETTARIHI        DATETIME NULL,
    EMAIL                NVARCHAR(500) NULL,
    FIRMAID              INT NULL,
    NOTLAR               NVARCHAR(MAX) NULL,
    PASAPORTNO           NVARCHAR(500) NULL,
    SIL                  INT NULL CONSTRAINT DF_RENTCAR_MUSTERI_SIL DEFAULT (0),
    SUBEID               INT NULL,
    TCKIMLIKNO           NVARCHAR(500) NULL,
    TELEFON              NVARCHAR(500) NULL,
    UYRUK                NVARCHAR(500) NULL
);
GO
IF OBJECT_ID(N'dbo.RENTCAR_KIRALAMA', N'U') IS NULL
CREATE TABLE dbo.RENTCAR_KIRALAMA (
    KIRALAMAID           INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_RENTCAR_KIRALAMA PRIMARY KEY,
    ACIKLAMA             NVARCHAR(500) NULL,
    ADD_DATE             DATETIME NULL,
    ADD_USERID           INT NULL,
    ARACID               INT NULL,
    BASTARIHI            DATETIME NULL,
    BITTARIHI            DATETIME NULL,
    BOLGEID              INT NULL,
    CARIID               INT NULL,
    CEZATUTARI           DECIMAL(18,4) NULL,
    DEL_DATE             DATETIME NULL,
    DEL_USERID           INT NULL,
    DEPOFISID            INT NULL,
    DURUM                INT NULL,
    DVZ                  NVARCHAR(500) NULL,
    EDIT_DATE            DATETIME NULL,
    EDIT_USERID          INT NULL,
    FIRMAID              INT NULL,
    GERCEKBITTARIHI      DATETIME NULL,
    GUNLUKUCRET          DECIMAL(18,4) NULL,
    GUNSAYISI            DECIMAL(18,4) NULL,
    HASARNOTU            NVARCHAR(MAX) NULL,
    HIZMETTUTARI         DECIMAL(18,4) NULL,
    IADEYERI             NVARCHAR(500) NULL,
    KAPORA               DECIMAL(18,4) NULL,
    KIRATUTARI           DECIMAL(18,4) NULL,
    KMBASLANGIC          INT NULL,
    KMBITIS              INT NULL,
    MUSTERIID            INT NULL,
    ODANO                NVARCHAR(500) NULL,
    ODENEN               DECIMAL(18,4) NULL,
    OTELID               INT NULL,
    SIL                  INT NULL CONSTRAINT DF_RENTCAR_KIRALAMA_SIL DEFAULT (0),
    SOFORID              INT NULL,
    SUBEID               INT NULL,
    TESLIMYERI           NVARCHAR(500) NULL,
    YAKITBASLANGIC       NVARCHAR(500) NULL,
    YAKITBITIS           NVARCHAR(500) NULL
);
GO
IF OBJECT_ID(N'dbo.RENTCAR_KIRALAMA_HIZMET', N'U') IS NULL
CREATE TABLE dbo.RENTCAR_KIRALAMA_HIZMET (
    HIZMETID             INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_RENTCAR_KIRALAMA_HIZMET PRIMARY KEY,
    ACIKLAMA             NVARCHAR(500) NULL,
    KIRALAMAID           INT NULL,
    SIL                  INT NULL CONSTRAINT DF_RENTCAR_KIRALAMA_HIZMET_SIL DEFAULT (0),
    TUTAR                DECIMAL(18,4) NULL
);
GO
IF OBJECT_ID(N'dbo.RENTCAR_ARACISLEM', N'U') IS NULL
CREATE TABLE dbo.RENTCAR_ARACISLEM (
    ISLEMID              INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_RENTCAR_ARACISLEM PRIMARY KEY,
    ACIKLAMA             NVARCHAR(500) NULL,
    ADD_DATE             DATETIME NULL,
    ADD_USERID           INT NULL,
    ARACID               INT NULL,
    DEL_DATE             DATETIME NULL,
    DEL_USERID           INT NULL,
    EDIT_DATE            DATETIME NULL,
    EDIT_USERID          INT NULL,
    FIRMAID              INT NULL,
    GELIRMI              BIT NULL,
    HESAPID              INT NULL,
    KATEGORI             NVARCHAR(500) NULL,
    KIRALAMAID           INT NULL,
    SIL                  INT NULL CONSTRAINT DF_RENTCAR_ARACISLEM_SIL DEFAULT (0),
    SUBEID               INT NULL,
    TARIH                DATETIME NULL,
    TUTAR                DECIMAL(18,4) NULL
);
GO

-- Halı Saha (src/HaliSaha, Saha*/Rezervasyon* ekranları): saha, rezervasyon + büfe satırları, abonelik + haftalık seansları.
IF OBJECT_ID(N'dbo.SAHA', N'U') IS NULL
CREATE TABLE dbo.SAHA (
    SAHAID               INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_SAHA PRIMARY KEY,
    ADD_DATE             DATETIME NULL,
    ADD_USERID           INT NULL,
    ADI                  NVARCHAR(500) NULL,
    DEL_DATE             DATETIME NULL,
    DEL_USERID           INT NULL,
    EDIT_DATE            DATETIME NULL,
    EDIT_USERID          INT NULL,
    FIRMAID              INT NULL,
    KIRASTOKID           INT NULL,
    KODU                 NVARCHAR(500) NULL,
    RENK                 NVARCHAR(500) NULL,
    SAATLIKUCRET         DECIMAL(18,4) NULL,
    SIL                  INT NULL CONSTRAINT DF_SAHA_SIL DEFAULT (0),
    SIRA                 INT NULL,
    TAMSAATZORUNLU       BIT NULL,
    SUBEID               INT NULL
);
GO
IF OBJECT_ID(N'dbo.SAHA_REZERVASYON', N'U') IS NULL
CREATE TABLE dbo.SAHA_REZERVASYON (
    REZERVASYONID        INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_SAHA_REZERVASYON PRIMARY KEY,
    ABONEID              INT NULL,
    ABONEUCRET           DECIMAL(18,4) NULL,
    ACIKLAMA             NVARCHAR(500) NULL,
    ADD_DATE             DATETIME NULL,
    ADD_USERID           INT NULL,
    BASLANGIC            DATETIME NULL,
    BITIS                DATETIME NULL,
    BUFETUTAR            DECIMAL(18,4) NULL,
    CARIID               INT NULL,
    DEL_DATE             DATETIME NULL,
    DEL_USERID           INT NULL,
    DEPOFISID            INT NULL,
    DURUM                INT NULL,
    EDIT_DATE            DATETIME NULL,
    EDIT_USERID          INT NULL,
    FIRMAID              INT NULL,
    KIRATUTAR            DECIMAL(18,4) NULL,
    MUSTERIADI           NVARCHAR(500) NULL,
    MUSTERITEL           NVARCHAR(500) NULL,
    SAHAID               INT NULL,
    SIL                  INT NULL CONSTRAINT DF_SAHA_REZERVASYON_SIL DEFAULT (0),
    TARIH                DATETIME NULL,
    SUBEID               INT NULL
);
GO
IF OBJECT_ID(N'dbo.SAHA_REZERVASYON_SATIR', N'U') IS NULL
CREATE TABLE dbo.SAHA_REZERVASYON_SATIR (
    SATIRID              INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_SAHA_REZERVASYON_SATIR PRIMARY KEY,
    BFIYAT               DECIMAL(18,4) NULL,
    EKLEME_TARIH         DATETIME NULL,
    KDVORAN              DECIMAL(18,4) NULL,
    MIKTAR               DECIMAL(18,4) NULL,
    REZERVASYONID        INT NULL,
    SIL                  INT NULL CONSTRAINT DF_SAHA_REZERVASYON_SATIR_SIL DEFAULT (0),
    STOKID               INT NULL
);
GO
IF OBJECT_ID(N'dbo.SAHA_ABONE', N'U') IS NULL
CREATE TABLE dbo.SAHA_ABONE (
    ABONEID              INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_SAHA_ABONE PRIMARY KEY,
    ACIKLAMA             NVARCHAR(500) NULL,
    ADD_DATE             DATETIME NULL,
    ADD_USERID           INT NULL,
    BASTARIH             DATETIME NULL,
    BITTARIH             DATETIME NULL,
    CARIID               INT NULL,
    EDIT_DATE            DATETIME NULL,
    EDIT_USERID          INT NULL,
    FIRMAID              INT NULL,
    ODEMETIPI            INT NULL,
    ONODEMEBAKIYE        DECIMAL(18,4) NULL,
    SIL                  INT NULL CONSTRAINT DF_SAHA_ABONE_SIL DEFAULT (0),
    TOPLAMTUTAR          DECIMAL(18,4) NULL,
    SUBEID               INT NULL,
    DEL_DATE             DATETIME NULL,
    DEL_USERID           INT NULL
);
GO
IF OBJECT_ID(N'dbo.SAHA_ABONE_SLOT', N'U') IS NULL
CREATE TABLE dbo.SAHA_ABONE_SLOT (
    SLOTID               INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_SAHA_ABONE_SLOT PRIMARY KEY,
    ABONEID              INT NULL,
    BASDAKIKA            INT NULL,
    HAFTANINGUNU         INT NULL,
    SAHAID               INT NULL,
    SEANSUCRETI          DECIMAL(18,4) NULL,
    SUREDAKIKA           INT NULL
);
GO

-- Spa (src/Spa, Spa* ekranları): satış fişi, ödemeleri, hizmet satırları/ajanda (AJANDA), görevliler, mekanlar.
IF OBJECT_ID(N'dbo.SPAFIS', N'U') IS NULL
CREATE TABLE dbo.SPAFIS (
    SPAFISID             INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_SPAFIS PRIMARY KEY,
    ACIK                 DECIMAL(18,4) NULL,
    ACIKLAMA             NVARCHAR(500) NULL,
    ADD_DATE             DATETIME NULL,
    ADD_USERID           INT NULL,
    CARIID               INT NULL,
    DEL_DATE             DATETIME NULL,
    DEL_USERID           INT NULL,
    DEPOID               INT NULL,
    DOVIZ                NVARCHAR(500) NULL,
    EDIT_DATE            DATETIME NULL,
    EDIT_USERID          INT NULL,
    FIRMAID              INT NULL,
    INDORAN              DECIMAL(18,6) NULL,
    INDTUTAR             DECIMAL(18,4) NULL,
    KAPANDI              BIT NULL,
    KISI                 INT NULL,
    KKARTI               DECIMAL(18,4) NULL,
    KUR                  DECIMAL(18,4) NULL,
    LABELCOLOR           INT NULL,
    MISAFIRADI           NVARCHAR(500) NULL,
    NAKIT                DECIMAL(18,4) NULL,
    NETTUTAR             DECIMAL(18,4) NULL,
    ODANO                NVARCHAR(500) NULL,
    ODEMETURID           INT NULL,
    OTELID               INT NULL,
    SAAT                 DATETIME NULL,
    SERVISVAR            BIT NULL,
    SIL                  INT NULL CONSTRAINT DF_SPAFIS_SIL DEFAULT (0),
    SPAGOREVLIID         INT NULL,
    SPAMEKANID           INT NULL,
    SUBEID               INT NULL,
    TARIH                DATETIME NULL,
    TEL                  NVARCHAR(500) NULL,
    TICKET               DECIMAL(18,4) NULL,
    TUTAR                DECIMAL(18,4) NULL
);
GO
IF OBJECT_ID(N'dbo.SPAODEME', N'U') IS NULL
CREATE TABLE dbo.SPAODEME (
    SPAODEMEID           INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_SPAODEME PRIMARY KEY,
    ACIK                 DECIMAL(18,4) NULL,
    ACIKLAMA             NVARCHAR(500) NULL,
    CARIID               INT NULL,
    DOVIZ                NVARCHAR(500) NULL,
    FIRMAID              INT NULL,
    ISLEMTIPI            INT NULL,
    KASIYER              NVARCHAR(500) NULL,
    KKARTI               DECIMAL(18,4) NULL,
    KUR                  DECIMAL(18,4) NULL,
    ODEMETURID           INT NULL,
    ODEMETURU            NVARCHAR(500) NULL,
    SPAFISID             INT NULL,
    TICKET               DECIMAL(18,4) NULL,
    TUTAR                DECIMAL(18,4) NULL,
    YETKILIID            INT NULL,
    ZAMAN                DATETIME NULL
);
GO
IF OBJECT_ID(N'dbo.AJANDA', N'U') IS NULL
CREATE TABLE dbo.AJANDA (
    ID                   INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_AJANDA PRIMARY KEY,
    ADD_DATE             DATETIME NULL,
    ADD_USERID           INT NULL,
    ANASTOKID            INT NULL,
    BIRIMFIYAT           DECIMAL(18,4) NULL,
    CAPTION              NVARCHAR(500) NULL,
    DEL_DATE             DATETIME NULL,
    DEL_USERID           INT NULL,
    DOVIZ                NVARCHAR(500) NULL,
    EDIT_DATE            DATETIME NULL,
    EDIT_USERID          INT NULL,
    FINISH               DATETIME NULL,
    FIRMAID              INT NULL,
    INDORAN              DECIMAL(18,6) NULL,
    ISLEMID              INT NULL,
    KOMDOVIZ             NVARCHAR(500) NULL,
    KOMORAN              DECIMAL(18,4) NULL,
    KOMTUTAR             DECIMAL(18,4) NULL,
    KUR                  DECIMAL(18,4) NULL,
    LABELCOLOR           INT NULL,
    LOCATION             NVARCHAR(100) NULL,
    MESSAGE              NVARCHAR(MAX) NULL,
    OPTIONS              INT NULL,
    PARENTID             INT NULL,
    RECURRENCEINDEX      INT NULL,
    REMINDERDATE         DATETIME NULL,
    RESOURCEID           INT NULL,
    SATISTARIHI          DATETIME NULL,
    SIL                  INT NULL CONSTRAINT DF_AJANDA_SIL DEFAULT (0),
    SPAFISID             INT NULL,
    SPAGOREVLIID         INT NULL,
    SPAMEKANID           INT NULL,
    START                DATETIME NULL,
    STATE                INT NULL,
    STOKID               INT NULL,
    SUBEID               INT NULL,
    SURE                 INT NULL,
    SYNCIDFFIELD         NVARCHAR(50) NULL
);
GO
IF OBJECT_ID(N'dbo.SPAGOREVLI', N'U') IS NULL
CREATE TABLE dbo.SPAGOREVLI (
    SPAGOREVLIID         INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_SPAGOREVLI PRIMARY KEY,
    ADD_DATE             DATETIME NULL,
    ADD_USERID           INT NULL,
    AJANDAGOSTER         BIT NULL,
    AKTIF                BIT NULL,
    ASAATI               DATETIME NULL,
    DEL_DATE             DATETIME NULL,
    DEL_USERID           INT NULL,
    DOVIZ                NVARCHAR(500) NULL,
    EDIT_DATE            DATETIME NULL,
    EDIT_USERID          INT NULL,
    FIRMAID              INT NULL,
    GOREVLIADI           NVARCHAR(500) NULL,
    KSAATI               DATETIME NULL,
    PRIMORAN             DECIMAL(18,4) NULL,
    PRIMSURE             DECIMAL(18,4) NULL,
    PRIMTUTAR            DECIMAL(18,4) NULL,
    SIL                  INT NULL CONSTRAINT DF_SPAGOREVLI_SIL DEFAULT (0),
    SIRA                 INT NULL,
    SPAMEKANID           INT NULL,
    SUBEID               INT NULL,
    SUREYEGOREPRIM       BIT NULL,
    TEL                  NVARCHAR(500) NULL
);
GO
IF OBJECT_ID(N'dbo.SPAMEKAN', N'U') IS NULL
CREATE TABLE dbo.SPAMEKAN (
    SPAMEKANID           INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_SPAMEKAN PRIMARY KEY,
    ADD_DATE             DATETIME NULL,
    ADD_USERID           INT NULL,
    AKTIF                BIT NULL,
    ASAATI               DATETIME NULL,
    DEL_DATE             DATETIME NULL,
    DEL_USERID           INT NULL,
    DEPOID               INT NULL,
    EDIT_DATE            DATETIME NULL,
    EDIT_USERID          INT NULL,
    FIRMAID              INT NULL,
    KAPASITE             INT NULL,
    KSAATI               DATETIME NULL,
    MEKANADI             NVARCHAR(500) NULL,
    SIL                  INT NULL CONSTRAINT DF_SPAMEKAN_SIL DEFAULT (0),
    SORUMLUSU            NVARCHAR(500) NULL,
    SUBEID               INT NULL
);
GO
-- Spa paket hizmetlerinin içeriği (SpaServis.PaketIcerigi / HizmetKaydet).
IF OBJECT_ID(N'dbo.STOKPAKET', N'U') IS NULL
CREATE TABLE dbo.STOKPAKET (
    STOKPAKETID          INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_STOKPAKET PRIMARY KEY,
    STOKID               INT NULL,
    SECSTOKID            INT NULL,
    MIKTAR               DECIMAL(18,4) NULL,
    BIRIM                NVARCHAR(10) NULL,
    SURE                 INT NULL,
    FIYAT                DECIMAL(18,4) NULL,
    DOVIZ                NVARCHAR(5) NULL,
    FIYAT2               DECIMAL(18,4) NULL,
    DOVIZ2               NVARCHAR(5) NULL,
    FIYAT3               DECIMAL(18,4) NULL,
    DOVIZ3               NVARCHAR(5) NULL,
    FIYAT4               DECIMAL(18,4) NULL,
    DOVIZ4               NVARCHAR(5) NULL
);
GO

-- Emlak İnşaat (src/Emlak, Emlak*/Proje*/SatisTemsilci ekranları): satış sözleşmesi, daireleri, taksitleri, komisyonları, kira kontratı ve taksitleri, satış görüşmeleri, taşınmaz türleri, proje emlak tipleri, bloklar, satış temsilcileri, eski belge tabloları (EmlakServis.EskiBelgeler).
IF OBJECT_ID(N'dbo.EMLAKSATIS', N'U') IS NULL
CREATE TABLE dbo.EMLAKSATIS (
    EMLAKSATISID         INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_EMLAKSATIS PRIMARY KEY,
    ACENTAHESAPID        INT NULL,
    ADD_DATE             DATETIME NULL,
    ADD_USERID           INT NULL,
    ALICIADRES           NVARCHAR(500) NULL,
    ALICIADSOYAD         NVARCHAR(500) NULL,
    ALICIALTCARIID       INT NULL,
    ALICIANNEADI         NVARCHAR(500) NULL,
    ALICIBABAADI         NVARCHAR(500) NULL,
    ALICIDOGUMTARIHI     DATETIME NULL,
    ALICIEMAIL           NVARCHAR(500) NULL,
    ALICIHESAPID         INT NULL,
    ALICITEL             NVARCHAR(500) NULL,
    ALICIVATNO           NVARCHAR(500) NULL,
    ARACIFIRMASAHIS      NVARCHAR(500) NULL,
    BAGIMSIZBOLUM        NVARCHAR(500) NULL,
    BEYAZESYA            NVARCHAR(500) NULL,
    BILETFIYATI          DECIMAL(18,4) NULL,
    DAIREID              INT NULL,
    DAIREID2             INT NULL,
    DAIREID3             INT NULL,
    DAIRELER             NVARCHAR(500) NULL,
    DEL_DATE             DATETIME NULL,
    DEL_USERID           INT NULL,
    DOVIZ                NVARCHAR(500) NULL,
    EDIT_DATE            DATETIME NULL,
    EDIT_USERID          INT NULL,
    EKSTRATALEP          NVARCHAR(500) NULL,
    ELEKTRIKABONESI      NVARCHAR(500) NULL,
    EMLAKFIRMAHESAPID    INT NULL,
    FIRMAID              INT NULL,
    GMACIKADRES          NVARCHAR(500) NULL,
    ILKTAKSITTUTAR       DECIMAL(18,4) NULL,
    ILKTAKSITVADE        DATETIME NULL,
    INDIRIM              DECIMAL(18,4) NULL,
    IPTALACIKLAMA        NVARCHAR(500) NULL,
    IPTALFISID           INT NULL,
    IPTALTARIH           DATETIME NULL,
    ISLEMGRUPID1         INT NULL,
    KAT                  NVARCHAR(500) NULL,
    KENDIMULKUMUZ        BIT NULL,
    KOMDAHIL             BIT NULL,
    KOMISYONORAN         DECIMAL(18,4) NULL,
    KOMISYONTUTAR        DECIMAL(18,4) NULL,
    KUR                  DECIMAL(18,4) NULL,
    LISTEFIYATI          DECIMAL(18,4) NULL,
    MUHASEBELESTI        INT NULL,
    MUHFISID             INT NULL,
    MULKSATICIALTCARIID  INT NULL,
    MULKSATICIHESAPID    INT NULL,
    PROJEADANO           NVARCHAR(500) NULL,
    PROJEID              INT NULL,
    PROJEMAH             NVARCHAR(500) NULL,
    PROJEPARSEL          NVARCHAR(500) NULL,
    REELFIYAT            DECIMAL(18,4) NULL,
    REHBER2HESAPID       INT NULL,
    REHBERHESAPID        INT NULL,
    SATICIADRES          NVARCHAR(500) NULL,
    SATICIADSOYAD        NVARCHAR(500) NULL,
    SATICIEMAIL          NVARCHAR(500) NULL,
    SATICITEL            NVARCHAR(500) NULL,
    SATISNOTLARI         NVARCHAR(MAX) NULL,
    SATISTEMSILCI        NVARCHAR(500) NULL,
    SATISTEMSILCIID      INT NULL,
    SATISTEMSILCIHESAPID INT NULL,
    SIGORTAPOLICESI      NVARCHAR(500) NULL,
    SIL                  INT NULL CONSTRAINT DF_EMLAKSATIS_SIL DEFAULT (0),
    SIRKETYETKILISI      NVARCHAR(500) NULL,
    SONTAKSITVADE        DATETIME NULL,
    SUBEID               INT NULL,
    TAKSITACIKLAMA       NVARCHAR(500) NULL,
    TAKSITSAYISI         INT NULL,
    TAPUDAKIAD           NVARCHAR(500) NULL,
    TAPUISKANES          NVARCHAR(500) NULL,
    TAPUTARIH            DATETIME NULL,
    TARIH                DATETIME NULL,
    TRANSFER             NVARCHAR(500) NULL
);
GO
IF OBJECT_ID(N'dbo.EMLAKDAIRE', N'U') IS NULL
CREATE TABLE dbo.EMLAKDAIRE (
    EMLAKDAIREID         INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_EMLAKDAIRE PRIMARY KEY,
    DAIREACIKLAMA        NVARCHAR(500) NULL,
    DAIREID              INT NULL,
    DAIREID2             INT NULL,
    DAIREID3             INT NULL,
    DOVIZ                NVARCHAR(500) NULL,
    EMLAKSATISID         INT NULL,
    KOMISYONORAN         DECIMAL(18,4) NULL,
    KOMISYONTUTAR        DECIMAL(18,4) NULL,
    KUR                  DECIMAL(18,4) NULL,
    LISTEFIYATI          DECIMAL(18,4) NULL,
    PROJEID              INT NULL,
    REELFIYATI           DECIMAL(18,4) NULL,
    SATICIALTCARIID      INT NULL,
    SATICIHESAPID        INT NULL
);
GO
IF OBJECT_ID(N'dbo.EMLAKTAKSIT', N'U') IS NULL
CREATE TABLE dbo.EMLAKTAKSIT (
    EMLAKTAKSITID        INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_EMLAKTAKSIT PRIMARY KEY,
    ACIKLAMA             NVARCHAR(500) NULL,
    DOVIZ                NVARCHAR(500) NULL,
    EMLAKSATISID         INT NULL,
    KUR                  DECIMAL(18,4) NULL,
    ODEMEHESAPID         INT NULL,
    ODENDI               BIT NULL,
    TARIH                DATETIME NULL,
    TUR                  NVARCHAR(500) NULL,
    TUTAR                DECIMAL(18,4) NULL
);
GO
IF OBJECT_ID(N'dbo.EMLAKSATISKOM', N'U') IS NULL
CREATE TABLE dbo.EMLAKSATISKOM (
    EMLAKSATISKOMID      INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_EMLAKSATISKOM PRIMARY KEY,
    ACIKLAMA             NVARCHAR(500) NULL,
    EMLAKSATISID         INT NULL,
    KOMISYONCUID         INT NULL,
    KOMISYONORAN         DECIMAL(18,4) NULL,
    KOMISYONTUTAR        DECIMAL(18,4) NULL
);
GO
IF OBJECT_ID(N'dbo.EMLAKKIRALAMA', N'U') IS NULL
CREATE TABLE dbo.EMLAKKIRALAMA (
    EMLAKKIRALAMAID      INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_EMLAKKIRALAMA PRIMARY KEY,
    ACIKLAMALAR          NVARCHAR(MAX) NULL,
    ADD_DATE             DATETIME NULL,
    ADD_USERID           INT NULL,
    AYLIKKIRABEDELI      DECIMAL(18,4) NULL,
    CADDESOKAK           NVARCHAR(500) NULL,
    DAIREID              INT NULL,
    DAIRENO              NVARCHAR(500) NULL,
    DEL_DATE             DATETIME NULL,
    DEL_USERID           INT NULL,
    DEMIRBASLAR          NVARCHAR(MAX) NULL,
    DURUMU               NVARCHAR(500) NULL,
    EDIT_DATE            DATETIME NULL,
    EDIT_USERID          INT NULL,
    EMLAKKOMISYON        DECIMAL(18,4) NULL,
    FIRMAID              INT NULL,
    KAPORA               DECIMAL(18,4) NULL,
    KIRABASLANGIC        DATETIME NULL,
    KIRABITIS            DATETIME NULL,
    KIRACIADRES          NVARCHAR(500) NULL,
    KIRACIADSOYAD        NVARCHAR(500) NULL,
    KIRACIID             INT NULL,
    KIRACITCNO           NVARCHAR(500) NULL,
    KIRACITELEFON        NVARCHAR(500) NULL,
    KIRADOVIZ            NVARCHAR(500) NULL,
    KIRALANAN            NVARCHAR(500) NULL,
    KULLANIMAMACI        NVARCHAR(500) NULL,
    KVADRES              NVARCHAR(500) NULL,
    KVADSOYAD            NVARCHAR(500) NULL,
    KVID                 INT NULL,
    KVTCNO               NVARCHAR(500) NULL,
    KVTELEFON            NVARCHAR(500) NULL,
    MAHALLE              NVARCHAR(500) NULL,
    ODEMESEKLI           NVARCHAR(500) NULL,
    PROJEID              INT NULL,
    SIL                  INT NULL CONSTRAINT DF_EMLAKKIRALAMA_SIL DEFAULT (0),
    SOZLESMEDURUMU       NVARCHAR(500) NULL,
    SUBEID               INT NULL,
    SUREAY               INT NULL,
    TAPUDAIRESI          NVARCHAR(500) NULL,
    TARIH                DATETIME NULL,
    YILLIKKIRABEDELI     DECIMAL(18,4) NULL
);
GO
IF OBJECT_ID(N'dbo.EMLAKKIRATAKSIT', N'U') IS NULL
CREATE TABLE dbo.EMLAKKIRATAKSIT (
    EMLAKKIRATAKSITID    INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_EMLAKKIRATAKSIT PRIMARY KEY,
    ACIKLAMA             NVARCHAR(500) NULL,
    DOVIZ                NVARCHAR(500) NULL,
    EMLAKKIRALAMAID      INT NULL,
    ODEMETURU            NVARCHAR(500) NULL,
    ODENDI               BIT NULL,
    ODENENTUTAR          DECIMAL(18,4) NULL,
    ONCEHATIRLAT         INT NULL,
    SMSGITTI             BIT NULL,
    TARIH                DATETIME NULL,
    TUTAR                DECIMAL(18,4) NULL
);
GO
IF OBJECT_ID(N'dbo.EMLAKGORUSMELER', N'U') IS NULL
CREATE TABLE dbo.EMLAKGORUSMELER (
    EMLAKGORUSMELERID    INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_EMLAKGORUSMELER PRIMARY KEY,
    ADD_DATE             DATETIME NULL,
    ADD_USERID           INT NULL,
    ARAYANMUSTERI        NVARCHAR(500) NULL,
    ARAYANMUSTERIID      INT NULL,
    DAIRE                NVARCHAR(500) NULL,
    DAIREID              INT NULL,
    DEL_DATE             DATETIME NULL,
    DEL_USERID           INT NULL,
    DOVIZ                NVARCHAR(500) NULL,
    EDIT_DATE            DATETIME NULL,
    EDIT_USERID          INT NULL,
    EMAIL                NVARCHAR(500) NULL,
    EMLAKCINOTU          NVARCHAR(MAX) NULL,
    FIRMAID              INT NULL,
    GENELNOT             NVARCHAR(MAX) NULL,
    ILGILIEMLAKCIID      INT NULL,
    ILGILIEMLKACI        NVARCHAR(500) NULL,
    ILGILIPERSONEL       NVARCHAR(500) NULL,
    ILGILIPERSONELID     INT NULL,
    INDIRIMYUZDE         DECIMAL(18,4) NULL,
    KOMISYONORAN         DECIMAL(18,4) NULL,
    KOMISYONTUTAR        DECIMAL(18,4) NULL,
    KONAKLAMAVARMI       BIT NULL,
    LISTEFIYATI          DECIMAL(18,4) NULL,
    MUSTERINOTU          NVARCHAR(MAX) NULL,
    NETTOPLAM            DECIMAL(18,4) NULL,
    PROJEID              INT NULL,
    SAAT                 TIME NULL,
    SEHIR                NVARCHAR(500) NULL,
    SIL                  INT NULL CONSTRAINT DF_EMLAKGORUSMELER_SIL DEFAULT (0),
    SUBEID               INT NULL,
    TARIH                DATETIME NULL,
    TELEFON              NVARCHAR(500) NULL,
    TRANSFERVARMI        BIT NULL,
    ULKE                 NVARCHAR(500) NULL,
    VIPMUSTERI           BIT NULL
);
GO
IF OBJECT_ID(N'dbo.EMLAKTIP', N'U') IS NULL
CREATE TABLE dbo.EMLAKTIP (
    EMLAKTIPID           INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_EMLAKTIP PRIMARY KEY,
    ACIKLAMA             NVARCHAR(500) NULL,
    ADD_DATE             DATETIME NULL,
    ADD_USERID           INT NULL,
    ADOVIZ               NVARCHAR(500) NULL,
    AIDAT                DECIMAL(18,4) NULL,
    DEL_DATE             DATETIME NULL,
    DEL_USERID           INT NULL,
    EDIT_DATE            DATETIME NULL,
    EDIT_USERID          INT NULL,
    EMLAKTURU            NVARCHAR(500) NULL,
    FIRMAID              INT NULL,
    SIL                  INT NULL CONSTRAINT DF_EMLAKTIP_SIL DEFAULT (0),
    SUBEID               INT NULL
);
GO
IF OBJECT_ID(N'dbo.PROJEEMLAKTIP', N'U') IS NULL
CREATE TABLE dbo.PROJEEMLAKTIP (
    PROJEEMLAKTIPID      INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_PROJEEMLAKTIP PRIMARY KEY,
    ADD_DATE             DATETIME NULL,
    ADD_USERID           INT NULL,
    AIDAT                DECIMAL(18,4) NULL,
    DEL_DATE             DATETIME NULL,
    DEL_USERID           INT NULL,
    DVZ                  NVARCHAR(500) NULL,
    EDIT_DATE            DATETIME NULL,
    EDIT_USERID          INT NULL,
    EMLAKTIPID           INT NULL,
    FIRMAID              INT NULL,
    ISLEMGRUPID          INT NULL,
    PROJEID              INT NULL,
    SIL                  INT NULL CONSTRAINT DF_PROJEEMLAKTIP_SIL DEFAULT (0),
    SUBEID               INT NULL
);
GO
IF OBJECT_ID(N'dbo.PROJEBLOK', N'U') IS NULL
CREATE TABLE dbo.PROJEBLOK (
    PROJEBLOKID          INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_PROJEBLOK PRIMARY KEY,
    ACIKLAMA             NVARCHAR(500) NULL,
    ADD_DATE             DATETIME NULL,
    ADD_USERID           INT NULL,
    BLOKADI              NVARCHAR(500) NULL,
    DAIRESAYISI          INT NULL,
    DEL_DATE             DATETIME NULL,
    DEL_USERID           INT NULL,
    EDIT_DATE            DATETIME NULL,
    EDIT_USERID          INT NULL,
    FIRMAID              INT NULL,
    KATSAYISI            INT NULL,
    PROJEID              INT NULL,
    SIL                  INT NULL CONSTRAINT DF_PROJEBLOK_SIL DEFAULT (0),
    SUBEID               INT NULL
);
GO
IF OBJECT_ID(N'dbo.SATISTEMSILCI', N'U') IS NULL
CREATE TABLE dbo.SATISTEMSILCI (
    SATISTEMSILCIID      INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_SATISTEMSILCI PRIMARY KEY,
    FIRMAID              INT NULL,
    SUBEID               INT NULL,
    ADSOYAD              NVARCHAR(50) NULL,
    TEL                  NVARCHAR(30) NULL,
    EMAIL                NVARCHAR(50) NULL,
    GOREV                NVARCHAR(30) NULL,
    ADRES                NVARCHAR(150) NULL,
    KOMORANI             DECIMAL(18,4) NULL,
    TIPI                 NVARCHAR(10) NULL,
    SIL                  INT NULL CONSTRAINT DF_SATISTEMSILCI_SIL DEFAULT (0),
    ADD_DATE             DATETIME NULL,
    ADD_USERID           INT NULL,
    EDIT_DATE            DATETIME NULL,
    EDIT_USERID          INT NULL,
    DEL_DATE             DATETIME NULL,
    DEL_USERID           INT NULL
);
GO
IF OBJECT_ID(N'dbo.EMLAKDOSYA', N'U') IS NULL
CREATE TABLE dbo.EMLAKDOSYA (
    EMLAKDOSYAID         INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_EMLAKDOSYA PRIMARY KEY,
    EMLAKSATISID         INT NULL,
    EKLEMEZAMANI         DATETIME NULL,
    DOSYAADI             NVARCHAR(250) NULL,
    TURU                 NVARCHAR(20) NULL,
    DOSYA                VARBINARY(MAX) NULL
);
GO
IF OBJECT_ID(N'dbo.EMLAKKIRADOSYA', N'U') IS NULL
CREATE TABLE dbo.EMLAKKIRADOSYA (
    EMLAKKIRADOSYAID     INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_EMLAKKIRADOSYA PRIMARY KEY,
    EMLAKKIRALAMAID      INT NULL,
    EKLEMEZAMANI         DATETIME NULL,
    DOSYAADI             NVARCHAR(250) NULL,
    TURU                 NVARCHAR(20) NULL,
    DOSYA                VARBINARY(MAX) NULL
);
GO

-- İnşaat Proje (src/InsaatProje): sözleşme, bölümleri, bölüm iş satırları, bölüm ve iş tanımları.
IF OBJECT_ID(N'dbo.PROJESOZLESME', N'U') IS NULL
CREATE TABLE dbo.PROJESOZLESME (
    SOZLESMEID           INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_PROJESOZLESME PRIMARY KEY,
    ADD_DATE             DATETIME NULL,
    ADD_USERID           INT NULL,
    ANLASMATUTARI        DECIMAL(18,4) NULL,
    DEL_DATE             DATETIME NULL,
    DEL_USERID           INT NULL,
    DOVIZ                NVARCHAR(500) NULL,
    EDIT_DATE            DATETIME NULL,
    EDIT_USERID          INT NULL,
    FIRMAID              INT NULL,
    ISIUSTLENENHESAPID   INT NULL,
    ISIVERENHESAPID      INT NULL,
    NOTLAR               NVARCHAR(MAX) NULL,
    SIL                  INT NULL CONSTRAINT DF_PROJESOZLESME_SIL DEFAULT (0),
    SOZLESMENO           NVARCHAR(500) NULL,
    TESLIMTARIHI         DATETIME NULL,
    SUBEID               INT NULL
);
GO
IF OBJECT_ID(N'dbo.PROJESOZLESME_BOLUM', N'U') IS NULL
CREATE TABLE dbo.PROJESOZLESME_BOLUM (
    BOLUMID              INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_PROJESOZLESME_BOLUM PRIMARY KEY,
    ADD_DATE             DATETIME NULL,
    ADD_USERID           INT NULL,
    BASLAMATARIHI        DATETIME NULL,
    BOLUMTANIMID         INT NULL,
    CEKID                INT NULL,
    DEL_DATE             DATETIME NULL,
    DEL_USERID           INT NULL,
    EDIT_DATE            DATETIME NULL,
    EDIT_USERID          INT NULL,
    FIRMAID              INT NULL,
    HEDEFHESAPID         INT NULL,
    MUHFISID             INT NULL,
    ODEMETARIHI          DATETIME NULL,
    ODEMETURU            INT NULL,
    ODEMETUTARI          DECIMAL(18,4) NULL,
    ODENECEKORAN         DECIMAL(18,4) NULL,
    ODENECEKTUTAR        DECIMAL(18,4) NULL,
    SIL                  INT NULL CONSTRAINT DF_PROJESOZLESME_BOLUM_SIL DEFAULT (0),
    SIRA                 INT NULL,
    SOZLESMEID           INT NULL,
    SUBEID               INT NULL
);
GO
IF OBJECT_ID(N'dbo.PROJESOZLESMEBOLUM_DETAY', N'U') IS NULL
CREATE TABLE dbo.PROJESOZLESMEBOLUM_DETAY (
    DETAYID              INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_PROJESOZLESMEBOLUM_DETAY PRIMARY KEY,
    ADD_DATE             DATETIME NULL,
    ADD_USERID           INT NULL,
    BASLAMATARIHI        DATETIME NULL,
    BOLUMID              INT NULL,
    DEL_DATE             DATETIME NULL,
    DEL_USERID           INT NULL,
    DURUM                INT NULL,
    EDIT_DATE            DATETIME NULL,
    EDIT_USERID          INT NULL,
    FIRMAID              INT NULL,
    ISTANIMID            INT NULL,
    ORAN                 DECIMAL(18,4) NULL,
    SIL                  INT NULL CONSTRAINT DF_PROJESOZLESMEBOLUM_DETAY_SIL DEFAULT (0),
    SIRA                 INT NULL,
    TUTAR                DECIMAL(18,4) NULL,
    SUBEID               INT NULL
);
GO
IF OBJECT_ID(N'dbo.PROJEBOLUMTANIM', N'U') IS NULL
CREATE TABLE dbo.PROJEBOLUMTANIM (
    TANIMID              INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_PROJEBOLUMTANIM PRIMARY KEY,
    ADD_DATE             DATETIME NULL,
    ADD_USERID           INT NULL,
    ADI                  NVARCHAR(500) NULL,
    DEL_DATE             DATETIME NULL,
    DEL_USERID           INT NULL,
    EDIT_DATE            DATETIME NULL,
    EDIT_USERID          INT NULL,
    FIRMAID              INT NULL,
    SIL                  INT NULL CONSTRAINT DF_PROJEBOLUMTANIM_SIL DEFAULT (0),
    SIRA                 INT NULL,
    SUBEID               INT NULL
);
GO
IF OBJECT_ID(N'dbo.PROJEISTANIM', N'U') IS NULL
CREATE TABLE dbo.PROJEISTANIM (
    TANIMID              INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_PROJEISTANIM PRIMARY KEY,
    ADD_DATE             DATETIME NULL,
    ADD_USERID           INT NULL,
    ADI                  NVARCHAR(500) NULL,
    DEL_DATE             DATETIME NULL,
    DEL_USERID           INT NULL,
    EDIT_DATE            DATETIME NULL,
    EDIT_USERID          INT NULL,
    FIRMAID              INT NULL,
    SIL                  INT NULL CONSTRAINT DF_PROJEISTANIM_SIL DEFAULT (0),
    SIRA                 INT NULL,
    SUBEID               INT NULL
);
GO

-- Teknik Servis (src/TeknikServis, Servis*/Sozlesme* ekranları): servis formu + parça/işçilik, durumlar, görevliler, hizmet sözleşmesi + aylık dönemleri.
IF OBJECT_ID(N'dbo.SERVISFORM', N'U') IS NULL
CREATE TABLE dbo.SERVISFORM (
    SERVISFORMID         INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_SERVISFORM PRIMARY KEY,
    ADD_DATE             DATETIME NULL,
    ADD_USERID           INT NULL,
    ADRES                NVARCHAR(500) NULL,
    BITISSAAT            TIME NULL,
    BITISTARIH           DATETIME NULL,
    CARIID               INT NULL,
    CEPTEL               NVARCHAR(500) NULL,
    DEL_DATE             DATETIME NULL,
    DEL_USERID           INT NULL,
    DURUMID              INT NULL,
    EDIT_DATE            DATETIME NULL,
    EDIT_USERID          INT NULL,
    EKCIHAZBILGI         NVARCHAR(500) NULL,
    EMAIL                NVARCHAR(500) NULL,
    FATID                INT NULL,
    FATUUID              UNIQUEIDENTIFIER NULL,
    FIRMAID              INT NULL,
    FIRMAYETKILI         NVARCHAR(500) NULL,
    FORMNO               NVARCHAR(500) NULL,
    INDIRIM              DECIMAL(18,4) NULL,
    ISIBASLATANUSERID    INT NULL,
    ISIBITIRENUSERID     INT NULL,
    KM                   INT NULL,
    MARKA                NVARCHAR(500) NULL,
    MODEL                NVARCHAR(500) NULL,
    MOTORNO              NVARCHAR(500) NULL,
    MUSTERITALEBI        NVARCHAR(MAX) NULL,
    NETTOPLAM            DECIMAL(18,4) NULL,
    PLAKANO              NVARCHAR(500) NULL,
    PLANLAMATARIH        DATETIME NULL,
    PLANSAAT             TIME NULL,
    RENK                 NVARCHAR(500) NULL,
    RENKKODU             NVARCHAR(500) NULL,
    SAAT                 TIME NULL,
    SASINO               NVARCHAR(500) NULL,
    SERINO               NVARCHAR(500) NULL,
    SERVISDURUMID        INT NULL,
    SERVISGOREVLIID      INT NULL,
    SIL                  INT NULL CONSTRAINT DF_SERVISFORM_SIL DEFAULT (0),
    SUBEID               INT NULL,
    TARIH                DATETIME NULL,
    TESLIMALAN           NVARCHAR(500) NULL,
    TESLIMEDEN           NVARCHAR(500) NULL,
    TESPITEDILENARIZA    NVARCHAR(MAX) NULL,
    TOPLAM               DECIMAL(18,4) NULL,
    UNVANI               NVARCHAR(500) NULL,
    VD                   NVARCHAR(500) NULL,
    VDNO                 NVARCHAR(500) NULL,
    YAPILANISLEMLER      NVARCHAR(MAX) NULL
);
GO
IF OBJECT_ID(N'dbo.SERVISPARCA', N'U') IS NULL
CREATE TABLE dbo.SERVISPARCA (
    SERVISPARCAID        INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_SERVISPARCA PRIMARY KEY,
    ACIKLAMA             NVARCHAR(500) NULL,
    BARKOD               NVARCHAR(500) NULL,
    BFIYAT               DECIMAL(18,4) NULL,
    BIRIM                NVARCHAR(500) NULL,
    INDT                 DECIMAL(18,4) NULL,
    INDY                 DECIMAL(18,4) NULL,
    KDV                  DECIMAL(18,4) NULL,
    KDVDAHIL             BIT NULL,
    MIKTAR               DECIMAL(18,4) NULL,
    SERVISFORMID         INT NULL,
    STOKID               INT NULL,
    TOPLAM               DECIMAL(18,4) NULL
);
GO
IF OBJECT_ID(N'dbo.SERVISDURUM', N'U') IS NULL
CREATE TABLE dbo.SERVISDURUM (
    SERVISDURUMID        INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_SERVISDURUM PRIMARY KEY,
    ADD_DATE             DATETIME NULL,
    ADD_USERID           INT NULL,
    DEL_DATE             DATETIME NULL,
    DEL_USERID           INT NULL,
    EDIT_DATE            DATETIME NULL,
    EDIT_USERID          INT NULL,
    FIRMAID              INT NULL,
    MAILGIDER            BIT NULL,
    RENKKODU             NVARCHAR(500) NULL,
    SERVISDURUMU         NVARCHAR(500) NULL,
    SIL                  INT NULL CONSTRAINT DF_SERVISDURUM_SIL DEFAULT (0),
    SIRA                 INT NULL,
    SMSGIDER             BIT NULL,
    SMSMAILSABLON        NVARCHAR(MAX) NULL,
    SUBEID               INT NULL
);
GO
IF OBJECT_ID(N'dbo.SERVISGOREVLI', N'U') IS NULL
CREATE TABLE dbo.SERVISGOREVLI (
    SERVISGOREVLIID      INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_SERVISGOREVLI PRIMARY KEY,
    ACIKLAMALAR          NVARCHAR(MAX) NULL,
    ADD_DATE             DATETIME NULL,
    ADD_USERID           INT NULL,
    ADRESI               NVARCHAR(500) NULL,
    ADSOYAD              NVARCHAR(500) NULL,
    DEL_DATE             DATETIME NULL,
    DEL_USERID           INT NULL,
    EDIT_DATE            DATETIME NULL,
    EDIT_USERID          INT NULL,
    FIRMAID              INT NULL,
    GOREVI               NVARCHAR(500) NULL,
    ISEGIRIS             DATETIME NULL,
    ISTENAYRILIS         DATETIME NULL,
    MAAS                 DECIMAL(18,4) NULL,
    PRIMORAN             DECIMAL(18,4) NULL,
    SIL                  INT NULL CONSTRAINT DF_SERVISGOREVLI_SIL DEFAULT (0),
    SUBEID               INT NULL,
    TELEFON              NVARCHAR(500) NULL,
    TELEFON2             NVARCHAR(500) NULL
);
GO
IF OBJECT_ID(N'dbo.SOZLESME', N'U') IS NULL
CREATE TABLE dbo.SOZLESME (
    SOZLESMEID           INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_SOZLESME PRIMARY KEY,
    ACIKLAMA             NVARCHAR(500) NULL,
    ADD_DATE             DATETIME NULL,
    ADD_USERID           INT NULL,
    AY                   INT NULL,
    AYLIKTUTAR           DECIMAL(18,4) NULL,
    BITISTARIHI          DATETIME NULL,
    DEL_DATE             DATETIME NULL,
    DEL_USERID           INT NULL,
    DIGERBEDEL           DECIMAL(18,4) NULL,
    DIGERHESAPID         INT NULL,
    DIGERSTOKID          INT NULL,
    DONANIMBEDELI        DECIMAL(18,4) NULL,
    DONANIMHESAPID       INT NULL,
    DONANIMSTOKID        INT NULL,
    DOVIZ                NVARCHAR(500) NULL,
    EDIT_DATE            DATETIME NULL,
    EDIT_USERID          INT NULL,
    FIRMAID              INT NULL,
    FISTURID             INT NULL,
    HESAPID              INT NULL,
    ILKFTARIHI           DATETIME NULL,
    KDVDAHILMI           BIT NULL,
    KUR                  DECIMAL(18,4) NULL,
    SIL                  INT NULL CONSTRAINT DF_SOZLESME_SIL DEFAULT (0),
    SOZLESMETARIHI       DATETIME NULL,
    SUBEID               INT NULL,
    TOPLAMTUTAR          DECIMAL(18,4) NULL,
    YAZILIMBEDELI        DECIMAL(18,4) NULL,
    YAZILIMHESAPID       INT NULL,
    YAZILIMSTOKID        INT NULL
);
GO
IF OBJECT_ID(N'dbo.SOZLESMEDETAY', N'U') IS NULL
CREATE TABLE dbo.SOZLESMEDETAY (
    SOZLESMEDETAYID      INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_SOZLESMEDETAY PRIMARY KEY,
    AY                   INT NULL,
    DIGERBEDELI          DECIMAL(18,4) NULL,
    DONANIMBEDELI        DECIMAL(18,4) NULL,
    FATID                INT NULL,
    FTACIKLAMA           NVARCHAR(500) NULL,
    FTARIH               DATETIME NULL,
    FTKESILDI            BIT NULL,
    SOZLESMEID           INT NULL,
    YAZILIMBEDELI        DECIMAL(18,4) NULL,
    YIL                  INT NULL
);
GO

-- Üretim (src/Satis/UretimServis.cs): reçete ve reçete satırları (üretim fişi DEPOFIS/DEPOFISISL üzerindedir).
IF OBJECT_ID(N'dbo.URETIMRECETE', N'U') IS NULL
CREATE TABLE dbo.URETIMRECETE (
    URETIMRECETEID       INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_URETIMRECETE PRIMARY KEY,
    ACIKLAMA             NVARCHAR(500) NULL,
    ADD_DATE             DATETIME NULL,
    ADD_USERID           INT NULL,
    CARPAN               DECIMAL(18,4) NULL,
    DEL_DATE             DATETIME NULL,
    DEL_USERID           INT NULL,
    EDIT_DATE            DATETIME NULL,
    EDIT_USERID          INT NULL,
    FIRMAID              INT NULL,
    RECETEADI            NVARCHAR(500) NULL,
    RECETEMALIYETI       DECIMAL(18,4) NULL,
    SIL                  INT NULL CONSTRAINT DF_URETIMRECETE_SIL DEFAULT (0),
    STOKID               INT NULL,
    SUBEID               INT NULL,
    TARIH                NVARCHAR(10) NULL
);
GO
IF OBJECT_ID(N'dbo.RECETEDETAY', N'U') IS NULL
CREATE TABLE dbo.RECETEDETAY (
    RECETEDETAYID        INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_RECETEDETAY PRIMARY KEY,
    BIRIM                NVARCHAR(500) NULL,
    BIRIMMALIYET         DECIMAL(18,4) NULL,
    DOVIZ                NVARCHAR(500) NULL,
    FIRE                 DECIMAL(18,4) NULL,
    FIREMALIYET          DECIMAL(18,4) NULL,
    FIREY                DECIMAL(18,4) NULL,
    KODU                 NVARCHAR(500) NULL,
    KUR                  DECIMAL(18,4) NULL,
    MIKTAR               DECIMAL(18,4) NULL,
    RECETEMALIYET        DECIMAL(18,4) NULL,
    STOKID               INT NULL,
    URETIMRECETEID       INT NULL
);
GO

-- Hatırlatmalar (src/Hatirlatma).
IF OBJECT_ID(N'dbo.HATIRLATMA', N'U') IS NULL
CREATE TABLE dbo.HATIRLATMA (
    HATIRLATMAID         INT IDENTITY(1,1) NOT NULL CONSTRAINT PK_HATIRLATMA PRIMARY KEY,
    ACIKLAMA             NVARCHAR(500) NULL,
    ADD_DATE             DATETIME NULL,
    ADD_USERID           INT NULL,
    BASLIK               NVARCHAR(500) NULL,
    BITIS                DATETIME NULL,
    DEL_DATE             DATETIME NULL,
    DEL_USERID           INT NULL,
    EDIT_DATE            DATETIME NULL,
    EDIT_USERID          INT NULL,
    FIRMAID              INT NULL,
    KAYNAKID             INT NULL,
    KAYNAKMODUL          NVARCHAR(500) NULL,
    SIL                  INT NULL CONSTRAINT DF_HATIRLATMA_SIL DEFAULT (0),
    SUBEID               INT NULL,
    TAMAMLANDI           BIT NULL,
    TARIH                DATETIME NULL,
    TUTAR                DECIMAL(18,4) NULL
);
GO

-- Muhasebe fişi satırları ve emlak durum raporu.
-- Tur rezervasyonunun muhasebe fişi satırları: TurRezervasyonServis.MuhasebeFisiUret okur
-- (HESAPID, ACIKLAMA, DOVIZKODU, DOVIZKURU, BORC, ALACAK, DBORC, DALACAK).
CREATE OR ALTER PROCEDURE dbo.PRL_REZMUHFIS
    @REZID INT
AS
BEGIN
    SET NOCOUNT ON;
    -- Tour sale voucher lines: the agency's ledger account is debited and the programme's income
    -- account credited with the booking's total (TL and currency). Nothing is returned when the
    -- agency does not post to its ledger (CARIISLE), an account is missing or the total is zero.
    SELECT A.HESAPID, N'Tur Satis ' + ISNULL(R.ENO,'') + N' ' + ISNULL(R.MISAFIRADI,'') ACIKLAMA,
           ISNULL(NULLIF(R.DOVIZKODU,''),'TL') DOVIZKODU, ISNULL(NULLIF(R.DOVIZKURU,0),1) DOVIZKURU,
           ISNULL(R.TLTUTAR,0) BORC, CAST(0 AS DECIMAL(18,4)) ALACAK,
           ISNULL(R.TOPLAMUCRET,0) DBORC, CAST(0 AS DECIMAL(18,4)) DALACAK
      FROM T_TURREZ R
      JOIN T_ACENTALAR A ON A.ACENTALARID=R.ACENTAID
      JOIN T_PROGRAMLAR P ON P.PROGRAMID=R.PROGRAMID
     WHERE R.REZERVASYONID=@REZID AND ISNULL(A.CARIISLE,0)=1 AND ISNULL(A.HESAPID,0)>0
       AND ISNULL(P.GELIRHESAPID,0)>0 AND ISNULL(R.TLTUTAR,0)>0
    UNION ALL
    SELECT P.GELIRHESAPID, N'Tur Satis ' + ISNULL(R.ENO,'') + N' ' + ISNULL(R.MISAFIRADI,''),
           ISNULL(NULLIF(R.DOVIZKODU,''),'TL'), ISNULL(NULLIF(R.DOVIZKURU,0),1),
           CAST(0 AS DECIMAL(18,4)), ISNULL(R.TLTUTAR,0),
           CAST(0 AS DECIMAL(18,4)), ISNULL(R.TOPLAMUCRET,0)
      FROM T_TURREZ R
      JOIN T_ACENTALAR A ON A.ACENTALARID=R.ACENTAID
      JOIN T_PROGRAMLAR P ON P.PROGRAMID=R.PROGRAMID
     WHERE R.REZERVASYONID=@REZID AND ISNULL(A.CARIISLE,0)=1 AND ISNULL(A.HESAPID,0)>0
       AND ISNULL(P.GELIRHESAPID,0)>0 AND ISNULL(R.TLTUTAR,0)>0;
END
GO
-- Emlak satışının muhasebe fişi satırları: EmlakServis.MuhasebeyeEntegreEt okur; borç/alacak
-- farkını çağıran DENGEHESABI satırıyla kapatır.
CREATE OR ALTER PROCEDURE dbo.PRL_EMLAKSATIS_HESAPISL2
    @EMLAKSATISID INT,
    @KENDIMIZIN INT
AS
BEGIN
    SET NOCOUNT ON;
    -- Real-estate sale voucher lines: each instalment debits the buyer (due date = instalment date);
    -- the total is credited to the sales/income account for our own property, otherwise to the
    -- property seller less the commission, and the commission to the income account.
    SELECT S.ALICIHESAPID HESAPID, S.ALICIALTCARIID ALTCARIID, S.ISLEMGRUPID1, CAST(NULL AS INT) MASMERID,
           T.TARIH VADE, ISNULL(NULLIF(T.ACIKLAMA,''), ISNULL(T.TUR,'')) ACIKLAMA,
           ROUND(ISNULL(T.TUTAR,0) * COALESCE(NULLIF(T.KUR,0), NULLIF(S.KUR,0), 1), 2) BORC, CAST(0 AS DECIMAL(18,4)) ALACAK,
           ISNULL(T.TUTAR,0) DBORC, CAST(0 AS DECIMAL(18,4)) DALACAK,
           COALESCE(NULLIF(T.KUR,0), NULLIF(S.KUR,0), 1) MBDOVIZSATIS, ISNULL(NULLIF(T.DOVIZ,''),'TL') DOVIZ, S.PROJEID, S.DAIREID
      FROM EMLAKSATIS S
      JOIN EMLAKTAKSIT T ON T.EMLAKSATISID=S.EMLAKSATISID
     WHERE S.EMLAKSATISID=@EMLAKSATISID
    UNION ALL
    SELECT CASE WHEN @KENDIMIZIN=1 THEN S.EMLAKFIRMAHESAPID ELSE S.MULKSATICIHESAPID END,
           CASE WHEN @KENDIMIZIN=1 THEN CAST(NULL AS INT) ELSE S.MULKSATICIALTCARIID END,
           S.ISLEMGRUPID1, CAST(NULL AS INT), S.TARIH, ISNULL(S.DAIRELER,'') + N' Satis',
           CAST(0 AS DECIMAL(18,4)),
           X.TL - CASE WHEN @KENDIMIZIN=1 THEN 0 ELSE ROUND(ISNULL(S.KOMISYONTUTAR,0) * ISNULL(NULLIF(S.KUR,0),1), 2) END,
           CAST(0 AS DECIMAL(18,4)),
           X.DVZ - CASE WHEN @KENDIMIZIN=1 THEN 0 ELSE ISNULL(S.KOMISYONTUTAR,0) END,
           ISNULL(NULLIF(S.KUR,0),1), ISNULL(NULLIF(S.DOVIZ,''),'TL'), S.PROJEID, S.DAIREID
      FROM EMLAKSATIS S
      JOIN (SELECT T.EMLAKSATISID, SUM(ROUND(ISNULL(T.TUTAR,0) * COALESCE(NULLIF(T.KUR,0), NULLIF(S2.KUR,0), 1), 2)) TL, SUM(ISNULL(T.TUTAR,0)) DVZ
              FROM EMLAKTAKSIT T JOIN EMLAKSATIS S2 ON S2.EMLAKSATISID=T.EMLAKSATISID
             WHERE T.EMLAKSATISID=@EMLAKSATISID GROUP BY T.EMLAKSATISID) X ON X.EMLAKSATISID=S.EMLAKSATISID
     WHERE S.EMLAKSATISID=@EMLAKSATISID
    UNION ALL
    SELECT S.EMLAKFIRMAHESAPID, CAST(NULL AS INT), S.ISLEMGRUPID1, CAST(NULL AS INT), S.TARIH,
           ISNULL(S.DAIRELER,'') + N' Komisyon',
           CAST(0 AS DECIMAL(18,4)), ROUND(ISNULL(S.KOMISYONTUTAR,0) * ISNULL(NULLIF(S.KUR,0),1), 2),
           CAST(0 AS DECIMAL(18,4)), ISNULL(S.KOMISYONTUTAR,0),
           ISNULL(NULLIF(S.KUR,0),1), ISNULL(NULLIF(S.DOVIZ,''),'TL'), S.PROJEID, S.DAIREID
      FROM EMLAKSATIS S
     WHERE S.EMLAKSATISID=@EMLAKSATISID AND @KENDIMIZIN<>1 AND ISNULL(S.KOMISYONTUTAR,0)>0;
END
GO
-- Emlak durum analizi (EmlakServis.DurumRaporu): proje başına satış, taksit, tahsilat, komisyon ve
-- daire sayıları.
CREATE OR ALTER PROCEDURE dbo.PRL_EMLAKDURUM_RAPOR
    @DOVIZ NVARCHAR(5),
    @TARIH NVARCHAR(10),
    @TARIH2 NVARCHAR(10),
    @FIRMAID NVARCHAR(10),
    @KOMHESABI NVARCHAR(20),
    @RAPORDOVIZI NVARCHAR(5),
    @PARAMETRE NVARCHAR(100)
AS
BEGIN
    SET NOCOUNT ON;
    -- Per project: sales of the period (list, net, commission), the buyers' instalments and the
    -- paid part, commission payments posted to accounts under @KOMHESABI, and flat counts.
    -- With @RAPORDOVIZI='EVET' amounts stay in each sale's currency; otherwise they are taken in TL
    -- (amount x rate), or, when @DOVIZ names a currency other than TL, only sales in that currency.
    SELECT P.GRUPID PROJEID, ISNULL(P.GRUPADI,'') GRUPADI,
           ISNULL(SUM(S.LISTE),0) LISTEFIYATI, ISNULL(SUM(S.NETF),0) NETFIYAT, ISNULL(SUM(S.KOM),0) KOMISYON,
           ISNULL((SELECT SUM(ISNULL(I.BORC,0)) FROM MUH_HESAPISL I
                     JOIN MUH_FIS F ON F.FISID=I.FISID
                     JOIN MUH_HESAP H ON H.HESAPID=I.HESAPID
                    WHERE I.PROJEID=P.GRUPID AND ISNULL(F.SIL,0)=0 AND @KOMHESABI<>''
                      AND H.KODU LIKE @KOMHESABI + '%' AND F.TARIH>=CAST(@TARIH AS DATETIME) AND F.TARIH<DATEADD(DAY,1,CAST(@TARIH2 AS DATETIME))),0) KOMODEMELERI,
           ISNULL(SUM(S.BORC),0) ALICIBORC, ISNULL(SUM(S.TAHSIL),0) TAHSILAT,
           (SELECT COUNT(*) FROM MUH_GRUP D WHERE D.TIPID=8 AND D.ANAGRUPID=P.GRUPID AND ISNULL(D.SIL,0)=0) TOPLAMDAIRE,
           (SELECT COUNT(*) FROM MUH_GRUP D WHERE D.TIPID=8 AND D.ANAGRUPID=P.GRUPID AND ISNULL(D.SIL,0)=0 AND D.DURUM='SATILDI') SATILAN,
           (SELECT COUNT(*) FROM MUH_GRUP D WHERE D.TIPID=8 AND D.ANAGRUPID=P.GRUPID AND ISNULL(D.SIL,0)=0 AND ISNULL(D.DURUM,'')<>'SATILDI') KALAN
      FROM MUH_GRUP P
      LEFT JOIN (SELECT X.PROJEID,
                        ISNULL(X.LISTEFIYATI,0) * CASE WHEN @RAPORDOVIZI='EVET' OR @DOVIZ NOT IN ('','TL') THEN 1 ELSE ISNULL(NULLIF(X.KUR,0),1) END LISTE,
                        ISNULL(X.REELFIYAT,0) * CASE WHEN @RAPORDOVIZI='EVET' OR @DOVIZ NOT IN ('','TL') THEN 1 ELSE ISNULL(NULLIF(X.KUR,0),1) END NETF,
                        ISNULL(X.KOMISYONTUTAR,0) * CASE WHEN @RAPORDOVIZI='EVET' OR @DOVIZ NOT IN ('','TL') THEN 1 ELSE ISNULL(NULLIF(X.KUR,0),1) END KOM,
                        ISNULL((SELECT SUM(ISNULL(T.TUTAR,0) * CASE WHEN @RAPORDOVIZI='EVET' OR @DOVIZ NOT IN ('','TL') THEN 1 ELSE COALESCE(NULLIF(T.KUR,0), NULLIF(X.KUR,0), 1) END)
                                  FROM EMLAKTAKSIT T WHERE T.EMLAKSATISID=X.EMLAKSATISID),0) BORC,
                        ISNULL((SELECT SUM(ISNULL(T.TUTAR,0) * CASE WHEN @RAPORDOVIZI='EVET' OR @DOVIZ NOT IN ('','TL') THEN 1 ELSE COALESCE(NULLIF(T.KUR,0), NULLIF(X.KUR,0), 1) END)
                                  FROM EMLAKTAKSIT T WHERE T.EMLAKSATISID=X.EMLAKSATISID AND ISNULL(T.ODENDI,0)=1),0) TAHSIL
                   FROM EMLAKSATIS X
                  WHERE X.FIRMAID=CAST(@FIRMAID AS INT) AND ISNULL(X.SIL,0)=0 AND X.TARIH>=CAST(@TARIH AS DATETIME) AND X.TARIH<DATEADD(DAY,1,CAST(@TARIH2 AS DATETIME))
                    AND (@RAPORDOVIZI='EVET' OR @DOVIZ IN ('','TL') OR ISNULL(X.DOVIZ,'TL')=@DOVIZ)) S ON S.PROJEID=P.GRUPID
     WHERE P.FIRMAID=CAST(@FIRMAID AS INT) AND P.TIPID=7 AND ISNULL(P.SIL,0)=0
     GROUP BY P.GRUPID, P.GRUPADI
     ORDER BY P.GRUPADI;
END
GO

-- =====================================================================================
-- muhasebe
-- Cari hesaplar ve muhasebe fişleri (MUH_HESAP, MUH_FIS, MUH_HESAPISL, MUH_GRUP), banka ekstresi,
-- çek/senet ve çek karnesi, stok kartı / grup / barkod / marka / ÖKC kısmı, depo ve sayım fişleri,
-- maliyet, faturalar ve e-fatura (FATURA, FATISL, FATURADETAY, EFATURA_FIRMA, EFATURA_LOG),
-- sipariş, teklif, mutabakat, cari stok anlaşmaları. Kolonlar çağıranlardan (CariServis, FisServis,
-- MuhasebeFisServis, FaturaServis, EfaturaServis, StokKartServis, StokFiyatServis, DepoFisServis,
-- SayimServis, MaliyetServis, CekSenetServis, BankaEkstreServis, MutabakatServis, FirmaTasiServis ...
-- ve öteki alanların STOK / MUH_HESAP / MUH_GRUP sorguları) okundukları türle çıkarıldı.
-- Cari bakiye ve ekstre FNCQ_HESAPHAREKET'ten, stok bakiyesi FNCQ_STOKHAREKET'ten okunur.
-- =====================================================================================

IF OBJECT_ID(N'dbo.MUH_HESAP', N'U') IS NULL
CREATE TABLE dbo.MUH_HESAP (
    HESAPID                INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    FIRMAID                INT NOT NULL,
    SUBEID                 INT NULL,
    HESAPTIPID             INT NULL,
    KODU                   NVARCHAR(50) NULL,
    ACIKLAMA               NVARCHAR(250) NULL,
    UNVANI                 NVARCHAR(250) NULL,
    ADRES1                 NVARCHAR(250) NULL,
    ADRES2                 NVARCHAR(250) NULL,
    PKODU                  NVARCHAR(10) NULL,
    SEHIR                  NVARCHAR(50) NULL,
    ILCE                   NVARCHAR(50) NULL,
    EMAIL                  NVARCHAR(150) NULL,
    YETKILI                NVARCHAR(100) NULL,
    VD                     NVARCHAR(100) NULL,
    VDNO                   NVARCHAR(20) NULL,
    GSM                    NVARCHAR(30) NULL,
    DOVIZ                  NVARCHAR(10) NULL,
    AKTIF                  INT NULL DEFAULT 1,
    GSFIYAT                INT NULL,
    VADEGUN                INT NULL,
    OZELKOD1               NVARCHAR(50) NULL,
    OZELKOD2               NVARCHAR(50) NULL,
    RISKLIMITI             DECIMAL(18,4) NULL,
    WEBUSER                NVARCHAR(50) NULL,
    WEBPASS                NVARCHAR(100) NULL,
    TCKIMLIKNO             NVARCHAR(11) NULL,
    TAPDK                  NVARCHAR(30) NULL,
    UCHESAP                INT NULL,
    SEVIYE                 INT NULL,
    FAALIYETICI            NVARCHAR(50) NULL,
    GRUPFIRMAHESAPID       INT NULL,
    HESAPGRUPID1           INT NULL,
    HESAPGRUPID2           INT NULL,
    BANKAID                INT NULL,
    EFATURAPK              NVARCHAR(100) NULL,
    ANLASMAOKU             INT NULL,
    SIL                    INT NULL DEFAULT 0,
    ADD_DATE               DATETIME NULL,
    ADD_USERID             INT NULL,
    EDIT_DATE              DATETIME NULL,
    EDIT_USERID            INT NULL,
    DEL_DATE               DATETIME NULL,
    DEL_USERID             INT NULL
);
GO
IF OBJECT_ID(N'dbo.MUH_FIS', N'U') IS NULL
CREATE TABLE dbo.MUH_FIS (
    FISID                  INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    FIRMAID                INT NOT NULL,
    SUBEID                 INT NULL,
    FISNO                  NVARCHAR(30) NULL,
    FISTURID               INT NULL,
    FISTURU                NVARCHAR(60) NULL,
    TARIH                  DATETIME NULL,
    VADE                   DATETIME NULL,
    FISHESAPID             INT NULL,
    FISHESAPID2            INT NULL,
    KARSIHESAPID           INT NULL,
    ALTCARIID              INT NULL,
    BELGENO                NVARCHAR(50) NULL,
    BELGEACIKLAMA          NVARCHAR(250) NULL,
    BELGETURU              NVARCHAR(50) NULL,
    ODEMEYONTEMI           NVARCHAR(50) NULL,
    ACIKLAMA               NVARCHAR(250) NULL,
    DOVIZ                  NVARCHAR(10) NULL,
    KUR                    DECIMAL(18,4) NULL,
    TOPLAM                 DECIMAL(18,4) NULL,
    DTOPLAM                DECIMAL(18,4) NULL,
    FISDURUMID             INT NULL,
    PASIF                  INT NULL,
    MASMERID               INT NULL,
    PROJEID                INT NULL,
    OZELKODID              INT NULL,
    OZELKOD1               NVARCHAR(50) NULL,
    OZELKOD4               NVARCHAR(50) NULL,
    ISLEMGRUBU1            INT NULL,
    ISLEMGRUPID1           INT NULL,
    DETAYLIENTEGRE         INT NULL,
    ENTKAYNAK              NVARCHAR(30) NULL,
    ENTKAYNAKID            INT NULL,
    FISUUID                UNIQUEIDENTIFIER NULL,
    MODULID                INT NULL,
    MODULEKRANID           INT NULL,
    SIL                    INT NULL DEFAULT 0,
    ADD_DATE               DATETIME NULL,
    ADD_USERID             INT NULL,
    EDIT_DATE              DATETIME NULL,
    EDIT_USERID            INT NULL,
    DEL_DATE               DATETIME NULL,
    DEL_USERID             INT NULL
);
GO
IF OBJECT_ID(N'dbo.MUH_HESAPISL', N'U') IS NULL
CREATE TABLE dbo.MUH_HESAPISL (
    ISLEMID                INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    CKARSIHESAPID          INT NULL,   -- HareketAktarimServis (servis)
    FISID                  INT NOT NULL,
    FISUUID                UNIQUEIDENTIFIER NULL,
    HESAPID                INT NULL,
    ALTCARIID              INT NULL,
    SUBEID                 INT NULL,
    ACIKLAMA               NVARCHAR(250) NULL,
    BELGENO                NVARCHAR(50) NULL,
    DOVIZ                  NVARCHAR(10) NULL,
    KUR                    DECIMAL(18,4) NULL,
    TUTAR                  DECIMAL(18,4) NULL,
    DTUTAR                 DECIMAL(18,4) NULL,
    BORC                   DECIMAL(18,4) NULL,
    ALACAK                 DECIMAL(18,4) NULL,
    DBORC                  DECIMAL(18,4) NULL,
    DALACAK                DECIMAL(18,4) NULL,
    MIKTAR                 DECIMAL(18,4) NULL,
    BIRIM                  NVARCHAR(20) NULL,
    BIRIMFIYAT             DECIMAL(18,4) NULL,
    VADE                   DATETIME NULL,
    MASMERID               INT NULL,
    PROJEID                INT NULL,
    OZELKODID              INT NULL,
    ISLEMGRUPID1           INT NULL,
    CEKID                  INT NULL,
    BANKAEKSTREID          INT NULL,
    BANKAEKSTREDETAYID     INT NULL,
    OZELKOD1               NVARCHAR(50) NULL,    -- BankaEkstreServis.FisleriOlustur
    OZELKOD2               NVARCHAR(50) NULL,
    BELGETURU              INT NULL,
    BELGETARIH             DATETIME NULL,
    ODEMEYONTEMI           NVARCHAR(20) NULL,
    BELGEACIKLAMA          NVARCHAR(250) NULL,
    SILINDI                INT NULL DEFAULT 0
);
GO
IF OBJECT_ID(N'dbo.MUH_GRUP', N'U') IS NULL
CREATE TABLE dbo.MUH_GRUP (
    GRUPID                 INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    FIRMAID                INT NOT NULL,
    SUBEID                 INT NULL,
    TIPID                  INT NULL,
    GRUPKODU               NVARCHAR(50) NULL,
    GRUPADI                NVARCHAR(100) NULL,
    ACIKLAMA               NVARCHAR(250) NULL,
    ANAGRUBU               NVARCHAR(100) NULL,
    ANAGRUPID              INT NULL,
    AKTIF                  INT NULL DEFAULT 1,
    SERI                   NVARCHAR(20) NULL,
    SIRANO                 INT NULL,
    PRIMORAN               DECIMAL(18,4) NULL,
    PRIMDVZ                NVARCHAR(10) NULL,
    OKCSIFRE               NVARCHAR(20) NULL,
    DURUM                  NVARCHAR(50) NULL,
    ADA                    NVARCHAR(20) NULL,
    PARSEL                 NVARCHAR(20) NULL,
    MAHALLE                NVARCHAR(100) NULL,
    SATICIHESAPID          INT NULL,
    KOMGELIRHESAPID        INT NULL,
    KOMGIDERHESAPID        INT NULL,
    STOKHESAPID            INT NULL,
    MUSTERIHESAPID         INT NULL,
    SIL                    INT NULL DEFAULT 0,
    ADD_DATE               DATETIME NULL,
    ADD_USERID             INT NULL,
    EDIT_DATE              DATETIME NULL,
    EDIT_USERID            INT NULL,
    DEL_DATE               DATETIME NULL,
    DEL_USERID             INT NULL
);
GO
IF OBJECT_ID(N'dbo.FU_MUHGRUPTIP', N'U') IS NULL
CREATE TABLE dbo.FU_MUHGRUPTIP (
    TIPID                  INT NOT NULL PRIMARY KEY,
    ACIKLAMA               NVARCHAR(100) NULL
);
GO
IF OBJECT_ID(N'dbo.MUH_HESAP_ALTCARI', N'U') IS NULL
CREATE TABLE dbo.MUH_HESAP_ALTCARI (
    ALTCARIID              INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    FIRMAID                INT NOT NULL,
    HESAPID                INT NULL,
    KODU                   NVARCHAR(50) NULL,
    UNVANI                 NVARCHAR(250) NULL,
    SIL                    INT NULL DEFAULT 0,
    ADD_DATE               DATETIME NULL,
    ADD_USERID             INT NULL,
    EDIT_DATE              DATETIME NULL,
    EDIT_USERID            INT NULL,
    DEL_DATE               DATETIME NULL,
    DEL_USERID             INT NULL
);
GO
IF OBJECT_ID(N'dbo.DOVIZ', N'U') IS NULL
CREATE TABLE dbo.DOVIZ (
    DOVIZID                INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    FIRMAID                INT NOT NULL,
    KODU                   NVARCHAR(10) NULL,
    DOVIZADI               NVARCHAR(50) NULL,
    SIL                    INT NULL DEFAULT 0
);
GO
IF OBJECT_ID(N'dbo.MUH_BANKATANIM', N'U') IS NULL
CREATE TABLE dbo.MUH_BANKATANIM (
    BANKAID                INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    FIRMAID                INT NOT NULL,
    SUBEID                 INT NULL,
    BANKAKODU              NVARCHAR(20) NULL,
    BANKAADI               NVARCHAR(100) NULL,
    BANKAUNVAN             NVARCHAR(250) NULL,
    SIL                    INT NULL DEFAULT 0,
    ADD_DATE               DATETIME NULL
);
GO
IF OBJECT_ID(N'dbo.MUH_BANKAEKSTRE', N'U') IS NULL
CREATE TABLE dbo.MUH_BANKAEKSTRE (
    ID                     INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    FIRMAID                INT NOT NULL,
    SUBEID                 INT NULL,
    HESAPID                INT NULL,
    ACIKLAMA               NVARCHAR(250) NULL,
    TARIHBAS               DATETIME NULL,
    TARIHSON               DATETIME NULL,
    MASRAF                 DECIMAL(18,4) NULL,
    ALTCARIID              INT NULL,
    OZELKOD1               NVARCHAR(50) NULL,
    OZELKOD2               NVARCHAR(50) NULL,
    DOVIZ                  NVARCHAR(10) NULL,
    SIL                    INT NULL DEFAULT 0,
    ADD_DATE               DATETIME NULL,
    ADD_USERID             INT NULL,
    EDIT_DATE              DATETIME NULL,
    EDIT_USERID            INT NULL,
    DEL_DATE               DATETIME NULL,
    DEL_USERID             INT NULL
);
GO
IF OBJECT_ID(N'dbo.MUH_BANKAEKSTRE_DETAY', N'U') IS NULL
CREATE TABLE dbo.MUH_BANKAEKSTRE_DETAY (
    ID                     INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    BANKAEKSTREID          INT NULL,
    SUBEID                 INT NULL,
    TARIH                  DATETIME NULL,
    ACIKLAMA               NVARCHAR(250) NULL,
    BELGENO                NVARCHAR(50) NULL,
    TUTAR                  DECIMAL(18,4) NULL,
    ANAHTAR                NVARCHAR(100) NULL,
    KARSIHESAPID           INT NULL,
    ALTCARIID              INT NULL,
    KUR                    DECIMAL(18,4) NULL,
    SDOVIZ                 NVARCHAR(10) NULL,
    AKTARMA                INT NULL,
    FISACIKLAMA            NVARCHAR(250) NULL,
    FISID                  INT NULL,
    FISUUID                UNIQUEIDENTIFIER NULL,
    MASMERID               INT NULL,
    PROJEID                INT NULL,
    OZELKOD1               NVARCHAR(50) NULL,
    OZELKOD2               NVARCHAR(50) NULL,
    CEKID                  INT NULL
);
GO
IF OBJECT_ID(N'dbo.BANKAEXTRETANIM', N'U') IS NULL
CREATE TABLE dbo.BANKAEXTRETANIM (
    BANKAEXTRETANIMID      INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    FIRMAID                INT NOT NULL,
    SUBEID                 INT NULL,
    BANKAID                INT NULL,
    SATIRBASLANGIC         INT NULL,
    TARIH                  INT NULL,
    ACIKLAMA               INT NULL,
    BELGENO                INT NULL,
    TUTAR                  INT NULL,
    SIL                    INT NULL DEFAULT 0,
    AD_DATE                DATETIME NULL,
    ADD_USERID             INT NULL,
    EDIT_DATE              DATETIME NULL,
    EDIT_USERID            INT NULL,
    DEL_DATE               DATETIME NULL,
    DEL_USERID             INT NULL
);
GO
IF OBJECT_ID(N'dbo.CEKLER', N'U') IS NULL
CREATE TABLE dbo.CEKLER (
    CEKID                  INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    FIRMAID                INT NOT NULL,
    SUBEID                 INT NULL,
    CEKTURID               INT NULL,
    HESAPID                INT NULL,
    VADE                   DATETIME NULL,
    TARIH                  DATETIME NULL,
    BANKA                  NVARCHAR(100) NULL,
    SUBE                   NVARCHAR(100) NULL,
    HESAPNO                NVARCHAR(50) NULL,
    CEKNO                  NVARCHAR(50) NULL,
    CEKNOID                INT NULL,
    ILKSAHIBI              NVARCHAR(150) NULL,
    SEHIR                  NVARCHAR(50) NULL,
    NOTLAR                 NVARCHAR(1000) NULL,
    DTUTAR                 DECIMAL(18,4) NULL,
    DOVIZ                  NVARCHAR(10) NULL,
    TLTUTAR                DECIMAL(18,4) NULL,
    TESLIMEDEN             NVARCHAR(100) NULL,
    TESLIMALAN             NVARCHAR(100) NULL,
    CEKDURUMID             INT NULL,
    SONCEKDURUMID          INT NULL,
    MASMERID               INT NULL,
    PROJEID                INT NULL,
    ILKFISID               INT NULL,
    SONFISID               INT NULL,
    CEKHESAPID             INT NULL,
    SONHESAPID             INT NULL,
    SONCEKHESAPID          INT NULL,
    SIL                    INT NULL DEFAULT 0,
    ADD_DATE               DATETIME NULL,
    ADD_USERID             INT NULL,
    EDIT_DATE              DATETIME NULL,
    EDIT_USERID            INT NULL,
    DEL_DATE               DATETIME NULL,
    DEL_USERID             INT NULL
);
GO
IF OBJECT_ID(N'dbo.CEKKARNESI', N'U') IS NULL
CREATE TABLE dbo.CEKKARNESI (
    CEKKARNESIID           INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    FIRMAID                INT NOT NULL,
    SUBEID                 INT NULL,
    BANKAHESAPID           INT NULL,
    BANKAID                INT NULL,
    BANKASUBE              NVARCHAR(100) NULL,
    TESLIMTARIHI           DATETIME NULL,
    BASIMTARIHI            DATETIME NULL,
    SERI                   NVARCHAR(20) NULL,
    MIKTAR                 INT NULL,
    ILKNO                  INT NULL,
    SONNO                  INT NULL,
    SIL                    INT NULL DEFAULT 0,
    ADD_DATE               DATETIME NULL,
    ADD_USERID             INT NULL,
    EDIT_DATE              DATETIME NULL,
    EDIT_USERID            INT NULL,
    DEL_DATE               DATETIME NULL,
    DEL_USERID             INT NULL
);
GO
IF OBJECT_ID(N'dbo.CEKKARNEDETAY', N'U') IS NULL
CREATE TABLE dbo.CEKKARNEDETAY (
    CEKKARNEDETAYID        INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    CEKKARNESIID           INT NULL,
    SERI                   NVARCHAR(20) NULL,
    CEKNO                  NVARCHAR(50) NULL,
    CEKID                  INT NULL,
    CEKDURUMID             INT NULL,
    IPTALIADE              INT NULL,
    IADETARIHI             DATETIME NULL,
    BANKAYAIADE            INT NULL,
    ACIKLAMA               NVARCHAR(250) NULL,
    SIL                    INT NULL DEFAULT 0
);
GO
IF OBJECT_ID(N'dbo.STOK', N'U') IS NULL
CREATE TABLE dbo.STOK (
    STOKID                 INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    FIRMAID                INT NOT NULL,
    SUBEID                 INT NULL,
    KODU                   NVARCHAR(50) NULL,
    EKKOD                  NVARCHAR(20) NULL,
    ADI                    NVARCHAR(200) NULL,
    BARKOD                 NVARCHAR(50) NULL,
    GRUPID                 INT NULL,
    STOKGRUPID             INT NULL,
    MARKAID                INT NULL,
    STOKTURUID             INT NULL,
    TURU                   NVARCHAR(30) NULL,
    GGRUP                  NVARCHAR(20) NULL,
    BIRIM                  NVARCHAR(20) NULL,
    BIRIM2                 NVARCHAR(20) NULL,
    BIRIM3                 NVARCHAR(20) NULL,
    BIRIM4                 NVARCHAR(20) NULL,
    BIRIM5                 NVARCHAR(20) NULL,
    KATSAYI2               DECIMAL(18,4) NULL,
    KATSAYI3               DECIMAL(18,4) NULL,
    KATSAYI4               DECIMAL(18,4) NULL,
    KATSAYI5               DECIMAL(18,4) NULL,
    BIRIMID                INT NULL,
    BIRIM2ID               INT NULL,
    BIRIM3ID               INT NULL,
    BIRIM4ID               INT NULL,
    BIRIM5ID               INT NULL,
    FATURABIRIMI           NVARCHAR(20) NULL,
    RENKID                 INT NULL,
    BEDENID                INT NULL,
    SFIYAT1                DECIMAL(18,4) NULL,
    SFIYAT2                DECIMAL(18,4) NULL,
    SFIYAT3                DECIMAL(18,4) NULL,
    SFIYAT4                DECIMAL(18,4) NULL,
    SFIYAT5                DECIMAL(18,4) NULL,
    SFIYAT1KDV             INT NULL,
    SFIYAT2KDV             INT NULL,
    SFIYAT3KDV             INT NULL,
    SFIYAT4KDV             INT NULL,
    SFIYAT5KDV             INT NULL,
    SDOVIZ                 NVARCHAR(10) NULL,
    SDOVIZ1                NVARCHAR(10) NULL,
    SDOVIZ2                NVARCHAR(10) NULL,
    SDOVIZ3                NVARCHAR(10) NULL,
    SDOVIZ4                NVARCHAR(10) NULL,
    SDOVIZ5                NVARCHAR(10) NULL,
    ALISKDV                DECIMAL(18,4) NULL,
    SATISKDV               DECIMAL(18,4) NULL,
    OTV                    DECIMAL(18,4) NULL,
    OIV                    DECIMAL(18,4) NULL,
    STEVORAN               DECIMAL(18,4) NULL,
    SALISFIYAT             DECIMAL(18,4) NULL,
    SALISBFIYAT            DECIMAL(18,4) NULL,
    MALIYET                DECIMAL(18,4) NULL,
    ALISIND                DECIMAL(18,4) NULL,
    SATISIND               DECIMAL(18,4) NULL,
    SKOMORAN               DECIMAL(18,4) NULL,
    BKOMORAN               DECIMAL(18,4) NULL,
    INDVERILIR             INT NULL,
    DSATIS                 INT NULL,
    KKALDIR                INT NULL,
    ETERAZI                INT NULL,
    SERILOTVAR             INT NULL,
    PLUNO                  NVARCHAR(10) NULL,
    PSTOK                  INT NULL,
    SURE                   INT NULL,
    POSTURU                NVARCHAR(30) NULL,
    POSYAZICIID1           INT NULL,
    POSYAZICIID2           INT NULL,
    YARIMFIYAT             DECIMAL(18,4) NULL,
    DUBLEFIYAT             DECIMAL(18,4) NULL,
    HAZIRLIK               NVARCHAR(100) NULL,
    ODENMEZ                INT NULL,
    HLISTE                 INT NULL,
    UHHOUR                 INT NULL,
    KGSATILIR              INT NULL,
    KALORI                 DECIMAL(18,4) NULL,
    PISIRMEMETOD           NVARCHAR(100) NULL,
    PISIRMESICAKLIK        DECIMAL(18,4) NULL,
    PISIRMESURE            DECIMAL(18,4) NULL,
    SAKLAMASICAKLIK        DECIMAL(18,4) NULL,
    SAKLAMASURE            DECIMAL(18,4) NULL,
    SOGUTMASICAKLIK        DECIMAL(18,4) NULL,
    SOGUTMASURE            DECIMAL(18,4) NULL,
    SUNUMSICAKLIK          DECIMAL(18,4) NULL,
    SUNUMSURE              DECIMAL(18,4) NULL,
    EK1                    NVARCHAR(200) NULL,
    EK2                    NVARCHAR(200) NULL,
    EK3                    NVARCHAR(200) NULL,
    EK4                    NVARCHAR(200) NULL,
    STOKRESIM              NVARCHAR(250) NULL,
    SIL                    INT NULL DEFAULT 0,
    ADD_DATE               DATETIME NULL,
    ADD_USERID             INT NULL,
    EDIT_DATE              DATETIME NULL,
    EDIT_USERID            INT NULL,
    DEL_DATE               DATETIME NULL,
    DEL_USERID             INT NULL
);
GO
IF OBJECT_ID(N'dbo.SGRUP', N'U') IS NULL
CREATE TABLE dbo.SGRUP (
    SGRUPID                INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    FIRMAID                INT NOT NULL,
    SUBEID                 INT NULL,
    GRUPKODU               NVARCHAR(50) NULL,
    GRUPADI                NVARCHAR(100) NULL,
    ANAGRUPADI             NVARCHAR(100) NULL,
    GRUPTURU               NVARCHAR(20) NULL,
    POSGRUBU               NVARCHAR(20) NULL,
    POSAKTIFMI             INT NULL,
    SGRUPPOSTURU           NVARCHAR(30) NULL,
    OZELKOD1               NVARCHAR(50) NULL,
    RESIM                  NVARCHAR(MAX) NULL,
    MUHALISHESAPID         INT NULL,
    MUHAISKHESAPID         INT NULL,
    MUHALISIADEHESAPID     INT NULL,
    MUHSATISHESAPID        INT NULL,
    MUHSISKHESAPID         INT NULL,
    MUHSATISIADEHESAPID    INT NULL,
    MUHSARFHESAPID         INT NULL,
    SIL                    INT NULL DEFAULT 0,
    ADD_DATE               DATETIME NULL,
    ADD_USERID             INT NULL,
    EDIT_DATE              DATETIME NULL,
    EDIT_USERID            INT NULL,
    DEL_DATE               DATETIME NULL,
    DEL_USERID             INT NULL
);
GO
IF OBJECT_ID(N'dbo.BARKOD', N'U') IS NULL
CREATE TABLE dbo.BARKOD (
    BARKODID               INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    FIRMAID                INT NOT NULL,
    SUBEID                 INT NULL,
    STOKID                 INT NOT NULL,
    BARKOD                 NVARCHAR(50) NULL,
    ACIKLAMA               NVARCHAR(250) NULL,
    BIRIMID                INT NULL,
    BIRIM                  NVARCHAR(20) NULL,
    DMIKTAR                DECIMAL(18,4) NULL,
    BMIKTAR                DECIMAL(18,4) NULL,
    RENKID                 INT NULL,
    BEDENID                INT NULL,
    FIYATI                 DECIMAL(18,4) NULL,
    SIL                    INT NULL DEFAULT 0
);
GO
IF OBJECT_ID(N'dbo.FIRMABARKOD', N'U') IS NULL
CREATE TABLE dbo.FIRMABARKOD (
    FIRMABARKODID          INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    FIRMAID                INT NOT NULL,
    SUBEID                 INT NULL,
    BARKOD                 BIGINT NULL,
    TUR                    NVARCHAR(20) NULL,
    SIL                    INT NULL DEFAULT 0,
    ADD_DATE               DATETIME NULL,
    ADD_USERID             INT NULL
);
GO
IF OBJECT_ID(N'dbo.GELIRGRUP', N'U') IS NULL
CREATE TABLE dbo.GELIRGRUP (
    GGID                   INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    FIRMAID                INT NOT NULL,
    SUBEID                 INT NULL,
    KODU                   NVARCHAR(20) NULL,
    ADI                    NVARCHAR(100) NULL,
    KDV                    DECIMAL(18,4) NULL,
    OKCKDVID               INT NULL,
    SIL                    INT NULL DEFAULT 0,
    ADD_DATE               DATETIME NULL,
    ADD_USERID             INT NULL,
    EDIT_DATE              DATETIME NULL,
    EDIT_USERID            INT NULL,
    DEL_DATE               DATETIME NULL,
    DEL_USERID             INT NULL
);
GO
IF OBJECT_ID(N'dbo.STOKMARKA', N'U') IS NULL
CREATE TABLE dbo.STOKMARKA (
    MARKAID                INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    FIRMAID                INT NOT NULL,
    MARKAADI               NVARCHAR(100) NULL,
    SIL                    INT NULL DEFAULT 0
);
GO
IF OBJECT_ID(N'dbo.FU_STOKTURU', N'U') IS NULL
CREATE TABLE dbo.FU_STOKTURU (
    TURID                  INT NOT NULL PRIMARY KEY,
    STOKTURU               NVARCHAR(50) NULL
);
GO
IF OBJECT_ID(N'dbo.KDVTANIM', N'U') IS NULL
CREATE TABLE dbo.KDVTANIM (
    KDVTANIMID             INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    FIRMAID                INT NOT NULL,
    ORAN                   DECIMAL(18,4) NULL,
    ALISHESAPID            INT NULL,
    SATISHESAPID           INT NULL,
    ALISIADEHESAPID        INT NULL,
    SATISIADEHESAPID       INT NULL,
    SIL                    INT NULL DEFAULT 0
);
GO
IF OBJECT_ID(N'dbo.DEPOFIS', N'U') IS NULL
CREATE TABLE dbo.DEPOFIS (
    DEPOFISID              INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    FIRMAID                INT NOT NULL,
    SUBEID                 INT NULL,
    TARIH                  DATETIME NULL,
    GERCEKTARIH            DATETIME NULL,
    ISLEM                  NVARCHAR(20) NULL,
    ENO                    NVARCHAR(50) NULL,
    EK1                    NVARCHAR(50) NULL,
    ACIKLAMA               NVARCHAR(250) NULL,
    YETKILI                NVARCHAR(100) NULL,
    USERID                 INT NULL,
    CSUBEID                INT NULL,
    CDEPOID                INT NULL,
    GSUBEID                INT NULL,
    GDEPOID                INT NULL,
    SDEPART                INT NULL,
    TADET                  DECIMAL(18,4) NULL,
    TTUTAR                 DECIMAL(18,4) NULL,
    DEPOFISUUID            UNIQUEIDENTIFIER NULL,
    URUNFISID              INT NULL,
    URETILDI               INT NULL,
    FATID                  INT NULL,
    ARACKABULID            INT NULL,
    MUHFISID               INT NULL,
    SIL                    INT NULL DEFAULT 0,
    ADD_DATE               DATETIME NULL,
    ADD_USERID             INT NULL,
    EDIT_DATE              DATETIME NULL,
    EDIT_USERID            INT NULL,
    DEL_DATE               DATETIME NULL,
    DEL_USERID             INT NULL
);
GO
IF OBJECT_ID(N'dbo.DEPOFISISL', N'U') IS NULL
CREATE TABLE dbo.DEPOFISISL (
    DEPOFISISLID           INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    DEPOFISID              INT NOT NULL,
    STOKID                 INT NULL,
    ANASTOKID              INT NULL,
    BARKOD                 NVARCHAR(50) NULL,
    ACIKLAMA               NVARCHAR(250) NULL,
    MIKTAR                 DECIMAL(18,4) NULL,
    FMIKTAR                DECIMAL(18,4) NULL,
    FBIRIM                 NVARCHAR(20) NULL,
    BFIYAT                 DECIMAL(18,4) NULL,
    FBFIYAT                DECIMAL(18,4) NULL,
    BMALIYET               DECIMAL(18,4) NULL,
    FBMALIYET              DECIMAL(18,4) NULL,
    YETKILI                NVARCHAR(100) NULL,
    ISLREFID               INT NULL,
    TEMPITSID              INT NULL,
    OTOTUKETISL            INT NULL,
    ARACKABULID            INT NULL,
    ARACKABULPARCAID       INT NULL,
    RGDEPOID               INT NULL,
    RCDEPOID               INT NULL,
    SARFDEPOID             INT NULL,
    RENKID                 INT NULL,
    BEDENID                INT NULL,
    SILINDI                INT NULL DEFAULT 0
);
GO
IF OBJECT_ID(N'dbo.SAYIMFIS', N'U') IS NULL
CREATE TABLE dbo.SAYIMFIS (
    SAYIMFISID             INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    TARIH                  DATETIME NULL,
    MOBILSAYIMDONEMID      INT NULL,
    DEPOFISID              INT NULL,
    USERID                 INT NULL,
    BARKOD                 NVARCHAR(50) NULL,
    GRUPID                 INT NULL,
    STOKID                 INT NULL,
    RENKID                 INT NULL,
    BEDENID                INT NULL,
    FIRMAID                INT NOT NULL,
    SUBEID                 INT NULL,
    DEPOID                 INT NULL,
    DEVIR                  DECIMAL(18,4) NULL,
    DEVIRTUTAR             DECIMAL(18,4) NULL,
    ALIM                   DECIMAL(18,4) NULL,
    ALIMTUTAR              DECIMAL(18,4) NULL,
    FSAYIM                 DECIMAL(18,4) NULL,
    SAYIM                  DECIMAL(18,4) NULL,
    KALAN                  DECIMAL(18,4) NULL,
    FARK                   DECIMAL(18,4) NULL,
    SAYIMTUTAR             DECIMAL(18,4) NULL,
    SAYIMBIRIMI            NVARCHAR(20) NULL,
    ORTFIYAT               DECIMAL(18,4) NULL,
    FARKTUTARI             DECIMAL(18,4) NULL
);
GO
IF OBJECT_ID(N'dbo.SAYIMFISARSIV', N'U') IS NULL
CREATE TABLE dbo.SAYIMFISARSIV (
    SAYIMFISARSIVID        INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    SAYIMFISID             INT NULL,
    TARIH                  DATETIME NULL,
    MOBILSAYIMDONEMID      INT NULL,
    DEPOFISID              INT NULL,
    USERID                 INT NULL,
    BARKOD                 NVARCHAR(50) NULL,
    GRUPID                 INT NULL,
    STOKID                 INT NULL,
    RENKID                 INT NULL,
    BEDENID                INT NULL,
    FIRMAID                INT NOT NULL,
    SUBEID                 INT NULL,
    DEPOID                 INT NULL,
    DEVIR                  DECIMAL(18,4) NULL,
    DEVIRTUTAR             DECIMAL(18,4) NULL,
    ALIM                   DECIMAL(18,4) NULL,
    ALIMTUTAR              DECIMAL(18,4) NULL,
    FSAYIM                 DECIMAL(18,4) NULL,
    SAYIM                  DECIMAL(18,4) NULL,
    KALAN                  DECIMAL(18,4) NULL,
    FARK                   DECIMAL(18,4) NULL,
    SAYIMTUTAR             DECIMAL(18,4) NULL,
    SAYIMBIRIMI            NVARCHAR(20) NULL,
    ORTFIYAT               DECIMAL(18,4) NULL,
    FARKTUTARI             DECIMAL(18,4) NULL
);
GO
IF OBJECT_ID(N'dbo.STOKMALIYET', N'U') IS NULL
CREATE TABLE dbo.STOKMALIYET (
    STOKMALIYETID          INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    FIRMAID                INT NOT NULL,
    STOKID                 INT NULL,
    YONTEM                 NVARCHAR(20) NULL,
    IMZA                   BIGINT NULL,
    HAREKETSAY             INT NULL,
    KALANMIKTAR            FLOAT NULL,
    KALANDEGER             FLOAT NULL,
    BIRIMMALIYET           FLOAT NULL,
    HESAPTARIHI            DATETIME NULL
);
GO
IF OBJECT_ID(N'dbo.STOKMALIYETHAREKET', N'U') IS NULL
CREATE TABLE dbo.STOKMALIYETHAREKET (
    STOKMALIYETHAREKETID   INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    FIRMAID                INT NOT NULL,
    STOKID                 INT NULL,
    TARIH                  DATETIME NULL,
    SIRA                   INT NULL,
    KAYNAK                 NVARCHAR(5) NULL,
    SATIRID                INT NULL,
    MIKTAR                 FLOAT NULL,
    BIRIMMALIYET           FLOAT NULL,
    TUTAR                  FLOAT NULL,
    KALANMIKTAR            FLOAT NULL,
    KALANDEGER             FLOAT NULL
);
GO
IF OBJECT_ID(N'dbo.ARACKABUL', N'U') IS NULL
CREATE TABLE dbo.ARACKABUL (
    ARACKABULID            INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    FORMNO                 NVARCHAR(50) NULL,   -- HareketAktarimServis (servis)
    NETTOPLAM              DECIMAL(18,2) NULL,
    UNVANI                 NVARCHAR(250) NULL,
    CARIID                 INT NULL,
    FIRMAID                INT NOT NULL,
    SUBEID                 INT NULL,
    TARIH                  DATETIME NULL,
    CDEPOID                INT NULL,
    GDEPOID                INT NULL,
    DEPOFISID              INT NULL,
    FATID                  INT NULL,
    SIL                    INT NULL DEFAULT 0,
    ADD_DATE               DATETIME NULL,
    ADD_USERID             INT NULL
);
GO
IF OBJECT_ID(N'dbo.ARACKABULPARCA', N'U') IS NULL
CREATE TABLE dbo.ARACKABULPARCA (
    ARACKABULPARCAID       INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    ARACKABULID            INT NULL,
    STOKID                 INT NULL,
    MIKTAR                 DECIMAL(18,4) NULL,
    BFIYAT                 DECIMAL(18,4) NULL,
    DEPOFISID              INT NULL,
    DEPOFISISLID           INT NULL,
    OTOTUKETISL            INT NULL,
    SILINDI                INT NULL DEFAULT 0
);
GO
IF OBJECT_ID(N'dbo.STOK_ANLASMA', N'U') IS NULL
CREATE TABLE dbo.STOK_ANLASMA (
    ANLASMAID              INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    FIRMAID                INT NOT NULL,
    SUBEID                 INT NULL,
    CARIID                 INT NULL,
    ALTCARIID              INT NULL,
    ANLASMANO              NVARCHAR(50) NULL,
    ANLASMATURU            NVARCHAR(30) NULL,
    ACIKLAMA               NVARCHAR(250) NULL,
    BTARIH                 DATETIME NULL,
    STARIH                 DATETIME NULL,
    AKTIF                  INT NULL,
    EKLEMETARIHI           DATETIME NULL,
    SIL                    INT NULL DEFAULT 0,
    ADD_DATE               DATETIME NULL,
    ADD_USERID             INT NULL,
    EDIT_DATE              DATETIME NULL,
    EDIT_USERID            INT NULL,
    DEL_DATE               DATETIME NULL,
    DEL_USERID             INT NULL
);
GO
IF OBJECT_ID(N'dbo.STOK_ANLASMA_DETAY', N'U') IS NULL
CREATE TABLE dbo.STOK_ANLASMA_DETAY (
    ANLASMAISLID           INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    ANLASMAID              INT NULL,
    STOKID                 INT NULL,
    BARKOD                 NVARCHAR(50) NULL,
    BIRIM                  NVARCHAR(20) NULL,
    MARKAID                INT NULL,
    GRUPID                 INT NULL,
    FIYAT                  DECIMAL(18,4) NULL,
    KDVDAHILMI             NVARCHAR(10) NULL,
    KDV                    DECIMAL(18,4) NULL,
    DOVIZ                  NVARCHAR(10) NULL,
    ACIKLAMA               NVARCHAR(250) NULL,
    ISKONTOORAN            DECIMAL(18,4) NULL,
    ISKONTOORAN2           DECIMAL(18,4) NULL,
    ISKONTOORAN3           DECIMAL(18,4) NULL,
    MARKANOTE              NVARCHAR(50) NULL
);
GO
IF OBJECT_ID(N'dbo.CARI_URUN_ESLESTIRME', N'U') IS NULL
CREATE TABLE dbo.CARI_URUN_ESLESTIRME (
    ID                     INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    FIRMAID                INT NOT NULL,
    CARIID                 INT NULL,
    ACIKLAMANORM           NVARCHAR(250) NULL,
    STOKID                 INT NULL,
    HESAPID                INT NULL,
    BIRIM                  NVARCHAR(20) NULL,
    CARPAN                 DECIMAL(18,4) NULL,
    ADD_DATE               DATETIME NULL DEFAULT GETDATE(),
    EDIT_DATE              DATETIME NULL
);
GO
IF OBJECT_ID(N'dbo.FATURA', N'U') IS NULL
CREATE TABLE dbo.FATURA (
    FATID                  INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    FISHESAPID2            INT NULL,   -- HareketAktarimServis (servis)
    FIRMAID                INT NOT NULL,
    SUBEID                 INT NULL,
    DEPOID                 INT NULL,
    TUR                    INT NULL,
    FISTURID               INT NULL,
    FISTURADI              NVARCHAR(60) NULL,
    FATNO                  NVARCHAR(50) NULL,
    TARIH                  DATETIME NULL,
    VADE                   DATETIME NULL,
    FISHESAPID             INT NULL,
    HESAPID                INT NULL,
    ALTCARIID              INT NULL,
    CARIID2                INT NULL,
    UNVANI                 NVARCHAR(250) NULL,
    ADRES1                 NVARCHAR(250) NULL,
    ADRES2                 NVARCHAR(250) NULL,
    VD                     NVARCHAR(100) NULL,
    VDNO                   NVARCHAR(20) NULL,
    TEL                    NVARCHAR(20) NULL,
    FAX                    NVARCHAR(20) NULL,
    EMAIL                  NVARCHAR(100) NULL,
    ACIKLAMA               NVARCHAR(250) NULL,
    ACIKLAMA2              NVARCHAR(500) NULL,
    DOVIZ                  NVARCHAR(10) NULL,
    KUR                    DECIMAL(18,4) NULL,
    TOPLAM                 DECIMAL(18,4) NULL,
    SIND                   DECIMAL(18,4) NULL,
    NTOPLAM                DECIMAL(18,4) NULL,
    KDV                    DECIMAL(18,4) NULL,
    OTV                    DECIMAL(18,4) NULL,
    OIV                    DECIMAL(18,4) NULL,
    VERGITOPLAM            DECIMAL(18,4) NULL,
    TEVKIFATTOPLAM         DECIMAL(18,4) NULL,
    BABSTUTAR              DECIMAL(18,4) NULL,
    GTOPLAM                DECIMAL(18,4) NULL,
    DTOPLAM                DECIMAL(18,4) NULL,
    IND1                   DECIMAL(18,4) NULL,
    IND2                   DECIMAL(18,4) NULL,
    IND3                   DECIMAL(18,4) NULL,
    INDORAN1               DECIMAL(18,4) NULL,
    INDORAN2               DECIMAL(18,4) NULL,
    INDORAN3               DECIMAL(18,4) NULL,
    EK1                    DECIMAL(18,4) NULL,
    EK2                    DECIMAL(18,4) NULL,
    EK3                    DECIMAL(18,4) NULL,
    EKORAN1                DECIMAL(18,4) NULL,
    EKORAN2                DECIMAL(18,4) NULL,
    EKORAN3                DECIMAL(18,4) NULL,
    INDHESAPID             INT NULL,
    KDVSIZLIKKODU          NVARCHAR(20) NULL,
    KDVACIKLAMA            NVARCHAR(100) NULL,
    SIPARISNO              NVARCHAR(100) NULL,
    SIPARISTARIHI          DATETIME NULL,
    YEVNO                  NVARCHAR(100) NULL,
    YEVMTARIH              DATETIME NULL,
    IRSALIYENO             NVARCHAR(50) NULL,
    IRSALIYETARIHI         DATETIME NULL,
    FISACIKLAMA            NVARCHAR(250) NULL,
    FIPTALACIKLAMA         NVARCHAR(200) NULL,
    ODEMEHESAPID           INT NULL,
    ODEMEHESAPID2          INT NULL,
    ODEMEALTCARIID         INT NULL,
    ODEMEALTCARIID2        INT NULL,
    ODENENTUTAR            DECIMAL(18,4) NULL,
    PROJEID                INT NULL,
    MASMERID               INT NULL,
    FISIVAR                INT NULL,
    MUHFC                  INT NULL,
    FARKFATURASI           INT NULL,
    DEPOFISID              INT NULL,
    SIL                    INT NULL DEFAULT 0,
    ADD_DATE               DATETIME NULL,
    ADD_USERID             INT NULL,
    EDIT_DATE              DATETIME NULL,
    EDIT_USERID            INT NULL,
    DEL_DATE               DATETIME NULL,
    DEL_USERID             INT NULL
);
GO
IF OBJECT_ID(N'dbo.FATISL', N'U') IS NULL
CREATE TABLE dbo.FATISL (
    FATISLID               INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    FATID                  INT NOT NULL,
    FIRMAID                INT NULL,
    SATIRNO                INT NULL,
    STOKID                 INT NULL,
    ANASTOKID              INT NULL,
    HESAPID                INT NULL,
    KODU                   NVARCHAR(20) NULL,
    BARKOD                 NVARCHAR(50) NULL,
    ACIKLAMA               NVARCHAR(250) NULL,
    ADET                   DECIMAL(18,4) NULL,
    FBIRIM                 NVARCHAR(20) NULL,
    BFIYAT                 DECIMAL(18,4) NULL,
    FBFIYAT                DECIMAL(18,4) NULL,
    DBFIYAT                DECIMAL(18,4) NULL,
    DFBFIYAT               DECIMAL(18,4) NULL,
    KDV                    DECIMAL(18,4) NULL,
    KDVDAHIL               NVARCHAR(10) NULL,
    OTV                    DECIMAL(18,4) NULL,
    OIV                    DECIMAL(18,4) NULL,
    SATIRIND               DECIMAL(18,4) NULL,
    SATIRIND2              DECIMAL(18,4) NULL,
    SATIRIND3              DECIMAL(18,4) NULL,
    TOPLAM                 DECIMAL(18,4) NULL,
    FBTOPLAM               DECIMAL(18,4) NULL,
    DTOPLAM                DECIMAL(18,4) NULL,
    DOVIZ                  NVARCHAR(10) NULL,
    KUR                    DECIMAL(18,4) NULL,
    BMALIYET               DECIMAL(18,4) NULL,
    FBMALIYET              DECIMAL(18,4) NULL,
    TEVORAN                NVARCHAR(5) NULL,
    TEVKANUNKODU           NVARCHAR(20) NULL,
    TEVKANUNACIKLAMA       NVARCHAR(200) NULL,
    KDVSIZLIKKODU          NVARCHAR(20) NULL,
    KDVACIKLAMA            NVARCHAR(100) NULL,
    ISLREFID               INT NULL,
    RGDEPOID               INT NULL,
    SERILOTID              INT NULL,
    RENKID                 INT NULL,
    BEDENID                INT NULL,
    SIL                    INT NULL DEFAULT 0,
    SILINDI                INT NULL DEFAULT 0
);
GO
IF OBJECT_ID(N'dbo.FATURADETAY', N'U') IS NULL
CREATE TABLE dbo.FATURADETAY (
    FATURADETAYID          INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    FATID                  INT NOT NULL,
    UUID                   UNIQUEIDENTIFIER NULL,
    EFATNO                 NVARCHAR(50) NULL,
    EFATTURU               INT NULL,
    EFATURADURUM           INT NULL,
    EDEVLETDURUM           INT NULL,
    EDEVLET_ILETIMYONTEMI  NVARCHAR(20) NULL,
    EFATURA_PKUTUSU        NVARCHAR(100) NULL,
    EFATURA_KABULREDNOTU   NVARCHAR(500) NULL,
    EFATURAACIKLAMA        NVARCHAR(200) NULL,
    ONLINE_WEBADRES        NVARCHAR(100) NULL,
    EFATURA_IBAN           NVARCHAR(50) NULL,
    EFATURA_ENTREFNO       NVARCHAR(100) NULL,
    EI_SATICIVKNO          NVARCHAR(11) NULL,
    EI_SATICIUNVAN         NVARCHAR(150) NULL,
    EI_ALICIVKNO           NVARCHAR(20) NULL,
    EI_ALICIUNVAN          NVARCHAR(150) NULL,
    EI_ISLEMBASLATANVKNO   NVARCHAR(11) NULL,
    EI_ISLEMBASLATANUNVAN  NVARCHAR(150) NULL,
    EI_TASIYICIVKNO        NVARCHAR(11) NULL,
    EI_TASIYICIUNVAN       NVARCHAR(150) NULL,
    EI_ARACPLAKA           NVARCHAR(15) NULL,
    EI_DORSEPLAKA          NVARCHAR(20) NULL,
    EI_ARACSOFORADISOYADI  NVARCHAR(20) NULL,
    EI_ARACSOFORID         NVARCHAR(20) NULL,
    EI_TESLIMATTANIM       NVARCHAR(50) NULL,
    EI_TESLIMATADRES       NVARCHAR(250) NULL,
    EI_TESLIMATILCE        NVARCHAR(30) NULL,
    EI_TESLIMATIL          NVARCHAR(30) NULL,
    EI_TESLIMATULKE        NVARCHAR(50) NULL,
    EI_TASIYICIPOSTAKUTUSU NVARCHAR(10) NULL
);
GO
IF OBJECT_ID(N'dbo.FATURAVERGI', N'U') IS NULL
CREATE TABLE dbo.FATURAVERGI (
    FATURAVERGIID          INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    FATID                  INT NOT NULL,
    VERGIID                INT NULL,
    ACIKLAMA               NVARCHAR(250) NULL,
    ORAN                   DECIMAL(18,4) NULL,
    HESAPID                INT NULL
);
GO
IF OBJECT_ID(N'dbo.FATURAIRSALIYE', N'U') IS NULL
CREATE TABLE dbo.FATURAIRSALIYE (
    FATIRSID               INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    FATID                  INT NOT NULL,
    IRSALIYENO             NVARCHAR(50) NULL,
    IRSALIYETARIHI         DATETIME NULL
);
GO
IF OBJECT_ID(N'dbo.KDVMUAFTANIM', N'U') IS NULL
CREATE TABLE dbo.KDVMUAFTANIM (
    ID                     INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    FIRMAID                INT NOT NULL,
    SUBEID                 INT NULL,
    KODU                   NVARCHAR(20) NULL,
    ACIKLAMA               NVARCHAR(250) NULL,
    ORAN                   NVARCHAR(10) NULL,
    TIP                    INT NULL,
    SIL                    INT NULL DEFAULT 0,
    ADD_DATE               DATETIME NULL,
    ADD_USERID             INT NULL,
    EDIT_DATE              DATETIME NULL,
    EDIT_USERID            INT NULL,
    DEL_DATE               DATETIME NULL,
    DEL_USERID             INT NULL
);
GO
IF OBJECT_ID(N'dbo.EFATURA_FIRMA', N'U') IS NULL
CREATE TABLE dbo.EFATURA_FIRMA (
    ID                     INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    VDNO                   NVARCHAR(20) NULL,
    KODU                   NVARCHAR(150) NULL,
    UNVANI                 NVARCHAR(250) NULL,
    TIPI                   NVARCHAR(30) NULL,
    FIRMATIPI              INT NULL,
    KAYITTARIHI            DATETIME NULL,
    SIL                    INT NULL DEFAULT 0
);
GO
IF OBJECT_ID(N'dbo.EFATURA_LOG', N'U') IS NULL
CREATE TABLE dbo.EFATURA_LOG (
    ID                     INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    EFATNO                 NVARCHAR(50) NULL,
    UUID                   NVARCHAR(50) NULL,
    ISLEM                  NVARCHAR(50) NULL,
    TARIH                  DATETIME NULL,
    XML                    NVARCHAR(MAX) NULL
);
GO
IF OBJECT_ID(N'dbo.SIPARIS', N'U') IS NULL
CREATE TABLE dbo.SIPARIS (
    SIPARISID              INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    FIRMAID                INT NOT NULL,
    SUBEID                 INT NULL,
    DEPOID                 INT NULL,
    HESAPID                INT NULL,
    TARIH                  DATETIME NULL,
    ENO                    NVARCHAR(50) NULL,
    ACIKLAMA               NVARCHAR(250) NULL,
    SIPARISTURU            NVARCHAR(20) NULL,
    SIPARISDURUM           INT NULL DEFAULT 0,
    TMIKTAR                DECIMAL(18,4) NULL,
    TTUTAR                 DECIMAL(18,4) NULL,
    FTKESILDI              INT NULL,
    FATID                  INT NULL,
    SIL                    INT NULL DEFAULT 0,
    ADD_DATE               DATETIME NULL,
    ADD_USERID             INT NULL,
    EDIT_DATE              DATETIME NULL,
    EDIT_USERID            INT NULL,
    DEL_DATE               DATETIME NULL,
    DEL_USERID             INT NULL
);
GO
IF OBJECT_ID(N'dbo.SIPARISDETAY', N'U') IS NULL
CREATE TABLE dbo.SIPARISDETAY (
    SIPARISDETAYID         INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    SIPARISID              INT NOT NULL,
    STOKID                 INT NULL,
    BARKOD                 NVARCHAR(50) NULL,
    ACIKLAMA               NVARCHAR(250) NULL,
    MIKTAR                 DECIMAL(18,4) NULL,
    FBIRIM                 NVARCHAR(20) NULL,
    BFIYAT                 DECIMAL(18,4) NULL,
    TOPLAM                 DECIMAL(18,4) NULL,
    FATID                  INT NULL
);
GO
IF OBJECT_ID(N'dbo.TEKLIF', N'U') IS NULL
CREATE TABLE dbo.TEKLIF (
    TEKLIFID               INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    FIRMAID                INT NOT NULL,
    SUBEID                 INT NULL,
    TEKLIFNO               NVARCHAR(50) NULL,
    TARIH                  DATETIME NULL,
    VADE                   DATETIME NULL,
    HESAPID                INT NULL,
    ACIKLAMA               NVARCHAR(250) NULL,
    DOVIZ                  NVARCHAR(10) NULL,
    KUR                    DECIMAL(18,4) NULL,
    TTUTAR                 DECIMAL(18,4) NULL,
    FTKESILDI              INT NULL,
    FATID                  INT NULL,
    SIL                    INT NULL DEFAULT 0,
    ADD_DATE               DATETIME NULL,
    ADD_USERID             INT NULL,
    EDIT_DATE              DATETIME NULL,
    EDIT_USERID            INT NULL,
    DEL_DATE               DATETIME NULL,
    DEL_USERID             INT NULL
);
GO
IF OBJECT_ID(N'dbo.TEKLIFDETAY', N'U') IS NULL
CREATE TABLE dbo.TEKLIFDETAY (
    TEKLIFDETAYID          INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    TEKLIFID               INT NOT NULL,
    FIRMAID                INT NOT NULL,
    STOKID                 INT NULL,
    BARKOD                 NVARCHAR(50) NULL,
    ADI                    NVARCHAR(200) NULL,
    MARKA                  NVARCHAR(100) NULL,
    MIKTAR                 DECIMAL(18,4) NULL,
    BIRIM                  NVARCHAR(20) NULL,
    BFIYAT                 DECIMAL(18,4) NULL,
    KDVORAN                DECIMAL(18,4) NULL,
    KDVDAHIL               BIT NULL,
    TUTAR                  DECIMAL(18,4) NULL
);
GO
IF OBJECT_ID(N'dbo.TEKLIFSART', N'U') IS NULL
CREATE TABLE dbo.TEKLIFSART (
    ID                     INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    TEKLIFID               INT NOT NULL,
    FIRMAID                INT NOT NULL,
    TEKLIFSARTTANIMID      INT NULL,
    SIRA                   INT NULL,
    METIN                  NVARCHAR(2000) NULL
);
GO
IF OBJECT_ID(N'dbo.TEKLIFSARTTANIM', N'U') IS NULL
CREATE TABLE dbo.TEKLIFSARTTANIM (
    ID                     INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    FIRMAID                INT NOT NULL,
    SIRA                   INT NULL,
    METIN                  NVARCHAR(2000) NULL,
    SIL                    INT NULL DEFAULT 0,
    ADD_DATE               DATETIME NULL,
    ADD_USERID             INT NULL,
    EDIT_DATE              DATETIME NULL,
    EDIT_USERID            INT NULL,
    DEL_DATE               DATETIME NULL,
    DEL_USERID             INT NULL
);
GO
IF OBJECT_ID(N'dbo.MUTABAKAT', N'U') IS NULL
CREATE TABLE dbo.MUTABAKAT (
    MUTABAKATID            INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    FIRMAID                INT NOT NULL,
    SUBEID                 INT NULL,
    TARIH1                 DATETIME NULL,
    TARIH2                 DATETIME NULL,
    HESAPTIPI              NVARCHAR(50) NULL,
    FILTRE                 NVARCHAR(250) NULL,
    ACIKLAMA               NVARCHAR(1000) NULL,
    SIL                    INT NULL DEFAULT 0,
    ADD_DATE               DATETIME NULL,
    ADD_USERID             INT NULL,
    EDIT_DATE              DATETIME NULL,
    EDIT_USERID            INT NULL,
    DEL_DATE               DATETIME NULL,
    DEL_USERID             INT NULL
);
GO
IF OBJECT_ID(N'dbo.MUTABAKAT_DETAY', N'U') IS NULL
CREATE TABLE dbo.MUTABAKAT_DETAY (
    DETAYID                INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    MUTABAKATID            INT NOT NULL,
    FIRMAID                INT NOT NULL,
    HESAPID                INT NULL,
    KODU                   NVARCHAR(50) NULL,
    ACIKLAMA               NVARCHAR(250) NULL,
    UNVANI                 NVARCHAR(250) NULL,
    VD                     NVARCHAR(100) NULL,
    VDNO                   NVARCHAR(20) NULL,
    EMAIL                  NVARCHAR(250) NULL,
    YETKILI                NVARCHAR(100) NULL,
    DOVIZ                  NVARCHAR(10) NULL,
    DEVIR                  DECIMAL(18,4) NULL,
    DONEMBORC              DECIMAL(18,4) NULL,
    DONEMALACAK            DECIMAL(18,4) NULL,
    BAKIYE                 DECIMAL(18,4) NULL,
    BAKIYEYON              NVARCHAR(10) NULL,
    TOKEN                  NVARCHAR(100) NULL,
    GONDERIMDURUM          INT NULL,
    GONDERIMTARIHI         DATETIME NULL,
    GONDERIMHATA           NVARCHAR(500) NULL,
    HATIRLATMASAYISI       INT NULL,
    CEVAPDURUM             INT NULL,
    CEVAPTARIHI            DATETIME NULL,
    CEVAPADSOYAD           NVARCHAR(100) NULL,
    CEVAPACIKLAMA          NVARCHAR(1000) NULL,
    CEVAPKARSIBAKIYE       DECIMAL(18,4) NULL,
    CEVAPKAYNAK            NVARCHAR(20) NULL,
    SIL                    INT NULL DEFAULT 0,
    ADD_DATE               DATETIME NULL,
    ADD_USERID             INT NULL,
    DEL_DATE               DATETIME NULL,
    DEL_USERID             INT NULL
);
GO
IF OBJECT_ID(N'dbo.MUTABAKAT_CEVAP', N'U') IS NULL
CREATE TABLE dbo.MUTABAKAT_CEVAP (
    MUTABAKATCEVAPID       INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    TOKEN                  NVARCHAR(100) NOT NULL,
    FIRMAID                INT NOT NULL,
    MUTABAKATID            INT NULL,
    DETAYID                INT NULL,
    FIRMAUNVAN             NVARCHAR(250) NULL,
    FIRMAEMAIL             NVARCHAR(250) NULL,
    FIRMATEL               NVARCHAR(50) NULL,
    CARIKODU               NVARCHAR(50) NULL,
    CARIUNVAN              NVARCHAR(250) NULL,
    CARIVDNO               NVARCHAR(20) NULL,
    TARIH1                 DATETIME NULL,
    TARIH2                 DATETIME NULL,
    DOVIZ                  NVARCHAR(10) NULL,
    DEVIR                  DECIMAL(18,4) NULL,
    DONEMBORC              DECIMAL(18,4) NULL,
    DONEMALACAK            DECIMAL(18,4) NULL,
    BAKIYE                 DECIMAL(18,4) NULL,
    BAKIYEYON              NVARCHAR(10) NULL,
    GONDERIMTARIHI         DATETIME NULL,
    KAPALI                 INT NULL,
    CEVAPDURUM             INT NULL,
    CEVAPTARIHI            DATETIME NULL,
    CEVAPADSOYAD           NVARCHAR(100) NULL,
    CEVAPACIKLAMA          NVARCHAR(1000) NULL,
    CEVAPKARSIBAKIYE       DECIMAL(18,4) NULL,
    CEVAPIP                NVARCHAR(50) NULL
);
GO
-- Sabit listeler: muhasebe grup türleri (TanimServis.MuhGrupTipleri; CariKartForm 1/2, MuhasebeFisKartForm 3/6/7,
-- EmlakServis 7/8) ve stok türleri (StokKartServis.StokTurleri'nin kendi yedek listesi).
IF NOT EXISTS (SELECT 1 FROM dbo.FU_MUHGRUPTIP)
    INSERT INTO dbo.FU_MUHGRUPTIP (TIPID, ACIKLAMA) VALUES
        (1, N'HESAP GRUBU 1'), (2, N'HESAP GRUBU 2'), (3, N'İŞLEM GRUPLARI'),
        (6, N'MASRAF MERKEZLERİ'), (7, N'PROJELER'), (8, N'DAİRELER');
GO
IF NOT EXISTS (SELECT 1 FROM dbo.FU_STOKTURU)
    INSERT INTO dbo.FU_STOKTURU (TURID, STOKTURU) VALUES
        (1, N'HAMMADDE'), (2, N'YARI MAMUL'), (3, N'MAMUL'), (4, N'TİCARİ MAL'), (5, N'DEMİRBAŞ');
GO

-- ---------------------------------------------------------------------------------------------
-- Cari / muhasebe hareketleri
-- ---------------------------------------------------------------------------------------------

-- Hesap tipleri (CariServis.HesapTipleri): Tek Düzen Hesap Planı'nın programda kullanılan ana hesapları.
CREATE OR ALTER PROCEDURE dbo.MOBIL_HESAPTIP
AS
BEGIN
    SET NOCOUNT ON;
    SELECT 100 AS HESAPTIPID, N'Kasa' AS HESAPTIPADI
    UNION ALL SELECT 101, N'Alınan Çekler'
    UNION ALL SELECT 102, N'Banka'
    UNION ALL SELECT 103, N'Verilen Çekler'
    UNION ALL SELECT 108, N'Kredi Kartı / Diğer Hazır Değerler'
    UNION ALL SELECT 120, N'Cari Alıcı'
    UNION ALL SELECT 121, N'Alacak Senetleri'
    UNION ALL SELECT 153, N'Ticari Mallar'
    UNION ALL SELECT 191, N'İndirilecek KDV'
    UNION ALL SELECT 320, N'Cari Satıcı'
    UNION ALL SELECT 321, N'Borç Senetleri'
    UNION ALL SELECT 331, N'Ortaklara Borçlar'
    UNION ALL SELECT 335, N'Personele Borçlar'
    UNION ALL SELECT 391, N'Hesaplanan KDV'
    UNION ALL SELECT 600, N'Yurtiçi Satışlar'
    UNION ALL SELECT 770, N'Genel Yönetim Giderleri'
    ORDER BY 1;
END
GO

-- Bir firmanın tüm cari hareketleri, satır başına bir hesap:
--  * silinmemiş muhasebe fişlerinin satırları (planlı fişler, FISDURUMID=-1, hariç) ve fişin başlık hesabı
--    (FISHESAPID): satırlar dengede değilse farkı ters tarafta o hesap taşır (MuhasebeFisServis: "the header
--    account taking the other side"; tek satırlı cari fişlerinde kasa/banka/karşı hesap);
--  * muhasebeleşmemiş faturalar (FISIVAR=0): cari satırı; 52/53/62/63 borç, 51/54/61/64 alacak
--    (FaturaMuhasebeServis'in yönleri), muhasebeleşince fişten gelir;
--  * faturada girilen ödeme (ODEMEHESAPID/ODENENTUTAR): carinin ters tarafı ve ödeme hesabı;
--  * fişi oluşmamış açık hesap satışlar (TUKETIMFIS.ACIK, MUHFISID ve FATID boş, bekleyen fişler hariç).
-- TABLOADI/TABLOKAYITID CariListForm'un satırdan kart açması içindir.
CREATE OR ALTER FUNCTION dbo.FNCQ_HESAPHAREKET (@FIRMAID INT)
RETURNS TABLE
AS
RETURN (
    SELECT HI.HESAPID, F.TARIH, ISNULL(HI.BORC,0) AS BORC, ISNULL(HI.ALACAK,0) AS ALACAK,
           ISNULL(NULLIF(LTRIM(RTRIM(HI.DOVIZ)),''), N'TL') AS DOVIZ, ISNULL(HI.DBORC,0) AS DBORC, ISNULL(HI.DALACAK,0) AS DALACAK,
           F.FISID, HI.ISLEMID, ISNULL(F.FISTURID,0) AS FISTURID, ISNULL(F.FISTURU,N'') AS FISTURADI, ISNULL(F.FISNO,N'') AS FISNO,
           ISNULL(NULLIF(HI.BELGENO,N''), ISNULL(F.BELGENO,N'')) AS BELGENO,
           ISNULL(NULLIF(HI.ACIKLAMA,N''), ISNULL(F.ACIKLAMA,N'')) AS ACIKLAMA,
           CASE WHEN F.ENTKAYNAK = N'TUKETIMFIS' THEN N'TUKETIMFIS' ELSE N'MUH_FIS' END AS TABLOADI,
           CASE WHEN F.ENTKAYNAK = N'TUKETIMFIS' THEN ISNULL(F.ENTKAYNAKID,0) ELSE F.FISID END AS TABLOKAYITID,
           ISNULL(F.SUBEID,0) AS SUBEID
      FROM dbo.MUH_FIS F
      JOIN dbo.MUH_HESAPISL HI ON HI.FISID = F.FISID
     WHERE F.FIRMAID = @FIRMAID AND ISNULL(F.SIL,0) = 0 AND ISNULL(F.FISDURUMID,0) <> -1 AND ISNULL(HI.SILINDI,0) = 0
    UNION ALL
    SELECT F.FISHESAPID, F.TARIH,
           CASE WHEN S.NET < 0 THEN -S.NET ELSE 0 END, CASE WHEN S.NET > 0 THEN S.NET ELSE 0 END,
           ISNULL(NULLIF(LTRIM(RTRIM(F.DOVIZ)),''), N'TL'),
           CASE WHEN S.DNET < 0 THEN -S.DNET ELSE 0 END, CASE WHEN S.DNET > 0 THEN S.DNET ELSE 0 END,
           F.FISID, 0, ISNULL(F.FISTURID,0), ISNULL(F.FISTURU,N''), ISNULL(F.FISNO,N''), ISNULL(F.BELGENO,N''), ISNULL(F.ACIKLAMA,N''),
           CASE WHEN F.ENTKAYNAK = N'TUKETIMFIS' THEN N'TUKETIMFIS' ELSE N'MUH_FIS' END,
           CASE WHEN F.ENTKAYNAK = N'TUKETIMFIS' THEN ISNULL(F.ENTKAYNAKID,0) ELSE F.FISID END,
           ISNULL(F.SUBEID,0)
      FROM dbo.MUH_FIS F
      JOIN (SELECT FISID, SUM(ISNULL(BORC,0) - ISNULL(ALACAK,0)) AS NET, SUM(ISNULL(DBORC,0) - ISNULL(DALACAK,0)) AS DNET
              FROM dbo.MUH_HESAPISL WHERE ISNULL(SILINDI,0) = 0 GROUP BY FISID) S ON S.FISID = F.FISID
     WHERE F.FIRMAID = @FIRMAID AND ISNULL(F.SIL,0) = 0 AND ISNULL(F.FISDURUMID,0) <> -1
       AND ISNULL(F.FISHESAPID,0) > 0 AND S.NET <> 0
    UNION ALL
    SELECT FT.FISHESAPID, FT.TARIH,
           CASE WHEN FT.FISTURID IN (52,53,62,63) THEN ISNULL(FT.GTOPLAM,0) ELSE 0 END,
           CASE WHEN FT.FISTURID IN (51,54,61,64) THEN ISNULL(FT.GTOPLAM,0) ELSE 0 END,
           ISNULL(NULLIF(LTRIM(RTRIM(FT.DOVIZ)),''), N'TL'),
           CASE WHEN FT.FISTURID IN (52,53,62,63) THEN CASE WHEN ISNULL(FT.KUR,0) > 0 THEN ISNULL(FT.GTOPLAM,0) / FT.KUR ELSE ISNULL(FT.GTOPLAM,0) END ELSE 0 END,
           CASE WHEN FT.FISTURID IN (51,54,61,64) THEN CASE WHEN ISNULL(FT.KUR,0) > 0 THEN ISNULL(FT.GTOPLAM,0) / FT.KUR ELSE ISNULL(FT.GTOPLAM,0) END ELSE 0 END,
           0, 0, FT.FISTURID, ISNULL(FT.FISTURADI,N''), ISNULL(FT.FATNO,N''), ISNULL(FT.FATNO,N''),
           ISNULL(NULLIF(FT.ACIKLAMA,N''), ISNULL(FT.FATNO,N'') + N' Nolu Fatura'),
           N'FATURA', FT.FATID, ISNULL(FT.SUBEID,0)
      FROM dbo.FATURA FT
     WHERE FT.FIRMAID = @FIRMAID AND ISNULL(FT.SIL,0) = 0 AND ISNULL(FT.FISIVAR,0) = 0
       AND FT.FISTURID IN (51,52,53,54,61,62,63,64) AND ISNULL(FT.FISHESAPID,0) > 0
    UNION ALL
    SELECT FT.FISHESAPID, FT.TARIH,
           CASE WHEN FT.FISTURID IN (51,54,61,64) THEN FT.ODENENTUTAR ELSE 0 END,
           CASE WHEN FT.FISTURID IN (52,53,62,63) THEN FT.ODENENTUTAR ELSE 0 END,
           N'TL',
           CASE WHEN FT.FISTURID IN (51,54,61,64) THEN FT.ODENENTUTAR ELSE 0 END,
           CASE WHEN FT.FISTURID IN (52,53,62,63) THEN FT.ODENENTUTAR ELSE 0 END,
           0, 0, FT.FISTURID, N'Fatura Ödemesi', ISNULL(FT.FATNO,N''), ISNULL(FT.FATNO,N''),
           ISNULL(FT.FATNO,N'') + N' Nolu Fatura Ödemesi', N'FATURA', FT.FATID, ISNULL(FT.SUBEID,0)
      FROM dbo.FATURA FT
     WHERE FT.FIRMAID = @FIRMAID AND ISNULL(FT.SIL,0) = 0 AND ISNULL(FT.ODEMEHESAPID,0) > 0 AND ISNULL(FT.ODENENTUTAR,0) <> 0
       AND FT.FISTURID IN (51,52,53,54,61,62,63,64) AND ISNULL(FT.FISHESAPID,0) > 0
    UNION ALL
    SELECT FT.ODEMEHESAPID, FT.TARIH,
           CASE WHEN FT.FISTURID IN (52,53,62,63) THEN FT.ODENENTUTAR ELSE 0 END,
           CASE WHEN FT.FISTURID IN (51,54,61,64) THEN FT.ODENENTUTAR ELSE 0 END,
           N'TL',
           CASE WHEN FT.FISTURID IN (52,53,62,63) THEN FT.ODENENTUTAR ELSE 0 END,
           CASE WHEN FT.FISTURID IN (51,54,61,64) THEN FT.ODENENTUTAR ELSE 0 END,
           0, 0, FT.FISTURID, N'Fatura Ödemesi', ISNULL(FT.FATNO,N''), ISNULL(FT.FATNO,N''),
           ISNULL(FT.FATNO,N'') + N' Nolu Fatura Ödemesi', N'FATURA', FT.FATID, ISNULL(FT.SUBEID,0)
      FROM dbo.FATURA FT
     WHERE FT.FIRMAID = @FIRMAID AND ISNULL(FT.SIL,0) = 0 AND ISNULL(FT.ODEMEHESAPID,0) > 0 AND ISNULL(FT.ODENENTUTAR,0) <> 0
       AND FT.FISTURID IN (51,52,53,54,61,62,63,64) AND ISNULL(FT.FISHESAPID,0) > 0
    UNION ALL
    SELECT T.HESAPID, T.TARIH, ISNULL(T.ACIK,0), 0, N'TL', ISNULL(T.ACIK,0), 0,
           0, 0, 0, N'Açık Hesap Satış', CAST(T.DEPOFISID AS NVARCHAR(30)), CAST(T.DEPOFISID AS NVARCHAR(50)),
           CAST(T.DEPOFISID AS NVARCHAR(30)) + N' Nolu Satış Fişi — Açık Hesap', N'TUKETIMFIS', T.DEPOFISID, ISNULL(T.SUBEID,0)
      FROM dbo.TUKETIMFIS T
     WHERE T.FIRMAID = @FIRMAID AND ISNULL(T.SIL,0) = 0 AND ISNULL(T.ACIK,0) <> 0 AND ISNULL(T.HESAPID,0) > 0
       AND ISNULL(T.MUHFISID,0) = 0 AND ISNULL(T.FATID,0) = 0 AND ISNULL(T.ACIKLAMA,N'') <> N'BEKLEME'
)
GO

-- Hesap bakiyeleri (CariServis.BakiyeDoldur/MizanListele/Ekstre devri): @TARIH1..@TARIH2 (gün dahil) toplamları.
CREATE OR ALTER PROCEDURE dbo.MOBIL_HESAPBAKIYE_YENI
    @FIRMAID INT,
    @TARIH1  DATETIME,
    @TARIH2  DATETIME
AS
BEGIN
    SET NOCOUNT ON;
    SELECT HESAPID, SUM(BORC) AS TBORC, SUM(ALACAK) AS TALACAK, SUM(DBORC) AS TDBORC, SUM(DALACAK) AS TDALACAK
      FROM dbo.FNCQ_HESAPHAREKET(@FIRMAID)
     WHERE TARIH >= CAST(@TARIH1 AS DATE) AND TARIH < DATEADD(day, 1, CAST(@TARIH2 AS DATE))
     GROUP BY HESAPID;
END
GO
CREATE OR ALTER PROCEDURE dbo.MOBIL_HESAPBAKIYE_TEK
    @FIRMAID INT,
    @TARIH1  DATETIME,
    @TARIH2  DATETIME,
    @HESAPID INT
AS
BEGIN
    SET NOCOUNT ON;
    SELECT HESAPID, SUM(BORC) AS TBORC, SUM(ALACAK) AS TALACAK, SUM(DBORC) AS TDBORC, SUM(DALACAK) AS TDALACAK
      FROM dbo.FNCQ_HESAPHAREKET(@FIRMAID)
     WHERE HESAPID = @HESAPID AND TARIH >= CAST(@TARIH1 AS DATE) AND TARIH < DATEADD(day, 1, CAST(@TARIH2 AS DATE))
     GROUP BY HESAPID;
END
GO

-- Hesap ekstresi (CariServis.Ekstre): @DEVIRLI=1 ise önce @DONEMBASI..@TARIH-1 devri (BELGENO 'DEVIR'),
-- sonra @TARIH..@TARIH2 hareketleri tarih sırasıyla. Tarihler 'yyyy-MM-dd', kimlikler metin gelir;
-- @PARAMETRE çağıranın kurduğu ek koşuldur (" AND SUBEID=n").
CREATE OR ALTER PROCEDURE dbo.MOBIL_HESAPHAREKET
    @DEVIRLI   INT = 1,
    @DONEMBASI NVARCHAR(20) = '2000-01-01',
    @TARIH     NVARCHAR(20),
    @TARIH2    NVARCHAR(20),
    @FIRMAID   NVARCHAR(20),
    @HESAPID   NVARCHAR(20),
    @PARAMETRE NVARCHAR(MAX) = ''
AS
BEGIN
    SET NOCOUNT ON;
    DECLARE @SQL NVARCHAR(MAX);
    SET @SQL = N'SELECT X.HESAPID, X.TARIH, X.FISTURID, X.FISTURADI, X.FISNO, X.BELGENO, X.ACIKLAMA, X.BORC, X.ALACAK,
                        X.DOVIZ, X.DBORC, X.DALACAK, X.FISID, X.ISLEMID, X.TABLOADI, X.TABLOKAYITID, X.SUBEID,
                        ISNULL(S.SUBEADI, N'''') AS SUBEADI
                   FROM (';
    IF ISNULL(@DEVIRLI, 0) = 1
        SET @SQL = @SQL + N'SELECT 0 AS SIRA, @H AS HESAPID, DATEADD(day, -1, @T1) AS TARIH, 0 AS FISTURID, N''Devir'' AS FISTURADI,
                        N'''' AS FISNO, N''DEVIR'' AS BELGENO, N''Devir'' AS ACIKLAMA,
                        CASE WHEN ISNULL(SUM(BORC - ALACAK), 0) > 0 THEN ISNULL(SUM(BORC - ALACAK), 0) ELSE 0 END AS BORC,
                        CASE WHEN ISNULL(SUM(BORC - ALACAK), 0) < 0 THEN -ISNULL(SUM(BORC - ALACAK), 0) ELSE 0 END AS ALACAK,
                        N''TL'' AS DOVIZ,
                        CASE WHEN ISNULL(SUM(DBORC - DALACAK), 0) > 0 THEN ISNULL(SUM(DBORC - DALACAK), 0) ELSE 0 END AS DBORC,
                        CASE WHEN ISNULL(SUM(DBORC - DALACAK), 0) < 0 THEN -ISNULL(SUM(DBORC - DALACAK), 0) ELSE 0 END AS DALACAK,
                        0 AS FISID, 0 AS ISLEMID, N''DEVIR'' AS TABLOADI, 0 AS TABLOKAYITID, 0 AS SUBEID
                   FROM dbo.FNCQ_HESAPHAREKET(@F)
                  WHERE HESAPID = @H AND TARIH >= @T0 AND TARIH < @T1 ' + ISNULL(@PARAMETRE, N'') + N'
                 UNION ALL ';
    SET @SQL = @SQL + N'SELECT 1, HESAPID, TARIH, FISTURID, FISTURADI, FISNO, BELGENO, ACIKLAMA, BORC, ALACAK,
                        DOVIZ, DBORC, DALACAK, FISID, ISLEMID, TABLOADI, TABLOKAYITID, SUBEID
                   FROM dbo.FNCQ_HESAPHAREKET(@F)
                  WHERE HESAPID = @H AND TARIH >= @T1 AND TARIH < DATEADD(day, 1, @T2) ' + ISNULL(@PARAMETRE, N'') + N'
                ) X
                LEFT JOIN dbo.SUBELER S ON S.SUBEID = X.SUBEID AND S.FIRMAID = @F
                ORDER BY X.SIRA, X.TARIH, X.FISID, X.ISLEMID';
    DECLARE @F INT = CAST(@FIRMAID AS INT), @H INT = CAST(@HESAPID AS INT);
    DECLARE @T0 DATETIME = CAST(@DONEMBASI AS DATETIME), @T1 DATETIME = CAST(@TARIH AS DATETIME), @T2 DATETIME = CAST(@TARIH2 AS DATETIME);
    EXEC sp_executesql @SQL, N'@F INT, @H INT, @T0 DATETIME, @T1 DATETIME, @T2 DATETIME', @F, @H, @T0, @T1, @T2;
END
GO

-- Yaşlandırma (CariYaslandirmaServis): hareketler @T1..@T2 (metin tarihler, firma kimliği metin).
CREATE OR ALTER FUNCTION dbo.FNCQ_QMUHMIZAN_FATURA (@T1 NVARCHAR(20), @T2 NVARCHAR(20), @FSTR NVARCHAR(20))
RETURNS TABLE
AS
RETURN (
    SELECT HESAPID, TARIH, FISTURADI AS FISTURU, BELGENO, ACIKLAMA, BORC, ALACAK, DBORC, DALACAK,
           CASE WHEN ISLEMID > 0 THEN ISLEMID ELSE TABLOKAYITID END AS ISLEMID
      FROM dbo.FNCQ_HESAPHAREKET(CAST(@FSTR AS INT))
     WHERE TARIH >= CAST(@T1 AS DATETIME) AND TARIH < DATEADD(day, 1, CAST(@T2 AS DATETIME))
)
GO

-- Hesap arama (FaturaServis.CariAra/HizmetHesapAra/CariGetir): @PARAMETRE "AND HESAPTIPID IN (...) AND FIRMAID=n ...".
CREATE OR ALTER PROCEDURE dbo.MOBIL_LKMUH_HESAP
    @LIMIT     NVARCHAR(10) = '50',
    @PARAMETRE NVARCHAR(MAX) = ''
AS
BEGIN
    SET NOCOUNT ON;
    DECLARE @SQL NVARCHAR(MAX);
    SET @SQL = N'SELECT TOP ' + CAST(CAST(@LIMIT AS INT) AS NVARCHAR(10))
             + N' HESAPID, FIRMAID, HESAPTIPID, KODU, ACIKLAMA, UNVANI, ADRES1, ADRES2, SEHIR, ILCE, VD, VDNO,
                  ISNULL(NULLIF(LTRIM(RTRIM(DOVIZ)), N''''), N''TL'') AS DOVIZ, EMAIL, GSM, EFATURAPK
                 FROM dbo.MUH_HESAP WHERE ISNULL(SIL,0) = 0 ' + ISNULL(@PARAMETRE, N'');
    IF CHARINDEX(N'ORDER BY', UPPER(ISNULL(@PARAMETRE, N''))) = 0
        SET @SQL = @SQL + N' ORDER BY ACIKLAMA';
    EXEC sp_executesql @SQL;
END
GO

-- Fiş türleri: muhasebe fişleri (MuhasebeFisTuru kataloğu) ve faturalar (FaturaServis.FisTurler, 50 Fiyat Teklifi).
CREATE OR ALTER PROCEDURE dbo.MOBIL_FISTUR
    @LIMIT     NVARCHAR(10) = '100',
    @PARAMETRE NVARCHAR(MAX) = ''
AS
BEGIN
    SET NOCOUNT ON;
    DECLARE @SQL NVARCHAR(MAX);
    SET @SQL = N'SELECT TOP ' + CAST(CAST(@LIMIT AS INT) AS NVARCHAR(10)) + N' FISTURID, FISTURADI FROM (
          SELECT 1 AS FISTURID, N''Kasaya Tahsilat'' AS FISTURADI
          UNION ALL SELECT 2, N''Kasadan Ödeme'' UNION ALL SELECT 3, N''Bankaya Tahsilat'' UNION ALL SELECT 4, N''Bankadan Ödeme''
          UNION ALL SELECT 5, N''Borç Dekontu'' UNION ALL SELECT 6, N''Alacak Dekontu'' UNION ALL SELECT 7, N''Taksitli Tahsilatlar''
          UNION ALL SELECT 8, N''Taksitli Ödemeler'' UNION ALL SELECT 9, N''Virman'' UNION ALL SELECT 41, N''Mahsup''
          UNION ALL SELECT 42, N''Tahsil'' UNION ALL SELECT 43, N''Tediye'' UNION ALL SELECT 48, N''Kapanış'' UNION ALL SELECT 49, N''Açılış''
          UNION ALL SELECT 50, N''Fiyat Teklifi'' UNION ALL SELECT 51, N''Alış Faturası'' UNION ALL SELECT 52, N''Satış Faturası''
          UNION ALL SELECT 53, N''Alış İade Faturası'' UNION ALL SELECT 54, N''Satış İade Faturası''
          UNION ALL SELECT 61, N''Hizmet Alış Faturası'' UNION ALL SELECT 62, N''Hizmet Satış Faturası''
          UNION ALL SELECT 63, N''Hizmet Alış İade Faturası'' UNION ALL SELECT 64, N''Hizmet Satış İade Faturası''
        ) X WHERE 1=1 ' + ISNULL(@PARAMETRE, N'') + N' ORDER BY FISTURID';
    EXEC sp_executesql @SQL;
END
GO

-- Muhasebe fiş numarası (FaturaMuhasebeServis, BankaEkstreServis, MOBIL_FIS_GETFISNO): şube ve yıl içinde sıra,
-- "yyyy" + 6 hane. @TUR (ör. 'Mahsup') numaralamayı ayırmaz.
CREATE OR ALTER FUNCTION dbo.FNMUH_FISNO_VER (@SUBE INT, @TUR NVARCHAR(60), @TARIH DATETIME)
RETURNS NVARCHAR(30)
AS
BEGIN
    RETURN (SELECT CAST(YEAR(@TARIH) AS NVARCHAR(4)) + RIGHT(N'000000' + CAST(COUNT(*) + 1 AS NVARCHAR(10)), 6)
              FROM dbo.MUH_FIS WHERE SUBEID = @SUBE AND YEAR(TARIH) = YEAR(@TARIH));
END
GO
CREATE OR ALTER PROCEDURE dbo.MOBIL_FIS_GETFISNO
    @FIRMAID NVARCHAR(20),
    @SUBEID  NVARCHAR(20)
AS
BEGIN
    SET NOCOUNT ON;
    SELECT dbo.FNMUH_FISNO_VER(CAST(@SUBEID AS INT), N'Mahsup', GETDATE()) AS FISNO;
END
GO

-- Tek satırlı cari fişi (FisServis.FisEkle): satır cari hesaba (@HESAPID) yazılır; fiş türü 1, 3, 6'da alacak,
-- diğerlerinde borç (FisServis.AlacakMi). Karşı hesap (kasa/banka/dekont hesabı) fiş başlığındaki FISHESAPID'dir ve
-- fişi dengeler (FNCQ_HESAPHAREKET); CariListForm / FisServis.FisGuncelle tek satırlı fiş bekler.
CREATE OR ALTER PROCEDURE dbo.MOBIL_FIS_EKLE
    @FIRMAID     INT,
    @SUBEID      INT,
    @HESAPID     INT,
    @FISHESAPID  INT,
    @FISTURID    INT,
    @FISTURU     NVARCHAR(60) = '',
    @TARIH       NVARCHAR(20),
    @BELGENO     NVARCHAR(50) = '',
    @ACIKLAMA    NVARCHAR(250) = '',
    @DOVIZ       NVARCHAR(10) = 'TL',
    @KUR         DECIMAL(18,4) = 1,
    @TUTAR       DECIMAL(18,4),
    @DTUTAR      DECIMAL(18,4) = NULL,
    @ADD_USERID  INT = NULL,
    @FISDEPOID   INT = NULL,
    @VADE        NVARCHAR(20) = NULL,
    @FISDURUMID  INT = 0,
    @MASMERID    INT = NULL,
    @PROJEID     INT = NULL,
    @ISLEMGRUBU1 INT = NULL
AS
BEGIN
    SET NOCOUNT ON;
    DECLARE @T DATETIME = CAST(@TARIH AS DATETIME);
    DECLARE @V DATETIME = CASE WHEN ISNULL(@VADE, N'') = N'' THEN @T ELSE CAST(@VADE AS DATETIME) END;
    DECLARE @DT DECIMAL(18,4) = CASE WHEN ISNULL(@DTUTAR, 0) <= 0 THEN @TUTAR ELSE @DTUTAR END;
    DECLARE @CARIALACAK INT = CASE WHEN @FISTURID IN (1, 3, 6) THEN 1 ELSE 0 END;
    DECLARE @FISNO NVARCHAR(30);
    SELECT @FISNO = dbo.FNMUH_FISNO_VER(@SUBEID, @FISTURU, @T);
    DECLARE @FISID INT;

    INSERT INTO dbo.MUH_FIS (FIRMAID, SUBEID, FISNO, FISTURID, FISTURU, TARIH, VADE, FISHESAPID, BELGENO, ACIKLAMA,
                             DOVIZ, KUR, TOPLAM, DTOPLAM, FISDURUMID, MASMERID, PROJEID, ISLEMGRUBU1, SIL, ADD_DATE, ADD_USERID)
    VALUES (@FIRMAID, @SUBEID, @FISNO, @FISTURID, @FISTURU, @T, @V, @FISHESAPID, @BELGENO, @ACIKLAMA,
            ISNULL(NULLIF(@DOVIZ, N''), N'TL'), @KUR, @TUTAR, @DT, ISNULL(@FISDURUMID, 0), @MASMERID, @PROJEID, @ISLEMGRUBU1, 0, GETDATE(), @ADD_USERID);
    SET @FISID = CAST(SCOPE_IDENTITY() AS INT);

    INSERT INTO dbo.MUH_HESAPISL (FISID, HESAPID, SUBEID, ACIKLAMA, BELGENO, DOVIZ, KUR, TUTAR, DTUTAR,
                                  BORC, ALACAK, DBORC, DALACAK, VADE, MASMERID, PROJEID, ISLEMGRUPID1)
    VALUES (@FISID, @HESAPID, @SUBEID, @ACIKLAMA, @BELGENO, ISNULL(NULLIF(@DOVIZ, N''), N'TL'), @KUR, @TUTAR, @DT,
            CASE WHEN @CARIALACAK = 1 THEN 0 ELSE @TUTAR END, CASE WHEN @CARIALACAK = 1 THEN @TUTAR ELSE 0 END,
            CASE WHEN @CARIALACAK = 1 THEN 0 ELSE @DT END, CASE WHEN @CARIALACAK = 1 THEN @DT ELSE 0 END,
            @V, @MASMERID, @PROJEID, @ISLEMGRUBU1);

    SELECT @FISID AS FISID, @FISNO AS FISNO;
END
GO

-- Çok satırlı fişin (FISUUID ile yazılmış: EmlakServis, TurRezervasyonServis) başlık toplamları satırlardan.
CREATE OR ALTER PROCEDURE dbo.PRE_MUHFISTOPLAM
    @FISUUID UNIQUEIDENTIFIER
AS
BEGIN
    SET NOCOUNT ON;
    UPDATE dbo.MUH_FIS
       SET TOPLAM = (SELECT ISNULL(SUM(ISNULL(BORC,0)),0) FROM dbo.MUH_HESAPISL WHERE FISUUID = @FISUUID),
           DTOPLAM = (SELECT ISNULL(SUM(ISNULL(DBORC,0)),0) FROM dbo.MUH_HESAPISL WHERE FISUUID = @FISUUID)
     WHERE FISUUID = @FISUUID;
END
GO
-- Entegrasyon fişini kaldırır (satırlarıyla): @FISID verilmişse ona, yoksa @FISUUID'ye göre.
CREATE OR ALTER PROCEDURE dbo.PRE_MUHFISSIL
    @FISUUID   NVARCHAR(50) = '',
    @FISID     NVARCHAR(20) = '',
    @PARAMETRE NVARCHAR(MAX) = ''
AS
BEGIN
    SET NOCOUNT ON;
    DECLARE @ID INT = 0;
    IF ISNULL(@FISID, N'') <> N'' SET @ID = CAST(@FISID AS INT);
    IF @ID <= 0 AND ISNULL(@FISUUID, N'') <> N''
        SELECT @ID = FISID FROM dbo.MUH_FIS WHERE CAST(FISUUID AS NVARCHAR(50)) = @FISUUID;
    IF @ID > 0
    BEGIN
        DELETE FROM dbo.MUH_HESAPISL WHERE FISID = @ID;
        DELETE FROM dbo.MUH_FIS WHERE FISID = @ID;
    END
END
GO
-- İşlem fişini siler (SIL=-2); @FATSIL='EVET' ise fişin bağlı olduğu fatura da silinir.
CREATE OR ALTER PROCEDURE dbo.PRE_ISLEMSIL
    @FIRMAID NVARCHAR(20),
    @FISID   NVARCHAR(20),
    @FATSIL  NVARCHAR(10) = 'HAYIR',
    @USERID  NVARCHAR(20) = ''
AS
BEGIN
    SET NOCOUNT ON;
    DECLARE @F INT = CAST(@FIRMAID AS INT), @ID INT = CAST(@FISID AS INT);
    DECLARE @U INT = CASE WHEN ISNULL(@USERID, N'') = N'' THEN NULL ELSE CAST(@USERID AS INT) END;
    IF UPPER(ISNULL(@FATSIL, N'')) = N'EVET'
        UPDATE dbo.FATURA SET SIL = -2, DEL_DATE = GETDATE(), DEL_USERID = @U
         WHERE FIRMAID = @F AND FATID IN (SELECT ENTKAYNAKID FROM dbo.MUH_FIS WHERE FISID = @ID AND ENTKAYNAK = N'FATURA');
    UPDATE dbo.MUH_FIS SET SIL = -2, DEL_DATE = GETDATE(), DEL_USERID = @U WHERE FISID = @ID AND FIRMAID = @F;
END
GO

-- ---------------------------------------------------------------------------------------------
-- Stok hareketleri ve bakiyeler
-- ---------------------------------------------------------------------------------------------

-- Bir firmanın stok hareketleri, depo başına: depo fişleri (GDEPOID giriş, CDEPOID çıkış; transfer iki satır),
-- satış fişleri (TUKETIMFIS, bekleyenler hariç), faturalar (TUR 1 giriş, -1 çıkış; 50 teklif ve hizmet satırları hariç)
-- ve araç kabul parçaları (çıkış). GCADET = GIREN - CIKAN.
CREATE OR ALTER FUNCTION dbo.FNCQ_STOKHAREKET (@FIRMAID INT)
RETURNS TABLE
AS
RETURN (
    SELECT DFI.STOKID, DF.GDEPOID AS DEPOID, ISNULL(DF.CDEPOID,0) AS KDEPOID, DF.TARIH,
           ISNULL(NULLIF(DF.ISLEM,N''), N'DEPO') AS ISLEM, ISNULL(DF.ENO,N'') AS BELGENO,
           ISNULL(DFI.MIKTAR,0) AS GIREN, CAST(0 AS DECIMAL(18,4)) AS CIKAN,
           ISNULL(DFI.FBFIYAT, ISNULL(DFI.BFIYAT,0)) AS FIYAT, ISNULL(DFI.FBMALIYET, ISNULL(DFI.BMALIYET,0)) AS MALIYET,
           0 AS HESAPID, N'DEPOFIS' AS KAYNAK, DF.DEPOFISID AS KAYNAKID
      FROM dbo.DEPOFIS DF JOIN dbo.DEPOFISISL DFI ON DFI.DEPOFISID = DF.DEPOFISID
     WHERE DF.FIRMAID = @FIRMAID AND ISNULL(DF.SIL,0) = 0 AND ISNULL(DFI.SILINDI,0) = 0
       AND ISNULL(DF.GDEPOID,0) > 0 AND ISNULL(DFI.STOKID,0) > 0
    UNION ALL
    SELECT DFI.STOKID, DF.CDEPOID, ISNULL(DF.GDEPOID,0), DF.TARIH,
           ISNULL(NULLIF(DF.ISLEM,N''), N'DEPO'), ISNULL(DF.ENO,N''),
           0, ISNULL(DFI.MIKTAR,0),
           ISNULL(DFI.FBFIYAT, ISNULL(DFI.BFIYAT,0)), ISNULL(DFI.FBMALIYET, ISNULL(DFI.BMALIYET,0)),
           0, N'DEPOFIS', DF.DEPOFISID
      FROM dbo.DEPOFIS DF JOIN dbo.DEPOFISISL DFI ON DFI.DEPOFISID = DF.DEPOFISID
     WHERE DF.FIRMAID = @FIRMAID AND ISNULL(DF.SIL,0) = 0 AND ISNULL(DFI.SILINDI,0) = 0
       AND ISNULL(DF.CDEPOID,0) > 0 AND ISNULL(DFI.STOKID,0) > 0
    UNION ALL
    SELECT TI.STOKID, T.GDEPOID, 0, T.TARIH, ISNULL(NULLIF(T.ISLEM,N''), N'SATIS'), CAST(T.DEPOFISID AS NVARCHAR(30)),
           ISNULL(TI.MIKTAR,0), 0, ISNULL(TI.FBFIYAT, ISNULL(TI.BFIYAT,0)), 0, ISNULL(T.HESAPID,0), N'TUKETIMFIS', T.DEPOFISID
      FROM dbo.TUKETIMFIS T JOIN dbo.TUKETIMFISISL TI ON TI.DEPOFISID = T.DEPOFISID
     WHERE T.FIRMAID = @FIRMAID AND ISNULL(T.SIL,0) = 0 AND ISNULL(TI.SILINDI,0) = 0 AND ISNULL(T.ACIKLAMA,N'') <> N'BEKLEME'
       AND ISNULL(T.GDEPOID,0) > 0 AND ISNULL(TI.STOKID,0) > 0
    UNION ALL
    SELECT TI.STOKID, T.CDEPOID, 0, T.TARIH, ISNULL(NULLIF(T.ISLEM,N''), N'SATIS'), CAST(T.DEPOFISID AS NVARCHAR(30)),
           0, ISNULL(TI.MIKTAR,0), ISNULL(TI.FBFIYAT, ISNULL(TI.BFIYAT,0)), 0, ISNULL(T.HESAPID,0), N'TUKETIMFIS', T.DEPOFISID
      FROM dbo.TUKETIMFIS T JOIN dbo.TUKETIMFISISL TI ON TI.DEPOFISID = T.DEPOFISID
     WHERE T.FIRMAID = @FIRMAID AND ISNULL(T.SIL,0) = 0 AND ISNULL(TI.SILINDI,0) = 0 AND ISNULL(T.ACIKLAMA,N'') <> N'BEKLEME'
       AND ISNULL(T.CDEPOID,0) > 0 AND ISNULL(TI.STOKID,0) > 0
    UNION ALL
    SELECT FI.STOKID, ISNULL(FT.DEPOID,0), 0, FT.TARIH, ISNULL(FT.FISTURADI,N'FATURA'), ISNULL(FT.FATNO,N''),
           CASE WHEN ISNULL(FT.TUR,-1) = 1 THEN ISNULL(FI.ADET,0) ELSE 0 END,
           CASE WHEN ISNULL(FT.TUR,-1) = 1 THEN 0 ELSE ISNULL(FI.ADET,0) END,
           ISNULL(FI.BFIYAT,0), ISNULL(FI.FBMALIYET, ISNULL(FI.BMALIYET,0)), ISNULL(FT.FISHESAPID,0), N'FATURA', FT.FATID
      FROM dbo.FATURA FT JOIN dbo.FATISL FI ON FI.FATID = FT.FATID
     WHERE FT.FIRMAID = @FIRMAID AND ISNULL(FT.SIL,0) = 0 AND ISNULL(FI.SIL,0) = 0 AND ISNULL(FI.SILINDI,0) = 0
       AND FT.FISTURID > 50 AND ISNULL(FT.FARKFATURASI,0) = 0 AND ISNULL(FI.ISLREFID,0) = 0 AND ISNULL(FI.STOKID,0) > 0
    UNION ALL
    SELECT AP.STOKID, ISNULL(AK.CDEPOID,0), 0, AK.TARIH, N'ARAÇ KABUL', CAST(AK.ARACKABULID AS NVARCHAR(30)),
           0, ISNULL(AP.MIKTAR,0), ISNULL(AP.BFIYAT,0), 0, 0, N'ARACKABUL', AK.ARACKABULID
      FROM dbo.ARACKABUL AK JOIN dbo.ARACKABULPARCA AP ON AP.ARACKABULID = AK.ARACKABULID
     WHERE AK.FIRMAID = @FIRMAID AND ISNULL(AK.SIL,0) = 0 AND ISNULL(AP.SILINDI,0) = 0 AND ISNULL(AK.FATID,0) = 0
       AND ISNULL(AP.STOKID,0) > 0
)
GO
-- Depo bazında kalan (DepoFisServis.DepoBakiyeleri, SayimServis.Kalan): @TARIH1..@TARIH2 (gün dahil), tek stok.
CREATE OR ALTER FUNCTION dbo.FNCQ_STOKBAKIYEOZET (@TARIH1 NVARCHAR(20), @TARIH2 NVARCHAR(20), @FIRMAID NVARCHAR(20), @STOKID NVARCHAR(20))
RETURNS TABLE
AS
RETURN (
    SELECT STOKID, DEPOID, SUM(GIREN - CIKAN) AS GCADET
      FROM dbo.FNCQ_STOKHAREKET(CAST(@FIRMAID AS INT))
     WHERE STOKID = CAST(@STOKID AS INT)
       AND TARIH >= CAST(@TARIH1 AS DATETIME) AND TARIH < DATEADD(day, 1, CAST(@TARIH2 AS DATETIME))
     GROUP BY STOKID, DEPOID
)
GO
-- @TARIH'ten önceki (o gün hariç) devir, tüm stoklar, depo bazında (SayimServis.KalanlariYenile/KalanlariGetir).
CREATE OR ALTER FUNCTION dbo.FNCQ_STOKBAKIYE_DEVRI (@TARIH NVARCHAR(20), @FIRMAID NVARCHAR(20))
RETURNS TABLE
AS
RETURN (
    SELECT STOKID, DEPOID, SUM(GIREN - CIKAN) AS GCADET
      FROM dbo.FNCQ_STOKHAREKET(CAST(@FIRMAID AS INT))
     WHERE TARIH < CAST(@TARIH AS DATETIME)
     GROUP BY STOKID, DEPOID
)
GO
-- Stok bakiyeleri (DepoFisServis.BakiyeDoldur): giren / çıkan / kalan; @DEPOID > 0 ise yalnız o depo.
CREATE OR ALTER PROCEDURE dbo.MOBIL_STOKBAKIYE_YENI
    @FIRMAID INT,
    @TARIH1  DATETIME,
    @TARIH2  DATETIME,
    @DEPOID  INT = 0
AS
BEGIN
    SET NOCOUNT ON;
    SELECT STOKID, SUM(GIREN) AS GIREN, SUM(CIKAN) AS CIKAN, SUM(GIREN - CIKAN) AS KALAN
      FROM dbo.FNCQ_STOKHAREKET(@FIRMAID)
     WHERE TARIH >= CAST(@TARIH1 AS DATE) AND TARIH < DATEADD(day, 1, CAST(@TARIH2 AS DATE))
       AND (ISNULL(@DEPOID, 0) = 0 OR DEPOID = @DEPOID)
     GROUP BY STOKID;
END
GO
CREATE OR ALTER PROCEDURE dbo.MOBIL_STOKBAKIYE_TEK
    @FIRMAID INT,
    @TARIH1  DATETIME,
    @TARIH2  DATETIME,
    @STOKID  INT
AS
BEGIN
    SET NOCOUNT ON;
    SELECT STOKID, DEPOID, SUM(GIREN) AS GIREN, SUM(CIKAN) AS CIKAN, SUM(GIREN - CIKAN) AS KALAN
      FROM dbo.FNCQ_STOKHAREKET(@FIRMAID)
     WHERE STOKID = @STOKID AND TARIH >= CAST(@TARIH1 AS DATE) AND TARIH < DATEADD(day, 1, CAST(@TARIH2 AS DATE))
     GROUP BY STOKID, DEPOID;
END
GO
-- Stok hareketleri (StokKartServis.Hareketler): MIKTAR işaretli (giriş +, çıkış -); @PARAMETRE " AND DEPOID=n".
CREATE OR ALTER PROCEDURE dbo.MOBIL_STOKHAREKET
    @TARIH1    NVARCHAR(20),
    @TARIH2    NVARCHAR(20),
    @FIRMAID   NVARCHAR(20),
    @STOKID    NVARCHAR(20),
    @PARAMETRE NVARCHAR(MAX) = ''
AS
BEGIN
    SET NOCOUNT ON;
    DECLARE @F INT = CAST(@FIRMAID AS INT), @S INT = CAST(@STOKID AS INT);
    DECLARE @T1 DATETIME = CAST(@TARIH1 AS DATETIME), @T2 DATETIME = CAST(@TARIH2 AS DATETIME);
    DECLARE @SQL NVARCHAR(MAX) = N'SELECT H.TARIH, H.ISLEM, H.BELGENO, H.KAYNAK, H.KAYNAKID, H.DEPOID,
               ISNULL(D.DEPOADI, N'''') AS DEPOADI, ISNULL(KD.DEPOADI, N'''') AS KDEPOADI,
               H.GIREN - H.CIKAN AS MIKTAR, H.FIYAT AS FBFIYAT, H.MALIYET AS FBMALIYET,
               ISNULL(NULLIF(M.UNVANI, N''''), ISNULL(M.ACIKLAMA, N'''')) AS CARIUNVANI
          FROM (SELECT * FROM dbo.FNCQ_STOKHAREKET(@F)
                 WHERE STOKID = @S AND TARIH >= @T1 AND TARIH < DATEADD(day, 1, @T2) ' + ISNULL(@PARAMETRE, N'') + N') H
          LEFT JOIN dbo.DEPO D ON D.DEPOID = H.DEPOID
          LEFT JOIN dbo.DEPO KD ON KD.DEPOID = H.KDEPOID
          LEFT JOIN dbo.MUH_HESAP M ON M.HESAPID = H.HESAPID
         ORDER BY H.TARIH, H.KAYNAKID';
    EXEC sp_executesql @SQL, N'@F INT, @S INT, @T1 DATETIME, @T2 DATETIME', @F, @S, @T1, @T2;
END
GO

-- ---------------------------------------------------------------------------------------------
-- Stok kartı
-- ---------------------------------------------------------------------------------------------

-- Birimler (StokKartServis.Birimler): SBIRIM tanımları.
CREATE OR ALTER PROCEDURE dbo.MOBIL_SBIRIM
    @FIRMAID INT
AS
BEGIN
    SET NOCOUNT ON;
    SELECT BIRIM FROM dbo.SBIRIM WHERE FIRMAID = @FIRMAID AND ISNULL(SIL,0) = 0 ORDER BY BIRIM;
END
GO
-- Sıradaki firma barkodu (StokKartServis.YeniBarkod, 7 hane; kontrol hanesini çağıran ekler):
-- FIRMABARKOD'daki STOK sayacı bir artırılıp döner; sayaç yoksa satır dönmez.
CREATE OR ALTER PROCEDURE dbo.MOBIL_BARKOD_GETIR
    @FIRMAID    INT,
    @SUBEID     INT = 0,
    @ADD_USERID INT = NULL
AS
BEGIN
    SET NOCOUNT ON;
    UPDATE dbo.FIRMABARKOD SET BARKOD = ISNULL(BARKOD, 1000000) + 1
     WHERE FIRMAID = @FIRMAID AND TUR = N'STOK' AND ISNULL(SIL,0) = 0;
    SELECT TOP 1 CAST(BARKOD AS NVARCHAR(20)) AS BARKOD
      FROM dbo.FIRMABARKOD WHERE FIRMAID = @FIRMAID AND TUR = N'STOK' AND ISNULL(SIL,0) = 0
     ORDER BY FIRMABARKODID;
END
GO
-- Yeni stok (StokKartServis.Ekle): temel alanlar; kalanını çağıran UPDATE ile yazar. STOKID döner.
CREATE OR ALTER PROCEDURE dbo.MOBIL_STOK_EKLE
    @FIRMAID    INT,
    @SUBEID     INT = 0,
    @GRUPID     INT = NULL,
    @BARKOD     NVARCHAR(50) = '',
    @ADI        NVARCHAR(200) = '',
    @SFIYAT1    DECIMAL(18,4) = 0,
    @BIRIM      NVARCHAR(20) = 'ADET',
    @SDOVIZ1    NVARCHAR(10) = 'TL',
    @SFIYAT1KDV INT = 1,
    @ALISKDV    DECIMAL(18,4) = 20,
    @SATISKDV   DECIMAL(18,4) = 20,
    @ADD_USERID INT = NULL,
    @SFIYAT2    DECIMAL(18,4) = 0,
    @SFIYAT3    DECIMAL(18,4) = 0
AS
BEGIN
    SET NOCOUNT ON;
    INSERT INTO dbo.STOK (FIRMAID, SUBEID, GRUPID, STOKGRUPID, BARKOD, KODU, ADI, SFIYAT1, SFIYAT2, SFIYAT3, BIRIM, SDOVIZ1,
                          SFIYAT1KDV, ALISKDV, SATISKDV, SIL, ADD_DATE, ADD_USERID)
    VALUES (@FIRMAID, @SUBEID, @GRUPID, @GRUPID, @BARKOD, @BARKOD, @ADI, @SFIYAT1, @SFIYAT2, @SFIYAT3, ISNULL(NULLIF(@BIRIM, N''), N'ADET'),
            ISNULL(NULLIF(@SDOVIZ1, N''), N'TL'), @SFIYAT1KDV, @ALISKDV, @SATISKDV, 0, GETDATE(), @ADD_USERID);
    SELECT CAST(SCOPE_IDENTITY() AS INT) AS STOKID;
END
GO
-- Stok kartının temel alanları (StokKartServis.Guncelle, StokFiyatServis.Guncelle).
CREATE OR ALTER PROCEDURE dbo.MOBIL_STOK_DUZELT
    @STOKID      INT,
    @GRUPID      INT = NULL,
    @BARKOD      NVARCHAR(50) = '',
    @ADI         NVARCHAR(200) = '',
    @SFIYAT1     DECIMAL(18,4) = 0,
    @SFIYAT2     DECIMAL(18,4) = 0,
    @SFIYAT3     DECIMAL(18,4) = 0,
    @BIRIM       NVARCHAR(20) = 'ADET',
    @SDOVIZ1     NVARCHAR(10) = 'TL',
    @SFIYAT1KDV  INT = 1,
    @ALISKDV     DECIMAL(18,4) = 20,
    @SATISKDV    DECIMAL(18,4) = 20,
    @EDIT_USERID INT = NULL
AS
BEGIN
    SET NOCOUNT ON;
    UPDATE dbo.STOK
       SET GRUPID = @GRUPID, BARKOD = @BARKOD, ADI = @ADI, SFIYAT1 = @SFIYAT1, SFIYAT2 = @SFIYAT2, SFIYAT3 = @SFIYAT3,
           BIRIM = ISNULL(NULLIF(@BIRIM, N''), N'ADET'), SDOVIZ1 = ISNULL(NULLIF(@SDOVIZ1, N''), N'TL'),
           SFIYAT1KDV = @SFIYAT1KDV, ALISKDV = @ALISKDV, SATISKDV = @SATISKDV,
           EDIT_DATE = GETDATE(), EDIT_USERID = @EDIT_USERID
     WHERE STOKID = @STOKID;
END
GO
-- Toplu fiyat işlemi (StokFiyatServis.TopluIslem, StokFiyatlandirmaForm): FIYAT1 (SFIYAT1=@FIYAT), YUZDE1 (SFIYAT1 %@KARORANI),
-- MALIYETKAR (SFIYAT1 = maliyet + %@KARORANI), KDV (SATISKDV=@KDVORAN), GRUP (@GRUPID), BIRIM, GGRUP (ÖKC kısmı).
CREATE OR ALTER PROCEDURE dbo.MOBIL_STOK_FIYAT_ISLEM
    @FIRMAID    INT,
    @GRUPID     INT = NULL,
    @STOKID     INT,
    @KGFIYATI   DECIMAL(18,4) = NULL,
    @SALISFIYAT DECIMAL(18,4) = NULL,
    @KARORANI   DECIMAL(18,4) = NULL,
    @ISLEMTURU  NVARCHAR(20),
    @ASGARI     DECIMAL(18,4) = NULL,
    @OPTIMAL    DECIMAL(18,4) = NULL,
    @FIYAT      DECIMAL(18,4) = NULL,
    @KDVORAN    INT = NULL,
    @BIRIM      NVARCHAR(20) = '',
    @GGRUP      NVARCHAR(20) = ''
AS
BEGIN
    SET NOCOUNT ON;
    SET @GRUPID = ISNULL(@GRUPID, -1); SET @KARORANI = ISNULL(@KARORANI, -1); SET @FIYAT = ISNULL(@FIYAT, -1);
    SET @KDVORAN = ISNULL(@KDVORAN, -1);
    IF @ISLEMTURU = N'FIYAT1' AND @FIYAT >= 0
        UPDATE dbo.STOK SET SFIYAT1 = @FIYAT, EDIT_DATE = GETDATE() WHERE STOKID = @STOKID AND FIRMAID = @FIRMAID;
    ELSE IF @ISLEMTURU = N'YUZDE1' AND @KARORANI > -100
        UPDATE dbo.STOK SET SFIYAT1 = ROUND(ISNULL(SFIYAT1,0) * (100 + @KARORANI) / 100, 2), EDIT_DATE = GETDATE()
         WHERE STOKID = @STOKID AND FIRMAID = @FIRMAID;
    ELSE IF @ISLEMTURU = N'MALIYETKAR' AND @KARORANI > -100
        UPDATE dbo.STOK SET SFIYAT1 = ROUND(ISNULL(NULLIF(MALIYET,0), ISNULL(SALISFIYAT,0)) * (100 + @KARORANI) / 100, 2), EDIT_DATE = GETDATE()
         WHERE STOKID = @STOKID AND FIRMAID = @FIRMAID;
    ELSE IF @ISLEMTURU = N'KDV' AND @KDVORAN >= 0
        UPDATE dbo.STOK SET SATISKDV = @KDVORAN, EDIT_DATE = GETDATE() WHERE STOKID = @STOKID AND FIRMAID = @FIRMAID;
    ELSE IF @ISLEMTURU = N'GRUP' AND @GRUPID > 0
        UPDATE dbo.STOK SET GRUPID = @GRUPID, STOKGRUPID = @GRUPID, EDIT_DATE = GETDATE() WHERE STOKID = @STOKID AND FIRMAID = @FIRMAID;
    ELSE IF @ISLEMTURU = N'BIRIM' AND ISNULL(@BIRIM, N'') <> N''
        UPDATE dbo.STOK SET BIRIM = @BIRIM, EDIT_DATE = GETDATE() WHERE STOKID = @STOKID AND FIRMAID = @FIRMAID;
    ELSE IF @ISLEMTURU = N'GGRUP' AND ISNULL(@GGRUP, N'') <> N''
        UPDATE dbo.STOK SET GGRUP = @GGRUP, EDIT_DATE = GETDATE() WHERE STOKID = @STOKID AND FIRMAID = @FIRMAID;
END
GO

-- ---------------------------------------------------------------------------------------------
-- Fatura
-- ---------------------------------------------------------------------------------------------

-- Fatura listesi/başlığı (FaturaServis.Listele/Getir): @PARAMETRE "AND FATURA.FIRMAID=n ... ORDER BY FATURA.TARIH DESC".
CREATE OR ALTER PROCEDURE dbo.MOBIL_FATURA
    @LIMIT     NVARCHAR(10) = '500',
    @PARAMETRE NVARCHAR(MAX) = ''
AS
BEGIN
    SET NOCOUNT ON;
    DECLARE @SQL NVARCHAR(MAX);
    SET @SQL = N'SELECT TOP ' + CAST(CAST(@LIMIT AS INT) AS NVARCHAR(10)) + N' FATURA.*,
                  D.EFATNO, D.EFATTURU, D.EFATURADURUM, D.EDEVLETDURUM, D.UUID
                 FROM dbo.FATURA
                 LEFT JOIN dbo.FATURADETAY D ON D.FATID = FATURA.FATID
                WHERE 1=1 ' + ISNULL(@PARAMETRE, N'');
    EXEC sp_executesql @SQL;
END
GO
-- Fatura başlığı ekler (FaturaServis.Ekle, EfaturaServis gelen fatura); FATID döner.
CREATE OR ALTER PROCEDURE dbo.MOBIL_FATURAEKLE
    @FIRMAID    INT,
    @SUBEID     INT = 0,
    @DEPOID     INT = 0,
    @TUR        INT = NULL,
    @FISTURID   INT,
    @FISTURADI  NVARCHAR(60) = '',
    @FISHESAPID INT = 0,
    @UNVANI     NVARCHAR(250) = '',
    @ADRES1     NVARCHAR(250) = '',
    @ADRES2     NVARCHAR(250) = '',
    @VD         NVARCHAR(100) = '',
    @VDNO       NVARCHAR(20) = '',
    @FATNO      NVARCHAR(50) = '',
    @TARIH      DATETIME,
    @VADE       DATETIME = NULL,
    @ACIKLAMA   NVARCHAR(250) = '',
    @DOVIZ      NVARCHAR(10) = 'TL',
    @KUR        DECIMAL(18,6) = 1,
    @TOPLAM     DECIMAL(18,4) = 0,
    @KDV        DECIMAL(18,4) = 0,
    @GTOPLAM    DECIMAL(18,4) = 0,
    @ADD_USERID INT = NULL
AS
BEGIN
    SET NOCOUNT ON;
    INSERT INTO dbo.FATURA (FIRMAID, SUBEID, DEPOID, TUR, FISTURID, FISTURADI, FISHESAPID, HESAPID, UNVANI, ADRES1, ADRES2, VD, VDNO,
                            FATNO, TARIH, VADE, ACIKLAMA, DOVIZ, KUR, TOPLAM, KDV, GTOPLAM, FISIVAR, SIL, ADD_DATE, ADD_USERID)
    VALUES (@FIRMAID, @SUBEID, @DEPOID, ISNULL(@TUR, -1), @FISTURID, @FISTURADI, @FISHESAPID, @FISHESAPID, @UNVANI, @ADRES1, @ADRES2, @VD, @VDNO,
            @FATNO, @TARIH, ISNULL(@VADE, @TARIH), @ACIKLAMA, ISNULL(NULLIF(@DOVIZ, N''), N'TL'), @KUR, @TOPLAM, @KDV, @GTOPLAM, 0, 0, GETDATE(), @ADD_USERID);
    SELECT CAST(SCOPE_IDENTITY() AS INT) AS FATID;
END
GO
-- Fatura satırı ekler (FaturaServis.SatirlariYaz, EfaturaServis); FATISLID döner. Kalan kolonları çağıran yazar.
CREATE OR ALTER PROCEDURE dbo.MOBIL_FATISLEEKLE
    @FATID      INT,
    @STOKID     INT = NULL,
    @HESAPID    INT = 0,
    @BARKOD     NVARCHAR(50) = '',
    @ADET       DECIMAL(18,4) = 1,
    @BFIYAT     DECIMAL(18,4) = 0,
    @KDV        DECIMAL(18,4) = 0,
    @FBIRIM     NVARCHAR(20) = 'ADET',
    @SATIRIND   DECIMAL(18,4) = 0,
    @ACIKLAMA   NVARCHAR(250) = '',
    @FATFIRMAID INT = NULL
AS
BEGIN
    SET NOCOUNT ON;
    INSERT INTO dbo.FATISL (FATID, FIRMAID, STOKID, HESAPID, BARKOD, ADET, BFIYAT, FBFIYAT, KDV, FBIRIM, SATIRIND, ACIKLAMA, SIL, SILINDI)
    VALUES (@FATID, @FATFIRMAID, ISNULL(@STOKID, -1), @HESAPID, @BARKOD, @ADET, @BFIYAT, @BFIYAT, @KDV, ISNULL(NULLIF(@FBIRIM, N''), N'ADET'), @SATIRIND, @ACIKLAMA, 0, 0);
    SELECT CAST(SCOPE_IDENTITY() AS INT) AS FATISLID;
END
GO
-- Faturalık stok arama (FaturaServis.StokAra/StokGetir): @PARAMETRE "AND FIRMAID=n AND (ADI LIKE ...)".
CREATE OR ALTER PROCEDURE dbo.MOBIL_LKSTOK_FATURA
    @PARAMETRE NVARCHAR(MAX) = ''
AS
BEGIN
    SET NOCOUNT ON;
    DECLARE @SQL NVARCHAR(MAX) = N'SELECT TOP 500 * FROM (
            SELECT STOKID, FIRMAID, KODU, ADI, BARKOD, ISNULL(NULLIF(BIRIM, N''''), N''ADET'') AS BIRIM, FATURABIRIMI,
                   SATISKDV, ALISKDV, SFIYAT1, SFIYAT1KDV, MALIYET, SALISFIYAT AS SONALISF, TURU, GRUPID, OTV, OIV
              FROM dbo.STOK WHERE ISNULL(SIL,0) = 0) X
         WHERE 1=1 ' + ISNULL(@PARAMETRE, N'') + N' ORDER BY ADI';
    EXEC sp_executesql @SQL;
END
GO
-- e-Devlet durumu (FATURADETAY.EDEVLETDURUM), e-fatura durumu (EFATURADURUM; EfaturaServis: 2 numara verildi,
-- 4 gönderildi, 5 hatalı, 6 tamamlandı) ve e-fatura türü (EFATTURU; UblFaturaOlustur: 1 TICARIFATURA).
CREATE OR ALTER PROCEDURE dbo.PRL_EDEVLETDURUM
    @LIMIT     NVARCHAR(10) = '10',
    @PARAMETRE NVARCHAR(MAX) = ''
AS
BEGIN
    SET NOCOUNT ON;
    SELECT 0 AS ID, N'Belirlenmedi' AS EDURUM UNION ALL SELECT 1, N'E-Fatura' UNION ALL SELECT 2, N'E-Arşiv' ORDER BY 1;
END
GO
CREATE OR ALTER PROCEDURE dbo.PRL_EFATURADURUM
    @LIMIT     NVARCHAR(10) = '20',
    @PARAMETRE NVARCHAR(MAX) = ''
AS
BEGIN
    SET NOCOUNT ON;
    SELECT 0 AS ID, N'Gönderilmedi' AS EDURUM UNION ALL SELECT 2, N'Numara Verildi' UNION ALL SELECT 4, N'Gönderildi'
    UNION ALL SELECT 5, N'Hatalı' UNION ALL SELECT 6, N'Tamamlandı' ORDER BY 1;
END
GO
CREATE OR ALTER PROCEDURE dbo.PRL_EFATTUR
    @LIMIT     NVARCHAR(10) = '10',
    @PARAMETRE NVARCHAR(MAX) = ''
AS
BEGIN
    SET NOCOUNT ON;
    SELECT 0 AS ID, N'TEMEL FATURA' AS EDURUM UNION ALL SELECT 1, N'TİCARİ FATURA' UNION ALL SELECT 3, N'E-ARŞİV' ORDER BY 1;
END
GO
-- KDV muafiyet / tevkifat kodları (FaturaServis.KdvMuafKodlari): @PARAMETRE "AND FIRMAID=n AND ISNULL(SIL,0)=0 ...".
CREATE OR ALTER PROCEDURE dbo.PRL_KDVMUAFTANIM
    @LIMIT     NVARCHAR(10) = '30',
    @PARAMETRE NVARCHAR(MAX) = ''
AS
BEGIN
    SET NOCOUNT ON;
    DECLARE @SQL NVARCHAR(MAX);
    SET @SQL = N'SELECT TOP ' + CAST(CAST(@LIMIT AS INT) AS NVARCHAR(10)) + N' ID, KODU, ACIKLAMA, ORAN, TIP
                 FROM dbo.KDVMUAFTANIM WHERE 1=1 ' + ISNULL(@PARAMETRE, N'');
    IF CHARINDEX(N'ORDER BY', UPPER(ISNULL(@PARAMETRE, N''))) = 0
        SET @SQL = @SQL + N' ORDER BY KODU';
    EXEC sp_executesql @SQL;
END
GO

-- ---------------------------------------------------------------------------------------------
-- Sipariş
-- ---------------------------------------------------------------------------------------------
CREATE OR ALTER PROCEDURE dbo.MOBIL_SIPARISEKLE
    @FIRMAID     INT,
    @SUBEID      INT = 0,
    @DEPOID      INT = 0,
    @HESAPID     INT = 0,
    @TARIH       DATETIME,
    @ACIKLAMA    NVARCHAR(250) = '',
    @SIPARISTURU NVARCHAR(20) = N'DışSipariş',
    @TMIKTAR     DECIMAL(18,4) = 0,
    @TTUTAR      DECIMAL(18,4) = 0,
    @ADD_USERID  INT = NULL
AS
BEGIN
    SET NOCOUNT ON;
    INSERT INTO dbo.SIPARIS (FIRMAID, SUBEID, DEPOID, HESAPID, TARIH, ACIKLAMA, SIPARISTURU, SIPARISDURUM, TMIKTAR, TTUTAR,
                             FTKESILDI, SIL, ADD_DATE, ADD_USERID)
    VALUES (@FIRMAID, @SUBEID, @DEPOID, @HESAPID, @TARIH, @ACIKLAMA, @SIPARISTURU, 0, @TMIKTAR, @TTUTAR, 0, 0, GETDATE(), @ADD_USERID);
    SELECT CAST(SCOPE_IDENTITY() AS INT) AS SIPARISID;
END
GO
CREATE OR ALTER PROCEDURE dbo.MOBIL_SIPARISDETAYEKLE
    @SIPARISID INT,
    @STOKID    INT,
    @BARKOD    NVARCHAR(50) = '',
    @MIKTAR    DECIMAL(18,4) = 1,
    @BFIYAT    DECIMAL(18,4) = 0,
    @FBIRIM    NVARCHAR(20) = 'ADET',
    @ACIKLAMA  NVARCHAR(250) = '',
    @TOPLAM    DECIMAL(18,4) = 0
AS
BEGIN
    SET NOCOUNT ON;
    INSERT INTO dbo.SIPARISDETAY (SIPARISID, STOKID, BARKOD, MIKTAR, BFIYAT, FBIRIM, ACIKLAMA, TOPLAM)
    VALUES (@SIPARISID, @STOKID, @BARKOD, @MIKTAR, @BFIYAT, ISNULL(NULLIF(@FBIRIM, N''), N'ADET'), @ACIKLAMA, @TOPLAM);
END
GO
