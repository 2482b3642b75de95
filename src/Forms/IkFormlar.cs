// İK bordro giriş yardımcıları. Saf WinForms kalıbı.
//   - IkMeslekAktarForm        : Excel → ham satır önizleme; meslek kod listesi merkez kataloğa yüklenir.
//   - IkBordroTanimMenuForm    : Bordro Tanımları karo menüsü (Kapat → Geri Dön karosu / Esc).
//   - IkProjeListForm/KartForm : Şantiye/Proje (liste + kart).
//   - IkHakedisKodListForm     : Hakediş gün kodları — renk alanı (#RRGGBB) UiTema.RenkCoz ile boyanır.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using ElmeMex.Masaustu.Common;
using ElmeMex.Masaustu.Data;
using ElmeMex.Masaustu.IK;

namespace ElmeMex.Masaustu.Forms;

/// <summary>SGK meslek kodu Excel aktarımı. Önizleme + ham satır görünümü; kod ve ad kolonları
/// içeriğe göre tahmin edilir; geçersiz kodlar (4 hane '.' 1-3 hane) ve tekrarlar atlanır.
/// Onayla: merkezdeki kod kataloğu dosya içeriğiyle değiştirilir.</summary>
public sealed class IkMeslekAktarForm : Form
{
    /// <summary>
    /// Accepts four digits, a dot, then one to three digits: "5223.06" and "5223.1" match, but
    /// "5223", "52230.1" and "5223.0601" do not.
    /// </summary>
    private static readonly Regex KodDesen = new(@"^\d{4}\.\d{1,3}$", RegexOptions.Compiled);

    /// <summary>
    /// Holds the non-empty rows that Oku read from the first sheet, as trimmed cell texts. Column
    /// index 0 is sheet column A. Oku rebuilds it on each file read, and the column guess and the
    /// preview read from it.
    /// </summary>
    private readonly List<string[]> _ham = new();
    private readonly TextBox _dosya;
    private readonly ComboBox _kodKol, _adKol;
    private readonly DataGridView _grid;
    private readonly Label _ozet;
    /// <summary>
    /// Rebuilt by each Onizle from the current column choices. It holds one entry per distinct
    /// valid code, and Yukle sends all of it, not only the rows shown in the grid.
    /// </summary>
    private List<IkMeslekKodu> _liste = new();

    public IkMeslekAktarForm()
    {
        Text = "SGK Meslek Kodları — Excel'den Merkeze Yükle";
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(900, 536);
        BackColor = UiTema.Panel; Font = new Font("Segoe UI", 10F);
        KeyPreview = true;

        _dosya = new TextBox { ReadOnly = true, Width = 460, Font = new Font("Segoe UI", 10F) };
        _kodKol = IkUi.Combo(200); _adKol = IkUi.Combo(200);
        _grid = IkUi.Izgara();
        IkUi.Kolon(_grid, "kod", "Kod", 16, DataGridViewContentAlignment.MiddleLeft);
        IkUi.Kolon(_grid, "ad", "Meslek Adı", 84);
        _ozet = new Label { AutoSize = true, ForeColor = UiTema.Metin, Font = new Font("Segoe UI", 10F, FontStyle.Bold) };

        var ust = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 96, Padding = new Padding(12, 8, 12, 0), BackColor = UiTema.Panel };
        var secBtn = new PosButton { Text = "Dosya Seç…", Renk = UiTema.Vurgu, RenkAlt = UiTema.VurguKoyu,
            Size = new Size(130, 32), Font = new Font("Segoe UI", 10F, FontStyle.Bold) };
        secBtn.Click += (_, _) => DosyaSec();
        ust.Controls.Add(secBtn);
        ust.Controls.Add(_dosya);
        ust.SetFlowBreak(_dosya, true);
        ust.Controls.Add(SpaUi.BarEtiket("Kod kolonu:"));
        ust.Controls.Add(_kodKol);
        ust.Controls.Add(SpaUi.BarEtiket("Ad kolonu:"));
        ust.Controls.Add(_adKol);
        // Any change of the code or name column rebuilds the preview. Setting SelectedIndex in
        // KolonlariTahminEt therefore already runs Onizle before DosyaSec calls it explicitly.
        _kodKol.SelectedIndexChanged += (_, _) => Onizle();
        _adKol.SelectedIndexChanged += (_, _) => Onizle();

        var alt = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 58, FlowDirection = FlowDirection.RightToLeft,
            Padding = new Padding(12, 10, 12, 8), BackColor = UiTema.Panel };
        var yukleBtn = new PosButton { Text = "Merkeze Yükle", Renk = UiTema.Basari, RenkAlt = UiTema.BasariKoyu,
            Size = new Size(170, 36), Font = new Font("Segoe UI", 10.5F, FontStyle.Bold) };
        yukleBtn.Click += (_, _) => Yukle();
        var iptalBtn = new PosButton { Text = "Vazgeç", Renk = UiTema.GriButon, UstMetin = UiTema.Metin, Size = new Size(110, 36), Margin = new Padding(0, 0, 8, 0) };
        iptalBtn.Click += (_, _) => Close();
        alt.Controls.Add(yukleBtn);
        alt.Controls.Add(iptalBtn);
        _ozet.Margin = new Padding(0, 8, 20, 0);
        alt.Controls.Add(_ozet);

        Controls.Add(_grid);
        Controls.Add(ust);
        Controls.Add(alt);
        Controls.Add(UiTema.BaslikBar(this, "SGK Meslek Kodları — Excel'den Merkeze Yükle"));
    }

    private void DosyaSec()
    {
        using var ofd = new OpenFileDialog
        {
            Title = "SGK meslek kodları (Excel)", Filter = "Excel dosyaları|*.xlsx;*.xls|Tüm dosyalar|*.*",
        };
        // A cancelled dialog leaves the current file, rows and preview untouched.
        if (ofd.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            UseWaitCursor = true;
            // Oku must run first. It fills _ham and throws when no row has content, so the column
            // guess never sees an empty list. The file name is shown only after the read succeeds.
            Oku(ofd.FileName);
            _dosya.Text = ofd.FileName;
            KolonlariTahminEt();
            Onizle();
        }
        catch (Exception ex) { Mesaj.Goster(this, "Dosya okunamadı:\n" + ex.Message, icon: MessageBoxIcon.Error); }
        finally { UseWaitCursor = false; }
    }

    /// <summary>Excel dosyasının ilk sayfasını ham satırlara okur (en çok 20 kolon, boş satırlar atlanır).</summary>
    private void Oku(string yol)
    {
        using var eng = new Syncfusion.XlsIO.ExcelEngine();
        // The workbook is closed in the finally block even when a cell read throws. The engine
        // itself is disposed by the using declaration.
        var kitap = eng.Excel.Workbooks.Open(yol);
        try
        {
            var sayfa = kitap.Worksheets[0];
            // Only the first 20 used columns are read. A sheet whose used range reaches column Y
            // is read only as A to T.
            int sonSatir = sayfa.UsedRange.LastRow, sonKol = Math.Min(sayfa.UsedRange.LastColumn, 20);
            // Cleared before the loop, so rows from a previously chosen file never mix with the
            // new one.
            _ham.Clear();
            for (int r = 1; r <= sonSatir; r++)
            {
                var satir = new string[sonKol];
                for (int k = 0; k < sonKol; k++)
                {
                    var hucre = sayfa.Range[r, k + 1];
                    // Numeric cells take the formatted text shown in the sheet rather than the raw
                    // number. Other cells take their value as text, and a null value becomes an
                    // empty string.
                    satir[k] = (hucre.HasNumber ? hucre.DisplayText : hucre.Value2?.ToString() ?? "").Trim();
                }
                // A row is kept if at least one cell has text after trimming, so fully blank lines
                // do not count later as skipped rows.
                if (satir.Any(s => s.Length > 0)) _ham.Add(satir);
            }
        }
        finally { kitap.Close(); }
        if (_ham.Count == 0) throw new InvalidOperationException("Dosyada dolu satır yok.");
    }

    private static string KodNormal(string s)
    {
        // Turns a comma into a dot before the pattern test, as in "5223,06" to "5223.06". Callers
        // treat the empty result as "not a code" by testing its length.
        s = s.Trim().Replace(',', '.'); // SGK 5223,06 → 5223.06
        return KodDesen.IsMatch(s) ? s : "";
    }

    private void KolonlariTahminEt()
    {
        // Each combo gets one entry per read column, labelled with its letter. Entry k is column
        // letter 'A'+k, so SelectedIndex maps directly to the cell index in a row.
        int maks = _ham.Max(r => r.Length);
        foreach (var cb in new[] { _kodKol, _adKol })
        {
            cb.Items.Clear();
            for (int k = 0; k < maks; k++) cb.Items.Add($"{(char)('A' + k)} kolonu");
        }
        // Kod: kodlara benzeyen hücreleri en çok olan kolon; ad: kalanlar içinde en çok metin içeren kolon.
        int kod = Enumerable.Range(0, maks).OrderByDescending(c =>
            _ham.Count(r => c < r.Length && KodNormal(r[c]).Length > 0)).First();
        // Among the other columns, picks the one with the most total text length, which favours
        // long job names over short numbers. With a single read column the list is empty, and
        // DefaultIfEmpty makes both combos point at the same column.
        int ad = Enumerable.Range(0, maks).Where(c => c != kod)
            .OrderByDescending(c => _ham.Sum(r => c < r.Length ? r[c].Length : 0)).DefaultIfEmpty(kod).First();
        _kodKol.SelectedIndex = kod;
        _adKol.SelectedIndex = ad;
    }

    private void Onizle()
    {
        _grid.Rows.Clear(); _liste = new();
        // Nothing is previewed until both columns are chosen, so before any file is read the grid
        // stays empty and _liste has no entries.
        if (_kodKol.SelectedIndex < 0 || _adKol.SelectedIndex < 0) return;
        int kod = _kodKol.SelectedIndex, ad = _adKol.SelectedIndex;
        foreach (var r in _ham)
        {
            var k = kod < r.Length ? KodNormal(r[kod]) : "";
            // Rows without a valid code in the chosen column, such as headings, are dropped here.
            // A row shorter than the column index counts as having no code.
            if (k.Length == 0) continue; // başlık / kod olmayan satır
            _liste.Add(new IkMeslekKodu { Kodu = k, Adi = ad < r.Length ? r[ad] : "" });
        }
        // Keeps the first row for each code in file order. A later row with the same code but a
        // different name is discarded.
        _liste = _liste.GroupBy(m => m.Kodu).Select(g => g.First()).ToList(); // tekrarlananlar atlanır
        // The grid shows at most 500 rows for speed, but the summary count and the upload use the
        // whole list.
        foreach (var m in _liste.Take(500))
            _grid.Rows.Add(m.Kodu, m.Adi);
        // Skipped rows are the rows read minus the unique valid codes. For example, 1002 rows with
        // one heading and one duplicate give "1000 valid", "2 skipped".
        int atlanan = _ham.Count - _liste.Count;
        _ozet.Text = $"{_liste.Count} geçerli meslek kodu" + (atlanan > 0 ? $"  ·  {atlanan} satır atlandı (başlık / kod biçimi uymayan / tekrar)" : "");
    }

    private void Yukle()
    {
        // Guards the upload when no file was read or no row passed the code pattern.
        if (_liste.Count == 0) { Mesaj.Goster(this, "Yüklenecek geçerli meslek kodu yok (kod biçimi: 5223.06).", icon: MessageBoxIcon.Warning); return; }
        if (!Mesaj.Onay(this,
            $"Merkezdeki meslek kodu katalogu bu {_liste.Count} kayıtla DEĞİŞTİRİLECEK ve tüm firmalara dağıtılacak.\n\nDevam edilsin mi?"))
            return;
        try
        {
            UseWaitCursor = true;
            // Shows, as an information message, the text that MeslekKodlariYukle returns.
            Mesaj.Goster(this, IkMerkezSenkron.MeslekKodlariYukle(_liste), icon: MessageBoxIcon.Information);
            // An OK result is set only after a successful upload; on an exception the form stays
            // open with its preview.
            DialogResult = DialogResult.OK;
            Close();
        }
        catch (Exception ex) { Mesaj.Goster(this, "Yüklenemedi:\n" + ex.Message, icon: MessageBoxIcon.Error); }
        finally { UseWaitCursor = false; }
    }

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // Esc closes the form even while focus is in the grid or a combo, because KeyPreview
        // routes keys to the form first.
        if (keyData == Keys.Escape) { Close(); return true; }
        return base.ProcessCmdKey(ref msg, keyData);
    }
}

/// <summary>Bordro Tanımları menüsü: "Bordro Tanımları" rapor kataloğundaki karolar; her karo
/// kendi sekmesinde açılır. Geri Dön karosu / Esc formu kapatır.</summary>
public sealed class IkBordroTanimMenuForm : Form
{
    /// <summary>
    /// sekmeAc is called with a report's Anahtar, Ad and Olustur factory. The caller therefore
    /// receives a way to build the form, not an instance.
    /// </summary>
    public IkBordroTanimMenuForm(Action<string, string, Func<Form>> sekmeAc)
    {
        Text = "CyvoDor — Bordro Tanımları";
        KeyPreview = true;
        BackColor = UiTema.Arkaplan; Font = new Font("Segoe UI", 10F);

        var karolar = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill, Padding = new Padding(16, 14, 16, 8), BackColor = UiTema.Arkaplan,
            AutoScroll = true,
        };
        // Adds one tile for each report that the catalogue lists under "Bordro Tanımları". Each
        // click forwards that report to sekmeAc.
        RaporKatalogu.KarolariEkle(karolar, "Bordro Tanımları",
            r => sekmeAc(r.Anahtar, r.Ad, r.Olustur));
        // Added after the catalogue tiles, so the back tile always comes last in the flow.
        var kapa = new MenuTile("↩", "Geri Dön", "", Color.FromArgb(100, 116, 139));
        kapa.Click += (_, _) => Close();
        karolar.Controls.Add(kapa);

        Controls.Add(karolar);
        Controls.Add(UiTema.BaslikBar(this, "Bordro Tanımları"));
    }

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        if (keyData == Keys.Escape) { Close(); return true; }
        return base.ProcessCmdKey(ref msg, keyData);
    }
}

// ---------- Şantiye / Proje (liste + kart) ----------

public sealed class IkProjeListForm : BaseListForm<IkProje>
{
    protected override string EkranBaslik => "Şantiye / Projeler";
    protected override bool EkleVar => true;
    protected override bool DuzeltVar => true;
    protected override bool SilVar => true;
    protected override bool BelgeVar => false;
    protected override string LogKaynak => "IK_PROJE";
    protected override int LogKayitId(IkProje x) => x.Id;
    /// <summary>
    /// Table name and key column name of the project records.
    /// </summary>
    protected override (string, string)? GeriAlHedef => ("IK_PROJE", "IK_PROJEID");

    protected override void KolonlariKur()
    {
        Kol("kod", "Kodu", 8, DataGridViewContentAlignment.MiddleLeft);
        Kol("ad", "Şantiye / Proje", 24);
        Kol("adres", "Adres", 22);
        Kol("sor", "Sorumlu", 12);
        Kol("bas", "Başlangıç", 8, DataGridViewContentAlignment.MiddleCenter);
        Kol("bit", "Bitiş", 8, DataGridViewContentAlignment.MiddleCenter);
        Kol("ps", "Personel", 6, DataGridViewContentAlignment.MiddleRight, fmt: "0");
    }

    protected override IEnumerable<IkProje> Getir(GridSorgu sorgu)
    {
        // The service returns the records for the selected status; the text search is then applied
        // in memory.
        var liste = IkHakedisServis.Projeler(sorgu.Durum);
        var q = sorgu.Arama.Trim();
        // An empty or whitespace search returns the full list. Otherwise a record matches when its
        // name or code contains the text, ignoring case under the current culture.
        return q.Length == 0 ? liste
            : liste.Where(x => x.Adi.Contains(q, StringComparison.CurrentCultureIgnoreCase)
                            || x.Kodu.Contains(q, StringComparison.CurrentCultureIgnoreCase));
    }

    protected override object[] SatirDegerleri(IkProje x) =>
        [x.Kodu, x.Adi, x.Adres, x.Sorumlu, IkUi.T(x.Baslangic), IkUi.T(x.Bitis), (decimal)x.PersonelSayisi];

    protected override void YeniEkle()
    {
        using var f = new IkProjeKartForm(new IkProje());
        // The list is reloaded only when the card reports OK, so a cancelled card causes no
        // reload.
        if (f.ShowDialog(this) == DialogResult.OK) Yenile();
    }

    protected override void Duzenle(IkProje x)
    {
        using var f = new IkProjeKartForm(x);
        if (f.ShowDialog(this) == DialogResult.OK) Yenile();
    }

    protected override void SilKaydi(IkProje x)
    {
        // A record shown in the deleted view cannot be deleted again.
        if (SeciliDurum == KayitDurum.Silinen) { Bilgi("Bu kayıt zaten silinmiş."); return; }
        if (!Mesaj.Onay(this, "“" + x.Adi + "” silinsin mi?")) return;
        // If ProjeSil throws, the message is shown and the list is not reloaded.
        try { IkHakedisServis.ProjeSil(x); Yenile(); }
        catch (Exception ex) { Bilgi(ex.Message); }
    }
}

/// <summary>IK_PROJE kartı — tüm sütunlar; Ekle/Duzenle kalıbı.</summary>
public sealed class IkProjeKartForm : BaseKartForm
{
    private readonly IkProje _x;
    private readonly TextBox _kod = IkUi.Kutu(120), _ad = IkUi.Kutu(320), _adres = IkUi.Kutu(320),
        _sor = IkUi.Kutu(320), _ack = IkUi.Kutu(320);
    private readonly DateTimePicker _bas = IkUi.Tarih(true), _bit = IkUi.Tarih(true);

    /// <summary>
    /// The card edits the instance it was given. For an edit that is the list's own record, which
    /// Kaydet overwrites field by field.
    /// </summary>
    public IkProjeKartForm(IkProje x) { _x = x; ClientSize = new Size(520, 410); }
    /// <summary>
    /// Id 0 marks a new, unsaved record.
    /// </summary>
    protected override string EkranBaslik => _x.Id == 0 ? "Yeni Şantiye / Proje" : "Şantiye / Proje — " + _x.Adi;

    protected override Control Govde()
    {
        var p = new Panel { Dock = DockStyle.Fill, BackColor = UiTema.Panel, Padding = new Padding(4) };
        // Seven fields are laid out one per row in the first column, rows 0 to 6.
        IkUi.Alan(p, 0, 0, "Kodu", _kod);
        IkUi.Alan(p, 0, 1, "Adı", _ad);
        IkUi.Alan(p, 0, 2, "Adres", _adres);
        IkUi.Alan(p, 0, 3, "Sorumlu", _sor);
        IkUi.Alan(p, 0, 4, "Başlangıç", _bas);
        IkUi.Alan(p, 0, 5, "Bitiş", _bit);
        IkUi.Alan(p, 0, 6, "Açıklama", _ack);
        return p;
    }

    protected override void Yukle()
    {
        _kod.Text = _x.Kodu; _ad.Text = _x.Adi; _adres.Text = _x.Adres; _sor.Text = _x.Sorumlu; _ack.Text = _x.Aciklama;
        EmlakUi.TarihYaz(_bas, _x.Baslangic);
        EmlakUi.TarihYaz(_bit, _x.Bitis);
    }

    protected override bool Kaydet()
    {
        // Only the name is required; an empty code, address or other field is saved as entered.
        if (_ad.Text.Trim().Length == 0) { Uyar("Adı girin.", _ad); return false; }
        // Raw text is copied without trimming, and the name check above trims only for the test.
        _x.Kodu = _kod.Text; _x.Adi = _ad.Text; _x.Adres = _adres.Text; _x.Sorumlu = _sor.Text; _x.Aciklama = _ack.Text;
        _x.Baslangic = EmlakUi.TarihOku(_bas);
        _x.Bitis = EmlakUi.TarihOku(_bit);
        // The record is filled completely before the service call, which receives the same object.
        IkHakedisServis.ProjeKaydet(_x);
        return true;
    }
}

// ---------- Hakediş gün kodları (renk alanı: #RRGGBB → UiTema.RenkCoz boyar) ----------

public sealed class IkHakedisKodListForm : BaseListForm<IkHakedisKod>
{
    protected override string EkranBaslik => "Hakediş Gün Kodları";
    protected override bool EkleVar => true;
    protected override bool DuzeltVar => true;
    protected override bool SilVar => true;
    protected override bool BelgeVar => false;
    protected override string LogKaynak => "IK_HAKEDIS_KOD";
    protected override int LogKayitId(IkHakedisKod x) => x.Id;
    protected override (string, string)? GeriAlHedef => ("IK_HAKEDIS_KOD", "IK_HAKEDIS_KODID");

    protected override void KolonlariKur()
    {
        Kol("kod", "Kod", 6, DataGridViewContentAlignment.MiddleLeft);
        Kol("ad", "Açıklama", 24);
        Kol("gun", "Çalışılan Gün", 8, DataGridViewContentAlignment.MiddleRight, fmt: "0.##");
        Kol("ucr", "Yevmiye Çarpanı", 8, DataGridViewContentAlignment.MiddleRight, fmt: "0.##");
        Kol("renk", "Renk", 8, DataGridViewContentAlignment.MiddleLeft);
    }

    protected override IEnumerable<IkHakedisKod> Getir(GridSorgu sorgu) => IkHakedisServis.Kodlar(sorgu.Durum);

    protected override object[] SatirDegerleri(IkHakedisKod x) =>
        [x.Kodu, x.Adi, x.Gun, x.Ucret, $"#{x.RenkC.R:X2}{x.RenkC.G:X2}{x.RenkC.B:X2}"];

    protected override Color? HucreRengi(string kolonAd, string metin) =>
        kolonAd == "renk" ? UiTema.RenkCoz(metin) : null;

    protected override void YeniEkle()
    {
        using var f = new IkHakedisKodKartForm(new IkHakedisKod());
        if (f.ShowDialog(this) == DialogResult.OK) Yenile();
    }

    protected override void Duzenle(IkHakedisKod x)
    {
        using var f = new IkHakedisKodKartForm(x);
        if (f.ShowDialog(this) == DialogResult.OK) Yenile();
    }

    protected override void SilKaydi(IkHakedisKod x)
    {
        // The prompt tells the user that days already entered with this code will appear without a
        // code after the delete.
        if (!Mesaj.Onay(this, "“" + x.Kodu + "” kodu silinsin mi? (Girilmiş günler kodsuz görünür.)")) return;
        IkHakedisServis.KodSil(x);
        Yenile();
    }
}
