/*
 * Provides the cheque and promissory note list screen on top of BaseListForm by supplying its
 * columns, row values, search, summary text and add, edit and delete handlers. Records are loaded
 * for a due-date range kept in two fields, which the date pickers in the top filter bar set and
 * Getir reads on each reload. Add and edit open the card dialog, and the extra row action opens
 * the transaction dialog only for records in the Giriş or Çıkış status group. A successful dialog
 * or delete calls Yenile to reload the grid.
 */
using ElmeMex.Masaustu.Auth;
using ElmeMex.Masaustu.Common;
using ElmeMex.Masaustu.Satis;

namespace ElmeMex.Masaustu.Forms;

/// <summary>
/// Çek/Senet Listesi. Vade aralığı + filtre. Düzenleme çek/senet kartında yapılır.
/// </summary>
public sealed class CekSenetListForm : BaseListForm<CekKayit>
{
    /// <summary>
    /// The default range is the current calendar year, 1 January to 31 December.
    /// </summary>
    private DateTime _t1 = new(DateTime.Today.Year, 1, 1);
    private DateTime _t2 = new(DateTime.Today.Year, 12, 31);

    protected override string EkranBaslik => "Çek Senet Listesi";
    protected override string AramaIpucu => "Çek no, hesap, banka veya ilk sahibi ara…";
    protected override bool EkleVar => true;
    protected override bool DuzeltVar => true;
    protected override bool SilVar => true;
    protected override string LogKaynak => "CEKLER";
    /// <summary>
    /// Log entries for this screen are keyed by the record's CekId.
    /// </summary>
    protected override int LogKayitId(CekKayit c) => c.CekId;

    /// <summary>Satır menüsü "Çek İşlem" — sadece Giriş/Çıkış durum grubundaki çek/senet için
    /// işlem penceresi açılır; aksi durumda kullanıcıya anlaşılır bir mesaj gösterilir.</summary>
    protected override System.Collections.Generic.IEnumerable<(string, System.Action<CekKayit>)> EkIslemler
    {
        get
        {
            yield return ("Çek İşlem", c => CekIslemAc(c));
        }
    }

    private void CekIslemAc(CekKayit c)
    {
        // The group comes from the latest status id, not from CekDurumId, so a record that has
        // already been moved on is judged by where it is now.
        var grup = MuhasebeFisTuruKatalogu.CekDurumGrubu(c.SonCekDurumId);
        // Çek İşlemi yalnızca GİRİŞ veya ÇIKIŞ durum grubundaki çek/senet için yapılabilir.
        if (grup != "Giriş" && grup != "Çıkış")
        {
            Mesaj.Goster(this, $"\"{c.CekNo}\" çeki/seneti zaten {c.SonCekDurumAdi} durumunda — tekrar tahsilat/ödeme işlemi yapılamaz.", "CyvoDor", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // The dialog is disposed when the method exits, and the list reloads only when the dialog
        // returns OK.
        using var f = new CekIslemForm(c);
        if (f.ShowDialog(this) == DialogResult.OK)
            Yenile();
    }

    protected override Control? UstFiltreBar()
    {
        var bar = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, BackColor = UiTema.Panel, Padding = new Padding(8, 6, 8, 2), WrapContents = false };
        var lblV = Etiket("Vade:");
        // Only the field is updated and nothing reloads until Listele is clicked; .Date drops the
        // time so each bound is a whole day.
        var pT1 = Picker(_t1); pT1.ValueChanged += (_, _) => _t1 = pT1.Value.Date;
        var lblD = Etiket("—");
        var pT2 = Picker(_t2); pT2.ValueChanged += (_, _) => _t2 = pT2.Value.Date;
        var btnYenile = new PosButton { Text = "Listele", Renk = Color.FromArgb(37, 99, 235), RenkAlt = Color.FromArgb(29, 78, 216), UstMetin = Color.White, Size = new Size(96, 34), Margin = new Padding(10, 2, 0, 2) };
        // Reloading makes Getir read the current _t1 and _t2.
        btnYenile.Click += (_, _) => Yenile();
        bar.Controls.Add(lblV); bar.Controls.Add(pT1); bar.Controls.Add(lblD); bar.Controls.Add(pT2); bar.Controls.Add(btnYenile);
        return bar;
    }

    private static Label Etiket(string t) => new() { Text = t, AutoSize = true, ForeColor = UiTema.Metin, Font = new Font("Segoe UI", 9.5f, FontStyle.Bold), Margin = new Padding(8, 10, 4, 0) };
    private static DateTimePicker Picker(DateTime v) => new() { Format = DateTimePickerFormat.Short, Value = v, Width = 120, Font = new Font("Segoe UI", 10f), Margin = new Padding(0, 5, 0, 0) };

    protected override void KolonlariKur()
    {
        Kol("vade", "Vade", 9, hiz: DataGridViewContentAlignment.MiddleCenter);
        Kol("tur", "Çek Tür", 10, hiz: DataGridViewContentAlignment.MiddleLeft);
        Kol("durum", "Çek Durum", 16, hiz: DataGridViewContentAlignment.MiddleLeft);
        Kol("sondurum", "Çek Son Durum", 16, hiz: DataGridViewContentAlignment.MiddleLeft);
        Kol("cekno", "Çek No", 9, hiz: DataGridViewContentAlignment.MiddleLeft);
        Kol("hesap", "Hesap", 16, hiz: DataGridViewContentAlignment.MiddleLeft);
        Kol("banka", "Banka", 12, hiz: DataGridViewContentAlignment.MiddleLeft);
        Kol("tutar", "Tutar", 9, hiz: DataGridViewContentAlignment.MiddleRight, fmt: "N2");
        Kol("doviz", "Döviz", 6, hiz: DataGridViewContentAlignment.MiddleCenter);
        Kol("cekhesap", "Çek Hesabı", 13, hiz: DataGridViewContentAlignment.MiddleLeft);
        Kol("ilksahibi", "İlk Sahibi", 13, hiz: DataGridViewContentAlignment.MiddleLeft);
        Kol("sehir", "Şehir", 9, hiz: DataGridViewContentAlignment.MiddleLeft);
        Kol("teslimeden", "Teslim Eden", 11, hiz: DataGridViewContentAlignment.MiddleLeft);
        Kol("teslimalan", "Teslim Alan", 11, hiz: DataGridViewContentAlignment.MiddleLeft);
        Kol("notlar", "Notlar", 14, hiz: DataGridViewContentAlignment.MiddleLeft);
    }

    /// <summary>
    /// The status filter and date range go to the service, and the text search then filters the
    /// result in memory.
    /// </summary>
    protected override IEnumerable<CekKayit> Getir(GridSorgu sorgu)
    {
        var kayitlar = CekSenetServis.Listele(sorgu.Durum, _t1, _t2);
        // A blank or whitespace-only search returns the loaded list unchanged; a search of " 123 "
        // is trimmed and matches any record whose cheque number, account name, bank or first owner
        // contains "123", ignoring case.
        var q = sorgu.Arama.Trim();
        if (q.Length == 0) return kayitlar;
        return kayitlar.Where(c =>
            c.CekNo.Contains(q, StringComparison.OrdinalIgnoreCase) ||
            c.HesapAdi.Contains(q, StringComparison.OrdinalIgnoreCase) ||
            c.Banka.Contains(q, StringComparison.OrdinalIgnoreCase) ||
            c.IlkSahibi.Contains(q, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The values must stay in the same order as the fifteen columns in KolonlariKur; account names
    /// fall back to their codes when the name is empty, and the amount column shows TlTutar.
    /// </summary>
    protected override object[] SatirDegerleri(CekKayit c) =>
    [
        c.Vade.ToString("dd.MM.yyyy"), c.CekTurAdi, c.CekDurumAdi, c.SonCekDurumAdi, c.CekNo,
        c.HesapAdi.Length > 0 ? c.HesapAdi : c.HesapKodu, c.Banka, c.TlTutar, c.Doviz,
        c.CekHesapAdi.Length > 0 ? c.CekHesapAdi : c.CekHesapKodu, c.IlkSahibi, c.Sehir,
        c.TeslimEden, c.TeslimAlan, c.Notlar
    ];

    /// <summary>
    /// The total sums TlTutar, so two records of 100 and 250.5 give "2 çek/senet · toplam 350.50",
    /// with separators following the current culture.
    /// </summary>
    protected override string OzetMetni(IReadOnlyList<CekKayit> k) => $"{k.Count} çek/senet · toplam {k.Sum(c => c.TlTutar):N2}";
    protected override string DosyaAdi() => "CekSenetListesi";

    protected override void YeniEkle()
    {
        // Id 0 opens the card for a new record.
        using var f = new CekSenetKartForm(0);
        if (f.ShowDialog(this) == DialogResult.OK)
            Yenile();
    }

    protected override void Duzenle(CekKayit c)
    {
        using var f = new CekSenetKartForm(c.CekId);
        if (f.ShowDialog(this) == DialogResult.OK)
            Yenile();
    }

    protected override void SilKaydi(CekKayit c)
    {
        // The checks run in this order: a record already shown as deleted, then missing full
        // permission, then the user's confirmation.
        if (SeciliDurum == KayitDurum.Silinen) { Bilgi("Bu kayıt zaten silinmiş."); return; }
        if (!Oturum.Yetki.TamYetki)
        { Mesaj.Goster(this, "Çek/senet silme yetkiniz yok.", icon: MessageBoxIcon.Warning); return; }
        if (Mesaj.Goster(this, $"\"{c.CekNo}\" çeki/seneti silinsin mi?\n(Kayıt gizlenir, fiziksel silinmez.\nOluşan muhasebe fişi ETKİLENMEZ — gerekiyorsa Muhasebe Fişleri'nden ayrıca silinmeli.)", "CyvoDor", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            return;
        // The list reloads only after Sil returns; if Sil throws, its message is shown and the
        // grid is left as it was.
        try { CekSenetServis.Sil(c); Yenile(); }
        catch (Exception ex) { Mesaj.Goster(this, "Silinemedi:\n" + ex.Message, icon: MessageBoxIcon.Error); }
    }
}
