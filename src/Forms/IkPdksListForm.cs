/*
 * Lists time-clock movements for the range chosen in the IkTarihBar and narrows them in memory by
 * the search text. Adding and editing open IkPdksKartForm, deleting calls IkPuantajServis, and the
 * Excel button opens IkPdksAktarForm. The grid is reloaded after an OK dialog or a delete.
 */
using ElmeMex.Masaustu.Common;
using ElmeMex.Masaustu.IK;

namespace ElmeMex.Masaustu.Forms;

/// <summary>IK_PDKS — hareketler. Üstte tarih aralığı; elle girilir ya da
/// "Excel'den Aktar" ile doluyor.</summary>
public sealed class IkPdksListForm : BaseListForm<IkPdks>
{
    // Varsayılan aralık: son 7 gün.
    readonly IkTarihBar _tarih = new(7);

    protected override string EkranBaslik => "PDKS Hareketleri";
    protected override bool EkleVar => true;
    protected override bool DuzeltVar => true;
    protected override bool SilVar => true;
    protected override bool BelgeVar => false;
    protected override bool DurumSekmeleriVar => false;
    protected override string AramaIpucu => "Personel, sicil no…";
    protected override string LogKaynak => "IK_PDKS";
    protected override int LogKayitId(IkPdks x) => x.Id;

    /// <summary>
    /// Changing either date in the bar reloads the grid through Yenile.
    /// </summary>
    protected override Control UstFiltreBar() => _tarih.Kur(() => Yenile(),
        new Label { Text = "Giriş-çıkış hareketleri — elle girilir ya da Excel'den aktarılır (cihaz bağlantısı sonra).",
            AutoSize = true, ForeColor = UiTema.MetinSoluk, Font = new Font("Segoe UI", 9f), Margin = new Padding(14, 11, 0, 0) });

    protected override void KolonlariKur()
    {
        Kol("zaman", "Tarih / Saat", 12, DataGridViewContentAlignment.MiddleCenter);
        Kol("gun", "Gün", 7, DataGridViewContentAlignment.MiddleLeft);
        Kol("sicil", "Sicil", 6, DataGridViewContentAlignment.MiddleLeft);
        Kol("ad", "Personel", 16, DataGridViewContentAlignment.MiddleLeft);
        Kol("dep", "Departman", 11, DataGridViewContentAlignment.MiddleLeft);
        Kol("yon", "Yön", 6, DataGridViewContentAlignment.MiddleCenter);
        Kol("kay", "Kaynak", 6, DataGridViewContentAlignment.MiddleLeft);
        Kol("cihaz", "Cihaz / Dosya", 10, DataGridViewContentAlignment.MiddleLeft);
        Kol("ack", "Açıklama", 14, DataGridViewContentAlignment.MiddleLeft);
    }

    protected override IEnumerable<IkPdks> Getir(GridSorgu sorgu)
    {
        // The whole date range is fetched from the service first, and the search below only
        // narrows that list.
        var liste = IkPuantajServis.Hareketler(_tarih.Bas.Value, _tarih.Bit.Value);
        string q = sorgu.Arama.Trim();
        // A blank or whitespace-only search returns the whole range. Names match
        // case-insensitively in the current culture, while SicilNo uses plain Contains, which is
        // case-sensitive.
        return q.Length == 0 ? liste : liste.Where(x =>
            x.PersonelAdi.Contains(q, StringComparison.CurrentCultureIgnoreCase) || x.SicilNo.Contains(q));
    }

    /// <summary>
    /// The values follow the column order set in KolonlariKur, and the day column holds the weekday
    /// name formatted with IkUi.Tr.
    /// </summary>
    protected override object?[] SatirDegerleri(IkPdks x) => new object?[]
    {
        x.Zaman.ToString("dd.MM.yyyy HH:mm"), x.Zaman.ToString("dddd", IkUi.Tr), x.SicilNo, x.PersonelAdi,
        x.DepartmanAdi, x.YonAdi, x.KaynakAdi, x.Cihaz, x.Aciklama,
    };

    /// <summary>
    /// Only the direction column is coloured, and only when its text is exactly Giriş (green) or
    /// Çıkış (danger colour); any other text keeps the default.
    /// </summary>
    protected override Color? HucreRengi(string kolonAd, string metin)
        => kolonAd == "yon"
            ? (metin == "Giriş" ? Color.FromArgb(22, 163, 74) : metin == "Çıkış" ? UiTema.Tehlike : null)
            : null;

    protected override IEnumerable<(string, Action<PosButton>)>? EkButonlar => new[]
    {
        ("Excel'den Aktar", new Action<PosButton>(_ =>
        {
            // Importing needs the same permission as adding a record.
            if (!YetkiKontrol(EkranYetkisi.Yeni, "Kayıt Ekleme")) return;
            using var f = new IkPdksAktarForm();
            if (f.ShowDialog(this) == DialogResult.OK) Yenile();
        })),
    };

    protected override void YeniEkle()
    {
        using var f = new IkPdksKartForm(new IkPdks());
        if (f.ShowDialog(this) == DialogResult.OK) Yenile();
    }

    protected override void Duzenle(IkPdks x)
    {
        using var f = new IkPdksKartForm(x);
        if (f.ShowDialog(this) == DialogResult.OK) Yenile();
    }

    protected override void SilKaydi(IkPdks x)
    {
        var secili = SeciliKayitlar.ToList();
        if (!Mesaj.Onay(this, secili.Count > 1
            ? $"Seçili {secili.Count} hareket silinsin mi?"
            : $"{x.PersonelAdi} {x.Zaman:dd.MM.yyyy HH:mm} hareketi silinsin mi?")) return;
        // When several rows are selected, all of them are deleted after one confirmation;
        // otherwise only the passed record is deleted. For example, three selected rows remove
        // three movements.
        foreach (var h in secili.Count > 1 ? secili : new List<IkPdks> { x })
            IkPuantajServis.HareketSil(h);
        Yenile();
    }
}
