/*
 * Shows tour reservations in a grid on top of BaseListForm, loading them by tour-date range and
 * record status, then narrowing them by free-text search. The two date pickers sit in a top filter
 * bar and are read only inside Getir, so a new range takes effect on the next reload. Column
 * definitions and row values are two parallel lists kept in the same order. Editing and deleting
 * refuse invoiced records, and a failed delete is reported without reloading the grid.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using ElmeMex.Masaustu.Common;
using ElmeMex.Masaustu.Tur;

namespace ElmeMex.Masaustu.Forms;

/// <summary>Otel turu rezervasyon listesi — kolonlar, filtreler.</summary>
public sealed class TurRezervasyonListForm : BaseListForm<TurRezervasyon>
{
    private readonly DateTimePicker _bas = new() { Format = DateTimePickerFormat.Short, Width = 110, Font = new Font("Segoe UI", 10) };
    private readonly DateTimePicker _bit = new() { Format = DateTimePickerFormat.Short, Width = 110, Font = new Font("Segoe UI", 10) };

    public TurRezervasyonListForm()
    {
        // The default window runs from seven days before today to thirty days after, so opening on
        // day D lists tours from D−7 through D+30.
        _bas.Value = DateTime.Today.AddDays(-7);
        _bit.Value = DateTime.Today.AddDays(30);
    }

    protected override string EkranBaslik => "Tur Rezervasyonları";
    protected override string AramaIpucu => "Misafir adı / oda no ara…";
    protected override bool EkleVar => true;
    protected override bool DuzeltVar => true;
    protected override bool SilVar => true;

    protected override string LogKaynak => "T_TURREZ";
    protected override int LogKayitId(TurRezervasyon r) => r.Id;
    /// <summary>
    /// Uses the same source string as LogKaynak, paired with REZERVASYONID.
    /// </summary>
    protected override (string, string)? GeriAlHedef => ("T_TURREZ", "REZERVASYONID");

    protected override Control? UstFiltreBar()
    {
        var bar = new Panel { Height = 40, Dock = DockStyle.Top, BackColor = UiTema.Panel };
        var fp = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill, WrapContents = false,
            Padding = new Padding(8, 6, 8, 4),
        };
        fp.Controls.Add(new Label
        {
            Text = "Tur Tarihi:", AutoSize = true,
            Margin = new Padding(0, 6, 4, 0),
            ForeColor = UiTema.Metin, Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
        });
        _bas.Margin = new Padding(0, 2, 6, 0);
        fp.Controls.Add(_bas);
        fp.Controls.Add(new Label { Text = "–", AutoSize = true, Margin = new Padding(0, 6, 6, 0) });
        _bit.Margin = new Padding(0, 2, 10, 0);
        fp.Controls.Add(_bit);
        var btn = new PosButton { Text = "Getir", Renk = UiTema.Vurgu, Size = new Size(90, 28), Font = new Font("Segoe UI", 9.5f, FontStyle.Bold) };
        // The pickers have no change handlers of their own, so picking dates changes nothing until
        // a reload such as this click.
        btn.Click += (_, _) => Yenile();
        fp.Controls.Add(btn);
        bar.Controls.Add(fp);
        return bar;
    }

    /// <summary>
    /// Each Kol key lines up by position with a value from SatirDegerleri, seventeen of each, so
    /// adding or moving a column means changing both lists in the same order.
    /// </summary>
    protected override void KolonlariKur()
    {
        Kol("tarih",      "Tur Tarihi",       10, DataGridViewContentAlignment.MiddleCenter);
        Kol("zamanTipi",  "Zaman",             8, DataGridViewContentAlignment.MiddleCenter);
        Kol("eno",        "Fiş No",            8, DataGridViewContentAlignment.MiddleLeft);
        Kol("acentaUnvani","Acenta",           16, DataGridViewContentAlignment.MiddleLeft);
        Kol("otelAdi",    "Otel",              16, DataGridViewContentAlignment.MiddleLeft);
        Kol("odaNo",      "Oda",                6, DataGridViewContentAlignment.MiddleCenter);
        Kol("misafirAdi",  "Misafir",          16, DataGridViewContentAlignment.MiddleLeft);
        // N0 and N2 are standard .NET numeric formats: a grouped integer for the head count and
        // two decimals for the money amounts.
        Kol("toplamKisi", "T.Kişi",             7, DataGridViewContentAlignment.MiddleRight, "N0");
        Kol("toplamUcret","Ücret",              10, DataGridViewContentAlignment.MiddleRight, "N2");
        Kol("dovizKodu",  "Dvz",               5, DataGridViewContentAlignment.MiddleCenter);
        Kol("nakitAlinan","Nakit",              9, DataGridViewContentAlignment.MiddleRight, "N2");
        Kol("kkAlinan",   "K.Kartı",            9, DataGridViewContentAlignment.MiddleRight, "N2");
        Kol("acikHesap",  "Açık",              9, DataGridViewContentAlignment.MiddleRight, "N2");
        Kol("tSoforAdi",  "Şoför",             14, DataGridViewContentAlignment.MiddleLeft);
        Kol("aracPlaka",  "Araç",              10, DataGridViewContentAlignment.MiddleLeft);
        Kol("rezDurumu",  "Durum",              9, DataGridViewContentAlignment.MiddleCenter);
        Kol("ftKesildi",  "Fat.",               6, DataGridViewContentAlignment.MiddleCenter);
    }

    protected override System.Collections.Generic.IEnumerable<TurRezervasyon> Getir(GridSorgu sorgu)
    {
        // The service call filters by date range and status, and only the search text is applied
        // here, in memory.
        var liste = TurRezervasyonServis.Rezervasyonlar(_bas.Value, _bit.Value, sorgu.Durum);
        var q = sorgu.Arama.Trim();
        // A blank or whitespace-only search returns the service list unchanged.
        if (q.Length == 0) return liste;
        // Matches guest name, room number or Eno as a case-insensitive substring, so searching 12
        // finds room 112 as well as room 12.
        return liste.Where(r =>
            r.MisafirAdi.Contains(q, StringComparison.OrdinalIgnoreCase) ||
            r.OdaNo.Contains(q, StringComparison.OrdinalIgnoreCase) ||
            r.Eno.Contains(q, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The invoice flag becomes Evet or Hayır here, and HucreRengi later tests for that exact text.
    /// </summary>
    protected override object?[] SatirDegerleri(TurRezervasyon r) => new object?[]
    {
        r.Tarih.ToString("dd.MM.yyyy"), r.ZamanTipi, r.Eno,
        r.AcentaUnvani, r.OtelAdi, r.OdaNo, r.MisafirAdi,
        r.ToplamKisi, r.ToplamUcret, r.DovizKodu,
        r.NakitAlinan, r.KkAlinan, r.AcikHesap,
        r.TSoforAdi, r.AracPlaka, r.RezDurumu,
        r.FtKesildi ? "Evet" : "Hayır"
    };

    protected override Color? HucreRengi(string kolonAd, string metin)
    {
        // Here `or` belongs to the pattern, so the status cell is coloured when its text is either
        // GELMEDİ or İPTAL, and any other column or text falls through.
        if (kolonAd is "rezDurumu" && metin is "GELMEDİ" or "İPTAL") return UiTema.Tehlike;
        if (kolonAd is "ftKesildi" && metin == "Evet") return UiTema.MetinSoluk;
        return null;
    }

    protected override string OzetMetni(System.Collections.Generic.IReadOnlyList<TurRezervasyon> k)
        => $"{k.Count} rezervasyon";

    protected override string DosyaAdi() => "TurRezervasyonlari";

    /// <summary>
    /// Passing null opens the card empty for a new reservation, and the grid reloads only when the
    /// dialog closes with OK.
    /// </summary>
    protected override void YeniEkle()
    {
        using var dlg = new TurRezervasyonKartForm(null);
        if (dlg.ShowDialog(this) == DialogResult.OK) Yenile();
    }

    protected override void Duzenle(TurRezervasyon r)
    {
        // A positive FatId marks the reservation as invoiced, and such records are never opened
        // for editing.
        if (r.FatId > 0)
        {
            Bilgi("Bu rezervasyon faturalandığı için değiştirilemez.");
            return;
        }

        using var dlg = new TurRezervasyonKartForm(r);
        if (dlg.ShowDialog(this) == DialogResult.OK) Yenile();
    }

    protected override void SilKaydi(TurRezervasyon r)
    {
        // Checks run in order: the deleted-records view, then the invoice guard, then user
        // confirmation, so no question is asked when deletion would be refused.
        if (SeciliDurum == KayitDurum.Silinen)
        {
            Bilgi("Bu kayıt zaten silinmiş.");
            return;
        }
        if (r.FatId > 0)
        {
            Bilgi("Faturalanmış rezervasyon silinemez.");
            return;
        }
        if (Mesaj.Goster(this, $"\"{r.MisafirAdi}\" ({r.OdaNo}) rezervasyonu silinsin mi?\n(Bağlı muhasebe fişi de geri alınır.)", "CyvoDor", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            return;
        // If RezervasyonSil throws, its message is shown as a warning and the method returns
        // before Yenile, leaving the grid as it was.
        try
        {
            TurRezervasyonServis.RezervasyonSil(r.Id, r.MisafirAdi);
        }
        catch (Exception ex)
        {
            Mesaj.Goster(this, ex.Message, "CyvoDor", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        Yenile();
    }
}
