using System.Drawing;
using System.Text.Json.Serialization;

namespace ElmeMex.Masaustu.Rapor;

/// <summary>
/// Bir rapor/etiket şablonunun TEK elemanı — hem TASARIMCI hem GERÇEK YAZDIRMA bu sınıfı okuyup çizer (WYSIWYG).
/// Birim: mm, sol-üst orijin, Çizici: RaporMotor.
/// </summary>
public sealed class RaporEleman
{
    /// <summary>Hangi tür eleman — Metin/Alan/Çizgi/Barkod/Kutu/RESİM. Resim için ResimB64 dolu olmalı.</summary>
    public ElemanTuru Tur { get; set; }
    public float X { get; set; }
    public float Y { get; set; }
    /// <summary>Eleman genişliği mm. Resim için oran-korumalı ölçek alanı.</summary>
    public float W { get; set; } = 20;
    /// <summary>Eleman yüksekliği mm.</summary>
    public float H { get; set; } = 5;
    /// <summary>Metin için içerik; Alan için alan adı (rapor veri kaynağındaki); Barkod için içerik değeri.</summary>
    public string Metin { get; set; } = "";
    /// <summary>Alan için .NET format dizgesi ("n2", "d"); Barkod için zorunlu değil.</summary>
    public string Format { get; set; } = "";
    public string FontAd { get; set; } = "Segoe UI";
    /// <summary>Yazı boyutu pt.</summary>
    public float FontPt { get; set; } = 9;
    public bool Kalin { get; set; }
    public bool Italik { get; set; }
    public int RenkArgb { get; set; } = Color.Black.ToArgb();
    /// <summary>0 Sol · 1 Orta · 2 Sağ — Metin/Alan/Resim için geçerli.</summary>
    public int Hiza { get; set; } // 0 sol · 1 orta · 2 sağ
    /// <summary>0 Yatay · 1 Dikey — Metin, Alan ve Barkod için.</summary>
    public int Yon { get; set; } // 0 yatay · 1 dikey (metin/alan/barkod)
    /// <summary>Barkod codegi — Barkod elemanında anlamlı; diğer türlerde görmezden gelinir.</summary>
    public BarkodTuru Barkod { get; set; } = BarkodTuru.Code128;
    public bool BarkodYazi { get; set; } = true;
    /// <summary>Çizgi kalınlığı mm.</summary>
    public float CizgiKalin { get; set; } = 0.3f;
    /// <summary>Resim verisi PNG/JPG byte dizisi (Base64) — JSON şablona gömülür, harici dosya yok.</summary>
    public string ResimB64 { get; set; } = "";
    /// <summary>Bu elemanın basıldığı bant — Detay (varsayılan), Ust, Alt sadece ilgili bantta çıkar.</summary>
    public RaporBant Bant { get; set; } = RaporBant.Detay;

    [JsonIgnore] private System.Drawing.Image? _resimNesne;
    [JsonIgnore] private string? _resimKaynak;
    /// <summary>Base64 değişmedikçe aynı Image örneği — değişirse hemen yeniden çözülür.</summary>
    [JsonIgnore] public System.Drawing.Image? ResimNesne
    {
        get
        {
            if (ResimB64.Length == 0) return null;
            // Comparison is by reference: assigning a new string re-decodes even when the content
            // is equal; the same instance reuses the cached image.
            if (!ReferenceEquals(_resimKaynak, ResimB64))
            {
                _resimKaynak = ResimB64;
                // Decode failure caches null for this string, so a broken value is not decoded
                // again on every draw.
                try { _resimNesne = Image.FromStream(new MemoryStream(Convert.FromBase64String(ResimB64))); }
                catch { _resimNesne = null; }
            }
            return _resimNesne;
        }
    }
    /// <summary>
    /// Convenience view of RenkArgb; only the integer is serialized.
    /// </summary>
    [JsonIgnore] public Color Renk { get => Color.FromArgb(RenkArgb); set => RenkArgb = value.ToArgb(); }

    /// <summary>Tasarımcı kesim/kopya ile boyutlanan referans kopya — ham klon yeterli.</summary>
    public RaporEleman Kopya() => (RaporEleman)MemberwiseClone();
}
