/*
 * Lists the technical service statuses and edits them one at a time in a card dialog.
 * ServisDurumListForm fills its grid from TeknikServisServis.Durumlar and filters by name in
 * memory. It opens ServisDurumKartForm with null to add a status or with an existing record to
 * edit one, and it refreshes only when the dialog returns OK. The card keeps the chosen color in
 * _renk and converts it to and from the stored code through RenkCoz and RenkYaz. It saves a
 * ServisDurum whose Id is 0 for a new record. The extra actions (active/passive and delete) both
 * refuse records in the deleted list.
 */
using ElmeMex.Masaustu.Common;
using ElmeMex.Masaustu.TeknikServis;

namespace ElmeMex.Masaustu.Forms;

/// <summary>Teknik servis form durumları (SERVISDURUM) — ekle, düzelt, pasife al / aktife al, sil.</summary>
public sealed class ServisDurumListForm : BaseListForm<ServisDurum>
{
    protected override string EkranBaslik => "Servis Durumları";
    protected override string AramaIpucu => "Durum adı ara…";
    protected override bool EkleVar => true;
    protected override bool DuzeltVar => true;
    protected override bool SilVar => true;
    protected override string? LogKaynak => "SERVISDURUM";
    protected override int LogKayitId(ServisDurum d) => d.Id;
    protected override (string Tablo, string Anahtar)? GeriAlHedef => ("SERVISDURUM", "SERVISDURUMID");

    protected override void KolonlariKur()
    {
        Kol("sira", "Sıra", 5, DataGridViewContentAlignment.MiddleRight);
        Kol("ad", "Servis Durumu", 22);
        Kol("renk", "Renk", 8, DataGridViewContentAlignment.MiddleCenter);
        Kol("sms", "SMS", 5, DataGridViewContentAlignment.MiddleCenter);
        Kol("mail", "E-posta", 5, DataGridViewContentAlignment.MiddleCenter);
        Kol("sablon", "SMS / E-posta Şablonu", 30);
    }

    protected override IEnumerable<ServisDurum> Getir(GridSorgu sorgu)
    {
        // The service filters by status; the name search runs here in memory, case-insensitively,
        // after trimming. An empty or whitespace-only search returns the service list unchanged.
        var liste = TeknikServisServis.Durumlar(sorgu.Durum);
        var q = sorgu.Arama.Trim();
        return q.Length == 0 ? liste : liste.Where(d => d.Adi.Contains(q, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The color cell gets a "■ " prefix only when a color code exists, and HucreRengi depends on
    /// that prefix to find color cells. The SMS and e-mail columns show "Evet" or stay blank.
    /// </summary>
    protected override object?[] SatirDegerleri(ServisDurum d) =>
        [d.Sira, d.Adi, d.RenkKodu.Length > 0 ? "■ " + d.RenkKodu : "", d.SmsGider ? "Evet" : "", d.MailGider ? "Evet" : "", d.Sablon];

    protected override Color? HucreRengi(string kolonAd, string metin) =>
        kolonAd == "renk" && metin.StartsWith("■ ") ? TeknikServisServis.RenkCoz(metin[2..]) : null;

    protected override IEnumerable<(string Ad, Action<ServisDurum> Eylem)> EkIslemler =>
        [("Pasife Al / Aktife Al", AktifPasif)];

    private void AktifPasif(ServisDurum d)
    {
        if (SeciliDurum == KayitDurum.Silinen) { Bilgi("Silinmiş kayıt aktif/pasif yapılamaz."); return; }
        // The flag is true only while the active list is selected, so it comes from the list being
        // viewed, not from the record itself.
        TeknikServisServis.DurumAktifPasif(d.Id, SeciliDurum == KayitDurum.Aktif);
        Yenile();
    }

    protected override void YeniEkle()
    {
        using var f = new ServisDurumKartForm(null);
        if (f.ShowDialog(this) == DialogResult.OK) Yenile();
    }

    protected override void Duzenle(ServisDurum d)
    {
        using var f = new ServisDurumKartForm(d);
        if (f.ShowDialog(this) == DialogResult.OK) Yenile();
    }

    protected override void SilKaydi(ServisDurum d)
    {
        if (SeciliDurum == KayitDurum.Silinen) { Bilgi("Bu kayıt zaten silinmiş."); return; }
        if (!Mesaj.Onay(this, "“" + d.Adi + "” durumu silinsin mi?")) return;
        // Service errors are shown as a warning, and the list is not refreshed in that case.
        try { TeknikServisServis.DurumSil(d.Id, d.Adi); }
        catch (Exception ex) { Mesaj.Uyari(this, ex.Message); return; }
        Yenile();
    }
}

/// <summary>Servis durumu kartı: ad, sıra, renk, SMS/e-posta bildirimi ve şablonu.</summary>
public sealed class ServisDurumKartForm : BaseKartForm
{
    private readonly ServisDurum? _d;
    /// <summary>
    /// Null means no color has been chosen. RenkGoster is the only place that changes it, which
    /// keeps the button's look in step with the value.
    /// </summary>
    private Color? _renk;
    protected override string EkranBaslik => _d == null ? "Yeni Servis Durumu" : "Servis Durumu Düzelt";

    private readonly TextBox _ad = TanimUi.Kutu(320);
    private readonly NumericUpDown _sira = new() { Minimum = 0, Maximum = 999, Width = 120, Font = new Font("Segoe UI", 10F) };
    private readonly PosButton _renkSec = new() { Text = "Renk Seç…", Size = new Size(160, 30), Font = new Font("Segoe UI", 9.5F, FontStyle.Bold) };
    private readonly CheckBox _sms = new() { Text = "Bu duruma geçince SMS gönderilsin", AutoSize = true, ForeColor = UiTema.Metin };
    private readonly CheckBox _mail = new() { Text = "Bu duruma geçince e-posta gönderilsin", AutoSize = true, ForeColor = UiTema.Metin };
    private readonly TextBox _sablon = TanimUi.Kutu(420);

    public ServisDurumKartForm(ServisDurum? d)
    {
        _d = d;
        ClientSize = new Size(620, 380);
    }

    protected override Control Govde()
    {
        var govde = new Panel { Dock = DockStyle.Fill, BackColor = UiTema.Panel, Padding = new Padding(16) };
        TanimUi.Satir(govde, "Durum Adı", _ad, 0);
        TanimUi.Satir(govde, "Sıra", _sira, 1);
        TanimUi.Satir(govde, "Renk", _renkSec, 2);
        TanimUi.Satir(govde, "SMS", _sms, 3);
        TanimUi.Satir(govde, "E-posta", _mail, 4);
        TanimUi.Satir(govde, "Şablon", _sablon, 5);
        _renkSec.Click += (_, _) =>
        {
            // The dialog starts from the current color, or white when none is set. Cancelling
            // leaves _renk unchanged.
            using var dlg = new ColorDialog { Color = _renk ?? Color.White, FullOpen = true };
            if (dlg.ShowDialog(this) == DialogResult.OK) RenkGoster(dlg.Color);
        };
        return govde;
    }

    private void RenkGoster(Color? c)
    {
        _renk = c;
        _renkSec.Renk = c ?? UiTema.GriButon;
        // Dark colors (brightness below 0.5) get white button text and lighter ones get the theme
        // text color. With no color the button is gray.
        _renkSec.UstMetin = c is { } r && r.GetBrightness() < 0.5f ? Color.White : UiTema.Metin;
    }

    protected override void Yukle()
    {
        // Resets to no color first, so a new record starts with the gray button and a null _renk.
        RenkGoster(null);
        if (_d == null) return;
        _ad.Text = _d.Adi;
        // Clamped because NumericUpDown rejects values outside its 0–999 range. A stored 1200
        // shows as 999 and is saved as 999 if the card is saved.
        _sira.Value = Math.Clamp(_d.Sira, 0, 999);
        RenkGoster(TeknikServisServis.RenkCoz(_d.RenkKodu));
        _sms.Checked = _d.SmsGider;
        _mail.Checked = _d.MailGider;
        _sablon.Text = _d.Sablon;
    }

    protected override bool Kaydet()
    {
        var ad = _ad.Text.Trim();
        // An empty or whitespace-only name stops the save before the service is called, and the
        // method returns false.
        if (ad.Length == 0) { Uyar("Servis durumu adı boş olamaz.", _ad); return false; }
        // Id 0 marks a new status; editing reuses the existing Id. RenkYaz receives null when no
        // color was picked.
        TeknikServisServis.DurumKaydet(new ServisDurum
        {
            Id = _d?.Id ?? 0, Adi = ad, Sira = (int)_sira.Value, RenkKodu = TeknikServisServis.RenkYaz(_renk),
            SmsGider = _sms.Checked, MailGider = _mail.Checked, Sablon = _sablon.Text.Trim(),
        });
        return true;
    }
}
