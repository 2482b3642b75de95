/*
 * Builds the PLU list for the selected scale type, shows it in a grid, writes it to an Excel file
 * and then starts the scale program whose path is kept in settings. "Dosya Hazırla" (F3) asks
 * TeraziPluServis for a fresh table and, if the table has rows, goes straight on to KaydetGonder.
 * "Kaydet ve Gönder" (F5) can also be pressed on its own. The prepared table and the type it was
 * built for are shared state: changing the type drops the table, and saving refuses a table whose
 * type no longer matches the selection. The program is launched only after the file has been
 * written.
 */
using System.Data;
using ElmeMex.Masaustu.Data;
using ElmeMex.Masaustu.Satis;

namespace ElmeMex.Masaustu.Forms;

/// <summary>
/// «Terazi PLU Dosyası» — seçilen terazi türüne göre (CAS / CAS CL3000) PLU listesini TeraziPluServis ile
/// hazırlar, Excel dosyasına yazar ve yapılandırılmış CAS terazi programını açar.
/// </summary>
public sealed class TeraziPluForm : Form
{
    /// <summary>
    /// Settings keys: the type key holds "CL3000" or "CAS", and the program key holds the full path
    /// of the executable.
    /// </summary>
    private const string AyarTur = "TeraziPluTur"; private const string AyarProgram = "TeraziCasProgram";

    /// <summary>
    /// Null until a list is prepared, and null again after the type changes; KaydetGonder treats
    /// null or empty as nothing to save.
    /// </summary>
    private DataTable? _tablo;
    private TeraziTuru _tabloTuru; // _tablo'nun hangi tipinde hazırlandığı (değişirse listeyi yenile)
    private readonly ComboBox _tur = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 200 };
    private readonly DataGridView _grid = new();
    private readonly Label _durum = new(), _programEtiket = new();

    public TeraziPluForm()
    {
        Text = "CyvoDor — Terazi PLU Dosyası";
        BackColor = UiTema.Panel;
        Font = new Font("Segoe UI", 10F);
        Icon = UiTema.UygulamaSimgesi;

        // Docked controls added later are laid out first. The header bar added last takes the top
        // edge, the options panel sits under it, the bottom bar takes the bottom edge, and the
        // body added first fills what is left.
        Controls.Add(Govde());
        Controls.Add(AltBar());
        Controls.Add(Secenekler());
        Controls.Add(UiTema.BaslikBar(this, "Terazi PLU Dosyası"));

        // Aktif terazi türü (Ayarlar'da seçilen) seçili gelir; tür
        // değiştirilince daha önce hazırlanmış liste artık o türde geçersiz — temizlenir (kaydedilince baştan
        // hazırlanmalı, yanlış tipte dosya / yanlış kolon sayısı yazılmasın).
        _tur.Items.AddRange(new object[] { "CAS", "CAS CL3000" });
        // Only the stored value "CL3000" selects the second entry; a missing value or any other
        // value falls back to index 0.
        _tur.SelectedIndex = Ayarlar.Al(AyarTur) == "CL3000" ? 1 : 0;
        // The handler is attached after the initial SelectedIndex is set, so loading the saved
        // choice neither writes it back nor clears anything.
        _tur.SelectedIndexChanged += (_, _) =>
        {
            // The choice is written at once under the same key that the constructor reads, so the
            // form opens with this type next time.
            Ayarlar.Yaz(AyarTur, SeciliTur == TeraziTuru.CasCl3000 ? "CL3000" : "CAS");
            _tablo = null; _grid.DataSource = null;
            DurumYaz("Terazi türü değişti — \"Dosya Hazırla\" ile listeyi hazırlayın.");
        };

        ProgramEtiketGuncelle();
        DurumYaz("Terazi türünü seçip \"Dosya Hazırla\"ya basın.");
        EnterGecis.Uygula(this);
    }

    /// <summary>
    /// Index 1 maps to the second type; index 0 and any other index map to the first.
    /// </summary>
    private TeraziTuru SeciliTur => _tur.SelectedIndex == 1 ? TeraziTuru.CasCl3000 : TeraziTuru.Cas;

    private Control Secenekler()
    {
        var p = new Panel { Dock = DockStyle.Top, Height = 96, BackColor = UiTema.Panel, Padding = new Padding(14, 10, 14, 6) };
        p.Controls.Add(new Label { Text = "Terazi:", AutoSize = true, ForeColor = UiTema.Metin, Font = new Font("Segoe UI", 10, FontStyle.Bold), Location = new Point(14, 16) });
        _tur.Font = new Font("Segoe UI", 11); _tur.Location = new Point(76, 11); p.Controls.Add(_tur);

        var hazirla = new PosButton { Text = "Dosya Hazırla (F3)", Renk = UiTema.Vurgu, RenkAlt = UiTema.VurguKoyu, Size = new Size(190, 40), Location = new Point(296, 6), Font = new Font("Segoe UI", 10, FontStyle.Bold) };
        hazirla.Click += (_, _) => DosyaHazirla();
        p.Controls.Add(hazirla);

        var kaydetGonder = new PosButton { Text = "Kaydet ve Gönder (F5)", Renk = UiTema.Basari, RenkAlt = UiTema.BasariKoyu, Size = new Size(210, 40), Location = new Point(496, 6), Font = new Font("Segoe UI", 10, FontStyle.Bold) };
        kaydetGonder.Click += (_, _) => KaydetGonder();
        p.Controls.Add(kaydetGonder);

        _programEtiket.AutoSize = true; _programEtiket.ForeColor = UiTema.MetinSoluk; _programEtiket.Font = new Font("Segoe UI", 9);
        _programEtiket.Location = new Point(14, 60); p.Controls.Add(_programEtiket);
        var programSec = new PosButton { Text = "Program Seç…", Renk = UiTema.GriButon, UstMetin = UiTema.GriButonMetin, Size = new Size(130, 30), Font = new Font("Segoe UI", 9, FontStyle.Bold) };
        // The label is AutoSize, so its width follows its text. The button is moved whenever the
        // label resizes, so it stays 12 pixels to the right of the path text after
        // ProgramEtiketGuncelle changes it.
        _programEtiket.SizeChanged += (_, _) => programSec.Location = new Point(_programEtiket.Right + 12, 54);
        programSec.Location = new Point(_programEtiket.Right + 12, 54);
        programSec.Click += (_, _) => ProgramSec();
        p.Controls.Add(programSec);
        return p;
    }

    private Control Govde()
    {
        var govde = new Panel { Dock = DockStyle.Fill, BackColor = UiTema.Panel, Padding = new Padding(14, 4, 14, 4) };
        UiTema.IzgaraStil(_grid);
        _grid.Dock = DockStyle.Fill;
        _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        // Sıralama yok + sayısal kolonlar sağa hizalı.
        _grid.DataBindingComplete += (_, _) =>
        {
            foreach (DataGridViewColumn col in _grid.Columns)
            {
                col.SortMode = DataGridViewColumnSortMode.NotSortable;
                if (col.ValueType == typeof(int)) col.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            }
        };
        govde.Controls.Add(_grid);
        return govde;
    }

    private Control AltBar()
    {
        var alt = new Panel { Dock = DockStyle.Bottom, Height = 64, BackColor = UiTema.Panel, Padding = new Padding(14, 10, 14, 12) };
        _durum.Dock = DockStyle.Fill; _durum.TextAlign = ContentAlignment.MiddleLeft;
        _durum.ForeColor = UiTema.MetinSoluk; _durum.Font = new Font("Segoe UI", 9.5f, FontStyle.Bold);

        var klasor = new PosButton { Text = "Klasörü Aç", Renk = UiTema.GriButon, UstMetin = UiTema.GriButonMetin, Dock = DockStyle.Right, Width = 140 };
        klasor.Click += (_, _) => KlasoruAc();

        alt.Controls.Add(_durum); alt.Controls.Add(klasor);
        return alt;
    }

    // ---------------- eylemler ----------------

    private void DosyaHazirla()
    {
        try
        {
            UseWaitCursor = true;
            // The type is recorded before the list is fetched, so the table is tagged with the
            // type it was requested for.
            _tabloTuru = SeciliTur;
            _tablo = TeraziPluServis.Listele(_tabloTuru);
            _grid.DataSource = _tablo;
        }
        catch (Exception ex)
        {
            DurumYaz("Liste hazırlanamadı: " + ex.Message, true);
            Mesaj.Goster(this, "PLU listesi hazırlanamadı:\n" + ex.Message, "CyvoDor", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }
        finally { UseWaitCursor = false; }

        // The catch block returns, so _tablo here is the newly returned table.
        if (_tablo.Rows.Count == 0)
        {
            // On an empty result, the message names the conditions a stock must meet, adds the
            // four-digit PLU rule only for the first type, and nothing is written.
            DurumYaz("0 stok — PLU No'su dolu ve barkodu terazi önekiyle (Parametreler → \"Terazi Barkod Önekleri\") başlayan stok bulunamadı" + (_tabloTuru == TeraziTuru.Cas ? " (CAS için PLU No 4 haneli olmalı)." : "."), true);
            return;
        }
        KaydetGonder(); // liste hazırlanır hazırlanmaz dosyayı yaz + CAS programını aç
    }

    private void KaydetGonder()
    {
        // Three cases are refused: nothing prepared, an empty list, or a list built for a type
        // other than the one now selected. No file is written in any of them.
        if (_tablo == null || _tablo.Rows.Count == 0 || _tabloTuru != SeciliTur) { DurumYaz("Önce \"Dosya Hazırla\" ile listeyi hazırlayın.", true); return; }
        string dosya;
        try
        {
            UseWaitCursor = true;
            // ExcelYaz returns the path of the file it wrote, and the status line then shows that
            // path.
            dosya = TeraziPluServis.ExcelYaz(_tabloTuru, _tablo);
        }
        catch (Exception ex)
        {
            DurumYaz("Dosya yazılamadı: " + ex.Message, true);
            Mesaj.Goster(this, "Excel dosyası yazılamadı:\n" + ex.Message + "\n\nKlasöre yazma izni yoksa Parametreler → Terazi PLU Dosyası → Dosya Klasörü'nü değiştirin.", "CyvoDor", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }
        finally { UseWaitCursor = false; }

        DurumYaz($"{_tablo.Rows.Count} PLU yazıldı → {dosya}");
        // Any write failure has already returned above, so the program is only started after a
        // successful write.
        ProgramiAc();
    }

    private void ProgramiAc()
    {
        // The setting may be missing, so null becomes an empty string and surrounding spaces are
        // dropped before the checks.
        string program = (Ayarlar.Al(AyarProgram) ?? "").Trim();
        // Both early exits still tell the user the file was saved, because this method runs only
        // after a successful write.
        if (program.Length == 0)
        {
            Mesaj.Goster(this, "Dosya kaydedildi.\n\nCAS terazi programının yolu tanımlı olmadığı için program açılmadı — \"Program Seç…\" ile tanımlayabilirsiniz.", "CyvoDor", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        if (!File.Exists(program))
        {
            Mesaj.Goster(this, "Dosya kaydedildi, ancak CAS programı bulunamadı:\n" + program, "CyvoDor", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        // UseShellExecute lets the shell start the path, with the program's own folder as working
        // directory. GetDirectoryName returns null for a root path, and that null becomes an empty
        // string.
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(program) { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(program) ?? "" }); }
        catch (Exception ex) { Mesaj.Goster(this, "CAS programı açılamadı:\n" + ex.Message, "CyvoDor", MessageBoxButtons.OK, MessageBoxIcon.Error); }
    }

    private void ProgramSec()
    {
        using var dlg = new OpenFileDialog { Title = "CAS terazi programını seçin", Filter = "Program (*.exe)|*.exe|Tüm dosyalar (*.*)|*.*" };
        string mevcut = (Ayarlar.Al(AyarProgram) ?? "").Trim();
        // The dialog starts in the current program's folder only when that folder still exists;
        // otherwise it uses the dialog's default.
        if (mevcut.Length > 0 && Directory.Exists(Path.GetDirectoryName(mevcut))) dlg.InitialDirectory = Path.GetDirectoryName(mevcut);
        // Cancelling leaves the stored path and the label unchanged.
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        Ayarlar.Yaz(AyarProgram, dlg.FileName);
        ProgramEtiketGuncelle();
    }

    private void KlasoruAc()
    {
        try
        {
            string klasor = TeraziPluServis.Klasor();
            // CreateDirectory does nothing if the folder exists and creates it otherwise, so the
            // folder can be opened before any file has been written.
            Directory.CreateDirectory(klasor);
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(klasor) { UseShellExecute = true });
        }
        catch (Exception ex) { DurumYaz("Klasör açılamadı: " + ex.Message, true); }
    }

    private void ProgramEtiketGuncelle()
    {
        string program = (Ayarlar.Al(AyarProgram) ?? "").Trim();
        // The label shows both the program path and the output folder. Its width change moves the
        // "Program Seç…" button beside it.
        _programEtiket.Text = "CAS Programı: " + (program.Length > 0 ? program : "(tanımlı değil)") + "    ·    Dosya Klasörü: " + TeraziPluServis.Klasor();
    }

    /// <summary>
    /// The error flag only switches the colour; the new text replaces whatever was shown before.
    /// </summary>
    private void DurumYaz(string metin, bool hata = false) { _durum.ForeColor = hata ? UiTema.Tehlike : UiTema.MetinSoluk; _durum.Text = metin; }

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // F3 and F5 are handled here so they work wherever focus is. Returning true stops the key
        // from reaching the focused control, and other keys go to the base handling.
        if (keyData == Keys.F3) { DosyaHazirla(); return true; }
        if (keyData == Keys.F5) { KaydetGonder(); return true; }
        return base.ProcessCmdKey(ref msg, keyData);
    }
}
