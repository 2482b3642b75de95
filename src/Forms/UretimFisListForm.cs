/*
 * Lists production slips by filling in the hooks of a shared list form. A top bar holds two date
 * pickers, whose changes are stored in _t1 and _t2, and a Listele button that reloads the list.
 * Getir fetches slips from UretimServis for the selected status and date range, then narrows them
 * by the search text. SatirDegerleri supplies row values in the same order that KolonlariKur
 * declares the columns. Adding, editing and copying all open UretimFisKartForm modally. Deleting
 * checks the status, permission and a confirmation before calling the service.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using ElmeMex.Masaustu.Common;
using ElmeMex.Masaustu.Satis;

namespace ElmeMex.Masaustu.Forms;

// Üretim fişi listesi: tarih aralığı üst bar'da; geri kalanı BaseListForm'dan.
public sealed class UretimFisListForm : BaseListForm<UretimFisi>
{
    /// <summary>
    /// The range defaults to the first day of the current month through today; if today is the
    /// 17th, it covers the 1st to the 17th.
    /// </summary>
    DateTime _t1 = new(DateTime.Today.Year, DateTime.Today.Month, 1);
    DateTime _t2 = DateTime.Today;

    protected override string EkranBaslik => "Üretim Fişleri";
    protected override string AramaIpucu => "Evrak no, mamul ya da açıklama ara…";
    protected override bool EkleVar => true;
    protected override bool DuzeltVar => true;
    protected override bool SilVar => true;
    protected override bool CogaltVar => true;
    protected override string LogKaynak => "DEPOFIS";
    protected override int LogKayitId(UretimFisi b) => b.DepoFisId;

    protected override Control UstFiltreBar()
    {
        Label Et(string t) => new()
        {
            Text = t, AutoSize = true, ForeColor = UiTema.Metin,
            Font = new Font("Segoe UI", 9.5f, FontStyle.Bold), Margin = new Padding(8, 10, 4, 0)
        };
        DateTimePicker Pk(DateTime v) => new()
        {
            Format = DateTimePickerFormat.Short, Value = v, Width = 120,
            Font = new Font("Segoe UI", 10f), Margin = new Padding(0, 5, 0, 0)
        };

        var bar = new FlowLayoutPanel
        {
            Dock = DockStyle.Top, AutoSize = true, BackColor = UiTema.Panel,
            Padding = new Padding(8, 6, 8, 2), WrapContents = false
        };
        var t1 = Pk(_t1);
        // Only the date part is kept, so the time stored with the picker value does not affect the
        // range; changing a date does not reload the list by itself.
        t1.ValueChanged += (_, _) => _t1 = t1.Value.Date;
        var t2 = Pk(_t2);
        t2.ValueChanged += (_, _) => _t2 = t2.Value.Date;
        var ok = new PosButton
        {
            Text = "Listele", Renk = Color.FromArgb(37, 99, 235), RenkAlt = Color.FromArgb(29, 78, 216),
            Size = new Size(96, 34), Margin = new Padding(10, 2, 0, 2)
        };
        // Reloading goes through the base form's Yenile, which calls Getir with the current _t1
        // and _t2.
        ok.Click += (_, _) => Yenile();
        bar.Controls.Add(Et("Tarih:"));
        bar.Controls.Add(t1);
        bar.Controls.Add(Et("—"));
        bar.Controls.Add(t2);
        bar.Controls.Add(ok);
        return bar;
    }

    protected override void KolonlariKur()
    {
        // Eight columns are declared here, and their order must match the eight values returned by
        // SatirDegerleri.
        Kol("tarih", "Tarih", 9, DataGridViewContentAlignment.MiddleCenter, null, null, false);
        Kol("eno", "Evrak No", 10, DataGridViewContentAlignment.MiddleLeft, null, null, false);
        Kol("mamul", "Üretilen Mamul(ler)", 26, DataGridViewContentAlignment.MiddleLeft, null, null, false);
        Kol("gdepo", "Mamul Deposu", 13, DataGridViewContentAlignment.MiddleLeft, null, null, false);
        Kol("cdepo", "Hammadde Deposu", 13, DataGridViewContentAlignment.MiddleLeft, null, null, false);
        Kol("tadet", "Mamul Miktar", 9, DataGridViewContentAlignment.MiddleRight, "N2", null, false);
        Kol("ttutar", "Maliyet", 10, DataGridViewContentAlignment.MiddleRight, "N2", null, false);
        Kol("aciklama", "Açıklama", 14, DataGridViewContentAlignment.MiddleLeft, null, null, false);
    }

    protected override IEnumerable<UretimFisi> Getir(GridSorgu sorgu)
    {
        // The search is applied in memory to the slips already returned for the date range and
        // status.
        var liste = UretimServis.Fisler(sorgu.Durum, _t1, _t2);
        var q = sorgu.Arama.Trim();
        // An empty or whitespace-only search returns the fetched list unchanged.
        if (q.Length == 0) return liste;
        return liste.Where(b => b.Eno.Contains(q, StringComparison.OrdinalIgnoreCase)
                                || b.Mamuller.Contains(q, StringComparison.OrdinalIgnoreCase)
                                || b.Aciklama.Contains(q, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The date is formatted as day.month.year text; quantity and cost stay numeric so the N2
    /// column format applies to them.
    /// </summary>
    protected override object[] SatirDegerleri(UretimFisi b) =>
        new object[] { b.Tarih.ToString("dd.MM.yyyy"), b.Eno, b.Mamuller, b.GDepoAdi, b.CDepoAdi, b.TAdet, b.TTutar, b.Aciklama };

    /// <summary>
    /// For example, three slips costing 10, 20.5 and 4 give a count of 3 and a total cost of 34.50,
    /// with the decimal separator depending on the current culture.
    /// </summary>
    protected override string OzetMetni(IReadOnlyList<UretimFisi> k) =>
        $"{k.Count} üretim fişi · maliyet {k.Sum(b => b.TTutar):N2}";

    protected override string DosyaAdi() => "UretimFisleri";

    /// <summary>
    /// The two constructor arguments select the mode: both null means a new slip, the first
    /// argument means edit, and the second means copy from that slip.
    /// </summary>
    protected override void YeniEkle() => KartAc(new UretimFisKartForm(null, null));

    protected override void Duzenle(UretimFisi b) => KartAc(new UretimFisKartForm(b, null));

    protected override void Cogalt(UretimFisi b) => KartAc(new UretimFisKartForm(null, b));

    private void KartAc(UretimFisKartForm f)
    {
        // The dialog is disposed once it closes, and the list is reloaded only when it returns OK.
        using (f)
            if (f.ShowDialog(this) == DialogResult.OK) Yenile();
    }

    protected override void SilKaydi(UretimFisi b)
    {
        // The checks run in a fixed order: a slip already in the deleted view is rejected first,
        // then missing full permission, then a declined confirmation.
        if (SeciliDurum == KayitDurum.Silinen) { Bilgi("Bu fiş zaten silinmiş."); return; }
        if (!Auth.Oturum.Yetki.TamYetki)
        { Mesaj.Goster(this, "Üretim fişi silme yetkiniz yok.", "CyvoDor", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
        // A slip with an empty document number is shown by its id instead, such as ID:42.
        var no = b.Eno.Length > 0 ? b.Eno : "ID:" + b.DepoFisId;
        if (Mesaj.Goster(this, $"“{no}” üretim fişi silinsin mi?\n\nMamul girişi ve bağlı hammadde tüketimi BİRLİKTE geri alınır.",
                "CyvoDor", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        // The list is refreshed only after a successful delete; on an exception the message is
        // shown and the list is left as it was.
        try { UretimServis.FisSil(b); Yenile(); }
        catch (Exception ex)
        { Mesaj.Goster(this, "Silinemedi:\n" + ex.Message, "CyvoDor", MessageBoxButtons.OK, MessageBoxIcon.Error); }
    }
}
