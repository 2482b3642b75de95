/*
 * Shows 13 definition lists as tabs inside one window. CipBar builds one button per string key. Ac
 * creates the list form for a key on first use and embeds it as a child. It then shows only that
 * form and recolors the buttons to mark the active one. Created forms are cached in _acik and
 * reused on later clicks. Closing any embedded form closes the whole window, and _kapaniyor keeps
 * that from happening again while the window is already shutting down.
 */
namespace ElmeMex.Masaustu.Forms;

/// <summary>
/// Tanımlar — üstte yatay sekme butonları, içerikte sadece aktif sekmeye ait liste formu gösterilir.
/// Formlar ilk açılışta oluşturulur ve sonra yeniden kullanılır.
/// </summary>
public sealed class TanimlarForm : Form
{
    private readonly Panel _icerik = new() { Dock = DockStyle.Fill, BackColor = UiTema.Arkaplan };
    /// <summary>
    /// Embedded forms by tab key, created lazily and kept for reuse.
    /// </summary>
    private readonly Dictionary<string, Form> _acik = new();
    private readonly Dictionary<string, PosButton> _cipler = new();
    private string _aktif = "";
    private bool _kapaniyor;

    public TanimlarForm()
    {
        Text = "CyvoDor — Tanımlar";
        BackColor = UiTema.Arkaplan;
        Font = new Font("Segoe UI", 10F);
        Size = new Size(1100, 700);
        // The fill panel is added before the top bar. WinForms docks the earliest added control
        // last, so the panel fills only the space left below the bar.
        Controls.Add(_icerik);
        Controls.Add(CipBar());
        // The stock group tab opens first, once the window loads.
        Load += (_, _) => Ac("grup");
        // This is set before the embedded forms close during shutdown, so their FormClosed
        // handlers do not call Close again.
        FormClosing += (_, _) => _kapaniyor = true;
    }

    /// <summary>13 grup için yatay sekme butonları; aktif olan <c>UiTema.Marka</c>, pasifler <c>UiTema.GriButon</c>.</summary>
    private Panel CipBar()
    {
        var bar = new Panel
        {
            Dock = DockStyle.Top,
            Height = 56,
            BackColor = UiTema.Panel,
            Padding = new Padding(12, 10, 12, 10),
        };
        var akis = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            WrapContents = false,
            BackColor = UiTema.Panel,
        };

        // Each button starts inactive and is registered under its key, which both Ac and the
        // recoloring loop use.
        void Sekme(string anahtar, string ad, int w)
        {
            var b = new PosButton
            {
                Text = ad,
                Renk = UiTema.GriButon,
                UstMetin = UiTema.Metin,
                Size = new Size(w, 36),
                Margin = new Padding(0, 0, 8, 0),
                Font = new Font("Segoe UI", 10F, FontStyle.Bold),
            };
            b.Click += (_, _) => Ac(anahtar);
            _cipler[anahtar] = b;
            akis.Controls.Add(b);
        }

        Sekme("grup", "Stok Grupları", 150);
        Sekme("okc", "Yazarkasa Kısımları", 180);
        Sekme("birim", "Birimler", 120);
        Sekme("renk", "Renkler", 110);
        Sekme("beden", "Bedenler", 110);
        Sekme("depo", "Depolar", 120);
        Sekme("sube", "Şube Tanımları", 150);
        Sekme("sayac", "Sayaçlar", 120);
        Sekme("kdvmuaf", "KDV Muafiyet/Tevkifat", 190);
        Sekme("muhgrup", "Muhasebe Grupları", 170);
        Sekme("cariurun", "Cari Ürün Eşleştirme", 190);
        Sekme("bankaekstresablon", "Banka Ekstre Şablonları", 200);
        Sekme("teklifsart", "Teklif Şartları", 160);

        bar.Controls.Add(akis);
        return bar;
    }

    /// <summary>Aktif sekmeye gereken form henüz oluşturulmadıysa oluşturup içeriğe gömer (TopLevel=false);
    /// sadece aktif sekmenin formu <c>Visible</c>.</summary>
    private void Ac(string anahtar)
    {
        if (!_acik.TryGetValue(anahtar, out var form))
        {
            // Any key not listed, including "grup", yields the stock group list.
            form = anahtar switch
            {
                "okc" => new OkcKisimListForm(),
                "birim" => new BirimListForm(),
                "renk" => new RenkListForm(),
                "beden" => new BedenListForm(),
                "depo" => new DepoListForm(),
                "sube" => new SubeListForm(),
                "sayac" => new SayacListForm(),
                "kdvmuaf" => new KdvMuafListForm(),
                "muhgrup" => new MuhGrupListForm(),
                "cariurun" => new CariUrunEslesmeListForm(0, null),
                "bankaekstresablon" => new BankaEkstreSablonListForm(),
                "teklifsart" => new TeklifSartTanimListForm(),
                _ => new StokGrupListForm(),
            };
            // A Form must have TopLevel off before it can be added to another control.
            form.TopLevel = false;
            form.FormBorderStyle = FormBorderStyle.None;
            // Clearing the minimum size lets the docked form shrink with the window.
            form.MinimumSize = Size.Empty;
            form.Dock = DockStyle.Fill;
            // A child list form closing on its own ends the whole window, unless the window is
            // already closing.
            form.FormClosed += (_, _) => { if (!_kapaniyor) Close(); }; // gömülü form kapanınca Tanımlar da kapanır
            _icerik.Controls.Add(form);
            _acik[anahtar] = form;
        }
        // Only the selected form is visible; the others stay alive but hidden.
        foreach (var (k, f) in _acik) f.Visible = k == anahtar;
        _aktif = anahtar;
        foreach (var (k, b) in _cipler)
        {
            b.Renk = k == anahtar ? UiTema.Marka : UiTema.GriButon;
            // Inactive buttons get no second color.
            b.RenkAlt = k == anahtar ? UiTema.MarkaKoyu : null;
            b.UstMetin = k == anahtar ? Color.White : UiTema.Metin;
            // The button is repainted so the color change shows right away.
            b.Invalidate();
        }
    }
}
