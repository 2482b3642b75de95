/*
 * Reads and writes the program's settings in the CONFIG table for the current user's company and
 * branch. The first read loads every key into a case-insensitive in-memory map, which later reads
 * are served from. Bool, Sayi and Metin return the caller's default when a key is missing or
 * blank. Kaydet upserts a single row and also writes the value into the map, while Yenile reloads
 * the map and CacheBosalt clears it.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using ElmeMex.Masaustu.Auth;

namespace ElmeMex.Masaustu.Data
{
    /// <summary>
    /// CONFIG tablosundaki (PROGNAME=ELMEMEX) ayar anahtarlarını okur/yazar.
    /// </summary>
    public static class ParamServis
    {
        private const string PROGNAME = "ELMEMEX";

        private static Dictionary<string, string>? _cache;

        private static Dictionary<string, string> Harita => _cache ??= Oku();

        private static Dictionary<string, string> Oku()
        {
            var z = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // In offline mode an empty map is returned, and it stays cached until Yenile or
            // CacheBosalt, so every read yields its default.
            if (Satis.OfflineSenkronServis.Cevrimdisi) return z; // yerel CONFIG yok; ayar okunamaz
            try
            {
                var k = Oturum.Kullanici;
                DataTable t = SpHelper.SorguTablo(@"SELECT KEYNAME, VALUESTR FROM CONFIG WITH (NOLOCK)
                  WHERE FIRMAID=@F AND SUBEID=@S AND PROGNAME=@P",
                    ("@F", k.FirmaId), ("@S", k.SubeId), ("@P", PROGNAME));
                // SECTIONSTR is not part of the key here, so when the same KEYNAME appears in
                // several sections the last row read wins.
                foreach (DataRow r in t.Rows)
                    z[DrUzanti.Str(r, "KEYNAME", "")] = DrUzanti.Str(r, "VALUESTR", "");
            }
            catch { /* sessiz */ }
            // A failed query also returns an empty map, which is then cached like a successful
            // read.
            return z;
        }

        public static void Yenile() => _cache = Oku();
        public static void CacheBosalt() => _cache = null;

        public static bool Bool(string keyname, bool vars = false)
        {
            if (!Harita.TryGetValue(keyname, out var v) || string.IsNullOrWhiteSpace(v)) return vars;
            v = v.Trim();
            // Only "1", "true" and "evet" (case-insensitive) count as true; any other non-blank
            // value such as "0" or "yes" returns false, not the default.
            return v == "1" || v.Equals("true", StringComparison.OrdinalIgnoreCase)
                || v.Equals("evet", StringComparison.OrdinalIgnoreCase);
        }

        public static decimal Sayi(string keyname, decimal vars = 0)
        {
            if (!Harita.TryGetValue(keyname, out var v)) return vars;
            // Commas are turned into dots, so "12,5" parses as 12.5. A value such as "1.234,5"
            // becomes "1.234.5", fails to parse, and the default is returned.
            v = (v ?? "").Trim().Replace(',', '.');
            return decimal.TryParse(v, NumberStyles.Any, CultureInfo.InvariantCulture, out var s) ? s : vars;
        }

        public static string Metin(string keyname, string vars = "")
            => Harita.TryGetValue(keyname, out var v) && !string.IsNullOrEmpty(v) ? v : vars;

        /// <summary>Tek bir anahtarı kaydeder (yazar). Önbelleği de günceller.</summary>
        public static void Kaydet(string sectionstr, string keyname, string valuestr)
        {
            var k = Oturum.Kullanici;
            // Upsert keyed by company, branch, program, section and key: an existing row gets its
            // value and EDIT_DATE updated, otherwise a new row is inserted with ADD_DATE.
            SpHelper.SorguCalistir(@"IF EXISTS (SELECT 1 FROM CONFIG WHERE FIRMAID=@F AND SUBEID=@S AND PROGNAME=@P AND SECTIONSTR=@SEC AND KEYNAME=@KEY)
                UPDATE CONFIG SET VALUESTR=@VAL, EDIT_DATE=GETDATE()
                WHERE FIRMAID=@F AND SUBEID=@S AND PROGNAME=@P AND SECTIONSTR=@SEC AND KEYNAME=@KEY;
              ELSE
                INSERT INTO CONFIG (FIRMAID, SUBEID, PROGNAME, SECTIONSTR, KEYNAME, VALUESTR, ADD_DATE)
                VALUES (@F, @S, @P, @SEC, @KEY, @VAL, GETDATE());",
                ("@F", k.FirmaId), ("@S", k.SubeId), ("@P", PROGNAME),
                ("@SEC", sectionstr ?? "Genel"), ("@KEY", keyname), ("@VAL", valuestr ?? "0"));

            _cache ??= new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // The saved value is written into the in-memory map so that later reads of this key
            // see it without another query.
            _cache[keyname] = valuestr ?? "0";
        }
    }
}
