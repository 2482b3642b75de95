using System.Globalization;

namespace ElmeMex.Masaustu.Forms;

/// <summary>
/// Kayıt açan/düzenleyen formların ortak iskeleti.
///
/// • Üst şerit: başlık (aşağıdaki Ekran başlığı otomatik buradan gelir).
/// • Gövde: alt sınıfın kurduğu kontrol.
/// • Alt şerit: durum satırı ve sabit "F5 Kaydet … F4 Vazgeç" düğmeleri.
/// • Form tuşlaması: F5 → kaydet + kapat, F4 → vazgeç (kapatır), Esc → kapatır.
/// • Veri okuma/yazma burada YOK → alt sınıflar kendi metotlarında yapar.
/// • Giriş akışı: Enter sonraki kontrole geçer.
/// </summary>
public abstract class BaseKartForm : Form
{
    protected abstract string EkranBaslik { get; }
    protected abstract Control Govde();
    protected abstract bool Kaydet();

    /// <summary>Ekran başlığını yeniden oku (alt sınıf başlığı değiştirirken çağırır).</summary>
    protected void BaslikTazele()
    {
        Text = "CyvoDor — " + EkranBaslik;
        BaslikEtiketi.Text = EkranBaslik;
    }

    /// <summary>
    /// Form kontrolleri kurulduktan SONRA bir kez; veri okuyanlar (combobox vb. dolduranlar) buraya.
    /// </summary>
    protected virtual void Yukle() { }

    /// <summary>Pencere kapanırken reddedilmesi gereken durumlar.</summary>
    protected virtual bool KapatmaEngellensin() => false;

    /// <summary>Alt şeritteki kaydet düğmesinin metni — alt sınıflar ekrana özel metin verebilir.</summary>
    protected virtual string KaydetMetni => "✓  F5 Kaydet";

#region: Temel
    /// <summary>Vazgeç ile mi kapatılıyor?</summary>
    protected bool VazgecIleKapatiliyor { get; private set; }

    protected readonly Label Durum = new();

    protected readonly Label BaslikEtiketi = new()
    {
        ForeColor = Color.White,
        AutoSize = true,
        Font = new Font("Segoe UI", 14f, FontStyle.Bold),
        Location = new Point(16, 10),
    };

    /// <summary>Açılış çizimi: WS_EX_COMPOSITED ile form arka buffer'da birleştirilir → ilk
    /// boyama aşamalı değil tek seferde görünür. Açılıştan sonra kaldırılır.</summary>
    private const int WS_EX_COMPOSITED = 0x02000000;
    private bool _acilisCizimi = true;

    protected static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");
#endregion

    protected BaseKartForm()
    {
#region: Pencere
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = false;
        MinimizeBox = false;
        BackColor = UiTema.Panel;
        Font = new Font("Segoe UI", 10f);
        KeyPreview = true;
        ClientSize = new Size(1000, 520);
        // Vetoes every kind of close (F4, Esc, the cancel button, the title bar X, and the Close
        // after a save) while KapatmaEngellensin returns true.
        FormClosing += (_, e) => { if (KapatmaEngellensin()) e.Cancel = true; };
#endregion
    }

    /// <summary>
    /// With KeyPreview set, these keys are caught before the focused control sees them; returning
    /// true stops them from reaching it.
    /// </summary>
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        if (keyData == Keys.F5)
        {
            KaydetVeKapat();
            return true;
        }
        if (keyData == Keys.F4)
        {
            // Set before Close so FormClosing handlers and KapatmaEngellensin can tell a cancel
            // from a plain close; Esc leaves it false.
            VazgecIleKapatiliyor = true;
            Close();
            return true;
        }
        if (keyData == Keys.Escape)
        {
            Close();
            return true;
        }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    // Açılışta tüm kareler arka buffer'da kurulur ve tek seferde boyanır;
    // parçalı boyamalar görünmez. Açılıştan sonra AcilisCiziminiBitir ile kaldırılır.
    protected override CreateParams CreateParams
    {
        get
        {
            var cp = base.CreateParams;
            // Only read when the handle is created; clearing the flag takes effect only after
            // UpdateStyles recreates the styles, which the timer does.
            if (_acilisCizimi)
                cp.ExStyle |= WS_EX_COMPOSITED;
            return cp;
        }
    }

    /// <summary>Pencere göründükten kısa süre sonra <see cref="WS_EX_COMPOSITED"/> düşür —
    /// açılış dışındaki kareleri arka buffer'la boyamak gereksiz yük getirir.</summary>
    private void AcilisCiziminiBitir()
    {
        // 400 ms after OnLoad, the first paint has usually finished; the timer runs on the UI
        // thread, so no invoke is needed.
        var t = new System.Windows.Forms.Timer { Interval = 400 };
        t.Tick += (_, _) =>
        {
            t.Stop();
            t.Dispose();
            // The form may already be closed and disposed before the tick, and the flag is never
            // set back to true, so the style is dropped at most once.
            if (IsDisposed || !_acilisCizimi) return;
            _acilisCizimi = false;
            // UpdateStyles re-reads CreateParams, now without WS_EX_COMPOSITED.
            try { UpdateStyles(); } catch { /* form kapanıyorsa dokunma */ }
        };
        t.Start();
    }

    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);

        // Runs before the body is built, so EkranBaslik must not rely on controls that Govde
        // creates.
        BaslikTazele();

        SuspendLayout();                 // gövde dolumu yerleşim yapmadan
        Controls.Add(Govde());
        // Dock order is reverse of add order: controls added later dock first, so the header and
        // footer take their edges and the Fill body added first gets what remains.
        Controls.Add(AltBar());          // alttan içeri Dock — Fill gövdeye kalanı verir
        Controls.Add(Baslik());
        ResumeLayout(true);

        try
        {
            // Runs after the controls are added, so Yukle can fill them; an exception leaves the
            // form open with the message in the status line.
            Yukle();
        }
        catch (Exception ex)
        {
            Uyar("Veri yüklenemedi: " + ex.Message);
        }

        // Applied after Yukle so that controls created during loading are included too.
        EnterGecis.Uygula(this);

        AcilisCiziminiBitir();
    }

#region: Parçalar
    private Panel Baslik()
    {
        var p = new Panel { Dock = DockStyle.Top, Height = 46, BackColor = UiTema.Marka };
        p.Controls.Add(BaslikEtiketi);
        return p;
    }

    private Panel AltBar()
    {
        var p = new Panel
        {
            Dock = DockStyle.Bottom,
            Height = 66,
            BackColor = UiTema.Panel,
            Padding = new Padding(16, 10, 16, 12),
        };
        Durum.Dock = DockStyle.Fill;
        Durum.TextAlign = ContentAlignment.MiddleLeft;
        Durum.ForeColor = UiTema.MetinSoluk;
        Durum.Font = new Font("Segoe UI", 9.5f, FontStyle.Bold);

        var kaydet = new PosButton
        {
            Text = KaydetMetni,
            Renk = UiTema.Basari,
            RenkAlt = UiTema.BasariKoyu,
            Dock = DockStyle.Right,
            Width = 180,
            Font = new Font("Segoe UI", 11f, FontStyle.Bold),
        };
        kaydet.Click += (_, _) => KaydetVeKapat();

        var vazgec = new PosButton
        {
            Text = "F4 Vazgeç",
            Renk = UiTema.GriButon,
            UstMetin = UiTema.Metin,
            Dock = DockStyle.Right,
            Width = 130,
            Margin = new Padding(0, 0, 8, 0),
        };
        vazgec.Click += (_, _) =>
        {
            VazgecIleKapatiliyor = true;
            Close();
        };

        // Durum is added first so the right-docked buttons claim their width before Fill; vazgec
        // docks last and so sits left of kaydet.
        p.Controls.Add(Durum);
        p.Controls.Add(kaydet);
        p.Controls.Add(vazgec);
        return p;
    }

    private void KaydetVeKapat()
    {
        try
        {
            UseWaitCursor = true;
            // When Kaydet returns false the form stays open; the subclass is expected to report
            // the reason, for example through Uyar.
            if (Kaydet())
            {
                // For a modal dialog, setting DialogResult already closes the form; Close is
                // called as well.
                DialogResult = DialogResult.OK;   // çağıran yana «kaydedildi» işareti
                Close();
            }
        }
        catch (Exception ex)
        {
            Uyar("Kaydedilemedi: " + ex.Message);
        }
        finally
        {
            // The finally block clears the wait cursor on every path, including an exception and a
            // failed save.
            UseWaitCursor = false;
        }
    }

    /// <summary>Durum satırına uyarı yazar; verilirse odağı ilgili kontrole taşır.</summary>
    protected void Uyar(string metin, Control odak = null)
    {
        Durum.ForeColor = UiTema.Tehlike;
        Durum.Text = metin;
        odak?.Focus();
    }

    /// <summary>Durum satırına bilgi yazar.</summary>
    protected void DurumYaz(string metin)
    {
        Durum.ForeColor = UiTema.MetinSoluk;
        Durum.Text = metin;
    }
#endregion
}
