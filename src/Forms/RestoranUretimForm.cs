/*
 * Runs three RestoranUretimServis operations on a date range: transfer, production, and undoing
 * production. It then lists that range's vouchers in a grid with a summary line. Every operation
 * first checks the range with Aralik and reports the service's counts or error in a message box.
 * It then calls Listele even after a failure, so the grid always shows the stored state. On load,
 * salons lacking depot mappings are named in a red banner that stays collapsed when there are
 * none.
 */
using System.Globalization;
using ElmeMex.Masaustu.Satis;

namespace ElmeMex.Masaustu.Forms;

/// <summary>
/// Restoran POS → Üretim ve Aktarım: tarih aralığındaki kapalı adisyonlar salonların Y/İ/D depolarına aktarım
/// fişi olarak yazılır (Aktarım), aktarılan mamullerin reçetelerinden TÜKETİM fişleri kurulur (Üretim) ya da
/// üretim geri alınır; aralıktaki fişler listelenir.
/// </summary>
public sealed class RestoranUretimForm : Form
{
    private static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");
    private readonly DateTimePicker _bas = new() { Format = DateTimePickerFormat.Short, Width = 120 };
    private readonly DateTimePicker _bit = new() { Format = DateTimePickerFormat.Short, Width = 120 };
    private readonly DataGridView _grid = new();
    /// <summary>
    /// Starts at height 0 so it takes no space until UyarilariGoster fills it.
    /// </summary>
    private readonly Label _uyari = new() { Dock = DockStyle.Top, Height = 0, ForeColor = UiTema.Tehlike, Padding = new Padding(14, 6, 14, 0), Font = new Font("Segoe UI", 9.5f, FontStyle.Bold) };
    private readonly Label _ozet = new() { Dock = DockStyle.Bottom, Height = 30, ForeColor = UiTema.MetinSoluk, Padding = new Padding(14, 6, 0, 0) };

    public RestoranUretimForm()
    {
        Text = "CyvoDor — Üretim ve Aktarım";
        Icon = UiTema.UygulamaSimgesi;
        BackColor = UiTema.Arkaplan;
        Font = new Font("Segoe UI", 10f);
        MinimumSize = new Size(900, 560);
        KeyPreview = true;
        _bas.Value = DateTime.Today;
        // Both pickers default to today, so the first listing covers a single day.
        _bit.Value = DateTime.Today;

        UiTema.IzgaraStil(_grid);
        _grid.Dock = DockStyle.Fill;
        foreach (var (ad, baslik, w) in new[] { ("fis", "Fiş No", 8), ("tarih", "Tarih", 10), ("islem", "İşlem", 12), ("cdepo", "Çıkış Depo", 16),
                     ("gdepo", "Giriş Depo", 16), ("aciklama", "Açıklama", 20), ("adet", "Miktar", 8), ("tutar", "Tutar", 10), ("uretildi", "Üretildi", 8) })
            _grid.Columns[_grid.Columns.Add(ad, baslik)].FillWeight = w;
        // Right-aligns the numeric columns. These names must match the ones in the tuple list
        // above.
        foreach (var k in new[] { "adet", "tutar" }) _grid.Columns[k]!.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;

        var bar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 56, BackColor = UiTema.Panel, Padding = new Padding(12, 8, 12, 6), WrapContents = false };
        bar.Controls.Add(new Label { Text = "Tarih:", AutoSize = true, Margin = new Padding(0, 9, 4, 0), Font = new Font("Segoe UI", 9.5f, FontStyle.Bold) });
        _bas.Margin = new Padding(0, 5, 4, 0);
        _bit.Margin = new Padding(0, 5, 12, 0);
        bar.Controls.Add(_bas);
        bar.Controls.Add(_bit);
        // All buttons go into the top bar at height 38. Those without a second colour get the
        // theme text colour.
        void Btn(string t, Color r, Color? a, int w, Action tik)
        {
            var b = new PosButton { Text = t, Size = new Size(w, 38), Margin = new Padding(3), Yaricap = 8, Renk = r, RenkAlt = a, Font = new Font("Segoe UI", 9.5f, FontStyle.Bold) };
            if (a is null) b.UstMetin = UiTema.Metin;
            b.Click += (_, _) => tik();
            bar.Controls.Add(b);
        }
        Btn("Listele", UiTema.GriButon, null, 90, Listele);
        // The labels number the steps in the order they are meant to run: transfer first, then
        // production.
        Btn("1) Aktarım Yap", Color.FromArgb(8, 145, 178), Color.FromArgb(14, 116, 144), 140, AktarimYap);
        Btn("2) Üretim Yap", UiTema.Basari, UiTema.BasariKoyu, 140, UretimYap);
        Btn("Üretimi Geri Al", UiTema.Tehlike, UiTema.TehlikeKoyu, 140, UretimSil);

        // The banner is added after the summary and before the bar, so it docks just below the bar
        // and above the grid.
        Controls.Add(_grid);
        Controls.Add(_ozet);
        Controls.Add(_uyari);
        Controls.Add(bar);
        Controls.Add(UiTema.BaslikBar(this, "Üretim ve Aktarım"));
        // Warnings are shown first, then the default single-day listing.
        Load += (_, _) => { UyarilariGoster(); Listele(); };
    }

    private void UyarilariGoster()
    {
        List<string> eksik;
        // A failed check is treated as no warnings, which leaves the banner collapsed.
        try { eksik = RestoranUretimServis.DepartmanDepoEksikUyarilari(); }
        catch { eksik = new(); }
        _uyari.Text = eksik.Count == 0 ? "" : "Depo eşlemesi eksik salonlar (Departman / Salon tanımında Y/İ/D depo seçin): " + string.Join(", ", eksik);
        // The height switches between 0 and 30 to show or hide the banner.
        _uyari.Height = eksik.Count == 0 ? 0 : 30;
    }

    private void Listele()
    {
        List<UretimFisSatiri> liste;
        // Unlike the reservation screen, the end date itself is passed, without an extra day.
        try { liste = RestoranUretimServis.Listele(_bas.Value.Date, _bit.Value.Date); }
        catch (Exception ex) { Mesaj.Hata(this, "Fişler okunamadı:\n" + ex.Message, "CyvoDor"); return; }
        _grid.Rows.Clear();
        foreach (var f in liste)
            _grid.Rows.Add(f.DepoFisId, f.Tarih.ToString("dd.MM.yyyy", Tr), f.Islem, f.CDepoAdi, f.GDepoAdi, f.Aciklama,
                f.TAdet.ToString("0.##", Tr), f.TTutar.ToString("N2", Tr), f.Uretildi ? "Evet" : "");
        // Counts vouchers that are not produced and whose description is exactly "POS AKTARIM".
        // For example, 5 listed vouchers, 2 of them unproduced transfers, give "5 fiş ·
        // üretilmemiş 2".
        _ozet.Text = $"{liste.Count} fiş   ·   üretilmemiş {liste.Count(f => !f.Uretildi && f.Aciklama == "POS AKTARIM")}";
    }

    private bool Aralik()
    {
        // An end date equal to the start date is allowed. Only an end date before the start is
        // rejected.
        if (_bit.Value.Date < _bas.Value.Date) { Mesaj.Uyari(this, "Bitiş tarihi başlangıçtan önce olamaz.", "CyvoDor"); return false; }
        return true;
    }

    private void AktarimYap()
    {
        if (!Aralik()) return;
        // The prompt warns that earlier transfer vouchers of the same day are rebuilt.
        if (!Mesaj.Onay(this, $"{_bas.Value:dd.MM.yyyy} – {_bit.Value:dd.MM.yyyy} arası kapalı adisyonlar salon depolarına aktarılsın mı?\n(Aynı günün önceki aktarım fişleri yeniden kurulur.)", "CyvoDor")) return;
        try
        {
            var s = RestoranUretimServis.AktarimYap(_bas.Value.Date, _bit.Value.Date);
            // Reports how many vouchers were created and names any salons skipped for missing
            // depots.
            Mesaj.Bilgi(this, $"{s.OlusturulanFis} aktarım fişi oluşturuldu." +
                (s.EksikDepartmanlar.Count > 0 ? "\n\nDeposu eksik olduğu için atlanan salonlar: " + string.Join(", ", s.EksikDepartmanlar) : ""), "CyvoDor");
        }
        catch (Exception ex) { Mesaj.Hata(this, ex.Message, "CyvoDor"); }
        Listele();
    }

    private void UretimYap()
    {
        if (!Aralik()) return;
        // Unlike transfer and undo, production runs without a confirmation prompt.
        try
        {
            var s = RestoranUretimServis.UretimYap(_bas.Value.Date, _bit.Value.Date);
            // The recipe warning is added only when at least one voucher had an item without a
            // recipe.
            Mesaj.Bilgi(this, $"{s.UretilenFis} fiş üretildi, {s.TuketimSatiri} tüketim satırı yazıldı." +
                (s.ReceteYokFis > 0 ? $"\n{s.ReceteYokFis} fişte reçetesiz ürün var (tüketim düşülmedi)." : ""), "CyvoDor");
        }
        catch (Exception ex) { Mesaj.Hata(this, ex.Message, "CyvoDor"); }
        Listele();
    }

    private void UretimSil()
    {
        if (!Aralik()) return;
        if (!Mesaj.Onay(this, $"{_bas.Value:dd.MM.yyyy} – {_bit.Value:dd.MM.yyyy} arası üretim (tüketim) fişleri silinip fişler \"üretilmedi\" yapılsın mı?", "CyvoDor")) return;
        // Undo shows no result count. Only an error is reported.
        try { RestoranUretimServis.UretimSil(_bas.Value.Date, _bit.Value.Date); }
        catch (Exception ex) { Mesaj.Hata(this, ex.Message, "CyvoDor"); }
        Listele();
    }

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        if (keyData == Keys.Escape) { Close(); return true; }
        return base.ProcessCmdKey(ref msg, keyData);
    }
}
