using System.Windows.Forms;
using ElmeMex.Masaustu.Auth;
using ElmeMex.Masaustu.Data;

namespace ElmeMex.Masaustu.Satis;

/// <summary>
/// Depolar arası stok nakli fişinin başlık bilgisi: çıkış (C) ve giriş (G)
/// şube / depo alanları ile fiş toplamları.
/// </summary>
public sealed class DepoTransferBaslik
{
    public int DepoFisId;
    public DateTime Tarih = DateTime.Today;
    /// <summary>
    /// This defaults to TRANSFER, unlike the daily SAYIM voucher.
    /// </summary>
    public string Islem = "TRANSFER";
    /// <summary>
    /// C fields are the outgoing branch and depot, and G fields are the incoming ones.
    /// </summary>
    public int CSubeId;
    public int CDepoId;
    public int GSubeId;
    public int GDepoId;
    public string Eno = "";
    public string Aciklama = "";
    public decimal TAdet;
    public decimal TTutar;

    public string CSubeAdi = "";
    public string CDepoAdi = "";
    public string GSubeAdi = "";
    public string GDepoAdi = "";
}

/// <summary>
/// Nakil fişinin tek satırı.
/// </summary>
public sealed class DepoTransferKalem
{
    public int DepoFisIslId;
    public int StokId;
    public string Barkod = "";
    public string StokAdi = "";
    public string Aciklama = "";
    public decimal Miktar = 1;
    public string Birim = "ADET";
    public decimal BirimFiyat;
    /// <summary>
    /// This is computed on each read and not stored: 3 × 12.50 gives 37.50.
    /// </summary>
    public decimal Toplam => Miktar * BirimFiyat;
}

public sealed record SubeDepoOge(int SubeId, string SubeAdi, int DepoId, string DepoAdi);
