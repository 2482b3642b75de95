/*
 * Shows the detail rows of one reconciliation header in a grid and offers bulk actions on them:
 * sending mails, sending reminders, pulling web replies, entering a reply by hand, previewing PDFs
 * and saving PDFs. Each refresh calls Getir, which reloads every row from
 * MutabakatServis.Detaylar(_b.Id) and then filters in memory by the active chip and the search
 * text. SatirDegerleri turns each row into cells in the same order that KolonlariKur declares the
 * columns. The chips set _filtre, and both CipBoya and Getir read it. Every action that changes
 * data ends by calling Yenile so the grid reloads.
 */
using System.Data;
using Microsoft.Data.SqlClient;
using ElmeMex.Masaustu.Common;
using ElmeMex.Masaustu.Rapor;
using ElmeMex.Masaustu.Satis;

namespace ElmeMex.Masaustu.Forms;

/// <summary>Mutabakat cari grid'i — PDF'ler, maildeki firma e-postasına (PDF ekli) gönderilir; firmalar mutabakat sayfasından geri bildirim verir.</summary>
public sealed class MutabakatDetayForm : BaseListForm<MutabakatDetay>
{
    private readonly MutabakatBaslik _b;
    /// <summary>
    /// The numbers follow the chip order in UstFiltreBar and the cases in Getir, so reordering one
    /// of these means changing all three.
    /// </summary>
    private int _filtre; // 0 Tümü · 1 Gönderilmedi · 2 Cevap Bekleyen · 3 Mutabık · 4 Mutabık Değil · 5 Gönderim Hatası
    /// <summary>
    /// Filled once in UstFiltreBar, and a chip's position in this list is its filter number.
    /// </summary>
    private readonly List<PosButton> _cipler = new();

    public MutabakatDetayForm(MutabakatBaslik b)
    {
        _b = b;
        StartPosition = FormStartPosition.CenterScreen;
        WindowState = FormWindowState.Maximized;
        MinimumSize = new Size(1100, 600);
    }

    protected override string EkranBaslik => $"Mutabakat #{_b.Id} — {_b.Tarih1:dd.MM.yyyy} – {_b.Tarih2:dd.MM.yyyy} · {_b.HesapTipiAdi}";
    protected override string AramaIpucu => "Cari kodu, ünvan ya da e-posta ara…";
    protected override bool DurumSekmeleriVar => false; // durum filtresi ekran içindeki mavi çiplerde
    protected override bool SilVar => true;             // yanlışlıkla gönderilen ana cari listeden çıkarılabilir
    protected override string? LogKaynak => null;       // gönderim/cevap geçmişi zaten detay tablosunda

    protected override string DosyaAdi() => $"Mutabakat_{_b.Id}";
    protected override string IzgaraAnahtar => nameof(MutabakatDetayForm);

    protected override void OnLoad(EventArgs e)
    {
        // Açılışta cevapları TAZELE — detaydan detaya gezince eski önbellek görünmesin.
        try { MutabakatServis.CevaplariGuncelle(_b.Id); } catch {/* sayfa erişilmezse önbellek */}
        // The reply refresh runs before base.OnLoad, so it finishes before the base form's own
        // load handling starts.
        base.OnLoad(e);
    }

    protected override Control? UstFiltreBar()
    {
        var bar = new FlowLayoutPanel
            { Dock = DockStyle.Top, Height = 44, Padding = new Padding(8, 6, 8, 0), BackColor = UiTema.Panel, WrapContents = false };
        (string Yazi, Color Renk)[] filtreler =
        {
            ("Tümü", Color.FromArgb(71, 85, 105)),
            ("Gönderilmedi", Color.FromArgb(100, 116, 139)),
            ("Cevap Bekleyen", Color.FromArgb(217, 119, 6)),
            ("Mutabık", Color.FromArgb(22, 163, 74)),
            ("Mutabık Değil", Color.FromArgb(220, 38, 38)),
            ("Gönderim Hatası", Color.FromArgb(190, 24, 93))
        };
        for (var i = 0; i < filtreler.Length; i++)
        {
            // The loop variable is copied because a C# for-loop variable is shared by all
            // iterations; without the copy every chip would set _filtre to 6.
            var no = i;
            // Tag holds the chip's active colour, and CipBoya casts it back to Color.
            var cip = new PosButton { Text = filtreler[i].Yazi, Size = new Size(140, 32), Margin = new Padding(0, 0, 8, 0),
                Font = new Font("Segoe UI", 9.5f, FontStyle.Bold), Tag = filtreler[i].Renk };
            // The filter is set first, then the chips are repainted, then Yenile reruns Getir with
            // the new filter.
            cip.Click += (_, _) => { _filtre = no; CipBoya(); Yenile(); };
            _cipler.Add(cip);
            bar.Controls.Add(cip);
        }
        // The first paint marks chip 0 ("Tümü") as active, because _filtre starts at 0.
        CipBoya();
        return bar;
    }

    private void CipBoya()
    {
        for (var i = 0; i < _cipler.Count; i++)
        {
            // The active chip gets its own colour from Tag and white text, and every other chip is
            // grey with the theme text colour.
            _cipler[i].Renk = i == _filtre ? (Color)_cipler[i].Tag! : Color.FromArgb(203, 213, 225);
            _cipler[i].UstMetin = i == _filtre ? Color.White : UiTema.Metin;
            _cipler[i].Invalidate();
        }
    }

    /// <summary>
    /// A new array is built on each read, and every action ignores the button argument.
    /// </summary>
    protected override IEnumerable<(string, Action<PosButton>?)> EkButonlar => new (string, Action<PosButton>?)[]
    {
        ("Mail Gönder", _ => MailGonder(false)),
        ("Cevapsızlara Hatırlat", _ => MailGonder(true)),
        ("Cevapları Güncelle", _ => Cevaplar()),
        ("Elle Cevap", _ => ElleCevap()),
        ("PDF Önizle", _ => PdfOnizle()),
        ("PDF Klasöre", _ => PdfKlasore()),
        ("E-Posta Ayarları", _ => { using var f = new EpostaAyarForm(); f.ShowDialog(this); }),
    };

    /// <summary>
    /// There are 16 columns, and their order must match the 16 values returned by SatirDegerleri.
    /// </summary>
    protected override void KolonlariKur()
    {
        Kol("kodu", "Kod", 9, DataGridViewContentAlignment.MiddleLeft);
        Kol("unvan", "Ünvan", 20);
        Kol("email", "E-posta", 14);
        Kol("devir", "Devir", 8, DataGridViewContentAlignment.MiddleRight);
        Kol("borc", "Dönem Borç", 8, DataGridViewContentAlignment.MiddleRight);
        Kol("alacak", "Dönem Alacak", 8, DataGridViewContentAlignment.MiddleRight);
        Kol("bakiye", "Bakiye", 8, DataGridViewContentAlignment.MiddleRight);
        Kol("yon", "B/A", 4, DataGridViewContentAlignment.MiddleCenter);
        Kol("durum", "Durum", 10, DataGridViewContentAlignment.MiddleCenter);
        Kol("gonderim", "Gönderim", 9, DataGridViewContentAlignment.MiddleCenter);
        Kol("hatirlat", "Hatırl.", 4, DataGridViewContentAlignment.MiddleRight);
        Kol("cevapveren", "Cevaplayan", 10);
        Kol("cevap", "Cevap Açıklaması", 16);
        Kol("karsi", "Karşı Bakiye", 8, DataGridViewContentAlignment.MiddleRight);
        Kol("cevaptar", "Cevap Tarihi", 9, DataGridViewContentAlignment.MiddleCenter);
        Kol("hata", "Gönderim Hatası", 12);
    }

    protected override Color? HucreRengi(string kolon, string metin)
    {
        // Only the durum column is coloured, by exact match on DurumMetni text, and any other text
        // falls back to grey.
        if (kolon == "durum") return metin switch
        {
            "Mutabık" => Color.FromArgb(22, 163, 74),
            "Mutabık Değil" => Color.FromArgb(220, 38, 38),
            "Cevap Bekleniyor" => Color.FromArgb(217, 119, 6),
            "Gönderim Hatası" => Color.FromArgb(190, 24, 93),
            _ => Color.FromArgb(100, 116, 139)
        };
        return null;
    }

    protected override IEnumerable<MutabakatDetay> Getir(GridSorgu sorgu)
    {
        // The full list is fetched on every refresh, and filtering and search happen in memory.
        IEnumerable<MutabakatDetay> kaynak = MutabakatServis.Detaylar(_b.Id);
        // Filter 1 needs both codes to be 0, so a row answered by hand but never sent stays out of
        // it. A row with GonderimDurum 2 and CevapDurum 1 appears under both filter 3 and filter
        // 5.
        kaynak = _filtre switch
        {
            1 => kaynak.Where(d => d.GonderimDurum == 0 && d.CevapDurum == 0),
            2 => kaynak.Where(d => d.GonderimDurum == 1 && d.CevapDurum == 0),
            3 => kaynak.Where(d => d.CevapDurum == 1),
            4 => kaynak.Where(d => d.CevapDurum == 2),
            5 => kaynak.Where(d => d.GonderimDurum == 2),
            _ => kaynak
        };
        // The search text is trimmed, so blank or whitespace-only text matches every row. Matching
        // ignores case and covers code, name, Aciklama and email.
        var q = sorgu.Arama.Trim();
        if (q.Length > 0)
            kaynak = kaynak.Where(d => d.Kodu.Contains(q, StringComparison.OrdinalIgnoreCase)
                                     || d.Ad.Contains(q, StringComparison.OrdinalIgnoreCase)
                                     || d.Aciklama.Contains(q, StringComparison.OrdinalIgnoreCase)
                                     || d.Email.Contains(q, StringComparison.OrdinalIgnoreCase));
        return kaynak;
    }

    /// <summary>
    /// Empty strings hide values that don't apply: no reminders (0 shows blank), a null
    /// counter-balance, and the error text whenever GonderimDurum is not 2.
    /// </summary>
    protected override object?[] SatirDegerleri(MutabakatDetay d) => new object?[]
    {
        d.Kodu, d.Ad, d.Email,
        MutabakatRapor.Tutar(d.Devir), MutabakatRapor.Tutar(d.DonemBorc), MutabakatRapor.Tutar(d.DonemAlacak),
        MutabakatRapor.Tutar(d.MutlakBakiye), d.BakiyeYon,
        d.DurumMetni,
        d.GonderimTarihi?.ToString("dd.MM.yyyy HH:mm") ?? "",
        d.HatirlatmaSayisi > 0 ? d.HatirlatmaSayisi.ToString() : "",
        d.CevapAdSoyad, d.CevapAciklama,
        d.CevapKarsiBakiye is { } kb ? MutabakatRapor.Tutar(kb) : "",
        d.CevapTarihi?.ToString("dd.MM.yyyy HH:mm") ?? "",
        d.GonderimDurum == 2 ? d.GonderimHata : ""
    };

    /// <summary>
    /// "Gönderilmedi" here counts GonderimDurum 0 whatever the reply state, unlike filter 1. A row
    /// that is unsent but answered by hand is therefore counted here and also as mutabık.
    /// </summary>
    protected override string OzetMetni(IReadOnlyList<MutabakatDetay> k) =>
        $"{k.Count} cari · {k.Count(d => d.CevapDurum == 1)} mutabık · {k.Count(d => d.CevapDurum == 2)} mutabık değil · " +
        $"{k.Count(d => d.GonderimDurum == 1 && d.CevapDurum == 0)} cevap bekleniyor · {k.Count(d => d.GonderimDurum == 0)} gönderilmedi";

    protected override void SilKaydi(MutabakatDetay d)
    {
        // The extra warning is added only for rows already mailed, and any answer other than Yes
        // cancels.
        if (Mesaj.Goster(this, $"“{d.Ad}” bu mutabakattan çıkarılsın mı?"
            + (d.GonderimDurum == 1 ? "\n\nMail gönderilmiş — cevap bağlantısı artık cevap kabul etmez." : ""),
            "CyvoDor", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        // The grid reloads only after a successful delete, and on an exception it stays as it was.
        try { MutabakatServis.DetaySil(d); Yenile(); }
        catch (Exception ex) { Mesaj.Goster(this, "Çıkarılamadı:\n" + ex.Message, "CyvoDor", MessageBoxButtons.OK, MessageBoxIcon.Error); }
    }

    /// <summary>Toplu işlemlerde hedef: çoklu seçim varsa seçililer; tek seçimse sorar — tüm liste mi, seçili satır mı?</summary>
    private List<MutabakatDetay> Hedefler(string islem)
    {
        // If more than one row is selected, the selection is used with no question asked.
        var sec = SeciliKayitlar.ToList();
        if (sec.Count > 1) return sec; // zaten çoklu seçili
        var gorunen = GorunenKayitlar.ToList();
        // With one or no visible row there is nothing to ask, so the result is the single selected
        // row, or else the visible list, which may be empty.
        if (gorunen.Count <= 1) return sec.Count == 1 ? sec : gorunen;
        // For example, with 1 row selected and 25 visible: Yes returns 25 rows, No returns 1, and
        // Cancel returns an empty list, which every caller treats as abort.
        var s = Mesaj.Goster(this, $"{islem}:\n\nEVET → listede görünen TÜM cariler ({gorunen.Count})\nHAYIR → yalnız seçili satır"
            + (sec.Count == 1 ? $" ({sec[0].Ad})" : ""), "CyvoDor", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
        return s switch { DialogResult.Yes => gorunen, DialogResult.No => sec, _ => new() };
    }

    private void MailGonder(bool hatirlatma)
    {
        // The permission check comes first, so a user without it never reaches the SMTP prompt.
        if (!YetkiKontrol(EkranYetkisi.Yeni, "Mail Gönderme")) return;
        var a = MailServis.AyarOku();
        if (!a.Tanimli)
        {
            // Even after the settings dialog closes the method returns, so the user has to press
            // the button again to send.
            if (Mesaj.Goster(this, "E-posta (SMTP) ayarları tanımlı değil. Şimdi tanımlansın mı?", "CyvoDor", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                using (var f = new EpostaAyarForm()) f.ShowDialog(this);
            return;
        }

        List<MutabakatDetay> hedef;
        if (hatirlatma)
        {
            // Reminder targets come from a fresh read of every row, ignoring the grid selection,
            // filter and search.
            hedef = MutabakatServis.Detaylar(_b.Id).Where(d => d.GonderimDurum == 1 && d.CevapDurum == 0).ToList();
            if (hedef.Count == 0) { Bilgi("Cevap bekleyen (mail gönderilmiş, cevaplamamış) cari yok."); return; }
            if (Mesaj.Goster(this, $"{hedef.Count} cariye hatırlatma maili gönderilsin mi?", "CyvoDor", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        }
        else
        {
            hedef = Hedefler("Mail gönderilecek cariler");
            if (hedef.Count == 0) return;
            // Rows already mailed are counted only to warn that they will be sent again.
            var tekrar = hedef.Count(d => d.GonderimDurum == 1);
            if (Mesaj.Goster(this, $"{hedef.Count} cariye mutabakat maili (PDF ekli) gönderilsin mi?"
                + (tekrar > 0 ? $"\n\n{tekrar} cariye daha önce gönderilmiş — tekrar gönderilecek (hatırlatma sayılır)." : ""),
                "CyvoDor", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        }

        // The actual sending is done by MutabakatGonderForm with the settings read above, and the
        // grid reloads once that dialog closes, whatever the outcome.
        using var ilerleme = new MutabakatGonderForm(_b, hedef, a);
        ilerleme.ShowDialog(this);
        Yenile();
    }

    private void Cevaplar()
    {
        try
        {
            UseWaitCursor = true;
            // The return value is the number of rows whose web reply was brought in, and 0 picks
            // the "no new reply" message.
            var eklenen = MutabakatServis.CevaplariGuncelle(_b.Id);
            Yenile();
            Bilgi(eklenen == 0 ? "Yeni web cevabı yok." : $"{eklenen} carinin web cevabı aktarıldı.");
        }
        catch (Exception ex) { Mesaj.Goster(this, "Cevaplar alınamadı:\n" + ex.Message, "CyvoDor", MessageBoxButtons.OK, MessageBoxIcon.Error); }
        finally { UseWaitCursor = false; }
    }

    private void ElleCevap()
    {
        if (!YetkiKontrol(EkranYetkisi.Duzelt, "Cevap Girme")) return;
        // Only the single current row is used, even when several rows are selected.
        var d = SeciliKayit;
        if (d is null) { Bilgi("Önce bir cari seçin."); return; }
        using var f = new MutabakatCevapDialog(d);
        // The grid reloads only when the dialog returns OK.
        if (f.ShowDialog(this) == DialogResult.OK) Yenile();
    }

    private void PdfOnizle()
    {
        var hedef = Hedefler("PDF önizlenecek cariler");
        if (hedef.Count == 0) return;
        // A single print document covers all targets, and both it and the preview are disposed
        // when the method ends.
        using var belge = MutabakatRapor.Belge(_b, hedef, MutabakatServis.Firma());
        using var onizleme = new PrintPreviewDialog { Document = belge, WindowState = FormWindowState.Maximized, UseAntiAlias = true };
        onizleme.ShowDialog(this);
    }

    private void PdfKlasore()
    {
        if (!YetkiKontrol(EkranYetkisi.Rapor, "Rapor Alma")) return;
        var hedef = Hedefler("PDF'i kaydedilecek cariler");
        if (hedef.Count == 0) return;
        using var f = new FolderBrowserDialog { Description = "Mutabakat PDF'lerinin kaydedileceği klasör" };
        if (f.ShowDialog(this) != DialogResult.OK) return;
        var firma = MutabakatServis.Firma();
        var adet = 0;
        try
        {
            UseWaitCursor = true;
            foreach (var d in hedef)
            {
                // A false result is taken to mean the PDF printer is missing. The loop stops at
                // the first failure and returns without the count message, and files already
                // written stay in the folder. The file name comes from MutabakatGonderForm.PdfAdi.
                if (!MutabakatRapor.PdfKaydet(_b, d, firma, Path.Combine(f.SelectedPath, MutabakatGonderForm.PdfAdi(_b, d))))
                {
                    Mesaj.Goster(this, "\"Microsoft Print to PDF\" yazıcısı bulunamadı — PDF üretilemiyor.", "CyvoDor", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                adet++;
                // DoEvents lets the UI process pending messages between files during the long
                // loop.
                Application.DoEvents();
            }
        }
        finally { UseWaitCursor = false; }
        // This is reached only if every target was saved, so adet equals hedef.Count.
        Bilgi($"{adet} PDF kaydedildi:\n{f.SelectedPath}");
    }
}
