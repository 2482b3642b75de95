/*
 * Lists handed-over items with a three-chip filter for in hand, returned or all. The index in
 * _filtre drives both the chip colours in CipBoya and the teslimde argument sent to
 * IkServis.Zimmetler. Search narrows the fetched list in memory, İade Al opens IkZimmetIadeForm,
 * and add, edit and delete go through IkZimmetKartForm or IkServis before refreshing.
 */
using ElmeMex.Masaustu.Common;
using ElmeMex.Masaustu.IK;

namespace ElmeMex.Masaustu.Forms;

/// <summary>IK_ZIMMET — zimmet listesi + iade alma.
/// Üst cetvelle (Teslimde / İade Edilen / Tümü) filtrelenir, varsayılan: Teslimde.</summary>
public sealed class IkZimmetListForm : BaseListForm<IkZimmet>
{
    /// <summary>
    /// Each value indexes the chip created at the same position, so the chip order and these values
    /// must stay aligned.
    /// </summary>
    int _filtre; // 0 Teslimde, 1 İade, 2 Tümü
    readonly List<PosButton> _cipler = new();

    protected override string EkranBaslik => "Zimmetler";
    protected override bool EkleVar => true;
    protected override bool DuzeltVar => true;
    protected override bool SilVar => true;
    protected override bool BelgeVar => false;
    protected override string LogKaynak => "IK_ZIMMET";
    protected override int LogKayitId(IkZimmet x) => x.Id;
    protected override (string, string)? GeriAlHedef => ("IK_ZIMMET", "IK_ZIMMETID");

    protected override Control UstFiltreBar()
    {
        var bar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 44, Padding = new Padding(8, 6, 8, 0),
            BackColor = UiTema.Panel, WrapContents = false };
        var filtreler = new[] { ("Teslimde", Color.FromArgb(217, 119, 6)),
            ("İade Edilen", Color.FromArgb(22, 163, 74)), ("Tümü", Color.FromArgb(71, 85, 105)) };
        for (int i = 0; i < filtreler.Length; i++)
        {
            // The loop variable is copied so that each click handler keeps its own index instead
            // of the value left after the loop.
            int no = i;
            // Tag carries the chip's active colour, which CipBoya reads back.
            var cip = new PosButton { Text = filtreler[i].Item1, Size = new Size(130, 32),
                Margin = new Padding(0, 0, 8, 0), Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
                Tag = filtreler[i].Item2 };
            cip.Click += (_, _) => { _filtre = no; CipBoya(); Yenile(); };
            _cipler.Add(cip);
            bar.Controls.Add(cip);
        }
        // Painting once here shows the default Teslimde chip as active before any click.
        CipBoya();
        return bar;
    }

    void CipBoya()
    {
        for (int i = 0; i < _cipler.Count; i++)
        {
            var renk = (Color)_cipler[i].Tag!;
            // The active chip takes its own colour with white text, and the others turn grey with
            // normal text.
            _cipler[i].Renk = i == _filtre ? renk : UiTema.GriButon;
            _cipler[i].UstMetin = i == _filtre ? Color.White : UiTema.Metin;
            _cipler[i].Invalidate();
        }
    }

    protected override void KolonlariKur()
    {
        Kol("per", "Personel", 16, DataGridViewContentAlignment.MiddleLeft);
        Kol("sicil", "Sicil", 6, DataGridViewContentAlignment.MiddleLeft);
        Kol("dep", "Departman", 11, DataGridViewContentAlignment.MiddleLeft);
        Kol("tur", "Zimmet Türü", 13, DataGridViewContentAlignment.MiddleLeft);
        Kol("ack", "Açıklama", 16, DataGridViewContentAlignment.MiddleLeft);
        Kol("sn", "Seri No", 11, DataGridViewContentAlignment.MiddleLeft);
        Kol("adet", "Adet", 5, DataGridViewContentAlignment.MiddleRight, "0.##");
        Kol("deger", "Değeri", 8, DataGridViewContentAlignment.MiddleRight, "N2");
        Kol("vt", "Veriliş", 8, DataGridViewContentAlignment.MiddleCenter);
        Kol("it", "İade", 8, DataGridViewContentAlignment.MiddleCenter);
        Kol("durum", "Durum", 12, DataGridViewContentAlignment.MiddleLeft);
    }

    protected override IEnumerable<IkZimmet> Getir(GridSorgu sorgu)
    {
        // Filter 0 asks for items in hand (true), 1 asks for returned ones (false), and 2 passes
        // null for all.
        bool? teslimde = _filtre == 0 ? true : _filtre == 1 ? false : null;
        var liste = IkServis.Zimmetler(0, teslimde, sorgu.Durum);
        string q = sorgu.Arama.Trim();
        // A blank search returns the list unchanged. Otherwise a row stays if its name, serial,
        // type or description matches case-insensitively.
        return q.Length == 0 ? liste : liste.Where(x =>
            x.PersonelAdi.Contains(q, StringComparison.CurrentCultureIgnoreCase)
            || x.SeriNo.Contains(q, StringComparison.CurrentCultureIgnoreCase)
            || x.ZimmetTuru.Contains(q, StringComparison.CurrentCultureIgnoreCase)
            || x.Aciklama.Contains(q, StringComparison.CurrentCultureIgnoreCase));
    }

    protected override object?[] SatirDegerleri(IkZimmet x) => new object?[]
    {
        x.PersonelAdi, x.SicilNo, x.DepartmanAdi, x.ZimmetTuru, x.Aciklama, x.SeriNo, x.Adet, x.Deger,
        IkUi.T(x.VerilisTarihi), IkUi.T(x.IadeTarihi),
        x.Teslimde ? (x.PersonelAyrildi ? "Teslimde — personel ayrıldı" : "Teslimde") : "İade edildi",
    };

    /// <summary>
    /// The "ayrıldı" test comes first because that label also starts with Teslimde. "Teslimde —
    /// personel ayrıldı" gets the danger colour, plain "Teslimde" gets amber, and "İade edildi"
    /// gets green.
    /// </summary>
    protected override Color? HucreRengi(string kolonAd, string metin)
        => kolonAd == "durum"
            ? (metin.Contains("ayrıldı") ? UiTema.Tehlike
                : metin.StartsWith("Teslimde") ? Color.FromArgb(217, 119, 6) : Color.FromArgb(22, 163, 74))
            : null;

    /// <summary>
    /// The total multiplies unit value by quantity, so rows of 1500 × 2 and 300 × 1 sum to 3300.
    /// </summary>
    protected override string? OzetMetni(IReadOnlyList<IkZimmet> kayitlar)
        => $"{kayitlar.Count} zimmet  ·  toplam değer {IkUi.N2(kayitlar.Sum(x => x.Deger * x.Adet))}";

    protected override IEnumerable<(string, Action<IkZimmet>)> EkIslemler => new[]
    {
        ("İade Al", new Action<IkZimmet>(z =>
        {
            if (!YetkiKontrol(EkranYetkisi.Duzelt, "Düzeltme")) return;
            // Returned items are rejected here, so the return dialog only opens for items still in
            // hand.
            if (!z.Teslimde) { Bilgi("Bu zimmet zaten iade edilmiş."); return; }
            using var f = new IkZimmetIadeForm(z);
            if (f.ShowDialog(this) == DialogResult.OK) Yenile();
        })),
    };

    protected override void YeniEkle()
    {
        // New records start with today as the handover date.
        using var f = new IkZimmetKartForm(new IkZimmet { VerilisTarihi = DateTime.Today });
        if (f.ShowDialog(this) == DialogResult.OK) Yenile();
    }

    protected override void Duzenle(IkZimmet x)
    {
        using var f = new IkZimmetKartForm(x);
        if (f.ShowDialog(this) == DialogResult.OK) Yenile();
    }

    protected override void SilKaydi(IkZimmet x)
    {
        // Records shown under the deleted status are not deleted again.
        if (SeciliDurum == KayitDurum.Silinen) { Bilgi("Bu kayıt zaten silinmiş."); return; }
        if (!Mesaj.Onay(this, $"“{x.ZimmetTuru} {x.SeriNo}” zimmet kaydı silinsin mi?")) return;
        IkServis.ZimmetSil(x);
        Yenile();
    }
}
