/*
 * Builds the main window: a left panel with a module/screen tree, a Servis button and an exit
 * button, and a tab shell on the right where every screen opens. MenuKur fills the tree from the
 * module catalogue. It keeps only modules the firm has enabled and the permission map allows,
 * followed by Genel Tanımlar. Each leaf carries its Ekran record in Tag. Clicking a leaf or
 * pressing Enter on it goes through Ac, which builds the form inside a permission scope for that
 * screen. Closing the window writes a logout entry and then ends the session.
 */
using ElmeMex.Masaustu.Auth;
using ElmeMex.Masaustu.Common;
using ElmeMex.Masaustu.Data;
using ElmeMex.Masaustu.Satis;

namespace ElmeMex.Masaustu.Forms;

/// <summary>
/// Ana pencere: solda firmanın etkin ve kullanıcının yetkili olduğu modüllerin menüsü (EkranYetkiHaritasi),
/// sağda ekranların sekmelerde açıldığı SekmeKabuk.
/// </summary>
public sealed partial class AnaForm : Form
{
    /// <summary>
    /// Module appended after the catalogue modules; its screens skip the EkranIdBul check in
    /// MenuKur and need only pass the Yetkili check.
    /// </summary>
    public const string GenelTanimlar = "Genel Tanımlar";

    private readonly SekmeKabuk _sekme = new();
    private readonly TreeView _menu = new();

    /// <summary>Menü formlarına (RaporlarForm, ServisForm…) verilen sekme açma geri çağrısı.</summary>
    public Action<string, string, Func<Form>> SekmeAc => _sekme.Ac;

    public AnaForm()
    {
        var k = Oturum.Kullanici;
        // Firm code and user name are added only when a session user exists; the start tab's label
        // reuses this Text, so it must be set first.
        Text = "CyvoDor " + Surum.No + (k is null ? "" : " — " + k.FirmaKodu + " / " + k.AdSoyad);
        Icon = UiTema.UygulamaSimgesi;
        WindowState = FormWindowState.Maximized;
        MinimumSize = new Size(1024, 640);
        BackColor = UiTema.Arkaplan;
        KeyPreview = true;

        _menu.Dock = DockStyle.Fill;
        _menu.BorderStyle = BorderStyle.None;
        _menu.BackColor = UiTema.Marka;
        _menu.ForeColor = Color.White;
        _menu.Font = new Font("Segoe UI", 10f);
        _menu.ItemHeight = 28;
        _menu.ShowLines = false;
        _menu.FullRowSelect = true;
        _menu.HideSelection = false;
        // Only leaf nodes carry an Ekran in Tag, so clicking a module header node opens nothing.
        _menu.NodeMouseClick += (_, e) => { if (e.Node.Tag is Ekran ekran) Ac(ekran); };
        _menu.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter && _menu.SelectedNode?.Tag is Ekran ekran) Ac(ekran); };

        var sol = new Panel { Dock = DockStyle.Left, Width = 260, BackColor = UiTema.Marka };
        var ust = new Label
        {
            Dock = DockStyle.Top, Height = 48, Text = "  " + (k?.FirmaKodu ?? "CyvoDor"), ForeColor = Color.White,
            Font = new Font("Segoe UI", 12f, FontStyle.Bold), TextAlign = ContentAlignment.MiddleLeft, BackColor = UiTema.MarkaKoyu
        };
        var cikis = new Button { Dock = DockStyle.Bottom, Height = 36, Text = "Çıkış", FlatStyle = FlatStyle.Flat, ForeColor = Color.White, BackColor = UiTema.MarkaKoyu };
        cikis.Click += (_, _) => Close();
        // Servis araçları (bakım, aktarım, yedekleme, sürüm) menü haritasında değil: ayrı düğmeyle açılır.
        var servis = new Button { Dock = DockStyle.Bottom, Height = 36, Text = "Servis", FlatStyle = FlatStyle.Flat, ForeColor = Color.White, BackColor = UiTema.MarkaKoyu };
        // SekmeAc is handed to ServisForm so the service screen can open its own tabs in the same
        // shell.
        servis.Click += (_, _) => _sekme.Ac("Servis", "Servis", () => new ServisForm(SekmeAc));
        // Later-added docked controls are laid out first: the exit button takes the very bottom,
        // Servis sits above it, the firm label goes on top and the tree fills what remains.
        sol.Controls.Add(_menu);
        sol.Controls.Add(ust);
        sol.Controls.Add(servis);
        sol.Controls.Add(cikis);

        // Sabit başlangıç sekmesi (SekmeKabuk kapanan sekmeden sonra ona döner).
        _sekme.SabitSayfa("Başlangıç", new Label { Text = Text, TextAlign = ContentAlignment.MiddleCenter, ForeColor = UiTema.Metin, Font = new Font("Segoe UI", 16f, FontStyle.Bold) });
        Controls.Add(_sekme);
        // Added after the tab shell so the left panel is laid out before it.
        Controls.Add(sol);
        MenuKur();
    }

    /// <summary>Menü: katalog sırasıyla firmada etkin ve yetkili modüller, ardından Genel Tanımlar.</summary>
    private void MenuKur()
    {
        _menu.BeginUpdate();
        _menu.Nodes.Clear();
        HashSet<int> etkin;
        // If the enabled-module query throws, the set stays empty and only Genel Tanımlar can
        // still appear.
        try { etkin = KullaniciServis.AktifFirmaModulleri(); }
        catch { etkin = new(); }
        // Keeps catalogue order; modules the firm has not enabled are dropped here.
        var moduller = AnaModulKatalogu.Moduller.Where(m => etkin.Contains(m.Id)).Select(m => m.Ad).ToList();
        moduller.Add(GenelTanimlar);
        foreach (var modul in moduller)
        {
            if (!EkranYetkiHaritasi.ModulYetkili(modul)) continue;
            // A screen is listed when the permission map knows an id for it (Genel Tanımlar
            // excepted) and the user holds permission for it.
            var ogeler = Ekranlar.Where(e => e.Modul == modul
                    && (modul == GenelTanimlar || EkranYetkiHaritasi.EkranIdBul(modul, e.Ad, out _))
                    && EkranYetkiHaritasi.Yetkili(modul, e.Ad)).ToList();
            // Modules left with no permitted screens get no node at all.
            if (ogeler.Count == 0) continue;
            var dugum = new TreeNode(modul) { NodeFont = new Font("Segoe UI", 10.5f, FontStyle.Bold) };
            foreach (var e in ogeler) dugum.Nodes.Add(new TreeNode(e.Ad) { Tag = e });
            _menu.Nodes.Add(dugum);
        }
        // Only the first module is expanded initially.
        if (_menu.Nodes.Count > 0) _menu.Nodes[0].Expand();
        _menu.EndUpdate();
    }

    /// <summary>Menüdeki modül ve ekran adları (testler ve ekran görüntüsü için).</summary>
    public IEnumerable<(string Modul, string Ad)> MenuOgeleri()
    {
        // Reads the tree as built, so the pairs reflect the firm and permission filtering of
        // MenuKur.
        foreach (TreeNode m in _menu.Nodes)
            foreach (TreeNode o in m.Nodes) yield return (m.Text, o.Text);
    }

    /// <summary>Menüdeki bir ekranı açar; yoksa false.</summary>
    public bool Ac(string modul, string ad)
    {
        var e = Ekranlar.FirstOrDefault(x => x.Modul == modul && x.Ad == ad);
        // A screen that exists in Ekranlar but was filtered out of the menu also returns false.
        if (e is null || !MenuOgeleri().Contains((modul, ad))) return false;
        Ac(e);
        return true;
    }

    /// <summary>Açık sekmedeki form (testler için).</summary>
    public Form? AktifEkran => _sekme.SelectedTab?.Controls.OfType<Form>().FirstOrDefault();

    /// <summary>
    /// Ekranı, BaseListForm'un kurulurken okuduğu yetki kapsamı içinde üretip sekmede açar.
    /// </summary>
    private void Ac(Ekran e) =>
        _sekme.Ac(e.Modul + "|" + e.Ad, e.Ad, () =>
        {
            // The scope is disposed as soon as Uret returns, so the bits apply only while the form
            // is being constructed; the tab key joins module and name so equal screen names under
            // different modules stay distinct.
            using (EkranYetkiBaglami.Kur(EkranYetkiHaritasi.Bitler(e.Modul, e.Ad)))
                return e.Uret(this);
        });

    protected override bool ProcessCmdKey(ref System.Windows.Forms.Message msg, Keys keyData)
    {
        // Returning true consumes Ctrl+W and Ctrl+F4 so they go no further than closing the active
        // tab.
        if (keyData is (Keys.Control | Keys.W) or (Keys.Control | Keys.F4)) { _sekme.AktifSekmeyiKapat(); return true; }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        BaslangicIsleri();
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        // Oturum kapanışı: erişim kaydı beklenerek yazılır, ardından oturum temizlenir.
        try { LogServis.ErisimYaz(0, "Logout", senkron: true); } catch { }
        // The session ends even when the log write threw, since that exception is swallowed.
        Oturum.Bitir();
        base.OnFormClosed(e);
    }

    /// <summary>Uzak yardım: bu kurulumda uzak destek aracı yoktur; durum geri çağrıyla bildirilir.</summary>
    public static Task UzakYardimAc(IWin32Window sahip, Action<string> durum)
    {
        // The status callback runs before the information box is shown.
        durum("Uzak yardım…");
        Mesaj.Bilgi(sahip, "Uzak yardım aracı bu kurulumda bulunmuyor. Lütfen destek hattını arayın.", "Uzak Yardım");
        // All work is synchronous, so an already completed task is returned.
        return Task.CompletedTask;
    }

    /// <summary>
    /// Uret receives the main form, so a screen can reach SekmeAc and open further tabs.
    /// </summary>
    private sealed record Ekran(string Modul, string Ad, Func<AnaForm, Form> Uret);
}
