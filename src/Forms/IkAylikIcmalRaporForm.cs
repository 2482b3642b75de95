/*
 * Prepares a monthly summary for the period, workplace and department chosen in a shared filter
 * bar, shows it in a print preview, and prints it or exports it as PDF or CSV. Hazirla stores the
 * fetched summary in _icmal and builds _doc for the preview, and it runs when the form loads and
 * on F5. Yazdir, Pdf and Excel all read _icmal, so they do nothing until a preparation has
 * succeeded. The preview and a placeholder label share the same area and are shown one at a time.
 * Changing the filter hides the preview until the report is prepared again.
 */
using System.Drawing.Printing;
using System.Windows.Forms;
using ElmeMex.Masaustu.Auth;
using ElmeMex.Masaustu.IK;

namespace ElmeMex.Masaustu.Forms;

/// <summary>
/// Aylık İcmal raporu — önizleme; Yazdır / PDF / Excel (CSV); F5 ile yeniden hazırlanır.
/// </summary>
public sealed class IkAylikIcmalRaporForm : Form
{
    /// <summary>
    /// Holds the year, month, workplace and department selection. It is read on every preparation
    /// and when building export file names.
    /// </summary>
    private readonly IkBordroFiltre _f = new();
    private readonly PrintPreviewControl _onizle = new()
    { Dock = DockStyle.Fill, AutoZoom = false, Zoom = 1, UseAntiAlias = true };
    private readonly Label _bos = new()
    { Dock = DockStyle.Fill, TextAlign = System.Drawing.ContentAlignment.MiddleCenter, Font = new Font("Segoe UI", 12f), AutoSize = false };
    /// <summary>
    /// Two separate permission sources are used: _y.UcretGor gates preparation, while _yetki.Yazdir
    /// and _yetki.Rapor gate the output actions.
    /// </summary>
    private readonly IkYetki _y = IkYetki.Al();
    private readonly EkranYetki _yetki = EkranYetkiBaglami.Al();
    private IkIcmal? _icmal;
    /// <summary>
    /// The form owns the preview document; it is disposed when replaced in Hazirla and when the
    /// form closes.
    /// </summary>
    private PrintDocument? _doc;

    public IkAylikIcmalRaporForm()
    {
        // Local factory so every toolbar button gets the same height, font and click wiring; only
        // text, colour, width and action differ.
        PosButton B(string ad, System.Drawing.Color renk, int w, Action tikla)
        {
            var x = new PosButton { Text = ad, Renk = renk, Size = new Size(w, 32), Margin = new Padding(4, 1, 0, 0), Font = new Font("Segoe UI", 9.5f, FontStyle.Bold) };
            x.Click += (_, _) => tikla();
            return x;
        }

        Text = "CyvoDor — Aylık İcmal Raporu";
        BackColor = UiTema.Arkaplan;
        Font = new Font("Segoe UI", 10f);
        _onizle.BackColor = UiTema.Arkaplan;
        _bos.BackColor = UiTema.Arkaplan;
        _bos.ForeColor = UiTema.MetinSoluk;
        _bos.Text = "Dönem, işyeri ve departmanı seçip  HAZIRLA  düğmesine basın.";

        var hazirla = B("Hazırla (F5)", UiTema.Basari, 130, Hazirla);
        hazirla.Margin = new Padding(14, 1, 0, 0);
        var yazdir = B("Yazdır", UiTema.Vurgu, 100, Yazdir);
        var pdf = B("PDF", UiTema.Tehlike, 80, Pdf);
        var excel = B("Excel", UiTema.GriButon, 90, Excel);
        var kucult = B("-", UiTema.GriButon, 36, () => Zoom(-0.15));
        kucult.Margin = new Padding(14, 1, 0, 0);
        var barDugmeleri = new[]
        {
            hazirla,
            yazdir,
            pdf,
            excel,
            kucult,
            B("+", UiTema.GriButon, 36, () => Zoom(0.15)),
        };

        // Fill-docked controls are added first so that the filter bar and title bar, added later,
        // claim their top edges before the remaining area is filled.
        Controls.Add(_onizle);
        Controls.Add(_bos);
        // The callback runs when the selection changes. The last bar control is an empty label
        // when wage permission exists and otherwise a no-wage notice.
        Controls.Add(_f.Kur(() =>
        {
            _onizle.Visible = false;
            _bos.Visible = true;
            _bos.Text = "Seçim değişti — HAZIRLA ile raporu yeniden oluşturun.";
        }, barDugmeleri.Concat(new Control[] { _y.UcretGor ? new Label() : IkDonemUi.UcretYok() }).ToArray()));
        Controls.Add(UiTema.BaslikBar(this, "Aylık İcmal Raporu", 48));
        // The preview starts hidden so the placeholder text is what shows until the first
        // preparation finishes.
        _onizle.Visible = false;

        // KeyPreview lets the form see F5 even while a child control has focus.
        KeyPreview = true;
        KeyDown += (_, e) => { if (e.KeyCode == Keys.F5) Hazirla(); };
        Load += (_, _) => Hazirla();
        FormClosed += (_, _) => _doc?.Dispose();
    }

    /// <summary>
    /// Zoom steps are clamped to 0.4–3.0; at 0.45, pressing "-" gives 0.30, which is clamped to
    /// 0.4.
    /// </summary>
    private void Zoom(double d) => _onizle.Zoom = Math.Clamp(_onizle.Zoom + d, 0.4, 3.0);

    private void Hazirla()
    {
        // Without wage permission only the placeholder text changes; nothing is fetched and any
        // earlier _icmal stays.
        if (!_y.UcretGor) { _bos.Text = "Ücret yetkisi yok."; return; }
        try
        {
            Cursor = Cursors.WaitCursor;
            _icmal = IkIcmal.Hazirla(_f.YilDeger, _f.AyDeger, _f.IsyeriId, _f.DepartmanId, _f.IsyeriAdi, _f.DepartmanAdi);
            // The previous document is disposed before it is replaced, because the preview control
            // only references it.
            _doc?.Dispose();
            _doc = IkIcmalYazdir.Belge(_icmal);
            _onizle.Document = _doc;
            _bos.Visible = false;
            _onizle.Visible = true;
            _onizle.BringToFront();
            // Fit to width with a 40 px margin over an 820 px page, limited to 0.5–1.6: width 860
            // gives 1.0, width 400 gives 0.44 and becomes 0.5, and width 1500 gives 1.78 and
            // becomes 1.6.
            _onizle.Zoom = Math.Max(0.5, Math.Min(1.6, (_onizle.Width - 40) / 820.0));
        }
        catch (Exception ex)
        {
            // On failure the exception message replaces the placeholder text; _icmal keeps
            // whatever value it had before.
            _onizle.Visible = false;
            _bos.Visible = true;
            _bos.Text = ex.Message;
        }
        finally { Cursor = Cursors.Default; }
    }

    private void Yazdir()
    {
        // Missing data or permission returns silently, with no message.
        if (_icmal == null || !_yetki.Yazdir) return;
        // Yazıcıya ayrı bir belge gider — önizlemedeki belge kullanılmaz.
        using var doc = IkIcmalYazdir.Belge(_icmal);
        using var dlg = new PrintDialog { Document = doc, UseEXDialog = true };
        if (dlg.ShowDialog(this) == DialogResult.OK) doc.Print();
    }

    private void Pdf()
    {
        if (_icmal == null || !_yetki.Rapor) return;
        // The month is zero-padded in the suggested name, so month 3 becomes "_03".
        using var dlg = new SaveFileDialog { Filter = "PDF (*.pdf)|*.pdf", FileName = $"Aylik_Icmal_{_f.YilDeger}_{_f.AyDeger:00}.pdf" };
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            using var doc = IkIcmalYazdir.Belge(_icmal);
            // A false result is reported as the PDF printer being unavailable, and nothing is
            // offered to open.
            if (!Rapor.EkstreRapor.PdfKaydet(doc, dlg.FileName))
            { Mesaj.Goster(this, "\"Microsoft Print to PDF\" yazıcısı bulunamadı.", "CyvoDor", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            if (Mesaj.Goster(this, "PDF kaydedildi:\n" + dlg.FileName + "\n\nDosya açılsın mı?", "CyvoDor", MessageBoxButtons.YesNo, MessageBoxIcon.Question)
                == DialogResult.Yes)
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(dlg.FileName) { UseShellExecute = true });
        }
        catch (Exception ex) { Mesaj.Goster(this, ex.Message, "CyvoDor", MessageBoxButtons.OK, MessageBoxIcon.Error); }
    }

    private void Excel()
    {
        if (_icmal == null || !_yetki.Rapor) return;
        using var dlg = new SaveFileDialog { Filter = "CSV (Excel)|*.csv", FileName = $"Icmal_{_f.YilDeger}_{_f.AyDeger:00}.csv" };
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        // UTF8Encoding(true) writes a byte order mark so spreadsheet programs read the Turkish
        // characters as UTF-8.
        try { System.IO.File.WriteAllText(dlg.FileName, _icmal.Csv(), new System.Text.UTF8Encoding(true)); Mesaj.Goster(this, "Kaydedildi: " + dlg.FileName, "CyvoDor", MessageBoxButtons.OK, MessageBoxIcon.Information); }
        catch (Exception ex) { Mesaj.Goster(this, ex.Message, "CyvoDor", MessageBoxButtons.OK, MessageBoxIcon.Error); }
    }
}
