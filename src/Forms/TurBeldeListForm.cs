/*
 * Lists tour towns in a grid with add, edit and delete actions. Getir loads towns for the selected
 * status and filters them by the search text. SatirDegerleri turns each town into row cells in the
 * column order set by KolonlariKur. Add and edit open TurBeldeKartForm and reload only when it
 * closes with OK. Deletion checks the shown status, full authority and a confirmation before
 * calling TurBeldeServis.BeldeSil.
 */
using ElmeMex.Masaustu.Auth;
using ElmeMex.Masaustu.Common;
using ElmeMex.Masaustu.Tur;

namespace ElmeMex.Masaustu.Forms;

/// <summary>Tur Tanımları ▸ Beldeler listesi.</summary>
public sealed class TurBeldeListForm : BaseListForm<TurBelde>
{
     protected override string EkranBaslik => "Tur Beldeleri";
     protected override string AramaIpucu => "Belde adı ara…";
     protected override bool EkleVar => true;
     protected override bool DuzeltVar => true;
     protected override bool SilVar => true;
     protected override string LogKaynak => "T_BELDE";
     protected override int LogKayitId(TurBelde b) => b.Id;
     protected override (string, string)? GeriAlHedef => ("T_BELDE", "BELDEID");

     protected override void KolonlariKur()
     {
          Kol("beldeAdi", "Belde", 24, DataGridViewContentAlignment.MiddleLeft);
          Kol("bolgeAdi", "Bölge", 18, DataGridViewContentAlignment.MiddleLeft);
          // "N2" shows the prices with two decimal places and group separators.
          Kol("aracFiyati", "Araç Fiyatı", 12, DataGridViewContentAlignment.MiddleRight, "N2");
          Kol("kisiFiyati", "Kişi Fiyatı", 12, DataGridViewContentAlignment.MiddleRight, "N2");
          Kol("dvz", "Döviz", 7, DataGridViewContentAlignment.MiddleCenter);
          Kol("uzaklik", "Uzaklık(km)", 10, DataGridViewContentAlignment.MiddleRight);
          Kol("beldeSiraNo", "Sıra", 7, DataGridViewContentAlignment.MiddleCenter);
     }

     protected override IEnumerable<TurBelde> Getir(GridSorgu sorgu)
     {
          var liste = TurBeldeServis.Beldeler(sorgu.Durum);
          // A blank search returns the whole list. Otherwise a town matches when its own name or
          // its region's name contains the text, ignoring case: "ala" matches "Alanya".
          var q = sorgu.Arama.Trim();
          return q.Length == 0 ? liste
               : liste.Where(b => b.BeldeAdi.Contains(q, StringComparison.OrdinalIgnoreCase)
                              || b.BolgeAdi.Contains(q, StringComparison.OrdinalIgnoreCase));
     }

     /// <summary>
     /// Values must stay in the same order as the columns declared in KolonlariKur.
     /// </summary>
     protected override object[] SatirDegerleri(TurBelde b) =>
          [b.BeldeAdi, b.BolgeAdi, b.AracFiyati, b.KisiFiyati, b.Dvz, b.Uzaklik, b.BeldeSiraNo];

     protected override string OzetMetni(IReadOnlyList<TurBelde> k) => $"{k.Count} belde";
     protected override string DosyaAdi() => "TurBeldeleri";

     protected override void YeniEkle()
     {
          using var f = new TurBeldeKartForm(null);
          if (f.ShowDialog(this) == DialogResult.OK) Yenile();
     }

     protected override void Duzenle(TurBelde b)
     {
          using var f = new TurBeldeKartForm(b);
          if (f.ShowDialog(this) == DialogResult.OK) Yenile();
     }

     protected override void SilKaydi(TurBelde b)
     {
          // Towns shown in the deleted view are not deleted again.
          if (SeciliDurum == KayitDurum.Silinen) { Bilgi("Bu kayıt zaten silinmiş."); return; }
          // Only users with full authority may delete; others get a warning and nothing changes.
          if (!Oturum.Yetki.TamYetki)
          { Mesaj.Goster(this, "Belde silme yetkiniz yok.", "CyvoDor", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
          if (Mesaj.Goster(this, $"\"{b.BeldeAdi}\" beldesi silinsin mi?\n(Bu beldeyi kullanan otel/araç kayıtları etkilenmez.)",
               "CyvoDor", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
          // The name is passed along with the Id, and the list is reloaded afterwards so the grid
          // reflects the deletion.
          TurBeldeServis.BeldeSil(b.Id, b.BeldeAdi);
          Yenile();
     }
}
