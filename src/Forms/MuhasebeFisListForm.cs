/*
 * Lists accounting vouchers (FisKayit) for a chosen date range, with the status filter passed to
 * the service and the free-text search applied in memory afterwards. "New" first asks through a
 * small dialog whether to open the quick single-line account form or the detailed multi-line
 * voucher card. Editing sends single-line vouchers of types 1–6 to the quick form and every other
 * voucher to the card, and either path reloads the list only when the dialog returns OK. Deleting
 * checks the selected status and full authority, then asks for confirmation before calling
 * FisServis.FisSil. Printing a single selected voucher reloads it in full and offers four document
 * layouts, each built from a header table and a detail table.
 */
using System.Data;
using ElmeMex.Masaustu.Auth;
using ElmeMex.Masaustu.Common;
using ElmeMex.Masaustu.Forms;
using ElmeMex.Masaustu.Rapor;
using ElmeMex.Masaustu.Satis;

namespace ElmeMex.Masaustu.Forms;

/// <summary>
/// "Muhasebe Fişleri" listeleme ekranı. Filtre çubuğu (tarih aralığı) + BaseListForm'un "Arama:" kutusu
/// (fiş no/cari adı/belge no/açıklama ile arama).
/// </summary>
public sealed class MuhasebeFisListForm : BaseListForm<FisKayit>
{
    protected override string EkranBaslik => "Muhasebe Fişleri";
    protected override string AramaIpucu => "Fiş no, cari, belge no veya açıklama ara…";
    protected override bool EkleVar => true;
    protected override bool DuzeltVar => true; // muhasebe fişini açıp düzeltme/güncelleme
    protected override bool SilVar => true;    // muhasebe fişini silme
    protected override string LogKaynak => "MUH_FIS";
    protected override int LogKayitId(FisKayit f) => f.FisId;

    /// <summary>
    /// The default range runs from the first day of the current month to today, for example 1 March
    /// to 17 March. The pickers overwrite these fields, and Getir reads them on each load.
    /// </summary>
    private DateTime _t1 = new(DateTime.Today.Year, DateTime.Today.Month, 1);
    private DateTime _t2 = DateTime.Today;

    /// <summary>
    /// These are the voucher type ids that TurAdi names. Only vouchers with one of these types, and
    /// at most one line, open in the quick CariIslemForm when edited.
    /// </summary>
    private static readonly HashSet<int> CariIslemTurleri = [1, 2, 3, 4, 5, 6];

    protected override Control UstFiltreBar()
    {
        var bar = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            BackColor = UiTema.Panel,
            Padding = new Padding(8, 6, 8, 2),
            WrapContents = false
        };

        var t1Lbl = Etiket("Tarih:");
        var t1 = Picker(_t1);
        // .Date drops the time of day so the range is compared on whole days. Changing a picker
        // does not reload the grid; the new dates are used on the next Yenile.
        t1.ValueChanged += (_, _) => _t1 = t1.Value.Date;

        var t2Lbl = Etiket("—");
        var t2 = Picker(_t2);
        t2.ValueChanged += (_, _) => _t2 = t2.Value.Date;

        var yenile = new PosButton
        {
            Text = "Listele",
            Renk = Color.FromArgb(37, 99, 235),
            RenkAlt = Color.FromArgb(29, 78, 216),
            UstMetin = Color.White,
            Size = new Size(96, 34),
            Margin = new Padding(10, 2, 0, 2)
        };
        // This button is the only place in this form that reloads the list after the dates change.
        yenile.Click += (_, _) => Yenile();

        bar.Controls.Add(t1Lbl);
        bar.Controls.Add(t1);
        bar.Controls.Add(t2Lbl);
        bar.Controls.Add(t2);
        bar.Controls.Add(yenile);
        return bar;
    }

    private static Label Etiket(string t) => new()
    {
        Text = t,
        AutoSize = true,
        ForeColor = UiTema.Metin,
        Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
        Margin = new Padding(8, 10, 4, 0)
    };

    private static DateTimePicker Picker(DateTime v) => new()
    {
        Format = DateTimePickerFormat.Short,
        Value = v,
        Width = 120,
        Font = new Font("Segoe UI", 10f),
        Margin = new Padding(0, 5, 0, 0)
    };

    /// <summary>
    /// The eleven columns line up one to one with the eleven values returned by SatirDegerleri.
    /// Adding or moving a column means changing both in the same order.
    /// </summary>
    protected override void KolonlariKur()
    {
        Kol("tarih", "Tarih", 9, DataGridViewContentAlignment.MiddleCenter);
        Kol("fisno", "Fiş No", 9, DataGridViewContentAlignment.MiddleCenter);
        Kol("tur", "Tür", 13);
        Kol("cari", "Cari/Hesap", 20);
        Kol("karsi", "Karşı Hesap", 14);
        Kol("tutar", "Tutar", 10, DataGridViewContentAlignment.MiddleRight, "N2");
        Kol("belgeno", "Belge No", 10);
        Kol("aciklama", "Açıklama", 17);
        Kol("durum", "Durum", 8, DataGridViewContentAlignment.MiddleCenter);
        Kol("vade", "Vade", 9, DataGridViewContentAlignment.MiddleCenter);
        Kol("satir", "Satır", 6, DataGridViewContentAlignment.MiddleCenter, "0");
    }

    /// <summary>
    /// The service gets the status and the date fields. When the trimmed search text is empty, the
    /// whole result is returned. Otherwise a voucher is kept if any of five fields contains the
    /// text, ignoring case. The names are searched, not the account codes, so "ab" matches FisNo
    /// "AB-001" but not a code-only account.
    /// </summary>
    protected override IEnumerable<FisKayit> Getir(GridSorgu sorgu)
    {
        var liste = FisServis.Listele(sorgu.Durum, _t1, _t2);
        var q = sorgu.Arama.Trim();
        if (q.Length == 0) return liste;
        return liste.Where(f =>
            f.FisNo.Contains(q, StringComparison.OrdinalIgnoreCase)
            || f.HesapAdi.Contains(q, StringComparison.OrdinalIgnoreCase)
            || f.FisHesapAdi.Contains(q, StringComparison.OrdinalIgnoreCase)
            || f.BelgeNo.Contains(q, StringComparison.OrdinalIgnoreCase)
            || f.Aciklama.Contains(q, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Both account columns fall back to the code when the name is empty. A FisDurumId of -1 shows
    /// "Planlandı" and any other value shows "İşlemde". The line count is passed as decimal to go
    /// with the "0" column format.
    /// </summary>
    protected override object[] SatirDegerleri(FisKayit f) =>
    [
        f.Tarih.ToString("dd.MM.yyyy"),
        f.FisNo,
        TurAdi(f.FisTurId),
        f.HesapAdi.Length > 0 ? f.HesapAdi : f.HesapKodu,
        f.FisHesapAdi.Length > 0 ? f.FisHesapAdi : f.FisHesapKodu,
        f.TutarTl,
        f.BelgeNo,
        f.Aciklama,
        f.FisDurumId == -1 ? "Planlandı" : "İşlemde",
        f.Vade.ToString("dd.MM.yyyy"),
        (decimal)f.SatirSayisi
    ];

    /// <summary>
    /// Three vouchers of 100, 250.5 and 49.5 give "3 fiş · toplam 400.00", with the N2 separators
    /// taken from the current culture.
    /// </summary>
    protected override string OzetMetni(IReadOnlyList<FisKayit> k) =>
        $"{k.Count} fiş · toplam {k.Sum(f => f.TutarTl):N2}";

    protected override string DosyaAdi() => "MuhasebeFisleri";

    /// <summary>
    /// Ids 1–6 match CariIslemTurleri, and any other id shows as "Diğer".
    /// </summary>
    private static string TurAdi(int t) => t switch
    {
        1 => "Nakit Tahsilat",
        2 => "Nakit Ödeme",
        3 => "Banka Tahsilat",
        4 => "Banka Ödeme",
        5 => "Borç Dekontu",
        6 => "Alacak Dekontu",
        _ => "Diğer"
    };

    protected override void YeniEkle()
    {
        // 0 means the user cancelled and nothing happens. 2 opens the detailed card with fisId 0
        // instead of an existing voucher id.
        int secim = YeniFisTuruSec();
        if (secim == 1) CariIslemBaslat();
        else if (secim == 2) MuhasebeFisiAc(0);
    }

    protected override void Duzenle(FisKayit f)
    {
        // Both conditions must hold for the quick form. A voucher of type 3 with two lines still
        // opens in MuhasebeFisKartForm.
        if (f.SatirSayisi <= 1 && CariIslemTurleri.Contains(f.FisTurId))
        {
            // The account for the quick form is rebuilt from the list record's own fields, and the
            // record itself is passed along with it.
            var cari = new CariSatir { HesapId = f.HesapId, Kodu = f.HesapKodu, Unvan = f.HesapAdi };
            using var form = new CariIslemForm(cari, f);
            if (form.ShowDialog(this) == DialogResult.OK) Yenile();
            return;
        }
        MuhasebeFisiAc(f.FisId);
    }

    private void MuhasebeFisiAc(int fisId)
    {
        using var form = new MuhasebeFisKartForm(fisId);
        if (form.ShowDialog(this) == DialogResult.OK) Yenile();
    }

    /// <summary>
    /// "Cari İşlem" yolu: CariSecDialog ile cari seçilir, ardından cari-işlem-türü
    /// seçimi (CariIslemSecDialog) yapılır ve hızlı cari işlem formu açılır.
    /// </summary>
    private void CariIslemBaslat()
    {
        using var sec = new OdemeForm.CariSecDialog(null);
        // A cancelled dialog or an OK without a selected account both end the flow without
        // changes.
        if (sec.ShowDialog(this) != DialogResult.OK || sec.Secili == null) return;

        Cari gercek = sec.Secili;
        // A result of zero or less is treated as a cancel. A positive value is passed to
        // CariIslemForm as the chosen transaction type.
        int hap = CariIslemSecDialog.Sec(this, gercek.Kodu + " — " + gercek.Aciklama);
        if (hap <= 0) return;

        using var form = new CariIslemForm(new CariSatir { HesapId = gercek.HesapId, Kodu = gercek.Kodu, Unvan = gercek.Aciklama }, hap);
        if (form.ShowDialog(this) == DialogResult.OK)
            Yenile();
    }

    /// <summary>
    /// Returns 0, 1 or 2 through the local secim, which the button handlers set before closing the
    /// dialog.
    /// </summary>
    private int YeniFisTuruSec()
    {
        using var dlg = new Form
        {
            Text = "CyvoDor — Yeni Fiş",
            FormBorderStyle = FormBorderStyle.FixedDialog,
            StartPosition = FormStartPosition.CenterParent,
            MaximizeBox = false,
            MinimizeBox = false,
            ShowInTaskbar = false,
            ClientSize = new Size(420, 270),
            BackColor = UiTema.Panel,
            Font = new Font("Segoe UI", 10f),
            KeyPreview = true
        };
        // Esc, Vazgeç and the window's close box all close without touching secim, so each of them
        // returns 0.
        dlg.KeyDown += (_, e) => { if (e.KeyCode == Keys.Escape) dlg.Close(); };
        int secim = 0; // 0=vazgeç, 1=Cari İşlem (hızlı form), 2=Muhasebe Fişi (detaylı form)

        var baslik = new Label
        {
            Text = "Hangi fiş türünü girmek istiyorsunuz?",
            Dock = DockStyle.Top,
            Height = 34,
            TextAlign = ContentAlignment.MiddleCenter,
            ForeColor = UiTema.Metin,
            Font = new Font("Segoe UI", 10f, FontStyle.Bold)
        };

        var cariB = new PosButton
        {
            Text = "Cari İşlem\n(Hızlı — tek satır: Nakit/Banka Tahsilat-Ödeme, Dekont)",
            Renk = UiTema.Basari,
            RenkAlt = UiTema.BasariKoyu,
            Dock = DockStyle.Top,
            Height = 70,
            Margin = new Padding(20, 8, 20, 6),
            Font = new Font("Segoe UI", 9.5f, FontStyle.Bold)
        };
        cariB.Click += (_, _) => { secim = 1; dlg.Close(); };

        var muhB = new PosButton
        {
            Text = "Muhasebe Fişi\n(Detaylı — çok satırlı, serbest Borç/Alacak)",
            Renk = Color.FromArgb(161, 98, 7), // amber/kahve
            RenkAlt = Color.FromArgb(120, 72, 4),
            Dock = DockStyle.Top,
            Height = 70,
            Margin = new Padding(20, 6, 20, 6),
            Font = new Font("Segoe UI", 9.5f, FontStyle.Bold)
        };
        muhB.Click += (_, _) => { secim = 2; dlg.Close(); };

        var vazgec = new PosButton
        {
            Text = "Vazgeç (Esc)",
            Renk = UiTema.GriButon,
            UstMetin = UiTema.Metin,
            Dock = DockStyle.Bottom,
            Height = 40,
            Margin = new Padding(20, 4, 20, 10)
        };
        vazgec.Click += (_, _) => dlg.Close();

        // Controls added later are docked first, so the title added last sits at the very top,
        // with the quick button under it and the detailed button under that. Reversing the order
        // would put the buttons above the title.
        dlg.Controls.Add(vazgec);
        dlg.Controls.Add(muhB);
        dlg.Controls.Add(cariB);
        dlg.Controls.Add(baslik);
        dlg.ShowDialog(this);
        return secim;
    }

    protected override void SilKaydi(FisKayit f)
    {
        // Vouchers shown under the deleted status cannot be deleted again. This check runs before
        // the authority check.
        if (SeciliDurum == KayitDurum.Silinen) { Bilgi("Bu kayıt zaten silinmiş."); return; }
        // Only users with TamYetki may delete. Others get a warning and nothing is changed.
        if (!Oturum.Yetki.TamYetki)
        {
            Mesaj.Goster(this, "Muhasebe fişi silme yetkiniz yok.", "CyvoDor", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        if (Mesaj.Goster(this, $"\"{f.FisNo}\" fişi silinsin mi?\n(Kayıt gizlenir, fiziksel silinmez.)", "CyvoDor",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        // The list is reloaded only after a successful delete. If the service throws, its message
        // is shown and the grid stays as it was.
        try { FisServis.FisSil(f); Yenile(); }
        catch (Exception ex) { Mesaj.Goster(this, "Silinemedi:\n" + ex.Message, "CyvoDor", MessageBoxButtons.OK, MessageBoxIcon.Error); }
    }

    protected override bool YazdirOzel()
    {
        // Returning false leaves printing to the base list print. Every path below returns true,
        // including read failures, so that base printing is skipped.
        if (SeciliKayitlar.Count != 1) return false; // 0 veya birden fazla → standart liste yazdırma
        var f = SeciliKayitlar[0];
        MuhasebeFisBaslik? tam;
        // The list row does not carry the voucher's lines, so the full voucher is read again by
        // its id.
        try { tam = MuhasebeFisServis.Getir(f.FisId); }
        catch (Exception ex) { Mesaj.Goster(this, "Fiş okunamadı:\n" + ex.Message, "CyvoDor", MessageBoxButtons.OK, MessageBoxIcon.Error); return true; }
        if (tam == null) { Mesaj.Goster(this, "Fiş bulunamadı.", "CyvoDor", MessageBoxButtons.OK, MessageBoxIcon.Warning); return true; }

        var likle = new ContextMenuStrip();
        // Each menu item captures the loaded voucher and calls BelgeBas with its own template key,
        // title and default-template factory.
        likle.Items.Add("Tahsilat Dekontu", null, (_, _) => BelgeBas(tam, "MuhFisTahsilatDekontu", "Tahsilat Dekontu",
            RaporSablon.VarsayilanTahsilatDekontu));
        likle.Items.Add("Tediye Dekontu", null, (_, _) => BelgeBas(tam, "MuhFisTediyeDekontu", "Tediye Dekontu",
            RaporSablon.VarsayilanTediyeDekontu));
        likle.Items.Add(new ToolStripSeparator());
        likle.Items.Add("Muhasebe Fişi", null, (_, _) => BelgeBas(tam, "MuhFisBelge", "Muhasebe Fişi",
            RaporSablon.VarsayilanMuhasebeFisiBelge));
        likle.Items.Add("Muhasebe Fişi Dövizli", null, (_, _) => BelgeBas(tam, "MuhFisBelgeDovizli", "Muhasebe Fişi (Dövizli)",
            RaporSablon.VarsayilanMuhasebeFisiDovizliBelge));
        // The menu opens at the current mouse position, converted to this form's coordinates.
        likle.Show(this, PointToClient(MousePosition));
        return true;
    }

    /// <summary>
    /// Builds a one-row header table and a detail table with one row per voucher line. It then
    /// passes both, with their field definitions, to BelgeYazdir together with the default-template
    /// factory.
    /// </summary>
    private void BelgeBas(MuhasebeFisBaslik f, string anahtar, string baslik,
        Func<RaporVeriKaynak, RaporSablon> varsayilanUretici)
    {
        var baslikTablosu = new DataTable { Columns =
        {
            { "FISNO", typeof(string) }, { "TARIH", typeof(DateTime) }, { "BELGENO", typeof(string) },
            { "ACIKLAMA", typeof(string) }, { "FISHESAP", typeof(string) },
            { "TOPLAMBORC", typeof(decimal) }, { "TOPLAMALACAK", typeof(decimal) }, { "TOPLAMTUTAR", typeof(decimal) },
            { "TUTARYAZIYLA", typeof(string) }
        }};
        // Borç 1000 and Alacak 1000 give a TOPLAMTUTAR of 1000. Unbalanced totals such as 1200 and
        // 1000 give 1200, since the larger total is both printed and spelled out in words.
        decimal toplamBorc = f.Satirlar.Sum(x => x.Borc), toplamAlacak = f.Satirlar.Sum(x => x.Alacak);
        var bRow = baslikTablosu.NewRow();
        bRow["FISNO"] = f.FisNo;
        bRow["TARIH"] = f.Tarih;
        bRow["BELGENO"] = f.BelgeNo;
        bRow["ACIKLAMA"] = f.Aciklama;
        // A null or non-positive FisHesapId leaves the field empty instead of joining an empty
        // code and name.
        bRow["FISHESAP"] = f.FisHesapId is > 0 ? f.FisHesapKodu + " — " + f.FisHesapAdi : "";
        bRow["TOPLAMBORC"] = toplamBorc;
        bRow["TOPLAMALACAK"] = toplamAlacak;
        bRow["TOPLAMTUTAR"] = Math.Max(toplamBorc, toplamAlacak);
        bRow["TUTARYAZIYLA"] = "Yalnız: " + SayiYaziyla.Tutar(Math.Max(toplamBorc, toplamAlacak), "Türk Lirası");
        baslikTablosu.Rows.Add(bRow);
        var baslikAlanlar = new List<RaporAlan>
        {
            new() { Ad = "FISNO", Baslik = "Fiş No" }, new() { Ad = "TARIH", Baslik = "Tarih", Fmt = "dd.MM.yyyy" },
            new() { Ad = "BELGENO", Baslik = "Belge No" }, new() { Ad = "ACIKLAMA", Baslik = "Açıklama" },
            new() { Ad = "FISHESAP", Baslik = "Fiş Hesabı" },
            new() { Ad = "TOPLAMBORC", Baslik = "Toplam Borç", Sayisal = true, Fmt = "N2" },
            new() { Ad = "TOPLAMALACAK", Baslik = "Toplam Alacak", Sayisal = true, Fmt = "N2" },
            new() { Ad = "TOPLAMTUTAR", Baslik = "Genel Toplam", Sayisal = true, Fmt = "N2" },
            new() { Ad = "TUTARYAZIYLA", Baslik = "Tutar Yazıyla" }
        };
        var detayTablosu = new DataTable();
        detayTablosu.Columns.Add("HESAP", typeof(string));
        detayTablosu.Columns.Add("ACIKLAMA2", typeof(string));
        detayTablosu.Columns.Add("DOVIZ", typeof(string));
        detayTablosu.Columns.Add("KUR", typeof(decimal));
        detayTablosu.Columns.Add("DBORC", typeof(decimal));
        detayTablosu.Columns.Add("DALACAK", typeof(decimal));
        detayTablosu.Columns.Add("BORC", typeof(decimal));
        detayTablosu.Columns.Add("ALACAK", typeof(decimal));
        detayTablosu.Columns.Add("TUTAR", typeof(decimal));
        foreach (var r in f.Satirlar)
        {
            // Only lines whose currency is not "TL", ignoring case, get foreign amounts, found by
            // dividing by Kur. For example, Borç 3400 at Kur 34 gives D.Borç 100, while TL lines
            // get 0.
            bool dovizli = !r.Doviz.Equals("TL", StringComparison.OrdinalIgnoreCase);
            // TUTAR takes Borç when it is positive and otherwise Alacak, so each line shows the
            // one side that carries its amount.
            detayTablosu.Rows.Add(r.HesapKodu + " — " + r.HesapAdi, r.Aciklama, r.Doviz, r.Kur,
                dovizli ? r.Borc / r.Kur : 0m, dovizli ? r.Alacak / r.Kur : 0m,
                r.Borc, r.Alacak, r.Borc > 0 ? r.Borc : r.Alacak);
        }
        var detayAlanlar = new List<RaporAlan>
        {
            new() { Ad = "HESAP", Baslik = "Hesap" }, new() { Ad = "ACIKLAMA2", Baslik = "Açıklama" },
            new() { Ad = "DOVIZ", Baslik = "Döviz" },
            new() { Ad = "KUR", Baslik = "Kur", Sayisal = true, Fmt = "N4" },
            new() { Ad = "DBORC", Baslik = "D.Borç", Sayisal = true, Fmt = "N2" },
            new() { Ad = "DALACAK", Baslik = "D.Alacak", Sayisal = true, Fmt = "N2" },
            new() { Ad = "BORC", Baslik = "Borç", Sayisal = true, Fmt = "N2" },
            new() { Ad = "ALACAK", Baslik = "Alacak", Sayisal = true, Fmt = "N2" },
            new() { Ad = "TUTAR", Baslik = "Tutar", Sayisal = true, Fmt = "N2" }
        };
        // BaslikSatir holds the single header row and Tablo holds the lines. Alanlar lists the
        // header fields first, followed by the detail fields.
        var kaynak = new RaporVeriKaynak
        {
            Anahtar = anahtar, Baslik = baslik, Tablo = detayTablosu, BaslikSatir = bRow,
            Alanlar = baslikAlanlar.Concat(detayAlanlar).ToList()
        };
        BelgeYazdir(kaynak, varsayilanUretici);
    }
}
