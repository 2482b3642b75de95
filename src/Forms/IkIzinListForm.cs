/*
 * Shows leave requests in a list screen built on BaseListForm, where each request moves from
 * request to manager approval to HR approval. The status and year combos in the top bar choose
 * what Getir asks IkIzinServis for, and the search text then narrows those results in memory.
 * SatirDegerleri, HucreRengi and OzetMetni turn the records into grid rows, status colours and a
 * summary line. The row actions and the add, edit and delete overrides call the service or open
 * dialogs, and they reload the list with Yenile only after a confirmed change.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using ElmeMex.Masaustu.IK;
using ElmeMex.Masaustu.Common;
using static ElmeMex.Masaustu.Forms.SpaUi;

namespace ElmeMex.Masaustu.Forms;

/// <summary>İzinler — akış: talep → yönetici onayı → İK onayı.</summary>
public sealed class IkIzinListForm : BaseListForm<IkIzin>
{
    protected override string EkranBaslik => "İzinler";
    protected override bool EkleVar => true;
    protected override bool DuzeltVar => true;
    protected override bool SilVar => true;
    protected override bool BelgeVar => false;
    protected override bool DurumSekmeleriVar => false;
    protected override string AramaIpucu => "Personel, sicil no, izin türü…";
    protected override string LogKaynak => "IK_IZIN";
    protected override int LogKayitId(IkIzin x) => x.Id;

    /// <summary>
    /// Getir uses the combo's selected index to pick an entry from this array, so the order of the
    /// entries must match the order of the combo items. The "Tümü" and "Silinen" entries pass no
    /// status list, and only "Silinen" sets the deleted flag.
    /// </summary>
    static readonly (string Ad, int[] Durumlar, bool Silinen)[] Filtreler =
    {
        ("Onay Bekleyenler", new[] { IkIzinDurum.YoneticiBekliyor, IkIzinDurum.IkBekliyor }, false),
        ("Yönetici Onayı Bekleyen", new[] { IkIzinDurum.YoneticiBekliyor }, false),
        ("İK Onayı Bekleyen", new[] { IkIzinDurum.IkBekliyor }, false),
        ("Onaylanan", new[] { IkIzinDurum.Onaylandi }, false),
        ("Reddedilen / İptal", new[] { 8, 9 }, false),
        ("Tümü", null!, false),
        ("Silinen", null!, true)
    };

    readonly ComboBox _filtre = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 210, Font = new Font("Segoe UI", 10f), Margin = new Padding(6, 6, 0, 0) };
    readonly ComboBox _yil = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 90, Font = new Font("Segoe UI", 10f), Margin = new Padding(6, 6, 0, 0) };
    /// <summary>
    /// The user's permissions are read once, when the form is created, and they are used only for
    /// the text of the role label.
    /// </summary>
    readonly IkYetki _y = IkYetki.Al();

    public IkIzinListForm()
    {
        // Hakedişler bir kez kurulur.
        IkIzinServis.HakedisleriBirKez();
    }

    protected override Control UstFiltreBar()
    {
        // The SelectedIndexChanged handlers are attached after the first index is set, so setting
        // the start values does not call Yenile before the grid is ready.
        var f = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 44, Padding = new Padding(8, 4, 8, 0), BackColor = UiTema.Panel, WrapContents = false };
        f.Controls.Add(BarEtiket("Durum:"));
        foreach (var fl in Filtreler) _filtre.Items.Add(fl.Ad);
        _filtre.SelectedIndex = 0;
        _filtre.SelectedIndexChanged += (_, _) => Yenile();
        f.Controls.Add(_filtre);
        f.Controls.Add(BarEtiket("Yıl:"));
        _yil.Items.Add("Tümü");
        // The list runs from next year down to five years back, giving seven years after "Tümü".
        for (int y = DateTime.Today.Year + 1; y >= DateTime.Today.Year - 5; y--) _yil.Items.Add(y);
        _yil.SelectedIndex = 0;
        _yil.SelectedIndexChanged += (_, _) => Yenile();
        f.Controls.Add(_yil);
        // If both flags are set, this gives "Yönetici onayı + İK onayı". If only one is set, there
        // is no separator, and if neither is set, the label shows "yok".
        var roller = (_y.IzinYonetici ? "Yönetici onayı" : "") + (_y.IzinYonetici && _y.IzinOnay ? " + " : "") + (_y.IzinOnay ? "İK onayı" : "");
        f.Controls.Add(new Label
        {
            Text = "Akış: talep → 1. kademe YÖNETİCİ onayı → 2. kademe İK onayı.  Onay yetkiniz: " + (roller.Length > 0 ? roller : "yok"),
            AutoSize = true, ForeColor = UiTema.MetinSoluk, Font = new Font("Segoe UI", 9f), Margin = new Padding(14, 11, 0, 0)
        });
        return f;
    }

    protected override void KolonlariKur()
    {
        Kol("durum", "Durum", 13); Kol("sicil", "Sicil", 6);
        Kol("ad", "Personel", 15); Kol("dep", "Departman", 10); Kol("tur", "İzin Türü", 13);
        Kol("bas", "Başlangıç", 8, DataGridViewContentAlignment.MiddleCenter);
        Kol("bit", "Bitiş", 8, DataGridViewContentAlignment.MiddleCenter);
        Kol("gun", "Gün", 5, DataGridViewContentAlignment.MiddleRight, "0.##");
        Kol("saat", "Saat", 5, DataGridViewContentAlignment.MiddleRight, "0.##", varsayilanGizli: true);
        Kol("isbasi", "İşbaşı", 8, DataGridViewContentAlignment.MiddleCenter);
        Kol("vekil", "Vekil", 10, varsayilanGizli: true);
        Kol("yon", "Yönetici Onayı", 11, varsayilanGizli: true);
        Kol("ik", "İK Onayı", 11, varsayilanGizli: true);
        Kol("ret", "Ret / İptal Nedeni", 14, varsayilanGizli: true);
        Kol("isy", "SGK İşyeri", 10, varsayilanGizli: true);
        Kol("giren", "Giren", 10, varsayilanGizli: true);
    }

    protected override IEnumerable<IkIzin> Getir(GridSorgu sorgu)
    {
        // Math.Max covers a SelectedIndex of -1 and falls back to the first filter.
        var fl = Filtreler[Math.Max(0, _filtre.SelectedIndex)];
        // "Tümü" is stored as a string, so the int pattern fails for it and yil becomes 0. Real
        // years are stored as ints and pass through.
        int yil = _yil.SelectedItem is int y ? y : 0;
        var veri = IkIzinServis.Izinler(fl.Durumlar, yil, 0, fl.Silinen);
        var q = sorgu.Arama.Trim();
        // The search only filters what the service has already returned. Name and leave type
        // ignore case, but the sicil number match uses plain Contains, which is ordinal and
        // case-sensitive.
        return q.Length == 0 ? veri
            : veri.Where(x => x.PersonelAdi.Contains(q, StringComparison.CurrentCultureIgnoreCase) || x.SicilNo.Contains(q) || x.IzinTuruAdi.Contains(q, StringComparison.CurrentCultureIgnoreCase));
    }

    /// <summary>
    /// The values are positional: these sixteen entries match, in order, the sixteen columns
    /// declared in KolonlariKur.
    /// </summary>
    protected override object?[] SatirDegerleri(IkIzin x) => new object?[]
    {
        x.DurumAdi, x.SicilNo, x.PersonelAdi, x.DepartmanAdi, x.IzinTuruAdi,
        IkUi.T(x.Baslangic), IkUi.T(x.Bitis), x.Gun, x.Saat, IkUi.T(x.IsBasi), x.VekilAdi,
        x.YoneticiOnayTarihi is { } yt ? $"{x.YoneticiOnaylayan} {yt:dd.MM.yyyy HH:mm}" : "",
        x.IkOnayTarihi is { } it ? $"{x.IkOnaylayan} {it:dd.MM.yyyy HH:mm}" : "",
        x.RetNedeni.Length > 0 ? x.Reddeden + ": " + x.RetNedeni : "",
        x.IsyeriAdi, x.Giren
    };

    protected override Color? HucreRengi(string kolonAd, string metin)
    {
        // The colour depends on the displayed status text, so if a DurumAdi string changes, that
        // status loses its colour.
        if (kolonAd != "durum") return null;
        return metin switch
        {
            "Onaylandı" => Color.FromArgb(22, 163, 74),
            "Yönetici Onayı Bekliyor" => Color.FromArgb(217, 119, 6),
            "İK Onayı Bekliyor" => Color.FromArgb(37, 99, 235),
            "Reddedildi" or "İptal" => UiTema.Tehlike,
            _ => null
        };
    }

    protected override string OzetMetni(IReadOnlyList<IkIzin> k)
    {
        // For example, three records of 2, 1.5 and 0.5 days give "3 izin · 4 gün".
        var gun = $"{k.Sum(x => x.Gun):0.##} gün";
        // The pending-manager and pending-HR parts are added only when at least one such record is
        // in the list.
        var yon = k.Any(x => x.Durum == IkIzinDurum.YoneticiBekliyor) ? $"  ·  yönetici onayı bekleyen {k.Count(x => x.Durum == IkIzinDurum.YoneticiBekliyor)}" : "";
        var ik = k.Any(x => x.Durum == IkIzinDurum.IkBekliyor) ? $"  ·  İK onayı bekleyen {k.Count(x => x.Durum == IkIzinDurum.IkBekliyor)}" : "";
        return $"{k.Count} izin  ·  {gun}" + yon + ik;
    }

    protected override IEnumerable<(string, Action<IkIzin>)> EkIslemler => new (string, Action<IkIzin>)[]
    {
        ("Onayla", _ => TopluOnay()),
        ("Reddet", x => DurumIslem(x, true)),
        ("İptal Et", x => DurumIslem(x, false)),
        ("İzin Formu", IkIzinFormuYazdir.Onizle),
    };

    void TopluOnay()
    {
        // Only records that IkIzinDurum.Bekliyor treats as pending are kept. Each one is approved
        // at the stage it is in now, so one run can move some records to HR and finish others.
        var secili = SeciliKayitlar.Where(x => IkIzinDurum.Bekliyor(x.Durum)).ToList();
        if (secili.Count == 0) { Bilgi("Onay bekleyen izin seçili değil."); return; }
        if (!Mesaj.Onay(this, secili.Count == 1
                ? $"{secili[0].PersonelAdi} — {secili[0].IzinTuruAdi} ({secili[0].Gun:0.##} gün) onaylansın mı?\n\nAşama: {secili[0].DurumAdi}"
                : $"Seçili {secili.Count} izin bulundukları aşamada onaylansın mı?"))
            return;
        var hatalar = new List<string>();
        foreach (var x in secili)
        {
            // A failure on one record does not stop the rest. The error is collected and the loop
            // moves on to the next record.
            try { IkIzinServis.Onayla(x); } catch (Exception ex) { hatalar.Add(x.PersonelAdi + ": " + ex.Message); }
        }
        Yenile();
        // The grid is reloaded once, after all records are handled. Distinct then drops repeated
        // lines, such as the same person getting the same message twice.
        if (hatalar.Count > 0) Bilgi(string.Join("\n", hatalar.Distinct()));
    }

    void DurumIslem(IkIzin x, bool ret)
    {
        // A reason is required only when rejecting. A cancel can be confirmed with an empty
        // reason.
        using var d = new IkMetinDialog(ret ? "İzni Reddet" : "İzni İptal Et", ret ? "Ret Nedeni" : "İptal Nedeni", zorunlu: ret);
        if (d.ShowDialog(this) != DialogResult.OK) return;
        // Yenile runs only if the service call succeeds. If the call throws, the message is shown
        // and the grid stays as it was.
        try { if (ret) IkIzinServis.Reddet(x, d.Metin); else IkIzinServis.IptalEt(x, d.Metin); Yenile(); }
        catch (Exception ex) { Bilgi(ex.Message); }
    }

    protected override void YeniEkle() { using var f = new IkIzinKartForm(new IkIzin()); if (f.ShowDialog(this) == DialogResult.OK) Yenile(); }
    protected override void Duzenle(IkIzin x) { using var f = new IkIzinKartForm(x); if (f.ShowDialog(this) == DialogResult.OK) Yenile(); }

    protected override void SilKaydi(IkIzin x)
    {
        // An approved leave cannot be deleted here. The user is sent to the cancel action instead.
        if (x.Durum == IkIzinDurum.Onaylandi) { Bilgi("Onaylanmış izin silinemez — “İptal Et” kullanın."); return; }
        if (!Mesaj.Onay(this, $"{x.PersonelAdi} — {x.IzinTuruAdi} {x.Baslangic:dd.MM.yyyy} izin kaydı silinsin mi?")) return;
        try { IkIzinServis.IzinSil(x); Yenile(); } catch (Exception ex) { Bilgi(ex.Message); }
    }
}
