/*
 * Shows every account in a read-only report grid built on BaseListForm, which calls KolonlariKur
 * for the columns, Getir for the rows, SatirDegerleri for each row and HucreRengi for each cell.
 * The extra button flips _bakiyeAcik and reloads the grid, so the next Getir also asks the service
 * to fill debit, credit and balance. While the flag is on, the summary line adds debit and credit
 * totals. Add, edit and delete are turned off, and PDF export is on.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using ElmeMex.Masaustu.Common;
using ElmeMex.Masaustu.Satis;

namespace ElmeMex.Masaustu.Forms
{
    /// <summary>
    /// Cari Liste Raporu — tüm cari hesapları tek sorguyla listeler (HESAPID, KODU, UNVAN, TIP, GSM,
    /// VDN, VDNO, ADRES). "Bakiye Göster" açıkken satır başına borç, alacak ve bakiye de doldurulur.
    /// </summary>
    public sealed class CariListeRaporForm : BaseListForm<CariSatir>
    {
        /// <summary>
        /// Balance mode flag. Getir and OzetMetni read it, and only BakiyeToggle changes it.
        /// </summary>
        private bool _bakiyeAcik;

        protected override string EkranBaslik => "Cari Liste Raporu";
        protected override string AramaIpucu => "Kod, ünvan veya GSM ara…";
        protected override bool EkleVar => false;
        protected override bool DuzeltVar => false;
        protected override bool SilVar => false;
        protected override bool PdfVar => true;

        /// <inheritdoc/>
        protected override int IzgaraLimit => int.MaxValue;

        protected override IEnumerable<(string, Action<PosButton>)> EkButonlar =>
            new[] { ("Bakiye Göster", (Action<PosButton>)BakiyeToggle) };

        protected override void KolonlariKur()
        {
            Kol("hesapid", "Hesap ID", 8, DataGridViewContentAlignment.MiddleRight, fmt: "0", varsayilanGizli: true);
            Kol("kodu", "Kod", 9);
            Kol("unvan", "Ünvan", 26);
            Kol("tip", "Hesap Tipi", 10);
            Kol("gsm", "GSM", 10, DataGridViewContentAlignment.MiddleCenter);
            Kol("vd", "Vergi Dairesi", 10);
            Kol("vdno", "Vergi No", 9, DataGridViewContentAlignment.MiddleCenter);
            Kol("adres", "Adres", 14);
            Kol("tborc", "Toplam Borç", 11, DataGridViewContentAlignment.MiddleRight, "N2");
            Kol("talacak", "Toplam Alacak", 11, DataGridViewContentAlignment.MiddleRight, "N2");
            // No numeric format is given because this cell holds the text built by BakiyeMetni,
            // not a number.
            Kol("bakiye", "Bakiye", 13, DataGridViewContentAlignment.MiddleRight);
        }

        protected override IEnumerable<CariSatir> Getir(GridSorgu sorgu)
        {
            // ToList turns the result into one list, so BakiyeDoldur fills the same row objects
            // that are returned.
            var satirlar = CariServis.Listele(sorgu).ToList();
            if (_bakiyeAcik)
            {
                // Bakiye hesaplanamazsa liste yine de bakiyesiz gösterilir.
                try { CariServis.BakiyeDoldur(satirlar); } catch { }
            }
            return satirlar;
        }

        /// <summary>
        /// Values must follow the column order in KolonlariKur. The last value is text: a balance
        /// of -250 becomes "250,00 (A)", formatted with Tr, and HucreRengi then colours it by that
        /// suffix.
        /// </summary>
        protected override object?[] SatirDegerleri(CariSatir c) => new object?[]
        {
            c.HesapId, c.Kodu, c.Unvan, c.TipAd, c.Gsm, c.Vd, c.VdNo, c.Adres, c.TopBorc, c.TopAlacak,
            BakiyeMetni(c),
        };

        /// <summary>Bakiye sayı yerine Borç (B) / Alacak (A) / (-) eki taşıyan metin olarak gösterilir; bakiye yoksa boş.</summary>
        private static string BakiyeMetni(CariSatir c) => c.Bakiye switch
        {
            null => "",
            > 0 => c.Bakiye.Value.ToString("N2", Tr) + " (B)",
            < 0 => Math.Abs(c.Bakiye.Value).ToString("N2", Tr) + " (A)",
            _ => "0,00 (-)",
        };

        /// <inheritdoc/>
        protected override Color? HucreRengi(string kolonAd, string metin)
            => kolonAd == "bakiye" && metin.Length > 0
                ? (metin.EndsWith("(B)") ? UiTema.Tehlike : metin.EndsWith("(A)") ? UiTema.Basari : null)
                : null;

        /// <summary>
        /// A null debit or credit counts as 0 in the totals, so rows with 100 and null give a total
        /// of 100,00.
        /// </summary>
        protected override string OzetMetni(IReadOnlyList<CariSatir> kayitlar)
            => _bakiyeAcik
                ? $"{kayitlar.Count} cari · Toplam Borç {kayitlar.Sum(c => c.TopBorc ?? 0):N2} · Toplam Alacak {kayitlar.Sum(c => c.TopAlacak ?? 0):N2}"
                : $"{kayitlar.Count} cari";

        protected override string DosyaAdi() => "CariListeRaporu";

        private void BakiyeToggle(PosButton b)
        {
            _bakiyeAcik = !_bakiyeAcik;
            b.Text = _bakiyeAcik ? "✓ Bakiye Açık" : "Bakiye Göster";
            // In the off state the button uses fixed RGB colours instead of theme colours.
            b.Renk = _bakiyeAcik ? UiTema.Basari : Color.FromArgb(217, 119, 6);
            b.RenkAlt = _bakiyeAcik ? UiTema.BasariKoyu : Color.FromArgb(146, 64, 14);
            // Invalidate repaints the button with its new colours. Yenile then reloads the rows,
            // so Getir runs again with the new flag.
            b.Invalidate();
            Yenile();
        }
    }
}
