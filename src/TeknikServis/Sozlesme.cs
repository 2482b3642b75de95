using System;

namespace ElmeMex.Masaustu.TeknikServis;

/// <summary>TEKNIKOLAYK olay geçmişi satırı (arıza / sözleşme / borç tahsilat olayları).</summary>
public sealed class TeknikOlay
{
    public DateTime FTarih { get; set; }
    public string Durum { get; set; } = "";
    public string Aciklama { get; set; } = "";
}
