/*
 * Moves one firm's data, one time, between a local SQL database and the central database, in
 * either direction. The direction buttons set _yerelKaynak: Dizeler uses it to pick source and
 * target connection strings, and OfsetGerekli uses it to decide whether IDs are shifted. Onizle
 * must run first. On a background task it checks through FirmaTasiServis.HedefFirmaKontrol that
 * the target has a firm with this FIRMAID and code, then fills the grid with per-table counts, and
 * sets _onizlemeTemiz only when no table reported an error. AktarBaslat needs that flag and two
 * confirmations before it runs FirmaTasiServis.Aktar on a background task, streaming log lines
 * into the text box through BeginInvoke.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using ElmeMex.Masaustu.Data;
using ElmeMex.Masaustu.Satis;

namespace ElmeMex.Masaustu.Forms;

/// <summary>Kurum Kartı'ndaki "Firma Taşı" — bir firmayı yerel↔Azure arasında tek seferlik taşır.</summary>
internal sealed class FirmaTasiForm : Form
{
    private readonly BayiFirma _f;
    private readonly FirmaKartBilgi _kart;
    private readonly PosButton _yonYerelAzure;
    private readonly PosButton _yonAzureYerel;
    private bool _yerelKaynak; // true: kaynak yerel SQL, hedef Azure NOVADB
    private readonly TextBox _sunucu, _dbAdi, _kullanici, _sifre;
    private readonly DataGridView _grid;
    private readonly TextBox _log;
    private readonly Label _durum;
    private readonly PosButton _onizle, _aktar, _kapat;
    /// <summary>
    /// Set for the whole transfer run; the FormClosing handler reads it to refuse closing while the
    /// background copy is in progress.
    /// </summary>
    private bool _calisiyor;
    private bool _onizlemeTemiz; // önizleme hatasız geçtiyse Aktar aktif

    public FirmaTasiForm(BayiFirma f, FirmaKartBilgi kart)
    {
        _f = f; _kart = kart;
        Text = "CyvoDor — Firma Taşı: " + f.Kodu;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = false; MinimizeBox = false;
        ClientSize = new Size(980, 680);
        BackColor = UiTema.Panel; Font = new Font("Segoe UI", 10f);

        _yonYerelAzure = new PosButton { Text = "Yerelden Azure'a", Size = new Size(190, 34), Font = new Font("Segoe UI", 9.5f, FontStyle.Bold) };
        _yonAzureYerel = new PosButton { Text = "Azure'dan Yerele", Size = new Size(190, 34), Font = new Font("Segoe UI", 9.5f, FontStyle.Bold) };
        _sunucu = Kutu(280); _dbAdi = Kutu(180); _kullanici = Kutu(160); _sifre = Kutu(160);

        _grid = new DataGridView { ReadOnly = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false,
            RowHeadersVisible = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill, MultiSelect = false,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect };
        // The log takes the grid's position and size and starts hidden; AktarBaslat hides the grid
        // and shows this box, so the transfer log replaces the preview table.
        _log = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical,
            Font = new Font("Consolas", 9f), BackColor = Color.FromArgb(15, 23, 42), ForeColor = Color.FromArgb(134, 239, 172),
            BorderStyle = BorderStyle.FixedSingle, Visible = false };

        _durum = new Label { AutoSize = false, Height = 26, Dock = DockStyle.Bottom, TextAlign = ContentAlignment.MiddleLeft,
            Font = new Font("Segoe UI", 9.5f, FontStyle.Bold), ForeColor = UiTema.MetinSoluk, Padding = new Padding(12, 0, 0, 0) };
        _onizle = new PosButton { Text = "Önizle", Renk = UiTema.Vurgu, RenkAlt = UiTema.VurguKoyu, Size = new Size(140, 40), Font = new Font("Segoe UI", 10f, FontStyle.Bold) };
        _aktar = new PosButton { Text = "AKTAR", Renk = UiTema.Tehlike, RenkAlt = UiTema.TehlikeKoyu, Size = new Size(140, 40), Font = new Font("Segoe UI", 10f, FontStyle.Bold), Enabled = false };
        _kapat = new PosButton { Text = "Kapat", Renk = UiTema.GriButon, UstMetin = UiTema.Metin, Size = new Size(120, 40), Font = new Font("Segoe UI", 10f, FontStyle.Bold) };

        Kur();
        // Varsayılan yön: bu firma şu an ne durumda? Azure'daysa Azure→Yerel, yerelse Yerel→Azure önerilir.
        YonSec(!f.Bulut);

        // Only a running transfer blocks closing; preview does not set _calisiyor.
        FormClosing += (_, e) => {
            if (_calisiyor) { Mesaj.Goster(this, "Aktarım sürüyor — bitmeden kapatılamaz.", "CyvoDor", MessageBoxButtons.OK, MessageBoxIcon.Warning); e.Cancel = true; }
        };
    }

    private void Kur()
    {
        var ust = new Panel { Dock = DockStyle.Top, Height = 46, BackColor = UiTema.Tehlike };
        ust.Controls.Add(new Label { Text = $"⚠ Firma Taşı — {_f.Kodu} · {_f.Unvan}  (FIRMAID={_f.FirmaId})", ForeColor = Color.White,
            AutoSize = true, Location = new Point(14, 11), Font = new Font("Segoe UI", 12f, FontStyle.Bold) });
        Controls.Add(ust);

        var bildirim = new Label { Text = "Bu araç bir firmanın TÜM verisini yerel SQL ile Azure (merkez NOVADB) arasında TEK SEFERLİK taşır. Hedef tarafta bu firmaya ait satırlar varsa (yeni kurulumda şablon olarak seed edilmiş olabilir) ÖNCE SİLİNİR, sonra kaynaktan YENİDEN YAZILIR. GERİ DÖNÜŞÜ YOKTUR — devam etmeden önce hedef veritabanının yedeğini aldığınızdan emin olun.",
            AutoSize = false, Location = new Point(16, 56), Size = new Size(940, 44), ForeColor = UiTema.Tehlike, Font = new Font("Segoe UI", 9f, FontStyle.Bold) };
        Controls.Add(bildirim);

        // y is the running vertical position; each block advances it so later controls stack below
        // earlier ones.
        int y = 108;
        Controls.Add(new Label { Text = "Yön", AutoSize = true, Location = new Point(16, y + 8), Font = new Font("Segoe UI", 9.5f, FontStyle.Bold) });
        _yonYerelAzure.Location = new Point(100, y); _yonAzureYerel.Location = new Point(300, y);
        Controls.Add(_yonYerelAzure); Controls.Add(_yonAzureYerel);
        _yonYerelAzure.Click += (_, _) => YonSec(true);
        _yonAzureYerel.Click += (_, _) => YonSec(false);
        y += 46;

        // This local helper captures y. It adds a label at the left and the control at x=190, then
        // moves y down 34 pixels. Starting at y=154, the server, database and user boxes land at
        // 154, 188 and 222.
        void Satir(string etiket, Control c) {
            Controls.Add(new Label { Text = etiket, AutoSize = true, Location = new Point(16, y + 4), Font = new Font("Segoe UI", 9.5f), ForeColor = UiTema.Metin });
            c.Location = new Point(190, y); Controls.Add(c); y += 34;
        }
        Satir("", _sunucu); Satir("", _dbAdi); Satir("", _kullanici);
        // The password box shares the user row, 8 pixels right of the user box, so y is not
        // advanced for it: 190+160+8 puts it at x=358.
        _sifre.Location = new Point(190 + _kullanici.Width + 8, _kullanici.Top); Controls.Add(_sifre);
        y += 6;
        Controls.Add(new Label { Text = "Merkez (Azure) tarafı bu makinenin bağlı olduğu merkez NOVADB'dir, ayrıca bilgi istenmez.",
            AutoSize = true, Location = new Point(16, y + 4), ForeColor = UiTema.MetinSoluk, Font = new Font("Segoe UI", 8.5f) });
        y += 34;

        _onizle.Location = new Point(16, y); _aktar.Location = new Point(168, y); _kapat.Location = new Point(320, y);
        Controls.Add(_onizle); Controls.Add(_aktar); Controls.Add(_kapat);
        _onizle.Click += (_, _) => Onizle();
        _aktar.Click += (_, _) => AktarBaslat();
        _kapat.Click += (_, _) => Close();
        y += 52;

        // The grid takes the full width minus 16-pixel margins and stops 52 pixels above the
        // bottom, above the docked status label. With y=348 this gives a 948×280 grid.
        _grid.Location = new Point(16, y); _grid.Size = new Size(ClientSize.Width - 32, ClientSize.Height - y - 36 - 16);
        _grid.Columns.Add("tablo", "Tablo");
        _grid.Columns.Add("kaynak", "Kaynak Satır"); _grid.Columns.Add("hedef", "Hedef Satır (mevcut)"); _grid.Columns.Add("durum", "Aktar'da Ne Olacak");
        _grid.Columns["kaynak"]!.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
        _grid.Columns["hedef"]!.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
        UiTema.IzgaraStil(_grid);
        // Colours the outcome column by the prefix of the text Onizle writes. Deletions and errors
        // get the danger colour, skipped tables are muted, and other text keeps the default
        // colour.
        _grid.CellFormatting += (_, e) => {
            if (e.ColumnIndex != _grid.Columns["durum"]!.Index) return;
            if (e.Value is not string s) return;
            if (s.StartsWith("SİLİNİP")) e.CellStyle!.ForeColor = UiTema.Tehlike;
            else if (s.StartsWith("HATA")) e.CellStyle!.ForeColor = UiTema.Tehlike;
            else if (s.StartsWith("Atlanacak")) e.CellStyle!.ForeColor = UiTema.MetinSoluk;
        };
        Controls.Add(_grid);

        _log.Location = _grid.Location; _log.Size = _grid.Size;
        Controls.Add(_log);
        Controls.Add(_durum);
        _durum.Text = "Yönü seçin, yerel bağlantı bilgilerini kontrol edin, sonra Önizle'ye basın.";
        // The boxes start from the card's local settings; empty database and user names fall back
        // to defaults, while server and password are copied as they are.
        _dbAdi.Text = _kart.YerelDb.Length > 0 ? _kart.YerelDb : "NOVADB";
        _kullanici.Text = _kart.YerelUser.Length > 0 ? _kart.YerelUser : "novauser";
        _sifre.Text = _kart.YerelPass;
        _sunucu.Text = _kart.YerelSql;
    }

    private void YonSec(bool yerelKaynak)
    {
        // Highlights the chosen direction button in the brand colour, greys the other, and
        // discards any earlier preview.
        _yerelKaynak = yerelKaynak;
        _yonYerelAzure.Renk = yerelKaynak ? UiTema.Marka : UiTema.GriButon;
        _yonYerelAzure.RenkAlt = yerelKaynak ? UiTema.MarkaKoyu : null;
        _yonYerelAzure.UstMetin = yerelKaynak ? Color.White : UiTema.Metin;
        _yonAzureYerel.Renk = !yerelKaynak ? UiTema.Marka : UiTema.GriButon;
        _yonAzureYerel.RenkAlt = !yerelKaynak ? UiTema.MarkaKoyu : null;
        _yonAzureYerel.UstMetin = !yerelKaynak ? Color.White : UiTema.Metin;
        _yonYerelAzure.Invalidate(); _yonAzureYerel.Invalidate();
        // An earlier preview counted a different source and target pair, so Aktar stays disabled
        // until Onizle runs again.
        _onizlemeTemiz = false;
        _aktar.Enabled = false;
        _grid.Rows.Clear();
    }

    /// <summary>Id kaydırma (ofset) yalnızca kaynak YEREL (Azure'a yazılırken) iken uygulanır;
    /// Azure→Yerele giderken kaynak zaten çakışmasız ID'lere sahip, aynen yazılır.</summary>
    private bool OfsetGerekli => _yerelKaynak;

    /// <summary>Yerel bağlantı alanlarının geçerliliğini doğrular.</summary>
    private bool YerelBilgiGecerliMi()
    {
        // All four fields, the password included, must be non-blank. Otherwise a warning is shown
        // and false tells callers to stop before building connection strings.
        if (string.IsNullOrWhiteSpace(_sunucu.Text) || string.IsNullOrWhiteSpace(_dbAdi.Text) ||
            string.IsNullOrWhiteSpace(_kullanici.Text) || string.IsNullOrWhiteSpace(_sifre.Text))
        {
            Mesaj.Goster(this, "Yerel sunucu/veritabanı/kullanıcı/şifre boş olamaz.", "CyvoDor", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }
        return true;
    }

    private (string kaynakDize, string hedefDize) Dizeler()
    {
        // Server, database and user are trimmed; the password is passed as typed.
        var yrl = DbBaglanti.YerelDizesi(_sunucu.Text.Trim(), _dbAdi.Text.Trim(), _kullanici.Text.Trim(), _sifre.Text);
        var merkez = DbBaglanti.MerkezDizesi();
        // When _yerelKaynak is true the local string is the source and the central one the target;
        // otherwise the roles swap.
        return _yerelKaynak ? (yrl, merkez) : (merkez, yrl);
    }

    private void Onizle()
    {
        if (!YerelBilgiGecerliMi()) return;
        // The strings are built on the UI thread before Task.Run, so the background work never
        // reads the text boxes.
        var (kaynakDize, hedefDize) = Dizeler();
        _onizle.Enabled = _aktar.Enabled = _kapat.Enabled = false;
        _grid.Rows.Clear();
        _durum.ForeColor = UiTema.MetinSoluk; _durum.Text = "Önizleme okunuyor (yalnız SAYAR, hiçbir şey yazmaz)…";

        // The check and the counts run off the UI thread, and every control change goes back
        // through BeginInvoke. The finally block re-enables Önizle and Kapat whether the preview
        // succeeded, was stopped or threw. Aktar stays disabled unless a clean preview enables it.
        Task.Run(() => {
            try
            {
                // Güvenlik: hedef veritabanındaki FIRMA tablosunda bu FIRMAID hangi firmaya (kod+ünvan) ait?
                // Yanlış bir DB'ye yazılmasını önlemek için önce bu doğrulama yapılır.
                var kontrol = FirmaTasiServis.HedefFirmaKontrol(hedefDize, _f.FirmaId, _f.Kodu);
                // Both a missing firm and a code mismatch stop here, before any rows are counted,
                // and the status text says which case occurred.
                if (!kontrol.Bulundu || !kontrol.KoduUyusuyor)
                {
                    BeginInvoke(() => {
                        _durum.ForeColor = UiTema.Tehlike;
                        _durum.Text = !kontrol.Bulundu
                            ? $"DURDURULDU: hedefte FIRMAID={_f.FirmaId} ile bir firma YOK — önce hedefte bu firma açılmalı."
                            : $"DURDURULDU: hedefte FIRMAID={_f.FirmaId} BAŞKA bir firmaya ait (\"{kontrol.Kodu} — {kontrol.Unvani}\")! Yanlış bağlantı bilgisi girmiş olabilirsiniz.";
                        _aktar.Enabled = false; _onizlemeTemiz = false;
                    });
                    return;
                }
                // Returns one entry per table with the source count, the target count and an
                // optional error text.
                var liste = FirmaTasiServis.Onizle(kaynakDize, hedefDize, _f.FirmaId);
                BeginInvoke(() => {
                    bool hata = false;
                    long kaynakToplam = 0;
                    int silinecekTablo = 0;
                    foreach (var s in liste)
                    {
                        // The outcome is chosen in order. An error comes first, then an empty
                        // source (skipped even if the target has rows), then existing target rows
                        // (deleted and rewritten), else a fresh write. For example, Kaynak=120 and
                        // Hedef=40 gives the "SİLİNİP … (40 satır silinir)" text.
                        string aktarda = s.Hata != null ? "HATA: " + s.Hata
                            : s.Kaynak == 0 ? "Atlanacak (kaynak boş)"
                            : s.Hedef > 0 ? $"SİLİNİP yeniden yazılacak ({s.Hedef} satır silinir)"
                            : "Yeni yazılacak";
                        // Negative counts are shown as a dash; other counts use thousands
                        // grouping.
                        _grid.Rows.Add(s.Tablo, s.Kaynak < 0 ? "—" : s.Kaynak.ToString("N0"), s.Hedef < 0 ? "—" : s.Hedef.ToString("N0"), aktarda);
                        if (s.Hata != null) hata = true;
                        // Only positive counts add to the total, and every table with target rows
                        // counts toward the tables deleted first.
                        if (s.Kaynak > 0) kaynakToplam += s.Kaynak;
                        if (s.Hedef > 0) silinecekTablo++;
                    }
                    // One error in any table keeps Aktar disabled for the whole preview.
                    _onizlemeTemiz = !hata;
                    _aktar.Enabled = _onizlemeTemiz;
                    string mesaj = hata
                        ? "Önizlemede HATA var — Aktar kapalı. Bağlantı bilgilerini kontrol edin."
                        : $"Hedef firma doğrulandı: {kontrol.Kodu} — {kontrol.Unvani}. " +
                          $"Önizleme tamam: toplam {kaynakToplam:N0} satır taşınacak, {silinecekTablo} tabloda hedef önce silinecek.";
                    _durum.ForeColor = hata ? UiTema.Tehlike : UiTema.Basari; _durum.Text = mesaj;
                });
            }
            catch (Exception ex) { BeginInvoke(() => { _durum.ForeColor = UiTema.Tehlike; _durum.Text = "Önizleme başarısız: " + ex.Message; }); }
            finally { BeginInvoke(() => { _onizle.Enabled = true; _kapat.Enabled = true; }); }
        });
    }

    private void AktarBaslat()
    {
        // The connection fields are checked again because they can be edited after the preview.
        if (!_onizlemeTemiz) { Mesaj.Goster(this, "Önce Önizle çalıştırın.", "CyvoDor", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
        if (!YerelBilgiGecerliMi()) return;
        var yon = _yerelKaynak ? "YEREL → AZURE (merkez)" : "AZURE (merkez) → YEREL";
        // The ID-shift note appears only in the local-to-central direction, matching OfsetGerekli.
        var uyarimesaji = OfsetGerekli
            ? "\n\nAzure çok kiracılı olduğundan (ID'ler firmalar arası paylaşılıyor) her tablonun ID'si otomatik olarak Azure'daki mevcut en büyükten sonraya KAYDIRILARAK yazılacak (+1.000 pay) — başka bir firmanın verisiyle ÇAKIŞMAZ."
            : "";
        var onay = Mesaj.Goster(this,
            $"\"{_f.Kodu} — {_f.Unvan}\" firmasının TÜM verisi {yon} yönünde taşınacak.\n\n" +
            "Hedefte bu firmaya ait mevcut satırlar ÖNCE SİLİNECEK, sonra kaynaktan YENİDEN YAZILACAK." + uyarimesaji +
            "\n\nBU İŞLEM GERİ ALINAMAZ. Hedef veritabanının yedeğini aldınız mı?\n\nDevam edilsin mi?",
            "CyvoDor", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
        // Any answer other than Yes on either dialog returns with nothing changed.
        if (onay != DialogResult.Yes) return;
        // İkinci onay
        if (Mesaj.Goster(this, $"SON ONAY: {_f.Kodu} firmasını {yon} yönünde taşımak üzeresiniz. Emin misiniz?",
            "CyvoDor", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;

        // The strings are rebuilt from the current box contents, not reused from the preview.
        var (kaynakDize, hedefDize) = Dizeler();
        _calisiyor = true;
        _onizle.Enabled = _kapat.Enabled = _aktar.Enabled = false;
        // Every top-level text box and PosButton is disabled here, and only Kapat is re-enabled
        // afterwards, so after a run the form can only be closed.
        foreach (Control c in Controls) if (c is TextBox or PosButton) c.Enabled = false;
        _grid.Visible = false; _log.Visible = true; _log.Clear();
        _durum.ForeColor = UiTema.MetinSoluk; _durum.Text = "Aktarım sürüyor…";

        // On an exception, the log gets the message and the status says the remaining tables were
        // not moved. In every case the finally block clears _calisiyor and re-enables Kapat.
        Task.Run(() => {
            try
            {
                // Passes the firm's ID and code and the shift flag. Each progress line is
                // marshalled to the UI thread and appended to the log, and the default token means
                // this form cannot cancel the run.
                FirmaTasiServis.Aktar(kaynakDize, hedefDize, _f.FirmaId, _f.Kodu, OfsetGerekli,
                    s => BeginInvoke(() => _log.AppendText(s + Environment.NewLine)), default(CancellationToken));
                // Reached only if Aktar returns without throwing.
                BeginInvoke(() => { _durum.ForeColor = UiTema.Basari; _durum.Text = "Aktarım tamamlandı."; });
            }
            catch (Exception ex) { BeginInvoke(() => { _log.AppendText(Environment.NewLine + "DURDURULDU — HATA: " + ex.Message + Environment.NewLine); _durum.ForeColor = UiTema.Tehlike; _durum.Text = "Aktarım HATA ile durdu — log'u inceleyin. Kalan tablolar taşınmadı."; }); }
            finally { _calisiyor = false; BeginInvoke(() => _kapat.Enabled = true); }
        });
    }

    /// <summary>
    /// Builds a 26-pixel-high single-line box of the given width in the shared theme colours.
    /// </summary>
    private static TextBox Kutu(int w) { var t = new TextBox { Size = new Size(w, 26), BorderStyle = BorderStyle.FixedSingle, Font = new Font("Segoe UI", 10f), BackColor = UiTema.KutuZemin }; return t; }
}
