/*
 * Builds a dialog card for creating or editing a tour vehicle. Govde lays out labelled fields in a
 * group box. Yukle fills the driver, program and region lists. For an existing vehicle, Yukle then
 * copies its values in and selects the matching list entries by Id. Kaydet checks the plate and
 * capacity before passing every field to TurAracServis.AracKaydet. A null vehicle means a new
 * record, sent with Id 0; the driver, program and region choices are optional, and an empty choice
 * is saved as 0.
 */
using ElmeMex.Masaustu.Auth;
using ElmeMex.Masaustu.Common;
using ElmeMex.Masaustu.Tur;

namespace ElmeMex.Masaustu.Forms;

/// <summary>Tur aracı kartı: araç, şoför, program ve bölge bilgileri.</summary>
public sealed class TurAracKartForm : BaseKartForm
{
     /// <summary>
     /// Vehicle being edited, or null for a new one; it decides the title, whether Yukle copies
     /// values in, and the Id sent on save.
     /// </summary>
     private readonly TurArac? _a;
     protected override string EkranBaslik => _a is not null ? "Tur Aracı Düzelt" : "Yeni Tur Aracı";

     private readonly TextBox _plaka = TanimUi.Kutu(140);
     private readonly TextBox _marka = TanimUi.Kutu(220);
     private readonly TextBox _modelYili = TanimUi.Kutu(140);
     private readonly TextBox _kapasite = TanimUi.Kutu(220);
     private readonly ComboBox _sofor = TanimUi.Combo(140);
     private readonly ComboBox _program = TanimUi.Combo(220);
     private readonly ComboBox _bolge = TanimUi.Combo(140);
     private readonly CheckBox _aktif = new() { Text = "Aktif", Checked = true, AutoSize = true, ForeColor = UiTema.Metin, Font = new Font("Segoe UI", 9.5f) };
     private readonly TextBox _aracSahibi = TanimUi.Kutu(140), _sahibiTel = TanimUi.Kutu(220);
     private readonly TextBox _aracNot = TanimUi.Kutu(600);

     public TurAracKartForm(TurArac? a)
     {
          _a = a;
          ClientSize = new Size(760, 380);
     }

     protected override Control Govde()
     {
          // x1 and x2 are the label columns; inputs go at x 140 (the w1 value) on the left and at
          // 520 on the right.
          const int x1 = 20, w1 = 140, x2 = 430;
          // Each row sits 36 pixels below the previous, starting at 26: row 2 gives 26 + 2 × 36 =
          // 98.
          int Y(int r) => 26 + r * 36;
          var g = new GroupBox
          {
               Dock = DockStyle.Fill, Text = "Araç Bilgileri",
               Font = new Font("Segoe UI", 9.5f, FontStyle.Bold), Padding = new Padding(10),
               BackColor = UiTema.Panel,
               Controls =
               {
                    Etiket("Plaka", x1, Y(0))
               }
          };
          Yerlestir(g, _plaka, w1, Y(0));
          g.Controls.Add(Etiket("Marka", x2, Y(0))); Yerlestir(g, _marka, 520, Y(0));
          g.Controls.Add(Etiket("Model Yılı", x1, Y(1))); Yerlestir(g, _modelYili, w1, Y(1));
          g.Controls.Add(Etiket("Kapasite", x2, Y(1))); Yerlestir(g, _kapasite, 520, Y(1));
          g.Controls.Add(Etiket("Şoför", x1, Y(2))); Yerlestir(g, _sofor, w1, Y(2));
          g.Controls.Add(Etiket("Program", x2, Y(2))); Yerlestir(g, _program, 520, Y(2));
          g.Controls.Add(Etiket("Bölge", x1, Y(3))); Yerlestir(g, _bolge, w1, Y(3));
          // The check box has no separate label, so it takes the right label column's position,
          // lowered 3 pixels to line up with the row.
          _aktif.Location = new Point(x2, Y(3) + 3);
          g.Controls.Add(_aktif);
          g.Controls.Add(Etiket("Araç Sahibi", x1, Y(4))); Yerlestir(g, _aracSahibi, w1, Y(4));
          g.Controls.Add(Etiket("Sahibi Tel", x2, Y(4))); Yerlestir(g, _sahibiTel, 520, Y(4));
          g.Controls.Add(Etiket("Not", x1, Y(5))); Yerlestir(g, _aracNot, w1, Y(5));
          return g;
     }

     protected override void Yukle()
     {
          // Only active drivers and regions are offered, each wrapped so the combo shows the name
          // while keeping the Id.
          foreach (var s in TurSoforServis.Soforler(KayitDurum.Aktif))
                _sofor.Items.Add(new SoforOgesi(s.Id, s.AdiSoyadi));
          foreach (var p in TurLookupServis.Programlar()) _program.Items.Add(p);
          foreach (var b in TurBolgeServis.Bolgeler(KayitDurum.Aktif))
                _bolge.Items.Add(new BolgeOgesi(b.Id, b.Bolge));

          // A new vehicle starts with capacity 0 so the capacity check in Kaydet passes unless the
          // user changes it.
          if (_a is null) { _kapasite.Text = "0"; return; }
          _plaka.Text = _a.Plaka; _marka.Text = _a.Marka; _modelYili.Text = _a.ModelYili;
          _kapasite.Text = _a.Kapasite.ToString();
          _aracSahibi.Text = _a.AracSahibi; _sahibiTel.Text = _a.AracSahibiTel;
          _aktif.Checked = _a.Aktif; _aracNot.Text = _a.AracNot;
          // Selection is by matching Id; if the stored driver or region is not in the active list
          // loaded above, or the program is missing, that combo stays empty and a save sends 0.
          foreach (SoforOgesi x in _sofor.Items) if (x.Id == _a.SoforId) { _sofor.SelectedItem = x; break; }
          foreach (TurLookupServis.ProgramOgesi x in _program.Items) if (x.Id == _a.ProgramId) { _program.SelectedItem = x; break; }
          foreach (BolgeOgesi x in _bolge.Items) if (x.Id == _a.BolgeId) { _bolge.SelectedItem = x; break; }
     }

     protected override bool Kaydet()
     {
          var plaka = _plaka.Text.Trim();
          // The plate is the only required text; the other text fields are passed as typed,
          // without trimming.
          if (plaka.Length == 0) { Uyar("Plaka boş olamaz.", _plaka); return false; }
          // Capacity must be a whole number of zero or more: "12" passes, while "-1", "1.5" or a
          // blank box is rejected.
          if (!int.TryParse(_kapasite.Text.Trim(), out var kap) || kap < 0)
          { Uyar("Kapasite geçersiz.", _kapasite); return false; }
          int soforId = (_sofor.SelectedItem as SoforOgesi)?.Id ?? 0;
          int progId = (_program.SelectedItem as TurLookupServis.ProgramOgesi)?.Id ?? 0;
          int bolgeId = (_bolge.SelectedItem as BolgeOgesi)?.Id ?? 0;

          // Any exception from the service is shown as a warning on the plate box and the method
          // returns false instead of true.
          try
          {
               // Id 0 is passed for a new vehicle, otherwise the edited vehicle's Id.
               TurAracServis.AracKaydet(_a?.Id ?? 0, plaka, _marka.Text, _modelYili.Text,
                    kap, progId, bolgeId, soforId,
                    _aracSahibi.Text, _sahibiTel.Text, _aktif.Checked, _aracNot.Text);
          }
          catch (Exception ex) { Uyar(ex.Message, _plaka); return false; }
          return true;
     }

     /// <summary>
     /// Labels are lowered 4 pixels so their text lines up with the input beside them.
     /// </summary>
     private static Label Etiket(string t, int x, int y) => new()
     {
          Text = t, AutoSize = true, ForeColor = UiTema.Metin,
          Font = new Font("Segoe UI", 9.5f), Location = new Point(x, y + 4)
     };
     private static void Yerlestir(Control kap, Control c, int x, int y)
     { c.Location = new Point(x, y); kap.Controls.Add(c); }

     /// <summary>
     /// The combo displays each item's ToString, so it shows the name while the Id stays available
     /// for selection and saving.
     /// </summary>
     private sealed record SoforOgesi(int Id, string Ad)
     {
          public override string ToString() => Ad;
     }

     private sealed record BolgeOgesi(int Id, string Ad)
     {
          public override string ToString() => Ad;
     }
}
