namespace ElmeMex.Masaustu.Common;

/// <summary>
/// Metni (UTF-8, Byte modu) sürüm 1-3 QR koduna çevirir; hata düzeltme M, maske 0.
/// En fazla 42 bayt. Dönüş: kare modül matrisi [satır, sütun], true = siyah.
/// </summary>
public static class QrKod
{
    // Sürüm 1-3 (Byte modu, EC=M, maske=0): veri baytı ve hata düzeltme baytı sayıları.
    private static readonly (int MaxBytes, int MaxBits)[] SurumM =
        { (0, 0), (16, 10), (28, 16), (44, 26) };

    public static bool[,] Uret(string metin)
    {
        var bytes = System.Text.Encoding.UTF8.GetBytes(metin ?? "");
        int v = 0;
        for (var sv = 1; sv <= 3; sv++)
        {
            var (maxBytes, _) = SurumM[sv];
            // The 12 bits are the 4-bit mode and 8-bit length. Version 3's 44 data bytes allow
            // (352-12)/8 = 42 bytes at most.
            if (12 + bytes.Length * 8 <= maxBytes * 8) { v = sv; break; }
        }
        if (v == 0) throw new ArgumentException("QR metni çok uzun (en fazla 42 bayt).");

        var (dataCw, eccCw) = SurumM[v];            // dataCw=bayt, eccCw=EC-M baytı
        var bitler = new List<bool>();

        void Ekle(int deger, int uzunluk)
        { for (var i = uzunluk - 1; i >= 0; i--) bitler.Add(((deger >> i) & 1) != 0); }

        // 1) Byte modu (0100) + Dizin + Veri
        Ekle(0b0100, 4);
        Ekle(bytes.Length, 8);          // v1-9: 8bit dizin
        foreach (var b in bytes) Ekle(b, 8);

        // 2) Sonlandırıcı ve dolgu
        var toplam = dataCw * 8;
        // The terminator is up to four zero bits, fewer or none when data already fills the
        // capacity.
        Ekle(0, Math.Min(4, toplam - bitler.Count));
        while (bitler.Count % 8 != 0) bitler.Add(false);
        var dolgu = 0xEC;
        // Pad bytes alternate 0xEC, 0x11, and the XOR toggles between them.
        while (bitler.Count < toplam) { Ekle(dolgu, 8); dolgu ^= 0xEC ^ 0x11; }

        var dataBytes = new byte[dataCw];
        for (int i = 0; i < bitler.Count; i++)
            if (bitler[i]) dataBytes[i >> 3] |= (byte)(1 << (7 - (i & 7)));

        // 3) Reed-Solomon (GF(256), polinom 0x11D)
        var jenerator = RsBolen(eccCw);
        var hata = new byte[eccCw];
        // This is shift-register division by the generator; what remains in hata is the EC bytes.
        foreach (var b in dataBytes)
        {
            var f = b ^ hata[0];
            Array.Copy(hata, 1, hata, 0, eccCw - 1);
            hata[eccCw - 1] = 0;
            for (int i = 0; i < eccCw; i++) hata[i] ^= Carp(jenerator[i], f);
        }
        var tum = dataBytes.Concat(hata).ToArray();  // veri + EC baytları

        // 4) İşlev desenleri (finder, zamanlama, hizala) + 5) Zigzag
        var boy = 17 + 4 * v;
        var mod = new bool[boy, boy];
        var islev = new bool[boy, boy];
        // Koy takes column then row, and marks the module functional so the zigzag skips it.
        void Koy(int el, int ex, bool siyah) { mod[ex, el] = siyah; islev[ex, el] = true; }

        // Zamanlama
        for (int i = 0; i < boy; i++) { Koy(6, i, i % 2 == 0); Koy(i, 6, i % 2 == 0); }

        // Finder köşeleri (3 adet: 7x7 + 1px sınır)
        foreach (var (dx, dy) in new[] { (3, 3), (boy - 4, 3), (3, boy - 4) })
            for (int di = -4; di <= 4; di++)
                for (int dj = -4; dj <= 4; dj++)
                {
                    // Rings by distance from centre: 0-1 and 3 black, 2 white, 4 the white
                    // separator. Being drawn after timing, they overwrite its ends.
                    var x = dx + dj; var y = dy + di;
                    if (x < 0 || y < 0 || x >= boy || y >= boy) continue;
                    var r = Math.Max(Math.Abs(dj), Math.Abs(di));
                    Koy(x, y, r != 2 && r != 4);  // halkalar: dış siyah, iç siyah
                }

        // Hizala (v>=2): 5x5 desen, merkez 4*v+10
        if (v >= 2)
        {
            // The centre is 18 for version 2 and 22 for version 3.
            var m = 4 * v + 10;
            for (int di = -2; di <= 2; di++)
                for (int dj = -2; dj <= 2; dj++)
                    Koy(m + dj, m + di, Math.Max(Math.Abs(dj), Math.Abs(di)) != 1);
        }

        // Biçim BCH(15,5): hata düzeltme M=00, maske=000
        int veri15 = 0b00 << 3 | 0;
        int rem = veri15;
        for (int i = 0; i < 10; i++) rem = (rem << 1) ^ ((rem >> 9) * 0x537);
        // With EC M and mask 0 the data and remainder are zero, so the format word is the mask
        // 0x5412 itself.
        var bicim = ((veri15 << 10) | rem) ^ 0x5412;
        bool Bit(int f) => ((bicim >> f) & 1) != 0;

        // Biçim 1 - sol üst (15 modül)
        for (int i = 0; i <= 5; i++) Koy(8, i, Bit(i));
        Koy(8, 7, Bit(6));
        Koy(8, 8, Bit(7));
        Koy(7, 8, Bit(8));
        for (int i = 9; i < 15; i++) Koy(14 - i, 8, Bit(i));
        // Biçim 2 - sağ üst + alt sol (15 modül)
        for (int i = 0; i < 8; i++) Koy(boy - 1 - i, 8, Bit(i));
        for (int i = 8; i < 15; i++) Koy(8, boy - 15 + i, Bit(i));
        Koy(8, boy - 8, true);  // her zaman siyah

        int yer = 0, toplamBit = tum.Length * 8;
        for (int dikey = boy - 1; dikey >= 1; dikey -= 2)
        {
            // Column 6 holds vertical timing, so the pair shifts to columns 5 and 4.
            if (dikey == 6) dikey = 5;          // zamanlama sütunu
            for (int eleman = 0; eleman < boy; eleman++)
                for (int yatay = 0; yatay < 2; yatay++)
                {
                    var x = dikey - yatay;
                    var y = ((dikey + 1) & 2) == 0 ? boy - 1 - eleman : eleman;
                    if (islev[y, x]) continue;
                    // Modules past the last codeword get 0 before masking.
                    var veriBit = yer < toplamBit && ((tum[yer >> 3] >> (7 - (yer & 7))) & 1) != 0;
                    if (yer < toplamBit) yer++;
                    mod[y, x] = veriBit ^ ((x + y) % 2 == 0);  // Maske 0
                }
        }
        return mod;
    }

    // Reed-Solomon üreteç polinomu (GF(256), polinom 0x11D)
    private static byte[] RsBolen(int derece)
    {
        var jenerator = new byte[derece];
        // The leading 1 is implicit and the array holds the other terms highest first, starting as
        // the constant 1.
        jenerator[derece - 1] = 1;
        var kok = 1;
        for (int i = 0; i < derece; i++)
        {
            for (int j = 0; j < derece; j++)
            {
                jenerator[j] = Carp(jenerator[j], kok);
                if (j + 1 < derece) jenerator[j] ^= jenerator[j + 1];
            }
            kok = Carp(kok, 0x02);
        }
        return jenerator;
    }

    /// <summary>
    /// GF(256) multiply, reducing by 0x11D on each shift; operands must be below 256.
    /// </summary>
    private static byte Carp(int x, int y)
    {
        int z = 0;
        for (int i = 7; i >= 0; i--)
        {
            z = (z << 1) ^ ((z >> 7) * 0x11D);
            z ^= ((y >> i) & 1) * x;
        }
        return (byte)z;
    }
}
