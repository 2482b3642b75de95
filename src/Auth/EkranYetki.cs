/*
 * Holds the eight permission flags of a screen, plus a per-thread slot that passes one screen's
 * permissions to the next reader. Kur sets the slot and returns a scope that restores the earlier
 * value; Al reads and clears it.
 */
namespace ElmeMex.Masaustu.Auth;

/// <summary>Bir ekranın yetkilerinin anlık görüntüsü.</summary>
public sealed record EkranYetki(
    bool Ac, bool Yeni, bool Duzelt, bool Kaydet, bool Sil, bool Yazdir, bool Rapor, bool ListeGiris)
{
    public static readonly EkranYetki Tam =
        new(true, true, true, true, true, true, true, true);

    public static EkranYetki Bitlerden(Dictionary<string, bool> b)
    {
        // A missing key counts as false, so an empty dictionary grants nothing.
        bool B(string k) => b.TryGetValue(k, out var v) && v;
        return new EkranYetki(
            B("EKRANAC"), B("YENI"), B("DUZELT"), B("KAYDET"), B("SIL"),
            B("YAZDIR"), B("RAPOR"), B("LISTEGIRIS"));
    }
}

/// <summary>Ekran yetki bağlamı (iş parçacığına özgü).</summary>
public static class EkranYetkiBaglami
{
    /// <summary>
    /// Each thread has its own slot, so a value set on one thread is invisible to others.
    /// </summary>
    [ThreadStatic] private static EkranYetki? _aktif;

    public static IDisposable Kur(EkranYetki yetki)
    {
        var onceki = _aktif;
        _aktif = yetki;
        return new Kapsam(() => _aktif = onceki);
    }

    /// <summary>Mevcut ekran yetkisi; bağlam yoksa Tam. Okunduktan sonra bağlam temizlenir.</summary>
    public static EkranYetki Al()
    {
        var yetki = _aktif ?? EkranYetki.Tam;
        // Because the slot is cleared, a second Al in the same scope returns Tam. Disposing the
        // scope still restores the value saved by Kur.
        _aktif = null;
        return yetki;
    }

    private sealed class Kapsam : IDisposable
    {
        private readonly Action _bitir;
        public Kapsam(Action bitir) => _bitir = bitir;
        public void Dispose() => _bitir();
    }
}
