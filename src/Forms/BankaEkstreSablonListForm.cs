/*
 * Lists bank statement templates in a searchable grid and handles adding, editing and deleting
 * them. Getir loads the templates for the selected status and filters them only by bank account
 * name. Adding and editing open BankaEkstreSablonKartForm and reload the grid after an OK result.
 * Deleting checks status, permission and confirmation before calling SablonSil.
 */
using System.Windows.Forms;
using ElmeMex.Masaustu.Auth;
using ElmeMex.Masaustu.Common;
using ElmeMex.Masaustu.Satis;

namespace ElmeMex.Masaustu.Forms
{
    public sealed class BankaEkstreSablonListForm : BaseListForm<BankaEkstreSablon>
    {
        protected override string EkranBaslik => "Banka Ekstre Şablonları";
        protected override string AramaIpucu => "Banka hesabı adı ara…";
        protected override bool EkleVar => true;
        protected override bool DuzeltVar => true;
        protected override bool SilVar => true;

        /// <summary>
        /// LogKaynak and the first part of GeriAlHedef use the same string.
        /// </summary>
        protected override string LogKaynak => "BANKAEXTRETANIM";
        protected override int LogKayitId(BankaEkstreSablon t) => t.Id;
        protected override (string, string)? GeriAlHedef => ("BANKAEXTRETANIM", "BANKAEXTRETANIMID");

        protected override void KolonlariKur()
        {
            Kol("banka", "Banka Hesabı", 26);
            Kol("satirbas", "Satır Başlangıç", 11, hiz: DataGridViewContentAlignment.MiddleCenter);
            Kol("tarih", "Tarih Sütunu", 10, hiz: DataGridViewContentAlignment.MiddleCenter);
            Kol("aciklama", "Açıklama Sütunu", 11, hiz: DataGridViewContentAlignment.MiddleCenter);
            Kol("belgeno", "Belge No Sütunu", 11, hiz: DataGridViewContentAlignment.MiddleCenter);
            Kol("tutar", "Tutar Sütunu", 10, hiz: DataGridViewContentAlignment.MiddleCenter);
        }

        protected override IEnumerable<BankaEkstreSablon> Getir(GridSorgu sorgu)
        {
            var t = BankaEkstreServis.Sablonlar(sorgu.Durum);
            // The search text is trimmed, so a query of only spaces returns every template;
            // otherwise the match ignores case and looks only at BankaHesapAdi.
            var q = sorgu.Arama.Trim();
            if (q.Length == 0) return t;
            return t.Where(x => x.BankaHesapAdi.Contains(q, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// The values follow the column order from KolonlariKur, and the column numbers are passed
        /// as plain integers.
        /// </summary>
        protected override object[] SatirDegerleri(BankaEkstreSablon t) => new object[]
        {
            t.BankaHesapAdi, t.SatirBaslangic, t.TarihKolon, t.AciklamaKolon, t.BelgeNoKolon, t.TutarKolon
        };

        /// <summary>
        /// The summary shows only the count, because templates carry no amounts.
        /// </summary>
        protected override string OzetMetni(IReadOnlyList<BankaEkstreSablon> k) => $"{k.Count} şablon";

        protected override string DosyaAdi() => "BankaEkstreSablonlari";

        protected override void YeniEkle()
        {
            // Passing null makes the card form treat the record as new.
            using var form = new BankaEkstreSablonKartForm(null);
            if (form.ShowDialog(this) == DialogResult.OK) Yenile();
        }

        protected override void Duzenle(BankaEkstreSablon t)
        {
            // The whole row object is passed, so the card form starts from the values loaded with
            // the list rather than reading the record again.
            using var form = new BankaEkstreSablonKartForm(t);
            if (form.ShowDialog(this) == DialogResult.OK) Yenile();
        }

        protected override void SilKaydi(BankaEkstreSablon t)
        {
            // The checks run in order: already deleted, then full permission, then confirmation.
            // Any failure returns without changing anything.
            if (SeciliDurum == KayitDurum.Silinen) { Bilgi("Bu kayıt zaten silinmiş."); return; }
            if (!Oturum.Yetki.TamYetki)
            {
                Mesaj.Goster(this, "Şablon silme yetkiniz yok.", "CyvoDor",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            if (Mesaj.Goster(this, "\"" + t.BankaHesapAdi + "\" şablonu silinsin mi?", "CyvoDor",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return;
            // The account name goes to SablonSil along with the Id, and the grid is reloaded
            // afterwards.
            BankaEkstreServis.SablonSil(t.Id, t.BankaHesapAdi);
            Yenile();
        }
    }
}
