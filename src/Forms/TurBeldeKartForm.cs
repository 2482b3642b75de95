/*
 * Creates or edits a tour town record in a dialog card. Govde stacks seven labelled rows. Yukle
 * fills the region and currency lists, then either sets defaults or copies an existing record in.
 * Kaydet validates every field before calling TurBeldeServis.BeldeKaydet, with Id 0 for a new
 * town. Unlike the vehicle card, a region must be chosen here, and prices, distance and order
 * number must all be zero or more.
 */
using ElmeMex.Masaustu.Common;
using ElmeMex.Masaustu.Tur;

namespace ElmeMex.Masaustu.Forms;

/// <summary>Tur Beldesi kartı.</summary>
public sealed class TurBeldeKartForm : BaseKartForm
{
     private readonly TurBelde? _b;
     protected override string EkranBaslik => _b is not null ? "Tur Beldesi Düzelt" : "Yeni Tur Beldesi";

     private readonly TextBox _beldeAdi = TanimUi.Kutu(260);
     private readonly ComboBox _bolge = TanimUi.Combo(220);
     private readonly TextBox _aracFiyati = TanimUi.Kutu(120), _kisiFiyati = TanimUi.Kutu(120);
     private readonly ComboBox _dvz = TanimUi.Combo(100);
     private readonly TextBox _uzaklik = TanimUi.Kutu(100), _siraNo = TanimUi.Kutu(100);

     public TurBeldeKartForm(TurBelde? b)
     {
          _b = b;
          ClientSize = new Size(520, 440);
     }

     protected override Control Govde()
     {
          var g = new Panel { Dock = DockStyle.Fill, BackColor = UiTema.Panel, Padding = new Padding(16) };
          TanimUi.Satir(g, "Belde Adı", _beldeAdi, 0);
          TanimUi.Satir(g, "Bölge", _bolge, 1);
          TanimUi.Satir(g, "Araç Fiyatı", _aracFiyati, 2);
          TanimUi.Satir(g, "Kişi Fiyatı", _kisiFiyati, 3);
          TanimUi.Satir(g, "Döviz", _dvz, 4);
          TanimUi.Satir(g, "Uzaklık (km)", _uzaklik, 5);
          TanimUi.Satir(g, "Sıra No", _siraNo, 6);
          return g;
     }

     protected override void Yukle()
     {
          foreach (var z in TurBolgeServis.Bolgeler(KayitDurum.Aktif))
               _bolge.Items.Add(new BolgeOgesi(z.Id, z.Bolge));
          // Currency choices are a fixed list; index 0, "TL", is the default.
          _dvz.Items.AddRange(["TL", "USD", "EUR", "GBP"]);

          if (_b is null)
          {
               // A new record preselects the first active region, if there is one, and fills the
               // numeric boxes with 0 so they pass validation.
               if (_bolge.Items.Count > 0) _bolge.SelectedIndex = 0;
               _dvz.SelectedIndex = 0;
               _uzaklik.Text = "0"; _siraNo.Text = "0"; _aracFiyati.Text = "0"; _kisiFiyati.Text = "0";
               return;
          }
          _beldeAdi.Text = _b.BeldeAdi;
          // Format "0.##" drops trailing zeros: 12.50 shows as "12.5" and 12 as "12".
          _aracFiyati.Text = _b.AracFiyati.ToString("0.##");
          _kisiFiyati.Text = _b.KisiFiyati.ToString("0.##");
          _uzaklik.Text = _b.Uzaklik.ToString();
          _siraNo.Text = _b.BeldeSiraNo.ToString();
          foreach (BolgeOgesi o in _bolge.Items) if (o.Id == _b.BolgeId) { _bolge.SelectedItem = o; break; }
          // If the stored region is not among the active ones, the first region is selected
          // instead, so saving would move the town to that region.
          if (_bolge.SelectedItem is null && _bolge.Items.Count > 0) _bolge.SelectedIndex = 0;
          // A stored currency that is not in the fixed list falls back to "TL".
          var i = _dvz.Items.IndexOf(_b.Dvz);
          _dvz.SelectedIndex = i >= 0 ? i : 0;
     }

     protected override bool Kaydet()
     {
          var beldeAdi = _beldeAdi.Text.Trim();
          if (beldeAdi.Length == 0) { Uyar("Belde adı boş olamaz.", _beldeAdi); return false; }
          // The pattern test both requires a region to be selected and gives its Id for the save.
          if (_bolge.SelectedItem is not BolgeOgesi secBolge) { Uyar("Bölge seçiniz.", _bolge); return false; }
          // decimal.TryParse uses the current culture, so the accepted decimal separator follows
          // the machine's settings.
          if (!decimal.TryParse(_aracFiyati.Text.Trim(), out var aracFiyat) || aracFiyat < 0)
          { Uyar("Araç fiyatı geçersiz.", _aracFiyati); return false; }
          if (!decimal.TryParse(_kisiFiyati.Text.Trim(), out var kisiFiyat) || kisiFiyat < 0)
          { Uyar("Kişi fiyatı geçersiz.", _kisiFiyati); return false; }
          if (!int.TryParse(_uzaklik.Text.Trim(), out var uzaklik) || uzaklik < 0)
          { Uyar("Uzaklık geçersiz.", _uzaklik); return false; }
          if (!int.TryParse(_siraNo.Text.Trim(), out var siraNo) || siraNo < 0)
          { Uyar("Sıra no geçersiz.", _siraNo); return false; }

          try
          {
               // The currency is sent as the combo's current text.
               TurBeldeServis.BeldeKaydet(_b?.Id ?? 0, beldeAdi, secBolge.Id, aracFiyat, kisiFiyat,
                    _dvz.Text, uzaklik, siraNo);
          }
          catch (Exception ex) { Uyar(ex.Message, _beldeAdi); return false; }
          return true;
     }

     private sealed record BolgeOgesi(int Id, string Ad)
     {
          public override string ToString() => Ad;
     }
}
