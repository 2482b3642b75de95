/*
 * Builds a read-only cheque and note report on top of a base list form. The filter bar writes the
 * due-date range, the cheque type id and the status group into fields. Getir reads those fields,
 * together with the grid query's status and search text, and narrows the service result one filter
 * at a time. Each Getir result is kept in _sonListe, and the grouped-output dialog uses that list
 * instead of querying again. In the dialog the user picks one of four groupings; GrupluBolumler
 * turns the rows into one section per group plus a closing summary section, which are then
 * previewed for printing or saved as PDF.
 */
using System.Data;
using ElmeMex.Masaustu.Common;
using ElmeMex.Masaustu.Rapor;
using static ElmeMex.Masaustu.Rapor.EkstreRapor;
using ElmeMex.Masaustu.Satis;

namespace ElmeMex.Masaustu.Forms;

/// <summary>
/// ÇEK SENET LİSTESİ — vade tarih aralığı (bu ay, bu yıl), çek türü ve çek
/// durum GRUBU filtreleriyle standart liste; ayrıca gruplu yazdırma/PDF çıktısı.
/// </summary>
public sealed class CekSenetRaporForm : BaseListForm<CekKayit>
{
    /// <summary>Gruplu çıktının ana ayrım türü.</summary>
    private enum GrupTuru { Tur, Durum, Ay, TurAy }

    /// <summary>Durum grubuna göre gruplu çıktıda grupların sırası.</summary>
    private static readonly string[] DurumSirasi = ["Giriş", "Çıkış", "Ödeme", "Tahsil", "Diğer"];

    /// <summary>
    /// The default range is the whole current year, from 1 January to 31 December; the Bu Yıl
    /// button restores the same range.
    /// </summary>
    private DateTime _t1 = new(DateTime.Today.Year, 1, 1);
    private DateTime _t2 = new(DateTime.Today.Year, 12, 31);
    /// <summary>
    /// An empty string means no status-group filter, because Getir only filters when the length is
    /// above zero.
    /// </summary>
    private string _durumGrubu = "";
    /// <summary>
    /// Zero means all types; it matches the id of the "— Tümü —" entry added first to the type
    /// combo.
    /// </summary>
    private int _cekTurId;
    /// <summary>Son listelenen veri — gruplu çıktı, sorgu değeri yerine
    /// bunu kullanır (ızgara zaten arama + grup filtrelerinin sonucu).</summary>
    private List<CekKayit> _sonListe = [];

    protected override string EkranBaslik => "Çek Senet Raporu";
    protected override string AramaIpucu => "Çek no, hesap, banka veya ilk sahibi ara…";
    protected override bool EkleVar => false;
    protected override bool DuzeltVar => false;
    protected override bool SilVar => false;
    protected override bool PdfVar => true;
    /// <summary>
    /// The same period text is passed as the period line of the grouped print and PDF output.
    /// </summary>
    protected override string RaporDonem => $"{_t1:dd.MM.yyyy} - {_t2:dd.MM.yyyy}";

    protected override IEnumerable<(string, Action<PosButton>)> EkButonlar
    {
        // Adds a single extra toolbar button that opens the grouped-output dialog.
        get { yield return ("Gruplu Çıktı", _ => GrupluCiktiAc()); }
    }

    /// <summary>ÜST filtre: Vade aralığı (başlangıç-bitiş) + ay/yıl
    /// butonları, çek türü, durum grubu ve LİSTELE.</summary>
    protected override Control UstFiltreBar()
    {
        var p = new FlowLayoutPanel
        {
            Dock = DockStyle.Top, AutoSize = true, BackColor = UiTema.Panel,
            Padding = new Padding(8, 6, 8, 2), WrapContents = false
        };

        var lblVade = Etiket("Vade:");
        var t1 = Picker(_t1);
        // Only stores the date part, with no refresh; the new range takes effect on the next
        // Listele, Bu Ay or Bu Yıl click.
        t1.ValueChanged += (_, _) => _t1 = t1.Value.Date;
        var lblAralik = Etiket("—");
        var t2 = Picker(_t2);
        t2.ValueChanged += (_, _) => _t2 = t2.Value.Date;

        var btnAy = new PosButton
        {
            Text = "Bu Ay", Renk = UiTema.GriButon, UstMetin = UiTema.Metin,
            Size = new Size(70, 30), Margin = new Padding(6, 3, 0, 2),
            Font = new Font("Segoe UI", 8.5f, FontStyle.Bold)
        };
        btnAy.Click += (_, _) =>
        {
            _t1 = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
            // Adding one month and subtracting one day gives the month's last day, for example day
            // 30 for a 30-day month, so the range covers the whole month.
            _t2 = _t1.AddMonths(1).AddDays(-1);
            // Pushes the new range into the pickers so the screen shows it; their ValueChanged
            // handlers write the same dates back, which changes nothing.
            t1.Value = _t1; t2.Value = _t2;
            Yenile();
        };
        var btnYil = new PosButton
        {
            Text = "Bu Yıl", Renk = UiTema.GriButon, UstMetin = UiTema.Metin,
            Size = new Size(70, 30), Margin = new Padding(4, 3, 0, 2),
            Font = new Font("Segoe UI", 8.5f, FontStyle.Bold)
        };
        btnYil.Click += (_, _) =>
        {
            _t1 = new DateTime(DateTime.Today.Year, 1, 1);
            _t2 = new DateTime(DateTime.Today.Year, 12, 31);
            t1.Value = _t1; t2.Value = _t2;
            Yenile();
        };

        var lblTur = Etiket("Çek Türü:");
        var turCombo = Combo(150);
        // The "all" entry must come first with id 0, because SelectedIndex 0 is selected below and
        // Getir treats 0 as no type filter.
        turCombo.Items.Add(new LookupKod(0, "— Tümü —"));
        foreach (var t in CekTuruKatalogu.Turler)
            turCombo.Items.Add(new LookupKod(t.CekTurId, t.Adi));
        turCombo.SelectedIndex = 0;
        // Any selection that is not a LookupKod falls back to 0, meaning all types.
        turCombo.SelectedIndexChanged += (_, _) =>
            _cekTurId = turCombo.SelectedItem is LookupKod k ? k.Id : 0;

        var lblGrup = Etiket("Durum Grubu:");
        var grupCombo = Combo(140);
        // Apart from the first entry, these texts are compared as-is with the CekDurumGrubu result
        // in Getir, so they must match those group names exactly.
        foreach (var g in new[] { "— Tümü —", "Giriş", "Çıkış", "Ödeme", "Tahsil" })
            grupCombo.Items.Add(g);
        grupCombo.SelectedIndex = 0;
        grupCombo.SelectedIndexChanged += (_, _) =>
            _durumGrubu = grupCombo.SelectedIndex <= 0 ? "" : (string)grupCombo.SelectedItem!;

        var btn = new PosButton
        {
            Text = "Listele", Renk = Color.FromArgb(37, 99, 235), RenkAlt = Color.FromArgb(29, 78, 216),
            UstMetin = Color.White, Size = new Size(96, 34), Margin = new Padding(10, 2, 0, 2)
        };
        btn.Click += (_, _) => Yenile();

        p.Controls.Add(lblVade); p.Controls.Add(t1); p.Controls.Add(lblAralik); p.Controls.Add(t2);
        p.Controls.Add(btnAy); p.Controls.Add(btnYil);
        p.Controls.Add(lblTur); p.Controls.Add(turCombo);
        p.Controls.Add(lblGrup); p.Controls.Add(grupCombo);
        p.Controls.Add(btn);
        return p;
    }

    private static Label Etiket(string t) => new()
    {
        Text = t, AutoSize = true, ForeColor = UiTema.Metin,
        Font = new Font("Segoe UI", 9.5f, FontStyle.Bold), Margin = new Padding(8, 10, 4, 0)
    };

    private static DateTimePicker Picker(DateTime v) => new()
    {
        Format = DateTimePickerFormat.Short, Value = v, Width = 120,
        Font = new Font("Segoe UI", 10f), Margin = new Padding(0, 5, 0, 0)
    };

    private static ComboBox Combo(int w) => new()
    {
        DropDownStyle = ComboBoxStyle.DropDownList, Width = w,
        Font = new Font("Segoe UI", 9.5f), Margin = new Padding(0, 5, 12, 0)
    };

    protected override void KolonlariKur()
    {
        // These eleven columns follow the same order as the eleven values SatirDegerleri returns
        // for each row.
        Kol("vade", "Vade", 8, DataGridViewContentAlignment.MiddleCenter);
        Kol("ay", "Vade Ayı", 10);
        Kol("tur", "Çek Türü", 12);
        Kol("durum", "Çek Durumu", 16);
        Kol("durumgrup", "Grup", 8, DataGridViewContentAlignment.MiddleCenter);
        Kol("cekno", "Çek No", 9);
        Kol("hesap", "Hesap", 15);
        Kol("banka", "Banka", 10);
        Kol("tutar", "TL Tutar", 10, DataGridViewContentAlignment.MiddleRight, "N2");
        Kol("doviz", "Döviz", 6, DataGridViewContentAlignment.MiddleCenter);
        Kol("sehir", "Şehir", 8);
    }

    protected override IEnumerable<CekKayit> Getir(GridSorgu sorgu)
    {
        // The service receives the grid's status and the due-date range; the type, status-group
        // and search filters after it run in memory, each producing a new list.
        var s = CekSenetServis.Listele(sorgu.Durum, _t1, _t2);
        if (_cekTurId != 0)
            s = s.Where(c => c.CekTurId == _cekTurId).ToList();
        // Rows are matched by the status group worked out from their status id, the same function
        // used for the Grup column and the summary.
        if (_durumGrubu.Length > 0)
            s = s.Where(c => MuhasebeFisTuruKatalogu.CekDurumGrubu(c.CekDurumId) == _durumGrubu).ToList();
        // The search text is trimmed, so whitespace alone applies no search; otherwise a row stays
        // if any of the four fields contains the text, ignoring case.
        var q = sorgu.Arama.Trim();
        if (q.Length > 0)
            s = s.Where(c => c.CekNo.Contains(q, StringComparison.OrdinalIgnoreCase)
                          || c.HesapAdi.Contains(q, StringComparison.OrdinalIgnoreCase)
                          || c.Banka.Contains(q, StringComparison.OrdinalIgnoreCase)
                          || c.IlkSahibi.Contains(q, StringComparison.OrdinalIgnoreCase)).ToList();
        // Caches exactly what the grid shows, so the grouped output matches the visible filters
        // and search.
        _sonListe = s;
        return s;
    }

    /// <summary>
    /// The account column falls back to the account code when the account name is empty.
    /// </summary>
    protected override object?[] SatirDegerleri(CekKayit c) =>
    [
        c.Vade.ToString("dd.MM.yyyy"), c.Vade.ToString("MMMM yyyy", Tr), c.CekTurAdi, c.CekDurumAdi,
        MuhasebeFisTuruKatalogu.CekDurumGrubu(c.CekDurumId),
        c.CekNo, c.HesapAdi.Length > 0 ? c.HesapAdi : c.HesapKodu, c.Banka, c.TlTutar, c.Doviz, c.Sehir
    ];

    protected override string OzetMetni(IReadOnlyList<CekKayit> kayitlar)
    {
        // Sums the TL amount per status group; a row whose group is not one of the four named ones
        // is not shown separately but still counts in the grand total.
        var gruplar = kayitlar.GroupBy(c => MuhasebeFisTuruKatalogu.CekDurumGrubu(c.CekDurumId))
            .ToDictionary(g => g.Key, g => g.Sum(c => c.TlTutar));
        // A group with no rows prints as 0, so for rows of 100 Giriş and 50 Tahsil the text shows
        // Giriş 100.00, Çıkış 0.00, Ödeme 0.00, Tahsil 50.00 and a grand total of 150.00, with the
        // digits formatted in the Tr culture.
        string G(string ad) => (gruplar.TryGetValue(ad, out var v) ? v : 0).ToString("N2", Tr);
        return $"{kayitlar.Count} çek/senet · Giriş {G("Giriş")} · Çıkış {G("Çıkış")} · Ödeme {G("Ödeme")} · "
             + $"Tahsil {G("Tahsil")} · Genel Toplam {kayitlar.Sum(c => c.TlTutar):N2} TL";
    }

    protected override string DosyaAdi() => "CekSenetRaporu";

    /// <summary>Gruplu çıktı: gruplama seçimi diyaloğunu açar; yazdırma/PDF
    /// her grubu kendi alt toplamıyla ayrı bölüme koyar, sonda genel özet
    /// bölümü gelir.</summary>
    private void GrupluCiktiAc()
    {
        // With nothing listed yet there is nothing to group, so the user is asked to list first.
        if (_sonListe.Count == 0) { Bilgi("Gruplu çıktı için önce listeleyin."); return; }
        // The dialog gets the cached list, not a new query, so it reflects the last listing even
        // if the filters have changed since then.
        using var dlg = new GrupluCiktiDialog(this, _sonListe);
        dlg.ShowDialog(this);
    }

    /// <summary>Yazdırma/PDF için grup bölümleri + sondaki özet bölümü.</summary>
    private List<EkstreBolum> GrupluBolumler(GrupTuru tur, List<CekKayit> liste)
    {
        // Each group becomes one section whose title carries its row count and TL total; the
        // summary section is always added last, even when there is only one group.
        var gruplar = Grupla(tur, liste);
        var bolumlar = new List<EkstreBolum>();
        foreach (var (baslik, grup) in gruplar)
            bolumlar.Add(new EkstreBolum($"{baslik}  ({grup.Count} adet, {grup.Sum(c => c.TlTutar):N2} TL)",
                GrupKaynak(grup)));
        bolumlar.Add(new EkstreBolum("ÖZET — TÜM GRUPLAR", OzetKaynagi(gruplar)));
        return bolumlar;
    }

    /// <summary>
    /// Inside every grouping, rows are sorted by due date and then by cheque number.
    /// </summary>
    private List<(string Baslik, List<CekKayit> Liste)> Grupla(GrupTuru tur, List<CekKayit> liste) => tur switch
    {
        // Durum grupları DurumSirasi'ndaki sırayla dönüyor.
        GrupTuru.Durum => liste
            .GroupBy(c => MuhasebeFisTuruKatalogu.CekDurumGrubu(c.CekDurumId))
            .OrderBy(g => Array.IndexOf(DurumSirasi, g.Key))
            .Select(g => (g.Key, g.OrderBy(c => c.Vade).ThenBy(c => c.CekNo).ToList())).ToList(),

        GrupTuru.Ay => liste
            .GroupBy(c => new DateTime(c.Vade.Year, c.Vade.Month, 1)).OrderBy(g => g.Key)
            .Select(g => (g.Key.ToString("MMMM yyyy", Tr), g.OrderBy(c => c.Vade).ThenBy(c => c.CekNo).ToList())).ToList(),

        GrupTuru.TurAy => liste
            .GroupBy(c => (c.CekTurId, Ay: new DateTime(c.Vade.Year, c.Vade.Month, 1)))
            .OrderBy(g => Array.FindIndex(CekTuruKatalogu.Turler, t => t.CekTurId == g.Key.CekTurId))
            .ThenBy(g => g.Key.Ay)
            .Select(g => ($"{CekTuruKatalogu.Adi(g.Key.CekTurId)} — {g.Key.Ay.ToString("MMMM yyyy", Tr)}", g.OrderBy(c => c.Vade).ThenBy(c => c.CekNo).ToList())).ToList(),

        _ => liste.GroupBy(c => c.CekTurId).OrderBy(g => Array.FindIndex(CekTuruKatalogu.Turler, t => t.CekTurId == g.Key))
            .Select(g => (CekTuruKatalogu.Adi(g.Key), g.OrderBy(c => c.Vade).ThenBy(c => c.CekNo).ToList())).ToList()
    };

    private static RaporVeriKaynak GrupKaynak(List<CekKayit> liste)
    {
        // The column names here must match the RaporAlan Ad values below; TUTAR holds the amount
        // in its own currency, and TLTUTAR holds the TL amount.
        var dt = new DataTable();
        dt.Columns.Add("VADE", typeof(DateTime));
        dt.Columns.Add("CEKTURADI", typeof(string));
        dt.Columns.Add("CEKDURUMADI", typeof(string));
        dt.Columns.Add("CEKNO", typeof(string));
        dt.Columns.Add("HESAP", typeof(string));
        dt.Columns.Add("BANKA", typeof(string));
        dt.Columns.Add("TUTAR", typeof(decimal));
        dt.Columns.Add("DOVIZ", typeof(string));
        dt.Columns.Add("TLTUTAR", typeof(decimal));
        foreach (var c in liste)
            dt.Rows.Add(c.Vade, c.CekTurAdi, c.CekDurumAdi, c.CekNo,
                c.HesapAdi.Length > 0 ? c.HesapAdi : c.HesapKodu, c.Banka, c.Tutar, c.Doviz, c.TlTutar);
        return new RaporVeriKaynak
        {
            Anahtar = "CEKSENET_RAPOR_GRUP", Baslik = "Çek Senet Raporu", Tablo = dt,
            Alanlar =
            {
                new RaporAlan { Ad = "VADE", Baslik = "Vade", Agirlik = 9, Fmt = "dd.MM.yyyy" },
                new RaporAlan { Ad = "CEKTURADI", Baslik = "Çek Türü", Agirlik = 12 },
                new RaporAlan { Ad = "CEKDURUMADI", Baslik = "Çek Durumu", Agirlik = 17 },
                new RaporAlan { Ad = "CEKNO", Baslik = "Çek No", Agirlik = 10 },
                new RaporAlan { Ad = "HESAP", Baslik = "Hesap", Agirlik = 17 },
                new RaporAlan { Ad = "BANKA", Baslik = "Banka", Agirlik = 10 },
                new RaporAlan { Ad = "TUTAR", Baslik = "Tutar", Agirlik = 9, Sayisal = true, Fmt = "N2" },
                new RaporAlan { Ad = "DOVIZ", Baslik = "Döviz", Agirlik = 5 },
                new RaporAlan { Ad = "TLTUTAR", Baslik = "TL Tutar", Agirlik = 10, Sayisal = true, Fmt = "N2" }
            }
        };
    }

    /// <summary>
    /// Builds one row per group with its title, row count and TL total, in the same order as the
    /// group sections.
    /// </summary>
    private static RaporVeriKaynak OzetKaynagi(List<(string Baslik, List<CekKayit> Liste)> gruplar)
    {
        var dt = new DataTable();
        dt.Columns.Add("GRUP", typeof(string));
        // ADET is declared as decimal, so the DataTable converts the integer count when the row is
        // added; the N0 format prints it without decimals.
        dt.Columns.Add("ADET", typeof(decimal));
        dt.Columns.Add("TLTUTAR", typeof(decimal));
        foreach (var (baslik, grup) in gruplar)
            dt.Rows.Add(baslik, grup.Count, grup.Sum(c => c.TlTutar));
        return new RaporVeriKaynak
        {
            Anahtar = "CEKSENET_RAPOR_OZET", Baslik = "Özet", Tablo = dt,
            Alanlar =
            {
                new RaporAlan { Ad = "GRUP", Baslik = "Grup", Agirlik = 30 },
                new RaporAlan { Ad = "ADET", Baslik = "Adet", Agirlik = 10, Sayisal = true, Fmt = "N0" },
                new RaporAlan { Ad = "TLTUTAR", Baslik = "TL Tutar", Agirlik = 15, Sayisal = true, Fmt = "N2" }
            }
        };
    }

    /// <summary>Gruplu çıktı diyaloğu — gruplama seçeneği + bilgi +
    /// Yazdır/PDF/Kapat büyük butonları.</summary>
    private sealed class GrupluCiktiDialog : Form
    {
        /// <summary>
        /// The owner is needed for GrupluBolumler and RaporDonem; as a nested class the dialog can
        /// call these private members directly.
        /// </summary>
        private readonly CekSenetRaporForm _owner;
        private readonly List<CekKayit> _liste;
        /// <summary>
        /// All four radio buttons are placed in one panel below, so checking one clears the others.
        /// </summary>
        private readonly RadioButton _rTur = Radyo("Çek Türüne Göre  (Kendi Çekimiz/Senedimiz, Müşteri Çeki/Senedi)");
        private readonly RadioButton _rDurum = Radyo("Çek Durum Grubuna Göre  (Giriş / Çıkış / Ödeme / Tahsil)");
        private readonly RadioButton _rAy = Radyo("Vade Ayına Göre  (kronolojik)");
        private readonly RadioButton _rTurAy = Radyo("Çek Türü + Vade Ayı  (iç içe)");

        public GrupluCiktiDialog(CekSenetRaporForm owner, List<CekKayit> liste)
        {
            _owner = owner;
            _liste = liste;
            Text = "CyvoDor — Gruplu Çıktı";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(480, 300);
            BackColor = UiTema.Panel;
            Font = new Font("Segoe UI", 10);

            var lbl = new Label
            {
                Text = "Yazdırma/PDF için gruplama seçin:", AutoSize = true,
                Location = new Point(16, 14), ForeColor = UiTema.Metin,
                Font = new Font("Segoe UI", 9.5f, FontStyle.Bold)
            };

            // Tur is checked first, and Secilen also returns Tur when none of the other three is
            // checked.
            _rTur.Checked = true;
            var grup = new Panel { Location = new Point(16, 46), Size = new Size(448, 132) };
            int y = 0;
            // The buttons are stacked 32 pixels apart at 0, 32, 64 and 96; with a height of 26,
            // the last one ends at 122, inside the 132-pixel panel.
            foreach (var rb in new[] { _rTur, _rDurum, _rAy, _rTurAy })
            {
                rb.Location = new Point(0, y); rb.Width = 448;
                grup.Controls.Add(rb); y += 32;
            }

            var bilgi = new Label
            {
                Text = $"{liste.Count} kayıt gruplanacak — her grup ayrı sayfada kendi alt toplamıyla, sonda genel özet.",
                AutoSize = false, Size = new Size(448, 34), Location = new Point(16, 184),
                ForeColor = UiTema.MetinSoluk, Font = new Font("Segoe UI", 8.5f)
            };

            var btnYaz = new PosButton
            {
                Text = "Yazdır", Renk = UiTema.Basari, RenkAlt = UiTema.BasariKoyu,
                Location = new Point(16, 232), Size = new Size(120, 36), Font = new Font("Segoe UI", 9.5f, FontStyle.Bold)
            };
            btnYaz.Click += (_, _) => CiktiAl(pdf: false);
            var btnPdf = new PosButton
            {
                Text = "PDF", Renk = UiTema.Tehlike, RenkAlt = UiTema.TehlikeKoyu,
                Location = new Point(146, 232), Size = new Size(100, 36), Font = new Font("Segoe UI", 9.5f, FontStyle.Bold)
            };
            btnPdf.Click += (_, _) => CiktiAl(pdf: true);
            var btnKap = new PosButton
            {
                Text = "Kapat", Renk = UiTema.GriButon, UstMetin = UiTema.Metin,
                Location = new Point(366, 232), Size = new Size(98, 36), Font = new Font("Segoe UI", 9.5f, FontStyle.Bold)
            };
            btnKap.Click += (_, _) => Close();

            Controls.Add(lbl); Controls.Add(grup); Controls.Add(bilgi);
            Controls.Add(btnYaz); Controls.Add(btnPdf); Controls.Add(btnKap);
        }

        private static RadioButton Radyo(string t) => new()
        {
            Text = t, AutoSize = false, Height = 26, ForeColor = UiTema.Metin, Font = new Font("Segoe UI", 9.5f)
        };

        private GrupTuru Secilen() => _rDurum.Checked ? GrupTuru.Durum
            : _rAy.Checked ? GrupTuru.Ay : _rTurAy.Checked ? GrupTuru.TurAy : GrupTuru.Tur;

        /// <summary>
        /// Print mode only opens a preview; PDF mode asks for a file name, saves, and offers to
        /// open the file.
        /// </summary>
        private void CiktiAl(bool pdf)
        {
            if (_liste.Count == 0)
            {
                Mesaj.Goster(this, "Gruplanacak kayıt yok.", "CyvoDor", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // The finally block resets the wait cursor on every path, including the early returns
            // and any caught exception.
            UseWaitCursor = true;
            try
            {
                // The sections are built once from the chosen grouping and the cached list; every
                // document below is built from these same sections.
                var bolumlar = _owner.GrupluBolumler(Secilen(), _liste);
                var donem = _owner.RaporDonem;
                if (!pdf)
                {
                    // The document is disposed when the block exits, after the preview call
                    // returns.
                    using var doc = EkstreRapor.CokluBelge("Çek Senet Raporu", donem, bolumlar, new[] { "TLTUTAR" });
                    RaporMotor.Onizle(this, doc);
                    return;
                }
                // The suggested file name carries the current date and time to the minute and
                // starts in the user's Documents folder.
                using var sfd = new SaveFileDialog
                {
                    Filter = "PDF Dosyası|*.pdf",
                    FileName = $"CekSenetRaporu_{DateTime.Now:yyyyMMdd_HHmm}.pdf",
                    InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
                };
                // Cancelling the file dialog leaves without building a document or showing a
                // message.
                if (sfd.ShowDialog(this) != DialogResult.OK) return;
                using var doc2 = EkstreRapor.CokluBelge("Çek Senet Raporu", donem, bolumlar, new[] { "TLTUTAR" });
                // PdfKaydet reports failure with false rather than an exception; in that case the
                // user is warned and a newly built document is opened in preview instead.
                if (!EkstreRapor.PdfKaydet(doc2, sfd.FileName))
                {
                    Mesaj.Goster(this, "\"Microsoft Print to PDF\" yazıcısı bulunamadı.\nRapor önizlemede açılıyor.",
                        "CyvoDor", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    using var doc3 = EkstreRapor.CokluBelge("Çek Senet Raporu", donem, bolumlar, new[] { "TLTUTAR" });
                    RaporMotor.Onizle(this, doc3);
                    return;
                }
                // Only on Yes is the saved file opened through the shell, which uses the system's
                // default program for .pdf files.
                if (Mesaj.Goster(this, "PDF kaydedildi:\n" + sfd.FileName + "\n\nDosya açılsın mı?",
                        "CyvoDor", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(sfd.FileName)
                    { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                // Any exception from building, previewing or saving is shown with its message, and
                // the dialog stays open.
                Mesaj.Goster(this, "Oluşturulamadı:\n" + ex.Message, "CyvoDor", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally { UseWaitCursor = false; }
        }
    }
}
