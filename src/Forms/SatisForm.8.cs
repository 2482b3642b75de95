/*
 * Implements part of a point-of-sale screen. It routes function keys and numpad keys to sale
 * actions. It turns split payment rows into cash-register payment entries in kuruş, maps unit
 * names to register units, and chooses between printing a receipt and previewing it. When offline,
 * it queues finished sales locally. FormYuklendi reads parameters, opens the customer display,
 * loads exchange rates and buttons, and connects the scale, and FormKapandi releases those
 * resources. Connection-state changes arrive through the static OfflineSenkronServis.DurumDegisti
 * event and are marshalled to the UI thread with BeginInvoke. The nested UstBar paints the header,
 * and ToplamPanel builds the totals labels.
 */
using System.ComponentModel;
using System.Data;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Globalization;
using System.Text.RegularExpressions;
using ElmeMex.Masaustu.Auth;
using ElmeMex.Masaustu.Data;
using ElmeMex.Masaustu.Ecr;
using ElmeMex.Masaustu.Satis;

namespace ElmeMex.Masaustu.Forms;

public sealed partial class SatisForm : Form
{
    /// <summary>
    /// Supplies Turkish number formatting, so N2 renders 1234.5 as "1.234,50".
    /// </summary>
    private static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");

    /// <summary>Yazarkasa etkin + ÖKC seçildiyse — satışlar yazarkasaya gönderilir (ÖKC'ye depolanır).</summary>
    private static bool _ecrGonder = true;

    private static readonly Color[] TusRenk =
    {
        Color.FromArgb(29, 78, 216),    // mavi
        Color.FromArgb(220, 38, 38),    // kırmızı
        Color.FromArgb(22, 163, 74),    // yeşil
        Color.FromArgb(147, 51, 234),   // mor
        Color.FromArgb(217, 119, 6),    // turuncu
        Color.FromArgb(8, 145, 178),    // camgöbeği
        Color.FromArgb(190, 24, 93),    // pembe
        Color.FromArgb(79, 70, 229),    // indigo
    };

    // —— Barkod üzerinde işlemler: «5+»=miktar, «5*»=fiyat, «5-»/«5-50»=para üstü ——
    private static readonly Regex ReMiktar = new(@"^(\d+([.,]\d+)?)\+$", RegexOptions.Compiled);
    /// <summary>
    /// Group 1 holds the number, so "12,5*" yields "12,5".
    /// </summary>
    private static readonly Regex ReFiyat = new(@"^(\d+([.,]\d+)?)\*$", RegexOptions.Compiled);
    /// <summary>
    /// Matches "100-" with only group 1, or "100-50" where group 3 holds the second number.
    /// </summary>
    private static readonly Regex ReParaUstu = new(@"^(\d+([.,]\d+)?)-(\d+([.,]\d+)?)?$", RegexOptions.Compiled);
    /// <summary>
    /// Accepts an upper- or lower-case B followed by one to ten digits, such as "b42"; group 1
    /// holds the digits.
    /// </summary>
    private static readonly Regex ReBekleQr = new(@"^[Bb](\d{1,10})$", RegexOptions.Compiled);
    /// <summary>
    /// Plain number with an optional comma or dot decimal; the numpad Add handler checks the
    /// barcode text against it.
    /// </summary>
    private static readonly Regex ReSayi = new(@"^\d+([.,]\d+)?$", RegexOptions.Compiled);

    /// <summary>
    /// Returns either a payment list or an error message, never both. Each positive row is
    /// converted to TL and then to whole kuruş. For example, 10 USD at Kur 32.505 gives 325.05 TL
    /// and therefore 32505 kuruş.
    /// </summary>
    private (List<(EcrOdemeTipi, long)>? Odemeler, string? Hata) EcrParcaliOdemeler(IReadOnlyList<SatisOdemeRow> rows)
    {
        var liste = new List<(EcrOdemeTipi, long)>();
        foreach (var r in rows)
        {
            // Zero and negative rows are skipped rather than rejected, so they never trigger the
            // unsupported-type error.
            if (r.Tutar <= 0m) continue;

            // A null currency counts as TL. A foreign amount is multiplied by Kur, or by 1 when
            // Kur is not positive, and rounded to two decimals.
            var tl = !string.Equals((r.Doviz ?? "TL").Trim(), "TL", StringComparison.OrdinalIgnoreCase)
                ? decimal.Round(r.Tutar * (r.Kur > 0m ? r.Kur : 1m), 2, MidpointRounding.AwayFromZero)
                : r.Tutar;
            var tur = (r.OdemeTuru ?? "").ToUpperInvariant();

            EcrOdemeTipi tip;
            // IslemTipi 1, 2 or 3 wins before the name is checked, because these tests run in
            // order. Both dotless and dotted spellings are tested, since ToUpperInvariant leaves
            // an already upper-case dotted İ unchanged.
            if (r.IslemTipi == 1 || tur.Contains("NAKIT") || tur.Contains("NAKİT"))
                tip = EcrOdemeTipi.Cash;
            else if (r.IslemTipi == 2 || tur.Contains("KART"))
                tip = EcrOdemeTipi.CreditCard;
            else if (r.IslemTipi == 3 || tur.Contains("AÇIK") || tur.Contains("ACIK"))
                tip = EcrOdemeTipi.OpenAccount;
            else
                return (null, "“" + r.OdemeTuru + "” parçalıda yazarkasada desteklenmiyor (Nakit/Kart/Açık Hesap).");

            // Rounds away from zero, so 12.345 TL becomes 1234.5 and then 1235 kuruş.
            var kurus = (long)Math.Round(tl * 100m, MidpointRounding.AwayFromZero);
            // An amount that rounds to zero kuruş is dropped silently.
            if (kurus > 0) liste.Add((tip, kurus));
        }
        // Reached when every row was skipped or rounded away.
        if (liste.Count == 0)
            return (null, "Geçerli parçalı ödeme (Nakit/Kart/Açık Hesap) bulunamadı.");
        return (liste, null);
    }

    /// <summary>
    /// Matching happens after trimming and upper-casing, so "kg " gives Kilogram. Null and any
    /// unlisted unit fall back to Quantity.
    /// </summary>
    private static EcrBirim EcrBirimCoz(string birim)
    {
        switch ((birim ?? "").Trim().ToUpperInvariant())
        {
            case "KG":
            case "KILO":
            case "KILOGRAM":
                return EcrBirim.Kilogram;
            case "GR":
            case "GRAM":
                return EcrBirim.Gram;
            case "LT":
            case "LITRE":
            case "L":
                return EcrBirim.Liter;
            case "ML":
                return EcrBirim.Milliliter;
            default:
                return EcrBirim.Quantity;
        }
    }

    /// <summary>
    /// Prints straight to the configured printer only when the setting is exactly "1"; otherwise it
    /// opens a preview. A missing printer name is passed as an empty string.
    /// </summary>
    private void FisCikti(FisYazdirici yazici)
    {
        var yaziciAdi = Ayarlar.Al("FisYazici") ?? "";
        if (Ayarlar.Al("FisDogrudanYazdir") == "1")
        {
            yazici.Yazdir(yaziciAdi, this);
            return;
        }
        yazici.Onizle(this, yaziciAdi);
    }

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // Runs the action and always returns focus to the barcode box, even if the action throws.
        // It returns true so the key is consumed.
        bool Isle(Action islem)
        {
            try { islem(); }
            finally { _barkod.Focus(); }
            return true;
        }

        switch (keyData)
        {
            case Keys.F2:
                return Isle(() => OdemeAc(1, true));
            case Keys.F3:
                return Isle(() => OdemeAc(2, false));
            case Keys.F4:
                return Isle(F4Tetikle);
            case Keys.F5:
                return Isle(SatirSil);
            case Keys.F6:
                return Isle(CagirAc);
            case Keys.F7:
                return Isle(FisIndToggle);
            case Keys.F8:
                return Isle(F8Tetikle);
            case Keys.F9:
                return Isle(IadeToggle);
            case Keys.F10:
                return Isle(FisIptal);
            case Keys.F11:
                return Isle(Beklet);
            case Keys.F12:
                return Isle(F12Ac);
            case Keys.Control | Keys.Y:
            case Keys.Control | Keys.Z:
                return Isle(() => SonFisYaz(true));
            // With plain numeric barcode text and the parameter on, the number is sent to
            // HedefMiktar. Otherwise the selected line is increased by one. The key is consumed in
            // both cases.
            case Keys.Add:
                var metin = _barkod.Text.Trim();
                if (ReSayi.IsMatch(metin) && ParamServis.Bool("Barkod Artı İle Miktar", false))
                {
                    _barkod.Clear();
                    if (_sepet.Count == 0)
                        MesajGoster("Sepet boş — önce ürün okutun.", UiTema.Uyari);
                    else
                        HedefMiktar(Say(metin));
                    return true;
                }
                if (SeciliSatir() != null) MiktarDegistir(SeciliIndex(), 1);
                return true;
            case Keys.Subtract:
                // When the barcode box has text, the key goes to default handling so the minus can
                // be typed. When it is empty, the key decreases the selected line by one.
                if (_barkod.Text.Trim().Length > 0) return base.ProcessCmdKey(ref msg, keyData);
                if (SeciliSatir() != null) MiktarDegistir(SeciliIndex(), -1);
                return true;
            case Keys.Delete:
                // Deletes a line unless the barcode box has focus and contains text; in that case
                // the break lets the key edit the text normally.
                if (!_barkod.Focused || _barkod.Text.Length == 0) return Isle(SatirSil);
                break;
            case Keys.Escape:
                KapatIstek();
                return true;
        }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    /// <summary>
    /// An open search panel is closed first, and only a second request considers leaving. A
    /// non-empty basket leaves only after the user confirms with Yes.
    /// </summary>
    private void KapatIstek()
    {
        if (_arama.Visible)
        {
            AramaKapat();
            return;
        }
        if (_sepet.Count > 0 &&
            Mesaj.Goster(this, "Sepette ürün var. Ekrandan çıkılsın mı?", "CyvoDor", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            return;
        Close();
    }

    private static bool Yetkili(Func<Yetki, bool> sec)
    {
        // Full authority skips the selector completely.
        return Oturum.Yetki.TamYetki || sec(Oturum.Yetki);
    }

    private void MesajGoster(string metin, Color renk)
    {
        _mesaj.ForeColor = renk;
        _mesaj.Text = metin;
    }

    /// <summary>
    /// May run on a non-UI thread. IsDisposed is checked both before posting and inside the
    /// delegate, because the form can close in between. The catch absorbs a BeginInvoke failure
    /// when the handle is already gone.
    /// </summary>
    private void CevrimDurumDegisti(bool cevrimdisi)
    {
        if (IsDisposed) return;
        try
        {
            BeginInvoke(new Action(() =>
            {
                if (IsDisposed) return;
                if (cevrimdisi)
                    Mesaj.Goster(this, "İnternet/Azure bağlantısı kesildi.\n\nSatış ekranı ÇEVRİMDIŞI moda geçti — yalnız daha önce okutulmuş/aranmış ürünler bulunabilir. Satışlar yerel olarak kaydedilecek, bağlantı gelince otomatik gönderilecek.", "CyvoDor", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                else
                    MesajGoster("✓ Bağlantı geri geldi — çevrimiçi moda dönüldü.", UiTema.Basari);
                GuncellePendingRozeti();
            }));
        }
        catch { }
    }

    private void GuncellePendingRozeti()
    {
        // The count is scoped to the logged-in user's firm, and the badge is hidden when the count
        // is zero.
        var sayi = YerelSatisKuyrugu.Sayi(Oturum.Kullanici.FirmaId);
        _offlineRozeti.Visible = sayi > 0;
        if (sayi > 0)
            _offlineRozeti.Text = sayi == 1 ? "1 bekleyen çevrimdışı satış" : $"{sayi} bekleyen çevrimdışı satış";
    }

    private void TetikleSenkron()
    {
        // The sync runs on the thread pool. The continuation runs whether SenkronDene succeeds or
        // throws, and it posts the badge refresh back to the UI thread.
        Task.Run(() => OfflineSenkronServis.SenkronDene()).ContinueWith(_ =>
        {
            if (!IsDisposed) BeginInvoke(new Action(GuncellePendingRozeti));
        });
    }

    private void KuyrugaAlVeBitir(decimal net, decimal brut, int islemtipi, decimal nakit, decimal karti, decimal acik,
        decimal indOran, decimal indTutar, int cariid, uint okcFisNo, IReadOnlyList<SatisOdemeRow> kalemler, bool iade)
    {
        // Snapshots the basket and payment rows into new lists before Sifirla resets the form, so
        // the queued sale keeps the lines that were current when it was saved.
        YerelSatisKuyrugu.Ekle(new YerelSatis
        {
            Id = Guid.NewGuid(),
            Tarih = DateTime.Now,
            FirmaId = Oturum.Kullanici.FirmaId,
            YetkiliKodu = Oturum.Kullanici.Kodu,
            Sepet = _sepet.ToList(),
            Net = net,
            Brut = brut,
            IslemTipi = islemtipi,
            Nakit = nakit,
            Karti = karti,
            Acik = acik,
            IndOran = indOran,
            IndTutar = indTutar,
            CariId = cariid,
            FiyatKademe = _fiyatKademe,
            OkcFisNo = okcFisNo,
            Kalemler = kalemler.ToList()
        });
        Sifirla();
        // Thanks the customer on the customer display if one is open, then reports the offline
        // save in the warning colour.
        _musteri?.Tesekkur(net);
        MesajGoster($"✓ {(iade ? "İade" : "Fiş")} çevrimdışı kaydedildi — {net.ToString("N2", Tr)} ₺ (bağlantı gelince gönderilecek)", UiTema.Uyari);
        GuncellePendingRozeti();
    }

    /// <summary>
    /// Zero or positive means change is due. A negative value is shown as a shortage, so -12.5
    /// displays "Eksik: 12,50 ₺".
    /// </summary>
    private void ParaUstuGoster(decimal fark)
    {
        if (fark >= 0m)
        {
            MesajGoster("Para üstü: " + fark.ToString("N2", Tr) + " ₺", UiTema.Basari);
            return;
        }
        MesajGoster("Eksik: " + (-fark).ToString("N2", Tr) + " ₺", UiTema.Tehlike);
    }

    private static decimal Say(string s)
    {
        // Commas become dots before parsing with the invariant culture, so "2,5" yields 2.5. Null
        // or unparsable text yields 0.
        s = (s ?? "").Trim().Replace(',', '.');
        return decimal.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out var d) ? d : 0m;
    }

    private void KapatTiklandi(object? sender, EventArgs e)
    {
        KapatIstek();
    }

    private void KapatKisayolu(object? sender, KeyEventArgs e)
    {
        if (e.Control && e.KeyCode == Keys.W)
        {
            e.Handled = true;
            KapatIstek();
        }
    }

    private void DurumAboneligiBirak(object? sender, FormClosedEventArgs e)
    {
        // The event is static, so without this unsubscription it would keep referencing the closed
        // form and keep calling into it.
        OfflineSenkronServis.DurumDegisti -= CevrimDurumDegisti;
    }

    private void FormYuklendi(object? sender, EventArgs e)
    {
        if (_tamEkran)
            Bounds = Screen.FromControl(this).WorkingArea;

        // Pins the pending badge to the top-right corner, 12 px from the edge and 6 px below the
        // header bar.
        _offlineRozeti.Location = new Point(ClientSize.Width - _offlineRozeti.Width - 12, _ustBar.Height + 6);
        GuncellePendingRozeti();
        // A sync starts at load only when queued sales already exist for this firm.
        if (YerelSatisKuyrugu.Sayi(Oturum.Kullanici.FirmaId) > 0)
            TetikleSenkron();

        ParamServis.Yenile();
        var pilAktif = ParamServis.Bool("Pil Kullanım Aktif", false);
        // With the battery parameter off, sending to the register cannot remain disabled from an
        // earlier session.
        if (!pilAktif) _ecrGonder = true;
        // The header's register toggle dot appears only when the register is active and the
        // parameter is on.
        _ustBar.OkcGoster = Yazarkasa.Aktif && pilAktif;
        _ustBar.Invalidate();

        if (Ayarlar.Al("MusteriEkran") == "1")
        {
            _musteri = MusteriEkranForm.Ac();
            if (_musteri is null)
                MesajGoster("Müşteri ekranı: ikinci monitör bulunamadı.", UiTema.Uyari);
        }

        // The depot name lookup is skipped offline, and any failure leaves the header's depot text
        // empty.
        if (!OfflineSenkronServis.Cevrimdisi)
        {
            try
            {
                var kullanici = Oturum.Kullanici;
                foreach (DataRow r in KullaniciServis.Depolar().Rows)
                {
                    if (Convert.ToInt32(r["DEPOID"]) == kullanici.DepoId)
                    {
                        _ustBar.Depo = "Depo: " + r["DEPOADI"]?.ToString();
                        break;
                    }
                }
            }
            catch { }
        }

        _kurlar = SatisServis.KurGetir();
        _kurlarSatis = SatisServis.KurSatis();
        TusYukle();
        // Loads the sale being corrected before the basket grid is first refreshed.
        if (_duzeltId > 0) DuzeltmeYukle();
        SepetYenile(false, -1);
        _barkod.Focus();

        if (TeraziServis.Etkin)
        {
            // Scale errors can arrive off the UI thread, so they are posted through BeginInvoke.
            // Failures are ignored if the form is closing.
            _terazi.Hata += m =>
            {
                try { BeginInvoke(new Action(() => MesajGoster(m, UiTema.Uyari))); } catch { }
            };
            _terazi.AgirlikDegisti += OnTeraziAnaform;
            if (_terazi.Baglan()) _teraziLbl.Visible = true;
        }

        GunSonuGecikmeKontrol();
        _barkod.Focus();
    }

    /// <summary>
    /// Releases the scale connection, closes the customer display if it was opened, and disposes
    /// _stokGrupAraBekle.
    /// </summary>
    private void FormKapandi(object? sender, FormClosedEventArgs e)
    {
        _terazi.Dispose();
        _musteri?.Close();
        _stokGrupAraBekle.Dispose();
    }

    private void FormEtkinlesti(object? sender, EventArgs e)
    {
        if (Visible) _barkod.Focus();
    }

    /// <summary>
    /// Adds a text column to the _arama grid. When a format is given, it also uses Turkish culture
    /// so that numbers show Turkish separators.
    /// </summary>
    private void Eb(string ad, string bas, int w, DataGridViewContentAlignment hiz, string? fmt = null)
    {
        var c = new DataGridViewTextBoxColumn
        {
            Name = ad,
            HeaderText = bas,
            FillWeight = w,
            DefaultCellStyle = { Alignment = hiz }
        };
        if (fmt != null) { c.DefaultCellStyle.Format = fmt; c.DefaultCellStyle.FormatProvider = Tr; }
        _arama.Columns.Add(c);
    }

    private sealed class UstBar : Panel
    {
        /// <summary>
        /// Recomputed on every paint, and set to Empty while the dot is hidden, so clicks and the
        /// hand cursor only react over the drawn dot.
        /// </summary>
        private Rectangle _okcRect;

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public bool OkcGoster { get; set; }

        public event Action? OkcTiklandi;

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public string Baslik { get; set; } = "";

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public string Kademe { get; set; } = "";

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public string Depo { get; set; } = "";

        /// <summary>
        /// Repaints every 10 seconds, so the displayed minute lags the real clock by at most 10
        /// seconds.
        /// </summary>
        private readonly System.Windows.Forms.Timer _saat = new() { Interval = 10000 };

        public UstBar()
        {
            DoubleBuffered = true;
            _saat.Tick += (_, _) => Invalidate();
            _saat.Start();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) _saat.Dispose();
            base.Dispose(disposing);
        }

        protected override void OnMouseClick(MouseEventArgs e)
        {
            base.OnMouseClick(e);
            if (OkcGoster && _okcRect.Contains(e.Location))
                OkcTiklandi?.Invoke();
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            Cursor = OkcGoster && _okcRect.Contains(e.Location) ? Cursors.Hand : Cursors.Default;
        }

        /// <summary>
        /// Layout is measured from the right edge. For a width of 1280, the dot sits at x 788, the
        /// title box is 804 px wide, the user text is right-aligned inside x 820–1120, and the tier
        /// text inside x 1120–1268.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            using (var fon = new LinearGradientBrush(ClientRectangle, UiTema.MarkaKoyu, UiTema.Marka, 0f))
                g.FillRectangle(fon, ClientRectangle);
            g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;

            _okcRect = Rectangle.Empty;
            if (OkcGoster)
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                // Green while sending to the register is on, red while it is off.
                var renk = SatisForm.EcrGonderAcik ? Color.FromArgb(16, 185, 129) : Color.FromArgb(239, 68, 68);
                _okcRect = new Rectangle(Width - 492, (Height - 26) / 2, 26, 26);
                var daire = new Rectangle(_okcRect.X + 5, _okcRect.Y + 5, 16, 16);
                using (var fırca = new SolidBrush(renk))
                    g.FillEllipse(fırca, daire);
                using (var kalem = new Pen(Color.FromArgb(120, Color.White), 1.5f))
                    g.DrawEllipse(kalem, daire);
                g.SmoothingMode = SmoothingMode.Default;
            }

            float baslikGenislik;
            using (var font = new Font("Segoe UI", Height < 48 ? 11.5f : 14f, FontStyle.Bold))
            using (var sf = new StringFormat { LineAlignment = StringAlignment.Center })
            {
                var alan = new RectangleF(16f, 0f, Math.Max(60, Width - 476), Height - 2);
                g.DrawString(Baslik, font, Brushes.White, alan, sf);
                // Capping the measured width to the box keeps the clock starting right after the
                // visible part of the title.
                baslikGenislik = Math.Min(g.MeasureString(Baslik, font).Width, alan.Width);
            }

            var saatMetni = DateTime.Now.ToString("dd.MM.yyyy  HH:mm") + (Depo.Length > 0 ? "   ·   " + Depo : "");
            // A title measuring 300 px puts the clock at x 334. At width 1280 the clock gets 1280
            // - 500 - 334 = 446 px, and it is skipped whenever 40 px or less remains.
            var saatX = 16f + baslikGenislik + 18f;
            var saatGenislik = Width - 500 - saatX;
            if (saatGenislik > 40f)
            {
                using var font = new Font("Segoe UI", Height < 48 ? 8.5f : 9.5f, FontStyle.Bold);
                using var fırca = new SolidBrush(Color.FromArgb(191, 219, 254));
                using var sf = new StringFormat { LineAlignment = StringAlignment.Center, Trimming = StringTrimming.EllipsisCharacter };
                g.DrawString(saatMetni, font, fırca, new RectangleF(saatX, 0f, saatGenislik, Height - 2), sf);
            }

            var kullanici = Oturum.Kullanici;
            var kullaniciMetni = kullanici != null ? kullanici.AdSoyad + "  ·  " + kullanici.FirmaKodu : "";
            using (var font = new Font("Segoe UI", 9.5f))
            using (var fırca = new SolidBrush(Color.FromArgb(203, 213, 225)))
            using (var sf = new StringFormat { Alignment = StringAlignment.Far, LineAlignment = StringAlignment.Center })
            {
                g.DrawString(kullaniciMetni, font, fırca, new RectangleF(Width - 460, 8f, 300f, Height - 16), sf);
            }

            if (!string.IsNullOrEmpty(Kademe))
            {
                using var font = new Font("Segoe UI", 9f, FontStyle.Bold);
                using var fırca = new SolidBrush(Color.FromArgb(250, 204, 21));
                using var sf = new StringFormat { Alignment = StringAlignment.Far, LineAlignment = StringAlignment.Center };
                g.DrawString(Kademe, font, fırca, new RectangleF(Width - 160, 8f, 148f, Height - 16), sf);
            }

            using (var cizgi = new Pen(UiTema.Vurgu, 3f))
                g.DrawLine(cizgi, 0, Height - 1, Width, Height - 1);
        }
    }

    private sealed partial class ToplamPanel : Panel
    {
        private readonly Label _brut;
        private readonly Label _net;
        private readonly Label _doviz;

        public ToplamPanel(bool kompakt)
        {
            var toplamYazi = Ayarlar.Tam("SatisToplamYazi", 0);
            // A configured size is used only when it falls within 12–40. Otherwise, including the
            // default 0, the size is 17 in compact mode and 26 in normal mode, so 50 also falls
            // back.
            float netBoyut = toplamYazi >= 12 && toplamYazi <= 40 ? toplamYazi : kompakt ? 17f : 26f;
            _brut = Et(kompakt ? 8.5f : 9.5f, Color.FromArgb(147, 197, 253), FontStyle.Regular);
            _net = Et(netBoyut, Color.White, FontStyle.Bold);
            var dovizYazi = Ayarlar.Tam("SatisDovizYazi", 0);
            // The same rule applies to the currency label, with a 8–30 range and defaults of 10.5
            // (compact) and 13 (normal).
            float dovizBoyut = dovizYazi >= 8 && dovizYazi <= 30 ? dovizYazi : kompakt ? 10.5f : 13f;
            _doviz = Et(dovizBoyut, Color.FromArgb(191, 219, 254), FontStyle.Bold);

            BackColor = UiTema.MarkaKoyu;
            Padding = new Padding(14, 6, 14, 6);
            DoubleBuffered = true;

            _brut.Location = new Point(14, kompakt ? 5 : 8);
            _doviz.Location = new Point(14, kompakt ? 40 : 60);
            _net.AutoSize = false;
            _net.TextAlign = ContentAlignment.MiddleRight;

            Controls.Add(_brut);
            Controls.Add(_doviz);
            Controls.Add(_net);

            // The net label fills the right half on every resize. A width of 600 gives x 300 and a
            // width of 284.
            SizeChanged += (_, _) =>
                _net.Bounds = new Rectangle(Width / 2, 6, Width - Width / 2 - 16, Height - 12);
        }
    }
}
