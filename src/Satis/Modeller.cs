/*
 * Immutable row records for sales reports: account movements, restaurant group sales, open-account
 * product sales and recipe cost summaries. Three of them derive profit values from their stored
 * amounts, with no other logic or shared state.
 */
using System;
using Microsoft.Data.SqlClient;
using Microsoft.Web.WebView2.WinForms;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Net.Mail;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Encodings.Web;
using System.IO.Compression;

namespace ElmeMex.Masaustu.Satis
{
    public sealed record CariHarcamaSatir(string CariKodu, string CariUnvan, DateTime Tarih, string Belge, string FisTuru, string Aciklama, decimal Borc, decimal Alacak);
    public sealed record RestoranGrupSatisSatir(string Grup, decimal SatisAdet, decimal SatisTutar, decimal AcikAdet, decimal AcikTutar, decimal IkramAdet, decimal IkramTutar, decimal ZayiAdet, decimal ZayiTutar, decimal Maliyet)
    {
        /// <summary>
        /// Only the sales and open-account amounts count as revenue. Complimentary and waste
        /// amounts are not added; only cost is subtracted.
        /// </summary>
        public decimal Kar => SatisTutar + AcikTutar - Maliyet;
    }
    public sealed record AcikHesapUrunSatir(string CariKodu, string CariUnvan, string KartTuru, string UrunAdi, decimal Adet, decimal Tutar, decimal Maliyet)
    {
        public decimal Kar => Tutar - Maliyet;
    }
    /// <summary>Reçetesi olan ürünlerin reçete maliyet özeti — ürün bazlı maliyet-kâr.</summary>
    public sealed record ReceteMaliyetSatir(string Grup, string UrunAdi, decimal SatisFiyati, decimal ReceteMaliyeti, int MalzemeSayisi)
    {
        public decimal Kar => SatisFiyati - ReceteMaliyeti;
        /// <summary>
        /// Margin is a percentage of the sale price, rounded to one decimal. For example, a price
        /// of 50 and a cost of 35 give 30.0. A zero or negative price returns 0 instead of
        /// dividing.
        /// </summary>
        public decimal KarMarji => SatisFiyati > 0 ? Math.Round(Kar * 100m / SatisFiyati, 1) : 0m;
    }
}
