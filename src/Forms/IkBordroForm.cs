/*
 * Lists the payroll rows calculated for one year, month and SGK workplace, and offers toolbar
 * actions to calculate, approve, delete, print payslips and export bank and MUHSGK CSV files. The
 * top bar's combo boxes and the shared period service both trigger Yenile, which makes the base
 * list call Getir. Getir loads the payroll header into _baslik and then its rows. The actions that
 * work on an existing payroll read _baslik to decide what is allowed. Nothing loads until the user
 * has the wage-view permission and the bar has finished building.
 */
using ElmeMex.Masaustu.Common;
using ElmeMex.Masaustu.IK;

namespace ElmeMex.Masaustu.Forms;

/// <summary>IK — Bordro: ay × SGK işyeri başına bir kez hesaplanır (tablo), üzerinde düzenleme,
/// pusula basımı; banka listesi + aylık muhasebe fişi. Ücret yetkisi olmayan kullanıcı bordro görmez.</summary>
public sealed class IkBordroForm : BaseListForm<IkBordroSatir>
{
    private readonly ComboBox _yil = IkDonemUi.Yil(), _ay = IkDonemUi.Ay();
    private readonly ComboBox _isyeri = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 230,
        Font = new System.Drawing.Font("Segoe UI", 10F), Margin = new Padding(4, 6, 0, 0) };
    private readonly Label _durum = new() { AutoSize = true, Margin = new Padding(14, 11, 0, 0),
        Font = new System.Drawing.Font("Segoe UI", 9.5F, System.Drawing.FontStyle.Bold) };
    /// <summary>
    /// Permissions are read once, when the form is created, so a later permission change has no
    /// effect until the screen is reopened.
    /// </summary>
    private readonly IkYetki _y = IkYetki.Al();
    /// <summary>
    /// Header of the payroll for the selected period and workplace, set by Getir and null when none
    /// is calculated; Duzenle and the approve, delete, print and export actions depend on it.
    /// </summary>
    private IkBordroBaslik? _baslik;
    /// <summary>
    /// Guards against reloads while the combo boxes are still being built or refilled; Getir also
    /// returns nothing while it is false.
    /// </summary>
    private bool _hazir;

    protected override string EkranBaslik => "Bordro";
    protected override bool DuzeltVar => true;
    protected override bool DetayVar => true;
    protected override string DetayBaslik => "Kalemler";
    protected override bool BelgeVar => false;
    protected override bool DurumSekmeleriVar => false;   // üst bar dönemin yerini alır
    protected override string AramaIpucu => "Personel, sicil no, departman…";
    protected override string LogKaynak => "IK_BORDRO";
    protected override int LogKayitId(IkBordroSatir x) => x.BordroId;

    /// <summary>
    /// These read the combo boxes on every access, so each action uses whatever is selected at the
    /// moment it runs.
    /// </summary>
    private int Yil => IkDonemUi.YilDeger(_yil);
    private int Ay => IkDonemUi.AyDeger(_ay);
    private int IsyeriId => IkUi.Id(_isyeri);
    private string IsyeriAdi => _isyeri.SelectedItem?.ToString() ?? "";

    protected override Control UstFiltreBar()
    {
        // Dönem + SGK işyeri: ay × işyeri başına bir bordro üretilir. İşyeri değişince ekran
        // o işyerinin bordrosuyla yenilenir.
        var bar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 44, Padding = new Padding(8, 4, 8, 0),
            BackColor = UiTema.Panel, WrapContents = false };
        IkDonemUi.Doldur(_yil, _ay);
        foreach (var s in IkServis.Isyerleri(KayitDurum.Aktif))
            _isyeri.Items.Add(new IkUi.Secim(s.Id, s.Adi));
        // The id 0 entry makes IsyeriId 0, which is passed to the services like any real workplace
        // id.
        _isyeri.Items.Add(new IkUi.Secim(0, "— işyeri atanmamış —"));
        // The initial workplace comes from the shared period state, so this screen opens on the
        // same workplace as the general filter.
        IkUi.Sec(_isyeri, IkDonemServis.Al().IsyeriId);
        bar.Controls.Add(SpaUi.BarEtiket("Dönem:"));
        bar.Controls.Add(_yil);
        bar.Controls.Add(_ay);
        bar.Controls.Add(SpaUi.BarEtiket("SGK İşyeri:"));
        bar.Controls.Add(_isyeri);
        // Without wage permission, the status label is never added and another control takes its
        // place.
        bar.Controls.Add(_y.UcretGor ? _durum : IkDonemUi.UcretYok());
        foreach (var c in new Control[] { _yil, _ay, _isyeri })
            ((ComboBox)c).SelectedIndexChanged += (_, _) => { if (_hazir) Yenile(); };
        _hazir = true;
        // Genel dönem filtresi: değişince ay/işyeri oradan gelir (bordro ekranı o seçimle yenilenir).
        IkDonemServis.Degisti += DonemDegisti;
        // The event is static, so it is unsubscribed on dispose; otherwise the closed form would
        // stay referenced and keep receiving period changes.
        Disposed += (_, _) => IkDonemServis.Degisti -= DonemDegisti;
        return bar;
    }

    private void DonemDegisti(IkCalismaDonemi d)
    {
        if (IsDisposed) return;              // kapanmış ekranı yenileme
        // Refilling the combos raises SelectedIndexChanged; lowering the flag stops each change
        // from reloading, so Yenile runs once below, and finally restores the flag even if filling
        // throws.
        _hazir = false;
        try { IkDonemUi.Doldur(_yil, _ay, d.AyBas); IkUi.Sec(_isyeri, d.IsyeriId); }
        finally { _hazir = true; }
        Yenile();
    }

    protected override void KolonlariKur()
    {
        Kol("sicil", "Sicil", 6);
        Kol("ad", "Ad Soyad", 14);
        Kol("dep", "Departman", 10, varsayilanGizli: false);
        Kol("tc", "TC Kimlik", 9, varsayilanGizli: false);
        Kol("kanun", "Kanun", 6, varsayilanGizli: false);
        Kol("ekkod", "Eksik Gün Kodu", 6, varsayilanGizli: false, hiz: DataGridViewContentAlignment.MiddleCenter);
        // One column per service field, in Alanlar order; fields not marked as wage fields start
        // hidden.
        foreach (var (ad, baslik, ucret) in IkBordroServis.Alanlar)
            Kol(ad, baslik, 8, varsayilanGizli: !ucret, hiz: DataGridViewContentAlignment.MiddleRight,
                fmt: ad is "SGKGUN" or "EKSIKGUN" ? "0.##" : "N2");
        Kol("uyari", "Uyarı", 16, varsayilanGizli: false);
    }

    protected override IEnumerable<IkBordroSatir> Getir(GridSorgu sorgu)
    {
        // Cleared first so that a header from the previously selected period can never survive a
        // permission or readiness early return.
        _baslik = null;
        if (!_y.UcretGor || !_hazir) return [];
        _baslik = IkBordroServis.Baslik(Yil, Ay, IsyeriId);
        DurumGoster();
        if (_baslik == null) return [];
        var liste = IkBordroServis.Satirlar(_baslik.Id);
        var q = sorgu.Arama.Trim();
        // Name and department are matched case-insensitively, while the registry number uses plain
        // Contains.
        return q.Length == 0 ? liste
            : liste.Where(x => x.AdSoyad.Contains(q, StringComparison.CurrentCultureIgnoreCase)
                || x.SicilNo.Contains(q) || x.Departman.Contains(q, StringComparison.CurrentCultureIgnoreCase));
    }

    private void DurumGoster()
    {
        // Without a header, the status asks the user to press Calculate; the colour is reused for
        // the closed-period warning below.
        if (_baslik == null)
        {
            _durum.Text = IkDonemUi.Ad(Yil, Ay) + ": bordro hesaplanmadı — “Hesapla”";
            _durum.ForeColor = System.Drawing.Color.FromArgb(217, 119, 6);
            return;
        }
        _durum.Text = $"{_baslik.DurumAdi}  ·  hesap {_baslik.HesapTarihi:dd.MM.yyyy HH:mm} {_baslik.Hesaplayan}"
            + (_baslik.Onayli ? $"  ·  onay {_baslik.OnayTarihi:dd.MM.yyyy HH:mm} {_baslik.Onaylayan}" : "");
        _durum.ForeColor = _baslik.Onayli ? System.Drawing.Color.FromArgb(22, 163, 74) : UiTema.Metin;
        // Kapanmış dönem — onaylı bordrolar zaten kilitli; taslakta uyarı göster
        try
        {
            // Only draft payrolls get the closed-period note; a non-null explanation means the
            // period is closed, and a failure of this lookup is swallowed.
            if (!_baslik.Onayli && IkDonemServis.KapaliAciklama(Yil, Ay, IsyeriId) != null)
            {
                _durum.Text += "  ·  KAPANMIŞ DÖNEM — yalnız görüntüleme (\"Dönem Geri\" yetkisi gerekir)";
                _durum.ForeColor = System.Drawing.Color.FromArgb(217, 119, 6);
            }
        }
        catch { /* dönem bilgisi alınamazsa gösterge olduğu gibi kalır */ }
    }

    protected override object?[] SatirDegerleri(IkBordroSatir x)
    {
        // Cell order must match KolonlariKur: six fixed columns, the service fields in the same
        // Alanlar order, then the warning.
        var v = new List<object?> { x.SicilNo, x.AdSoyad, x.Departman, x.Tckn, x.KanunKodu, x.EksikGunKodu };
        foreach (var (ad, _, _) in IkBordroServis.Alanlar) v.Add(x[ad]);
        v.Add(x.Uyari);
        return [.. v];
    }

    /// <summary>
    /// The first matching arm wins, so NET and ELEGECEN stay in their own colour even when
    /// negative; only other columns get the danger colour for a leading minus. TESVIK is coloured
    /// unless its text is empty or "0,00".
    /// </summary>
    protected override Color? HucreRengi(string kolonAd, string metin) => kolonAd switch
    {
        "uyari" when metin.Length > 0 => System.Drawing.Color.FromArgb(217, 119, 6),
        "NET" or "ELEGECEN" => System.Drawing.Color.FromArgb(22, 163, 74),
        "TESVIK" when metin is not ("" or "0,00") => System.Drawing.Color.FromArgb(13, 148, 136),
        "MALIYET" => System.Drawing.Color.FromArgb(124, 58, 237),
        _ when metin.StartsWith('-') => UiTema.Tehlike,
        _ => null,
    };

    /// <summary>
    /// The SGK total is employee SGK plus unemployment, plus employer SGK plus unemployment, minus
    /// incentive: e.g. 140 + 10 + 155 + 20 − 50 = 275.
    /// </summary>
    protected override string OzetMetni(IReadOnlyList<IkBordroSatir> k) => _y.UcretGor
        ? k.Count == 0 ? "0 personel"
        : $"{k.Count} personel  ·  brüt {k.Sum(x => x["TOPLAMBRUT"]):N2}  ·  net {k.Sum(x => x["NET"]):N2}"
          + $"  ·  ele geçen {k.Sum(x => x["ELEGECEN"]):N2}"
          + $"  ·  SGK (işçi+işveren) {k.Sum(x => x["SGKISCI"] + x["ISSIZLIKISCI"] + x["SGKISVEREN"] + x["ISSIZLIKISVEREN"] - x["TESVIK"]):N2}"
          + $"  ·  GV {k.Sum(x => x["GV"]):N2}  ·  DV {k.Sum(x => x["DV"]):N2}"
          + $"  ·  maliyet {k.Sum(x => x["MALIYET"]):N2}"
        : "Ücret yetkisi yok";

    protected override IEnumerable<(string, Action<PosButton>)> EkButonlar => new (string, Action<PosButton>)[] {
        ("Hesapla", _ => Hesapla()),
        ("Onayla / Kaldır", _ => OnayDegistir()),
        ("Taslağı Sil", _ => TaslakSil()),
        ("Pusulalar", _ => Pusula(Kayitlar)),
        ("Banka Listesi", _ => BankaListesi()),
        ("Muhasebe Fişi", _ => MuhasebeFisi()),
        ("MUHSGK Dökümü", _ => MuhsgkDokum()),
        ("Net / Brüt", _ => { using var f = new IkNetBrutForm(); f.ShowDialog(this); }),
    };

    protected override IEnumerable<(string, Action<IkBordroSatir>)> EkIslemler =>
        [("Pusula", _ => Pusula(SeciliKayitlar))];

    /// <summary>
    /// Opening details goes straight to the edit dialog.
    /// </summary>
    protected override void Detay(IkBordroSatir x) => Duzenle(x);

    protected override void Duzenle(IkBordroSatir x)
    {
        // Rows are editable only once a header exists, and the list reloads only if the dialog
        // returns OK.
        if (_baslik == null) return;
        using var f = new IkBordroDetayForm(x, _baslik, IkDonemUi.Ad(Yil, Ay), IsyeriAdi);
        if (f.ShowDialog(this) == DialogResult.OK) Yenile();
    }

    // ---- üst eylemler ----

    private void Hesapla()
    {
        if (!_y.UcretGor) { Bilgi("Bordro hesaplamak için İK “Ücret” yetkisi gerekir."); return; }
        // Any one of the new, edit or save permissions is enough to calculate.
        if (!YetkiKontrol(EkranYetkisi.Yeni || EkranYetkisi.Duzelt || EkranYetkisi.Kaydet, "Bordro Hesaplama")) return;
        // The header is fetched fresh instead of using _baslik, so the approval check sees the
        // current stored state.
        var mevcut = IkBordroServis.Baslik(Yil, Ay, IsyeriId);
        if (mevcut?.Onayli == true) { Bilgi("Bu bordro onaylı — yeniden hesaplamak için önce onayı kaldırın."); return; }
        if (!Mesaj.Onay(this, $"{IkDonemUi.Ad(Yil, Ay)} — {IsyeriAdi} bordrosu "
            + (mevcut == null ? "hesaplansın" : "YENİDEN hesaplansın (taslak rakamlar yenilenir)") + " mı?", "CyvoDor")) return;
        try
        {
            // The wait cursor is reset in finally, so a failed calculation does not leave it
            // stuck.
            Cursor = Cursors.WaitCursor;
            var uyari = IkBordroServis.Hesapla(Yil, Ay, IsyeriId);
            Yenile();
            // The returned warnings are deduplicated and at most 25 are shown.
            if (uyari.Count > 0) Bilgi("Bordro hesaplandı.\n\n" + string.Join("\n", uyari.Distinct().Take(25)));
        }
        catch (Exception ex) { Bilgi(ex.Message); }
        finally { Cursor = Cursors.Default; }
    }

    private void OnayDegistir()
    {
        if (_baslik == null) { Bilgi("Önce bordroyu hesaplayın."); return; }
        // One button toggles: an approved payroll is unapproved and a draft is approved.
        var onayla = !_baslik.Onayli;
        if (!Mesaj.Onay(this, onayla
            ? $"{IkDonemUi.Ad(Yil, Ay)} — {IsyeriAdi} bordrosu ONAYLANSIN mı?\n\nOnaylı bordro kilitlenir: yeniden hesaplanamaz, bu döneme kalem eklenemez."
            : $"{IkDonemUi.Ad(Yil, Ay)} — {IsyeriAdi} bordrosunun ONAYI KALDIRILSIN mı?", "CyvoDor")) return;
        try { IkBordroServis.OnayDegistir(_baslik, onayla); Yenile(); }
        catch (Exception ex) { Bilgi(ex.Message); }
    }

    private void TaslakSil()
    {
        if (_baslik == null) { Bilgi("Silinecek bordro yok."); return; }
        if (!YetkiKontrol(EkranYetkisi.Sil, "Silme")) return;
        if (!Mesaj.Onay(this, $"{IkDonemUi.Ad(Yil, Ay)} — {IsyeriAdi} taslak bordrosu silinsin mi?", "CyvoDor")) return;
        try { IkBordroServis.BordroSil(_baslik); Yenile(); }
        catch (Exception ex) { Bilgi(ex.Message); }
    }

    private void Pusula(IReadOnlyList<IkBordroSatir> liste)
    {
        if (!YetkiKontrol(EkranYetkisi.Yazdir, "Yazdırma")) return;
        if (liste.Count == 0) { Bilgi("Yazdırılacak bordro satırı yok."); return; }
        if (_baslik == null) return;
        // The default is kept only as an initial value; cancelling the type dialog aborts
        // printing.
        var tur = IkPusulaTur.IkiKisi;
        using (var dlg = new IkPusulaTurDialog())
        {
            if (dlg.ShowDialog(this) != DialogResult.OK) return;
            tur = dlg.Tur;
        }
        IkPusulaYazdir.Onizle(liste, _baslik, tur);
    }

    private void MuhsgkDokum()
    {
        if (!YetkiKontrol(EkranYetkisi.Rapor, "Rapor Alma")) return;
        // Exports the currently loaded rows under the current header.
        if (_baslik == null || Kayitlar.Count == 0) { Bilgi("Önce bordroyu hesaplayın."); return; }
        using var sfd = new SaveFileDialog { Filter = "CSV (Excel)|*.csv", FileName = $"MUHSGK_{Yil}_{Ay:00}.csv" };
        if (sfd.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            // UTF-8 with a byte-order mark lets spreadsheet programs detect the encoding of
            // Turkish characters.
            File.WriteAllText(sfd.FileName, IkBeyannameDokum.Muhsgk(_baslik, Kayitlar, IsyeriAdi), new System.Text.UTF8Encoding(true));
            Bilgi("Kaydedildi: " + sfd.FileName);
        }
        catch (Exception ex) { Bilgi("Yazılamadı:\n" + ex.Message); }
    }

    private void MuhasebeFisi()
    {
        if (!YetkiKontrol(EkranYetkisi.Kaydet || EkranYetkisi.Yeni, "Muhasebe Fişi")) return;
        if (_baslik == null) { Bilgi("Önce bordroyu hesaplayın."); return; }
        // An accounting voucher is only opened for an approved payroll.
        if (!_baslik.Onayli) { Bilgi("Muhasebe fişi yalnız ONAYLI bordrodan kesilir."); return; }
        using var f = new IkBordroMuhasebeForm(_baslik, IkDonemUi.Ad(Yil, Ay), IsyeriAdi);
        if (f.ShowDialog(this) == DialogResult.OK) Yenile();
    }

    private void BankaListesi()
    {
        if (!YetkiKontrol(EkranYetkisi.Rapor, "Rapor Alma")) return;
        // Only rows with a positive take-home amount go to the bank; zero or negative rows are
        // left out.
        var odeyenler = Kayitlar.Where(x => x["ELEGECEN"] > 0).ToList();
        if (odeyenler.Count == 0) { Bilgi("Ödenecek tutar yok."); return; }
        using var sfd = new SaveFileDialog { Filter = "CSV (Excel)|*.csv",
            FileName = $"Banka_Maas_{Yil}_{Ay:00}.csv" };
        if (sfd.ShowDialog(this) != DialogResult.OK) return;
        // Quotes a field only when it holds a separator or a quote, doubling inner quotes: a"b
        // becomes "a""b".
        static string H(string n) => n.Contains(';') || n.Contains('"')
            ? "\"" + n.Replace("\"", "\"\"") + "\"" : n;
        var sb = new System.Text.StringBuilder();
        sb.AppendLine("Sıra;Sicil No;Ad Soyad;TC Kimlik No;Banka;IBAN;Tutar;Açıklama");
        int sira = 0;
        foreach (var x in odeyenler)
            sb.AppendLine(string.Join(';', sira += 1, H(x.SicilNo), H(x.AdSoyad), H(x.Tckn), H(x.Banka),
                H(x.Iban.Replace(" ", "")), x["ELEGECEN"].ToString("0.00", IkUi.Tr), H(IkDonemUi.Ad(Yil, Ay) + " maaş")));
        // Five empty fields put TOPLAM under the IBAN column and the sum under Tutar.
        sb.AppendLine($";;;;;TOPLAM;{odeyenler.Sum(x => x["ELEGECEN"]).ToString("0.00", IkUi.Tr)};");
        try
        {
            File.WriteAllText(sfd.FileName, sb.ToString(), new System.Text.UTF8Encoding(true));
            // Rows with a blank IBAN are still written, and the count is reported after a
            // successful save.
            var ibansiz = odeyenler.Count(x => x.Iban.Trim().Length == 0);
            Bilgi("Kaydedildi: " + sfd.FileName + (ibansiz > 0 ? $"\n\n{ibansiz} personelin IBAN'ı boş — sicil kartından tamamlayın." : ""));
        }
        catch (Exception ex) { Bilgi("Yazılamadı:\n" + ex.Message); }
    }
}
