/*
 * Holds the data passed into and returned from a calculation for one person. The input class
 * gathers amounts, day counts, rates, itemized lists and totals from earlier months. The result
 * class stores named decimal values, plus lists of items and warnings.
 */
using System;
using System.Collections.Generic;
using Microsoft.Data.SqlClient;

namespace ElmeMex.Masaustu.IK
{
    /// <summary>Tek personel icin bordro motoru girdisi.</summary>
    public sealed class IkBordroGirdi
    {
        public int Yil, Ay, UcretTipi, UcretBrutNet;
        public decimal Ucret, EksikGun;
        public int Engellilik;
        public IkSgkKanun Kanun;
        public bool BesKatilim;
        public decimal BesOran, BesEkTutar;
        public decimal GvIndOran, DvIndOran;
        public decimal KumGvMatrah, KumAsgariGvMatrah;   // onceki aylar kumulatif
        public decimal Devir1, Devir0;
        public IkBordroParametre P = new IkBordroParametre();
        /// <summary>
        /// The three day counts default to 30 unless the caller overrides them.
        /// </summary>
        public decimal SgkGun = 30;
        public decimal UcretGun = 30;
        public decimal CalisilanGun = 30;
        public string EksikGunKodu = "";
        public List<(IkMesaiTanim T, decimal Gun, decimal Tutar)> GunKalemleri = new();
        public List<(IkMesaiTanim T, decimal Gun)> UcretGunleri = new();
        public List<(IkMesaiTanim T, decimal Saat, decimal Tutar)> SaatKalemleri = new();
        public List<IkEkGirdi> EkKalemler = new();
        public int SigortaTuru = 1;
        public List<(int Id, string Kod, decimal Tutar)> Avanslar = new();
        public List<IkIcraGirdi> Icralar = new();
    }

    public sealed class IkBordroSonuc
    {
        /// <summary>
        /// Keys compare case-insensitively, so "Net" and "NET" name the same entry.
        /// </summary>
        public readonly Dictionary<string, decimal> D = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Reading a missing key yields 0 instead of throwing. Writing adds the key or overwrites
        /// its value.
        /// </summary>
        public decimal this[string k] { get => D.TryGetValue(k, out var v) ? v : 0; set => D[k] = value; }
        public readonly List<IkBordroKalem> Kalemler = new();
        public readonly List<string> Uyarilar = new();
    }
}
