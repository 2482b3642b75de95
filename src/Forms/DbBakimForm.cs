/*
 * Lists the embedded maintenance scripts from DbBakimServis in a grid and runs them, either all of
 * them from the bottom button or one at a time by double-clicking its row. Yukle fills the grid on
 * Load and decides whether running is allowed. Calistir asks for confirmation, then runs the
 * chosen scripts one after another off the UI thread and writes each outcome into its row. It then
 * records the totals and re-syncs the firm's modules. The _calisiyor flag is shared by both entry
 * points and by the closing handler, so only one run happens at a time and the window cannot close
 * mid-run.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using ElmeMex.Masaustu.Auth;
using ElmeMex.Masaustu.Data;
using ElmeMex.Masaustu.Satis;

namespace ElmeMex.Masaustu.Forms;

/// <summary>Servis penceresi — DB Bakım: gömülü script'leri seçili/tümü çalıştır.</summary>
public sealed class DbBakimForm : Form
{
    private readonly DataGridView _grid = new() { Dock = DockStyle.Fill };
    private readonly Label _bilgi = new();
    private readonly Label _durum = new();
    private readonly PosButton _baslat = new() { Text = "Tümünü Çalıştır", Renk = UiTema.Basari, RenkAlt = UiTema.BasariKoyu, Dock = DockStyle.Right, Width = 190, Font = new Font("Segoe UI", 11f, FontStyle.Bold) };
    /// <summary>
    /// True from the confirmed start of a run until its summary; while it is set, a second run is
    /// blocked and closing the form is cancelled.
    /// </summary>
    private bool _calisiyor;
    /// <summary>
    /// Grid row i always shows _scriptler[i], because Yukle adds the rows in list order; Calistir
    /// relies on this to map one index to both.
    /// </summary>
    private List<DbBakimServis.Script> _scriptler = new();

    public DbBakimForm()
    {
        Text = "CyvoDor — Servis: DB Bakım";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        ClientSize = new Size(720, 520);
        BackColor = UiTema.Panel;
        Font = new Font("Segoe UI", 10f);

        // The Fill body is added first so that, under WinForms docking, the bottom bar and title
        // bar take their edges before the body fills what is left.
        Controls.Add(Govde());
        Controls.Add(AltBar());
        Controls.Add(UiTema.BaslikBar(this, "Servis — DB Bakım"));

        Load += (_, _) => Yukle();
        FormClosing += (_, e) => { if (_calisiyor) e.Cancel = true; };
    }

    private Panel Govde()
    {
        var p = new Panel { Dock = DockStyle.Fill, BackColor = UiTema.Panel, Padding = new Padding(14, 10, 14, 6) };
        _bilgi.Dock = DockStyle.Top; _bilgi.Height = 58;
        _bilgi.Font = new Font("Segoe UI", 9.5f); _bilgi.ForeColor = UiTema.MetinSoluk;

        UiTema.IzgaraStil(_grid);
        _grid.ColumnHeadersHeight = 34;
        _grid.RowTemplate.Height = 30;
        _grid.Columns.Add("ad", "Script");
        _grid.Columns.Add("sonuc", "Sonuç");
        _grid.Columns.Add("mesaj", "Açıklama / Hata");
        _grid.Columns[0].FillWeight = 34f;
        _grid.Columns[1].FillWeight = 14f;
        _grid.Columns[2].FillWeight = 52f;
        // RowIndex is -1 for the header row, so double-clicking a column header runs nothing.
        _grid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) Calistir(new[] { e.RowIndex }); };

        p.Controls.Add(_grid); p.Controls.Add(_bilgi);
        return p;
    }

    private Panel AltBar()
    {
        var p = new Panel { Dock = DockStyle.Bottom, Height = 60, BackColor = UiTema.Panel, Padding = new Padding(14, 8, 14, 12) };
        _durum.Dock = DockStyle.Left; _durum.Width = 380;
        _durum.Font = new Font("Segoe UI", 9.5f, FontStyle.Bold); _durum.ForeColor = UiTema.Vurgu;
        _durum.TextAlign = ContentAlignment.MiddleLeft;
        // Passes every index from 0 to Count-1; with no scripts the array is empty and Calistir
        // returns at once.
        _baslat.Click += (_, _) => Calistir(Enumerable.Range(0, _scriptler.Count).ToArray());
        p.Controls.Add(_durum); p.Controls.Add(_baslat);
        return p;
    }

    private void Yukle()
    {
        _scriptler = DbBakimServis.Scriptler();
        _grid.Rows.Clear();
        foreach (var s in _scriptler)
            _grid.Rows.Add(s.Ad, "", "");

        bool yerelSayilir = Oturum.BakimYerelSayilir;
        // The default DbTuru value is labelled as local SQL; otherwise BakimYerelSayilir separates
        // a dedicated central database from a shared one.
        string tur = Oturum.DbTuru == default ? "YEREL SQL"
            : yerelSayilir ? "MERKEZ / Azure — ÖZEL DB"
            : "MERKEZ / Azure — paylaşımlı";
        string sonBakim = DbBakimServis.SonBakim();
        string sonEk = sonBakim != null ? "   ·   Son bakım: " + sonBakim : "";
        _bilgi.Text = $"Bağlı veritabanı: {DbBakimServis.BagliDb()}   ({tur}){sonEk}\n" +
            "Gömülü script'ler tekrar çalıştırılabilir (idempotent) yazılır — bakım her seferinde TÜMÜNÜ akıtır.\nÇift tık = yalnız o script'i çalıştırır.";

        // On a shared central connection the button is disabled and the method returns before the
        // empty-list check, so this message takes precedence.
        if (!yerelSayilir)
        {
            _baslat.Enabled = false;
            _durum.Text = "Paylaşımlı merkez (Azure) bağlantısında DB Bakım kapalıdır.";
            return;
        }
        if (_scriptler.Count == 0)
        {
            _baslat.Enabled = false;
            _durum.Text = "Gömülü script yok.";
        }
    }

    private async void Calistir(int[] indeksler)
    {
        if (_calisiyor || indeksler.Length == 0)
            return;

        // Checked again here because a grid double-click still reaches this method while the
        // button is disabled.
        if (!Oturum.BakimYerelSayilir)
        {
            Mesaj.Goster(this, "Bu oturum PAYLAŞIMLI merkez (Azure) veritabanına bağlı.\nDB Bakım burada çalıştırılamaz (tüm firmaları etkiler).",
                "CyvoDor", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        if (Mesaj.Goster(this, $"{indeksler.Length} script şu veritabanında çalıştırılacak:\n\n{DbBakimServis.BagliDb()}\n\nDevam edilsin mi?",
                "CyvoDor — DB Bakım", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            return;

        _calisiyor = true;
        _baslat.Enabled = false;
        int basarili = 0, hatali = 0;

        foreach (int i in indeksler)
        {
            var s = _scriptler[i];
            var satir = _grid.Rows[i];
            satir.Cells[1].Value = "…";
            _durum.Text = "Çalışıyor: " + s.Ad;
            try
            {
                // Each script runs on a worker thread, and awaiting it keeps the scripts in
                // sequence; the batch count is shown only when more than one batch ran.
                int batch = await Task.Run(() => DbBakimServis.Calistir(s, null));
                satir.Cells[1].Value = "TAMAM";
                satir.Cells[1].Style.ForeColor = UiTema.Basari;
                satir.Cells[2].Value = batch > 1 ? $"{batch} batch çalıştı" : "";
                basarili++;
            }
            catch (Exception ex)
            {
                satir.Cells[1].Value = "HATA";
                satir.Cells[1].Style.ForeColor = UiTema.Tehlike;
                satir.Cells[2].Value = ex.Message;
                hatali++;
            }
        }

        // Totals are saved even when some scripts failed; the module sync that follows is
        // best-effort, and its errors are ignored so the run still completes.
        DbBakimServis.BakimKaydet(basarili, hatali, null);
        try
        {
            FirmaModulServis.YereleSenkron(Oturum.Kullanici.FirmaId, Oturum.Dize, Oturum.DbTuru == default);
        }
        catch
        {
        }

        // The button is re-enabled whatever the outcome, including after a single double-clicked
        // script.
        _calisiyor = false;
        _baslat.Enabled = true;
        _durum.Text = $"Bitti — başarılı {basarili}, hatalı {hatali}.";
        Mesaj.Goster(this,
            hatali == 0
                ? $"DB Bakım tamamlandı — {basarili} script başarıyla çalıştı."
                : $"DB Bakım bitti: {basarili} başarılı, {hatali} HATALI.\nHatalı satırların açıklamasına bakın.",
            "CyvoDor — DB Bakım", MessageBoxButtons.OK,
            hatali == 0 ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
    }
}
