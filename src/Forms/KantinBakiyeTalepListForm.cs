/*
 * Lists parent requests to load student balance, showing one status at a time. A fully authorised
 * user can approve or reject pending requests and open the attached receipt. A toolbar button
 * cycles the shown status through DurumSirasi, and Yenile reloads the list through Getir after
 * each status change and after each successful approve or reject. Add, edit, delete, copy and
 * detail actions are turned off, so a request's state changes only through OnaylaTikla and
 * ReddetTikla. Receipts are downloaded, written to the temp folder and opened with the shell.
 */
using System.Runtime.InteropServices;
using ElmeMex.Masaustu.Common;
using ElmeMex.Masaustu.Data;
using ElmeMex.Masaustu.Satis;

namespace ElmeMex.Masaustu.Forms;

/// <summary>Veli öğrenci bakiye yükleme talepleri — Bekleyenler/Onaylananlar/Reddedilenler; onayla→posta+bakiye, reddet (neden), dekont indir.</summary>
public sealed class KantinBakiyeTalepListForm : BaseListForm<KantinBakiyeTalep>
{
    // Seçili sekmeye göre başlık ve liste Planlandi/Onaylandi/Reddedildi arasında döner.
    private static readonly (string Durum, string Etiket)[] DurumSirasi =
    {
        ("Planlandi", "Bekleyenler"),
        ("Onaylandi", "Onaylananlar"),
        ("Reddedildi", "Reddedilenler"),
    };
    /// <summary>
    /// Index into DurumSirasi for the status being listed. It starts at 0, so the form opens on
    /// pending requests.
    /// </summary>
    private int _durumIndex;
    protected override string EkranBaslik => "Bakiye Yükleme Talepleri";
    protected override string AramaIpucu => "Öğrenci, veli ya da not ara…";
    // Talep akışı yalnızca onay/red üzerinden — Ekle/Düzelt/Sil yok (TalvoVia'den gelir).
    protected override bool EkleVar => false;
    protected override bool DuzeltVar => false;
    protected override bool SilVar => false;
    protected override bool CogaltVar => false;
    protected override bool DetayVar => false;
    /// <summary>
    /// The base class's status tabs are turned off; _durumIndex and DurumDegistir take their place.
    /// </summary>
    protected override bool DurumSekmeleriVar => false; // sekme sırasını ben (0-1-2) yönetiyorum

    private string DurumFiltre => DurumSirasi[_durumIndex].Durum;

    // (Bekleyenler / Onaylananlar / Reddedilenler) seçimi.
    protected override IEnumerable<(string, Action<PosButton>)> EkButonlar => new (string, Action<PosButton>)[]
    {
        (DurumSirasi[_durumIndex].Etiket, DurumDegistir),
        ("Bağlantı Ayarları", _ => AyarlarAc()),
    };

    protected override IEnumerable<(string, Action<KantinBakiyeTalep>)> EkIslemler => new (string, Action<KantinBakiyeTalep>)[]
    {
        ("Onayla", OnaylaTikla),
        ("Reddet", ReddetTikla),
        // Dekont her durumda indirilebilir
        ("Dekont Görüntüle", DekontGoruntule),
    };

    protected override void KolonlariKur()
    {
        Kol("tarih", "Tarih", 10, DataGridViewContentAlignment.MiddleCenter);
        Kol("ogrenci", "Öğrenci", 18);
        Kol("veli", "Veli", 18);
        // Amounts are right-aligned and shown with two decimals (format N2).
        Kol("tutar", "Tutar", 10, DataGridViewContentAlignment.MiddleRight, "N2");
        Kol("notu", "Not", 20);
        Kol("durum", "Durum", 10, DataGridViewContentAlignment.MiddleCenter);
        Kol("nedeni", "Red Nedeni", 16);
    }

    protected override IEnumerable<KantinBakiyeTalep> Getir(GridSorgu sorgu)
    {
        // The status filter is applied by the service. The search text is then applied in memory
        // to the returned list.
        var liste = KantinBakiyeTalepServis.Listele(DurumFiltre);
        string q = sorgu.Arama.Trim();
        // A blank search returns the list unchanged. Otherwise a request matches if its student
        // name, student code, parent name or note contains the text, ignoring case, so "ali"
        // matches "Ali Yılmaz".
        return q.Length == 0 ? liste : liste.Where(t =>
            t.OgrenciAdi.Contains(q, StringComparison.OrdinalIgnoreCase) ||
            t.OgrenciKodu.Contains(q, StringComparison.OrdinalIgnoreCase) ||
            t.VeliAdi.Contains(q, StringComparison.OrdinalIgnoreCase) ||
            t.Notu.Contains(q, StringComparison.OrdinalIgnoreCase));
    }

    protected override object?[] SatirDegerleri(KantinBakiyeTalep t)
    {
        // Turns stored status codes into display text. An unknown code is shown as it is.
        string durum = t.Durum switch { "Planlandi" => "Bekliyor", "Onaylandi" => "Onaylandı", "Reddedildi" => "Reddedildi", _ => t.Durum };
        // Values must follow the column order from KolonlariKur: date, "name (code)", parent,
        // amount, note, status and reject reason.
        return new object?[] { t.Tarih.ToString("dd.MM.yyyy HH:mm"),
                               t.OgrenciAdi + " (" + t.OgrenciKodu + ")", t.VeliAdi, t.Tutar, t.Notu, durum, t.RedNedeni };
    }

    protected override string OzetMetni(IReadOnlyList<KantinBakiyeTalep> k) => $"{k.Count} talep";
    protected override string DosyaAdi() => "BakiyeYuklemeTalepleri";

    // ---- Sekme toggle: yalnız göstereceğimiz durum değişir, liste yeniden çekilir
    private void DurumDegistir(PosButton b)
    {
        // The modulo wraps the index 0→1→2→0, so pressing the button while on "Reddedilenler"
        // returns to "Bekleyenler".
        _durumIndex = (_durumIndex + 1) % DurumSirasi.Length;
        b.Text = DurumSirasi[_durumIndex].Etiket;
        Yenile();
    }

    // ---- TalvoVia bağlantı ayarları (URL + yönetici giriş — dekont görüntüleme için)
    private void AyarlarAc()
    {
        using var f = new KantinBakiyeAyarForm();
        f.ShowDialog(this);
    }

    // ---- Onayla: yalnız bekleyen talep; tam yetki ve onay sorusu gerekir
    private void OnaylaTikla(KantinBakiyeTalep t)
    {
        // The checks run in order: status, then permission, then confirmation. Only an exact
        // ordinal "Planlandi" counts as pending.
        if (!t.Durum.Equals("Planlandi", StringComparison.Ordinal)) { Bilgi("Bu talep zaten işleme alınmış."); return; }
        if (!Auth.Oturum.Yetki.TamYetki) { Mesaj.Goster(this, "Onaylama yetkiniz yok (tam yetki gerekir).", "CyvoDor", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
        if (Mesaj.Goster(this, $"{t.OgrenciAdi} — {t.Tutar.ToString("N2", Tr)} TL bakiye yükleme ONAYLANSIN mı?\n\nMuhasebe fişi postalanacak ve öğrencinin bakiyesine işlenecek. Bu işlem geri alınamaz.", "CyvoDor", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        // The list reloads only after a successful approval. If the service throws, the message is
        // shown and the grid is left as it was.
        try { KantinBakiyeTalepServis.Onayla(t.TalepId); Bilgi("Talep onaylandı."); Yenile(); }
        catch (Exception ex) { Mesaj.Goster(this, "Onaylanamadı:\n" + ex.Message, "CyvoDor", MessageBoxButtons.OK, MessageBoxIcon.Error); }
    }

    // ---- Reddet: yalnız bekleyen talep; tam yetki + isteğe bağlı red nedeni
    private void ReddetTikla(KantinBakiyeTalep t)
    {
        if (!t.Durum.Equals("Planlandi", StringComparison.Ordinal)) { Bilgi("Bu talep zaten işleme alınmış."); return; }
        if (!Auth.Oturum.Yetki.TamYetki) { Mesaj.Goster(this, "Reddetme yetkiniz yok (tam yetki gerekir).", "CyvoDor", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
        // Null means the dialog was cancelled and nothing is sent. An empty string is still a
        // valid rejection with no reason.
        string? neden = NedenSor(this, t);
        if (neden == null) return;
        try { KantinBakiyeTalepServis.Reddet(t.TalepId, neden); Bilgi("Talep reddedildi."); Yenile(); }
        catch (Exception ex) { Mesaj.Goster(this, "Reddedilemedi:\n" + ex.Message, "CyvoDor", MessageBoxButtons.OK, MessageBoxIcon.Error); }
    }

    // ---- Dekont: indir, temp'e yaz, shell-aç
    private void DekontGoruntule(KantinBakiyeTalep t)
    {
        // An empty receipt file name means nothing is attached, so no download is tried.
        if (t.DekontDosya.Length == 0) { Bilgi("Bu talebe dekont eklenmemiş."); return; }
        // When the connection is not configured, the user is offered the settings form, but the
        // method returns either way. The user has to ask for the receipt again afterwards.
        if (!TalvoViaApiServis.Ayarli)
        {
            if (Mesaj.Goster(this, "TalvoVia bağlantı ayarları tanımlı değil. Şimdi ayarlansın mı?", "CyvoDor", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes) AyarlarAc();
            return;
        }
        // The finally block clears the wait cursor on every exit, including the early return for a
        // refused file type.
        UseWaitCursor = true;
        try
        {
            var (icerik, uzanti) = TalvoViaApiServis.DekontIndir(t.TalepId);
            // Trailing dots and spaces are removed before the extension is taken, so ".pdf. "
            // becomes ".pdf" and "x.y.exe" becomes ".exe".
            uzanti = Path.GetExtension(uzanti.TrimEnd('.', ' '));
            // The file is refused if its extension contains characters not allowed in file names,
            // or if the shell's AssocIsDangerous reports it as a dangerous type such as an
            // executable.
            if (uzanti.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || AssocIsDangerous(uzanti))
            {
                Mesaj.Goster(this, "Bu dekont dosya türü açılamaz: " + uzanti, "CyvoDor", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // The name is built from TalepId, so opening the same request's receipt again
            // overwrites the earlier temp copy.
            string temp = Path.Combine(Path.GetTempPath(), $"Dekont_{t.TalepId}{uzanti}");
            File.WriteAllBytes(temp, icerik);
            // With UseShellExecute the file opens in whatever program is associated with its
            // extension.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(temp) { UseShellExecute = true });
        }
        catch (Exception ex) { Mesaj.Goster(this, "Dekont indirilemedi:\n" + ex.Message, "CyvoDor", MessageBoxButtons.OK, MessageBoxIcon.Error); }
        finally { UseWaitCursor = false; }
    }

    // Windows'un kendi listesine göre çalıştırılabilir (tehlikeli) dosya türü mü?
    [DllImport("shlwapi.dll", CharSet = CharSet.Unicode)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool AssocIsDangerous(string pszAssoc);

    // Red nedeni — isteğe bağlı; TextBox + Reddet/Vazgeç. Vazgeç/Esc → null (işlem iptal).
    private static string? NedenSor(IWin32Window sahip, KantinBakiyeTalep t)
    {
        using var f = new Form
        {
            Text = "Red Nedeni", FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterParent,
            MaximizeBox = false, MinimizeBox = false, ShowInTaskbar = false, ClientSize = new Size(420, 200),
            BackColor = UiTema.Arkaplan, Font = new Font("Segoe UI", 10F), KeyPreview = true
        };
        var bilgi = new Label { Text = $"{t.OgrenciAdi} — {t.Tutar.ToString("N2", Tr)} TL talebini reddetme nedeni (isteğe bağlı):", AutoSize = true, ForeColor = UiTema.Metin, Location = new Point(14, 12), MaximumSize = new Size(392, 0) };
        var kutu = new TextBox { Multiline = true, Location = new Point(14, 40), Size = new Size(392, 90), BorderStyle = BorderStyle.FixedSingle, Font = new Font("Segoe UI", 10F), BackColor = UiTema.KutuZemin };
        var red = new PosButton { Text = "Reddet", Renk = UiTema.Tehlike, RenkAlt = UiTema.TehlikeKoyu, Location = new Point(14, 145), Size = new Size(150, 38), Font = new Font("Segoe UI", 10F, FontStyle.Bold) };
        var vazgec = new PosButton { Text = "Vazgeç", Renk = UiTema.GriButon, UstMetin = UiTema.Metin, Location = new Point(180, 145), Size = new Size(120, 38) };
        string? sonuc = null;
        // Only the Reddet button stores the trimmed text. Closing with Vazgeç, Escape or the
        // window's close box leaves sonuc as null.
        red.Click += (_, _) => { sonuc = kutu.Text.Trim(); f.DialogResult = DialogResult.OK; f.Close(); };
        vazgec.Click += (_, _) => { f.DialogResult = DialogResult.Cancel; f.Close(); };
        // Because KeyPreview is set on the form, the form sees Escape even while the text box has
        // focus.
        f.KeyDown += (_, e) => { if (e.KeyCode == Keys.Escape) { f.DialogResult = DialogResult.Cancel; f.Close(); } };
        f.Controls.Add(kutu); f.Controls.Add(bilgi); f.Controls.Add(red); f.Controls.Add(vazgec);
        // Focus is requested in Shown because a control cannot take focus before its form is
        // visible.
        f.Shown += (_, _) => kutu.Focus();
        // The stored text is returned only on OK, so every other way of closing the dialog gives
        // null.
        return f.ShowDialog(sahip) == DialogResult.OK ? sonuc : null;
    }
}
