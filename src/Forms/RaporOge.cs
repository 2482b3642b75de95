using System;
using System.Drawing;
using System.Windows.Forms;
using ElmeMex.Masaustu.Auth;

namespace ElmeMex.Masaustu.Forms;

    /// <summary>
    /// Ana penceredeki menüde gösterilen bir ekran ya da rapor öğesi: grup, ikon, ad, alt başlık, renk,
    /// anahtar ve pencereyi üreten fonksiyon. İsteğe bağlı olarak bir yetki modülüne bağlanabilir.
    /// </summary>
    public sealed record RaporOge(
        string Grup,
        string Ikon,
        string Ad,
        string Alt,
        Color Renk,
        string Anahtar,
        Func<Form> Uret,
        bool Modal = false,
        string? YetkiModul = null)
    {
        /// <summary>
        /// YetkiModul null ise öğe her zaman gösterilir; aksi halde giriş yapan kullanıcının bu modül ve
        /// ekran adı için yetkisi olup olmadığı EkranYetkiHaritasi üzerinden denetlenir.
        /// </summary>
        public bool Yetkili => YetkiModul == null || EkranYetkiHaritasi.Yetkili(YetkiModul, Ad);

        /// <summary>
        /// Pencereyi üretir. YetkiModul bildirilmişse üretim, bu modül ve ekran adına ait yetki bitleriyle
        /// kurulan bir yetki bağlamı içinde yapılır; YetkiModul null ise hiçbir bağlam kurulmaz.
        /// </summary>
        public Form Olustur()
        {
            // Entries without a module skip the permission bit lookup entirely, so Uret runs with
            // whatever context is already current.
            if (YetkiModul == null)
                return Uret();

            // The context is disposed only when the method returns, so it covers just the Uret
            // call; anything the form does later, such as Load or button handlers, runs outside
            // it.
            using var baglam = EkranYetkiBaglami.Kur(EkranYetkiHaritasi.Bitler(YetkiModul, Ad));
            return Uret();
        }
    }
