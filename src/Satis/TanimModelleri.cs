namespace ElmeMex.Masaustu.Satis;

/// <summary>Belge numara sayacı (SAYACLAR).</summary>
public sealed class SayacKayit
{
    public int Id { get; set; }
    public string TabloAdi { get; set; } = "";
    public int SubeId { get; set; }
    public int Sirano { get; set; }
}

/// <summary>Muhasebe grup tipi (FU_MUHGRUPTIP).</summary>
public sealed record MuhGrupTipi(int Id, string Ad)
{
    public override string ToString() => Ad;
}
