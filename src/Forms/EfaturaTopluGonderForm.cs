using ElmeMex.Masaustu.Efatura;
using ElmeMex.Masaustu.Satis;

namespace ElmeMex.Masaustu.Forms;

/// <summary>
/// Toplu e-Fatura / e-Arşiv gönderimi: seçilen faturalar sırayla gönderilir, her birinin sonucu
/// listede görünür. Durdur ile kalanlar gönderilmez.
/// </summary>
public sealed class EfaturaTopluGonderForm : Form
{
    private readonly List<FaturaBaslik> _faturalar;
    private readonly DataGridView _grid = new();
    private readonly ProgressBar _ilerleme = new() { Dock = DockStyle.Top, Height = 22 };
    private readonly Label _durum = new() { Dock = DockStyle.Top, Height = 26, TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(8, 0, 0, 0) };
    private readonly PosButton _kapat = new() { Text = "Durdur", Dock = DockStyle.Right, Width = 140 };
    private bool _durdur, _bitti;

    public EfaturaTopluGonderForm(List<FaturaBaslik> faturalar)
    {
        _faturalar = faturalar;
        Text = "CyvoDor — Toplu E-Fatura Gönderimi";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = MinimizeBox = false;
        ShowInTaskbar = false;
        ClientSize = new Size(820, 460);
        BackColor = UiTema.Panel;
        Font = new Font("Segoe UI", 9.5f);

        UiTema.IzgaraStil(_grid);
        _grid.Dock = DockStyle.Fill;
        _grid.ReadOnly = true;
        _grid.AllowUserToAddRows = false;
        _grid.RowHeadersVisible = false;
        _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        foreach (var (b, w) in new[] { ("Fatura No", 16), ("Ünvan", 34), ("Tutar", 14), ("Sonuç", 36) })
            _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = b, FillWeight = w, SortMode = DataGridViewColumnSortMode.NotSortable });
        foreach (var f in faturalar) _grid.Rows.Add(f.FatNo, f.Unvani, f.GToplam.ToString("N2"), "Bekliyor");
        _ilerleme.Maximum = Math.Max(1, faturalar.Count);

        var alt = new Panel { Dock = DockStyle.Bottom, Height = 54, Padding = new Padding(10) };
        _kapat.Renk = UiTema.Tehlike;
        _kapat.RenkAlt = UiTema.TehlikeKoyu;
        _kapat.Click += (_, _) => { if (_bitti) Close(); else { _durdur = true; _durum.Text = "Durduruluyor — sürmekte olan gönderim bitince duracak…"; } };
        alt.Controls.Add(_kapat);
        Controls.Add(_grid);
        Controls.Add(_durum);
        Controls.Add(_ilerleme);
        Controls.Add(alt);
        Controls.Add(UiTema.BaslikBar(this, $"Toplu Gönderim — {faturalar.Count} fatura"));
        FormClosing += (_, e) => { if (!_bitti) { _durdur = true; e.Cancel = true; } };
        Shown += (_, _) => BeginInvoke(new Action(Gonder));
    }

    private void Gonder()
    {
        int basarili = 0, hatali = 0;
        for (int i = 0; i < _faturalar.Count && !_durdur; i++)
        {
            FaturaBaslik f = _faturalar[i];
            _durum.Text = $"{i + 1}/{_faturalar.Count} — {f.FatNo} gönderiliyor…";
            _grid.Rows[i].Cells[3].Value = "Gönderiliyor…";
            try
            {
                // Mailbox errors are handled the same way as a single send (asks and retries once).
                EfaturaGonderSonucBaslik s = EfaturaPkYenileme.Gonder(this, f.FatId);
                _grid.Rows[i].Cells[0].Value = s.FatNo;
                _grid.Rows[i].Cells[3].Value = (s.EDevletDurum == 1 ? "e-Fatura" : "e-Arşiv") + " gönderildi" + (s.TestModu ? " (TEST)" : "");
                _grid.Rows[i].Cells[3].Style.ForeColor = UiTema.Basari;
                basarili++;
            }
            catch (Exception ex)
            {
                _grid.Rows[i].Cells[3].Value = "HATA: " + ex.Message;
                _grid.Rows[i].Cells[3].Style.ForeColor = UiTema.Tehlike;
                hatali++;
            }
            _ilerleme.Value = i + 1;
            Application.DoEvents();
        }
        _bitti = true;
        _durum.Text = $"Bitti — {basarili} gönderildi, {hatali} hata" + (_durdur ? ", kalanlar durduruldu." : ".");
        _kapat.Text = "Kapat";
        _kapat.Renk = UiTema.GriButon;
        _kapat.RenkAlt = UiTema.GriButon;
        _kapat.UstMetin = UiTema.GriButonMetin;
        _kapat.Invalidate();
    }
}
