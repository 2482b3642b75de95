/*
 * Lists invoice headers in a grid and runs e-invoice and accounting actions on the selected rows.
 * The grid is filtered by a sales/purchase/all type tab, a date range, an e-document tab and a
 * free-text search. The top bar's buttons and pickers set the filter fields _satis, _t1, _t2 and
 * _ebelge, and Getir reads them on every reload. Getir also rebuilds the id-to-name dictionaries
 * that SatirDegerleri uses for the branch, warehouse, project, cost-centre and status columns.
 * Adding, editing or copying opens a FaturaKartForm embedded in _kartYer rather than a separate
 * window, and the surrounding bands stay hidden until it closes; _acikKart tracks that card so
 * form closing and the Escape key defer to it.
 */
using ElmeMex.Masaustu.Common;
using ElmeMex.Masaustu.Auth;
using ElmeMex.Masaustu.Efatura;
using ElmeMex.Masaustu.Rapor;
using ElmeMex.Masaustu.Satis;

namespace ElmeMex.Masaustu.Forms;

/// <summary>Fatura liste — satış/alış sekmeleri, tablo ve arama.</summary>
public sealed class FaturaListForm : BaseListForm<FaturaBaslik>
{
    /// <summary>Tür filtresi: true=satış, false=alış, null=tümü; tarih aralığı ayın başından bugüne.</summary>
    private bool? _satis = true;
    /// <summary>
    /// _t1 starts at the first day of the current month and _t2 at today, so on the 17th the range
    /// is the 1st to the 17th. The picker handlers store only .Date, which keeps the time part at
    /// midnight.
    /// </summary>
    private DateTime _t1 = new(DateTime.Today.Year, DateTime.Today.Month, 1), _t2 = DateTime.Today;
    /// <summary>
    /// These id-to-name lookups are rebuilt on every Getir call and read by SatirDegerleri. A
    /// lookup that fails to load is replaced with an empty dictionary, so its column shows blanks
    /// and the list still fills.
    /// </summary>
    private Dictionary<int, string> _subeAdlari = new(), _depoAdlari = new(), _muhGrupAdlari = new(),
        _efDurumAdlari = new(), _edevletDurumAdlari = new();
    /// <summary>
    /// The type tab buttons are created in UstFiltreBar and stay null until then, which is why
    /// SekmeRengi ignores a null button.
    /// </summary>
    private PosButton _satisBtn = null!, _alisBtn = null!, _tumBtn = null!;
    /// <summary>e-belge filtresi: 0=Tümü, 1=Gönderilen,
    /// 2=Gönderilmeyi Bekleyen (<see cref="EfaturaTopluGonder"/>in hedefi).</summary>
    private int _ebelge;
    /// <summary>
    /// The e-document tab buttons map to _ebelge values 0, 1 and 2 and are also created in
    /// UstFiltreBar.
    /// </summary>
    private PosButton _ebTumBtn = null!, _ebGonderilenBtn = null!, _ebBekleyenBtn = null!;

    /// <summary>Fatura kartını form gövdesinde gösteren dolgu kap; kart kapanınca gizlenir.</summary>
    private readonly System.Windows.Forms.Panel _kartYer = new()
    {
        Dock = System.Windows.Forms.DockStyle.Fill, Visible = false, BackColor = UiTema.Panel,
    };

    /// <summary>
    /// Holds the embedded card while it is shown, otherwise null. KartGoster sets it and the card's
    /// FormClosed handler clears it. While it is non-null, OnFormClosing and OnKeyDown defer to the
    /// card.
    /// </summary>
    private FaturaKartForm? _acikKart;

    /// <summary>Üst filtre çubuğu — kart açıkken diğer bantlarla birlikte gizlenir.</summary>
    private System.Windows.Forms.FlowLayoutPanel? _ustFiltreBar;

    /// <summary>Kart kabı, base.OnLoad sonrası forma eklenir.</summary>
    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        // _kartYer is added after the base has loaded. KartGoster calls BringToFront on it
        // whenever a card is shown.
        Controls.Add(_kartYer);
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Açık kart önce kapatılır; kart kapanmayı reddederse form da kapanmaz.
        if (_acikKart is { } acikKart)
        {
            // Close runs the card's own closing logic. If the card completes the close, its
            // FormClosed handler from KartGoster disposes it and clears _acikKart. If the card
            // cancels, it stays undisposed, so IsDisposed tells a refused close from a completed
            // one.
            acikKart.Close();
            if (!acikKart.IsDisposed)
            {
                // Cancelling keeps the list open together with the card that refused to close.
                e.Cancel = true;
                return;
            }
        }

        base.OnFormClosing(e);
    }

    protected override string EkranBaslik => "Fatura İşlemleri";
    protected override string AramaIpucu => "Fatura no, ünvan veya açıklama ara…";
    protected override bool DurumSekmeleriVar => true;
    protected override bool EkleVar => true;
    protected override bool DuzeltVar => true;
    protected override bool SilVar => true;
    protected override string LogKaynak => "FATURA";
    /// <summary>
    /// Log entries written under LogKaynak are keyed by the invoice's FatId.
    /// </summary>
    protected override int LogKayitId(FaturaBaslik f) => f.FatId;

    protected override (string, string)? GeriAlHedef => ("FATURA", "FATID");

    private void EfaturaOnizle()
    {
        // Incoming invoices that have an EFatNo are previewed from the received document found by
        // UUID. Every other invoice is previewed as outgoing by FatId, and that includes an
        // incoming invoice with an empty EFatNo.
        var s = SeciliKayit;
        if (s is null) { Mesaj.Goster(this, "Önce bir fatura seçin.", "CyvoDor", icon: System.Windows.Forms.MessageBoxIcon.Information); return; }
        try
        {
            // The finally block resets the wait cursor, so it also clears on the early return and
            // when an exception is caught.
            UseWaitCursor = true;
            var gelen = EfaturaServis.GelenMi(s.FatId);
            // UuidGetir is called only when both conditions hold. Otherwise uuid stays null and
            // the outgoing preview path is taken.
            var uuid = gelen && s.EFatNo.Length > 0 ? EfaturaServis.UuidGetir(s.FatId) : null;
            if (gelen && s.EFatNo.Length > 0 && uuid is null)
            {
                Mesaj.Goster(this, "Bu alış faturasının e-fatura kaydı bulunamadı (UUID yok).", "CyvoDor", icon: System.Windows.Forms.MessageBoxIcon.Warning);
                return;
            }
            var g = uuid is not null ? EfaturaGoruntuServis.GelenFaturaOnizle(uuid) : EfaturaGoruntuServis.GidenFaturaOnizle(s.FatId);
            // The preview form is shown modally and disposed when the dialog closes.
            using var f = new EfaturaGoruntuForm(g);
            f.ShowDialog(this);
        }
        catch (Exception ex) { Mesaj.Goster(this, "Önizlenemedi:\n" + ex.Message, "CyvoDor", icon: System.Windows.Forms.MessageBoxIcon.Error); }
        finally { UseWaitCursor = false; }
    }

    private void EfaturaTopluGonder()
    {
        // Only selected invoices whose EBelgeGonderildi is false are targeted, so already-sent
        // rows in a mixed selection are skipped; for example, selecting 5 where 2 were sent
        // targets 3. EfaturaTopluGonderForm does the actual sending and shows progress.
        var hedef = SeciliKayitlar.Where(f => !f.EBelgeGonderildi).ToList();
        if (hedef.Count == 0)
        {
            Mesaj.Goster(this, "Önce göndermek için (henüz gönderilmemiş) bir veya daha çok fatura seçin.", "CyvoDor", icon: System.Windows.Forms.MessageBoxIcon.Information);
            return;
        }
        // TestModuAcik is read once here and only chooses the wording of the confirmation.
        var test = EfaturaServis.TestModuAcik;
        // Any answer other than Yes, including closing the box, aborts before anything is sent.
        if (Mesaj.Goster(this, test
                ? $"{hedef.Count} fatura test modunda İzibiz TEST portalına gönderilecek (GİB'e gitmez, veritabanına yazılmaz). Devam edilsin mi?"
                : $"{hedef.Count} fatura GERÇEK GİB'e e-fatura/e-arşiv olarak gönderilecek. Bu işlem geri alınamaz. Devam edilsin mi?",
            "CyvoDor", Mesaj.Butonlar.EvetHayir, System.Windows.Forms.MessageBoxIcon.Warning) != System.Windows.Forms.DialogResult.Yes)
            return;
        using var ilerleme = new EfaturaTopluGonderForm(hedef);
        ilerleme.ShowDialog(this);
        // The list is reloaded after the progress dialog closes, whatever the outcome, so sent
        // invoices can leave the pending tab.
        Yenile();
    }

    /// <summary>Seçili (numarasız) faturalara <b>resmi e-fatura / e-arşiv numarası</b> verir.
    /// Faturalar gönderilmez; numara verilenler "Gönderilmeyi Bekleyen" filtresinde görünür.
    /// Numaralar fatura tarihi (eşitse FATID) sırasıyla verilir; birden çok faturada bir
    /// hata olursa kalanlara dokunulmaz.</summary>
    private void EfaturaNoVer()
    {
        // Only invoices without an EFatNo are numbered, sorted by Tarih and then FatId. For
        // example, invoices dated the 5th with FatId 40, the 3rd, and the 5th with FatId 12 are
        // numbered in the order: the 3rd, then FatId 12, then FatId 40.
        var yok = SeciliKayitlar.Where(f => f.EFatNo.Length == 0).OrderBy(f => f.Tarih).ThenBy(f => f.FatId).ToList();
        if (yok.Count == 0)
        {
            Mesaj.Goster(this, "Önce numara verilecek (henüz e-fatura numarası olmayan) bir veya daha çok fatura seçin.", "CyvoDor", icon: System.Windows.Forms.MessageBoxIcon.Information);
            return;
        }
        if (Mesaj.Goster(this,
                $"{yok.Count} faturaya resmi e-Fatura / e-Arşiv numarası verilecek (fatura tarihi sırasıyla).\n\n" +
                "• Numara GİB sırasından ayrılır ve faturanın Fatura No'su olur — geri alınamaz.\n" +
                "• Faturalar GÖNDERİLMEZ; \"Gönderilmeyi Bekleyen\" sekmesinde görünür, sonra " +
                "\"E-Fatura Gönder\" ile aynı numarayla gönderilir.\n" +
                "• Numara verdikten sonra fatura tarihini başka yıla ya da alıcı VKN'sini değiştirmeyin.\n\nDevam edilsin mi?",
                "CyvoDor", Mesaj.Butonlar.EvetHayir, System.Windows.Forms.MessageBoxIcon.Warning)
            != System.Windows.Forms.DialogResult.Yes)
            return;

        // sonuclar gets one line per processed invoice, plus a closing note when the loop stops
        // early.
        var sonuclar = new List<string>();
        int basarili = 0;
        UseWaitCursor = true;
        try
        {
            foreach (var f in yok)
            {
                // The label falls back to ID:FatId when the invoice has no FatNo, the same text
                // the grid's Fatura No column shows.
                var etiket = f.FatNo.Length > 0 ? f.FatNo : $"ID:{f.FatId}";
                try
                {
                    // NoVer returns the assigned number and a type code. A code of 1 is reported
                    // as E-Fatura and any other value as E-Arşiv.
                    var (efFatNo, efFatTip) = EfaturaServis.NoVer(f.FatId);
                    sonuclar.Add($"{etiket} → {efFatNo} (E-{(efFatTip == 1 ? "Fatura" : "Arşiv")})");
                    basarili++;
                }
                catch (Exception ex)
                {
                    sonuclar.Add(etiket + ": HATA — " + ex.Message);
                    // Ardışık numara gerektiriyor — ortada atlamak tarih sırasını bozar
                    if (yok.Count > 1)
                    {
                        // The break applies only when more than one invoice was queued, because
                        // with a single invoice the loop ends anyway. The failed invoice and all
                        // later ones in date order get no number.
                        sonuclar.Add("Kalan faturalara numara verilmedi (tarih sırası bozulmasın diye).");
                        break;
                    }
                }
            }
        }
        finally { UseWaitCursor = false; }

        // The header counts every queued invoice, but only the first 25 result lines are listed;
        // 40 invoices numbered without error show 40/40 above 25 lines. The warning icon appears
        // whenever any invoice failed or was skipped.
        Mesaj.Goster(this, $"{basarili}/{yok.Count} faturaya numara verildi.\n\n" + string.Join("\n", sonuclar.Take(25)),
            "CyvoDor", icon: basarili == yok.Count ? System.Windows.Forms.MessageBoxIcon.Information : System.Windows.Forms.MessageBoxIcon.Warning);
        // The list is reloaded so newly numbered invoices appear under the pending e-document tab.
        Yenile();
    }

    private void TopluMuhasebelestir()
    {
        // Every selected invoice, whether sent or not, goes to FaturaMuhasebeServis in a single
        // call. The service returns a result per invoice, and this method only summarises those
        // results.
        var secili = SeciliKayitlar;
        if (secili.Count == 0)
        {
            Mesaj.Goster(this, "Önce muhasebeleştirmek için bir veya daha çok fatura seçin.", "CyvoDor", icon: System.Windows.Forms.MessageBoxIcon.Information);
            return;
        }

        if (Mesaj.Goster(this, $"{secili.Count} fatura için gerçek Muhasebe Fişi (Mahsup) oluşturulacak. Bu işlem geri alınamaz. Devam edilsin mi?", "CyvoDor", Mesaj.Butonlar.EvetHayir, System.Windows.Forms.MessageBoxIcon.Warning) != System.Windows.Forms.DialogResult.Yes)
            return;

        UseWaitCursor = true;
        List<FaturaMuhasebeServis.FaturaMuhasebeSonuc> sonuclar;
        try
        {
            // The ids are passed in the order SeciliKayitlar returns the selected rows.
            sonuclar = FaturaMuhasebeServis.TopluMuhasebelestir(secili.Select(f => f.FatId).ToList());
        }
        finally { UseWaitCursor = false; }

        // The success count and the denominator come from the returned results, not from the
        // selection count.
        int basarili = sonuclar.Count(s => s.Basarili);
        var atlanan = sonuclar.Where(s => !s.Basarili).ToList();

        string mesaj = $"{basarili}/{sonuclar.Count} fatura muhasebeleşti.";
        if (atlanan.Count > 0)
        {
            // At most 20 skipped entries are listed, each labelled by FatNo or by FATID when the
            // number is empty. With 23 skipped, 20 lines appear followed by a note about 3 more.
            mesaj += "\n\nAtlananlar:\n" + string.Join("\n", atlanan.Take(20).Select(s => $"{(s.FatNo.Length > 0 ? s.FatNo : "FATID " + s.FatId)}: {s.Mesaj}"));
            if (atlanan.Count > 20) mesaj += $"\n… ve {atlanan.Count - 20} tane daha.";
        }

        // The icon is Information only when no result failed.
        Mesaj.Goster(this, mesaj, "CyvoDor", icon: atlanan.Count == 0 ? System.Windows.Forms.MessageBoxIcon.Information : System.Windows.Forms.MessageBoxIcon.Warning);
        Yenile();
    }

    /// <summary>Satış/alış/tümü sekmeleri, tarih aralığı, e-fatura işlemleri ve e-belge filtreleri.</summary>
    protected override Control? UstFiltreBar()
    {
        // WrapContents lets buttons move to further rows in a narrow window. The flow break set
        // after muhasebelestirBtn always starts the e-document tabs on a new row.
        var bar = new System.Windows.Forms.FlowLayoutPanel
        {
            Dock = System.Windows.Forms.DockStyle.Top, AutoSize = true, BackColor = UiTema.Panel,
            Padding = new System.Windows.Forms.Padding(8, 6, 8, 2), WrapContents = true,
        };
        // Each type tab carries the _satis value it selects: true, false or null for all.
        _satisBtn = Sekme("SATIŞ Faturaları", true);
        _alisBtn = Sekme("ALIŞ Faturaları", false);
        _tumBtn = Sekme("TÜMÜ", null);
        // Each e-document tab carries its _ebelge value and a width that fits its label.
        _ebTumBtn = EbSekme("E-Belge: Tümü", 0, 130);
        _ebGonderilenBtn = EbSekme("Gönderilen", 1, 110);
        _ebBekleyenBtn = EbSekme("Gönderilmeyi Bekleyen", 2, 180);
        var l1 = Etiket("Tarih:");
        var d1 = Picker(_t1);
        // Picker changes only update the fields. The list reloads when Listele is clicked, not on
        // each date change.
        d1.ValueChanged += (_, _) => _t1 = d1.Value.Date;
        var l2 = Etiket("—");
        var d2 = Picker(_t2);
        d2.ValueChanged += (_, _) => _t2 = d2.Value.Date;
        var btn = new PosButton { Text = "Listele", Renk = System.Drawing.Color.FromArgb(37, 99, 235), RenkAlt = System.Drawing.Color.FromArgb(29, 78, 216), Size = new System.Drawing.Size(96, 34), Margin = new System.Windows.Forms.Padding(10, 2, 0, 2) };
        btn.Click += (_, _) => Yenile();
        var gelenEfat = new PosButton { Text = "Gelen E-Fatura…", Renk = System.Drawing.Color.FromArgb(124, 58, 237), RenkAlt = System.Drawing.Color.FromArgb(109, 40, 217), UstMetin = System.Drawing.Color.White, Size = new System.Drawing.Size(150, 34), Margin = new System.Windows.Forms.Padding(16, 2, 0, 2), Font = new System.Drawing.Font("Segoe UI", 9f, System.Drawing.FontStyle.Bold) };
        gelenEfat.Click += (_, _) =>
        {
            // The incoming e-invoice list opens modally and is disposed on close. This list is not
            // reloaded afterwards.
            using var f = new EfaturaGelenListForm();
            f.ShowDialog(this);
        };
        var onizleBtn = new PosButton { Text = "E-Fatura Önizle", Renk = System.Drawing.Color.FromArgb(71, 85, 105), RenkAlt = System.Drawing.Color.FromArgb(51, 65, 85), UstMetin = System.Drawing.Color.White, Size = new System.Drawing.Size(150, 34), Margin = new System.Windows.Forms.Padding(8, 2, 0, 2), Font = new System.Drawing.Font("Segoe UI", 9f, System.Drawing.FontStyle.Bold) };
        onizleBtn.Click += (_, _) => EfaturaOnizle();
        var btnEfatGonder = new PosButton { Text = "E-Fatura Gönder", Renk = UiTema.Basari, RenkAlt = UiTema.BasariKoyu, UstMetin = System.Drawing.Color.White, Size = new System.Drawing.Size(150, 34), Margin = new System.Windows.Forms.Padding(8, 2, 0, 2), Font = new System.Drawing.Font("Segoe UI", 9f, System.Drawing.FontStyle.Bold) };
        btnEfatGonder.Click += (_, _) => EfaturaTopluGonder();
        // No Ver: önce toplu no verilir, sonra Gönderilmeyi Bekleyen'den seçilip gönderilir
        var btnEfatNoVer = new PosButton { Text = "E-Fatura No Ver", Renk = System.Drawing.Color.FromArgb(13, 148, 136), RenkAlt = System.Drawing.Color.FromArgb(15, 118, 110), UstMetin = System.Drawing.Color.White, Size = new System.Drawing.Size(150, 34), Margin = new System.Windows.Forms.Padding(8, 2, 0, 2), Font = new System.Drawing.Font("Segoe UI", 9f, System.Drawing.FontStyle.Bold) };
        btnEfatNoVer.Click += (_, _) => EfaturaNoVer();
        var muhasebelestirBtn = new PosButton { Text = "Muhasebeleştir", Renk = System.Drawing.Color.FromArgb(217, 119, 6), RenkAlt = System.Drawing.Color.FromArgb(180, 83, 9), UstMetin = System.Drawing.Color.White, Size = new System.Drawing.Size(150, 34), Margin = new System.Windows.Forms.Padding(16, 2, 0, 2), Font = new System.Drawing.Font("Segoe UI", 9f, System.Drawing.FontStyle.Bold) };
        muhasebelestirBtn.Click += (_, _) => TopluMuhasebelestir();
        bar.Controls.Add(_satisBtn);
        bar.Controls.Add(_alisBtn);
        bar.Controls.Add(_tumBtn);
        bar.Controls.Add(l1);
        bar.Controls.Add(d1);
        bar.Controls.Add(l2);
        bar.Controls.Add(d2);
        bar.Controls.Add(btn);
        bar.Controls.Add(gelenEfat);
        bar.Controls.Add(onizleBtn);
        bar.Controls.Add(btnEfatNoVer);
        bar.Controls.Add(btnEfatGonder);
        bar.Controls.Add(muhasebelestirBtn);
        bar.SetFlowBreak(muhasebelestirBtn, true);   // e-belge filtreleri ayrı satır
        bar.Controls.Add(_ebTumBtn);
        bar.Controls.Add(_ebGonderilenBtn);
        bar.Controls.Add(_ebBekleyenBtn);
        // Colours the tabs for the starting _satis and _ebelge values now that the buttons exist.
        TurStilleri();
        // Kept so that UstAltSeritGoster can hide this bar with the other bands while a card is
        // open.
        _ustFiltreBar = bar;
        return bar;
    }

    private PosButton Sekme(string ad, bool? satis)
    {
        var b = new PosButton { Text = ad, Size = new System.Drawing.Size(150, 34), Margin = new System.Windows.Forms.Padding(0, 2, 8, 2) };
        b.Click += (_, _) =>
        {
            // Clicking the tab that is already active does nothing, which avoids a redundant
            // reload.
            if (_satis == satis) return;
            // The field is set before restyling and reloading, because TurStilleri and Getir both
            // read _satis.
            _satis = satis;
            TurStilleri();
            Yenile();
        };
        return b;
    }

    private PosButton EbSekme(string ad, int deger, int w)
    {
        var b = new PosButton { Text = ad, Size = new System.Drawing.Size(w, 30), Margin = new System.Windows.Forms.Padding(0, 2, 8, 2), Font = new System.Drawing.Font("Segoe UI", 9f, System.Drawing.FontStyle.Bold) };
        b.Click += (_, _) =>
        {
            // As with the type tabs, a click on the active tab is ignored, and _ebelge is set
            // before TurStilleri and Yenile read it.
            if (_ebelge == deger) return;
            _ebelge = deger;
            TurStilleri();
            Yenile();
        };
        return b;
    }

    private void TurStilleri()
    {
        // Exactly one button in each group is active: the type tab that equals _satis and the
        // e-document tab that equals _ebelge. Type tabs use the default green, the pending tab
        // amber, and the other e-document tabs blue.
        SekmeRengi(_satisBtn, _satis == true);
        SekmeRengi(_alisBtn, _satis == false);
        SekmeRengi(_tumBtn, _satis is null);
        var efMavi = System.Drawing.Color.FromArgb(37, 99, 235);
        var efMaviKoyu = System.Drawing.Color.FromArgb(29, 78, 216);
        SekmeRengi(_ebTumBtn, _ebelge == 0, efMavi, efMaviKoyu);
        SekmeRengi(_ebGonderilenBtn, _ebelge == 1, efMavi, efMaviKoyu);
        SekmeRengi(_ebBekleyenBtn, _ebelge == 2, System.Drawing.Color.FromArgb(217, 119, 6), System.Drawing.Color.FromArgb(180, 83, 9));   // amber
    }

    /// <summary>Sekme rengi: aktif=renk / pasif=gri.
    /// renk verilmezse yeşil (SATIŞ) kullanılır.</summary>
    internal static void SekmeRengi(PosButton? b, bool aktif, System.Drawing.Color? renk = null, System.Drawing.Color? renkAlt = null)
    {
        // A null button is skipped, so styling can run before UstFiltreBar has created the
        // buttons.
        if (b is null) return;
        // An inactive tab uses GriButon for both colours. An active tab uses the colours passed
        // in, or Basari and BasariKoyu when none are given.
        b.Renk = aktif ? renk ?? UiTema.Basari : UiTema.GriButon;
        b.RenkAlt = aktif ? renkAlt ?? UiTema.BasariKoyu : UiTema.GriButon;
        b.UstMetin = aktif ? System.Drawing.Color.White : UiTema.Metin;
        // Invalidate requests a repaint so the new colours show right away.
        b.Invalidate();
    }

    private static System.Windows.Forms.Label Etiket(string t) => new()
    {
        Text = t, AutoSize = true, ForeColor = UiTema.Metin, Font = new System.Drawing.Font("Segoe UI", 9.5f, System.Drawing.FontStyle.Bold), Margin = new System.Windows.Forms.Padding(8, 10, 4, 0),
    };

    private static System.Windows.Forms.DateTimePicker Picker(DateTime v) => new()
    {
        Format = System.Windows.Forms.DateTimePickerFormat.Short, Value = v, Width = 120, Font = new System.Drawing.Font("Segoe UI", 10f), Margin = new System.Windows.Forms.Padding(0, 5, 0, 0),
    };

    protected override void KolonlariKur()
    {
        // SatirDegerleri returns its 18 values in this same column order. HucreRengi recognises
        // the E-Belge column by the "efat" key.
        Kol("fatno", "Fatura No", 10, System.Windows.Forms.DataGridViewContentAlignment.MiddleLeft);
        Kol("tarih", "Tarih", 8, System.Windows.Forms.DataGridViewContentAlignment.MiddleCenter);
        Kol("firma", "Firma", 14, System.Windows.Forms.DataGridViewContentAlignment.MiddleLeft);
        Kol("unvan", "Ünvan", 20, System.Windows.Forms.DataGridViewContentAlignment.MiddleLeft);
        Kol("fistur", "Fiş Türü", 11, System.Windows.Forms.DataGridViewContentAlignment.MiddleLeft);
        Kol("vade", "Vade", 8, System.Windows.Forms.DataGridViewContentAlignment.MiddleCenter);
        Kol("doviz", "Döviz", 6, System.Windows.Forms.DataGridViewContentAlignment.MiddleCenter);
        Kol("net", "Net (KDV hariç)", 10, System.Windows.Forms.DataGridViewContentAlignment.MiddleRight, "N2");
        Kol("kdv", "KDV", 8, System.Windows.Forms.DataGridViewContentAlignment.MiddleRight, "N2");
        Kol("toplam", "Genel Toplam", 11, System.Windows.Forms.DataGridViewContentAlignment.MiddleRight, "N2");
        Kol("efat", "E-Belge", 10, System.Windows.Forms.DataGridViewContentAlignment.MiddleCenter);
        Kol("proje", "Proje", 9, System.Windows.Forms.DataGridViewContentAlignment.MiddleLeft);
        Kol("masmer", "Masraf Merkezi", 10, System.Windows.Forms.DataGridViewContentAlignment.MiddleLeft);
        Kol("sube", "Şube", 8, System.Windows.Forms.DataGridViewContentAlignment.MiddleLeft);
        Kol("depo", "Depo", 8, System.Windows.Forms.DataGridViewContentAlignment.MiddleLeft);
        Kol("efdurum", "E-Fatura Durum", 9, System.Windows.Forms.DataGridViewContentAlignment.MiddleCenter);
        Kol("eddurum", "E-Devlet Durum", 9, System.Windows.Forms.DataGridViewContentAlignment.MiddleCenter);
        Kol("aciklama", "Açıklama", 14, System.Windows.Forms.DataGridViewContentAlignment.MiddleLeft);
    }

    protected override IEnumerable<FaturaBaslik> Getir(GridSorgu sorgu)
    {
        // Type, date range and the base's status tab are passed to the service. The e-document
        // filter and the text search are applied afterwards in memory.
        IEnumerable<FaturaBaslik> rows = FaturaServis.Listele(_satis, _t1, _t2, sorgu.Durum);
        // A value of 1 keeps sent invoices and 2 keeps those with EBelgeBekliyor; any other value,
        // including 0, keeps all rows.
        rows = _ebelge switch
        {
            1 => rows.Where(f => f.EBelgeGonderildi),
            2 => rows.Where(f => f.EBelgeBekliyor),
            _ => rows,
        };
        // Ad sözlükleri okunamazsa boş kalır; tablo yine dolar
        try { _subeAdlari = FaturaServis.Subeler().ToDictionary(s => s.Id, s => s.Ad); } catch { _subeAdlari = new Dictionary<int, string>(); }
        try { _depoAdlari = FaturaServis.Depolar().ToDictionary(d => d.Id, d => d.Ad); } catch { _depoAdlari = new Dictionary<int, string>(); }
        // Projects and cost centres share one dictionary made from MuhGruplarTip(7) followed by
        // MuhGruplarTip(6). If an Id appears in both, ToDictionary throws, the catch leaves an
        // empty lookup, and both columns show blank.
        try { _muhGrupAdlari = TanimServis.MuhGruplarTip(7).Concat(TanimServis.MuhGruplarTip(6)).ToDictionary(g => g.Id, g => g.Adi); } catch { _muhGrupAdlari = new Dictionary<int, string>(); }
        try { _efDurumAdlari = FaturaServis.EFaturaDurumListesi().ToDictionary(l => l.Id, l => l.Aciklama); } catch { _efDurumAdlari = new Dictionary<int, string>(); }
        try { _edevletDurumAdlari = FaturaServis.EDevletDurumListesi().ToDictionary(l => l.Id, l => l.Aciklama); } catch { _edevletDurumAdlari = new Dictionary<int, string>(); }
        // The search text is trimmed, so a blank query returns the filtered rows unchanged.
        var q = sorgu.Arama.Trim();
        if (q.Length == 0) return rows;
        // Case-insensitive substring match on number, title, company and description; for example,
        // "abc" matches a title "ABC Ltd".
        return rows.Where(f =>
            f.FatNo.Contains(q, StringComparison.OrdinalIgnoreCase) ||
            f.Unvani.Contains(q, StringComparison.OrdinalIgnoreCase) ||
            f.Firma.Contains(q, StringComparison.OrdinalIgnoreCase) ||
            f.Aciklama.Contains(q, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// In the E-Belge cell, a number that is assigned but not sent shows with "(gönderilmedi)".
    /// Otherwise the cell shows the number, then "Bekliyor" if EDevletDurum is positive, then
    /// empty. Lookup columns stay blank for ids that are zero or missing from their dictionary.
    /// Dates are formatted dd.MM.yyyy.
    /// </summary>
    protected override object?[] SatirDegerleri(FaturaBaslik f) =>
    [
        f.FatNo.Length > 0 ? f.FatNo : $"ID:{f.FatId}", f.Tarih.ToString("dd.MM.yyyy"), f.Firma, f.Unvani,
        f.FisTurAdi, f.Vade.ToString("dd.MM.yyyy"), f.Doviz, f.NToplam, f.Kdv, f.GToplam,
        f.EFatNoVerildiGonderilmedi ? f.EFatNo + " (gönderilmedi)" : (f.EFatNo.Length > 0 ? f.EFatNo : (f.EDevletDurum > 0 ? "Bekliyor" : "")),
        f.ProjeId > 0 && _muhGrupAdlari.TryGetValue(f.ProjeId, out var pad) ? pad : "",
        f.MasMerId > 0 && _muhGrupAdlari.TryGetValue(f.MasMerId, out var mad) ? mad : "",
        f.SubeId > 0 && _subeAdlari.TryGetValue(f.SubeId, out var sad) ? sad : "",
        f.DepoId > 0 && _depoAdlari.TryGetValue(f.DepoId, out var dad) ? dad : "",
        f.EfaturaDurum is { } efd && _efDurumAdlari.TryGetValue(efd, out var efad) ? efad : "",
        f.EDevletDurum > 0 && _edevletDurumAdlari.TryGetValue(f.EDevletDurum, out var edad) ? edad : "",
        f.Aciklama,
    ];

    /// <summary>E-Belge hücresi: "Bekliyor" ya da "(gönderilmedi)" sarı, diğer dolu değerler yeşil.</summary>
    protected override System.Drawing.Color? HucreRengi(string kolonAd, string metin)
        => kolonAd != "efat" || metin.Length == 0
            ? null
            : metin == "Bekliyor" || metin.EndsWith("(gönderilmedi)") ? System.Drawing.Color.FromArgb(202, 138, 4) : UiTema.Basari;

    /// <summary>Özet satırı — adet, net, KDV ve genel toplam.</summary>
    protected override string OzetMetni(IReadOnlyList<FaturaBaslik> kayitlar) =>
        $"{kayitlar.Count} fatura · net {kayitlar.Sum(f => f.NToplam).ToString("N2", Tr)} · " +
        $"KDV {kayitlar.Sum(f => f.Kdv).ToString("N2", Tr)} · toplam {kayitlar.Sum(f => f.GToplam).ToString("N2", Tr)}";

    /// <summary>
    /// The export file name follows the active type tab, and the Tümü tab gives TumFaturalar.
    /// </summary>
    protected override string DosyaAdi() => _satis == true ? "SatisFaturalari" : _satis == false ? "AlisFaturalari" : "TumFaturalar";

    /// <summary>
    /// Under the Tümü tab _satis is null, so a new card opens as sales and the third argument is
    /// true.
    /// </summary>
    protected override void YeniEkle() => KartGoster(new FaturaKartForm(_satis ?? true, null, _satis is null, null));

    protected override void Duzenle(FaturaBaslik b)
    {
        // Tüm sekmede türe göre kart yönü (alış belgesi alış kartına)
        var satis = _satis ?? FaturaServis.SatisTuru(b.FisTurId);
        // b is passed as the record to edit, and the last argument, the copy source, stays null.
        KartGoster(new FaturaKartForm(satis, b, _satis is null, null));
    }

    // Çoğalt: seçili fatura kopya kaynağı olarak yeni kart modunda açılır.
    protected override bool CogaltVar => true;

    protected override void Cogalt(FaturaBaslik b)
    {
        var satis = _satis ?? FaturaServis.SatisTuru(b.FisTurId);
        // Compared with Duzenle, the record argument is null and b goes in the last position as
        // the copy source.
        KartGoster(new FaturaKartForm(satis, null, _satis is null, b));
    }

    /// <summary>Fatura kartı ana panelde gömülü açılır — pencere değil.
    /// Kart kapanınca dolgu gizlenir, bantlar geri gelir.</summary>
    private void KartGoster(FaturaKartForm f)
    {
        // These settings turn the form into a borderless child that fills _kartYer. TopLevel must
        // be false before a form can be added to another control's Controls.
        f.WindowState = System.Windows.Forms.FormWindowState.Normal;
        f.TopLevel = false;
        f.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
        f.MinimumSize = System.Drawing.Size.Empty;
        f.Dock = System.Windows.Forms.DockStyle.Fill;
        // DialogResult is read before the card is disposed. The card is then detached and
        // disposed, and only a close with OK reloads the list.
        f.FormClosed += (_, _) =>
        {
            var evet = f.DialogResult == System.Windows.Forms.DialogResult.OK;
            _acikKart = null;
            _kartYer.Controls.Remove(f);
            f.Dispose();
            // Liste formu kapanmışsa arayüze dokunulmaz
            if (IsDisposed) return;
            _kartYer.Visible = false;
            UstAltSeritGoster(true);
            if (evet) Yenile();
        };
        // The bands are hidden before the card is added, so the card gets the freed space.
        _acikKart = f;
        UstAltSeritGoster(false);
        _kartYer.Controls.Add(f);
        _kartYer.Visible = true;
        _kartYer.BringToFront();
        f.Visible = true;
        // Focus goes to the card so its keys work without a click.
        f.Focus();
    }

    protected override void OnKeyDown(System.Windows.Forms.KeyEventArgs e)
    {
        // Only Escape is intercepted, and only while a card is embedded. Every other key, and
        // Escape with no card, goes to the base handler.
        if (_acikKart is not null && e.KeyCode == System.Windows.Forms.Keys.Escape)
        {
            e.Handled = true;            // kart açıkken ESC liste formuna iletilmez
            return;
        }
        base.OnKeyDown(e);
    }

    private void UstAltSeritGoster(bool goster)
    {
        // Hides or shows the base's title, toolbar and bottom bar together with the filter bar.
        // The filter bar may be null before UstFiltreBar runs.
        BaslikPaneli.Visible = goster;
        AracCubuguPaneli.Visible = goster;
        AltBarPaneli.Visible = goster;
        if (_ustFiltreBar is not null) _ustFiltreBar.Visible = goster;
    }

    protected override void SilKaydi(FaturaBaslik b)
    {
        if (!Oturum.Yetki.TamYetki)     // ön-kapı: tam yetki
        {
            Mesaj.Goster(this, "Fatura silme yetkiniz yok.", "CyvoDor", icon: System.Windows.Forms.MessageBoxIcon.Warning);
            return;
        }
        // Uses the same ID:FatId fallback label as the grid and the numbering results.
        var etiket = b.FatNo.Length > 0 ? b.FatNo : $"ID:{b.FatId}";
        // An invoice with an e-document number gets an extra warning first. Declining it stops
        // before the normal delete confirmation.
        if (b.EFatNo.Length > 0 && Mesaj.Goster(this,
                "Bu faturanın e-belgesi var (" + b.EFatNo + ") — silmek GİB kaydını geri almaz!\nYine de silinsin mi?",
                "CyvoDor", Mesaj.Butonlar.EvetHayir, System.Windows.Forms.MessageBoxIcon.Warning) != System.Windows.Forms.DialogResult.Yes)
            return;
        if (Mesaj.Goster(this, "“" + etiket + "” faturası silinsin mi?\n(Kayıt gizlenir, fiziksel silinmez.)",
                "CyvoDor", Mesaj.Butonlar.EvetHayir, System.Windows.Forms.MessageBoxIcon.Question) != System.Windows.Forms.DialogResult.Yes)
            return;
        try
        {
            // Reached only after every confirmation. On failure the service's message is shown and
            // the list is not reloaded.
            FaturaServis.Sil(b.FatId, etiket);
            Yenile();
        }
        catch (Exception ex) { Mesaj.Goster(this, "Silinemedi:\n" + ex.Message, "CyvoDor", icon: System.Windows.Forms.MessageBoxIcon.Error); }
    }

    /// <summary>Tek fatura seçiliyse başlık ve kalemleriyle fatura belge şablonundan yazdırır;
    /// aksi halde false döner ve varsayılan yazdırma kullanılır.</summary>
    protected override bool YazdirOzel()
    {
        if (SeciliKayitlar.Count != 1) return false;
        var b = SeciliKayitlar[0];
        List<FaturaKalem> kalemler;
        try { kalemler = FaturaServis.Satirlar(b.FatId); }
        catch (Exception ex)
        {
            Mesaj.Goster(this, "Fatura satırları okunamadı:\n" + ex.Message, "CyvoDor", icon: System.Windows.Forms.MessageBoxIcon.Error);
            // Returning true after the read error marks printing as handled, so no default print
            // follows the error message.
            return true;
        }

        // The header data goes into a one-row table whose column names match the Ad values in
        // ustAlanlar.
        var ustTablo = new System.Data.DataTable();
        ustTablo.Columns.Add("FATNO", typeof(string)); ustTablo.Columns.Add("TARIH", typeof(DateTime));
        ustTablo.Columns.Add("VADE", typeof(DateTime)); ustTablo.Columns.Add("UNVANI", typeof(string));
        ustTablo.Columns.Add("ADRES", typeof(string)); ustTablo.Columns.Add("VD", typeof(string));
        ustTablo.Columns.Add("VDNO", typeof(string)); ustTablo.Columns.Add("DOVIZ", typeof(string));
        ustTablo.Columns.Add("FISTUR", typeof(string)); ustTablo.Columns.Add("ACIKLAMA", typeof(string));
        ustTablo.Columns.Add("NTOPLAM", typeof(decimal)); ustTablo.Columns.Add("KDV", typeof(decimal));
        ustTablo.Columns.Add("GTOPLAM", typeof(decimal));
        var h = ustTablo.NewRow();
        h["FATNO"] = b.FatNo.Length > 0 ? b.FatNo : $"ID:{b.FatId}"; h["TARIH"] = b.Tarih; h["VADE"] = b.Vade;
        // Non-empty address lines are joined with a space; "A" and "" give "A", and two empty
        // lines give "".
        h["UNVANI"] = b.Unvani; h["ADRES"] = string.Join(" ", new[] { b.Adres1, b.Adres2 }.Where(a => a.Length > 0));
        h["VD"] = b.Vd; h["VDNO"] = b.VdNo; h["DOVIZ"] = b.Doviz; h["FISTUR"] = b.FisTurAdi; h["ACIKLAMA"] = b.Aciklama;
        h["NTOPLAM"] = b.NToplam; h["KDV"] = b.Kdv; h["GTOPLAM"] = b.GToplam;
        ustTablo.Rows.Add(h);
        var ustAlanlar = new List<RaporAlan>
        {
            new() { Ad = "FATNO", Baslik = "Fatura No" }, new() { Ad = "TARIH", Baslik = "Tarih", Fmt = "dd.MM.yyyy" },
            new() { Ad = "VADE", Baslik = "Vade", Fmt = "dd.MM.yyyy" },
            new() { Ad = "UNVANI", Baslik = "Ünvan" }, new() { Ad = "ADRES", Baslik = "Adres" },
            new() { Ad = "VD", Baslik = "Vergi Dairesi" }, new() { Ad = "VDNO", Baslik = "VKN/TCKN" },
            new() { Ad = "DOVIZ", Baslik = "Döviz" }, new() { Ad = "FISTUR", Baslik = "Fiş Türü" },
            new() { Ad = "ACIKLAMA", Baslik = "Açıklama" },
            new() { Ad = "NTOPLAM", Baslik = "Net Toplam", Sayisal = true, Fmt = "N2" },
            new() { Ad = "KDV", Baslik = "KDV", Sayisal = true, Fmt = "N2" },
            new() { Ad = "GTOPLAM", Baslik = "Genel Toplam", Sayisal = true, Fmt = "N2" },
        };

        // Each line item becomes one row, in the order Satirlar returns them. The values are
        // positional and must follow the column order added here.
        var kalemTablo = new System.Data.DataTable();
        kalemTablo.Columns.Add("STOKADI", typeof(string)); kalemTablo.Columns.Add("KODU", typeof(string));
        kalemTablo.Columns.Add("MIKTAR", typeof(decimal)); kalemTablo.Columns.Add("BIRIM", typeof(string));
        kalemTablo.Columns.Add("FIYAT", typeof(decimal)); kalemTablo.Columns.Add("KDVORAN", typeof(decimal));
        kalemTablo.Columns.Add("NET", typeof(decimal)); kalemTablo.Columns.Add("SATIRKDV", typeof(decimal));
        kalemTablo.Columns.Add("TUTAR", typeof(decimal));
        foreach (var k in kalemler)
            kalemTablo.Rows.Add(k.Adi, k.Kodu, k.Adet, k.Birim, k.BFiyat, k.KdvOran, k.Net, k.KdvTutar, k.Toplam);
        var kalemAlanlar = new List<RaporAlan>
        {
            new() { Ad = "STOKADI", Baslik = "Ürün/Hizmet" }, new() { Ad = "KODU", Baslik = "Kod" },
            new() { Ad = "MIKTAR", Baslik = "Miktar", Sayisal = true, Fmt = "N2" }, new() { Ad = "BIRIM", Baslik = "Birim" },
            new() { Ad = "FIYAT", Baslik = "Birim Fiyat", Sayisal = true, Fmt = "N2" },
            new() { Ad = "KDVORAN", Baslik = "KDV %", Sayisal = true, Fmt = "N0" },
            new() { Ad = "NET", Baslik = "Net Tutar", Sayisal = true, Fmt = "N2" },
            new() { Ad = "SATIRKDV", Baslik = "KDV Tutar", Sayisal = true, Fmt = "N2" },
            new() { Ad = "TUTAR", Baslik = "Toplam", Sayisal = true, Fmt = "N2" },
        };

        // The header row h and the item table travel together, with one field list that puts the
        // header fields first and the item fields after them.
        var veri = new RaporVeriKaynak
        {
            Anahtar = "FaturaBelge", Baslik = "Fatura",
            Tablo = kalemTablo, BaslikSatir = h,
            Alanlar = ustAlanlar.Concat(kalemAlanlar).ToList(),
        };
        // Prints with the default invoice document template. Returning true means the base's
        // default printing is not used.
        BelgeYazdir(veri, RaporSablon.VarsayilanFaturaBelge);
        return true;
    }
}
