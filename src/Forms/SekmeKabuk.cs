/*
 * Hosts forms inside tabs as borderless, docked child controls instead of separate windows,
 * alongside fixed pages that cannot be closed. Ac builds each form from a factory and keys its tab
 * case-insensitively, so reopening the same key only reselects the tab. Closing starts from the
 * drawn × box or from Ctrl+W/Ctrl+F4 and goes through Kapat. The form's FormClosed handler, or
 * Kapat as a fallback, removes the tab through SekmeKaldir. The Bilgi record in each page's Tag
 * decides whether a tab is closable, and both drawing and click hit-testing read it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace ElmeMex.Masaustu.Forms;

/// <summary>
/// Açık kayıt/fiş formlarını pencere yerine sekmelerde gösteren sekmeli panel; kapatılabilir her sekme
/// yanındaki “×” kutusuyla kapatılır.
/// </summary>
public sealed class SekmeKabuk : TabControl
{
    /// <summary>
    /// Holds only closable form tabs; fixed pages are never added, so keys like "Fis" and "FIS" map
    /// to one tab.
    /// </summary>
    private readonly Dictionary<string, TabPage> _acik = new(StringComparer.OrdinalIgnoreCase);

    public SekmeKabuk()
    {
        Dock = DockStyle.Fill;
        // Owner drawing makes OnDrawItem paint every tab, and the fixed size keeps each tab 196 px
        // wide, which the text and × layout assume.
        DrawMode = TabDrawMode.OwnerDrawFixed;
        SizeMode = TabSizeMode.Fixed;
        ItemSize = new Size(196, 34);
        Font = new Font("Segoe UI", 9.5F, FontStyle.Bold);
        Padding = new Point(6, 3);
    }

    /// <summary>Kapatılamaz sabit bir sekme ekler (Başlangıç sayfası gibi).</summary>
    public TabPage SabitSayfa(string baslik, Control icerik)
    {
        var sayfa = new TabPage(baslik) { BackColor = UiTema.Arkaplan, Tag = new Bilgi(null, baslik, false) };
        icerik.Dock = DockStyle.Fill;
        sayfa.Controls.Add(icerik);
        TabPages.Add(sayfa);
        return sayfa;
    }

    /// <summary>
    /// Formu sekme olarak açar; aynı anahtarla açık sekme varsa o seçilir. Form kapanınca sekmesi de kapanır.
    /// </summary>
    public void Ac(string anahtar, string baslik, Func<Form> uret)
    {
        // A duplicate key never calls the factory again.
        if (_acik.TryGetValue(anahtar, out var sayfa))
        {
            SelectedTab = sayfa;
            return;
        }
        Form form;
        // If the factory throws, the user sees an error message and no tab or map entry is
        // created.
        try { form = uret(); }
        catch (Exception ex)
        {
            Mesaj.Goster(FindForm(), "“" + baslik + "” açılamadı:\n" + ex.Message, "CyvoDor", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }
        form.WindowState = FormWindowState.Normal;
        // A Form must stop being top-level before it can be added to another control's Controls
        // collection.
        form.TopLevel = false;
        form.FormBorderStyle = FormBorderStyle.None;
        form.MinimumSize = Size.Empty;
        form.Dock = DockStyle.Fill;
        // Removes the tab however the form closes, including when the form closes itself.
        form.FormClosed += (_, _) => SekmeKaldir(anahtar);
        sayfa = new TabPage(baslik) { BackColor = UiTema.Arkaplan, Tag = new Bilgi(form, anahtar, true) };
        sayfa.Controls.Add(form);
        TabPages.Add(sayfa);
        _acik[anahtar] = sayfa;
        SelectedTab = sayfa;
        // Showing the form last lets it appear already docked in its selected tab.
        form.Visible = true;
    }

    /// <summary>Seçili sekmeyi kapatır (Ctrl+W / Ctrl+F4 için).</summary>
    public void AktifSekmeyiKapat()
    {
        if (SelectedTab is { } sayfa) Kapat(sayfa);
    }

    /// <summary>Seçili sekmedeki form (F2/F3/F9 vb. işlemlerin nereye yöneleceğini bilmek için).</summary>
    public Form? AktifForm => (SelectedTab?.Tag as Bilgi)?.Form;

    private void Kapat(TabPage p)
    {
        // Fixed pages have no form and are not closable, so they are ignored here.
        if (p.Tag is not Bilgi { Kapatilabilir: true, Form: { } form } b) return;
        var anahtar = b.Anahtar;
        form.Close();                // form kapanınca FormClosed → SekmeKaldir; kapatma bekletilirse sekme açık kalır
        // If a FormClosing handler cancels the close, the form stays visible and undisposed, so
        // the tab is kept.
        if (!form.IsDisposed && form.Visible) return;   // kapatma iptal edildi → form açık kaldı, sekme de kalsın
        if (_acik.ContainsKey(anahtar)) SekmeKaldir(anahtar);
    }

    private void SekmeKaldir(string anahtar)
    {
        // Both the FormClosed handler and Kapat can reach this, and the lookup makes a second call
        // do nothing.
        if (!_acik.TryGetValue(anahtar, out var sayfa)) return;
        _acik.Remove(anahtar);
        // Selects the first tab before the selected one is removed; for example, closing the
        // selected third of three tabs leaves index 0 selected.
        if (ReferenceEquals(SelectedTab, sayfa) && TabPages.Count > 1) SelectedIndex = 0;
        TabPages.Remove(sayfa);
        // Disposing the page also disposes the form it contains.
        sayfa.Dispose();
    }

    protected override void OnDrawItem(DrawItemEventArgs e)
    {
        if (e.Index < 0 || e.Index >= TabPages.Count) return;
        var g = e.Graphics;
        var sayfa = TabPages[e.Index];
        var r = GetTabRect(e.Index);
        var secili = e.Index == SelectedIndex;
        var kapatilabilir = sayfa.Tag is Bilgi { Kapatilabilir: true };

        using (var fir = new SolidBrush(secili ? UiTema.Panel : UiTema.GriButon)) g.FillRectangle(fir, r);
        if (secili)
        {
            using var vur = new Pen(UiTema.Vurgu, 3);   // seçili sekmenin üstüne ince vurgu şeridi
            g.DrawLine(vur, r.Left + 1, r.Top + 1, r.Right - 1, r.Top + 1);
        }
        // Text starts 12 px in and leaves room for the × box; on a 196 px tab that gives 162 px
        // when closable and 178 px when not.
        var yazi = new Rectangle(r.X + 12, r.Y, r.Width - (kapatilabilir ? 34 : 18), r.Height);
        TextRenderer.DrawText(g, sayfa.Text, Font, yazi, secili ? UiTema.Metin : UiTema.MetinSoluk,
            TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
        if (kapatilabilir)
        {
            var kapat = KapatAlan(r);
            using var kaf = new Font("Segoe UI", 10F, FontStyle.Bold);
            TextRenderer.DrawText(g, "×", kaf, kapat, secili ? UiTema.Tehlike : UiTema.MetinSoluk,
                TextFormatFlags.VerticalCenter | TextFormatFlags.HorizontalCenter);
        }
    }

    /// <summary>
    /// A 20×20 square whose right edge sits 6 px inside the tab; on a 34 px tab its top is 7 px
    /// down.
    /// </summary>
    private static Rectangle KapatAlan(Rectangle tabR) => new(tabR.Right - 26, tabR.Y + (tabR.Height - 20) / 2, 20, 20);

    protected override void OnMouseDown(MouseEventArgs e)
    {
        for (var i = 0; i < TabPages.Count; i++)
        {
            if (TabPages[i].Tag is Bilgi { Kapatilabilir: true })
            {
                var r = GetTabRect(i);
                // Returning before the base call keeps a click on × from also selecting that tab.
                if (KapatAlan(r).Contains(e.Location)) { Kapat(TabPages[i]); return; }   // sekme yerine “×”a tıklandı
            }
        }
        base.OnMouseDown(e);
    }

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // Ctrl+W / Ctrl+F4 seçili sekmeyi kapatır.
        if (keyData is (Keys.Control | Keys.W) or (Keys.Control | Keys.F4)) { AktifSekmeyiKapat(); return true; }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    private sealed record Bilgi(Form? Form, string Anahtar, bool Kapatilabilir);
}
