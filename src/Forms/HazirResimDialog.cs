/*
 * Shows a modal picker of ready-made product images as a grid of thumbnail buttons, filters it
 * live by the words typed into the search box, and returns the chosen file path. The constructor
 * loads the image list once from HazirResimServis and creates one button per entry in the same
 * order. After that, Listele only toggles button visibility, so it relies on _butonlar and
 * _dosyalar staying index-aligned. Picking a thumbnail, a file from disk or an image from the
 * browser dialog sets SeciliYol and closes with OK. YolSec reads SeciliYol only on that result, so
 * cancelling gives null.
 */
using ElmeMex.Masaustu.Satis;

namespace ElmeMex.Masaustu.Forms;

/// <summary>Hazır ürün resimlerinden birini seçtirir; dosyadan ya da internetten de seçilebilir.</summary>
internal sealed class HazirResimDialog : Form
{
    public string? SeciliYol { get; private set; }

    /// <summary>
    /// Opens the dialog modally and returns the picked path, or null when it is closed any other
    /// way. The using disposes the form only after SeciliYol has been read.
    /// </summary>
    public static string? YolSec(IWin32Window? sahip, string ilkArama = "")
    {
        using var d = new HazirResimDialog(ilkArama);
        return d.ShowDialog(sahip) == DialogResult.OK ? d.SeciliYol : null;
    }

    /// <summary>Bilgisayardan resim dosyası seçtirir.</summary>
    internal static string? DosyadanSec(IWin32Window? sahip)
    {
        using var d = new OpenFileDialog
        {
            Title = "Ürün görseli seç",
            Filter = "Resim dosyaları|*.jpg;*.jpeg;*.png;*.bmp;*.gif|Tüm dosyalar|*.*",
        };
        return d.ShowDialog(sahip) == DialogResult.OK ? d.FileName : null;
    }

    private readonly TextBox _ara = new();
    private readonly FlowLayoutPanel _akis = new();
    private readonly Label _bilgi = new();
    private readonly List<PosButton> _butonlar = new();
    /// <summary>
    /// Filled once in the constructor; entry i here belongs to button i in _butonlar, and Listele
    /// depends on that pairing.
    /// </summary>
    private readonly List<HazirResimServis.HazirResim> _dosyalar;

    public HazirResimDialog(string ilkArama = "")
    {
        Text = "Hazır Resim Seç";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = false;
        MinimizeBox = false;
        ClientSize = new Size(920, 600);
        BackColor = UiTema.Arkaplan;
        Font = new Font("Segoe UI", 10F);
        _dosyalar = HazirResimServis.Dosyalar();

        var ust = new Panel { Dock = DockStyle.Top, Height = 54, BackColor = UiTema.Panel, Padding = new Padding(10) };

        _ara.Location = new Point(10, 11);
        _ara.Size = new Size(330, 32);
        _ara.Font = new Font("Segoe UI", 12F);
        _ara.BorderStyle = BorderStyle.FixedSingle;
        UiTema.Ipucu(_ara, "Ürün adı yazın…");
        _ara.TextChanged += (_, _) => Listele();
        _bilgi.AutoSize = false;
        _bilgi.Location = new Point(350, 16);
        _bilgi.Size = new Size(100, 24);
        _bilgi.ForeColor = UiTema.MetinSoluk;
        _bilgi.Font = new Font("Segoe UI", 9F, FontStyle.Bold);

        // Sağdan sola: İptal, bilgisayardan seç, internetten ara.
        var dosya = new PosButton
        {
            Text = "Bilgisayardan Seç…", Renk = Color.FromArgb(14, 165, 233), RenkAlt = Color.FromArgb(3, 105, 161),
            Size = new Size(180, 34), Font = new Font("Segoe UI", 9.5F, FontStyle.Bold),
        };
        // The buttons are laid out right to left from the client width: 920 - 10 - 110 - 6 - 180 =
        // 614. That leaves the 110-wide Cancel button at the right edge, with 6 px gaps between
        // buttons.
        dosya.Location = new Point(ClientSize.Width - 10 - 110 - 6 - 180, 10);
        dosya.Click += (_, _) =>
        {
            var dosyaYolu = DosyadanSec(this);
            if (dosyaYolu == null) { return; }
            SeciliYol = dosyaYolu;
            DialogResult = DialogResult.OK;
            Close();
        };
        var internet = new PosButton
        {
            Text = "İnternetten Ara…", Renk = UiTema.Vurgu, RenkAlt = UiTema.VurguKoyu,
            Size = new Size(150, 34), Font = new Font("Segoe UI", 9.5F, FontStyle.Bold),
        };
        // Continues leftwards from the file button: 614 - 6 - 150 = 458.
        internet.Location = new Point(ClientSize.Width - 10 - 110 - 6 - 180 - 6 - 150, 10);
        internet.Click += (_, _) =>
        {
            // The current search text becomes the browser's starting query; a null result keeps
            // this dialog open so another choice can be made.
            var gorselYolu = TarayiciDialog.GorselSec(this, _ara.Text);
            if (gorselYolu == null) { return; }
            SeciliYol = gorselYolu;
            DialogResult = DialogResult.OK;
            Close();
        };
        var iptal = new PosButton
        {
            Text = "İptal", Renk = UiTema.GriButon, UstMetin = UiTema.Metin,
            Size = new Size(110, 34), Font = new Font("Segoe UI", 9.5F, FontStyle.Bold),
        };
        iptal.Location = new Point(ClientSize.Width - 10 - 110, 10);
        iptal.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };
        // Escape runs the same cancel handler as the button.
        CancelButton = iptal;
        ust.Controls.Add(_ara);
        ust.Controls.Add(_bilgi);
        ust.Controls.Add(internet);
        ust.Controls.Add(dosya);
        ust.Controls.Add(iptal);

        _akis.Dock = DockStyle.Fill;
        _akis.AutoScroll = true;
        _akis.BackColor = UiTema.Arkaplan;
        _akis.Padding = new Padding(6);

        // The Fill panel is added before the Top bar, so the bar is docked first and the grid
        // takes only the space below it.
        Controls.Add(_akis);
        Controls.Add(ust);

        Cursor.Current = Cursors.WaitCursor;
        // Layout is suspended while all thumbnails are added, so the panel arranges them once at
        // the end.
        _akis.SuspendLayout();
        foreach (var d in _dosyalar)
        {
            var btn = new PosButton
            {
                Text = d.Ad,
                Tag = d.Yol,
                Resim = HazirResimServis.Kucuk(d.Yol),
                Size = new Size(158, 122),
                Margin = new Padding(6),
                Yaricap = 10,
                Renk = UiTema.MarkaKoyu,
                RenkAlt = UiTema.Marka,
                UstMetin = Color.White,
                Font = new Font("Segoe UI", 8.5F, FontStyle.Bold),
            };
            btn.Click += (s, _) =>
            {
                // Tag was set to the image path when the button was built; the sender is the
                // clicked button.
                SeciliYol = (string)((Control)s!).Tag!;
                DialogResult = DialogResult.OK;
                Close();
            };
            _butonlar.Add(btn);
            _akis.Controls.Add(btn);
        }
        _akis.ResumeLayout();
        Cursor.Current = Cursors.Default;

        // Assigning non-empty text fires TextChanged, which already calls Listele. Otherwise
        // Listele is called directly so the count label is filled.
        if (!string.IsNullOrWhiteSpace(ilkArama)) { _ara.Text = ilkArama; }
        else { Listele(); }
        ActiveControl = _ara;
        Shown += (_, _) => _ara.Focus();
    }

    /// <summary>
    /// Splits the search text into terms with HazirResimServis.Parcala. With no terms every image
    /// matches; otherwise an image matches only when each term is a substring of at least one of
    /// its keywords.
    /// </summary>
    private void Listele()
    {
        var aranan = HazirResimServis.Parcala(_ara.Text);
        Func<HazirResimServis.HazirResim, bool> eslesen = aranan.Length == 0
            ? _ => true
            : d => aranan.All(t => d.Anahtar.Any(a => a.Contains(t)));
        // Tüm kelimelerle eşleşen resim yoksa 3+ harfli kelimelerden birini taşıyanlar gösterilir.
        if (aranan.Length > 1 && !_dosyalar.Any(eslesen))
        {
            // For a search like "elma xy" with no image matching both words, images with a keyword
            // containing "elma" are shown, and "xy" is ignored because it is under 3 characters.
            // If every term is shorter than 3 characters, nothing is shown.
            eslesen = d => aranan.Any(t => t.Length >= 3 && d.Anahtar.Any(a => a.Contains(t)));
        }

        _akis.SuspendLayout();
        var gorunen = 0;
        // Only visibility changes, so the thumbnails loaded in the constructor are reused instead
        // of being rebuilt on every keystroke.
        for (var i = 0; i < _dosyalar.Count; i++)
        {
            var goster = eslesen(_dosyalar[i]);
            _butonlar[i].Visible = goster;
            if (goster) { gorunen++; }
        }
        _akis.ResumeLayout();
        _bilgi.Text = $"{gorunen} resim";
    }
}
