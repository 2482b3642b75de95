/*
 * List screen for work definitions, configured through the base list form's overrides. Getir loads
 * the records for the selected status and filters them by name, and SatirDegerleri turns each
 * record into the two cells set up in KolonlariKur. Adding and editing open the card dialog and
 * reload the list only when it returns OK. Deleting is allowed only for records not already
 * deleted, and only for users with full permission who confirm the prompt.
 */
using ElmeMex.Masaustu.Auth;
using ElmeMex.Masaustu.Common;
using ElmeMex.Masaustu.InsaatProje;

namespace ElmeMex.Masaustu.Forms
{
    /// <summary>"Yapılan İş Tanımları" listesi — ara, ekle, düzelt, sil.</summary>
    public sealed class ProjeIsTanimListForm : BaseListForm<ProjeIsTanim>
    {
        protected override string EkranBaslik => "Yapılan İş Tanımları";
        protected override string AramaIpucu => "İş adı ara…";
        protected override bool EkleVar => true;
        protected override bool DuzeltVar => true;
        protected override bool SilVar => true;
        protected override string LogKaynak => "PROJEISTANIM";
        protected override int LogKayitId(ProjeIsTanim t) => t.Id;
        protected override (string, string)? GeriAlHedef => ("PROJEISTANIM", "TANIMID");

        protected override void KolonlariKur()
        {
            Kol("adi", "İş Adı", 30, DataGridViewContentAlignment.MiddleLeft, null, null, false);
            Kol("sira", "Sıra", 8, DataGridViewContentAlignment.MiddleRight, null, null, false);
        }

        protected override IEnumerable<ProjeIsTanim> Getir(GridSorgu sorgu)
        {
            var liste = InsaatProjeServis.IsTanimlar(sorgu.Durum);
            // The search runs in memory as a case-insensitive substring match after trimming;
            // "beton" matches "Beton Dökümü", and an empty search returns the whole list
            // unfiltered.
            var q = sorgu.Arama.Trim();
            if (q.Length == 0) return liste;
            return liste.Where(t => t.Adi.Contains(q, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Cell order must match the columns in KolonlariKur: name first, then order.
        /// </summary>
        protected override object[] SatirDegerleri(ProjeIsTanim t) => new object[] { t.Adi, t.Sira };

        protected override string OzetMetni(IReadOnlyList<ProjeIsTanim> k) => $"{k.Count} iş tanımı";

        protected override string DosyaAdi() => "YapilanIsTanimlari";

        protected override void YeniEkle()
        {
            using var f = new ProjeIsTanimKartForm(null);
            // Reloading only on OK means a cancelled dialog leaves the grid as it was.
            if (f.ShowDialog(this) == DialogResult.OK) Yenile();
        }

        protected override void Duzenle(ProjeIsTanim t)
        {
            using var f = new ProjeIsTanimKartForm(t);
            if (f.ShowDialog(this) == DialogResult.OK) Yenile();
        }

        protected override void SilKaydi(ProjeIsTanim t)
        {
            // While the Silinen status is being viewed, the record is already deleted, so the
            // method stops with an info message.
            if (SeciliDurum == KayitDurum.Silinen) { Bilgi("Bu kayıt zaten silinmiş."); return; }
            if (!Oturum.Yetki.TamYetki)
            {
                Mesaj.Goster(this, "İş tanımı silme yetkiniz yok.", "CyvoDor", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // The record is deleted only when the user answers Yes; any other answer returns
            // without a change.
            if (Mesaj.Goster(this, "\"" + t.Adi + "\" iş tanımı silinsin mi?\n(Bu tanımı kullanan mevcut bölüm detayları etkilenmez.)",
                    "CyvoDor", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            // The list is reloaded after deletion so the removed row disappears from the current
            // status view.
            InsaatProjeServis.IsTanimSil(t.Id, t.Adi);
            Yenile();
        }
    }
}
