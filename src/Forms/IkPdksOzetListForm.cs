/*
 * Shows one row per person per day, with planned shift, first and last punch, worked time and
 * status, over a chosen date range. It can be narrowed to one workplace, to problem days only, and
 * by a text search. The workplace combo, the problem checkbox and the date bar all call Yenile
 * when they change. Getir fetches rows from IkPuantajServis.GunlukOzet and applies both filters.
 * SatirDegerleri turns each row into cells in the column order set in KolonlariKur, and HucreRengi
 * colours cells from their displayed text.
 */
using System.Data;
using ElmeMex.Masaustu.Common;
using ElmeMex.Masaustu.IK;
using SpaUi = ElmeMex.Masaustu.Forms.SpaUi;

namespace ElmeMex.Masaustu.Forms;

/// <summary>Günlük PDKS özeti — tüm personel, gün gün: plan, giriş/çıkış, süre, durum.</summary>
public sealed class IkPdksOzetListForm : BaseListForm<IkPdksGun>
{
    protected override string EkranBaslik => "PDKS Günlük Özet";
    protected override bool BelgeVar => false;
    protected override bool DurumSekmeleriVar => false;
    protected override string AramaIpucu => "Personel, sicil no, departman…";

    private readonly IkTarihBar _tarih = new(6);
    private readonly ComboBox _isyeri = new()
    {
        DropDownStyle = ComboBoxStyle.DropDownList,
        Width = 180,
        Font = new Font("Segoe UI", 10),
        Margin = new Padding(4, 6, 0, 0)
    };
    private readonly CheckBox _sorunlu = new()
    {
        Text = "Yalnız sorunlu",
        AutoSize = true,
        ForeColor = UiTema.Metin,
        Margin = new Padding(12, 10, 0, 0)
    };

    protected override Control UstFiltreBar()
    {
        // The "all workplaces" entry has id 0. It is selected before the handlers are attached, so
        // setting SelectedIndex does not trigger a refresh.
        _isyeri.Items.Add(new IkUi.Secim(0, "— tüm işyerleri —"));
        // If loading workplaces fails, the error is ignored and only the "all workplaces" entry
        // remains.
        try { foreach (var i in IkServis.Isyerleri(KayitDurum.Aktif)) _isyeri.Items.Add(new IkUi.Secim(i.Id, i.Adi)); } catch { }
        _isyeri.SelectedIndex = 0;
        _isyeri.SelectedIndexChanged += (_, _) => Yenile();
        _sorunlu.CheckedChanged += (_, _) => Yenile();
        return _tarih.Kur(() => Yenile(),
            SpaUi.BarEtiket("İşyeri:"), _isyeri, _sorunlu);
    }

    /// <summary>
    /// Columns are added in the same order as the values in SatirDegerleri.
    /// </summary>
    protected override void KolonlariKur()
    {
        Kol("tarih", "Tarih", 8, DataGridViewContentAlignment.MiddleCenter);
        Kol("gun", "Gün", 6);
        Kol("sicil", "Sicil", 5, DataGridViewContentAlignment.MiddleCenter);
        Kol("ad", "Personel", 14);
        Kol("dep", "Departman", 10);
        Kol("vard", "Vardiya", 6, DataGridViewContentAlignment.MiddleCenter);
        Kol("plan", "Plan", 9, DataGridViewContentAlignment.MiddleCenter);
        Kol("ilk", "İlk Giriş", 6, DataGridViewContentAlignment.MiddleCenter);
        Kol("son", "Son Çıkış", 6, DataGridViewContentAlignment.MiddleCenter);
        // Hours are shown with up to two decimals, so 450 minutes, passed as 7.5, displays as
        // "7.5".
        Kol("calis", "Çalışma (sa)", 6, DataGridViewContentAlignment.MiddleRight, "0.##");
        Kol("gec", "Geç (dk)", 5, DataGridViewContentAlignment.MiddleRight, "0");
        Kol("erken", "Erken (dk)", 5, DataGridViewContentAlignment.MiddleRight, "0");
        Kol("fazla", "Fazla (sa)", 5, DataGridViewContentAlignment.MiddleRight, "0.##");
        Kol("hs", "Hareket", 4, DataGridViewContentAlignment.MiddleRight, "0", varsayilanGizli: true);
        Kol("durum", "Durum", 11, DataGridViewContentAlignment.MiddleLeft);
    }

    protected override IEnumerable<IkPdksGun> Getir(GridSorgu sorgu)
    {
        // Both dates are inclusive, so the difference 62 still allows 63 days. A wider range shows
        // a message and returns an empty list.
        if ((_tarih.Bit.Value.Date - _tarih.Bas.Value.Date).TotalDays > 62)
        {
            Bilgi("En çok 2 aylık aralık seçin.");
            return Array.Empty<IkPdksGun>();
        }
        var liste = IkPuantajServis.GunlukOzet(_tarih.Bas.Value.Date, _tarih.Bit.Value.Date,
            IkUi.Id(_isyeri), 0);
        if (_sorunlu.Checked)
            liste = liste.Where(g => g.Durum is not ("Tamam" or "Hafta tatili" or "İzinli" or ""))
                         .ToList();
        var q = sorgu.Arama.Trim();
        // Name and department match case-insensitively under the current culture. Sicil number
        // uses a plain substring match.
        return string.IsNullOrEmpty(q) ? liste
            : liste.Where(x => x.PersonelAdi.Contains(q, StringComparison.CurrentCultureIgnoreCase)
                             || x.SicilNo.Contains(q)
                             || x.DepartmanAdi.Contains(q, StringComparison.CurrentCultureIgnoreCase));
    }

    /// <summary>
    /// Minute fields become decimal hours, so CalismaDk 450 gives 7.5. The plan cell is filled only
    /// when both plan start and end exist.
    /// </summary>
    protected override object[] SatirDegerleri(IkPdksGun x) =>
    [
        IkUi.T(x.Tarih), x.Tarih.ToString("dddd", IkUi.Tr), x.SicilNo, x.PersonelAdi, x.DepartmanAdi,
        x.VardiyaKodu,
        x.PlanBas is { } a && x.PlanBit is { } b ? $"{a:HH:mm}-{b:HH:mm}" : "",
        x.Ilk?.ToString("HH:mm") ?? "", x.Son?.ToString("HH:mm") ?? "",
        x.CalismaDk / 60m, (decimal)x.GecKalmaDk, (decimal)x.ErkenCikisDk, x.FazlaDk / 60m,
        (decimal)x.HareketSayisi, x.Durum
    ];

    protected override Color? HucreRengi(string kolonAd, string metin) => kolonAd switch
    {
        "durum" => metin switch
        {
            "Tamam" => Color.FromArgb(22, 163, 74),
            "Gelmedi" or "Eksik kayıt (tek hareket)" => UiTema.Tehlike,
            "Geç kaldı" or "Erken çıktı" => Color.FromArgb(217, 119, 6),
            "İzinli" => Color.FromArgb(13, 148, 136),
            _ => UiTema.MetinSoluk
        },
        "gec" or "erken" when metin is not ("0" or "") => Color.FromArgb(217, 119, 6),
        "fazla" when metin is not ("0" or "") => Color.FromArgb(37, 99, 235),
        _ => null
    };

    /// <summary>
    /// Rows with exactly one punch count as missing records. Overtime minutes are summed and shown
    /// in hours with one decimal, so 150 minutes gives "2.5".
    /// </summary>
    protected override string OzetMetni(IReadOnlyList<IkPdksGun> k) =>
        $"{k.Count} gün  ·  gelmedi {k.Count(x => x.Durum == "Gelmedi")}  ·  geç kalma {k.Count(x => x.GecKalmaDk > 0)}  ·  " +
        $"eksik kayıt {k.Count(x => x.HareketSayisi == 1)}  ·  fazla çalışma {k.Sum(x => x.FazlaDk) / 60m:0.#} saat";
}
