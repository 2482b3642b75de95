/*
 * Shows bank statements in a searchable grid and handles adding, editing and deleting them. Getir
 * loads the statements for the selected status from BankaEkstreServis and then filters them in
 * memory by the search text. SatirDegerleri turns each statement into row values in the same order
 * as the columns set up in KolonlariKur. Adding and editing open BankaEkstreKartForm and reload
 * the grid only when the dialog returns OK. Deleting goes through a status check, a permission
 * check and a confirmation before the service call and reload.
 */
using System.Windows.Forms;
using ElmeMex.Masaustu.Auth;
using ElmeMex.Masaustu.Common;
using ElmeMex.Masaustu.Satis;

namespace ElmeMex.Masaustu.Forms
{
    public sealed class BankaEkstreListForm : BaseListForm<BankaEkstre>
    {
        protected override string EkranBaslik => "Banka Ekstre";
        protected override string AramaIpucu => "Banka hesabı ya da açıklama ara…";
        protected override bool EkleVar => true;
        protected override bool DuzeltVar => true;
        protected override bool SilVar => true;

        /// <summary>
        /// LogKaynak and the first part of GeriAlHedef use the same string.
        /// </summary>
        protected override string LogKaynak => "MUH_BANKAEKSTRE";
        protected override int LogKayitId(BankaEkstre e) => e.Id;
        protected override (string, string)? GeriAlHedef => ("MUH_BANKAEKSTRE", "ID");

        protected override void KolonlariKur()
        {
            Kol("hesap", "Banka Hesabı", 24);
            Kol("tbas", "İlk Tarih", 11, hiz: DataGridViewContentAlignment.MiddleCenter);
            Kol("tson", "Son Tarih", 11, hiz: DataGridViewContentAlignment.MiddleCenter);
            Kol("aciklama", "Açıklama", 22);
            Kol("masraf", "Masraf", 10, hiz: DataGridViewContentAlignment.MiddleRight, fmt: "N2");
            Kol("ok1", "Özel Kod1", 11);
            Kol("ok2", "Özel Kod2", 11);
            Kol("doviz", "Döviz", 7, hiz: DataGridViewContentAlignment.MiddleCenter);
        }

        protected override IEnumerable<BankaEkstre> Getir(GridSorgu sorgu)
        {
            var t = BankaEkstreServis.Ekstreler(sorgu.Durum);
            // The search text is trimmed, so a query of only spaces counts as empty and returns
            // the unfiltered list.
            var q = sorgu.Arama.Trim();
            if (q.Length == 0) return t;
            // A statement matches if either the account name or the description contains the text,
            // ignoring case; for example, "gider" matches a description of "Banka GIDER".
            return t.Where(e => e.HesapAdi.Contains(q, StringComparison.OrdinalIgnoreCase)
                              || e.Aciklama.Contains(q, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// When the account name is empty, the account code is shown instead. The dates are passed
        /// as preformatted strings, but Masraf stays a number so the column's N2 format can apply
        /// to it.
        /// </summary>
        protected override object[] SatirDegerleri(BankaEkstre e) => new object[]
        {
            e.HesapAdi.Length > 0 ? e.HesapAdi : e.HesapKodu,
            e.TarihBas.ToString("dd.MM.yyyy"), e.TarihSon.ToString("dd.MM.yyyy"),
            e.Aciklama, e.Masraf, e.OzelKod1, e.OzelKod2, e.Doviz
        };

        /// <summary>
        /// The summary gives the row count and the total Masraf in N2 format; for example, three
        /// rows of 10, 2.5 and 0 give a count of 3 and a total of 12.50, with separators set by the
        /// current culture.
        /// </summary>
        protected override string OzetMetni(IReadOnlyList<BankaEkstre> k)
            => $"{k.Count} ekstre · Toplam Masraf {k.Sum(e => e.Masraf):N2}";

        protected override string DosyaAdi() => "BankaEkstreleri";

        protected override void YeniEkle()
        {
            // YeniEkle passes 0, while Duzenle passes the selected statement's Id.
            using var form = new BankaEkstreKartForm(0);
            if (form.ShowDialog(this) == DialogResult.OK) Yenile();
        }

        protected override void Duzenle(BankaEkstre e)
        {
            using var form = new BankaEkstreKartForm(e.Id);
            if (form.ShowDialog(this) == DialogResult.OK) Yenile();
        }

        protected override void SilKaydi(BankaEkstre e)
        {
            // The checks run in order: already deleted, then full permission, then user
            // confirmation. Any of them can stop the delete before the service is called.
            if (SeciliDurum == KayitDurum.Silinen) { Bilgi("Bu kayıt zaten silinmiş."); return; }
            if (!Oturum.Yetki.TamYetki)
            {
                Mesaj.Goster(this, "Banka ekstre silme yetkiniz yok.", "CyvoDor",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            if (Mesaj.Goster(this, $"\"{e.HesapAdi}\" ({e.TarihBas:dd.MM.yyyy}-{e.TarihSon:dd.MM.yyyy}) ekstresi silinsin mi?\n" +
                               "(Satırlar ve oluşmuş fişler etkilenmez.)", "CyvoDor",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return;
            // The second argument is a text label made of the account name and the date range.
            BankaEkstreServis.Sil(e.Id, $"{e.HesapAdi} {e.TarihBas:dd.MM.yyyy}-{e.TarihSon:dd.MM.yyyy}");
            Yenile();
        }
    }
}
