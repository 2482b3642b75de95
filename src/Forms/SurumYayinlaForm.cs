/*
 * Publishes a new release row to the central NOVA_SURUM table. Yukle pre-fills the version number
 * and notes of the running build and lists the ten newest published rows; PaketSec can compute the
 * SHA-256 digest of a chosen package file. Kaydet checks the version format, the URL and the
 * digest, asks for confirmation (a second one when the digest is empty), then inserts the row as
 * active with the current user's id. The history grid is filled only once in Yukle and does not
 * refresh after a publish.
 */
using System.IO;
using System.Security.Cryptography;
using ElmeMex.Masaustu.Auth;
using ElmeMex.Masaustu.Common;
using ElmeMex.Masaustu.Data;

namespace ElmeMex.Masaustu.Forms;

/// <summary>
/// Sürüm yayınlama (yalnız FirmaId=1): merkezdeki NOVA_SURUM'a yeni satır yazar; firmalar
/// "Versiyon Güncelle" ve açılış kontrolünde (GuncellemeServis) en son aktif satırı görür.
/// Paket dosyası seçilirse SHA-256 özeti ondan hesaplanır.
/// </summary>
public sealed class SurumYayinlaForm : BaseKartForm
{
    protected override string EkranBaslik => "Sürüm Yayınla";
    protected override string KaydetMetni => "🚀  F5 Yayınla";

    /// <summary>
    /// The version text must be accepted by GuncellemeServis.SurumAyristir before publishing.
    /// </summary>
    private readonly TextBox _surum = Kutu(120);
    private readonly TextBox _url = Kutu(560);
    /// <summary>
    /// Either empty or a 64-character hex digest, stored in upper case.
    /// </summary>
    private readonly TextBox _sha = Kutu(560);
    private readonly CheckBox _zorunlu = new() { Text = "Zorunlu güncelleme (ertelenemez)", AutoSize = true, Font = new Font("Segoe UI", 9.5f), ForeColor = UiTema.Metin };
    private readonly TextBox _notlar = new() { Multiline = true, ScrollBars = ScrollBars.Vertical, Size = new Size(700, 150), BorderStyle = BorderStyle.FixedSingle, Font = new Font("Segoe UI", 9.5f), BackColor = UiTema.KutuZemin };
    private readonly DataGridView _gecmis = new() { Size = new Size(840, 130) };

    public SurumYayinlaForm() { ClientSize = new Size(900, 560); }

    protected override Control Govde()
    {
        var g = new GroupBox { Dock = DockStyle.Fill, Text = "Yeni Sürüm", Font = new Font("Segoe UI", 9.5f, FontStyle.Bold), Padding = new Padding(10), BackColor = UiTema.Panel };
        g.Controls.Add(Etiket("Sürüm", 20, 30)); Yerlestir(g, _surum, 140, 30);
        Yerlestir(g, _zorunlu, 300, 32);
        g.Controls.Add(Etiket("Paket URL", 20, 66)); Yerlestir(g, _url, 140, 66);
        UiTema.Ipucu(_url, "https://…/CyvoDor.zip");
        g.Controls.Add(Etiket("SHA-256", 20, 102)); Yerlestir(g, _sha, 140, 102);
        var paket = new PosButton { Text = "Paket Seç…", Renk = UiTema.Vurgu, RenkAlt = UiTema.VurguKoyu, Size = new Size(120, 28), Location = new Point(710, 101), Font = new Font("Segoe UI", 9f, FontStyle.Bold) };
        paket.Click += (_, _) => PaketSec();
        g.Controls.Add(paket);
        g.Controls.Add(Etiket("Sürüm Notları", 20, 138)); Yerlestir(g, _notlar, 140, 138);
        g.Controls.Add(Etiket("Yayınlananlar", 20, 300)); Yerlestir(g, _gecmis, 20, 326);
        UiTema.IzgaraStil(_gecmis);
        _gecmis.ReadOnly = true;
        _gecmis.Columns.Add("surum", "Sürüm"); _gecmis.Columns.Add("tarih", "Tarih");
        _gecmis.Columns.Add("zorunlu", "Zorunlu"); _gecmis.Columns.Add("aktif", "Aktif"); _gecmis.Columns.Add("url", "URL");
        // Gives the URL column three times the default fill weight, so it takes most of the grid's
        // width.
        _gecmis.Columns[4].FillWeight = 300;
        return g;
    }

    protected override void Yukle()
    {
        _surum.Text = Surum.No;
        // If the release notes hold an entry for the running version, its title and bullet items
        // become the default notes text; otherwise the box stays empty.
        var not = Surum.Notlar.FirstOrDefault(n => n.SurumNo == Surum.No);
        if (not != null) _notlar.Text = not.Baslik + Environment.NewLine + string.Join(Environment.NewLine, not.Maddeler.Select(m => "• " + m));
        // Only the newest ten rows by SURUMID are read; ISNULL turns missing flags into 0, so they
        // show as not mandatory and "Hayır".
        var t = SpHelper.SorguTablo(DbBaglanti.MerkezDizesi(),
            "SELECT TOP 10 SURUM, TARIH, ISNULL(ZORUNLU,0) AS ZORUNLU, ISNULL(AKTIF,0) AS AKTIF, URL FROM NOVA_SURUM WITH (NOLOCK) ORDER BY SURUMID DESC");
        // A null date shows as empty text instead of failing in Convert.ToDateTime.
        foreach (DataRow r in t.Rows)
            _gecmis.Rows.Add(DrUzanti.Str(r, "SURUM"), r["TARIH"] == DBNull.Value ? "" : Convert.ToDateTime(r["TARIH"]).ToString("dd.MM.yyyy HH:mm"),
                DrUzanti.Bool(r, "ZORUNLU") ? "Evet" : "", DrUzanti.Bool(r, "AKTIF") ? "Evet" : "Hayır", DrUzanti.Str(r, "URL"));
        DurumYaz("Yayınlanan sürüm, bu sürümden eski tüm kurulumlara “Versiyon Güncelle” ile ulaşır.");
    }

    private void PaketSec()
    {
        using var ofd = new OpenFileDialog { Title = "Güncelleme paketi", Filter = "Zip paketi|*.zip|Tüm dosyalar|*.*" };
        if (ofd.ShowDialog(this) != DialogResult.OK) return;
        // Streams the file into the hash, so the package does not have to fit in memory.
        using var akis = File.OpenRead(ofd.FileName);
        using var sha = SHA256.Create();
        // Convert.ToHexString produces 64 upper-case hex characters, which pass Kaydet's digest
        // check unchanged.
        _sha.Text = Convert.ToHexString(sha.ComputeHash(akis));
        // The size is shown in whole kilobytes, for example a 5,242,880-byte file as 5,120 KB.
        DurumYaz($"{Path.GetFileName(ofd.FileName)} özeti hesaplandı ({new FileInfo(ofd.FileName).Length / 1024.0:N0} KB).");
    }

    protected override bool Kaydet()
    {
        string surum = _surum.Text.Trim(), url = _url.Text.Trim(), sha = _sha.Text.Trim();
        // A version the parser rejects stops the save before anything else is checked.
        if (GuncellemeServis.SurumAyristir(surum) == null) { Uyar("Sürüm 2.87 biçiminde olmalı.", _surum); return false; }
        if (!Uri.TryCreate(url, UriKind.Absolute, out var u) || (u.Scheme != Uri.UriSchemeHttp && u.Scheme != Uri.UriSchemeHttps))
        { Uyar("Paket adresi http(s) ile başlayan tam bir adres olmalı.", _url); return false; }
        // Uri.IsHexDigit accepts both letter cases; only a non-empty digest is checked, and an
        // empty one goes on to the confirmation below.
        if (sha.Length > 0 && (sha.Length != 64 || !sha.All(Uri.IsHexDigit)))
        { Uyar("SHA-256 özeti 64 onaltılık karakter olmalı (ya da boş).", _sha); return false; }
        if (sha.Length == 0 && Mesaj.Goster(this, "SHA-256 özeti boş — indirilen paket doğrulanmayacak.\nYine de yayınlansın mı?",
                "CyvoDor", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
            return false;
        // The confirmation text gets an extra mandatory-update line when the box is ticked.
        if (Mesaj.Goster(this, $"v{surum} tüm firmalara yayınlansın mı?{(_zorunlu.Checked ? "\n(ZORUNLU güncelleme)" : "")}",
                "CyvoDor", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            return false;
        // The row is always inserted with AKTIF=1; the digest is upper-cased and the user id is
        // null when there is no logged-in user.
        SpHelper.SorguCalistir(DbBaglanti.MerkezDizesi(),
            "INSERT INTO NOVA_SURUM (SURUM, URL, SHA256, ZORUNLU, NOTLAR, AKTIF, ADD_USERID) VALUES (@S, @U, @H, @Z, @N, 1, @K)",
            ("@S", surum), ("@U", url), ("@H", sha.ToUpperInvariant()), ("@Z", _zorunlu.Checked ? 1 : 0),
            ("@N", _notlar.Text.Trim()), ("@K", Oturum.Kullanici?.NovaUserId));
        Mesaj.Goster(this, $"v{surum} yayınlandı.", "CyvoDor", MessageBoxButtons.OK, MessageBoxIcon.Information);
        return true;
    }

    private static Label Etiket(string t, int x, int y) => new()
    { Text = t, AutoSize = true, Location = new Point(x, y + 4), Font = new Font("Segoe UI", 9.5f), ForeColor = UiTema.Metin };
    private static void Yerlestir(Control kap, Control c, int x, int y) { c.Location = new Point(x, y); kap.Controls.Add(c); }
    private static TextBox Kutu(int w) => new()
    { Size = new Size(w, 26), BorderStyle = BorderStyle.FixedSingle, Font = new Font("Segoe UI", 10f), BackColor = UiTema.KutuZemin };
}
