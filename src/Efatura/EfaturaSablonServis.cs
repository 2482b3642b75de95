/*
 * Loads and saves per-branch e-invoice XSLT templates, reading first from a per-branch folder
 * under the user's application data and then from the SUBESABLON table. Getir returns the content
 * together with a note saying where it came from, or why nothing was found. Yukle inserts or
 * updates the table row and then rewrites the local copy. GetirDbHam and DbDurum read the table
 * directly and skip the local folder. The official e-Archive template is read separately from an
 * embedded assembly resource and kept in a static field after its first successful read.
 */
using System;
using System.Data;
using System.IO;
using System.Text;
using ElmeMex.Masaustu.Data;

namespace ElmeMex.Masaustu.Efatura
{
    /// <summary>
    /// e-Fatura XSLT şablon servisi.
    /// SUBESABLON tablosu (FIRMAID,SUBEID) bazında tutulur; yerel klasörde önbelleğe alınır.
    /// </summary>
    internal static class EfaturaSablonServis
    {
        private static string? _resmiEarsivOnbellek;

        /// <summary>
        /// Gömülü resmi e-Arşiv XSLT şablonu; ilk okumada önbelleğe alınır.
        /// </summary>
        public static string? ResmiEarsivSablonu()
        {
            // The field stays null after a missing resource or a read error, so a later call tries
            // the read again.
            if (_resmiEarsivOnbellek != null) return _resmiEarsivOnbellek;
            try
            {
                using System.IO.Stream s = typeof(EfaturaSablonServis).Assembly.GetManifestResourceStream("GibArchiveOfficial.xslt")!;
                // The null-forgiving operator only quiets the compiler; this check still returns
                // null without caching when the resource is absent.
                if (s == null) return null;
                using var r = new StreamReader(s, System.Text.Encoding.UTF8);
                _resmiEarsivOnbellek = r.ReadToEnd();
                return _resmiEarsivOnbellek;
            }
            catch { return null; }
        }

        private static string Klasor(int subeId)
        {
            string d = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CyvoDor", "EfaturaSablon", subeId.ToString());
            // CreateDirectory does nothing when the folder exists, so callers can write into the
            // returned path without checking it first.
            Directory.CreateDirectory(d);
            return d;
        }

        private static string BasiTemizle(string metin)
        {
            int idx = metin.IndexOf('<');
            return idx > 0 ? metin.Substring(idx) : metin;
        }

        /// <summary>(icerik, kaynakNotu) — null ise yok.</summary>
        public static (string? icerik, string kaynakNotu) Getir(int firmaId, int subeId, string dosyaAdi)
        {
            string yerel = Path.Combine(Klasor(subeId), dosyaAdi);
            // A local file takes priority over the database row; if reading it throws, the lookup
            // falls through to the database.
            if (File.Exists(yerel))
            {
                try { return (BasiTemizle(File.ReadAllText(yerel, Encoding.UTF8)), $"yerel önbellek: {yerel}"); } catch { }
            }
            // DB: 1) DOSYAADI tam eşleşme, 2) o şubenin TURU'su .xslt olan herhangi biri
            DataTable d = SpHelper.SorguTablo("SELECT TOP 1 CAST(DOSYA AS NVARCHAR(MAX)) AS DOSYA FROM SUBESABLON WITH (NOLOCK) WHERE SUBEID=@S AND FIRMAID=@F AND DOSYAADI=@D", ("@S", subeId), ("@F", firmaId), ("@D", dosyaAdi));
            if (d.Rows.Count > 0 && d.Rows[0]["DOSYA"] != DBNull.Value)
            {
                string t = BasiTemizle(DrUzanti.Str(d.Rows[0], "DOSYA", ""));
                // Only an exact DOSYAADI match is written to the local folder; the TURU fallback
                // below is not cached, so it queries the database on every call.
                try { File.WriteAllText(yerel, t, new UTF8Encoding(false)); } catch { }
                return (t, $"DOSYAADI={dosyaAdi}, SUBEID={subeId} (DB'den indirildi → {yerel})");
            }
            DataTable d2 = SpHelper.SorguTablo("SELECT TOP 1 CAST(DOSYA AS NVARCHAR(MAX)) AS DOSYA FROM SUBESABLON WITH (NOLOCK) WHERE SUBEID=@S AND FIRMAID=@F AND TURU='.xslt'", ("@S", subeId), ("@F", firmaId));
            if (d2.Rows.Count > 0 && d2.Rows[0]["DOSYA"] != DBNull.Value)
            {
                return (BasiTemizle(DrUzanti.Str(d2.Rows[0], "DOSYA", "")), $"DOSYAADI={dosyaAdi} yok, TURU='.xslt' fallback, SUBEID={subeId}");
            }
            // This count is used only to build the diagnostic note.
            DataTable any = SpHelper.SorguTablo("SELECT COUNT(*) AS ADET FROM SUBESABLON WITH (NOLOCK) WHERE SUBEID=@S AND FIRMAID=@F", ("@S", subeId), ("@F", firmaId));
            int adet = any.Rows.Count > 0 ? DrUzanti.Tam(any.Rows[0], "ADET", 0) : 0;
            return (null, $"DOSYAADI={dosyaAdi}, SUBEID={subeId}, FIRMAID={firmaId} — şubede toplam {adet} SUBESABLON kaydı var");
        }

        /// <summary>Şablonu DB'ye ve yerel önbelleğe yazar.</summary>
        public static void Yukle(int firmaId, int subeId, string dosyaAdi, string icerik)
        {
            object? mevcut = SpHelper.Skaler("SELECT TOP 1 SUBESABLONID FROM SUBESABLON WHERE SUBEID=@S AND FIRMAID=@F AND DOSYAADI=@D", ("@S", subeId), ("@F", firmaId), ("@D", dosyaAdi));
            if (mevcut != null)
                SpHelper.SorguCalistir("UPDATE SUBESABLON SET DOSYA=@I, TURU='.xslt' WHERE SUBESABLONID=@ID", ("@I", icerik), ("@ID", mevcut));
            else
                SpHelper.SorguCalistir("INSERT INTO SUBESABLON (FIRMAID,SUBEID,DOSYAADI,DOSYA,TURU) VALUES (@F,@S,@D,@I,'.xslt')", ("@F", firmaId), ("@S", subeId), ("@D", dosyaAdi), ("@I", icerik));
            // Write failures are ignored; an older local file, if one exists, is still what Getir
            // returns first.
            try { File.WriteAllText(Path.Combine(Klasor(subeId), dosyaAdi), icerik, new UTF8Encoding(false)); } catch { }
        }

        /// <summary>
        /// Ham DB içeriği (yerel önbelleği atlar). Kayıt yoksa null döner.
        /// </summary>
        public static string? GetirDbHam(int firmaId, int subeId, string dosyaAdi)
        {
            DataTable d = SpHelper.SorguTablo("SELECT TOP 1 CAST(DOSYA AS NVARCHAR(MAX)) AS DOSYA FROM SUBESABLON WITH (NOLOCK) WHERE SUBEID=@S AND FIRMAID=@F AND DOSYAADI=@D", ("@S", subeId), ("@F", firmaId), ("@D", dosyaAdi));
            if (d.Rows.Count == 0 || d.Rows[0]["DOSYA"] == DBNull.Value) return null;
            return BasiTemizle(DrUzanti.Str(d.Rows[0], "DOSYA", ""));
        }

        public static (bool var, int uzunluk) DbDurum(int firmaId, int subeId, string dosyaAdi)
        {
            string? icerik = GetirDbHam(firmaId, subeId, dosyaAdi);
            // The length is the character count after BasiTemizle trims the text, not a byte size.
            return icerik != null ? (true, icerik.Length) : (false, 0);
        }
    }
}
