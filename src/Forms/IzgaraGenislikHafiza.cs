using System.Globalization;
using ElmeMex.Masaustu.Data;

namespace ElmeMex.Masaustu.Forms;

/// <summary>
/// Izgara kolon genişliklerini her ekranda hatırlar. Uygulama kapanınca
/// değil, bir sütunun boyutu değişir değişmez kaydedilir; bir sonraki
/// açılışta da o ekranın kolonları kaydedilmiş genişlikle gelir.
/// </summary>
internal static class IzgaraGenislikHafiza
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// Izgarayı anahtara bağlar. Anahtar ayarlar tablosunda tutulur; ekranın
    /// sınıf adından türetilmesine gerek kalmasın diye açıkça verilir.
    /// </summary>
    public static void Bagla(DataGridView g, string anahtar)
    {
        // Column resizing is forced on here, or the user could never produce the widths that the
        // handler stores.
        g.AllowUserToResizeColumns = true;
        bool yukleniyor = true;
        string ayarAnahtari = "KolonGenislik_" + anahtar;

        // A corrupt or unparseable record only loses the saved widths; the grid still opens with
        // its defaults.
        try
        {
            Uygula(g, Ayarlar.Al(ayarAnahtari) ?? "");
        }
        catch { /* bozuk kayıt — varsayılan genişliklere dön */ }
        finally { yukleniyor = false; }

        // The baseline is taken after loading, so applying the stored widths never counts as a
        // user change and never writes the record back.
        string son = Ozet(g);
        g.ColumnWidthChanged += (_, _) =>
        {
            if (yukleniyor) return;
            string simdi = Ozet(g);
            // Width changes that leave the serialized summary the same, such as a fixed column
            // moving to a value it already had, cause no write.
            if (simdi == son) return; // programın kendi ayarlaması — kaydı ezme
            son = simdi;
            try { Ayarlar.Yaz(ayarAnahtari, simdi); }
            catch { /* hafıza başarısızsa ızgarayı kullanmayı bozma */ }
        };
    }

    /// <summary>
    /// InheritedAutoSizeMode is used so that a column inheriting Fill from the grid is also stored
    /// by weight rather than pixel width.
    /// </summary>
    private static bool Fill(DataGridViewColumn c) =>
        c.InheritedAutoSizeMode == DataGridViewAutoSizeColumnMode.Fill;

    /// <summary>
    /// Kolon başlığı → değer. Fill kolonlarda FillWeight, ötekilerde Width yazılır.
    /// | ve = başlığı serileştirmeyi bozar; silinir.
    /// </summary>
    private static string Ozet(DataGridView g) => string.Join("|", g.Columns.Cast<DataGridViewColumn>()
        // Resizable False: kullanıcı bu kolonu boyutlandıramaz — zaten hatırlanacak bir şey yok.
        .Where(c => c.Resizable != DataGridViewTriState.False && c.HeaderText.Length > 0)
        .Select(c => c.HeaderText.Replace("|", "").Replace("=", "") + "=" + (Fill(c) ? c.FillWeight.ToString("0.##", Inv) : c.Width.ToString(Inv))));

    /// <summary>
    /// An empty record means nothing is saved yet; every column keeps its width from KolonlariKur.
    /// </summary>
    private static void Uygula(DataGridView g, string kayit)
    {
        if (kayit.Length == 0) return;

        // Pieces with no '=' are dropped, and Split with a limit of 2 keeps any extra '=' inside
        // the value, where the parse then rejects it.
        var haritaKayitlari = kayit.Split('|', StringSplitOptions.RemoveEmptyEntries)
            .Select(p => p.Split('=', 2))
            .Where(p => p.Length == 2);

        // Aynı başlık birkaç kez gelebilir; ilk değer alınır, ToDictionary patlamaz.
        Dictionary<string, string> harita = haritaKayitlari.GroupBy(p => p[0]).ToDictionary(x => x.Key, x => x.First()[1]);

        foreach (DataGridViewColumn c in g.Columns)
        {
            // The header is stripped the same way as in Ozet, or a header containing '|' or '='
            // would never match its own record.
            if (!harita.TryGetValue(c.HeaderText.Replace("|", "").Replace("=", ""), out string? v)) continue;
            // Zero, negative and unparseable values are skipped, so a bad entry leaves that column
            // unchanged.
            if (!float.TryParse(v, NumberStyles.Float, Inv, out float d) || d <= 0) continue;

            // Fill kolonu FillWeight taşır; sabit olan Width.
            if (Fill(c))
                // Okunan değer sınırsız sayı olabilir; Clamp iki ucu da tutar.
                c.FillWeight = Math.Clamp(d, 1f, 1000f);
            else
                c.Width = Math.Clamp((int)d, c.MinimumWidth, 2000);
        }
    }
}
