/*
 * Lists depot slip headers for the chosen tab and date range, applies the search text in memory,
 * and opens the slip card embedded inside this same window for adding, editing and copying. Tab
 * clicks and the two date pickers in the top filter bar update _islem, _t1 and _t2, and Getir
 * hands these to the service on the next Yenile. While a card is open, _acikKart points to it and
 * the header, toolbar, footer and filter bar are hidden. Closing the window first tries to close
 * that card. Deletion is soft and needs full authority, and printing one selected slip builds a
 * header row and a line table for a document template.
 */
using System.Data;
using ElmeMex.Masaustu.Common;
using ElmeMex.Masaustu.Rapor;
using ElmeMex.Masaustu.Satis;

namespace ElmeMex.Masaustu.Forms;

/// <summary>
/// Depo transfer fişleri (Fiş Görünümü) — evrak listesi.
/// Sekmeler: TRANSFER (depolar arası) / SAYIM (stok giriş-sayım).
/// Kart bu pencerenin içinde açılır.
/// </summary>
public sealed class DepoFisListForm : BaseListForm<DepoTransferBaslik>
{
    /// <summary>
    /// Current tab code, "TRANSFER" or "SAYIM"; it feeds the service query, new and copied cards,
    /// the export file name and the tab colours.
    /// </summary>
    private string _islem = "TRANSFER";
    // Taban form kurulurken süzgeç çubuğunu bu alanlarla kurar: değerler alan ilklendiricisinde verilir.
    private DateTime _t1 = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1), _t2 = DateTime.Today;
    /// <summary>
    /// These are assigned only when UstFiltreBar runs, which is why SekmeStili returns early on
    /// null.
    /// </summary>
    private PosButton _transferBtn = null!, _girisBtn = null!;
    /// <summary>
    /// Host for the embedded card; it stays hidden until KartGoster shows a card.
    /// </summary>
    private readonly Panel _kartYer;
    /// <summary>
    /// Non-null exactly while a card is open; the card's FormClosed handler clears it.
    /// </summary>
    private DepoTransferFisKartForm? _acikKart;
    /// <summary>
    /// Kept so UstAltSeritGoster can hide the filter bar along with the base panels; null until
    /// UstFiltreBar runs.
    /// </summary>
    private FlowLayoutPanel? _ustFiltreBar;

    public DepoFisListForm()
    {
        _t1 = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
        _t2 = DateTime.Today;
        // The panel is created here but only added to Controls in OnLoad, after the base form has
        // loaded.
        _kartYer = new Panel
        {
            Dock = DockStyle.Fill, Visible = false, BackColor = UiTema.Panel
        };
    }

    protected override string EkranBaslik => "Depo Fişleri";
    protected override string AramaIpucu => "Evrak no, depo veya açıklama ara…";

    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        // Kart paneli — kart içeride gömülü açılır (_acikKart).
        Controls.Add(_kartYer);
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // İçeride açık bir fiş kartı varsa, pencere kapanmadan önce onu kapat.
        if (_acikKart is { } kart)
        {
            // A card whose closing is cancelled is not disposed, because disposal happens only in
            // its FormClosed handler, so IsDisposed tells whether the close went through.
            kart.Close();
            if (!kart.IsDisposed)
            {
                e.Cancel = true; // kart kapanmadıysa pencere açık kalsın
                return;
            }
        }
        base.OnFormClosing(e);
    }

    protected override bool EkleVar => true;
    protected override bool DuzeltVar => true;
    protected override bool SilVar => true;

    protected override string LogKaynak => "DEPOFIS";
    protected override int LogKayitId(DepoTransferBaslik b) => b.DepoFisId;
    protected override (string, string)? GeriAlHedef => ("DEPOFIS", "DEPOFISID");

    // ┌── üst filtre barı ────────────────────────────
    protected override Control UstFiltreBar()
    {
        var bar = new FlowLayoutPanel
        {
            Dock = DockStyle.Top, AutoSize = true, BackColor = UiTema.Panel,
            Padding = new Padding(8, 6, 8, 2), WrapContents = false
        };
        _transferBtn = Sekme("Transfer Fişleri", "TRANSFER");
        _girisBtn = Sekme("Giriş Fişleri", "SAYIM");

        var l1 = Etiket("Tarih:");
        // The pickers write back only the date part, and the list is not reloaded until Listele or
        // a tab switch calls Yenile.
        var d1 = Picker(_t1); d1.ValueChanged += (_, _) => _t1 = d1.Value.Date;
        var l2 = Etiket("—");
        var d2 = Picker(_t2); d2.ValueChanged += (_, _) => _t2 = d2.Value.Date;

        var btn = new PosButton
        {
            Text = "Listele", Renk = Color.FromArgb(37, 99, 235),
            RenkAlt = Color.FromArgb(29, 78, 216), UstMetin = Color.White,
            Size = new Size(96, 34), Margin = new Padding(10, 2, 0, 2)
        };
        btn.Click += (_, _) => Yenile();

        bar.Controls.Add(_transferBtn);
        bar.Controls.Add(_girisBtn);
        bar.Controls.Add(l1);
        bar.Controls.Add(d1);
        bar.Controls.Add(l2);
        bar.Controls.Add(d2);
        bar.Controls.Add(btn);
        // Paints the starting tab state: with _islem "TRANSFER", the transfer button gets success
        // colours and the entry button gets grey.
        TurStilleri();
        _ustFiltreBar = bar;
        return bar;
    }

    private PosButton Sekme(string ad, string islem)
    {
        var s = new PosButton
        {
            Text = ad, Size = new Size(150, 34),
            Margin = new Padding(0, 2, 8, 2)
        };
        s.Click += (_, _) =>
        {
            // Clicking the tab that is already active does nothing, so no reload happens.
            if (_islem == islem) return;
            _islem = islem;
            TurStilleri();
            Yenile();
        };
        return s;
    }

    private void TurStilleri()
    {
        SekmeStili(_transferBtn, _islem == "TRANSFER");
        SekmeStili(_girisBtn, _islem == "SAYIM");
    }

    private static Label Etiket(string t) => new()
    {
        Text = t, AutoSize = true, ForeColor = UiTema.Metin,
        Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
        Margin = new Padding(8, 10, 4, 0)
    };

    private static DateTimePicker Picker(DateTime v) => new()
    {
        Format = DateTimePickerFormat.Short, Value = v, Width = 120,
        Font = new Font("Segoe UI", 10f),
        Margin = new Padding(0, 5, 0, 0)
    };

    // ┌── liste ──────────────────────────────────────
    protected override void KolonlariKur()
    {
        // The column order here must match the nine values returned by SatirDegerleri.
        Kol("tarih", "Tarih", 9, DataGridViewContentAlignment.MiddleCenter);
        Kol("csube", "Çıkış Şubesi", 15, DataGridViewContentAlignment.MiddleLeft);
        Kol("cdepo", "Çıkış Deposu", 15, DataGridViewContentAlignment.MiddleLeft);
        Kol("gsube", "Giriş Şubesi", 15, DataGridViewContentAlignment.MiddleLeft);
        Kol("gdepo", "Giriş Deposu", 15, DataGridViewContentAlignment.MiddleLeft);
        Kol("eno", "Evrak No", 10, DataGridViewContentAlignment.MiddleLeft);
        Kol("tadet", "Toplam Adet", 9, DataGridViewContentAlignment.MiddleRight, "N2");
        Kol("ttutar", "Toplam Tutar", 10, DataGridViewContentAlignment.MiddleRight, "N2");
        Kol("aciklama", "Açıklama", 14, DataGridViewContentAlignment.MiddleLeft);
    }

    protected override IEnumerable<DepoTransferBaslik> Getir(GridSorgu sorgu)
    {
        // Status, date range and tab filter on the service side; the search text is applied below
        // in memory.
        var liste = DepoTransferFisServis.Listele(sorgu.Durum, _t1, _t2, _islem);
        var q = sorgu.Arama.Trim();
        // A blank or whitespace-only search returns the list unchanged; otherwise a slip matches
        // if evrak no, description or either depot name contains the text, ignoring case, e.g.
        // "ana" matches a source depot named "Ana Depo".
        return q.Length == 0
            ? liste
            : liste.Where(b => b.Eno.Contains(q, StringComparison.OrdinalIgnoreCase)
                || b.Aciklama.Contains(q, StringComparison.OrdinalIgnoreCase)
                || b.CDepoAdi.Contains(q, StringComparison.OrdinalIgnoreCase)
                || b.GDepoAdi.Contains(q, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The date is turned into text here, while quantity and amount stay decimal so the N2 column
    /// format applies.
    /// </summary>
    protected override object?[] SatirDegerleri(DepoTransferBaslik b) => new object?[]
    {
        b.Tarih.ToString("dd.MM.yyyy"), b.CSubeAdi, b.CDepoAdi,
        b.GSubeAdi, b.GDepoAdi, b.Eno, b.TAdet, b.TTutar, b.Aciklama
    };

    protected override string OzetMetni(IReadOnlyList<DepoTransferBaslik> k)
        => $"{k.Count} fiş · toplam {k.Sum(b => b.TTutar):N2}";

    protected override string DosyaAdi()
        => _islem == "TRANSFER" ? "TransferFisleri" : "GirisFisleri";

    // ┌── kart (pencere içinde gömülü) ──────────────
    protected override void YeniEkle()
        => KartGoster(new DepoTransferFisKartForm(null, _islem, null));

    protected override void Duzenle(DepoTransferBaslik b)
        => KartGoster(new DepoTransferFisKartForm(b, _islem, null));

    protected override bool CogaltVar => true;
    protected override void Cogalt(DepoTransferBaslik b)
        => KartGoster(new DepoTransferFisKartForm(null, _islem, b));

    private void KartGoster(DepoTransferFisKartForm f)
    {
        // Kart bu pencerenin içindeki gövdeyi doldurur.
        f.WindowState = FormWindowState.Normal;
        // TopLevel must be false before a Form can be added to another control's Controls
        // collection.
        f.TopLevel = false;
        f.FormBorderStyle = FormBorderStyle.None;
        // Clearing the minimum size lets Dock Fill shrink the card to the panel size.
        f.MinimumSize = Size.Empty;
        f.Dock = DockStyle.Fill;
        f.FormClosed += (_, _) =>
        {
            // DialogResult is read before disposal, and only OK triggers a reload of the list.
            var kaydedildi = f.DialogResult == DialogResult.OK;
            _acikKart = null;
            _kartYer.Controls.Remove(f);
            f.Dispose();
            // When the card closes because the whole window is closing, the window may already be
            // disposed, so the UI updates are skipped.
            if (!IsDisposed)
            {
                _kartYer.Visible = false;
                UstAltSeritGoster(true);
                if (kaydedildi) Yenile();
            }
        };
        // The card is recorded and the strips are hidden before the panel is shown and brought
        // above the list, and the card is made visible last.
        _acikKart = f;
        UstAltSeritGoster(false);
        _kartYer.Controls.Add(f);
        _kartYer.Visible = true;
        _kartYer.BringToFront();
        f.Visible = true;
    }

    /// <summary>Fiş kartı açıkken liste filtre/toolbar/footer'ı
    /// gizlenir — kart gövde alanının tamamını kaplar.</summary>
    private void UstAltSeritGoster(bool goster)
    {
        BaslikPaneli.Visible = goster;
        AracCubuguPaneli.Visible = goster;
        AltBarPaneli.Visible = goster;
        if (_ustFiltreBar is not null) _ustFiltreBar.Visible = goster;
    }

    protected override void SilKaydi(DepoTransferBaslik b)
    {
        // In the deleted-records view, a record is not deleted a second time.
        if (SeciliDurum == KayitDurum.Silinen) { Bilgi("Bu kayıt zaten silinmiş."); return; }
        if (!Auth.Oturum.Yetki.TamYetki)
        {
            Mesaj.Goster(this, "Depo fişi silme yetkiniz yok.", "CyvoDor", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        // Fallback label used when the evrak no is empty, e.g. id 42 gives "ID:42"; the same label
        // is passed to the service.
        var ad = b.Eno.Length > 0 ? b.Eno : $"ID:{b.DepoFisId}";
        // A stock-entry slip names only its target depot, while a transfer slip names source →
        // target.
        var tip = b.Islem == "SAYIM" ? $"(" + b.GDepoAdi + ") stok giriş fişi" : $"({b.CDepoAdi} → {b.GDepoAdi}) transfer fişi";
        if (Mesaj.Goster(this, $"“{ad}” {tip} silinsin mi?\n(Kayıt gizlenir, fiziksel silinmez.)",
            "CyvoDor", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        // The list reloads only after a successful delete; any exception shows its message and
        // leaves the list as it was.
        try { DepoTransferFisServis.Sil(b.DepoFisId, ad); Yenile(); }
        catch (Exception ex) { Mesaj.Goster(this, "Silinemedi:\n" + ex.Message, "CyvoDor", MessageBoxButtons.OK, MessageBoxIcon.Error); }
    }

    // ┌── yazdırma: tek kayıt → Fiş Belgesi ─────────
    protected override bool YazdirOzel()
    {
        // With zero or several selected records this returns false, meaning the override does not
        // handle the print.
        if (SeciliKayitlar.Count != 1) return false;
        var b = SeciliKayitlar[0];
        List<DepoTransferKalem> kalemler;
        try { kalemler = DepoTransferFisServis.Satirlar(b.DepoFisId); }
        catch (Exception ex)
        {
            Mesaj.Goster(this, "Fiş satırları okunamadı:\n" + ex.Message, "CyvoDor", MessageBoxButtons.OK, MessageBoxIcon.Error);
            // True is returned even when the lines cannot be read, so the failure counts as
            // handled once the error is shown.
            return true;
        }
        // One-row header table; only its row r is passed on as BaslikSatir, with the same ENO
        // fallback as deletion.
        var hT = new DataTable { Columns =
        {
            { "ENO", typeof(string) }, { "TARIH", typeof(DateTime) },
            { "CSUBE", typeof(string) }, { "CDEPO", typeof(string) },
            { "GSUBE", typeof(string) }, { "GDEPO", typeof(string) },
            { "ACIKLAMA", typeof(string) },
            { "TADET", typeof(decimal) }, { "TTUTAR", typeof(decimal) }
        } };
        var r = hT.NewRow();
        r["ENO"] = b.Eno.Length > 0 ? b.Eno : $"ID:{b.DepoFisId}";
        r["TARIH"] = b.Tarih;
        r["CSUBE"] = b.CSubeAdi; r["CDEPO"] = b.CDepoAdi;
        r["GSUBE"] = b.GSubeAdi; r["GDEPO"] = b.GDepoAdi;
        r["ACIKLAMA"] = b.Aciklama;
        r["TADET"] = b.TAdet; r["TTUTAR"] = b.TTutar;
        hT.Rows.Add(r);
        var hA = new List<RaporAlan>
        {
            new() { Ad = "ENO", Baslik = "Evrak No" },
            new() { Ad = "TARIH", Baslik = "Tarih", Fmt = "dd.MM.yyyy" },
            new() { Ad = "CSUBE", Baslik = "Çıkış Şube" },
            new() { Ad = "CDEPO", Baslik = "Çıkış Depo" },
            new() { Ad = "GSUBE", Baslik = "Giriş Şube" },
            new() { Ad = "GDEPO", Baslik = "Giriş Depo" },
            new() { Ad = "ACIKLAMA", Baslik = "Açıklama" },
            new() { Ad = "TADET", Baslik = "Toplam Adet", Sayisal = true, Fmt = "N2" },
            new() { Ad = "TTUTAR", Baslik = "Toplam Tutar", Sayisal = true, Fmt = "N2" }
        };
        var dT = new DataTable();
        dT.Columns.Add("STOKADI", typeof(string));
        dT.Columns.Add("BARKOD", typeof(string));
        dT.Columns.Add("MIKTAR", typeof(decimal));
        dT.Columns.Add("BIRIM", typeof(string));
        dT.Columns.Add("FIYAT", typeof(decimal));
        dT.Columns.Add("TUTAR", typeof(decimal));
        // One detail row per line item, in service order; the values follow the column order added
        // above.
        foreach (var k in kalemler)
            dT.Rows.Add(k.StokAdi, k.Barkod, k.Miktar, k.Birim, k.BirimFiyat, k.Toplam);
        var dA = new List<RaporAlan>
        {
            new() { Ad = "STOKADI", Baslik = "Ürün" },
            new() { Ad = "BARKOD", Baslik = "Barkod" },
            new() { Ad = "MIKTAR", Baslik = "Miktar", Sayisal = true, Fmt = "N2" },
            new() { Ad = "BIRIM", Baslik = "Birim" },
            new() { Ad = "FIYAT", Baslik = "Birim Fiyat", Sayisal = true, Fmt = "N2" },
            new() { Ad = "TUTAR", Baslik = "Toplam", Sayisal = true, Fmt = "N2" }
        };
        // Header fields come first, then detail fields, so the template can refer to both kinds by
        // name from a single list.
        var kaynak = new RaporVeriKaynak
        {
            Anahtar = "DepoFisBelge", Baslik = "Depo Fişi", Tablo = dT, BaslikSatir = r,
            Alanlar = hA.Concat(dA).ToList()
        };
        BelgeYazdir(kaynak, RaporSablon.VarsayilanDepoFisBelge);
        return true;
    }

    internal static void SekmeStili(PosButton b, bool aktif)
    {
        if (b is null) return;
        // The active tab uses the success colours, and the inactive tab uses grey for both the
        // main and lower colour.
        b.Renk = aktif ? UiTema.Basari : UiTema.GriButon;
        b.RenkAlt = aktif ? UiTema.BasariKoyu : UiTema.GriButon;
        b.UstMetin = aktif ? Color.White : UiTema.Metin;
        // Invalidate requests a repaint so the new colours are drawn.
        b.Invalidate();
    }
}
