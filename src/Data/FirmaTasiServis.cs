/*
 * Copies one firm's rows between two SQL Server databases, one table at a time, in the fixed order
 * of Tablolar. Aktar first runs HedefFirmaKontrol and stops before any write unless the target
 * row's code matches. It then calls AktarTablo for each table, which counts with Say, copies only
 * the columns both sides share, and deletes then bulk-inserts inside its own transaction. When
 * ofsetliYaz is set, one offset map is built before the first write and passed to every AktarTablo
 * call. Onizle uses the same counting query and writes nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Microsoft.Data.SqlClient;

namespace ElmeMex.Masaustu.Data
{
    /// <summary>
    /// Bir firmanın (FIRMAID) verisini kaynak veritabanından hedef veritabanına taşır.
    ///
    /// Hedefte aynı FIRMAID ile bir firma bulunmalı ve firma kodu beklenen kodla
    /// uyuşmalıdır; aksi halde hiçbir şey yazılmaz. Her tablo için hedefteki firma
    /// satırları silinir, kaynaktaki satırlar toplu kopyalama ile (kimlikler korunarak)
    /// aynı işlem içinde yazılır. Üst-çocuk tablolarda firma filtresi üst tablo
    /// üzerinden uygulanır.
    ///
    /// ── ID OFSET ──────────────────────────────────────────────────────────────────
    /// Ofsetli yazmada her tablo için hedefteki MAX(PK) + OfsetPay hesaplanır; PK ve
    /// bilinen FK kolonları ilgili tablonun ofseti kadar kaydırılarak yazılır, ardından
    /// kimlik sayacı ofset + kaynaktaki en büyük PK değerine ayarlanır.
    /// </summary>
    public static class FirmaTasiServis
    {
        /// <summary>
        /// Gap added above the target's current maximum key. For example, if the target's largest
        /// FATID is 5000, the offset is 6000, so source FATID 1 is written as 6001.
        /// </summary>
        private const long OfsetPay = 1000L;

        /// <summary>
        /// Describes one table. When UstTablo is null, the table has its own FIRMAID column.
        /// Otherwise its rows are tied to a firm by joining CocukKolon in this table to
        /// EtkinUstKolon in UstTablo.
        /// </summary>
        public sealed record TabloTanim(string Tablo, string PkKolonu, string? UstTablo = null,
                                        string? CocukKolon = null, string? UstKolon = null)
        {
            /// <summary>
            /// The parent-side join column falls back to the child column name when UstKolon is not
            /// given. For MUH_BANKAEKSTRE_DETAY this gives T.BANKAEKSTREID = P.ID, and for FATISL
            /// it gives T.FATID = P.FATID.
            /// </summary>
            public string EtkinUstKolon => UstKolon ?? CocukKolon ?? "";
        }

        /// <summary>
        /// One preview row. Kaynak and Hedef are row counts, and -1 in both marks a count that
        /// failed, with the message in Hata. Hata is null when both counts succeeded.
        /// </summary>
        public sealed record OnizlemeSatiri(string Tablo, long Kaynak, long Hedef, string? Hata);

        /// <summary>
        /// KoduUyusuyor is false whenever Bulundu is false, so both guards in Aktar see a missing
        /// firm as a stop.
        /// </summary>
        public sealed record HedefFirmaSonucu(bool Bulundu, string Kodu, string Unvani, bool KoduUyusuyor);

        /// <summary>
        /// The array order is the processing order in Onizle, in the offset pass and in the
        /// transfer loop. Each parent appears before the children that join to it, for example STOK
        /// before STOKPAKET and FATURA before FATISL. Since every table commits separately, a later
        /// failure leaves the tables before it already written.
        /// </summary>
        public static readonly TabloTanim[] Tablolar =
        [
            // Üst tablolar
            new("DEPO", "DEPOID"), new("DEPART", "DEPARTMANID"), new("SBIRIM", "SBIRIMID"),
            new("RENKLER", "RENKLERID"), new("BEDENLER", "BEDENLERID"), new("DOVIZ", "DOVIZID"),
            new("MUH_BANKATANIM", "BANKAID"), new("CONFIG", "CONFIGID"),
            new("RAPORLAR", "RAPORLARID"), new("TUSGRUP", "TUSGRUPID"),
            // Emlak / site / ajanda
            new("EMLAKTIP", "EMLAKTIPID"), new("EMLAKSTDNOT", "EMLAKSTDNOTID"),
            new("SITEGENELKURUL", "SITEGENELKURULID"), new("SITEKULLANICILAR", "SITEKULLANICILARID"),
            new("AJANDAKAYNAK", "RESOURCEID"), new("FIRMABARKOD", "FIRMABARKODID"),
            new("SAYACLAR", "SAYACLARID"), new("GELIRGRUP", "GGID"),
            new("SGRUP", "SGRUPID"), new("STOKMARKA", "MARKAID"),
            new("MUH_HESAP", "HESAPID"), new("MUH_HESAP_ALTCARI", "ALTCARIID"),
            new("MUH_GRUP", "GRUPID"), new("NOVAUSER", "NOVAUSERID"),
            new("CARIKART", "CARIID"), new("GARSON", "GARSONID"),
            new("NOVAUSERD", "NOVAUSERDID"), new("FIRMAMODUL", "FIRMAMODULID"),
            new("USERGRID", "USERGRIDID"), new("DINAMIKRAPOR", "DINAMIKRAPORID"),
            new("STOK", "STOKID"), new("BARKOD", "BARKODID"), new("SUBEFIYAT", "SUBEFIYATID"),
            new("STOKPAKET", "STOKPAKETID", "STOK", "STOKID", "STOKID"),
            new("RECETE", "RECETEID", "STOK", "STOKID", "STOKID"),
            new("TUSSTOK", "TUSSTOKID", "TUSGRUP", "TUSGRUPID", "TUSGRUPID"),
            new("STOKINDIRIM", "STOKINDIRIMID"), new("TUSSUBE", "TUSSUBEID"),
            new("MASALAR", "MASAID"), new("SPAMEKAN", "SPAMEKANID"),
            new("TUSSUBEGRUP", "TUSSUBEGRUPID", "TUSSUBE", "TUSSUBEID", "TUSSUBEID"),
            new("STOKINDIRIMDETAY", "STOKINDIRIMDETAYID", "STOKINDIRIM", "STOKINDIRIMID", "STOKINDIRIMID"),
            new("SPAGOREVLI", "SPAGOREVLIID"),
            new("MUH_FIS", "FISID"), new("MUH_HESAPISL", "ISLEMID", "MUH_FIS", "FISID", "FISID"),
            new("CEKLER", "CEKID"), new("CEKKARNESI", "CEKKARNESIID"),
            new("CEKKARNEDETAY", "CEKKARNEDETAYID", "CEKKARNESI", "CEKKARNESIID", "CEKKARNESIID"),
            new("MUH_BANKAEKSTRE", "ID"),
            new("MUH_BANKAEKSTRE_DETAY", "ID", "MUH_BANKAEKSTRE", "BANKAEKSTREID", "ID"),
            new("BANKAKREDI", "BANKAKREDIID"),
            new("BANKAKREDIDETAY", "BANKAKREDIDETAYID", "BANKAKREDI", "BANKAKREDIID", "BANKAKREDIID"),
            new("FATURA", "FATID"), new("FATISL", "FATISLID", "FATURA", "FATID", "FATID"),
            new("FATURADETAY", "FATURADETAYID", "FATURA", "FATID", "FATID"),
            new("FATURAEK", "FATURAEKID", "FATURA", "FATID", "FATID"),
            new("FATURAVERGI", "FATURAVERGIID", "FATURA", "FATID", "FATID"),
            new("FATURAIRSALIYE", "FATIRSID", "FATURA", "FATID", "FATID"),
            new("TUKETIMFIS", "DEPOFISID"), new("TUKETIMFISISL", "DEPOFISISLID", "TUKETIMFIS", "DEPOFISID", "DEPOFISID"),
            new("SATISODEME", "SATISODEMEID", "TUKETIMFIS", "DEPOFISID", "DEPOFISID"),
            new("DEPOFIS", "DEPOFISID"), new("DEPOFISISL", "DEPOFISISLID", "DEPOFIS", "DEPOFISID", "DEPOFISID"),
            new("SAYIMFIS", "SAYIMFISID"), new("SAYIMFISARSIV", "SAYIMFISID"),
            new("SERILOT", "SERILOTID"), new("DOVIZISL", "DOVIZISLID"),
            new("ADISYON", "FISCOUNTER"), new("ADSSATIR", "COUNTER", "ADISYON", "FISCOUNTER", "FISCOUNTER"),
            new("ADSODEME", "ADSODEMEID", "ADISYON", "FISCOUNTER", "FISCOUNTER"),
            new("CARIBILET", "CARIBILETID"), new("CARIEKKART", "CARIEKKARTID", "CARIKART", "CARIID", "CARIID"),
            new("SPAFIS", "SPAFISID"), new("SPAODEME", "SPAODEMEID", "SPAFIS", "SPAFISID", "SPAFISID"),
            new("AJANDA", "ID"),
            new("SIPARIS", "SIPARISID"), new("SIPARISDETAY", "SIPARISDETAYID", "SIPARIS", "SIPARISID", "SIPARISID"),
            new("SOZLESME", "SOZLESMEID"), new("SOZLESMEDETAY", "SOZLESMEDETAYID", "SOZLESME", "SOZLESMEID", "SOZLESMEID"),
            new("EMLAKSATIS", "EMLAKSATISID"), new("EMLAKDAIRE", "EMLAKDAIREID", "EMLAKSATIS", "EMLAKSATISID", "EMLAKSATISID"),
            new("EMLAKDOSYA", "EMLAKDOSYAID", "EMLAKSATIS", "EMLAKSATISID", "EMLAKSATISID"),
            new("EMLAKINDEK", "EMLAKINDEKID", "EMLAKSATIS", "EMLAKSATISID", "EMLAKSATISID"),
            new("EMLAKSATISKOM", "EMLAKSATISKOMID", "EMLAKSATIS", "EMLAKSATISID", "EMLAKSATISID"),
            new("EMLAKSATISNOT", "EMLAKSATISNOTID", "EMLAKSATIS", "EMLAKSATISID", "EMLAKSATISID"),
            new("EMLAKTAKSIT", "EMLAKTAKSITID", "EMLAKSATIS", "EMLAKSATISID", "EMLAKSATISID"),
            new("EMLAKKIRALAMA", "EMLAKKIRALAMAID"),
            new("EMLAKKIRADOSYA", "EMLAKKIRADOSYAID", "EMLAKKIRALAMA", "EMLAKKIRALAMAID", "EMLAKKIRALAMAID"),
            new("EMLAKKIRATAKSIT", "EMLAKKIRATAKSITID", "EMLAKKIRALAMA", "EMLAKKIRALAMAID", "EMLAKKIRALAMAID"),
            new("PROJEBLOK", "PROJEBLOKID"), new("EMLAKTRANSFER", "EMLAKTRANSFERID"),
            new("AIDATFIS", "AIDATFISID"), new("AIDATISLEM", "AIDATISLEMID", "AIDATFIS", "AIDATFISID", "AIDATFISID"),
            new("SITEKULLANICIHESAP", "SITEKULLANICIHESAPID", "SITEKULLANICILAR", "SITEKULLANICILARID", "SITEKULLANICILARID"),
            new("BELGELER", "BELGELERID"),
        ];

        /// <summary>Tablo başına FK kolonları ve başvurdukları tablo; ofsetli yazmada
        /// bu kolonlar başvurulan tablonun ofseti kadar kaydırılır.</summary>
        private static readonly Dictionary<string, (string Kolon, string Tablo)[]> FkReferanslari =
            new(StringComparer.OrdinalIgnoreCase)
            {
                ["DEPO"] = [("NSATISHESAPID", "MUH_HESAP"), ("KKSATISHESAPID", "MUH_HESAP"), ("ACIKHESAPID", "MUH_HESAP"), ("MERKEZDEPOID", "DEPO")],
                ["MUH_HESAP"] = [("BANKAID", "MUH_BANKATANIM")],
                ["MUH_HESAP_ALTCARI"] = [("HESAPID", "MUH_HESAP")],
                ["MUH_GRUP"] = [("SATICIHESAPID", "MUH_HESAP"), ("KOMGELIRHESAPID", "MUH_HESAP"), ("KOMGIDERHESAPID", "MUH_HESAP"),
                                ("STOKHESAPID", "MUH_HESAP"), ("MUSTERIHESAPID", "MUH_HESAP"), ("ANAGRUPID", "MUH_GRUP")],
                ["NOVAUSER"] = [("DEPOID", "DEPO"), ("GARSONID", "GARSON")],
                ["CARIKART"] = [("HESAPID", "MUH_HESAP"), ("GRUPID", "MUH_GRUP")],
                ["GARSON"] = [("GHESAPID", "MUH_HESAP")],
                ["FIRMAMODUL"] = [],
                ["STOK"] = [("GRUPID", "SGRUP"), ("MARKAID", "STOKMARKA"), ("BIRIMID", "SBIRIM"), ("BIRIM2ID", "SBIRIM"),
                            ("BIRIM3ID", "SBIRIM"), ("BIRIM4ID", "SBIRIM"), ("BIRIM5ID", "SBIRIM"), ("RENKID", "RENKLER"),
                            ("BEDENID", "BEDENLER")],
                ["BARKOD"] = [("STOKID", "STOK")],
                ["SUBEFIYAT"] = [("STOKID", "STOK"), ("DEPOID", "DEPO")],
                ["STOKPAKET"] = [("STOKID", "STOK"), ("SECSTOKID", "STOK")],
                ["RECETE"] = [("STOKID", "STOK"), ("URUNID", "STOK"), ("SARFDEPOID", "DEPO")],
                ["TUSSTOK"] = [("TUSGRUPID", "TUSGRUP"), ("STOKID", "STOK")],
                ["TUSSUBE"] = [("DEPOID", "DEPO")],
                ["MASALAR"] = [("DEPID", "DEPART")],
                ["SPAMEKAN"] = [("DEPOID", "DEPO")],
                ["TUSSUBEGRUP"] = [("TUSSUBEID", "TUSSUBE"), ("TUSGRUPID", "TUSGRUP")],
                ["STOKINDIRIM"] = [("DEPOID", "DEPO")],
                ["STOKINDIRIMDETAY"] = [("STOKINDIRIMID", "STOKINDIRIM"), ("STOKID", "STOK")],
                ["SPAGOREVLI"] = [("SPAMEKANID", "SPAMEKAN")],
                ["MUH_FIS"] = [("FISHESAPID", "MUH_HESAP"), ("FISHESAPID2", "MUH_HESAP"), ("KARSIHESAPID", "MUH_HESAP")],
                ["MUH_HESAPISL"] = [("FISID", "MUH_FIS"), ("HESAPID", "MUH_HESAP"), ("CEKID", "CEKLER"),
                                    ("BANKAEKSTREDETAYID", "MUH_BANKAEKSTRE_DETAY")],
                ["CEKLER"] = [("HESAPID", "MUH_HESAP"), ("CEKHESAPID", "MUH_HESAP"), ("SONHESAPID", "MUH_HESAP"),
                              ("ILKFISID", "MUH_FIS"), ("SONFISID", "MUH_FIS")],
                ["CEKKARNESI"] = [("BANKAHESAPID", "MUH_HESAP"), ("BANKAID", "MUH_BANKATANIM")],
                ["CEKKARNEDETAY"] = [("CEKKARNESIID", "CEKKARNESI"), ("CEKID", "CEKLER")],
                ["MUH_BANKAEKSTRE"] = [("HESAPID", "MUH_HESAP"), ("BANKAID", "MUH_BANKATANIM")],
                ["MUH_BANKAEKSTRE_DETAY"] = [("BANKAEKSTREID", "MUH_BANKAEKSTRE"), ("KARSIHESAPID", "MUH_HESAP"),
                                             ("FISID", "MUH_FIS"), ("CEKID", "CEKLER")],
                ["BANKAKREDI"] = [("BANKAID", "MUH_BANKATANIM"), ("ANAPARAHESAPID", "MUH_HESAP"), ("FAIZHESAPID", "MUH_HESAP"),
                                  ("KKDFHESAPID", "MUH_HESAP"), ("BSMVHESAPID", "MUH_HESAP"), ("GIDERHESAPID", "MUH_HESAP"),
                                  ("FAIZHESAPID2", "MUH_HESAP"), ("MUHFISID", "MUH_FIS")],
                ["BANKAKREDIDETAY"] = [("BANKAKREDIID", "BANKAKREDI"), ("MUHFISID", "MUH_FIS")],
                ["FATURA"] = [("DEPOID", "DEPO"), ("HESAPID", "MUH_HESAP"), ("ODEMEHESAPID", "MUH_HESAP"),
                              ("ODEMEHESAPID2", "MUH_HESAP"), ("INDHESAPID", "MUH_HESAP"), ("ALTCARIID", "MUH_HESAP_ALTCARI"),
                              ("CARIID2", "MUH_HESAP_ALTCARI"), ("ODEMEALTCARIID", "MUH_HESAP_ALTCARI"),
                              ("ODEMEALTCARIID2", "MUH_HESAP_ALTCARI"), ("DEPOFISID", "TUKETIMFIS")],
                ["FATISL"] = [("FATID", "FATURA"), ("STOKID", "STOK"), ("ANASTOKID", "STOK"), ("HESAPID", "MUH_HESAP"),
                              ("RGDEPOID", "DEPO"), ("SERILOTID", "SERILOT"), ("RENKID", "RENKLER"), ("BEDENID", "BEDENLER")],
                ["FATURADETAY"] = [("FATID", "FATURA")],
                ["FATURAEK"] = [("FATID", "FATURA"), ("STOKID", "STOK")],
                ["FATURAVERGI"] = [("FATID", "FATURA"), ("HESAPID", "MUH_HESAP")],
                ["FATURAIRSALIYE"] = [("FATID", "FATURA")],
                ["TUKETIMFIS"] = [("CDEPOID", "DEPO"), ("GDEPOID", "DEPO"), ("HESAPID", "MUH_HESAP"), ("KHESAPID", "MUH_HESAP"),
                                  ("NAKITHESAPID", "MUH_HESAP"), ("KKARTIHESAPID", "MUH_HESAP"), ("CARIID", "CARIKART"),
                                  ("ALTCARIID", "MUH_HESAP_ALTCARI"), ("MUHFISID", "MUH_FIS")],
                ["TUKETIMFISISL"] = [("DEPOFISID", "TUKETIMFIS"), ("STOKID", "STOK"), ("ANASTOKID", "STOK"), ("RGDEPOID", "DEPO"),
                                     ("RCDEPOID", "DEPO"), ("SARFDEPOID", "DEPO"), ("SERILOTID", "SERILOT"), ("RENKID", "RENKLER"),
                                     ("BEDENID", "BEDENLER"), ("MARKAID", "STOKMARKA")],
                ["SATISODEME"] = [("DEPOFISID", "TUKETIMFIS"), ("CARIID", "CARIKART")],
                ["DEPOFIS"] = [("CDEPOID", "DEPO"), ("GDEPOID", "DEPO"), ("MUHFISID", "MUH_FIS")],
                ["DEPOFISISL"] = [("DEPOFISID", "DEPOFIS"), ("STOKID", "STOK"), ("ANASTOKID", "STOK"), ("RGDEPOID", "DEPO"),
                                  ("RCDEPOID", "DEPO"), ("SARFDEPOID", "DEPO"), ("RENKID", "RENKLER"), ("BEDENID", "BEDENLER")],
                ["SAYIMFIS"] = [("STOKID", "STOK"), ("DEPOID", "DEPO"), ("GRUPID", "SGRUP"), ("RENKID", "RENKLER"),
                                ("BEDENID", "BEDENLER"), ("DEPOFISID", "DEPOFIS")],
                ["SAYIMFISARSIV"] = [("STOKID", "STOK"), ("DEPOID", "DEPO"), ("GRUPID", "SGRUP"), ("RENKID", "RENKLER"),
                                     ("BEDENID", "BEDENLER"), ("DEPOFISID", "DEPOFIS")],
                ["SERILOT"] = [("FATID", "FATURA"), ("SATFATID", "FATURA"), ("FTDETAYID", "FATISL"), ("STOKID", "STOK")],
                ["ADISYON"] = [("GARSONID", "GARSON"), ("KASIYERID", "NOVAUSER"), ("DEPID", "DEPART"), ("MUSTERIID", "CARIKART")],
                ["ADSSATIR"] = [("FISCOUNTER", "ADISYON"), ("STOKID", "STOK"), ("MENUSTOKID", "STOK"), ("GARSONID", "GARSON"),
                                ("ILKFISCOUNTER", "ADISYON")],
                ["ADSODEME"] = [("FISCOUNTER", "ADISYON"), ("CARIID", "CARIKART")],
                ["CARIBILET"] = [("CARIID", "CARIKART"), ("FISCOUNTER", "ADISYON")],
                ["CARIEKKART"] = [("CARIID", "CARIKART")],
                ["SPAFIS"] = [("DEPOID", "DEPO"), ("SPAMEKANID", "SPAMEKAN"), ("SPAGOREVLIID", "SPAGOREVLI"), ("CARIID", "CARIKART")],
                ["SPAODEME"] = [("SPAFISID", "SPAFIS"), ("CARIID", "CARIKART")],
                ["AJANDA"] = [("SPAFISID", "SPAFIS"), ("SPAGOREVLIID", "SPAGOREVLI"), ("SPAMEKANID", "SPAMEKAN"), ("STOKID", "STOK"),
                              ("ANASTOKID", "STOK"), ("RESOURCEID", "AJANDAKAYNAK"), ("PARENTID", "AJANDA")],
                ["SIPARIS"] = [("DEPOID", "DEPO"), ("HESAPID", "MUH_HESAP"), ("FATID", "FATURA")],
                ["SIPARISDETAY"] = [("SIPARISID", "SIPARIS"), ("STOKID", "STOK"), ("FATID", "FATURA")],
                ["SOZLESME"] = [("HESAPID", "MUH_HESAP"), ("YAZILIMHESAPID", "MUH_HESAP"), ("DONANIMHESAPID", "MUH_HESAP"),
                                ("DIGERHESAPID", "MUH_HESAP"), ("YAZILIMSTOKID", "STOK"), ("DONANIMSTOKID", "STOK"),
                                ("DIGERSTOKID", "STOK")],
                ["SOZLESMEDETAY"] = [("SOZLESMEID", "SOZLESME"), ("FATID", "FATURA")],
                ["EMLAKSATIS"] = [("MULKSATICIHESAPID", "MUH_HESAP"), ("ALICIHESAPID", "MUH_HESAP"), ("EMLAKFIRMAHESAPID", "MUH_HESAP"),
                                  ("REHBERHESAPID", "MUH_HESAP"), ("REHBER2HESAPID", "MUH_HESAP"), ("ACENTAHESAPID", "MUH_HESAP"),
                                  ("SATISTEMSILCIHESAPID", "MUH_HESAP"), ("PROJEID", "MUH_GRUP"), ("DAIREID", "MUH_GRUP"),
                                  ("DAIREID2", "MUH_GRUP"), ("DAIREID3", "MUH_GRUP")],
                ["EMLAKDAIRE"] = [("EMLAKSATISID", "EMLAKSATIS"), ("SATICIHESAPID", "MUH_HESAP"), ("PROJEID", "MUH_GRUP")],
                ["EMLAKDOSYA"] = [("EMLAKSATISID", "EMLAKSATIS")],
                ["EMLAKINDEK"] = [("EMLAKSATISID", "EMLAKSATIS")],
                ["EMLAKSATISKOM"] = [("EMLAKSATISID", "EMLAKSATIS")],
                ["EMLAKSATISNOT"] = [("EMLAKSATISID", "EMLAKSATIS")],
                ["EMLAKTAKSIT"] = [("EMLAKSATISID", "EMLAKSATIS"), ("ODEMEHESAPID", "MUH_HESAP")],
                ["EMLAKKIRALAMA"] = [("PROJEID", "MUH_GRUP"), ("DAIREID", "MUH_GRUP")],
                ["EMLAKKIRADOSYA"] = [("EMLAKKIRALAMAID", "EMLAKKIRALAMA")],
                ["EMLAKKIRATAKSIT"] = [("EMLAKKIRALAMAID", "EMLAKKIRALAMA")],
                ["PROJEBLOK"] = [("PROJEID", "MUH_GRUP")],
                ["AIDATFIS"] = [("PROJEID", "MUH_GRUP"), ("GELIRHESABI", "MUH_HESAP")],
                ["AIDATISLEM"] = [("AIDATFISID", "AIDATFIS"), ("PROJEID", "MUH_GRUP"), ("DAIREID", "MUH_GRUP"),
                                  ("MHESAPID", "MUH_HESAP"), ("FISID", "MUH_FIS")],
                ["SITEKULLANICIHESAP"] = [("SITEKULLANICILARID", "SITEKULLANICILAR"), ("MUHHESAPID", "MUH_HESAP")],
            };

        /// <summary>Her tablo için kaynaktaki ve hedefteki firma satır sayılarını döndürür.</summary>
        public static List<OnizlemeSatiri> Onizle(string kaynakDize, string hedefDize, int firmaId)
        {
            // Both connections stay open for the whole loop and are reused for every table's
            // count.
            var liste = new List<OnizlemeSatiri>();
            using var kaynak = DbBaglanti.Ac(kaynakDize);
            using var hedef = DbBaglanti.Ac(hedefDize);
            foreach (var t in Tablolar)
            {
                try
                {
                    // Counts use the same firm filter as the transfer, including the parent join
                    // for child tables, so the preview matches what AktarTablo would read.
                    long kaynakSayi = Say(kaynak, t, firmaId);
                    long hedefSayi = Say(hedef, t, firmaId);
                    liste.Add(new OnizlemeSatiri(t.Tablo, kaynakSayi, hedefSayi, null));
                }
                catch (Exception ex)
                {
                    // -1 counts mark a table whose count failed, for example a missing table. The
                    // message is kept, and the other tables are still counted. A table on neither side
                    // has nothing to move (AktarTablo skips it too), so it counts 0 on both.
                    bool hicYok = YerelKurulumServis.Kolonlar(kaynak, t.Tablo).Count == 0 && YerelKurulumServis.Kolonlar(hedef, t.Tablo).Count == 0;
                    // hicYok is true only when Kolonlar returns no columns for either database.
                    liste.Add(hicYok ? new OnizlemeSatiri(t.Tablo, 0, 0, null) : new OnizlemeSatiri(t.Tablo, -1, -1, ex.Message));
                }
            }
            return liste;
        }

        /// <summary>Hedefte FIRMAID'li firmanın var olup olmadığını ve kodunun beklenen kodla uyuşup uyuşmadığını kontrol eder.</summary>
        public static HedefFirmaSonucu HedefFirmaKontrol(string hedefDize, int firmaId, string beklenenKodu)
        {
            // Uses its own connection, so it can be called before Aktar opens its own connections,
            // or on its own from a caller.
            using var con = DbBaglanti.Ac(hedefDize);
            // ISNULL turns missing code and title into empty strings, so the GetString calls below
            // never meet a database null. TOP 1 takes just the first match if FIRMAID is not
            // unique.
            using var cmd = new SqlCommand(
                "SELECT TOP 1 ISNULL(FIRMAKODU,''), ISNULL(UNVANI,'') FROM FIRMALAR WITH (NOLOCK) WHERE FIRMAID=@F", con);
            cmd.Parameters.AddWithValue("@F", firmaId);
            using var rdr = cmd.ExecuteReader();
            // No row means the firm does not exist on the target. The result then carries empty
            // texts and both flags false.
            if (!rdr.Read())
                return new HedefFirmaSonucu(false, "", "", false);

            string kodu = rdr.GetString(0);
            string unvani = rdr.GetString(1);
            // The comparison ignores case, so a code stored as "abc" matches an expected "ABC".
            bool uyusuyor = kodu.Equals(beklenenKodu, StringComparison.OrdinalIgnoreCase);
            return new HedefFirmaSonucu(true, kodu, unvani, uyusuyor);
        }

        /// <summary>Firmanın tüm tablolarını kaynaktan hedefe aktarır.</summary>
        public static void Aktar(string kaynakDize, string hedefDize, int firmaId, string beklenenKodu,
                                 bool ofsetliYaz, Action<string> log, CancellationToken ct = default)
        {
            // This check runs before either working connection is opened, and both failures throw
            // before anything is deleted or copied.
            var kontrol = HedefFirmaKontrol(hedefDize, firmaId, beklenenKodu);
            if (!kontrol.Bulundu)
                throw new InvalidOperationException(
                    $"Hedefte FIRMAID={firmaId} ile bir firma YOK — önce hedefte bu firma açılmalı. Hiçbir şey yazılmadı.");
            if (!kontrol.KoduUyusuyor)
                throw new InvalidOperationException(
                    $"GÜVENLİK DURDURMASI: hedefte FIRMAID={firmaId} BAŞKA bir firmaya ait (\"{kontrol.Kodu} — {kontrol.Unvani}\"), " +
                    $"beklenen \"{beklenenKodu}\" değil. Yanlış firmanın üzerine yazılmasın diye HİÇBİR ŞEY yazılmadı.");

            log($"✓ Hedef firma doğrulandı: {kontrol.Kodu} — {kontrol.Unvani} (FIRMAID={firmaId})");

            using var kaynak = DbBaglanti.Ac(kaynakDize);
            using var hedef = DbBaglanti.Ac(hedefDize);

            // The map stays null for a plain copy. AktarTablo treats null as "copy values
            // unchanged and skip reseeding".
            Dictionary<string, long>? ofsetler = null;
            if (ofsetliYaz)
            {
                log("Azure çok kiracılı olduğundan ID kaydırma (offset) hesaplanıyor…");
                ofsetler = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
                // Offsets come from the whole target table without a firm filter, because shifted
                // keys must clear the rows of every firm on the target. They are all computed
                // before any table is written, so the deletes and inserts below do not change
                // them.
                foreach (var t in Tablolar)
                {
                    long maxId = 0;
                    try
                    {
                        using var cmd = new SqlCommand(
                            $"SELECT ISNULL(MAX({YerelKurulumServis.Kose(t.PkKolonu)}),0) FROM {YerelKurulumServis.Kose(t.Tablo)} WITH (NOLOCK)",
                            hedef) { CommandTimeout = 60 };
                        object? sonuc = cmd.ExecuteScalar();
                        // An empty table yields 0 through ISNULL, and so does a failed query,
                        // because the empty catch leaves maxId at 0. Either way that table's
                        // offset is just OfsetPay.
                        maxId = sonuc == null || sonuc == DBNull.Value ? 0 : Convert.ToInt64(sonuc);
                    }
                    catch
                    {
                    }
                    // Every table in Tablolar gets an entry, so later lookups by table name always
                    // succeed for listed tables.
                    ofsetler[t.Tablo] = maxId + OfsetPay;
                }
                log($"   {ofsetler.Count} tablo için ofset hesaplandı (MAX(id)+{OfsetPay}).");
            }

            foreach (var t in Tablolar)
            {
                // Cancellation is checked only between tables. A table already inside AktarTablo
                // runs to commit or rollback.
                ct.ThrowIfCancellationRequested();
                // Every call gets the same connections and offset map. An exception from one table
                // ends the loop, and earlier tables stay committed.
                AktarTablo(kaynak, hedef, t, firmaId, ofsetler, log);
            }

            log("✅ Aktarım tamamlandı.");
        }

        private static void AktarTablo(SqlConnection kaynak, SqlConnection hedef, TabloTanim t, int firmaId,
                                       Dictionary<string, long>? ofsetler, Action<string> log)
        {
            // The tests below skip a table in order: it cannot be counted, it has no firm rows in
            // the source, it is missing on either side, or the two sides share no column. A skip
            // only logs and never throws, so the transfer goes on with the next table.
            long kaynakSayi;
            try
            {
                kaynakSayi = Say(kaynak, t, firmaId);
            }
            catch (Exception ex)
            {
                log($"— {t.Tablo}: atlandı (kaynak sayılamadı — {ex.Message})");
                return;
            }
            // When the source has no rows, the target's rows for this firm are not deleted either,
            // because the delete is only reached below.
            if (kaynakSayi == 0)
            {
                log("— " + t.Tablo + ": atlandı (kaynakta veri yok)");
                return;
            }

            var kaynakKolonlar = YerelKurulumServis.Kolonlar(kaynak, t.Tablo);
            var hedefKolonlar = YerelKurulumServis.Kolonlar(hedef, t.Tablo);
            if (kaynakKolonlar.Count == 0 || hedefKolonlar.Count == 0)
            {
                log("— " + t.Tablo + ": atlandı (tablo kaynakta/hedefte yok)");
                return;
            }

            // Only columns present on both sides are read and mapped, in source order. Columns
            // that exist only in the target get their defaults or nulls from the insert.
            var ortak = kaynakKolonlar.Intersect(hedefKolonlar, StringComparer.OrdinalIgnoreCase).ToList();
            if (ortak.Count == 0)
            {
                log("— " + t.Tablo + ": atlandı (ortak kolon yok)");
                return;
            }

            // Tables with no entry get refs as null, so only their own key is shifted.
            FkReferanslari.TryGetValue(t.Tablo, out var refs);

            // Kolonun SELECT ifadesi; ofsetli yazmada PK ve FK kolonları kaydırılır.
            string KolonIfadesi(string kolon, bool tOnek)
            {
                // The "T." prefix is needed when the query joins the parent, because both tables
                // may have a column with the same name, such as FATID.
                string ifade = (tOnek ? "T." : "") + YerelKurulumServis.Kose(kolon);
                if (ofsetler != null)
                {
                    // The key takes the table's own offset. This is checked first, so a key column
                    // that is also listed as a foreign key is shifted only once.
                    if (kolon.Equals(t.PkKolonu, StringComparison.OrdinalIgnoreCase) &&
                        ofsetler.TryGetValue(t.Tablo, out long pkOfset))
                        return $"{ifade}+{pkOfset} AS {YerelKurulumServis.Kose(kolon)}";

                    if (refs != null)
                    {
                        // A foreign key takes the offset of the table it points to, so links stay
                        // matched after the shift. For example, FATISL.FATID gets FATURA's offset,
                        // just like FATURA.FATID. The first matching pair wins. A referenced table
                        // with no entry in the offset map leaves the column unshifted.
                        foreach (var (refKolon, refTablo) in refs)
                        {
                            if (refKolon.Equals(kolon, StringComparison.OrdinalIgnoreCase) &&
                                ofsetler.TryGetValue(refTablo, out long fkOfset))
                                return $"{ifade}+{fkOfset} AS {YerelKurulumServis.Kose(kolon)}";
                        }
                    }
                }
                // The prefixed form keeps an alias so the result column names still match the
                // bulk-copy mappings by name.
                return tOnek ? ifade + " AS " + YerelKurulumServis.Kose(kolon) : ifade;
            }

            string duzListe = string.Join(",", ortak.Select(k => KolonIfadesi(k, false)));
            string onekliListe = string.Join(",", ortak.Select(k => KolonIfadesi(k, true)));

            // Filtering and joining happen on source values. The offset is added only in the
            // SELECT output, so the parent join still matches the original, unshifted keys.
            string secSql = t.UstTablo == null
                ? $"SELECT {duzListe} FROM {YerelKurulumServis.Kose(t.Tablo)} WITH (NOLOCK) WHERE FIRMAID=@F"
                : $"SELECT {onekliListe} FROM {YerelKurulumServis.Kose(t.Tablo)} T WITH (NOLOCK) " +
                  $"INNER JOIN {YerelKurulumServis.Kose(t.UstTablo)} P WITH (NOLOCK) " +
                  $"ON T.{YerelKurulumServis.Kose(t.CocukKolon!)}=P.{YerelKurulumServis.Kose(t.EtkinUstKolon)} WHERE P.FIRMAID=@F";

            // The delete uses the same firm filter as the read, so only this firm's rows are
            // removed. For child tables these are the rows whose parent row in the target belongs
            // to the firm.
            string silSql = t.UstTablo == null
                ? "DELETE FROM " + YerelKurulumServis.Kose(t.Tablo) + " WHERE FIRMAID=@F"
                : $"DELETE T FROM {YerelKurulumServis.Kose(t.Tablo)} T " +
                  $"INNER JOIN {YerelKurulumServis.Kose(t.UstTablo)} P ON T.{YerelKurulumServis.Kose(t.CocukKolon!)}=P.{YerelKurulumServis.Kose(t.EtkinUstKolon)} WHERE P.FIRMAID=@F";

            // The delete, the insert and the reseed share this transaction, so on failure the
            // target keeps its old rows for this table.
            using var tx = hedef.BeginTransaction();
            try
            {
                // Old rows are removed before the insert because KeepIdentity writes the source
                // keys as they are, and those keys could clash with the old rows.
                using (var sil = new SqlCommand(silSql, hedef, tx) { CommandTimeout = 300 })
                {
                    sil.Parameters.AddWithValue("@F", firmaId);
                    int silinen = sil.ExecuteNonQuery();
                    if (silinen > 0)
                        log($"  {t.Tablo}: hedefte {silinen} eski satır silindi");
                }

                // The read runs on the source connection, outside the target transaction, and its
                // reader is streamed straight into the bulk copy.
                using var oku = new SqlCommand(secSql, kaynak) { CommandTimeout = 600 };
                oku.Parameters.AddWithValue("@F", firmaId);
                using var rdr = oku.ExecuteReader();
                // KeepIdentity keeps the key values produced by the SELECT, which are shifted or
                // not, instead of letting the target generate new ones.
                using var bulk = new SqlBulkCopy(hedef, SqlBulkCopyOptions.KeepIdentity, tx)
                {
                    DestinationTableName = YerelKurulumServis.Kose(t.Tablo),
                    BulkCopyTimeout = 600
                };
                // Columns are mapped by name rather than position, so a different column order in
                // the target does not matter.
                foreach (var kolon in ortak)
                    bulk.ColumnMappings.Add(kolon, kolon);
                bulk.WriteToServer(rdr);

                // After a shifted insert, the identity counter is set to the offset plus the
                // source's largest key. With offset 6000 and a source maximum of 250, it is
                // reseeded to 6250, so new rows get keys after the copied range.
                if (ofsetler != null && ofsetler.TryGetValue(t.Tablo, out long ofset))
                {
                    try
                    {
                        // The maximum is read from the source with the same firm filter. The
                        // offset is added here, because the source holds unshifted keys.
                        long kaynakMax = KaynakMaxPk(kaynak, t, firmaId);
                        using var reseed = new SqlCommand(
                            $"DBCC CHECKIDENT ('{t.Tablo.Replace("'", "''")}', RESEED, {ofset + kaynakMax})", hedef, tx)
                            { CommandTimeout = 60 };
                        // If the reseed fails, for example because the table has no identity
                        // column, the empty catch ignores it and the copied rows are still
                        // committed.
                        reseed.ExecuteNonQuery();
                    }
                    catch
                    {
                    }
                }

                tx.Commit();
                // The ID suffix reads from the map without a check, which relies on every listed
                // table having an entry once offsets are enabled.
                log($"✓ {t.Tablo}: {bulk.RowsCopied} satır aktarıldı" +
                    (ofsetler != null ? $" (ID +{ofsetler[t.Tablo]})" : ""));
            }
            catch (Exception ex)
            {
                // A failed rollback is ignored so that the original exception is the one rethrown.
                try { tx.Rollback(); } catch { }
                log("❌ " + t.Tablo + ": HATA — " + ex.Message);
                // The exception is rethrown so that Aktar stops at the first table that fails,
                // rather than going on with later tables.
                throw;
            }
        }

        /// <summary>
        /// Returns the firm's row count for one table. Child tables are counted by joining the
        /// parent's FIRMAID, and a null scalar result counts as 0. It throws when a table or column
        /// is missing, and both callers catch that.
        /// </summary>
        private static long Say(SqlConnection con, TabloTanim t, int firmaId)
        {
            // This filter is the same as the one in the transfer's read and delete, so the counts
            // match what would be copied.
            string sql = t.UstTablo == null
                ? "SELECT COUNT(*) FROM " + YerelKurulumServis.Kose(t.Tablo) + " WITH (NOLOCK) WHERE FIRMAID=@F"
                : $"SELECT COUNT(*) FROM {YerelKurulumServis.Kose(t.Tablo)} T WITH (NOLOCK) " +
                  $"INNER JOIN {YerelKurulumServis.Kose(t.UstTablo)} P WITH (NOLOCK) " +
                  $"ON T.{YerelKurulumServis.Kose(t.CocukKolon!)}=P.{YerelKurulumServis.Kose(t.EtkinUstKolon)} WHERE P.FIRMAID=@F";
            using var cmd = new SqlCommand(sql, con) { CommandTimeout = 120 };
            cmd.Parameters.AddWithValue("@F", firmaId);
            object? sonuc = cmd.ExecuteScalar();
            return sonuc == null || sonuc == DBNull.Value ? 0 : Convert.ToInt64(sonuc);
        }

        /// <summary>
        /// Returns the firm's largest unshifted key in the source, with 0 when there are no rows.
        /// AktarTablo only calls it after a non-empty copy, so 0 does not come up there.
        /// </summary>
        private static long KaynakMaxPk(SqlConnection con, TabloTanim t, int firmaId)
        {
            // Even the query without a parent join uses the alias T, so the key expression has the
            // same form in both branches.
            string sql = t.UstTablo == null
                ? $"SELECT ISNULL(MAX(T.{YerelKurulumServis.Kose(t.PkKolonu)}),0) FROM {YerelKurulumServis.Kose(t.Tablo)} T WITH (NOLOCK) WHERE T.FIRMAID=@F"
                : $"SELECT ISNULL(MAX(T.{YerelKurulumServis.Kose(t.PkKolonu)}),0) FROM {YerelKurulumServis.Kose(t.Tablo)} T WITH (NOLOCK) " +
                  $"INNER JOIN {YerelKurulumServis.Kose(t.UstTablo)} P WITH (NOLOCK) " +
                  $"ON T.{YerelKurulumServis.Kose(t.CocukKolon!)}=P.{YerelKurulumServis.Kose(t.EtkinUstKolon)} WHERE P.FIRMAID=@F";
            using var cmd = new SqlCommand(sql, con) { CommandTimeout = 120 };
            cmd.Parameters.AddWithValue("@F", firmaId);
            object? sonuc = cmd.ExecuteScalar();
            return sonuc == null || sonuc == DBNull.Value ? 0 : Convert.ToInt64(sonuc);
        }
    }
}
