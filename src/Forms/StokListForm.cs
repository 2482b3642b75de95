/*
 * Shows the stock card list with create, edit, soft-delete and per-item movement history, plus a
 * warehouse strip that scopes the optional Giren/Çıkan/Kalan balance columns. OnLoad fills the
 * warehouse combo from the user's rights and then hooks its change event. Getir reloads rows
 * whenever Yenile runs and adds balances only while the toggle is on. The toggle flag and the
 * selected warehouse id are kept in fields that Getir reads on each reload, so changing either one
 * and calling Yenile is enough to refresh the grid.
 */
using ElmeMex.Masaustu.Common;
using ElmeMex.Masaustu.Satis;

namespace ElmeMex.Masaustu.Forms;

public sealed class StokListForm : BaseListForm<StokListeSatir>
{
    private bool _bakiyeAcik;   // "Bakiye Göster" — Giren/Çıkan/Kalan hareketlerden ayakta hesap
    // Bakiye/hareket deposu seçimi — üst filtre şeridi.
    private readonly ComboBox _depoKombo = new()
    {
        DropDownStyle = ComboBoxStyle.DropDownList, Width = 240,
        Font = new Font("Segoe UI", 10f), Location = new Point(118, 7),
    };
    private Panel? _depoSerit;
    private volatile int _bakiyeDepoId;   // arka plan iş parçacığından okunur — 0 = tüm depolar
    private volatile bool _depoHataGosterildi;   // DB hatası popup'ı tek kez — periyodik yenilemede her 15 sn'de bir açılır-kapanır olmasın

    protected override string EkranBaslik => "Stok Kartı";
    protected override string AramaIpucu => "Ad, barkod veya kod ara…";
    protected override bool EkleVar => true;
    protected override bool DuzeltVar => true;
    protected override bool SilVar => true;
    protected override bool DetayVar => true;
    protected override string DetayBaslik => "Hareketler";
    protected override string? LogKaynak => "STOK";
    protected override int LogKayitId(StokListeSatir s) => s.StokId;
    protected override (string, string)? GeriAlHedef => ("STOK", "STOKID");

    protected override IEnumerable<(string, Action<PosButton>)> EkButonlar =>
        new[] { ("Bakiye Göster", (Action<PosButton>)BakiyeToggle) };

    /// <summary>
    /// Builds the strip with a label, the shared combo and a hint, and keeps the panel in
    /// _depoSerit so OnLoad can reposition it; if this is never called, _depoSerit stays null and
    /// OnLoad skips the move.
    /// </summary>
    protected override Control UstFiltreBar()
    {
        var p = new Panel { Height = 40, BackColor = UiTema.Panel, Padding = new Padding(12, 0, 12, 0) };
        p.Controls.Add(new Label
        {
            Text = "Bakiye Deposu:", AutoSize = true, Location = new Point(14, 11),
            ForeColor = UiTema.Metin, Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
        });
        p.Controls.Add(_depoKombo);
        p.Controls.Add(new Label
        {
            Text = "(\"Bakiye Göster\" açıkken Giren / Çıkan / Kalan bu depoya göre hesaplanır)",
            AutoSize = true, Location = new Point(370, 11), ForeColor = UiTema.MetinSoluk,
            Font = new Font("Segoe UI", 9f),
        });
        _depoSerit = p;
        return p;
    }

    protected override void OnLoad(EventArgs e)
    {
        // Depo şeridi, araç çubuğunun sırasına taşınır.
        if (_depoSerit != null)
            Controls.SetChildIndex(_depoSerit, Controls.GetChildIndex(AracCubuguPaneli));

        // The combo is filled before the handler is attached, so the SelectedIndex set inside
        // DepolariYukle does not trigger a refresh; that is why DepolariYukle writes _bakiyeDepoId
        // itself.
        DepolariYukle();
        _depoKombo.SelectedIndexChanged += (_, _) =>
        {
            // A missing or non-DepoOge selection falls back to 0, the all-warehouses id.
            _bakiyeDepoId = (_depoKombo.SelectedItem as DepoOge)?.Id ?? 0;
            // Without balances the selected warehouse affects no column, so reloading would be
            // wasted.
            if (_bakiyeAcik) Yenile();
        };
        base.OnLoad(e);
    }

    /// <summary>
    /// Full-rights users get "Tüm Depolar" (id 0) first and then every warehouse; other users get
    /// only the row whose DEPOID equals their own DepoId. For example, a full-rights user with
    /// three warehouses sees four items with index 0 selected.
    /// </summary>
    private void DepolariYukle()
    {
        var k        = Auth.Oturum.Kullanici;
        bool tamYetki = Auth.Oturum.Yetki.TamYetki;
        if (tamYetki) _depoKombo.Items.Add(new DepoOge(0, "Tüm Depolar"));
        try
        {
            foreach (System.Data.DataRow r in Auth.KullaniciServis.Depolar().Rows)
            {
                int id = Convert.ToInt32(r["DEPOID"]);
                // Non-full users skip every warehouse except their own.
                if (!tamYetki && id != k.DepoId) continue;
                _depoKombo.Items.Add(new DepoOge(id, r["DEPOADI"]?.ToString() ?? ""));
            }
        }
        catch { /* depo listesi çökmese de araç çubuğu düzgün gelsin */ }
        // If loading failed or no row matched, a single id 0 item is added so that SelectedIndex =
        // 0 and the cast below always have an item.
        if (_depoKombo.Items.Count == 0) _depoKombo.Items.Add(new DepoOge(0, "Tüm Depolar"));
        _depoKombo.SelectedIndex = 0;
        // At least one item exists here, so the cast result is not null.
        _bakiyeDepoId            = (_depoKombo.SelectedItem as DepoOge)!.Id;
        // Yalnız kendi deposu varsa kombo zaten tek seçenekli — kilitlemek yerine basitçe kapat.
        _depoKombo.Enabled       = _depoKombo.Items.Count > 1;
    }

    protected override void KolonlariKur()
    {
        // Each Kol call adds one grid column; the last three pass no query expression, unlike the
        // rest, and their values come from the row's Giren/Cikan/Kalan fields.
        Kol("stokid", "Stok ID", 8, System.Windows.Forms.DataGridViewContentAlignment.MiddleRight, "0", "s.STOKID", true);
        Kol("adi", "Stok Adı", 26, System.Windows.Forms.DataGridViewContentAlignment.MiddleLeft, null, "s.ADI");
        Kol("grup", "Grup", 13, System.Windows.Forms.DataGridViewContentAlignment.MiddleLeft, null, "ISNULL(g.GRUPADI,'')");
        Kol("barkod", "Barkod", 12, System.Windows.Forms.DataGridViewContentAlignment.MiddleLeft, null, "s.BARKOD");
        Kol("birim", "Birim", 7, System.Windows.Forms.DataGridViewContentAlignment.MiddleCenter, null, "s.BIRIM");
        Kol("okc", "ÖKC", 5, System.Windows.Forms.DataGridViewContentAlignment.MiddleCenter, null, "s.GGRUP");
        Kol("plu", "PLU No", 6, System.Windows.Forms.DataGridViewContentAlignment.MiddleCenter, null, "LTRIM(RTRIM(ISNULL(s.PLUNO,'')))");
        Kol("alis", "Alış Fiyatı", 10, System.Windows.Forms.DataGridViewContentAlignment.MiddleRight, "N2", "ISNULL(s.SALISFIYAT,0)");
        Kol("fiyat", "S.Fiyat 1", 10, System.Windows.Forms.DataGridViewContentAlignment.MiddleRight, "N2", "ISNULL(s.SFIYAT1,0)");
        Kol("doviz", "Döviz", 6, System.Windows.Forms.DataGridViewContentAlignment.MiddleCenter, null, "LTRIM(RTRIM(ISNULL(s.SDOVIZ1,'TL')))");
        // The extra price and currency pairs start hidden because varsayilanGizli is set.
        Kol("fiyat2", "S.Fiyat 2", 10, System.Windows.Forms.DataGridViewContentAlignment.MiddleRight, "N2", "ISNULL(s.SFIYAT2,0)", varsayilanGizli: true);
        Kol("doviz2", "Döviz 2", 6, System.Windows.Forms.DataGridViewContentAlignment.MiddleCenter, null, "LTRIM(RTRIM(ISNULL(s.SDOVIZ2,'TL')))", varsayilanGizli: true);
        Kol("fiyat3", "S.Fiyat 3", 10, System.Windows.Forms.DataGridViewContentAlignment.MiddleRight, "N2", "ISNULL(s.SFIYAT3,0)", varsayilanGizli: true);
        Kol("doviz3", "Döviz 3", 6, System.Windows.Forms.DataGridViewContentAlignment.MiddleCenter, null, "LTRIM(RTRIM(ISNULL(s.SDOVIZ3,'TL')))", varsayilanGizli: true);
        Kol("skdv", "Satış KDV", 8, System.Windows.Forms.DataGridViewContentAlignment.MiddleRight, "0.#", "ISNULL(s.SATISKDV,0)");
        Kol("giren", "Giren", 8, System.Windows.Forms.DataGridViewContentAlignment.MiddleRight, "N2");
        Kol("cikan", "Çıkan", 8, System.Windows.Forms.DataGridViewContentAlignment.MiddleRight, "N2");
        Kol("kalan", "Kalan", 9, System.Windows.Forms.DataGridViewContentAlignment.MiddleRight, "N2");
    }

    protected override IEnumerable<StokListeSatir> Getir(GridSorgu sorgu)
    {
        var liste = StokFiyatServis.Liste(sorgu);
        // Balances are filled only while "Bakiye Göster" is on, for the warehouse in the strip.
        if (_bakiyeAcik) DepoFisServis.BakiyeDoldur(liste, _bakiyeDepoId);
        return liste;
    }

    /// <summary>
    /// Values are listed in the same order as the 18 columns in KolonlariKur, so adding or moving a
    /// column means adding or moving its value at the same position.
    /// </summary>
    protected override object[] SatirDegerleri(StokListeSatir s) => new object[]
    {
        s.StokId, s.Ad, s.GrupAd, s.Barkod, s.Birim, s.OkcKisim, s.PluNo, s.AlisFiyat,
        s.SFiyat1, s.SDoviz1, s.SFiyat2, s.SDoviz2, s.SFiyat3, s.SDoviz3, s.SatisKdv, s.Giren, s.Cikan, s.Kalan
    };

    protected override Color? HucreRengi(string kolonAd, string metin)
    {
        // Only the formatted Kalan text is checked; for example "-3.00" starts with '-' and is
        // drawn in the danger color, while "0.00" keeps the default.
        if (kolonAd == "kalan" && metin.StartsWith('-')) return UiTema.Tehlike;   // negatif stok
        return null;
    }

    /// <summary>
    /// Flips the balance flag, restyles the button for the new state, repaints it, and reloads so
    /// that Getir runs again with the new flag.
    /// </summary>
    private void BakiyeToggle(PosButton b)
    {
        _bakiyeAcik = !_bakiyeAcik;
        b.Text = _bakiyeAcik ? "✓ Bakiye Açık" : "Bakiye Göster";
        b.Renk = _bakiyeAcik ? UiTema.Basari : Color.FromArgb(0xD9, 0x77, 0x06);
        b.RenkAlt = _bakiyeAcik ? UiTema.BasariKoyu : Color.FromArgb(0x92, 0x40, 0x0E);
        b.Invalidate();
        Yenile();
    }

    protected override string? OzetMetni(IReadOnlyList<StokListeSatir> kayitlar) => $"{kayitlar.Count} stok";
    protected override string DosyaAdi() => "StokListesi";

    protected override void YeniEkle()
    {
        using var f = new StokKartForm();
        if (f.ShowDialog(this) == DialogResult.OK) Yenile();
    }

    protected override void Duzenle(StokListeSatir s)
    {
        using var f = new StokKartForm(stokId: s.StokId);
        if (f.ShowDialog(this) == DialogResult.OK) Yenile();
    }

    protected override void SilKaydi(StokListeSatir s)
    {
        // Checks run in order: already deleted, then full rights, then user confirmation; the
        // service is called only when all three pass, and any exception is shown instead of being
        // thrown.
        if (SeciliDurum == KayitDurum.Silinen) { Bilgi("Bu kayıt zaten silinmiş."); return; }
        if (!Auth.Oturum.Yetki.TamYetki)
        { Mesaj.Goster(this, "Stok silme yetkiniz yok.", "CyvoDor", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
        if (Mesaj.Goster(this,
            $"“{s.Ad}” stoğu silinsin mi?\n(Kayıt pasifleştirilir, fiziksel silinmez.)",
            "CyvoDor", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        try { StokKartServis.Sil(s.StokId); Yenile(); }
        catch (Exception ex) { Mesaj.Goster(this, "Silinemedi:\n" + ex.Message, "CyvoDor", MessageBoxButtons.OK, MessageBoxIcon.Error); }
    }

    /// <summary>
    /// Builds its own warehouse list with the same rights rule as DepolariYukle, independent of the
    /// strip selection, and opens the movement dialog for this stock.
    /// </summary>
    protected override void Detay(StokListeSatir s)
    {
        var k        = Auth.Oturum.Kullanici;
        bool tamYetki = Auth.Oturum.Yetki.TamYetki;
        var depolar  = new List<(int Id, string Ad)>();
        if (tamYetki) depolar.Add((0, "Tüm Depolar"));
        try
        {
            foreach (System.Data.DataRow r in Auth.KullaniciServis.Depolar().Rows)
            {
                int id = Convert.ToInt32(r["DEPOID"]);
                if (!tamYetki && id != k.DepoId) continue;
                depolar.Add((id, r["DEPOADI"]?.ToString() ?? ""));
            }
        }
        catch { /* depo listesi çökmese de hareketler gelsin */ }
        // The initial warehouse is 0 for full-rights users and the user's own DepoId otherwise;
        // when the list is empty it is 0.
        int depoId = depolar.Count > 0 ? (tamYetki ? 0 : k.DepoId) : 0;

        // With no warehouses to offer, the dialog overload without a warehouse selector is used.
        if (depolar.Count == 0)
        {
            EkstreDialog.Goster(this, "Stok Hareketleri", s.Ad + "  (" + s.Barkod + ")", HareketKaynak(),
                (t1, t2) => StokKartServis.Hareketler(s.StokId, t1, t2, depoId),
                "MIKTAR", "TOPLAM", "MTOPLAM");
            return;
        }

        // The query lambda and the id => depoId = id callback share the captured depoId local, so
        // a warehouse picked in the dialog changes the depot passed to the next Hareketler call.
        EkstreDialog.Goster(this, "Stok Hareketleri", s.Ad + "  (" + s.Barkod + ")", HareketKaynak(),
            (t1, t2) => StokKartServis.Hareketler(s.StokId, t1, t2, depoId),
            depolar, depoId, id => depoId = id,
            "MIKTAR", "TOPLAM", "MTOPLAM");
    }

    /// <summary>
    /// Describes the movement report: field name, heading, relative width and format; MIKTAR,
    /// TOPLAM and MTOPLAM, passed to the dialog, are among the numeric fields defined here.
    /// </summary>
    private static Rapor.RaporVeriKaynak HareketKaynak()
    {
        var k = new Rapor.RaporVeriKaynak { Anahtar = "STOK_HAREKET", Baslik = "Stok Hareketleri" };
        k.Alanlar.Add(new Rapor.RaporAlan { Ad = "TARIH", Baslik = "Tarih", Agirlik = 11, Fmt = "dd.MM.yyyy" });
        k.Alanlar.Add(new Rapor.RaporAlan { Ad = "ISLEM", Baslik = "İşlem", Agirlik = 12 });
        k.Alanlar.Add(new Rapor.RaporAlan { Ad = "DEPOADI", Baslik = "Depo", Agirlik = 14 });
        k.Alanlar.Add(new Rapor.RaporAlan { Ad = "MIKTAR", Baslik = "Miktar", Agirlik = 10, Sayisal = true, Fmt = "N2" });
        k.Alanlar.Add(new Rapor.RaporAlan { Ad = "FBFIYAT", Baslik = "Birim Fiyat", Agirlik = 11, Sayisal = true, Fmt = "N2" });
        k.Alanlar.Add(new Rapor.RaporAlan { Ad = "TOPLAM", Baslik = "Toplam", Agirlik = 11, Sayisal = true, Fmt = "N2" });
        k.Alanlar.Add(new Rapor.RaporAlan { Ad = "FBMALIYET", Baslik = "Maliyet", Agirlik = 11, Sayisal = true, Fmt = "N2" });
        k.Alanlar.Add(new Rapor.RaporAlan { Ad = "MTOPLAM", Baslik = "Maliyet Toplamı", Agirlik = 12, Sayisal = true, Fmt = "N2" });
        k.Alanlar.Add(new Rapor.RaporAlan { Ad = "CARIUNVANI", Baslik = "Cari", Agirlik = 17 });
        k.Alanlar.Add(new Rapor.RaporAlan { Ad = "KDEPOADI", Baslik = "Karşı Depo", Agirlik = 14 });
        return k;
    }

    /// <summary>
    /// Combo item pairing a warehouse id with its name; ToString returns the name because the
    /// ComboBox displays items through ToString.
    /// </summary>
    private sealed record DepoOge(int Id, string Ad)
    {
        public override string ToString() => Ad;
    }
}
