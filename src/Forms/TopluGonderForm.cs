namespace ElmeMex.Masaustu.Forms;

/// <summary>
/// Sıralı gönderim penceresi (toplu e-Fatura, mutabakat maili): satırlar sırayla gönderilir, her
/// birinin sonucu son sütunda görünür. Durdur ile kalanlar gönderilmez; gönderim sürerken pencere
/// kapanmaz, durdurulur.
/// </summary>
public abstract class TopluGonderForm : Form
{
    protected readonly DataGridView Izgara = new();
    private readonly ProgressBar _ilerleme = new() { Dock = DockStyle.Top, Height = 22 };
    private readonly Label _durum = new() { Dock = DockStyle.Top, Height = 26, TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(8, 0, 0, 0) };
    private readonly PosButton _kapat = new() { Text = "Durdur", Dock = DockStyle.Right, Width = 140 };
    private readonly int _adet;
    private bool _durdur, _bitti;

    /// <param name="satirlar">Her satırın "Sonuç" dışındaki hücreleri; sonuç "Bekliyor" ile başlar.</param>
    /// <param name="durduruluyor">Durdur'a basılınca durum satırında görünecek metin (null: değişmez).</param>
    protected TopluGonderForm(string baslik, string ustBaslik, int genislik, (string Baslik, int Genislik)[] kolonlar,
        IEnumerable<object[]> satirlar, string? durduruluyor = null)
    {
        Text = baslik;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = MinimizeBox = false;
        ShowInTaskbar = false;
        ClientSize = new Size(genislik, 460);
        BackColor = UiTema.Panel;
        Font = new Font("Segoe UI", 9.5f);

        UiTema.IzgaraStil(Izgara);
        Izgara.Dock = DockStyle.Fill;
        Izgara.ReadOnly = true;
        Izgara.AllowUserToAddRows = false;
        Izgara.RowHeadersVisible = false;
        Izgara.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        foreach (var (b, w) in kolonlar)
            Izgara.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = b, FillWeight = w, SortMode = DataGridViewColumnSortMode.NotSortable });
        foreach (object[] s in satirlar) { Izgara.Rows.Add([.. s, "Bekliyor"]); _adet++; }
        _ilerleme.Maximum = Math.Max(1, _adet);

        var alt = new Panel { Dock = DockStyle.Bottom, Height = 54, Padding = new Padding(10) };
        _kapat.Renk = UiTema.Tehlike;
        _kapat.RenkAlt = UiTema.TehlikeKoyu;
        _kapat.Click += (_, _) => { if (_bitti) Close(); else { _durdur = true; if (durduruluyor != null) _durum.Text = durduruluyor; } };
        alt.Controls.Add(_kapat);
        Controls.Add(Izgara);
        Controls.Add(_durum);
        Controls.Add(_ilerleme);
        Controls.Add(alt);
        Controls.Add(UiTema.BaslikBar(this, ustBaslik));
        FormClosing += (_, e) => { if (!_bitti) { _durdur = true; e.Cancel = true; } };
        Shown += (_, _) => BeginInvoke(new Action(Gonder));
    }

    /// <summary>Gönderim başlamadan bir kez çalışır.</summary>
    protected virtual void Hazirla() { }

    /// <summary>i. satır gönderilirken durum satırında görünen metin.</summary>
    protected abstract string SatirDurumu(int i);

    /// <summary>i. satırı gönderir ve "Sonuç" metnini döner; gönderilemezse hata atar.</summary>
    protected abstract string SatirGonder(int i);

    /// <summary>i. satır gönderilemediğinde, sonuç "HATA: …" yazılmadan önce çalışır.</summary>
    protected virtual void SatirHatasi(int i, Exception ex) { }

    private void Gonder()
    {
        Hazirla();
        int basarili = 0, hatali = 0, sonuc = Izgara.ColumnCount - 1;
        for (int i = 0; i < _adet && !_durdur; i++)
        {
            _durum.Text = SatirDurumu(i);
            try
            {
                Izgara.Rows[i].Cells[sonuc].Value = SatirGonder(i);
                Izgara.Rows[i].Cells[sonuc].Style.ForeColor = UiTema.Basari;
                basarili++;
            }
            catch (Exception ex)
            {
                SatirHatasi(i, ex);
                Izgara.Rows[i].Cells[sonuc].Value = "HATA: " + ex.Message;
                Izgara.Rows[i].Cells[sonuc].Style.ForeColor = UiTema.Tehlike;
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
