/*
 * A fixed catalog of accounting voucher types. Each type pairs an id with a display name, an
 * optional account type and a side, "BORC" or "ALACAK", or no side at all for a free-form voucher.
 * The record derives two flags from that side value. The static class holds the array, looks a
 * type up by id, and groups the cheque/note ids into movement groups. The ids are not contiguous:
 * 1–9, 21–26, 31–36, 41–45, 48 and 49.
 */
using System.Linq;

namespace ElmeMex.Masaustu.Satis
{
    /// <summary>
    /// Muhasebe Fiş Türleri sabit katalog.
    /// FisTurId numarası kayıtlara bu değerle yazılır.
    /// </summary>
    public sealed record MuhasebeFisTuru(
        int FisTurId,
        string Adi,
        int? HesapTipId,     // hesap tipi: 100 Kasa, 102 Bankalar, 120, 320…
        string? AlanTipi)    // "BORC" / "ALACAK"; boşsa serbest fiş
    {
        /// <summary>true → serbest fiş: borç/alacak yönü kullanıcı tarafından girilir.</summary>
        public bool Serbest => string.IsNullOrEmpty(AlanTipi);

        /// <summary>Alan BORC ise satır alacak tarafına yazılır.</summary>
        public bool SatirAlacakMi => AlanTipi == "BORC";

        /// <summary>
        /// Returning Adi makes list and combo controls bound to these records show the name.
        /// </summary>
        public override string ToString() => Adi;
    }

    /// <summary>
    /// The group is a pure switch on the id and does not read Turler. For example, 24 gives
    /// "Çıkış", while 27 and 5 both give "Diğer".
    /// </summary>
    public static class MuhasebeFisTuruKatalogu
    {
        /// <summary>
        /// Çek-senet durum grubu — fiş türünden; diğer türler için "Diğer".
        /// </summary>
        public static string CekDurumGrubu(int fisTurId) => fisTurId switch
        {
            21 or 22 => "Giriş",
            23 or 24 or 25 or 26 or 31 or 32 => "Çıkış",
            33 or 34 => "Ödeme",
            35 or 36 => "Tahsil",
            _ => "Diğer"
        };

        /// <summary>
        /// The side of each entry drives the flags. Id 1 ("BORC") has SatirAlacakMi true, and id 2
        /// ("ALACAK") has it false. Ids 41–49 have a null side, so Serbest is true and
        /// SatirAlacakMi is false. Ids must stay unique because Bul returns the first match.
        /// </summary>
        public static readonly MuhasebeFisTuru[] Turler = new[]
        {
            // 1-4: hesap tipi açık (Kasa/Banka) — BORC=tahsilat, ALACAK=ödeme
            new MuhasebeFisTuru(1, "Kasaya Tahsilat", 100, "BORC"),
            new MuhasebeFisTuru(2, "Kasadan Ödeme", 100, "ALACAK"),
            new MuhasebeFisTuru(3, "Bankaya Tahsilat", 102, "BORC"),
            new MuhasebeFisTuru(4, "Bankadan Ödeme", 102, "ALACAK"),
            // 5-9: hesap tipi yok
            new MuhasebeFisTuru(5, "Borç Dekontu", null, "ALACAK"),
            new MuhasebeFisTuru(6, "Alacak Dekontu", null, "BORC"),
            new MuhasebeFisTuru(7, "Taksitli Tahsilatlar", null, "ALACAK"),
            new MuhasebeFisTuru(8, "Taksitli Ödemeler", null, "BORC"),
            new MuhasebeFisTuru(9, "Virman", null, "BORC"),
            // 21-36: Çek/Senet giriş, çıkış, ödeme ve tahsil
            new MuhasebeFisTuru(21, "Çek-Senet Giriş (Alınan Çek)", 120, "ALACAK"),
            new MuhasebeFisTuru(22, "Çek-Senet Giriş (Portföye Geri Alındı)", 320, "ALACAK"),
            new MuhasebeFisTuru(23, "Çek-Senet Çıkış (Tahsile Verildi)", 101, "BORC"),
            new MuhasebeFisTuru(24, "Çek-Senet Çıkış (Teminata Verildi)", 102, "BORC"),
            new MuhasebeFisTuru(25, "Çek-Senet Çıkış (Protesto Edildi)", null, "BORC"),
            new MuhasebeFisTuru(26, "Çek-Senet Çıkış (Adli Takipte)", null, "BORC"),
            new MuhasebeFisTuru(31, "Çek-Senet Çıkış (Verilen Çek)", 320, "BORC"),
            new MuhasebeFisTuru(32, "Çek-Senet Çıkış (İade Edildi)", 320, "BORC"),
            new MuhasebeFisTuru(33, "Çek-Senet Ödeme (Bankadan Ödendi)", 102, "ALACAK"),
            new MuhasebeFisTuru(34, "Çek-Senet Ödeme (Kasadan Ödendi)", 100, "ALACAK"),
            new MuhasebeFisTuru(35, "Çek-Senet Tahsil (Bankaya Tahsil)", 102, "BORC"),
            new MuhasebeFisTuru(36, "Çek-Senet Tahsil (Kasaya Tahsil)", 100, "BORC"),
            // 41-49: serbest fiş
            new MuhasebeFisTuru(41, "Mahsup", null, null),
            new MuhasebeFisTuru(42, "Tahsil", null, null),
            new MuhasebeFisTuru(43, "Tediye", null, null),
            new MuhasebeFisTuru(44, "Yansıtma", null, null),
            new MuhasebeFisTuru(45, "Kur Farkı", null, null),
            new MuhasebeFisTuru(48, "Kapanış", null, null),
            new MuhasebeFisTuru(49, "Açılış", null, null),
        };

        /// <summary>
        /// Linear search over the array; an id that isn't listed, such as 10 or 27, gives null.
        /// </summary>
        public static MuhasebeFisTuru? Bul(int fisTurId) =>
            Turler.FirstOrDefault(t => t.FisTurId == fisTurId);
    }
}
