/*
 * Hosts the floor-plan editor: a row of department tab buttons across the top, the editable plan
 * panel filling the middle, and a bottom bar of action buttons. On load and on Yenile, departments
 * are fetched, the tabs are rebuilt, and the active department's tables, decorative objects and
 * open amounts are handed to the plan panel. Layout changes stay in the panel until Kaydet calls
 * its save method. Adding or deleting an object writes to the service at once and then reloads the
 * panel, so the form first asks whether to drop unsaved layout changes. Editing an object only
 * redraws, which keeps any unsaved positions.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using ElmeMex.Masaustu.Satis;

namespace ElmeMex.Masaustu.Forms;

/// <summary>
/// Salon Masa Planı Tasarımı: yerleşim tasarlamaya odaklanmış büyük ekran. Salon
/// sekmeleri, sürükle-bırak + döndür kontrolü (<see cref="RestoranMasaPlanPanel"/>), nesne
/// ekleme/düzenleme/silme ve Kaydet.
/// </summary>
public sealed class RestoranMasaPlaniForm : Form
{
    private readonly FlowLayoutPanel _salonSekme = new();
    private readonly RestoranMasaPlanPanel _plan = new() { Dock = DockStyle.Fill, Duzenlenebilir = true };
    private readonly Label _ipucu = new();

    /// <summary>
    /// Id of the selected department; 0 means none chosen yet. Yukle does not reset it, so Yenile
    /// keeps the same tab selected.
    /// </summary>
    private int _aktifDepId;
    private List<DepartmanTanim> _departmanlar = new();

    public RestoranMasaPlaniForm()
    {
        Text = "CyvoDor — Masa Planı Tasarım";
        Icon = UiTema.UygulamaSimgesi;
        BackColor = UiTema.Arkaplan;
        Font = new Font("Segoe UI", 10F);
        MinimumSize = new Size(1000, 640);
        KeyPreview = true;

        _salonSekme.Dock = DockStyle.Top;
        _salonSekme.Height = 52;
        _salonSekme.WrapContents = false;
        _salonSekme.FlowDirection = FlowDirection.LeftToRight;
        _salonSekme.BackColor = UiTema.Panel;
        _salonSekme.Padding = new Padding(6);

        _ipucu.Dock = DockStyle.Top;
        _ipucu.Height = 40;
        _ipucu.ForeColor = UiTema.MetinSoluk;
        _ipucu.Font = new Font("Segoe UI", 8.75F);
        _ipucu.Padding = new Padding(10, 6, 0, 0);
        _ipucu.Text = "Sürükleyerek yerleştirin (hizalanınca kırmızı çizgi + snap) · sağ/alt kenar veya köşeden tutup büyütün-küçültün (sandalyeler otomatik ayarlanır) · \"Döndür\" 90° çevirir · çift tık: masada şekil değiştir, nesnede metin/renk düzenle · \"Nesne Ekle\" ile bar/kolon/duvar gibi masa dışı şekiller ekleyin · \"Kaydet\"e basılana kadar kalıcılaşmaz.";

        _plan.NesneDuzenleIstendi += NesneDuzenle;

        // Later-added controls are docked first, so the title bar takes the top edge, then the
        // tabs, then the hint. The Fill plan, added first, gets whatever space is left.
        Controls.Add(_plan);
        Controls.Add(_ipucu);
        Controls.Add(_salonSekme);
        Controls.Add(AltBar());
        Controls.Add(UiTema.BaslikBar(this, "Masa Planı Tasarım"));
        Load += (_, _) => Yukle();
    }

    private Panel AltBar()
    {
        var row = new Panel { Dock = DockStyle.Bottom, Height = 56, BackColor = UiTema.Panel, Padding = new Padding(14, 10, 14, 10) };

        var kaydet = new PosButton { Text = "Kaydet", Dock = DockStyle.Right, Width = 120,
            Renk = UiTema.Basari, RenkAlt = UiTema.BasariKoyu, Font = new Font("Segoe UI", 10F, FontStyle.Bold) };
        kaydet.Click += (_, _) => KaydetTikla();

        var yenile = new PosButton { Text = "Yenile", Dock = DockStyle.Right, Width = 100, Margin = new Padding(0, 0, 8, 0),
            Renk = UiTema.GriButon, UstMetin = UiTema.GriButonMetin };
        yenile.Click += (_, _) => Yukle();

        var dondur = new PosButton { Text = "Döndür", Dock = DockStyle.Right, Width = 100, Margin = new Padding(0, 0, 8, 0),
            Renk = Color.FromArgb(8, 145, 178), RenkAlt = Color.FromArgb(14, 116, 144) };
        dondur.Click += (_, _) => DondurTikla();

        var sil = new PosButton { Text = "Nesne Sil", Dock = DockStyle.Right, Width = 110, Margin = new Padding(0, 0, 8, 0),
            Renk = UiTema.Tehlike, RenkAlt = UiTema.TehlikeKoyu };
        sil.Click += (_, _) => NesneSilTikla();

        var ekle = new PosButton { Text = "Nesne Ekle", Dock = DockStyle.Left, Width = 120,
            Renk = Color.FromArgb(147, 51, 234), RenkAlt = Color.FromArgb(126, 34, 206) };
        ekle.Click += (_, _) => NesneEkleTikla();

        // Later-added controls are docked first, so Nesne Sil sits at the far right and Döndür,
        // Yenile and Kaydet follow leftward; Nesne Ekle is alone on the left.
        row.Controls.Add(kaydet);
        row.Controls.Add(yenile);
        row.Controls.Add(dondur);
        row.Controls.Add(sil);
        row.Controls.Add(ekle);
        return row;
    }

    private void Yukle()
    {
        // Refetches departments on every call so the tabs match the current list, then replaces
        // the panel contents with freshly loaded data.
        _departmanlar = RestoranTanimServis.DepartmanlarSecim();
        SalonSekmeleriKur();
        OgeleriYukle();
    }

    private void SalonSekmeleriKur()
    {
        // Clearing first stops repeated reloads from adding duplicate tab buttons.
        _salonSekme.Controls.Clear();
        foreach (var dep in _departmanlar)
        {
            var btn = new PosButton
            {
                Text = dep.Adi,
                Size = new Size(130, 40),
                Margin = new Padding(4),
                Yaricap = 8,
                Renk = UiTema.GriButon,
                UstMetin = UiTema.GriButonMetin,
                Font = new Font("Segoe UI", 9.5F, FontStyle.Bold),
                Tag = dep.Id
            };
            // Each iteration gets its own dep variable, so every button selects its own
            // department. Switching tabs reloads the panel from the service.
            btn.Click += (_, _) => { _aktifDepId = dep.Id; SalonSekmeVurgula(); OgeleriYukle(); };
            _salonSekme.Controls.Add(btn);
        }
        // Picks the first department only when none is selected; for ids 3 and 7 the active id
        // becomes 3. With no departments it stays 0, and no tab is highlighted.
        if (_aktifDepId == 0 && _departmanlar.Count > 0) _aktifDepId = _departmanlar[0].Id;
        SalonSekmeVurgula();
    }

    private void SalonSekmeVurgula()
    {
        // The foreach casts every child to PosButton. The Tag holds the department id as a boxed
        // int, which the pattern match compares with the active id.
        foreach (PosButton btn in _salonSekme.Controls)
        {
            bool aktif = btn.Tag is int id && id == _aktifDepId;
            btn.Renk = aktif ? UiTema.Vurgu : UiTema.GriButon;
            btn.RenkAlt = aktif ? UiTema.VurguKoyu : null;
            btn.UstMetin = aktif ? Color.White : UiTema.GriButonMetin;
        }
    }

    private void OgeleriYukle()
    {
        // Only active tables are fetched, and they are filtered to the current department on the
        // client side.
        var masalar = RestoranTanimServis.Masalar(Common.KayitDurum.Aktif)
            .Where(m => m.DepartmanId == _aktifDepId).ToList();

        List<RestoranPlanNesne> nesneler;
        // If objects fail to load, the error is shown and the tables are still placed, using an
        // empty object list.
        try { nesneler = RestoranPlanNesneServis.Listele(_aktifDepId); }
        catch (Exception ex)
        {
            Mesaj.Hata(this, "Dekoratif nesneler alınamadı:\n" + ex.Message);
            nesneler = new List<RestoranPlanNesne>();
        }

        Dictionary<int, decimal>? acikTutarlar = null;
        // A failure here is ignored on purpose, and null is passed to Ayarla in place of the
        // amounts.
        try { acikTutarlar = AdisyonServis.AcikTutarlar(_aktifDepId); } catch { }

        _plan.Ayarla(masalar, nesneler, acikTutarlar);
    }

    private void KaydetTikla()
    {
        int n;
        // The panel returns how many items it wrote; 0 gives the "no changes" message. An
        // exception shows its message and stops before any success message.
        try { n = _plan.Kaydet(); }
        catch (Exception e) { Mesaj.Hata(this, e.Message); return; }
        Mesaj.Bilgi(this, n > 0 ? $"{n} öge kaydedildi." : "Değişiklik yok.");
    }

    private void DondurTikla()
    {
        // A false return means nothing was selected, so the user is asked to select something
        // first.
        if (!_plan.SeciliyiDondur())
            Mesaj.Uyari(this, "Önce döndürülecek bir masa/nesne seçin.");
    }

    /// <summary>Nesne ekleme/silme ekranı yeniden yükler (OgeleriYukle); bu, kaydedilmemiş
    /// sürükle-bırak yerleştirmelerini siler — devam etmeden önce onay al.</summary>
    private bool ReloadOncesiOnayAl()
    {
        if (!_plan.DegisiklikVarMi) return true;
        return Mesaj.Onay(this,
            "Kaydedilmemiş yerleşim değişiklikleri var — bu işlem ekranı yeniden yükleyecek ve onlar KAYBOLACAK.\n" +
            "Önce \"Kaydet\"e basmanızı öneririz. Yine de devam edilsin mi?");
    }

    private void NesneEkleTikla()
    {
        // Zero or a negative id means no department is active, so there is nowhere to attach the
        // object.
        if (_aktifDepId <= 0)
        {
            Mesaj.Uyari(this, "Önce bir salon seçin.");
            return;
        }
        if (!ReloadOncesiOnayAl()) return;

        // A null result means the dialog was cancelled. A new object starts with empty text, shape
        // 0 and color 0.
        var sonuc = RestoranPlanNesneDialog.Sor(this, "Nesne Ekle", "", 0, 0);
        if (sonuc == null) return;
        try { RestoranPlanNesneServis.Ekle(_aktifDepId, sonuc.Value.Metin, sonuc.Value.Sekil, sonuc.Value.Renk); }
        catch (Exception ex) { Mesaj.Hata(this, ex.Message); return; }
        OgeleriYukle();
    }

    private void NesneSilTikla()
    {
        var nesne = _plan.SeciliNesne;
        if (nesne == null)
        {
            Mesaj.Uyari(this, "Önce silinecek bir nesne (masa değil) seçin.");
            return;
        }
        // The delete confirmation comes first, then the unsaved-changes confirmation; refusing
        // either one stops before the service call.
        if (!Mesaj.Onay(this, $"“{nesne.Metin}” nesnesi silinsin mi?")) return;
        if (!ReloadOncesiOnayAl()) return;
        try { RestoranPlanNesneServis.Sil(nesne.Id, nesne.Metin); }
        catch (Exception ex) { Mesaj.Hata(this, ex.Message); return; }
        OgeleriYukle();
    }

    private void NesneDuzenle(RestoranPlanNesne nesne)
    {
        var sonuc = RestoranPlanNesneDialog.Sor(this, "Nesne Düzenle", nesne.Metin, nesne.Sekil, nesne.Renk);
        if (sonuc == null) return;
        // The local object changes only after the service call succeeds, so a failure leaves the
        // panel as it was. Redrawing rather than reloading keeps unsaved positions.
        try { RestoranPlanNesneServis.MetinRenkGuncelle(nesne.Id, sonuc.Value.Metin, sonuc.Value.Sekil, sonuc.Value.Renk); }
        catch (Exception ex) { Mesaj.Hata(this, ex.Message); return; }
        nesne.Metin = sonuc.Value.Metin;
        nesne.Sekil = sonuc.Value.Sekil;
        nesne.Renk = sonuc.Value.Renk;
        _plan.YenidenCiz();
    }

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // Escape closes the form and marks the key as handled; other keys go on to the default
        // processing.
        if (keyData == Keys.Escape) { Close(); return true; }
        return base.ProcessCmdKey(ref msg, keyData);
    }
}
