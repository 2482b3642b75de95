/*
 * Shows real-estate sale contracts as a list screen built on BaseListForm, with a static helper
 * that supplies the accounting menu. Getir loads sales for the date range in _t1/_t2 and the
 * requested status, then filters them in memory by the search text. SatirDegerleri turns each sale
 * into cells in the order KolonlariKur declares the columns, and HucreRengi colours cells by the
 * text those cells hold. Adding and editing open a modal card form and reload the list only when
 * the card reports a change. Accounting actions get a function that reads the selected ids when an
 * item is clicked, and they get Yenile so they can reload afterwards.
 */
using System.Windows.Forms;
using ElmeMex.Masaustu.Common;
using ElmeMex.Masaustu.Emlak;

namespace ElmeMex.Masaustu.Forms;

/// <summary>EMLAKSATIS — Emlak Satış Sözleşmeleri</summary>
public sealed class EmlakSatisListForm : BaseListForm<EmlakSatis>
{
    /// <summary>
    /// Date range start, one year before today. The top filter bar writes it back and Getir reads
    /// it on every reload.
    /// </summary>
    DateTime _t1 = DateTime.Today.AddYears(-1);
    DateTime _t2 = DateTime.Today;

    protected override string EkranBaslik => "Emlak Satış Sözleşmeleri";
    protected override string AramaIpucu => "Alıcı, satıcı, proje, daire, temsilci ara…";
    protected override bool EkleVar => true;
    protected override bool DuzeltVar => true;
    protected override bool SilVar => true;
    protected override string LogKaynak => "EMLAKSATIS";
    protected override int LogKayitId(EmlakSatis x) => x.Id;
    protected override (string, string)? GeriAlHedef => ("EMLAKSATIS", "EMLAKSATISID");

    protected override IEnumerable<(string, Action<PosButton>)> EkButonlar
    {
        get
        {
            // Ids are passed as a function, not a list, so each menu item reads the selection at
            // the moment it is clicked.
            yield return ("Muhasebe", b => EmlakSatisMuhasebe.Menu(this, b,
                () => SeciliKayitlar.Select(x => x.Id).ToList(), Yenile));

            yield return ("Alıcı Ekstresi", _ => Ekstre());
        }
    }

    /// <summary>
    /// The two callbacks store the chosen dates in the fields. Yenile then reloads with the new
    /// range.
    /// </summary>
    protected override Control? UstFiltreBar() =>
        EmlakUi.TarihBar(_t1, _t2, v => _t1 = v, v => _t2 = v, Yenile);

    /// <summary>
    /// Column order must match the value order in SatirDegerleri, because cells are filled by
    /// position. HucreRengi picks cells by the keys "durum" and "muh", so renaming those keys drops
    /// their colouring.
    /// </summary>
    protected override void KolonlariKur()
    {
        Kol("tarih", "Tarih", 8, DataGridViewContentAlignment.MiddleCenter, null, null, false);
        Kol("durum", "Durum", 6, DataGridViewContentAlignment.MiddleCenter, null, null, false);
        Kol("proje", "Proje", 13, DataGridViewContentAlignment.MiddleLeft, null, null, false);
        Kol("daireler", "Daireler", 10, DataGridViewContentAlignment.MiddleLeft, null, null, false);
        Kol("alici", "Alıcı Ad Soyad", 15, DataGridViewContentAlignment.MiddleLeft, null, null, false);
        Kol("alicitel", "Alıcı Telefon", 9, DataGridViewContentAlignment.MiddleLeft, null, null, true);
        Kol("satici", "Satıcı Ad Soyad", 13, DataGridViewContentAlignment.MiddleLeft, null, null, false);
        Kol("liste", "Liste Fiyatı", 9, DataGridViewContentAlignment.MiddleRight, "N2", null, false);
        Kol("ind", "İndirim", 7, DataGridViewContentAlignment.MiddleRight, "N2", null, false);
        Kol("reel", "Reel Satış", 9, DataGridViewContentAlignment.MiddleRight, "N2", null, false);
        Kol("dvz", "Döviz", 5, DataGridViewContentAlignment.MiddleCenter, null, null, false);
        Kol("komoran", "Komisyon Oran", 6, DataGridViewContentAlignment.MiddleRight, "N2", null, true);
        Kol("kom", "Komisyon Tutar", 8, DataGridViewContentAlignment.MiddleRight, "N2", null, false);
        // TaksitSayisi is cast to decimal in SatirDegerleri so the "0" format applies like the
        // other numeric columns.
        Kol("taksit", "Taksit Sayısı", 5, DataGridViewContentAlignment.MiddleRight, "0", null, false);
        Kol("sonvade", "Son Vade", 8, DataGridViewContentAlignment.MiddleCenter, null, null, false);
        Kol("temsilci", "Satış Temsilcisi", 10, DataGridViewContentAlignment.MiddleLeft, null, null, false);
        Kol("muh", "Muhasebeleşti", 7, DataGridViewContentAlignment.MiddleCenter, null, null, false);
        Kol("kendi", "Kendi Mülkümüz", 6, DataGridViewContentAlignment.MiddleCenter, null, null, true);
        Kol("islemgrup", "İşlem Grubu", 10, DataGridViewContentAlignment.MiddleLeft, null, null, true);
        Kol("mah", "Proje Mah.", 9, DataGridViewContentAlignment.MiddleLeft, null, null, true);
        Kol("ada", "Ada No", 6, DataGridViewContentAlignment.MiddleLeft, null, null, true);
        Kol("parsel", "Parsel", 6, DataGridViewContentAlignment.MiddleLeft, null, null, true);
        Kol("bb", "Bağımsız Bölüm", 7, DataGridViewContentAlignment.MiddleLeft, null, null, true);
        Kol("kat", "Kat", 5, DataGridViewContentAlignment.MiddleLeft, null, null, true);
        Kol("gmadres", "Gayrimenkul Adresi", 16, DataGridViewContentAlignment.MiddleLeft, null, null, true);
        Kol("yetkili", "Şirket Yetkilisi", 10, DataGridViewContentAlignment.MiddleLeft, null, null, true);
        Kol("gelir", "Gelir Hesabı", 12, DataGridViewContentAlignment.MiddleLeft, null, null, true);
        Kol("tacik", "Taksit Açıklama", 14, DataGridViewContentAlignment.MiddleLeft, null, null, true);
        Kol("notlar", "Satış Notları", 14, DataGridViewContentAlignment.MiddleLeft, null, null, true);
        Kol("iptal", "İptal Tarihi", 8, DataGridViewContentAlignment.MiddleCenter, null, null, true);
        Kol("ekleyen", "Ekleyen", 8, DataGridViewContentAlignment.MiddleLeft, null, null, true);
    }

    /// <summary>
    /// A blank or whitespace-only search returns the whole loaded list. Otherwise a sale is kept
    /// when any name, project, flat or representative field contains the text, ignoring case; for
    /// example "ahmet" matches "AHMET YILMAZ". The phone number is matched exactly as typed.
    /// </summary>
    protected override IEnumerable<EmlakSatis> Getir(GridSorgu sorgu)
    {
        var liste = EmlakServis.Satislar(_t1, _t2, sorgu.Durum);
        var q = sorgu.Arama.Trim();
        if (q.Length == 0) return liste;
        return liste.Where(x =>
            x.AliciAdSoyad.Contains(q, StringComparison.OrdinalIgnoreCase) ||
            x.SaticiAdSoyad.Contains(q, StringComparison.OrdinalIgnoreCase) ||
            x.ProjeAdi.Contains(q, StringComparison.OrdinalIgnoreCase) ||
            x.Daireler.Contains(q, StringComparison.OrdinalIgnoreCase) ||
            x.SatisTemsilci.Contains(q, StringComparison.OrdinalIgnoreCase) ||
            x.AliciTel.Contains(q));
    }

    /// <summary>
    /// Positional cells, one per column in KolonlariKur. Dates go through formatting here, while
    /// numbers stay numeric so the column formats apply.
    /// </summary>
    protected override object[] SatirDegerleri(EmlakSatis x) =>
    [
        x.Tarih.ToString("dd.MM.yyyy"),
        x.Iptal ? "İPTAL" : "",
        x.ProjeAdi,
        x.Daireler,
        x.AliciAdSoyad,
        x.AliciTel,
        x.SaticiAdSoyad,
        x.ListeFiyati,
        x.Indirim,
        x.ReelFiyat,
        x.Doviz,
        x.KomisyonOran,
        x.KomisyonTutar,
        (decimal)x.TaksitSayisi,
        EmlakUi.Tarih(x.SonTaksitVade),
        x.SatisTemsilci,
        x.MuhFisId > 0 ? (x.IptalFisId > 0 ? "İPTAL FİŞİ" : "EVET") : "",
        x.KendiMulkumuz ? "Evet" : "",
        x.IslemGrupAdi,
        x.ProjeMah,
        x.ProjeAdaNo,
        x.ProjeParsel,
        x.BagimsizBolum,
        x.Kat,
        x.GmAcikAdres,
        x.SirketYetkilisi,
        x.EmlakFirmaHesapAdi,
        x.TaksitAciklama,
        x.SatisNotlari,
        EmlakUi.Tarih(x.IptalTarih),
        x.Ekleyen
    ];

    /// <summary>
    /// A cell in the status column is red whenever it is non-empty, which only happens for
    /// cancelled sales. In the accounting column, "EVET" is green, "İPTAL FİŞİ" is amber and an
    /// empty cell stays uncoloured.
    /// </summary>
    protected override Color? HucreRengi(string kolonAd, string metin) => kolonAd switch
    {
        "durum" when metin.Length > 0 => Color.FromArgb(220, 38, 38),
        "muh" => metin == "EVET" ? Color.FromArgb(22, 163, 74) : metin.Length > 0 ? Color.FromArgb(217, 119, 6) : null,
        _ => null
    };

    /// <summary>
    /// Cancelled sales are counted separately and left out of the totals, and real prices are
    /// summed per currency. Example: three sales, one cancelled, plus one active at 1000 TL and one
    /// at 500 USD give "2 satış (+1 iptal) · 1,000.00 TL · 500.00 USD", with separators following
    /// the current culture.
    /// </summary>
    protected override string OzetMetni(IReadOnlyList<EmlakSatis> k)
    {
        var aktif = k.Where(x => !x.Iptal).ToList();
        var dovizler = string.Join(" · ", aktif.GroupBy(x => x.Doviz)
            .Select(g => $"{g.Sum(x => x.ReelFiyat):N2} {g.Key}"));
        return $"{aktif.Count} satış{(k.Count > aktif.Count ? $" (+{k.Count - aktif.Count} iptal)" : "")}" +
               (dovizler.Length > 0 ? " · " + dovizler : "");
    }

    protected override string DosyaAdi() => "EmlakSatislari";

    /// <summary>
    /// Id 0 opens the card for a new sale; Duzenle passes the existing id.
    /// </summary>
    protected override void YeniEkle() => Ac(new EmlakSatisKartForm(0));
    protected override void Duzenle(EmlakSatis x) => Ac(new EmlakSatisKartForm(x.Id));

    /// <summary>
    /// Degisti is read before the using block disposes the form, so the list reloads only after a
    /// save or other change.
    /// </summary>
    void Ac(EmlakSatisKartForm f)
    {
        using (f)
        {
            f.ShowDialog(this);
            if (f.Degisti) Yenile();
        }
    }

    /// <summary>
    /// Checks run in order: a record already in the deleted view, then a sale that still has an
    /// accounting voucher, then user confirmation. If the service throws, the message is shown and
    /// the list is not reloaded. The description passed along joins the buyer name and flats with "
    /// \ ".
    /// </summary>
    protected override void SilKaydi(EmlakSatis x)
    {
        if (SeciliDurum == KayitDurum.Silinen) { Bilgi("Bu kayıt zaten silinmiş."); return; }
        if (x.MuhFisId > 0) { Bilgi("Entegrasyonu iptal etmelisiniz (Muhasebe → Entegrasyonu İptal Et)."); return; }
        if (!Mesaj.Onay(this, $"{x.Tarih:dd.MM.yyyy} — {x.AliciAdSoyad} / {x.Daireler} satışı silinsin mi?\nDairelerin SATILDI işareti kaldırılır.", "CyvoDor"))
            return;
        try { EmlakServis.SatisSil(x.Id, x.AliciAdSoyad + " \\ " + x.Daireler); Yenile(); }
        catch (Exception ex) { Mesaj.Uyari(this, ex.Message, "CyvoDor"); }
    }

    void Ekstre()
    {
        // The statement needs exactly one selected sale. It opens the buyer account and labels it
        // with the account name and flats.
        if (SeciliKayitlar.Count != 1) { Bilgi("Ekstre için tek bir satış seçin."); return; }
        var s = SeciliKayitlar[0];
        EmlakUi.HesapEkstresi(this, s.AliciHesapId, s.AliciHesapAdi + " — " + s.Daireler);
    }
}

/// <summary>Muhasebe düğmesinin menüsü ve işlemleri.</summary>
internal static class EmlakSatisMuhasebe
{
    /// <summary>
    /// A new menu is built on every button press and shown under the button's bottom-left corner.
    /// Each item calls idler again, so it acts on the selection at click time.
    /// </summary>
    public static void Menu(IWin32Window sahip, Control b, Func<List<int>> idler, Action yenile)
    {
        var m = new ContextMenuStrip { Font = new Font("Segoe UI", 10f) };
        m.Items.Add("Muhasebeye Entegre Et", null, (_, _) => Entegre(sahip, idler(), yenile));
        m.Items.Add("Muhasebe Fişini Göster", null, (_, _) => FisGoster(sahip, idler(), false));
        m.Items.Add("İptal Fişini Göster", null, (_, _) => FisGoster(sahip, idler(), true));
        m.Items.Add(new ToolStripSeparator());
        m.Items.Add("Satış İptalini Entegre Et (ters mahsup)", null, (_, _) => IptalEntegre(sahip, idler(), yenile));
        m.Items.Add("Entegrasyonu İptal Et", null, (_, _) => EntegrasyonIptal(sahip, idler(), yenile));
        m.Show(b, new Point(0, b.Height));
    }

    /// <summary>
    /// Each sale is integrated in its own try, so one failure does not stop the rest. The list
    /// reloads once after the loop, even if all of them fail, and at most ten errors are listed.
    /// tekFis keeps the last voucher id and is offered for viewing only when exactly one sale
    /// succeeded. Example: three sales with one failure show the warning "2 satış…" and no success
    /// message.
    /// </summary>
    static void Entegre(IWin32Window sahip, List<int> idler, Action yenile)
    {
        if (idler.Count == 0) { Mesaj.Bilgi(sahip, "Önce bir ya da daha çok satış seçin.", "CyvoDor"); return; }
        if (!Mesaj.Onay(sahip, $"Sözleşmeye göre muhasebe kaydı oluşturulacaktır ({idler.Count} satış).", "CyvoDor")) return;
        var hatalar = new List<string>();
        int tekFis = 0, basarili = 0;
        foreach (var id in idler)
        {
            try { tekFis = EmlakServis.MuhasebeyeEntegreEt(id); basarili++; }
            catch (Exception ex) { hatalar.Add($"#{id}: {ex.Message}"); }
        }
        yenile();
        if (hatalar.Count > 0)
            Mesaj.Uyari(sahip, $"{basarili} satış entegre edildi.\n\nYapılamayanlar:\n{string.Join("\n", hatalar.Take(10))}", "CyvoDor");
        if (basarili == 1 && tekFis > 0 && Mesaj.Onay(sahip, "Muhasebe fişi oluşturuldu. Görmek ister misiniz?", "CyvoDor"))
            EmlakUi.FisGoster(sahip, tekFis);
        else if (basarili > 1 && hatalar.Count == 0)
            Mesaj.Bilgi(sahip, $"{basarili} satış muhasebeye entegre edildi.", "CyvoDor");
    }

    /// <summary>
    /// When iptal is true, the cancellation voucher is shown instead of the sale voucher. If the
    /// sale can no longer be loaded, nothing is shown and no message appears.
    /// </summary>
    static void FisGoster(IWin32Window sahip, List<int> idler, bool iptal)
    {
        if (idler.Count != 1) { Mesaj.Bilgi(sahip, "Tek bir satış seçin.", "CyvoDor"); return; }
        var x = EmlakServis.SatisGetir(idler[0]);
        if (x == null) return;
        var fis = iptal ? x.IptalFisId : x.MuhFisId;
        if (fis <= 0) { Mesaj.Bilgi(sahip, iptal ? "Bu satışın iptal fişi yok." : "Bu satış muhasebeye entegre edilmemiş.", "CyvoDor"); return; }
        EmlakUi.FisGoster(sahip, fis);
    }

    /// <summary>
    /// Creates a single reversing voucher for one sale. The list reloads before the user is asked
    /// whether to view it, and service errors appear as a warning.
    /// </summary>
    static void IptalEntegre(IWin32Window sahip, List<int> idler, Action yenile)
    {
        if (idler.Count != 1) { Mesaj.Bilgi(sahip, "Tek bir satış seçin.", "CyvoDor"); return; }
        if (!Mesaj.Onay(sahip, "Satış iptal ters mahsup fişi oluşturulacaktır.", "CyvoDor")) return;
        try
        {
            var fis = EmlakServis.IptalEntegreEt(idler[0]);
            yenile();
            if (Mesaj.Onay(sahip, "Muhasebe iptal fişi oluşturuldu. Görmek ister misiniz?", "CyvoDor"))
                EmlakUi.FisGoster(sahip, fis);
        }
        catch (Exception ex) { Mesaj.Uyari(sahip, ex.Message, "CyvoDor"); }
    }

    /// <summary>
    /// For one sale, removes the accounting link; per the confirmation text, this also deletes its
    /// voucher and any cancellation voucher. Afterwards, SilKaydi's voucher check no longer blocks
    /// deleting the sale.
    /// </summary>
    static void EntegrasyonIptal(IWin32Window sahip, List<int> idler, Action yenile)
    {
        if (idler.Count != 1) { Mesaj.Bilgi(sahip, "Tek bir satış seçin.", "CyvoDor"); return; }
        if (!Mesaj.Onay(sahip, "Entegrasyon iptal edilsin mi? (Satışın muhasebe fişi ve varsa iptal fişi silinir.)", "CyvoDor")) return;
        try
        {
            EmlakServis.EntegrasyonuIptalEt(idler[0]);
            yenile();
            Mesaj.Bilgi(sahip, "Entegrasyon iptal edildi.", "CyvoDor");
        }
        catch (Exception ex) { Mesaj.Uyari(sahip, ex.Message, "CyvoDor"); }
    }
}
