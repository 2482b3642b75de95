/*
 * Runs the restaurant POS form's navigation, startup and shutdown, and rebuilds its basket grid,
 * totals and foreign-currency line from the active check's lines. On load it sizes the window,
 * loads data, gets an active waiter either automatically or by forced login, and opens the
 * customer display if the setting is on. SplitOranAyari applies a saved split ratio once the
 * window has a usable width and stores the ratio again only after a user drag.
 * RestoranUrunSatisRaporForm builds a date, type and department filter bar whose selections are
 * passed to RestoranRaporServis.UrunSatisRapor on each fetch.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using ElmeMex.Masaustu.Common;
using ElmeMex.Masaustu.Data;
using ElmeMex.Masaustu.Satis;
using Syncfusion.WinForms.DataGrid;

namespace ElmeMex.Masaustu.Forms;

/// <summary>Restoran / Kafe — masa ızgarası + sipariş.</summary>
public sealed partial class RestoranPosForm : Form
{
    /// <summary>
    /// Formats amounts in Turkish style, so N2 gives "1.234,50" for 1234.5, with a dot for
    /// thousands and a comma for decimals.
    /// </summary>
    private static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");

        private void GeriVeyaKapat()
        {
            // With a table open, Back leaves the order screen through VazgecTikla instead of
            // closing the whole form.
            if (_aktifMasa is not null) VazgecTikla(); else Close();
        }

        private void FormTusBasildi(object? sender, KeyEventArgs e)
        {
            // Ctrl+W closes the form even while a table is open, and Handled stops the key from
            // reaching other controls.
            if (e.Control && e.KeyCode == Keys.W) { e.Handled = true; Close(); }
        }

        private void FormYuklendi(object? sender, EventArgs e)
        {
            // Full-screen mode takes the working area of the monitor the form is on, so the
            // taskbar stays visible.
            if (_tamEkran) Bounds = Screen.FromControl(this).WorkingArea;
            Yukle();
            // Thanks to short-circuiting, automatic login is tried only when no waiter is active,
            // and the forced login runs only if that attempt fails.
            if (RestoranOturum.AktifGarson is null && !OtomatikGarsonGirisDene())
                GarsonGirisZorunlu();
            // Runs after the login step, so it sees whichever waiter is now active.
            UrunYetkiGoruntuGuncelle();
            // The day-end check is skipped when login still left no active waiter.
            if (RestoranOturum.AktifGarson is not null) GunSonuAtlanmisMiKontrol();
            if (Ayarlar.Al("MusteriEkranRestoran") == "1")
            {
                // Ac returns null when no second monitor is found, and the user is only warned;
                // _musteri stays null and every later call uses ?. on it.
                _musteri = MusteriEkranForm.Ac();
                if (_musteri is null) Mesaj.Uyari(this, "Müşteri ekranı: ikinci monitör bulunamadı.", "CyvoDor");
            }
        }

        /// <summary>
        /// Each tick forwards to the matching periodic routine.
        /// </summary>
        private void MasaYenileTimerTick(object? sender, EventArgs e) => MasaListesiOtomatikYenile();

        private void OtoKilitTimerTick(object? sender, EventArgs e) => OtoKilitKontrol();

        private void FormKapandi(object? sender, FormClosedEventArgs e)
        {
            // Both timers are disposed and the customer window is closed so nothing outlives the
            // form.
            _masaYenileTimer.Dispose();
            _otoKilitTimer.Dispose();
            _musteri?.Close();
        }

        private void SepetYenile(int? isaretlenecekCounter = null)
        {
            if (_aktifMasa is null) return;
            // The row to keep selected is either the given counter or the Tag of the current row,
            // which holds the line's Counter.
            int? onceki = isaretlenecekCounter ?? ((DataGridViewRow?)_sepetGrid.CurrentRow)?.Tag as int?;
            // Offline modda aktif adisyonun satırları yerel snapshot'tan okunur — sunucuya gidilmez.
            List<AdisyonSatir> satirlar = OfflineSenkronServis.Cevrimdisi
                ? _offlineSnap?.AcikMasalar.FirstOrDefault(m => m.FisCounter == _aktifAdisyon?.FisCounter)?.Satirlar ?? []
                : [.. (_aktifAdisyon is not null ? AdisyonServis.AdisyonSatirlariGetir(_aktifAdisyon.FisCounter) : []), .. _taslakSatirlar];
            // Online, the list is the saved lines of the active check followed by the unsaved
            // _taslakSatirlar, or only the drafts when there is no check; the grid is then rebuilt
            // from scratch.
            _sepetGrid.Rows.Clear();
            decimal toplam = 0, odenen = 0;
            DataGridViewRow? bulunan = null;
            foreach (AdisyonSatir s in satirlar)
            {
                // A person number prefixes the name, so KisiNo 2 shows "[2] Çay", while 0 shows
                // the name alone.
                string urun = s.KisiNo > 0 ? $"[{s.KisiNo}] {s.UrunAdi}" : s.UrunAdi;
                // The hold marker is removed from the note text because the hold state is shown on
                // its own line from the Beklet flag.
                string notTemiz = s.Not.Replace("***Beklet***", "").Trim();
                if (notTemiz.Length > 0) urun += $"\n📝 {notTemiz}";
                if (s.Ilaveler.Length > 0) urun += $"\n+ {s.Ilaveler}";
                if (s.Zayi) urun += "\n♻️ Zayi";
                if (s.Beklet) urun += "\n⏸️ Beklet";
                const decimal esik = 0.005m;
                // The 0.005 tolerance absorbs rounding: with Tutar 10.00 and OdenenTutar 9.996,
                // 9.996 >= 9.995, so the line counts as paid. Lines of 0.005 or less are never
                // marked paid or partly paid.
                bool tamOdendi = s.Tutar > esik && s.OdenenTutar >= s.Tutar - esik;
                // Partial payment also needs at least one paid unit (OdenenAdet > 0), not just a
                // paid amount.
                bool kismenOdendi = s.Tutar > esik && !tamOdendi && s.OdenenAdet > 0;
                if (tamOdendi) urun += "\n💰 Ödendi";
                else if (kismenOdendi) urun += "\n💰 Kısmen ödendi (" + s.OdenenTutar.ToString("N2", Tr) + " ₺)";
                int ri = _sepetGrid.Rows.Add(urun, "", s.Adet.ToString("0.##", Tr), "",
                    s.BirimFiyat.ToString("N2", Tr), s.Tutar.ToString("N2", Tr));
                DataGridViewRow row = _sepetGrid.Rows[ri];
                row.Tag = s.Counter;
                // Colour precedence is paid green, then partly paid yellow, then sent grey. Other
                // lines keep the default style.
                if (tamOdendi) { row.DefaultCellStyle.BackColor = Color.FromArgb(187, 247, 208); row.DefaultCellStyle.ForeColor = UiTema.TusMetin; }
                else if (kismenOdendi) { row.DefaultCellStyle.BackColor = Color.FromArgb(254, 240, 138); row.DefaultCellStyle.ForeColor = UiTema.TusMetin; }
                else if (s.Gonderildi) { row.DefaultCellStyle.BackColor = Color.FromArgb(226, 232, 240); row.DefaultCellStyle.ForeColor = UiTema.TusMetin; }
                // The matching row is remembered here and only selected after the loop, once every
                // row exists.
                if (onceki is not null && s.Counter == onceki) bulunan = row;
                toplam += s.Tutar;
                odenen += s.OdenenTutar;
            }
            // Keeps the exact list just shown for use outside this method.
            _sonSatirlar = satirlar;
            // The big total shows what is still owed, not the gross sum. With 250 total and 100
            // paid it shows 150,00 ₺.
            decimal kalan = toplam - odenen;
            // The item count is the number of lines, and the quantity is the sum of Adet. The paid
            // part appears only above the 0.005 tolerance.
            _kalemBilgiLbl.Text = $"{satirlar.Count} kalem   ·   Miktar {satirlar.Sum(s => s.Adet).ToString("0.###", Tr)}" +
                (odenen > 0.005m ? "   ·   Ödenen " + odenen.ToString("N2", Tr) + " ₺" : "");
            _toplamLbl.Text = kalan.ToString("N2", Tr) + " ₺";
            DovizToplamGuncelle(kalan);
            _musteri?.SepetGosterAdisyon(_aktifMasa?.MasaNo ?? "", satirlar, kalan, _kurlar);
            // If the remembered counter is no longer in the list, no selection is set.
            if (bulunan is not null) _sepetGrid.CurrentCell = bulunan.Cells[0];
        }

        /// <summary>Kalan tutarı USD/EUR/GBP/RUB dövizine çevirip döviz toplam etiketine yazar.</summary>
        private void DovizToplamGuncelle(decimal net)
        {
            // Each rate divides the remaining amount: net 3400 with a USD rate of 34 gives "USD:
            // $100,00". Currencies with no rate or a non-positive rate are left out, and net <= 0
            // leaves the label empty.
            List<string> parcalar = [];
            foreach ((string cur, string sym) in new (string, string)[]
                { ("USD", "$"), ("EUR", "€"), ("GBP", "£"), ("RUB", "₽") })
            {
                if (net > 0 && _kurlar.TryGetValue(cur, out decimal kur) && kur > 0)
                    parcalar.Add(cur + ": " + sym + (net / kur).ToString("N2", Tr));
            }
            _dovizToplamLbl.Text = string.Join("    ", parcalar);
        }

    /// <summary>
    /// The three flags record whether the ratio was applied, whether the form has been shown, and
    /// whether the current splitter move comes from the user.
    /// </summary>
    private sealed class SplitOranAyari
    {
        public bool uygulandi, gosterildi, kullaniciTasiyor;
        public SplitContainer split = null!;

            internal void OranUygula()
            {
                if (uygulandi) return;
                // Pencere henüz tam boyutlanmadı → oran uygulanamaz, bir sonraki tetikte tekrar dener.
                if (split.Width <= 840 + split.SplitterWidth) return;
                try
                {
                    // The 480 and 360 minimum sizes add up to the 840 checked above, so the clamp
                    // range below is never empty.
                    split.Panel1MinSize = 480;
                    split.Panel2MinSize = 360;
                    double oran = Models.UrunSeti.Oran;
                    // With Width 1200, ratio 0.6 and SplitterWidth 4, the value is 720, clamped to
                    // [480, 836], so it stays 720.
                    split.SplitterDistance = Math.Clamp((int)(split.Width * oran), 480, split.Width - 360 - split.SplitterWidth);
                    // Set only after every assignment succeeds, so an exception leaves it false
                    // and the next Shown or resize tries again.
                    uygulandi = true;
                }
                catch { }
            }

            internal void Gosterildi(object? sender, EventArgs e)
            {
                gosterildi = true;
                OranUygula();
            }

            internal void BoyutDegisti(object? sender, EventArgs e)
            {
                // Resizes before the first Shown, or after a successful apply, are ignored.
                if (gosterildi && !uygulandi) OranUygula();
            }

            internal void SurukleBasladi(object? sender, SplitterCancelEventArgs e) => kullaniciTasiyor = true;

            internal void SurukleBitti(object? sender, SplitterEventArgs e)
            {
                if (!kullaniciTasiyor || split.Width <= 0) return;   // programatik ayar kaydedilmez
                // The flag is cleared so a later programmatic move is not taken for a drag and
                // saved.
                kullaniciTasiyor = false;
                // Both the distance and the total width are passed, so the stored value can be
                // turned back into a ratio for another window size.
                Models.UrunSeti.OranYatayTanimi(split.SplitterDistance, split.Width);
            }
        }

        /// <summary>
        /// Sequential layout keeps the field order the native Windows struct expects.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct LASTINPUTINFO { public uint cbSize; public uint dwTime; }
}

/// <summary>Ürün satış raporu tür seçenekleri: Tümü/Satış/Ödenmez/Personel.</summary>
internal static class RestoranRaporTurSecenekleri
{
    /// <summary>
    /// The array order is the combo order, and SeciliTur indexes this array by SelectedIndex.
    /// </summary>
    public static readonly (string Etiket, string Deger)[] Liste =
    [
        ("Tümü", ""), ("Satış", "SATIS"), ("Ödenmez", "ODENMEZ"), ("Personel", "PERSONEL")
    ];
}

/// <summary>Grup / Ürün Satış Raporu — tarih aralığı, tür ve departman filtreli.</summary>
public sealed class RestoranUrunSatisRaporForm : BaseGruplamaliRaporForm<RestoranUrunSatisSatir>
{
    private readonly DateTimePicker _t1, _t2;
    private readonly ComboBox _tur, _dep;
    private List<DepartmanTanim> _departmanlar = [];

    protected override string EkranBaslik => "Grup / Ürün Satış Raporu";
    protected override bool GrupToplamVar => true;
    protected override bool DurumSekmeleriVar => false;
    protected override string AramaIpucu => "Ürün / grup ara…";

    protected override void KolonlariKur()
    {
        // The column order matches the value order returned by SatirDegerleri.
        Kol("GRUP", "Grup", 16); Kol("URUN", "Ürün", 26);
        Kol("SATISADET", "Satış Adet", 10, DataGridViewContentAlignment.MiddleRight, "0.###");
        Kol("SATISTUTAR", "Satış Tutar", 11, DataGridViewContentAlignment.MiddleRight, "N2");
        Kol("ACIKADET", "Açık Hesap Adet", 10, DataGridViewContentAlignment.MiddleRight, "0.###");
        Kol("ACIKTUTAR", "Açık Hesap Tutar", 11, DataGridViewContentAlignment.MiddleRight, "N2");
        Kol("IKRAMADET", "İkram Adet", 9, DataGridViewContentAlignment.MiddleRight, "0.###");
        Kol("IKRAMTUTAR", "İkram Tutar", 10, DataGridViewContentAlignment.MiddleRight, "N2");
        Kol("ZAYIADET", "Zayi Adet", 9, DataGridViewContentAlignment.MiddleRight, "0.###");
        Kol("ZAYITUTAR", "Zayi Tutar", 10, DataGridViewContentAlignment.MiddleRight, "N2");
        Kol("MALIYET", "Toplam Maliyet", 11, DataGridViewContentAlignment.MiddleRight, "N2");
        Kol("KAR", "Kâr", 11, DataGridViewContentAlignment.MiddleRight, "N2");
    }

    protected override IEnumerable<RestoranUrunSatisSatir> Getir(GridSorgu sorgu) =>
            RestoranRaporServis.UrunSatisRapor(_t1.Value, _t2.Value, sorgu.Arama, SeciliTur(), SeciliDepId());

    /// <summary>
    /// Math.Max turns a SelectedIndex of -1 (nothing selected) into the first entry.
    /// </summary>
    private string SeciliTur() => RestoranRaporTurSecenekleri.Liste[Math.Max(0, _tur.SelectedIndex)].Deger;

    /// <summary>
    /// Combo index 0 is the "Tümü" item added before the departments, so the list index is one
    /// lower, and "Tümü" yields 0.
    /// </summary>
    private int SeciliDepId() => _dep.SelectedIndex > 0 ? _departmanlar[_dep.SelectedIndex - 1].Id : 0;

    protected override object?[] SatirDegerleri(RestoranUrunSatisSatir k) =>
            [k.Grup, k.UrunAdi, k.SatisAdet, k.SatisTutar, k.AcikAdet, k.AcikTutar,
                k.IkramAdet, k.IkramTutar, k.ZayiAdet, k.ZayiTutar, k.Maliyet, k.Kar];

        /// <summary>
        /// Works on the formatted cell text, so a negative profit such as "-12,50" is painted in
        /// the danger colour.
        /// </summary>
        protected override Color? HucreRengi(string kolonAd, string metin) =>
            kolonAd == "KAR" && metin.StartsWith('-') ? UiTema.Tehlike : null;

        /// <summary>
        /// Sums are taken over the rows passed in, one row per product.
        /// </summary>
        protected override string OzetMetni(IReadOnlyList<RestoranUrunSatisSatir> k) =>
            $"{k.Count} ürün   ·   Satış {k.Sum(x => x.SatisTutar).ToString("N2", Tr)}   ·   " +
            $"Açık Hesap {k.Sum(x => x.AcikTutar).ToString("N2", Tr)}   ·   " +
            $"İkram {k.Sum(x => x.IkramTutar).ToString("N2", Tr)}   ·   " +
            $"Zayi {k.Sum(x => x.ZayiTutar).ToString("N2", Tr)}   ·   " +
            $"Maliyet {k.Sum(x => x.Maliyet).ToString("N2", Tr)}   ·   " +
            $"Kâr {k.Sum(x => x.Kar).ToString("N2", Tr)}";

    /// <summary>
    /// GRUP is added only when no grouping exists yet, so a grouping the user chose is not
    /// overwritten.
    /// </summary>
    protected override void VarsayilanGruplama()
    {
        if (Izgara.GroupColumnDescriptions.Count == 0)
            Izgara.GroupColumnDescriptions.Add(new GroupColumnDescription { ColumnName = "GRUP" });
    }

    protected override Control UstFiltreBar()
    {
        Panel cubuk = new()
        {
            Height = 46,
            BackColor = UiTema.Panel,
            Padding = new Padding(14, 8, 14, 6)
        };
        FlowLayoutPanel akis = new() { Dock = DockStyle.Fill, WrapContents = false, BackColor = UiTema.Panel };
        akis.Controls.Add(new Label
        {
            Text = "Tarih:",
            AutoSize = true,
            ForeColor = UiTema.Metin,
            Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
            Margin = new Padding(0, 8, 6, 0)
        });
        _t1.Margin = new Padding(0, 4, 4, 0);
        akis.Controls.Add(_t1);
        akis.Controls.Add(new Label { Text = "—", AutoSize = true, ForeColor = UiTema.MetinSoluk, Margin = new Padding(0, 8, 4, 0) });
        _t2.Margin = new Padding(0, 4, 12, 0);
        akis.Controls.Add(_t2);
        akis.Controls.Add(new Label
        {
            Text = "Tür:",
            AutoSize = true,
            ForeColor = UiTema.Metin,
            Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
            Margin = new Padding(0, 8, 6, 0)
        });
        _tur.Items.AddRange(RestoranRaporTurSecenekleri.Liste.Select(x => (object)x.Etiket).ToArray());
        _tur.SelectedIndex = 0;
        _tur.Margin = new Padding(0, 4, 12, 0);
        akis.Controls.Add(_tur);
        akis.Controls.Add(new Label
        {
            Text = "Departman:",
            AutoSize = true,
            ForeColor = UiTema.Metin,
            Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
            Margin = new Padding(0, 8, 6, 0)
        });
        // Loaded when the bar is built, and _departmanlar must keep the same order as the _dep
        // items for SeciliDepId to map correctly.
        _departmanlar = RestoranTanimServis.DepartmanlarSecim();
        _dep.Items.Add("Tümü");
        _dep.Items.AddRange(_departmanlar.Select(d => (object)d.Adi).ToArray());
        _dep.SelectedIndex = 0;
        _dep.Margin = new Padding(0, 4, 12, 0);
        akis.Controls.Add(_dep);
        // Local helper that adds a button to the flow panel. Buttons with no second colour get
        // UiTema.Metin as their text colour.
        void ButonEkle(string t, Color renk, Color? alt, Action tik, int w)
        {
            PosButton b = new()
            {
                Text = t,
                Renk = renk,
                RenkAlt = alt,
                Size = new Size(w, 30),
                Margin = new Padding(0, 2, 6, 0),
                Font = new Font("Segoe UI", 9f, FontStyle.Bold)
            };
            if (!alt.HasValue) b.UstMetin = UiTema.Metin;
            b.Click += (_, _) => tik();
            akis.Controls.Add(b);
        }
        ButonEkle("Getir", UiTema.Vurgu, UiTema.VurguKoyu, Yenile, 84);
        ButonEkle("Bugün", UiTema.GriButon, null, () => Aralik(DateTime.Today, DateTime.Today), 76);
        ButonEkle("Bu Ay", UiTema.GriButon, null,
            () => Aralik(new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1), DateTime.Today), 76);
        // AddDays(-29) through today covers 30 days, today included.
        ButonEkle("Son 30 Gün", UiTema.GriButon, null, () => Aralik(DateTime.Today.AddDays(-29), DateTime.Today), 104);
        cubuk.Controls.Add(akis);
        return cubuk;
    }

    /// <summary>
    /// Sets both pickers and then fetches again, so each quick-range button applies its range at
    /// once.
    /// </summary>
    private void Aralik(DateTime baslangic, DateTime bitis) { _t1.Value = baslangic; _t2.Value = bitis; Yenile(); }

    public RestoranUrunSatisRaporForm()
    {
        // The default range runs from the first day of the current month to today, the same as "Bu
        // Ay".
        _t1 = new DateTimePicker { Format = DateTimePickerFormat.Short, Width = 110, Value = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1) };
        _t2 = new DateTimePicker { Format = DateTimePickerFormat.Short, Width = 110, Value = DateTime.Today };
        _tur = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 100 };
        _dep = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 150 };
    }
}
