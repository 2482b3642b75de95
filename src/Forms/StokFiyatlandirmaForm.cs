/*
 * Lists stocks with their sale prices, lets the user change them one stock at a time or in bulk,
 * and prints price labels. Row editing reloads a StokFiyatKarti by id, edits it in FiyatKartDialog
 * and writes it back with StokFiyatServis.Guncelle. For bulk changes, the user picks an operation
 * from TopluTurler in TopluIslemDialog. Its Sonuc tuple fills only the fields that operation needs
 * and leaves the rest at -1 or empty. The target stock ids then go to StokFiyatServis.TopluIslem,
 * and one summary log entry is written. EtiketBas builds a one-row table for the label engine and
 * is public static, so it needs only an owner window and a card.
 */
using System.Globalization;
using ElmeMex.Masaustu.Common;
using ElmeMex.Masaustu.Data;
using ElmeMex.Masaustu.Rapor;
using ElmeMex.Masaustu.Satis;

namespace ElmeMex.Masaustu.Forms;

/// <summary>
/// Stok Fiyat: stokların satış fiyatları listesi. Satır düzeltme fiyat kartını açar
/// (<see cref="StokFiyatServis.Guncelle"/>), "Toplu İşlem" seçili / görünen stoklara fiyat, yüzde,
/// KDV, grup, birim ya da ÖKC kısmı uygular (<see cref="StokFiyatServis.TopluIslem"/>), "Etiket Bas"
/// fiyat etiketi basar.
/// </summary>
public sealed class StokFiyatlandirmaForm : BaseListForm<StokListeSatir>
{
    /// <summary>MOBIL_STOK_FIYAT_ISLEM işlem türleri (ekrandaki ad, kod, değer türü).</summary>
    private static readonly (string Ad, string Kod, string Deger)[] TopluTurler =
    {
        ("Satış Fiyatı 1 = tutar", "FIYAT1", "tutar"),
        ("Satış Fiyatı 1 % artır / azalt", "YUZDE1", "oran"),
        ("Satış Fiyatı 1 = maliyet + kâr %", "MALIYETKAR", "oran"),
        ("Satış KDV % = oran", "KDV", "tam"),
        ("Stok grubu değiştir", "GRUP", "grup"),
        ("Birim değiştir", "BIRIM", "metin"),
        ("ÖKC kısmı değiştir", "GGRUP", "metin"),
    };

    protected override string EkranBaslik => "Stok Fiyat";
    protected override string AramaIpucu => "Ad, barkod veya kod ara…";
    protected override bool DuzeltVar => true;
    protected override string? LogKaynak => "STOK";
    protected override int LogKayitId(StokListeSatir s) => s.StokId;

    protected override IEnumerable<(string Ad, Action<StokListeSatir> Eylem)> EkIslemler =>
        new (string, Action<StokListeSatir>)[] { ("Etiket Bas", EtiketSor) };

    protected override IEnumerable<(string Ad, Action<PosButton> Eylem)> EkButonlar =>
        new (string, Action<PosButton>)[] { ("Toplu İşlem", _ => TopluIslemAc()) };

    protected override void KolonlariKur()
    {
        // The last Kol argument is an SQL expression over the aliases s and g. ISNULL turns
        // missing prices and VAT into 0 and a missing group name into empty text. The Döviz column
        // has no expression.
        Kol("adi", "Stok Adı", 26, DataGridViewContentAlignment.MiddleLeft, null, "s.ADI");
        Kol("grup", "Grup", 12, DataGridViewContentAlignment.MiddleLeft, null, "ISNULL(g.GRUPADI,'')");
        Kol("barkod", "Barkod", 12, DataGridViewContentAlignment.MiddleLeft, null, "s.BARKOD");
        Kol("birim", "Birim", 6, DataGridViewContentAlignment.MiddleCenter, null, "s.BIRIM");
        Kol("alis", "Alış Fiyatı", 9, DataGridViewContentAlignment.MiddleRight, "N2", "ISNULL(s.SALISFIYAT,0)");
        Kol("fiyat1", "S.Fiyat 1", 9, DataGridViewContentAlignment.MiddleRight, "N2", "ISNULL(s.SFIYAT1,0)");
        Kol("doviz1", "Döviz", 5, DataGridViewContentAlignment.MiddleCenter);
        Kol("fiyat2", "S.Fiyat 2", 9, DataGridViewContentAlignment.MiddleRight, "N2", "ISNULL(s.SFIYAT2,0)");
        Kol("fiyat3", "S.Fiyat 3", 9, DataGridViewContentAlignment.MiddleRight, "N2", "ISNULL(s.SFIYAT3,0)");
        Kol("kdv", "Satış KDV", 6, DataGridViewContentAlignment.MiddleRight, "0.#", "ISNULL(s.SATISKDV,0)");
        Kol("okc", "ÖKC", 5, DataGridViewContentAlignment.MiddleCenter, null, "s.GGRUP");
    }

    /// <summary>
    /// The whole GridSorgu goes to the service, and no filtering is done here.
    /// </summary>
    protected override IEnumerable<StokListeSatir> Getir(GridSorgu sorgu) => StokFiyatServis.Liste(sorgu);

    protected override object[] SatirDegerleri(StokListeSatir s) => new object[]
    {
        s.Ad, s.GrupAd, s.Barkod, s.Birim, s.AlisFiyat, s.SFiyat1, s.SDoviz1, s.SFiyat2, s.SFiyat3, s.SatisKdv, s.OkcKisim
    };

    protected override string OzetMetni(IReadOnlyList<StokListeSatir> kayitlar) => $"{kayitlar.Count} stok";

    protected override void Duzenle(StokListeSatir s)
    {
        // The list row holds only summary fields, so the full card is reloaded by id. If no card
        // is found, the user gets a warning.
        StokFiyatKarti? kart = StokFiyatServis.GetirId(s.StokId);
        if (kart == null) { Mesaj.Uyari(this, "Stok kartı bulunamadı."); return; }
        using var f = new FiyatKartDialog(kart);
        if (f.ShowDialog(this) == DialogResult.OK) Yenile();
    }

    private void EtiketSor(StokListeSatir s)
    {
        StokFiyatKarti? kart = StokFiyatServis.GetirId(s.StokId);
        if (kart == null) return;
        // Asks for a count starting at 1. Cancelling, or a value of zero or less, prints nothing.
        int? adet = AdetNumpadDialog.Sor(this, "Etiket Adedi", kart.Adi, 1);
        if (adet is int a && a > 0) EtiketBas(this, kart, a);
    }

    private void TopluIslemAc()
    {
        // A selection of two or more rows is used as it is. With one or no row selected, the
        // operation targets every visible record, so a single highlighted row does not limit it.
        IReadOnlyList<StokListeSatir> hedef = SeciliKayitlar.Count > 1 ? SeciliKayitlar : GorunenKayitlar;
        if (hedef.Count == 0) { Mesaj.Uyari(this, "Listede stok yok."); return; }
        using var d = new TopluIslemDialog(hedef.Count);
        if (d.ShowDialog(this) != DialogResult.OK) return;
        // Fields the chosen operation does not use arrive as -1 or empty, and all of them are
        // forwarded together with the kod.
        var (kod, tutar, oran, tam, grupId, metin) = d.Sonuc;
        if (!Mesaj.Onay(this, $"{hedef.Count} stoğa \"{d.SeciliAd}\" uygulansın mı?")) return;
        try
        {
            // Unit and ÖKC text are sent only for their own kod and are blank otherwise. The ratio
            // goes to karOrani for both the percentage change and the cost-plus-margin operations.
            StokFiyatServis.TopluIslem(hedef.Select(x => x.StokId).ToList(), kod, fiyat: tutar, kdvOran: tam,
                grupId: grupId, birim: kod == "BIRIM" ? metin : "", gGrup: kod == "GGRUP" ? metin : "", karOrani: oran);
            // One log entry with record id 0 covers the whole batch. It is written only after
            // TopluIslem returns without an exception.
            LogServis.Yaz("STOK", "TOPLU", $"Toplu Fiyat İşlemi \\ {d.SeciliAd} \\ {hedef.Count} stok", 0);
            Yenile();
        }
        catch (Exception ex) { Mesaj.Hata(this, "Toplu işlem yapılamadı:\n" + ex.Message); }
    }

    /// <summary>
    /// Tek stoğun fiyat etiketini <paramref name="adet"/> kez basar: firmanın ilk etiket şablonu
    /// (yoksa varsayılan) ile "BarkodYazici" ayarındaki yazıcıya.
    /// </summary>
    public static void EtiketBas(IWin32Window sahip, StokFiyatKarti kart, int adet)
    {
        // A null card or a count of zero or less prints nothing.
        if (kart == null || adet <= 0) return;
        // The label engine gets a single-row table: text fields as strings, quantity and prices as
        // decimals, and STOKID as int. ACIKLAMA, RENK and BEDEN are left empty, and MIKTAR carries
        // the requested count.
        var t = new DataTable();
        foreach (string k in new[] { "BARKOD", "STOKADI", "KODU", "ACIKLAMA", "BIRIM", "SDOVIZ1", "SDOVIZ2", "SDOVIZ3", "RENK", "BEDEN" })
            t.Columns.Add(k, typeof(string));
        foreach (string k in new[] { "MIKTAR", "FIYAT1", "FIYAT2", "FIYAT3" })
            t.Columns.Add(k, typeof(decimal));
        t.Columns.Add("STOKID", typeof(int));
        t.Rows.Add(kart.Barkod, kart.Adi, kart.Kodu, "", kart.Birim, kart.SDoviz1, kart.SDoviz2, kart.SDoviz3, "", "",
            (decimal)adet, kart.SFiyat1, kart.SFiyat2, kart.SFiyat3, kart.StokId);
        RaporVeriKaynak kaynak = EtiketServis.Kaynak(t);
        // Uses the first stored BARKOD_ETIKET label template. When none exists, a default is built
        // from the data source.
        RaporSablon sablon = SablonDepo.Listele("BARKOD_ETIKET", SablonTuru.Etiket).FirstOrDefault()
                             ?? RaporSablon.VarsayilanEtiket(kaynak);
        // MIKTAR is passed to the label document by column name, and the printer name comes from
        // the BarkodYazici setting.
        using var pd = RaporMotor.EtiketDoc(sablon, kaynak, "MIKTAR");
        RaporMotor.Yazdir(pd, Ayarlar.Al("BarkodYazici"));
    }

    /// <summary>Tek stoğun fiyat kartı: satış fiyatları 1–4 + döviz, KDV, alış fiyatı, maliyet.</summary>
    private sealed class FiyatKartDialog : BaseKartForm
    {
        private readonly StokFiyatKarti _k;
        /// <summary>
        /// Index i in both _fiyat and _doviz belongs to sale price i+1, matching SFiyat1–4 and
        /// SDoviz1–4.
        /// </summary>
        private readonly TextBox[] _fiyat = { TanimUi.Kutu(120), TanimUi.Kutu(120), TanimUi.Kutu(120), TanimUi.Kutu(120) };
        private readonly ComboBox[] _doviz = { TanimUi.Combo(80), TanimUi.Combo(80), TanimUi.Combo(80), TanimUi.Combo(80) };
        private readonly TextBox _alis = TanimUi.Kutu(120), _maliyet = TanimUi.Kutu(120), _alisKdv = TanimUi.Kutu(70), _satisKdv = TanimUi.Kutu(70);
        private readonly CheckBox _kdvDahil = new() { Text = "Fiyat 1 KDV dahil", AutoSize = true };

        protected override string EkranBaslik => "Fiyat Kartı — " + _k.Adi;

        public FiyatKartDialog(StokFiyatKarti k)
        {
            _k = k;
            ClientSize = new Size(600, 520);
        }

        protected override Control Govde()
        {
            var p = new Panel { Dock = DockStyle.Fill, BackColor = UiTema.Panel, Padding = new Padding(16) };
            // Each price row places a text box and a currency combo side by side in one flow panel
            // at rows 0–3, leaving rows 4–8 for the other fields.
            for (int i = 0; i < 4; i++)
            {
                var f = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Height = 28 };
                _fiyat[i].Margin = new Padding(0, 0, 8, 0);
                f.Controls.Add(_fiyat[i]);
                f.Controls.Add(_doviz[i]);
                TanimUi.Satir(p, $"Satış Fiyatı {i + 1}", f, i);
            }
            TanimUi.Satir(p, "", _kdvDahil, 4);
            TanimUi.Satir(p, "Alış Fiyatı", _alis, 5);
            TanimUi.Satir(p, "Maliyet", _maliyet, 6);
            TanimUi.Satir(p, "Alış KDV %", _alisKdv, 7);
            TanimUi.Satir(p, "Satış KDV %", _satisKdv, 8);
            return p;
        }

        protected override void Yukle()
        {
            var dovizler = StokFiyatServis.Dovizler();
            decimal[] f = { _k.SFiyat1, _k.SFiyat2, _k.SFiyat3, _k.SFiyat4 };
            string[] d = { _k.SDoviz1, _k.SDoviz2, _k.SDoviz3, _k.SDoviz4 };
            for (int i = 0; i < 4; i++)
            {
                _doviz[i].Items.AddRange(dovizler.Cast<object>().ToArray());
                // Matches the stored code trimmed and case-insensitively, treating null as "TL".
                // An unmatched code selects the first currency in the list.
                int ix = dovizler.FindIndex(x => x.Equals(d[i]?.Trim() ?? "TL", StringComparison.OrdinalIgnoreCase));
                _doviz[i].SelectedIndex = ix >= 0 ? ix : 0;
                // A zero price shows as an empty box, and Say reads an empty box back as 0, so
                // zero survives a save. Up to four decimals are shown.
                _fiyat[i].Text = f[i] == 0 ? "" : f[i].ToString("0.####", Tr);
            }
            _kdvDahil.Checked = _k.SFiyat1Kdv;
            _alis.Text = _k.AlisFiyat.ToString("0.####", Tr);
            _maliyet.Text = _k.Maliyet.ToString("0.####", Tr);
            _alisKdv.Text = _k.AlisKdv.ToString("0.##", Tr);
            _satisKdv.Text = _k.SatisKdv.ToString("0.##", Tr);
            ActiveControl = _fiyat[0];
        }

        /// <summary>
        /// Dots become commas before parsing in tr-TR, so "12.5" and "12,5" both read as 12.5. Text
        /// that still fails to parse counts as 0.
        /// </summary>
        private static decimal Say(TextBox t) =>
            decimal.TryParse(t.Text.Replace('.', ',').Trim(), NumberStyles.Any, Tr, out decimal v) ? v : 0m;

        protected override bool Kaydet()
        {
            decimal[] f = _fiyat.Select(Say).ToArray();
            // Only the four sale prices are checked for negatives. On failure nothing is written
            // to the card.
            if (f.Any(x => x < 0)) { Uyar("Fiyat negatif olamaz."); return false; }
            // Values are written into the card that Duzenle loaded, and that same object is sent
            // to Guncelle. A currency combo with no selection saves "TL".
            _k.SFiyat1 = f[0]; _k.SFiyat2 = f[1]; _k.SFiyat3 = f[2]; _k.SFiyat4 = f[3];
            _k.SDoviz1 = _doviz[0].SelectedItem as string ?? "TL";
            _k.SDoviz2 = _doviz[1].SelectedItem as string ?? "TL";
            _k.SDoviz3 = _doviz[2].SelectedItem as string ?? "TL";
            _k.SDoviz4 = _doviz[3].SelectedItem as string ?? "TL";
            _k.SFiyat1Kdv = _kdvDahil.Checked;
            _k.AlisFiyat = Say(_alis);
            _k.Maliyet = Say(_maliyet);
            _k.AlisKdv = Say(_alisKdv);
            _k.SatisKdv = Say(_satisKdv);
            StokFiyatServis.Guncelle(_k);
            return true;
        }
    }

    /// <summary>Toplu işlem türü ve değeri.</summary>
    private sealed class TopluIslemDialog : Form
    {
        private static readonly CultureInfo Trk = CultureInfo.GetCultureInfo("tr-TR");
        private readonly ComboBox _tur = TanimUi.Combo(320);
        private readonly TextBox _deger = TanimUi.Kutu(160);
        private readonly ComboBox _grup = TanimUi.Combo(260);
        private readonly Label _durum = new() { AutoSize = true, ForeColor = UiTema.Tehlike };

        /// <summary>
        /// Holds the validated operation for the caller: Kod plus the one value it needs, with
        /// unused numbers at -1 and unused text empty. Only Uygula sets it, and only when
        /// validation passes.
        /// </summary>
        public (string Kod, decimal Tutar, decimal Oran, int Tam, int GrupId, string Metin) Sonuc { get; private set; }
        /// <summary>
        /// Math.Max maps an index of -1 to the name of the first operation.
        /// </summary>
        public string SeciliAd => TopluTurler[Math.Max(0, _tur.SelectedIndex)].Ad;

        public TopluIslemDialog(int adet)
        {
            Text = "CyvoDor — Toplu Fiyat İşlemi";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = MinimizeBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(540, 250);
            BackColor = UiTema.Panel;
            Font = new Font("Segoe UI", 10f);
            var p = new Panel { Dock = DockStyle.Fill, Padding = new Padding(16) };
            foreach (var t in TopluTurler) _tur.Items.Add(t.Ad);
            // A group operation shows the group combo and hides the value box, and every other
            // type does the reverse. The combo sits at the value box's position, so only one of
            // them is visible at a time.
            _tur.SelectedIndexChanged += (_, _) => { bool g = TopluTurler[_tur.SelectedIndex].Deger == "grup"; _grup.Visible = g; _deger.Visible = !g; };
            // A failure while loading groups is ignored. The group combo then stays empty, so a
            // group operation cannot pass validation.
            try { foreach (StokGrup g in StokFiyatServis.Gruplar()) _grup.Items.Add(new GrupOge(g)); } catch { }
            TanimUi.Satir(p, "İşlem", _tur, 0);
            TanimUi.Satir(p, "Değer", _deger, 1);
            _grup.Location = _deger.Location;
            p.Controls.Add(_grup);
            TanimUi.Satir(p, "", _durum, 2);
            // Selecting index 0 after the handler is attached applies the initial visibility and
            // shows the value box for the first operation.
            _tur.SelectedIndex = 0;
            var alt = new Panel { Dock = DockStyle.Bottom, Height = 56, Padding = new Padding(12, 8, 12, 8) };
            var tamam = new PosButton { Text = $"Uygula ({adet} stok)", Dock = DockStyle.Right, Width = 170, Renk = UiTema.Basari, RenkAlt = UiTema.BasariKoyu };
            tamam.Click += (_, _) => Uygula();
            var vazgec = new PosButton { Text = "Vazgeç", Dock = DockStyle.Right, Width = 110, Renk = UiTema.GriButon, UstMetin = UiTema.GriButonMetin };
            vazgec.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };
            alt.Controls.Add(tamam);
            alt.Controls.Add(vazgec);
            Controls.Add(p);
            Controls.Add(alt);
        }

        private void Uygula()
        {
            // The value type from TopluTurler chooses the validation: tutar, oran, tam, grup, or
            // any other type as free text.
            var (_, kod, deger) = TopluTurler[_tur.SelectedIndex];
            string m = _deger.Text.Trim();
            // Dots are turned into commas so that either decimal separator parses in tr-TR.
            bool sayi = decimal.TryParse(m.Replace('.', ','), NumberStyles.Any, Trk, out decimal d);
            switch (deger)
            {
                case "tutar":
                    if (!sayi || d < 0) { _durum.Text = "Geçerli bir tutar girin."; return; }
                    Sonuc = (kod, d, -1m, -1, -1, ""); break;
                case "oran":
                    // Ratios must be above -100: -100 is rejected and -99.5 is accepted.
                    if (!sayi || d <= -100) { _durum.Text = "Geçerli bir oran girin (ör. 10 ya da -5)."; return; }
                    Sonuc = (kod, -1m, d, -1, -1, ""); break;
                case "tam":
                    // VAT is parsed as a whole number from the raw text, without the comma
                    // replacement, and must be 0–100. "18" passes and "18,5" fails.
                    if (!int.TryParse(m, out int t) || t < 0 || t > 100) { _durum.Text = "KDV oranı 0–100 arası olmalı."; return; }
                    Sonuc = (kod, -1m, -1m, t, -1, ""); break;
                case "grup":
                    if (_grup.SelectedItem is not GrupOge g) { _durum.Text = "Stok grubu seçin."; return; }
                    Sonuc = (kod, -1m, -1m, -1, g.G.Id, ""); break;
                default:
                    // Free-text operations (unit and ÖKC kısmı) need only a non-empty trimmed
                    // value.
                    if (m.Length == 0) { _durum.Text = "Değer boş olamaz."; return; }
                    Sonuc = (kod, -1m, -1m, -1, -1, m); break;
            }
            // Reached only after a valid Sonuc is set. Every validation failure returns earlier,
            // with its message in _durum and the dialog still open.
            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>
        /// ToString supplies the group name that the combo displays.
        /// </summary>
        private sealed record GrupOge(StokGrup G) { public override string ToString() => G.Ad; }
    }
}
