/*
 * Shows a technical-service dashboard window: a filter bar picks an acceptance-date range, and
 * Getir loads the service forms in that range plus all currently open forms, then fills the KPI
 * cards, charts and grids from them. All display controls are fields created once; FiltreBar and
 * Govde place them in the layout during construction, and Getir only rewrites their contents.
 * Getir therefore runs repeatedly: on Load, from the Getir button, from each quick-filter button
 * and after a form dialog opened from the open-forms grid reports a change. The open-form figures
 * ignore the chosen range, while summaries per status, staff, brand, customer and part come from
 * ServisRaporServis over the range.
 */
using ElmeMex.Masaustu.Common;
using ElmeMex.Masaustu.TeknikServis;
using static ElmeMex.Masaustu.Forms.ServisRaporUi;

namespace ElmeMex.Masaustu.Forms;

/// <summary>
/// Teknik Servis Dashboard: servis ayrılan tarih aralığı <b>kabul tarihine</b> göre
/// (Servis Raporları ile aynı mantık). "Şu An Açık" ise her zaman tüm tarihlerdeki
/// serviste bekleyen formlar sayılır.
/// </summary>
public sealed class TeknikServisDashboardForm : Form
{
    /// <summary>
    /// Start and end pickers of the acceptance-date range; the start begins at AyBasi and the end
    /// at today, and Getir reads only their date parts.
    /// </summary>
    private readonly DateTimePicker _bas = new() { Format = DateTimePickerFormat.Short, Width = 120, Value = AyBasi };
    private readonly DateTimePicker _bit = new() { Format = DateTimePickerFormat.Short, Width = 120, Value = DateTime.Today };
    /// <summary>
    /// Status label in the filter bar, showing progress, the loaded range with its form count, or
    /// the error message.
    /// </summary>
    private readonly Label _durum = new();
    private readonly KpiKart _kKabul = new("Servis Kabul", Color.FromArgb(14, 165, 233));
    private readonly KpiKart _kAcik = new("Şu An Açık", Color.FromArgb(234, 88, 12));
    private readonly KpiKart _kTamam = new("Tamamlanan", Color.FromArgb(5, 150, 105));
    private readonly KpiKart _kGeciken = new("Geciken", UiTema.Tehlike);
    private readonly KpiKart _kSure = new("Ort. Tamamlanma", Color.FromArgb(124, 58, 237));
    private readonly KpiKart _kTutar = new("Servis Tutarı", UiTema.Vurgu);
    private readonly KpiKart _kFaturali = new("Faturalanan", Color.FromArgb(5, 150, 105));
    private readonly KpiKart _kFaturasiz = new("Faturası Kesilmemiş", Color.FromArgb(217, 119, 6));
    private readonly KpiKart _kOrtTutar = new("Ort. Form Tutarı", Color.FromArgb(14, 116, 144));
    private readonly KpiKart _kSozlesme = new("Aktif Sözleşme", Color.FromArgb(190, 24, 93));
    private readonly HalkaGrafik _durumHalka = new();
    private readonly GunBarGrafik _gunluk = new();
    private readonly YatayBarGrafik _gorevliBar = new();
    private readonly YatayBarGrafik _markaBar = new();
    private readonly DataGridView _cariTablo = new();
    private readonly DataGridView _parcaTablo = new();
    private readonly DataGridView _acikTablo = new();

    /// <summary>
    /// Builds the layout only; no data is queried until the Load event fires.
    /// </summary>
    public TeknikServisDashboardForm()
    {
        Text = "CyvoDor — Teknik Servis Dashboard";
        StartPosition = FormStartPosition.CenterParent;
        WindowState = FormWindowState.Maximized;
        MinimumSize = new Size(1040, 680);
        BackColor = UiTema.Arkaplan;
        Font = new Font("Segoe UI", 10f);
        DoubleBuffered = true;

        // Docked controls are laid out from the last added to the first, so the title bar takes
        // the top edge, the filter bar sits under it, and the Fill body added first gets the
        // remaining space.
        Controls.Add(Govde());
        Controls.Add(FiltreBar());
        Controls.Add(UiTema.BaslikBar(this, "Teknik Servis Dashboard"));
        Load += (_, _) => Getir();
    }

    private Panel FiltreBar()
    {
        var bar = new Panel { Dock = DockStyle.Top, Height = 54, BackColor = UiTema.Panel, Padding = new Padding(14, 10, 14, 10) };
        var akis = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, BackColor = UiTema.Panel };
        // Local factory for the bold caption labels between the filter controls.
        Label Et(string t) => new() { Text = t, AutoSize = true, Font = new Font("Segoe UI", 9.5f, FontStyle.Bold), Margin = new Padding(0, 8, 4, 0) };
        // Adds a quick-filter button that sets both pickers to fixed dates and reloads; the dates
        // are computed once when the bar is built, so they stay tied to the day the window was
        // opened.
        void HizliFiltre(string metin, DateTime t1, DateTime t2)
        {
            var bt = new PosButton
            {
                Text = metin,
                Renk = UiTema.GriButon,
                UstMetin = UiTema.Metin,
                Size = new Size(86, 34),
                Margin = new Padding(0, 3, 4, 0),
                Font = new Font("Segoe UI", 9f, FontStyle.Bold)
            };
            bt.Click += (_, _) =>
            {
                _bas.Value = t1;
                _bit.Value = t2;
                Getir();
            };
            akis.Controls.Add(bt);
        }
        akis.Controls.Add(Et("Kabul Tarihi:"));
        _bas.Margin = new Padding(0, 4, 4, 0);
        akis.Controls.Add(_bas);
        akis.Controls.Add(Et("—"));
        _bit.Margin = new Padding(0, 4, 12, 0);
        akis.Controls.Add(_bit);
        var getir = new PosButton
        {
            Text = "Getir",
            Renk = UiTema.Vurgu,
            RenkAlt = UiTema.VurguKoyu,
            Size = new Size(110, 34),
            Margin = new Padding(0, 3, 8, 0),
            Font = new Font("Segoe UI", 10f, FontStyle.Bold)
        };
        getir.Click += (_, _) => Getir();
        akis.Controls.Add(getir);
        var bugun = DateTime.Today;
        HizliFiltre("Bu Hafta", bugun, bugun);
        HizliFiltre("Bu Ay", ServisRaporUi.AyBasi, bugun);
        // Going back 89 days and including today gives a 90-day range.
        HizliFiltre("Son 90 Gün", bugun.AddDays(-89), bugun);
        HizliFiltre("Bu Yıl", new DateTime(bugun.Year, 1, 1), bugun);
        _durum.AutoSize = true;
        _durum.Margin = new Padding(14, 9, 0, 0);
        _durum.ForeColor = UiTema.MetinSoluk;
        _durum.Font = new Font("Segoe UI", 9.5f, FontStyle.Bold);
        akis.Controls.Add(_durum);
        bar.Controls.Add(akis);
        return bar;
    }


    private Panel Govde()
    {
        // The body scrolls because the stacked rows below total over 1500 pixels of fixed height.
        var gov = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = UiTema.Arkaplan };
        var pano = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            ColumnCount = 1,
            RowCount = 6,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowOnly,
            BackColor = UiTema.Arkaplan,
            Padding = new Padding(14, 12, 14, 14),
            GrowStyle = TableLayoutPanelGrowStyle.FixedSize
        };
        pano.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        pano.RowStyles.Add(new RowStyle(SizeType.Absolute, 104));
        pano.RowStyles.Add(new RowStyle(SizeType.Absolute, 104));
        pano.RowStyles.Add(new RowStyle(SizeType.Absolute, 300));
        pano.RowStyles.Add(new RowStyle(SizeType.Absolute, 300));
        pano.RowStyles.Add(new RowStyle(SizeType.Absolute, 330));
        pano.RowStyles.Add(new RowStyle(SizeType.Absolute, 330));

        pano.Controls.Add(GrafikOrtak.KpiSatir(12, _kKabul, _kAcik, _kTamam, _kGeciken, _kSure), 0, 0);
        pano.Controls.Add(GrafikOrtak.KpiSatir(12, _kTutar, _kFaturali, _kFaturasiz, _kOrtTutar, _kSozlesme), 0, 1);
        pano.Controls.Add(GrafikOrtak.IkiliSatir(GrafikOrtak.Kutu("Durumlara Göre Servisler", _durumHalka), GrafikOrtak.Kutu("Günlük Servis Tutarı (kabul tarihine göre)", _gunluk)), 0, 2);
        pano.Controls.Add(GrafikOrtak.IkiliSatir(GrafikOrtak.Kutu("Görevli İş Yükü (form adedi)", _gorevliBar), GrafikOrtak.Kutu("Markalara Göre Servisler (ilk 8)", _markaBar)), 0, 3);

        GrafikOrtak.GridBicim(_cariTablo);
        GrafikOrtak.Kolon(_cariTablo, "unvan", "Müşteri", 44, DataGridViewContentAlignment.MiddleLeft);
        GrafikOrtak.Kolon(_cariTablo, "adet", "Servis", 12, DataGridViewContentAlignment.MiddleRight, "N0");
        GrafikOrtak.Kolon(_cariTablo, "acik", "Açık", 12, DataGridViewContentAlignment.MiddleRight, "N0");
        GrafikOrtak.Kolon(_cariTablo, "tutar", "Tutar", 24, DataGridViewContentAlignment.MiddleRight, "N2");
        GrafikOrtak.GridBicim(_parcaTablo);
        GrafikOrtak.Kolon(_parcaTablo, "adi", "Parça / İşçilik", 46, DataGridViewContentAlignment.MiddleLeft);
        GrafikOrtak.Kolon(_parcaTablo, "mik", "Miktar", 14, DataGridViewContentAlignment.MiddleRight, "N2");
        GrafikOrtak.Kolon(_parcaTablo, "form", "Form", 12, DataGridViewContentAlignment.MiddleRight, "N0");
        GrafikOrtak.Kolon(_parcaTablo, "tutar", "Tutar", 24, DataGridViewContentAlignment.MiddleRight, "N2");
        pano.Controls.Add(GrafikOrtak.IkiliSatir(GrafikOrtak.Kutu("En Çok Servis Alan Müşteriler (ilk 50)", _cariTablo), GrafikOrtak.Kutu("En Çok Kullanılan Parçalar (ilk 50, tutara göre)", _parcaTablo)), 0, 4);

        GrafikOrtak.GridBicim(_acikTablo);
        // Hidden column that carries the form id as a string for the double-click handler.
        GrafikOrtak.Kolon(_acikTablo, "id", "", 1, DataGridViewContentAlignment.MiddleLeft);
        GrafikOrtak.Kolon(_acikTablo, "formno", "Form No", 8, DataGridViewContentAlignment.MiddleCenter);
        GrafikOrtak.Kolon(_acikTablo, "tarih", "Kabul", 9, DataGridViewContentAlignment.MiddleCenter);
        GrafikOrtak.Kolon(_acikTablo, "gun", "Bekleyen", 8, DataGridViewContentAlignment.MiddleRight);
        GrafikOrtak.Kolon(_acikTablo, "durum", "Durum", 12, DataGridViewContentAlignment.MiddleLeft);
        GrafikOrtak.Kolon(_acikTablo, "unvan", "Müşteri", 20, DataGridViewContentAlignment.MiddleLeft);
        GrafikOrtak.Kolon(_acikTablo, "cihaz", "Marka / Model", 15, DataGridViewContentAlignment.MiddleLeft);
        GrafikOrtak.Kolon(_acikTablo, "gorevli", "Görevli", 12, DataGridViewContentAlignment.MiddleLeft);
        GrafikOrtak.Kolon(_acikTablo, "plan", "Planlanan", 9, DataGridViewContentAlignment.MiddleCenter);
        _acikTablo.Columns["id"]!.Visible = false;
        _acikTablo.CellDoubleClick += (_, e) =>
        {
            // Ignores header clicks (row index below zero) and rows whose id cell is not a
            // parsable string.
            if (e.RowIndex < 0
                || _acikTablo.Rows[e.RowIndex].Cells["id"].Value is not string k
                || !int.TryParse(k, out int id)) return;
            using var dlg = new ServisFormKartForm(id);
            dlg.ShowDialog(this);
            // Reloads only when the dialog says something changed.
            if (dlg.Degisti) Getir();
        };
        var acikKutu = GrafikOrtak.Kutu("En Uzun Bekleyen Açık Servisler (tüm tarihler — çift tıkla: formu aç)", _acikTablo);
        acikKutu.Dock = DockStyle.Fill;
        acikKutu.Margin = new Padding(0);
        pano.Controls.Add(acikKutu, 0, 5);

        gov.Controls.Add(pano);
        return gov;
    }

    private void Getir()
    {
        // Every widget is refreshed inside one try, so an exception part way leaves earlier cards
        // updated and later ones with their previous values, with the error shown in the status
        // label.
        try
        {
            UseWaitCursor = true;
            _durum.ForeColor = UiTema.MetinSoluk;
            _durum.Text = "Yükleniyor…";
            // Lets the label and wait cursor repaint before the synchronous queries block the UI
            // thread.
            Application.DoEvents();
            var bas = _bas.Value.Date;
            var bit = _bit.Value.Date;
            // A reversed range is swapped instead of rejected, so picking an end before the start
            // still loads the same days.
            if (bit < bas) (bas, bit) = (bit, bas);
            List<ServisRaporForm> aralik = ServisRaporServis.Formlar(bas, bit);
            List<ServisRaporForm> acik = ServisRaporServis.AcikFormlar();
            var tamam = aralik.Where(x => x.Tamamlandi).ToList();
            var toplam = aralik.Sum(x => x.Net);
            var faturali = aralik.Where(x => x.Faturali).Sum(x => x.Net);
            var faturasiz = tamam.Where(x => !x.Faturali).ToList();
            // Late forms are counted from the all-dates open list, not from the selected range.
            var geciken = acik.Count(x => x.Gecikti);
            _kKabul.Ayarla($"{aralik.Count:N0}", "seçili aralıkta kabul");
            _kAcik.Ayarla($"{acik.Count:N0}", "tüm tarihler — serviste bekleyen");
            // Completion share is rounded to a whole percent with Math.Round's default banker's
            // rounding: 7 of 20 gives 35, 1 of 8 gives 12.5 which becomes 12; an empty range
            // leaves the note blank.
            _kTamam.Ayarla($"{tamam.Count:N0}", aralik.Count > 0 ? $"%{Math.Round(tamam.Count * 100m / aralik.Count)} oranında" : "");
            _kGeciken.Ayarla($"{geciken:N0}", "planlanan tarihi geçmiş açık form");
            // Average completion days over completed forms, with a missing SureGun counted as
            // zero; null is passed when nothing was completed.
            _kSure.Ayarla(Gun(tamam.Count > 0 ? Math.Round((decimal)tamam.Average(x => x.SureGun ?? 0), 1) : (decimal?)null), "kabulden bitişe ortalama");
            _kTutar.Ayarla(N2(toplam) + " ₺");
            // The amount comes from the range's invoiced forms, and the note counts those forms.
            _kFaturali.Ayarla(N2(faturali) + " ₺", $"{aralik.Count(x => x.Faturali)} form");
            _kFaturasiz.Ayarla(N2(faturasiz.Sum(x => x.Net)) + " ₺", $"{faturasiz.Count} tamamlanmış form");
            // Average amount per form; a dash avoids dividing by zero on an empty range.
            _kOrtTutar.Ayarla(aralik.Count > 0 ? N2(toplam / aralik.Count) + " ₺" : "—");
            // The contract card has its own try, so a contract query failure only shows a dash
            // there while the rest of the dashboard still loads.
            try
            {
                // A contract is counted when its status is active and today falls within its start
                // and end dates, both ends inclusive.
                List<Sozlesme> aktifSoz = TeknikServisServis.Sozlesmeler(KayitDurum.Aktif).Where(s => s.BaslangicTarihi.Date <= DateTime.Today && s.BitisTarihi.Date >= DateTime.Today).ToList();
                _kSozlesme.Ayarla($"{aktifSoz.Count:N0}", "aylık " + N2(aktifSoz.Sum(s => s.AylikTutar)) + " ₺");
            }
            catch
            {
                _kSozlesme.Ayarla("—");
            }
            List<ServisOzetSatir> durumlar = ServisRaporServis.DurumOzeti(aralik);
            // Each status slice is labelled with its count, and its colour comes from the status
            // colour code together with the slice index.
            _durumHalka.Ayarla(durumlar.Select((d, i) => ($"{d.Adi} ({d.Adet})", (decimal)d.Adet, DurumRenk(d.RenkKodu, i))).ToList());
            // Sums net amounts per acceptance day, ignoring the time of day.
            var byDay = aralik.GroupBy(x => x.Tarih.Date).ToDictionary(g => g.Key, g => g.Sum(x => x.Net));
            var seri = new List<(DateTime T, decimal D)>();
            // Ranges up to 370 days get one point per day with zero for empty days, so a three-day
            // range with forms only on the middle day yields 0, amount, 0; longer ranges plot only
            // days that have forms, in date order.
            if ((bit - bas).Days + 1 <= 370) for (var gun = bas; gun <= bit; gun = gun.AddDays(1)) seri.Add((gun, byDay.TryGetValue(gun, out decimal s) ? s : 0m));
            else seri.AddRange(byDay.OrderBy(x => x.Key).Select(x => (x.Key, x.Value)));
            _gunluk.Ayarla(seri);
            _gorevliBar.Ayarla(ServisRaporServis.GorevliOzeti(aralik).Take(8).Select((g, i) => (g.Adi, (decimal)g.Adet, PaletRenk(i))).ToList(), "adet", "N0");
            // The palette index is offset by 3 so the brand bars start on a different colour than
            // the staff bars.
            _markaBar.Ayarla(ServisRaporServis.MarkaOzeti(aralik, false).Take(8).Select((m, i) => (m.Adi, (decimal)m.Adet, PaletRenk(i + 3))).ToList(), "adet", "N0");
            _cariTablo.Rows.Clear();
            foreach (ServisOzetSatir c in ServisRaporServis.CariOzeti(aralik).Take(50)) _cariTablo.Rows.Add(c.Adi, c.Adet, c.Acik, c.Tutar);
            _parcaTablo.Rows.Clear();
            // Part usage is queried again by the date range rather than computed from the loaded
            // form list.
            foreach (ServisParcaRaporSatir p in ServisRaporServis.ParcaKullanim(bas, bit).Take(50)) _parcaTablo.Rows.Add(p.Adi, p.Miktar, p.FormSayisi, p.Tutar);
            _acikTablo.Rows.Clear();
            // Lists only the first 30 open forms in the order AcikFormlar returns them.
            foreach (ServisRaporForm a in acik.Take(30))
            {
                // Rows.Add returns the new row's index, used on the next line to colour late
                // forms.
                var s = _acikTablo.Rows.Add(a.Id.ToString(), a.FormNo, a.Tarih.ToString("dd.MM.yyyy"), $"{a.BekleyenGun} gün", a.DurumAdi, a.Unvan, (a.Marka + " " + a.Model).Trim(), a.Gorevli, a.PlanTarih?.ToString("dd.MM.yyyy") ?? "");
                if (a.Gecikti) _acikTablo.Rows[s].DefaultCellStyle.ForeColor = UiTema.Tehlike;
            }
            _durum.Text = $"{bas:dd.MM.yyyy} – {bit:dd.MM.yyyy}   ·   {aralik.Count} servis formu";
        }
        catch (Exception ex)
        {
            _durum.ForeColor = UiTema.Tehlike;
            _durum.Text = "Dashboard alınamadı: " + ex.Message;
        }
        finally
        {
            // Clears the wait cursor on both success and failure.
            UseWaitCursor = false;
        }
    }

    /// <summary>
    /// Turkish culture used for every amount on the cards.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Tr = System.Globalization.CultureInfo.GetCultureInfo("tr-TR");
    /// <summary>
    /// Two decimals with Turkish separators, so 1234.5 is shown as 1.234,50.
    /// </summary>
    private static string N2(decimal d) => d.ToString("N2", Tr);
}
