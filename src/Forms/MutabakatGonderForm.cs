using ElmeMex.Masaustu.Rapor;
using ElmeMex.Masaustu.Satis;

namespace ElmeMex.Masaustu.Forms;

/// <summary>
/// Mutabakat mektuplarının e-postayla gönderimi: her cari için PDF mektup üretilir, web cevap
/// kaydı hazırlanır (MerkezHazirla), şablondan doldurulan HTML mail PDF ekli gönderilir ve sonuç
/// detaya işlenir. E-postası olmayan cari hata olarak işaretlenir.
/// </summary>
public sealed class MutabakatGonderForm : Form
{
    private readonly MutabakatBaslik _b;
    private readonly List<MutabakatDetay> _hedef;
    private readonly SmtpAyar _ayar;
    private readonly DataGridView _grid = new();
    private readonly ProgressBar _ilerleme = new() { Dock = DockStyle.Top, Height = 22 };
    private readonly Label _durum = new() { Dock = DockStyle.Top, Height = 26, TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(8, 0, 0, 0) };
    private readonly PosButton _dugme = new() { Text = "Durdur", Dock = DockStyle.Right, Width = 140 };
    private bool _durdur, _bitti;

    /// <summary>Carinin PDF mektup dosya adı: "Mutabakat_{no}_{cari kodu}.pdf".</summary>
    public static string PdfAdi(MutabakatBaslik b, MutabakatDetay d)
    {
        string kod = string.Concat((d.Kodu.Length > 0 ? d.Kodu : d.HesapId.ToString()).Select(ch => char.IsLetterOrDigit(ch) || ch is '-' or '_' ? ch : '_'));
        return $"Mutabakat_{b.Id}-{d.DetayId}_{kod}.pdf";
    }

    public MutabakatGonderForm(MutabakatBaslik b, List<MutabakatDetay> hedef, SmtpAyar ayar)
    {
        _b = b; _hedef = hedef; _ayar = ayar;
        Text = "CyvoDor — Mutabakat Mail Gönderimi";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = MinimizeBox = false;
        ShowInTaskbar = false;
        ClientSize = new Size(840, 460);
        BackColor = UiTema.Panel;
        Font = new Font("Segoe UI", 9.5f);

        UiTema.IzgaraStil(_grid);
        _grid.Dock = DockStyle.Fill;
        _grid.ReadOnly = true;
        _grid.AllowUserToAddRows = false;
        _grid.RowHeadersVisible = false;
        _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        foreach (var (bas, w) in new[] { ("Kod", 12), ("Cari", 30), ("E-posta", 26), ("Sonuç", 32) })
            _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = bas, FillWeight = w, SortMode = DataGridViewColumnSortMode.NotSortable });
        foreach (var d in hedef) _grid.Rows.Add(d.Kodu, d.Ad, d.Email, "Bekliyor");
        _ilerleme.Maximum = Math.Max(1, hedef.Count);

        var alt = new Panel { Dock = DockStyle.Bottom, Height = 54, Padding = new Padding(10) };
        _dugme.Renk = UiTema.Tehlike; _dugme.RenkAlt = UiTema.TehlikeKoyu;
        _dugme.Click += (_, _) => { if (_bitti) Close(); else _durdur = true; };
        alt.Controls.Add(_dugme);
        Controls.Add(_grid);
        Controls.Add(_durum);
        Controls.Add(_ilerleme);
        Controls.Add(alt);
        Controls.Add(UiTema.BaslikBar(this, $"Mutabakat Maili — {hedef.Count} cari"));
        FormClosing += (_, e) => { if (!_bitti) { _durdur = true; e.Cancel = true; } };
        Shown += (_, _) => BeginInvoke(new Action(Gonder));
    }

    private void Gonder()
    {
        var firma = MutabakatServis.Firma();
        string klasor = Path.Combine(Path.GetTempPath(), "CyvoDor", "Mutabakat");
        Directory.CreateDirectory(klasor);
        int tamam = 0, hata = 0;
        for (int i = 0; i < _hedef.Count && !_durdur; i++)
        {
            MutabakatDetay d = _hedef[i];
            _durum.Text = $"{i + 1}/{_hedef.Count} — {d.Ad}";
            try
            {
                if (MailServis.Adresler(d.Email).Count == 0) throw new InvalidOperationException("Carinin e-posta adresi yok.");
                string pdf = Path.Combine(klasor, PdfAdi(_b, d));
                if (!MutabakatRapor.PdfKaydet(_b, d, firma, pdf))
                    throw new InvalidOperationException("PDF üretilemedi (PDF yazıcısı bulunamadı).");
                // The reply page needs the central record before the link in the mail is opened.
                try { MutabakatServis.MerkezHazirla(_b, d, firma); } catch { /* web cevabı olmadan da mail gider */ }
                MailServis.Gonder(_ayar, d.Email, MutabakatMail.Konu(_b, d, firma), MutabakatMail.Html(_b, d, firma),
                    new[] { (pdf, PdfAdi(_b, d)) });
                MutabakatServis.GonderildiIsaretle(d, d.Email);
                _grid.Rows[i].Cells[3].Value = "Gönderildi";
                _grid.Rows[i].Cells[3].Style.ForeColor = UiTema.Basari;
                tamam++;
            }
            catch (Exception ex)
            {
                try { MutabakatServis.GonderimHatasi(d, ex.Message); } catch { }
                _grid.Rows[i].Cells[3].Value = "HATA: " + ex.Message;
                _grid.Rows[i].Cells[3].Style.ForeColor = UiTema.Tehlike;
                hata++;
            }
            _ilerleme.Value = i + 1;
            Application.DoEvents();
        }
        _bitti = true;
        _durum.Text = $"Bitti — {tamam} gönderildi, {hata} hata" + (_durdur ? ", kalanlar durduruldu." : ".");
        _dugme.Text = "Kapat";
        _dugme.Renk = UiTema.GriButon; _dugme.RenkAlt = UiTema.GriButon; _dugme.UstMetin = UiTema.GriButonMetin;
        _dugme.Invalidate();
    }
}
