/*
 * Builds a new stock card dialog entirely in code, fills its lookup lists when the form loads, and
 * saves the entered card through StokKartServis. The constructor assembles the header, body tabs
 * and bottom bar, wires keyboard shortcuts, and picks the starting focus from the optional barcode
 * argument. On Load, Doldur fills the group, currency, unit, brand and ÖKC combos, then GrupOkcSec
 * matches the ÖKC section to the chosen group. Kaydet validates the fields, builds a YeniStok,
 * inserts it, and can also write a stock entry and print labels before closing with OK.
 * InternetteAra fills the name and first price from a central barcode lookup, or opens a web
 * search when nothing is chosen.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Syncfusion.Windows.Forms;
using ElmeMex.Masaustu.Satis;
using D = System.Drawing;
using T = System.Windows.Forms;

namespace ElmeMex.Masaustu.Forms
{
    /// <summary>
    /// Yeni stok kartı ekranı. Başlık şeridi, alt bar (Kaydet/Kaydet+Barkod/
    /// Vazgeç + durum), Stok Bilgileri + Yeni Barkod sekmeleri.
    /// </summary>
    public sealed class YeniStokForm : T.Form
    {
        /// <summary>
        /// Set only after StokKartServis.Ekle succeeds, together with EklenenBarkod, so callers
        /// should read both only when the dialog returns OK; otherwise the id stays at the int
        /// default of 0.
        /// </summary>
        public int EklenenStokId { get; private set; }
        public string EklenenBarkod { get; private set; } = "";

        /// <summary>
        /// A non-blank barkod is trimmed into both the Barcode and Stock Code fields on Load, and
        /// focus then starts at Stock Name instead of Barcode.
        /// </summary>
        public YeniStokForm(string? barkod = null)
        {
            Text = "CyvoDor — Yeni Stok";
            FormBorderStyle = T.FormBorderStyle.FixedDialog;
            StartPosition = T.FormStartPosition.CenterParent;
            MaximizeBox = false; MinimizeBox = false;
            ClientSize = new D.Size(1000, 520);
            BackColor = UiTema.Panel;
            Font = new D.Font("Segoe UI", 10f);
            KeyPreview = true;

            // The Fill-docked body is added before the top and bottom bars so that it takes only
            // the space those edge-docked panels leave.
            Controls.Add(Govde());
            Controls.Add(AltBar());
            Controls.Add(Baslik());
            _barkod.BackColor = D.Color.FromArgb(255, 251, 214);
            _adi.BackColor = D.Color.FromArgb(233, 250, 233);
            _okc.BackColor = D.Color.FromArgb(255, 251, 214);
            // F5 kaydet, F6 kaydet + barkod, F4/Esc kapat
            KeyDown += (_, e) =>
            {
                // These shortcuts reach the form before the focused control only because
                // KeyPreview is true; Handled stops the key from going further.
                if (e.KeyCode == T.Keys.F5) { e.Handled = true; Kaydet(false); }
                else if (e.KeyCode == T.Keys.F6) { e.Handled = true; Kaydet(true); }
                else if (e.KeyCode == T.Keys.F4 || e.KeyCode == T.Keys.Escape) { e.Handled = true; Close(); }
            };
            // Doldur has to run first, because the barcode prefill and GrupOkcSec depend on lists
            // that are empty until it has run.
            Load += (_, _) =>
            {
                Doldur();
                if (!string.IsNullOrWhiteSpace(barkod))
                {
                    _barkod.Text = barkod!.Trim();
                    _kodu.Text = barkod!.Trim();
                }
                // Doldur selects the first group before the change handler is attached, so the ÖKC
                // match for that group is applied here directly.
                GrupOkcSec();
                _grup.SelectedIndexChanged += (_, _) => GrupOkcSec();
            };
            // Focus is chosen from the constructor argument: Barcode when none was passed, Stock
            // Name when the barcode is already known.
            var odak = string.IsNullOrWhiteSpace(barkod) ? _barkod : _adi;
            ActiveControl = odak;
            Shown += (_, _) => odak.Focus();
            _internetAra.Click += (_, _) => InternetteAra();
            EnterGecis.Uygula(this, _adi);
            // Stok Adı'nda ENTER: ilk satış fiyatına geç (focus + SelectAll).
            _adi.KeyDown += (_, e) =>
            {
                // SuppressKeyPress keeps Enter from reaching the single-line text box as a
                // keystroke once focus moves to the first sale price.
                if (e.KeyCode != T.Keys.Enter) return;
                e.Handled = true; e.SuppressKeyPress = true;
                _fiyat[0].Focus(); _fiyat[0].SelectAll();
            };
        }

        // ---- başlık & alt bar ----

        private T.Panel Baslik()
        {
            var p = new T.Panel { Dock = T.DockStyle.Top, Height = 46, BackColor = UiTema.Marka };
            p.Controls.Add(new T.Label { Text = "Yeni Stok", ForeColor = D.Color.White, AutoSize = true,
                Font = new D.Font("Segoe UI", 14f, D.FontStyle.Bold), Location = new D.Point(16, 10) });
            return p;
        }

        private T.Panel AltBar()
        {
            // The status label is docked left with a fixed width of 420, and the three buttons are
            // docked right inside the 16-pixel padding.
            var p = new T.Panel { Dock = T.DockStyle.Bottom, Height = 66, BackColor = UiTema.Panel, Padding = new T.Padding(16, 10, 16, 12) };
            _durum.Dock = T.DockStyle.Left; _durum.Width = 420; _durum.TextAlign = D.ContentAlignment.MiddleLeft;
            _durum.ForeColor = UiTema.MetinSoluk;
            _durum.Font = new D.Font("Segoe UI", 9.5f, D.FontStyle.Bold);
            var bKaydet = new PosButton { Text = "✓  F5 Kaydet", Renk = UiTema.Basari, RenkAlt = UiTema.BasariKoyu,
                Dock = T.DockStyle.Right, Width = 180, Font = new D.Font("Segoe UI", 11f, D.FontStyle.Bold) };
            // Uses the default barkodYaz=false, which is the same path as F5: save only.
            bKaydet.Click += (_, _) => Kaydet();
            // Kaydet + etiket basımı
            var bBarkod = new PosButton { Text = "F6 Kaydet + Barkod", Renk = UiTema.Vurgu, RenkAlt = UiTema.VurguKoyu,
                Dock = T.DockStyle.Right, Width = 200, Margin = new T.Padding(0, 0, 8, 0),
                Font = new D.Font("Segoe UI", 10.5f, D.FontStyle.Bold) };
            // Same path as F6: save, then ask for a label count and print labels.
            bBarkod.Click += (_, _) => Kaydet(barkodYaz: true);
            var bVazgec = new PosButton { Text = "F4 Vazgeç", Renk = UiTema.GriButon, UstMetin = UiTema.Metin,
                Dock = T.DockStyle.Right, Width = 130, Margin = new T.Padding(0, 0, 8, 0) };
            bVazgec.Click += (_, _) => Close();
            p.Controls.Add(_durum);
            p.Controls.Add(bKaydet); p.Controls.Add(bBarkod); p.Controls.Add(bVazgec);
            return p;
        }

        // ---- Govde (tablar) ----

        private T.Control Govde()
        {
            // Only the first tab holds input fields; the second tab contains just a fixed message
            // label.
            var dis = new T.TabControl { Dock = T.DockStyle.Fill, Font = new D.Font("Segoe UI", 10f), Padding = new D.Point(14, 6) };
            var t1 = new T.TabPage("Yeni Stok") { BackColor = UiTema.Panel };
            t1.Controls.Add(StokBilgileri());
            dis.TabPages.Add(t1);
            var t2 = new T.TabPage("Yeni Barkod") { BackColor = UiTema.Panel };
            t2.Controls.Add(new T.Label { Text = "Ek barkod tanımlama sonraki adımda eklenecek.", AutoSize = true,
                ForeColor = UiTema.MetinSoluk, Font = new D.Font("Segoe UI", 10f), Location = new D.Point(24, 24) });
            dis.TabPages.Add(t2);
            return dis;
        }

        private T.GroupBox StokBilgileri()
        {
            // Sabit koordinatlı yerleşim (AutoScroll yok); 5 fiyat satır satır.
            var g = new T.GroupBox
            {
                Dock = T.DockStyle.Fill, Text = "Stok Bilgileri",
                Font = new D.Font("Segoe UI", 9.5f, D.FontStyle.Bold),
                Padding = new T.Padding(10), BackColor = UiTema.Panel
            };
            // Rows are 40 pixels apart starting at 30, so Y(r) = 30 + 40r; for example, row 7
            // (Cost and Entry Qty.) sits at y = 310.
            int y0 = 30, sy = 40;
            int Y(int r) => y0 + r * sy;

            // Sol sütun: Stok Grubu, Barkod, satış fiyatları + döviz
            g.Controls.Add(Etiket("Stok Grubu", 20, Y(0)));
            Yerlestir(g, _grup, 115, Y(0));
            g.Controls.Add(Etiket("Barkod", 20, Y(1)));
            Yerlestir(g, _barkod, 115, Y(1));
            Yerlestir(g, _internetAra, 350, Y(1));
            // The five sale prices occupy rows 2 to 6, each with its price box at x=115 and its
            // currency combo at x=265; index i corresponds to SFiyat(i+1) in Kaydet.
            for (int i = 0; i < 5; i++)
            {
                g.Controls.Add(Etiket($"Satış Fiyat {i + 1}", 20, Y(2 + i)));
                Yerlestir(g, _fiyat[i], 115, Y(2 + i));
                Yerlestir(g, _doviz[i], 265, Y(2 + i));
            }

            // Sağ sütun
            g.Controls.Add(Etiket("Stok Kodu", 470, Y(0))); Yerlestir(g, _kodu, 590, Y(0));
            g.Controls.Add(Etiket("Stok Adı", 470, Y(1))); Yerlestir(g, _adi, 590, Y(1));

            // Ana/Birim2 + Katsayı ANA Birim'in HEMEN YANINDA
            g.Controls.Add(Etiket("Ana Birim 1", 470, Y(2))); Yerlestir(g, _anaBirim, 590, Y(2));
            g.Controls.Add(Etiket("Birim 2", 690, Y(2))); Yerlestir(g, _birim2, 758, Y(2));
            g.Controls.Add(Etiket("=", 856, Y(2))); Yerlestir(g, _katsayi2, 872, Y(2));

            // Alış/Satış Kdv YAN YANA
            g.Controls.Add(Etiket("Alış Kdv", 470, Y(3))); Yerlestir(g, _alisKdv, 590, Y(3));
            g.Controls.Add(Etiket("Satış Kdv", 700, Y(3))); Yerlestir(g, _satisKdv, 790, Y(3));
            g.Controls.Add(Etiket("PLU No", 470, Y(4))); Yerlestir(g, _pluno, 590, Y(4));
            g.Controls.Add(Etiket("ÖTV", 730, Y(4))); Yerlestir(g, _otv, 790, Y(4));

            g.Controls.Add(Etiket("Stok Marka", 470, Y(5))); Yerlestir(g, _marka, 590, Y(5));
            g.Controls.Add(Etiket("ÖKC Kısım No", 470, Y(6))); Yerlestir(g, _okc, 590, Y(6));

            // Maliyet + Giriş Mik. — YAN YANA (etiketler HİZALI).
            g.Controls.Add(Etiket("Maliyet", 20, Y(7))); Yerlestir(g, _maliyet, 115, Y(7));
            g.Controls.Add(Etiket("Giriş Mik.", 265, Y(7))); Yerlestir(g, _girisMik, 340, Y(7));
            // The +4 offset lines the check boxes up with the label text, which Etiket also shifts
            // down by 4.
            _eterazi.Location = new D.Point(470, Y(7) + 4); _serilot.Location = new D.Point(710, Y(7) + 4);
            g.Controls.Add(_eterazi); g.Controls.Add(_serilot);

            // KDV rates start at 20 on screen; if the fields are cleared or unparseable, Say in
            // Kaydet also falls back to 20.
            _kodu.Text = ""; _alisKdv.Text = "20"; _satisKdv.Text = "20";

            return g;
        }

        // ---- kontroller ----
        private readonly T.ComboBox _grup = Combo(230);
        private readonly T.TextBox _kodu = Kutu(250);
        private readonly T.TextBox _barkod = Kutu(230);
        private readonly T.TextBox _adi = Kutu(360);
        /// <summary>
        /// Parallel arrays: _fiyat[i] and _doviz[i] together form sale price i+1 and its currency.
        /// </summary>
        private readonly T.TextBox[] _fiyat = { Kutu(140), Kutu(140), Kutu(140), Kutu(140), Kutu(140) };
        private readonly T.ComboBox[] _doviz = { Combo(85), Combo(85), Combo(85), Combo(85), Combo(85) };
        // Ana Birim combo Birim2 combo ile AYNI genişlik — etiketler hizalı
        private readonly T.ComboBox _anaBirim = Combo(90);
        private readonly T.ComboBox _birim2 = Combo(90);
        private readonly T.TextBox _katsayi2 = Kutu(80);
        private readonly T.TextBox _alisKdv = Kutu(80);
        private readonly T.TextBox _satisKdv = Kutu(80);
        // PLU No küçülür — PLU ile ÖTV aynı satırda sığsın
        private readonly T.TextBox _pluno = Kutu(110);
        private readonly T.TextBox _otv = Kutu(80);
        // Marka uzun yazı tam sığsın
        private readonly T.ComboBox _marka = Combo(360);
        private readonly T.ComboBox _okc = Combo(360);
        private readonly T.TextBox _maliyet = Kutu(140);
        private readonly T.TextBox _girisMik = Kutu(85);
        private readonly PosButton _internetAra = new() { Text = "İnternette Ara", Renk = UiTema.Vurgu, RenkAlt = UiTema.VurguKoyu,
            Size = new D.Size(115, 26), Font = new D.Font("Segoe UI", 8f, D.FontStyle.Bold) };
        private readonly T.CheckBox _eterazi = new() { Text = "Kg Bilgisi Teraziden Oku", AutoSize = true, Font = new D.Font("Segoe UI", 9.5f), ForeColor = UiTema.Metin };
        private readonly T.CheckBox _serilot = new() { Text = "Seri/Lot Var", AutoSize = true, Font = new D.Font("Segoe UI", 9.5f), ForeColor = UiTema.Metin };
        private readonly T.Label _durum = new();

        /// <summary>
        /// The label is placed 4 pixels below the row top so that its text lines up vertically with
        /// the 26-pixel input boxes.
        /// </summary>
        private static T.Label Etiket(string t, int x, int y) => new()
        { Text = t, AutoSize = true, ForeColor = UiTema.Metin, Font = new D.Font("Segoe UI", 9.5f), Location = new D.Point(x, y + 4) };

        private static void Yerlestir(T.Control kap, T.Control c, int x, int y) { c.Location = new D.Point(x, y); kap.Controls.Add(c); }
        private static T.TextBox Kutu(int w) => new()
        { Size = new D.Size(w, 26), BorderStyle = T.BorderStyle.FixedSingle, Font = new D.Font("Segoe UI", 10f), BackColor = UiTema.KutuZemin };
        /// <summary>
        /// DropDownList permits only listed items, so SelectedItem is either null or one of the
        /// added objects, which the casts in Kaydet rely on.
        /// </summary>
        private static T.ComboBox Combo(int w) => new()
        { Size = new D.Size(w, 26), DropDownStyle = T.ComboBoxStyle.DropDownList, Font = new D.Font("Segoe UI", 10f) };

        /// <summary>
        /// All lists load inside one try block, so an exception stops the remaining lists from
        /// filling; whatever was added stays, and the error appears in the status line.
        /// </summary>
        private void Doldur()
        {
            try
            {
                foreach (var gr in StokFiyatServis.Gruplar()) _grup.Items.Add(new GrupOge(gr));
                if (_grup.Items.Count > 0) _grup.SelectedIndex = 0;

                var dovizler = StokFiyatServis.Dovizler();
                foreach (var d in _doviz)
                {
                    foreach (var v in dovizler) d.Items.Add(v);
                    // Setting SelectedItem to a value that is not in the list leaves SelectedIndex
                    // at -1, which the next line catches by falling back to the first entry.
                    d.SelectedItem = "TL";
                    if (d.SelectedIndex < 0 && d.Items.Count > 0) d.SelectedIndex = 0;
                }

                var birimler = StokKartServis.Birimler();
                // Birim2 boş da olabilsin
                _birim2.Items.Add("");
                foreach (var b in birimler) { _anaBirim.Items.Add(b); _birim2.Items.Add(b); }
                // When no unit equals ADET (case-insensitive), FirstOrDefault returns null,
                // nothing is selected, and the next line selects the first unit instead.
                _anaBirim.SelectedItem = birimler.FirstOrDefault(x => x.Equals("ADET", StringComparison.OrdinalIgnoreCase));
                if (_anaBirim.SelectedIndex < 0 && _anaBirim.Items.Count > 0) _anaBirim.SelectedIndex = 0;
                _birim2.SelectedIndex = 0;

                // The null entry shows "(marka yok)" and is selected by default, which makes
                // MarkaId null in Kaydet.
                _marka.Items.Add(new MarkaOge(null));
                foreach (var m in StokKartServis.Markalar()) _marka.Items.Add(new MarkaOge(m));
                _marka.SelectedIndex = 0;

                foreach (var o in StokKartServis.OkcKisimlar()) _okc.Items.Add(new OkcOge(o));
                if (_okc.Items.Count > 0) _okc.SelectedIndex = 0;
            }
            catch (Exception ex)
            {
                _durum.ForeColor = UiTema.Tehlike;
                _durum.Text = "Liste yüklenemedi: " + ex.Message;
            }
        }

        // barkodYaz=true: kayıt sonrası etiket adedini sorar,
        // girilen adet kadar fiyat etiketi basar. false: yalnız kayıt.
        private void Kaydet(bool barkodYaz = false)
        {
            // Checks run in this order: name, then barcode (generated when blank), then group,
            // then ÖKC. Each failure shows a message through Uyar, focuses the field and returns
            // without saving anything.
            var barkod = _barkod.Text.Trim();
            var ad = _adi.Text.Trim();
            if (ad.Length == 0) { Uyar("Stok adı zorunlu.", _adi); return; }

            if (barkod.Length == 0)
            {
                // Barkod boşsa otomatik üretilir ve formda gösterilir.
                barkod = StokKartServis.YeniBarkod();
                // The generated barcode is shown in the form before saving, so it stays visible
                // even when a later check fails.
                if (barkod.Length == 0)
                {
                    Uyar("Barkod zorunlu (otomatik üretilemedi).", _barkod);
                    return;
                }
                _barkod.Text = barkod;
            }
            if (_grup.SelectedItem is not GrupOge grp) { Uyar("Stok grubu seçin.", _grup); return; }
            // An ÖKC section is required only when at least one section was loaded.
            if (_okc.Items.Count > 0 && _okc.SelectedItem is not OkcOge) { Uyar("ÖKC Kısım seçin.", _okc); return; }

            // Stock Code falls back to the barcode when blank, and both group ids come from the
            // same selected group. Blank or unparseable prices become 0, while Katsayi2 and Otv
            // become null; for example, a Birim2 of "KOLI" with Katsayi2 "12" sets FaturaBirim to
            // "KOLI".
            var yeni = new YeniStok
            {
                GrupId = grp.G.Id,
                StokGrupId = grp.G.Id,
                Barkod = barkod,
                Kodu = _kodu.Text.Trim().Length > 0 ? _kodu.Text.Trim() : barkod,
                Adi = ad,
                SFiyat1 = Say(_fiyat[0].Text), SFiyat2 = Say(_fiyat[1].Text), SFiyat3 = Say(_fiyat[2].Text),
                SFiyat4 = Say(_fiyat[3].Text), SFiyat5 = Say(_fiyat[4].Text),
                SDoviz1 = Dv(_doviz[0]), SDoviz2 = Dv(_doviz[1]), SDoviz3 = Dv(_doviz[2]),
                SDoviz4 = Dv(_doviz[3]), SDoviz5 = Dv(_doviz[4]),
                AlisKdv = Say(_alisKdv.Text, 20), SatisKdv = Say(_satisKdv.Text, 20),
                Birim = _anaBirim.SelectedItem as string ?? "ADET", Birim2 = _birim2.SelectedItem as string ?? "",
                Katsayi2 = SayNull(_katsayi2.Text), Pluno = _pluno.Text.Trim(), Otv = SayNull(_otv.Text),
                GGrup = (_okc.SelectedItem as OkcOge)?.O.Kodu ?? "",
                MarkaId = (_marka.SelectedItem as MarkaOge)?.M?.Id,
                ETerazi = _eterazi.Checked, SeriLot = _serilot.Checked,
                AlisFiyat = Say(_maliyet.Text)
            };
            // Fatura birimi = Birim2 varsa o, yoksa Birim.
            yeni.FaturaBirim = yeni.Birim2.Length > 0 ? yeni.Birim2 : yeni.Birim;

            try
            {
                UseWaitCursor = true;
                // If Ekle throws, control jumps to the outer catch: the error goes to the status
                // line, the form stays open and the Eklenen properties are not set.
                var yeniId = StokKartServis.Ekle(yeni);
                // The id and barcode are recorded right after the insert, so they remain valid
                // even when the stock entry or label printing below fails.
                EklenenStokId = yeniId;
                EklenenBarkod = barkod;

                // Giriş Mik. > 0 → stok giriş fişi de yazılır. Hata olsa bile
                // stok kartı kaydedildi — uyarı verilir, form kapanır.
                var girisMik = Say(_girisMik.Text);
                // Say returns 0 for blank or invalid text, so a stock entry is written only when a
                // positive quantity was typed.
                if (girisMik > 0)
                {
                    // This error is caught separately so that it does not reach the outer catch,
                    // which would keep a form open for a card that has already been saved.
                    try { ElmeMex.Masaustu.Satis.DepoFisServis.GirisEkle(yeniId, barkod, girisMik, yeni.AlisFiyat); }
                    catch (Exception geEx)
                    {
                        Mesaj.Goster(this,
                            "Stok kartı KAYDEDİLDİ ancak stok GİRİŞİ yazılamadı:\n" + geEx.Message,
                            "CyvoDor", T.MessageBoxButtons.OK, T.MessageBoxIcon.Error);
                    }
                }

                if (barkodYaz)
                {
                    // Adet sorulmadan önce bekleme imleci kaldırılır.
                    UseWaitCursor = false;
                    // Kaç adet etiket basılacak?
                    try
                    {
                        // Asks for a label count with the stock name as context and 1 as the
                        // default; any result that is not an int skips printing.
                        var adet = ElmeMex.Masaustu.Forms.AdetNumpadDialog.Sor(this, "Barkod Adedi", ad, 1);
                        if (adet is int a)
                        {
                            // Reloads the stock by its new id before printing; when nothing comes
                            // back, no labels are printed and no message is shown.
                            var stok = ElmeMex.Masaustu.Satis.StokFiyatServis.GetirId(yeniId);
                            if (stok != null) ElmeMex.Masaustu.Forms.StokFiyatlandirmaForm.EtiketBas(this, stok, a);
                        }
                    }
                    catch (Exception ex2)
                    {
                        Mesaj.Goster(this, "Stok kaydedildi ancak etiket basılamadı:\n" + ex2.Message,
                            "CyvoDor", T.MessageBoxButtons.OK, T.MessageBoxIcon.Warning);
                    }
                }

                // Reached whenever the insert succeeded, even if the stock entry or the labels
                // failed, so the caller always sees OK for a saved card.
                DialogResult = T.DialogResult.OK;
                Close();
            }
            catch (Exception ex)
            {
                _durum.ForeColor = UiTema.Tehlike;
                _durum.Text = "Kaydedilemedi: " + ex.Message;
            }
            finally { UseWaitCursor = false; }
        }

        // Seçili stok grubunun POS grubuna göre ÖKC Kısım'ı otomatik seç
        private void GrupOkcSec()
        {
            // Does nothing without a group or when the group has no POS group; otherwise it
            // selects the first ÖKC whose trimmed code matches the POS group case-insensitively,
            // and leaves the current choice alone when none matches.
            if (_grup.SelectedItem is not GrupOge grp) return;
            if (string.IsNullOrEmpty(grp.G.PosGrubu)) return;
            foreach (var item in _okc.Items)
            {
                if (item is OkcOge o && o.O.Kodu.Trim().Equals(grp.G.PosGrubu, StringComparison.OrdinalIgnoreCase))
                { _okc.SelectedItem = item; return; }
            }
        }

        // Barkodu önce merkez veritabanında arar — sonucu ad/fiyat'a doldurur;
        // bulunamazsa internet aramasını açar.
        private void InternetteAra()
        {
            // Step 1 queries the central database by the trimmed barcode. Step 2 uses a single hit
            // directly or lets the user choose from several. Only when no result is taken does it
            // fall back to a browser search.
            var b = _barkod.Text.Trim();
            if (b.Length == 0) { Uyar("Önce barkod girin.", _barkod); return; }
            // ADIM 1 — merkez veritabanını kontrol et.
            List<BarkodServis.MerkezSonuc> merkez;
            try { UseWaitCursor = true; merkez = BarkodServis.MerkezdenAra(b, 25); }
            catch (Exception ex)
            {
                Mesaj.Goster(this, "Merkez veritabanı sorgusu başarısız:\n" + ex.Message + "\n\nİnternet aramaya geçiliyor.",
                    "CyvoDor", T.MessageBoxButtons.OK, T.MessageBoxIcon.Warning);
                // A failed query is treated as an empty result, so it also follows the zero-result
                // path, including the "not found" notice below.
                merkez = [];
            }
            finally { UseWaitCursor = false; }

            // Birden fazla sonuç varsa kullanıcı kendi seçsin.
            var sonuc = merkez.Count switch
            {
                0 => null,
                1 => merkez[0],
                _ => MerkezSonucSecDialog.Sec(this, merkez)
            };
            // sonuc is null when there were no hits or when the selection dialog returned nothing;
            // in the latter case Count is above 0, so the notice is skipped and the browser opens
            // directly.
            if (sonuc != null)
            {
                // The price is written in tr-TR format, so 12.5 shows as "12,5"; Say turns the
                // comma back into a dot when saving.
                _adi.Text = sonuc.Adi; _fiyat[0].Text = sonuc.Fiyat.ToString(Tr);
                // The currency is applied only when it matches one of the listed items by its
                // string form; otherwise the first currency combo keeps its current choice.
                if (_doviz[0].Items.Cast<object>().Select(o => o?.ToString()).Contains(sonuc.Doviz)) _doviz[0].SelectedItem = sonuc.Doviz;
                _durum.ForeColor = UiTema.Basari;
                _durum.Text = "Merkez veritabanında bulundu — ad/fiyat dolduruldu, kontrol edin.";
                _fiyat[0].Focus(); _fiyat[0].SelectAll();
                return;
            }

            if (merkez.Count == 0)
            {
                Mesaj.Goster(this, "Bu barkod merkez veritabanında bulunamadı.\n\nİnternet aramaya geçiliyor.",
                    "CyvoDor", T.MessageBoxButtons.OK, T.MessageBoxIcon.Information);
            }

            // The barcode is URL-escaped before being added as the search query.
            var url = "https://www.google.com/search?q=" + Uri.EscapeDataString(b);
            // Tarayıcıda seçilen metin ad ya da fiyat alanına yazılabilir.
            TarayiciDialog.MetinAc(this, url, ("Seçileni Ad'a Yaz", secili => _adi.Text = secili),
                                             ("Seçileni Fiyata Yaz", secili => _fiyat[0].Text = SayiCikar(secili)));
            // Runs after the browser dialog returns, whether or not any text was copied into the
            // fields.
            _durum.ForeColor = UiTema.MetinSoluk;
            _durum.Text = "İnternet aramasından dönüldü — alanları kontrol edin.";
        }

        /// <summary>
        /// Takes the first run of digits with an optional single decimal part; for example, "Fiyat
        /// 49,90 TL" gives "49,90", and text with no digits is returned trimmed as it is.
        /// </summary>
        private static string SayiCikar(string s)
        {
            var m = System.Text.RegularExpressions.Regex.Match(s, @"[0-9]+([.,][0-9]+)?");
            return m.Success ? m.Value : s.Trim();
        }

        // Durum satırında uyarı mesajı gösterir.
        // İsteğe bağlı odak: kullanıcı hatalı alana otomatik geçer.
        private void Uyar(string metin, T.Control? odak)
        {
            // Uses the warning color, which sets it apart from the danger color used for load and
            // save errors.
            _durum.ForeColor = UiTema.Uyari;
            _durum.Text = metin;
            odak?.Focus();
        }

        /// <summary>
        /// A missing selection falls back to "TL", the same default Doldur tries to select.
        /// </summary>
        private static string Dv(T.ComboBox cb) => cb.SelectedItem as string ?? "TL";

        /// <summary>
        /// Commas become dots before an invariant-culture parse, so "1,5" reads as 1.5. Text with
        /// both separators, such as "1.234,50", becomes "1.234.50", does not parse, and returns the
        /// vars default.
        /// </summary>
        private static decimal Say(string? s, decimal vars = 0)
        {
            s = (s ?? "").Trim().Replace(',', '.');
            return s.Length > 0 && decimal.TryParse(s, System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : vars;
        }

        /// <summary>
        /// Works the same as Say but returns null instead of a default, so blank optional fields
        /// stay unset on the record.
        /// </summary>
        private static decimal? SayNull(string? s)
        {
            s = (s ?? "").Trim().Replace(',', '.');
            return s.Length > 0 && decimal.TryParse(s, System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : null;
        }

        /// <summary>
        /// Turkish culture is used only for display: the central-lookup price and the KDV rate in
        /// the ÖKC item text.
        /// </summary>
        private static readonly System.Globalization.CultureInfo Tr = System.Globalization.CultureInfo.GetCultureInfo("tr-TR");

        /// <summary>
        /// These records wrap the service objects so that the combo box shows their ToString text
        /// while Kaydet casts SelectedItem back to reach the underlying data.
        /// </summary>
        private sealed record GrupOge(StokGrup G) { public override string ToString() => G.Ad; }
        private sealed record MarkaOge(StokMarka? M) { public override string ToString() => M?.Ad ?? "(marka yok)"; }
        /// <summary>
        /// The KDV suffix appears only for rates above zero and uses the "0.#" format, so 18 shows
        /// as "(%18)" and 1.5 as "(%1,5)".
        /// </summary>
        private sealed record OkcOge(OkcKisim O) { public override string ToString() => O.Kodu + " — " + O.Ad + (O.Kdv > 0 ? $"  (%{O.Kdv.ToString("0.#", Tr)})" : ""); }
    }
}
