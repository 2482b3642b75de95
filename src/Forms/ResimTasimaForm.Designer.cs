using ElmeMex.Masaustu.Satis;

namespace ElmeMex.Masaustu.Forms;

// Servis formu — eski Nova'da stok resimleri STOK.STOKRESIM alanında BLOB olarak
// saklanıyordu. NovaBulut'ta ise STOKRESIM ayrı tablo (200 px JPEG). Bu form o
// eski alandaki resimleri okur, küçültür, yeni tabloya yazar. ESKİ ALANA DOKUNULMAZ,
// TUS düzeni etkilenmez.
public sealed class ResimTasimaForm : Form
{
    private readonly Label _aciklama = new();
    private readonly Label _analiz = new();
    private readonly CheckBox _uzerineYaz = new();
    private readonly ProgressBar _bar = new();
    private readonly Label _durum = new();

    private readonly PosButton _baslat = new() { Text = "Taşımayı BAŞLAT", Renk = UiTema.Basari, RenkAlt = UiTema.BasariKoyu, Dock = DockStyle.Right, Width = 190, Font = new Font("Segoe UI", 11F, FontStyle.Bold) };
    private readonly PosButton _iptalBtn = new() { Text = "İptal Et", Renk = UiTema.Tehlike, RenkAlt = UiTema.TehlikeKoyu, Dock = DockStyle.Right, Width = 120, Margin = new Padding(0, 0, 8, 0), Font = new Font("Segoe UI", 10.5F, FontStyle.Bold), Enabled = false };

    private volatile bool _iptal;
    private bool _calisiyor;

    public ResimTasimaForm()
    {
        Text = "NovaBulut — Servis: Stok Resmi Taşıma";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        ClientSize = new Size(620, 440);
        BackColor = UiTema.Panel;
        Font = new Font("Segoe UI", 10F);

        _aciklama.Dock = DockStyle.Top;
        _aciklama.Height = 92;
        _aciklama.ForeColor = UiTema.MetinSoluk;
        _aciklama.Font = new Font("Segoe UI", 9.5F);
        _aciklama.Text = "Eski Nova, stok resimlerini STOK tablosunun STOKRESIM alanında saklar; NovaBulut ise ayrı\n" +
                         "STOKRESIM tablosunda (200 px JPEG) tutar. Bu servis eski alandaki resimleri okur, küçültür ve\n" +
                         "yeni tabloya yazar. ESKİ ALANA DOKUNULMAZ (silinmez) — eski uygulama çalışmaya devam eder.\n" +
                         "TUS düzeni (TUSSTOK) ortak tablodadır; taşıma sonrası TUS / satış / F12 görselleri aynen çalışır.";

        _analiz.Dock = DockStyle.Top;
        _analiz.Height = 92;
        _analiz.Font = new Font("Segoe UI", 10.5F, FontStyle.Bold);
        _analiz.ForeColor = UiTema.Metin;
        _analiz.BorderStyle = BorderStyle.FixedSingle;
        _analiz.Padding = new Padding(12, 10, 12, 0);
        _analiz.BackColor = Color.FromArgb(240, 249, 255);
        _analiz.Text = "İnceleniyor…";

        _uzerineYaz.Dock = DockStyle.Top;
        _uzerineYaz.Height = 34;
        _uzerineYaz.Font = new Font("Segoe UI", 9.75F);
        _uzerineYaz.ForeColor = UiTema.Metin;
        _uzerineYaz.Padding = new Padding(2, 8, 0, 0);
        _uzerineYaz.Text = "Yeni tabloda resmi olan stokların da ÜZERİNE YAZ (eski resim yenisini ezer)";

        _bar.Dock = DockStyle.Top;
        _bar.Height = 26;
        _bar.Style = ProgressBarStyle.Continuous;

        _durum.Dock = DockStyle.Top;
        _durum.Height = 30;
        _durum.Font = new Font("Segoe UI", 9.5F, FontStyle.Bold);
        _durum.ForeColor = UiTema.Vurgu;
        _durum.TextAlign = ContentAlignment.MiddleLeft;

        var govde = new Panel { Dock = DockStyle.Fill, BackColor = UiTema.Panel, Padding = new Padding(16, 12, 16, 8) };
        govde.Controls.Add(_durum);
        govde.Controls.Add(_bar);
        govde.Controls.Add(_uzerineYaz);
        govde.Controls.Add(_analiz);
        govde.Controls.Add(_aciklama);

        var alt = new Panel { Dock = DockStyle.Bottom, Height = 62, BackColor = UiTema.Panel, Padding = new Padding(16, 8, 16, 12) };
        _baslat.Click += (_, _) => Baslat();
        _iptalBtn.Click += (_, _) => { _iptal = true; _iptalBtn.Enabled = false; _durum.Text = "İptal ediliyor…"; };
        alt.Controls.Add(_iptalBtn);
        alt.Controls.Add(_baslat);

        Controls.Add(govde);
        Controls.Add(alt);
        Controls.Add(UiTema.BaslikBar(this, "Servis — Stok Resmi Taşıma", 46, null));

        Load += async (_, _) => await AnalizYap();
        FormClosing += (_, e) =>
        {
            if (!_calisiyor) return;
            e.Cancel = true;
            if (Mesaj.Goster(this, "Taşıma sürüyor. İptal edilsin mi?", "NovaBulut", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
                _iptal = true;
        };
    }

    private async Task AnalizYap()
    {
        _baslat.Enabled = false;
        try
        {
            bool var = await Task.Run(ResimTasimaServis.EskiKolonVar);
            if (!var)
            {
                _analiz.Text = "Bu veritabanında eski STOK.STOKRESIM kolonu YOK.\nTaşınacak resim bulunmuyor.";
                return;
            }
            var a = await Task.Run(ResimTasimaServis.Incele);
            _analiz.Text =
                $"Eski kolonda resmi olan stok : {a.EskiResimli:N0}\n" +
                $"Yeni tabloda zaten resmi olan : {a.YenideVar:N0}\n" +
                $"Taşınacak (üzerine yazma kapalıyken) : {a.Tasinacak:N0}";
            _baslat.Enabled = a.EskiResimli > 0;
        }
        catch (Exception ex)
        {
            _analiz.Text = "İnceleme yapılamadı.";
            Mesaj.Goster(this, "Analiz hatası:\n" + ex.Message, "NovaBulut", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private async void Baslat()
    {
        if (_calisiyor) return;
        List<int> idler;
        try
        {
            idler = await Task.Run(() => ResimTasimaServis.TasinacakIdler(_uzerineYaz.Checked));
        }
        catch (Exception ex)
        {
            Mesaj.Goster(this, "Liste alınamadı:\n" + ex.Message, "NovaBulut", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }
        if (idler.Count == 0)
        {
            Mesaj.Goster(this, "Taşınacak resim yok.", "NovaBulut", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        if (Mesaj.Goster(this, $"{idler.Count:N0} stok resmi taşınacak. Başlasın mı?", "NovaBulut", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            return;

        _calisiyor = true;
        _iptal = false;
        _baslat.Enabled = false;
        _uzerineYaz.Enabled = false;
        _iptalBtn.Enabled = true;
        _bar.Maximum = idler.Count;
        _bar.Value = 0;

        int tasinan = 0, cozulemeyen = 0, hata = 0;

        await Task.Run(() =>
        {
            int art = 0;
            foreach (int stkId in idler)
            {
                if (_iptal) return;
                try
                {
                    if (ResimTasimaServis.Tasi(stkId)) tasinan++;
                    else cozulemeyen++;
                    art = 0;
                }
                catch
                {
                    hata++;
                    if (++art >= 10) return; // peş peşe çok hata → dur
                }

                int islenen = tasinan + cozulemeyen + hata;
                if (islenen % 5 == 0 || islenen == idler.Count)
                    BeginInvoke(new Action(() =>
                    {
                        _bar.Value = Math.Min(islenen, _bar.Maximum);
                        _durum.Text = $"{islenen:N0} / {idler.Count:N0}  —  taşınan {tasinan:N0}";
                    }));
            }
        });

        ResimServis.CacheBosalt();
        _calisiyor = false;
        _baslat.Enabled = true;
        _uzerineYaz.Enabled = true;
        _iptalBtn.Enabled = false;
        _bar.Value = 0;
        _durum.Text = "";

        string ozet = $"Taşınan: {tasinan:N0}";
        if (cozulemeyen > 0) ozet += $"\nÇözülemeyen (atlandı): {cozulemeyen:N0}";
        if (hata > 0) ozet += $"\nHata: {hata:N0}";
        if (_iptal) ozet += "\n(İşlem iptal edildi — kalanlar tekrar başlatılınca sürer.)";
        Mesaj.Goster(this, ozet, "NovaBulut — Resim Taşıma", MessageBoxButtons.OK, hata > 0 ? MessageBoxIcon.Warning : MessageBoxIcon.Information);

        await AnalizYap(); // durumu yenile
    }
}
