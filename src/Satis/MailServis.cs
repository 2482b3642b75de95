/*
 * Holds SMTP settings in parameter rows and sends HTML mail with them. AyarOku and AyarKaydet move
 * a SmtpAyar to and from ParamServis, encrypting the password through Sifrele and Coz. Gonder
 * validates the settings, builds the message from the addresses that Adresler parses, and sends it
 * over SmtpClient.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Security.Cryptography;
using System.Text;
using ElmeMex.Masaustu.Data;

namespace ElmeMex.Masaustu.Satis
{
    // E-posta (SMTP) ayarı — parametre tablosunda grup 'E-Posta' / kod Smtp* olarak saklanır.
    public sealed class SmtpAyar
    {
        public string Sunucu = "";
        public int Port = 587;
        public bool Ssl = true;
        public string Kullanici = "";
        public string Sifre = "";
        public string GonderenAdres = "";
        public string GonderenAd = "";
        public string KopyaAdres = "";
        /// <summary>
        /// Both the server and the sender address must be non-empty, and Gonder refuses to send
        /// otherwise.
        /// </summary>
        public bool Tanimli => Sunucu.Length > 0 && GonderenAdres.Length > 0;
    }

    public static class MailServis
    {
        private const string Bolum = "E-Posta";

        public static SmtpAyar AyarOku()
        {
            // Refreshes first so that values saved since the last load are read.
            ParamServis.Yenile();
            return new SmtpAyar
            {
                Sunucu = ParamServis.Metin("SmtpSunucu", "").Trim(),
                Port = (int)ParamServis.Sayi("SmtpPort", 587),
                Ssl = ParamServis.Metin("SmtpSsl", "1") != "0",
                Kullanici = ParamServis.Metin("SmtpKullanici", "").Trim(),
                Sifre = Coz(ParamServis.Metin("SmtpSifre", "")),
                GonderenAdres = ParamServis.Metin("SmtpGonderen", "").Trim(),
                GonderenAd = ParamServis.Metin("SmtpGonderenAd", "").Trim(),
                KopyaAdres = ParamServis.Metin("SmtpKopya", "").Trim(),
            };
        }

        public static void AyarKaydet(SmtpAyar a)
        {
            ParamServis.Kaydet(Bolum, "SmtpSunucu", a.Sunucu.Trim());
            ParamServis.Kaydet(Bolum, "SmtpPort", a.Port.ToString());
            ParamServis.Kaydet(Bolum, "SmtpSsl", a.Ssl ? "1" : "0");
            ParamServis.Kaydet(Bolum, "SmtpKullanici", a.Kullanici.Trim());
            ParamServis.Kaydet(Bolum, "SmtpSifre", Sifrele(a.Sifre));
            ParamServis.Kaydet(Bolum, "SmtpGonderen", a.GonderenAdres.Trim());
            ParamServis.Kaydet(Bolum, "SmtpGonderenAd", a.GonderenAd.Trim());
            ParamServis.Kaydet(Bolum, "SmtpKopya", a.KopyaAdres.Trim());
            // Refreshes after writing so that later reads, including AyarOku, see the new values.
            ParamServis.Yenile();
        }

        // HTML gövde; ekler: (dosyaYolu, görünen ad) çiftleri. Port 465 desteklenmez, 587 (STARTTLS) kullanılır.
        public static void Gonder(SmtpAyar a, string kime, string konu, string htmlGovde,
                                  IEnumerable<(string dosya, string adi)> ekler = null)
        {
            if (!a.Tanimli) throw new InvalidOperationException("E-posta (SMTP) ayarları tanımlı değil.");
            if (a.Port == 465) throw new InvalidOperationException(
                "Port 465 (SSL/TLS) desteklenmiyor — e-posta sağlayıcınızın 587 (STARTTLS) portunu kullanın.");
            // If GonderenAd is empty, the address doubles as the display name. The using
            // declarations dispose the message and client at the end, which also releases the
            // attachment files.
            using var mesaj = new MailMessage
            {
                From = new MailAddress(a.GonderenAdres, a.GonderenAd.Length > 0 ? a.GonderenAd : a.GonderenAdres,
                    Encoding.UTF8),
                Subject = konu,
                SubjectEncoding = Encoding.UTF8,
                Body = htmlGovde,
                BodyEncoding = Encoding.UTF8,
                IsBodyHtml = true,
            };
            foreach (var r in Adresler(kime)) mesaj.To.Add(r);
            // Invalid recipients have already been dropped by Adresler, so this throws when none
            // of them parsed.
            if (mesaj.To.Count == 0) throw new InvalidOperationException("Geçerli alıcı e-posta adresi yok.");
            foreach (var r in Adresler(a.KopyaAdres)) mesaj.Bcc.Add(r);
            if (ekler != null)
                foreach (var (dosya, adi) in ekler)
                    mesaj.Attachments.Add(new Attachment(dosya) { Name = adi });
            // Timeout is in milliseconds, so this allows 60 seconds.
            using var smtp = new SmtpClient(a.Sunucu, a.Port)
            {
                EnableSsl = a.Ssl,
                DeliveryMethod = SmtpDeliveryMethod.Network,
                Timeout = 60000,
            };
            // Credentials are set only when a username exists; otherwise the client keeps its
            // default credential setting.
            if (a.Kullanici.Length > 0)
            {
                smtp.UseDefaultCredentials = false;
                smtp.Credentials = new NetworkCredential(a.Kullanici, a.Sifre);
            }
            smtp.Send(mesaj);
        }

        // Virgül/noktalı virgül/boşluk ayraçlı adres metninden geçerli adres listesi.
        public static List<string> Adresler(string metin)
        {
            var liste = new List<string>();
            foreach (var parca in (metin ?? "").Split(new[] { ';', ',', ' ' }, StringSplitOptions.RemoveEmptyEntries))
                try { liste.Add(new MailAddress(parca.Trim()).Address); } catch (FormatException) { }
            return liste;
        }

        // Şifre parametre satırında AES-256 saklanır; "enc1:" öneki yoksa eski açık metin olarak okunur.
        private static byte[] Anahtar => SHA256.HashData(Encoding.UTF8.GetBytes("SMTP_ANAHTAR_YER_TUTUCU"));
        /// <summary>
        /// Marks stored values produced by Sifrele.
        /// </summary>
        private const string Onek = "enc1:";

        /// <summary>
        /// Each call generates a new IV, so saving the same password twice stores different text.
        /// The 16-byte IV is stored ahead of the ciphertext inside the Base64 string, and an empty
        /// password is saved as empty.
        /// </summary>
        private static string Sifrele(string duz)
        {
            if (string.IsNullOrEmpty(duz)) return "";
            using var aes = Aes.Create();
            aes.Key = Anahtar;
            aes.GenerateIV();
            var veri = Encoding.UTF8.GetBytes(duz);
            var cipher = aes.CreateEncryptor().TransformFinalBlock(veri, 0, veri.Length);
            return Onek + Convert.ToBase64String(aes.IV.Concat(cipher).ToArray());
        }

        /// <summary>
        /// Reverses Sifrele by reading the first 16 bytes as the IV and the rest as ciphertext. Bad
        /// Base64, a wrong key or bad padding all return an empty password rather than throwing.
        /// </summary>
        private static string Coz(string saklanan)
        {
            if (string.IsNullOrEmpty(saklanan)) return "";
            if (!saklanan.StartsWith(Onek)) return saklanan; // eski kurulum — düz metin
            try
            {
                var ham = Convert.FromBase64String(saklanan[Onek.Length..]);
                using var aes = Aes.Create();
                aes.Key = Anahtar;
                aes.IV = ham.Take(16).ToArray();
                var sifreli = ham.Skip(16).ToArray();
                return Encoding.UTF8.GetString(aes.CreateDecryptor().TransformFinalBlock(sifreli, 0, sifreli.Length));
            }
            catch { return ""; }
        }
    }
}
