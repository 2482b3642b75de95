/*
 * Lists service intake forms on a generic list screen. A top bar holds a date range, a Listele
 * button and a strip of colored status tabs, and the grid below shows one row per form. Every
 * refresh goes through Getir, which does several things in turn: it reloads the active statuses,
 * their colors and the per-status counts for the date range; it queues a rebuild of the tab strip
 * on the UI thread; it then fetches forms for the date range, the selected tab and the record
 * state, and filters them by the search text. The fields _t1, _t2 and _durumFiltre are shared by
 * the filter bar, the tabs and Getir, so a change to them shows only on the next Yenile. The extra
 * buttons change status, cut an invoice, or approve and unapprove the selected forms, and each
 * reloads the list when it succeeds.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using ElmeMex.Masaustu.Auth;
using ElmeMex.Masaustu.Common;
using ElmeMex.Masaustu.TeknikServis;

namespace ElmeMex.Masaustu.Forms;

/// <summary>
/// Servis Kabul Formları listesi. En üstte tarih aralığı filtresi ve renkli durum
/// sekme şeridi (Tümü | durumlar, kayıt sayılarıyla) var, altında ızgara yer alır.
/// Ek işler şunlardır: durum değiştirme, fatura kesme, onaylama ve onay kaldırma.
/// </summary>
public sealed class ServisFormListForm : BaseListForm<ServisFormKayit>
{
    /// <summary>
    /// The default range runs from one month ago to today, and the pickers write back only the date
    /// part.
    /// </summary>
    private DateTime _t1 = DateTime.Today.AddMonths(-1), _t2 = DateTime.Today;
    /// <summary>
    /// Holds the status id of the selected tab and is passed to Formlar unchanged.
    /// </summary>
    private int _durumFiltre;                       // 0 = Tümü
    private List<ServisDurum> _durumlar = new();
    /// <summary>
    /// Created once and kept; DurumSeridiKur clears and refills its buttons on every refresh.
    /// </summary>
    private readonly FlowLayoutPanel _durumSerit = new()
    {
        Dock = DockStyle.Fill, BackColor = UiTema.Panel, Padding = new Padding(8, 0, 8, 0), WrapContents = false, AutoScroll = true,
    };
    /// <summary>
    /// Maps a status name to its color, keyed by name because the grid cell holds only the status
    /// name text.
    /// </summary>
    private Dictionary<string, Color> _durumRenk = new();
    /// <summary>
    /// Maps a status id to its form count within the date range; it is empty when the count query
    /// throws, so every tab then shows 0.
    /// </summary>
    private Dictionary<int, int> _sayilar = new();

    protected override string EkranBaslik => "Servis Kabul Formları";
    protected override string AramaIpucu => "Form no, müşteri, telefon, marka/model, seri no, plaka ara…";
    protected override bool EkleVar => true;
    protected override bool DuzeltVar => true;
    protected override bool SilVar => true;
    protected override bool CogaltVar => true;
    protected override string LogKaynak => "SERVISFORM";
    protected override int LogKayitId(ServisFormKayit f) => f.Id;
    protected override (string, string)? GeriAlHedef => ("SERVISFORM", "SERVISFORMID");

    /// <summary>Seçili kayıtlar için ek işler: durum değiştir, fatura kes, onayla / kaldır.</summary>
    protected override IEnumerable<(string, Action<PosButton>)>? EkButonlar => new (string, Action<PosButton>)[]
    {
        ("Durum Değiştir", b => DurumMenusu(b)),
        ("Fatura Kes", _ => FaturaKes()),
        ("Onayla / Kaldır", b => OnayMenusu(b)),
    };

    /// <summary>
    /// Builds a 92-pixel panel with a 46-pixel top-docked date row, and the status strip fills the
    /// rest. Changing a picker only updates _t1 or _t2; nothing reloads until Listele or a tab is
    /// clicked.
    /// </summary>
    protected override System.Windows.Forms.Control? UstFiltreBar()
    {
        Label Et(string t) => new()
        {
            Text = t, AutoSize = true, ForeColor = UiTema.Metin,
            Font = new Font("Segoe UI", 9.5f, FontStyle.Bold), Margin = new Padding(8, 10, 4, 0),
        };
        DateTimePicker Pk(DateTime v) => new()
        {
            Format = DateTimePickerFormat.Short, Value = v, Width = 120,
            Font = new Font("Segoe UI", 10f), Margin = new Padding(0, 5, 0, 0),
        };
        var panel = new Panel { Dock = DockStyle.Top, Height = 92, BackColor = UiTema.Panel };
        var r = new FlowLayoutPanel
        {
            Dock = DockStyle.Top, Height = 46, BackColor = UiTema.Panel, Padding = new Padding(8, 6, 8, 2),
            WrapContents = false,
        };
        var d1 = Pk(_t1); d1.ValueChanged += (_, _) => _t1 = d1.Value.Date;
        var d2 = Pk(_t2); d2.ValueChanged += (_, _) => _t2 = d2.Value.Date;
        var gb = new PosButton
        {
            Text = "Listele", Renk = Color.FromArgb(37, 99, 235), RenkAlt = Color.FromArgb(29, 78, 216),
            Size = new Size(96, 34), Margin = new Padding(10, 2, 0, 2),
        };
        gb.Click += (_, _) => Yenile();
        r.Controls.Add(Et("Tarih:"));
        r.Controls.Add(d1);
        r.Controls.Add(Et("—"));
        r.Controls.Add(d2);
        r.Controls.Add(gb);

        panel.Controls.Add(_durumSerit); // durum sekme şeridi
        panel.Controls.Add(r);
        return panel;
    }

    /// <summary>
    /// Rebuilds the tabs from _durumlar and _sayilar. The selected tab uses the full status color
    /// with white text, and the others use the color mixed 55% toward white with darkened text. A
    /// click stores the tab's id and reloads, and that reload rebuilds the strip, so the highlight
    /// moves to the clicked tab.
    /// </summary>
    private void DurumSeridiKur()
    {
        (string Ad, int Sayi) Sekme(string ad, int id) => (ad, _sayilar.GetValueOrDefault(id, 0));
        PosButton Cip(string metin, Color renk, int id)
        {
            bool acik = _durumFiltre == id;
            var b = new PosButton { Text = metin };
            b.Renk = acik ? renk : UiTema.Karistir(renk, Color.White, 0.55f);
            b.RenkAlt = acik ? UiTema.Koyult(renk, 30) : null;
            b.UstMetin = acik ? Color.White : UiTema.Koyult(renk, 70);
            b.Size = new Size(150, 34);
            b.Yaricap = 8; // hap şeklinde sekmeler
            b.Font = new Font("Segoe UI", 9f, FontStyle.Bold);
            b.Margin = new Padding(0, 2, 6, 2);
            b.Click += (_, _) => { _durumFiltre = id; Yenile(); };
            return b;
        }

        // The Tümü total sums every count returned, not only the counts of the tabs shown.
        var say = _sayilar;
        // Layout is suspended while buttons are cleared and added, so the strip lays out once.
        _durumSerit.SuspendLayout();
        UiTema.KontrolleriTemizle(_durumSerit.Controls);
        _durumSerit.Controls.Add(Cip($"Tümü ({say.Values.Sum()})", Color.FromArgb(71, 85, 105), 0));
        foreach (var d in _durumlar)
        {
            var (ad, n) = Sekme(d.Adi, d.Id);
            // A status whose color code cannot be resolved gets a neutral slate gray.
            _durumSerit.Controls.Add(Cip($"{ad} ({n})", TeknikServisServis.RenkCoz(d.RenkKodu) ?? Color.FromArgb(100, 116, 139), d.Id));
        }
        _durumSerit.ResumeLayout();
    }

    /// <summary>
    /// The keys "durum", "onay" and "fatura" are what HucreRengi switches on, and SatirDegerleri
    /// returns its fourteen values in this same column order.
    /// </summary>
    protected override void KolonlariKur()
    {
        Kol("tarih", "Tarih", agirlik: 8, hiz: DataGridViewContentAlignment.MiddleCenter);
        Kol("no", "Form No", agirlik: 6, hiz: DataGridViewContentAlignment.MiddleCenter);
        Kol("durum", "Servis Durumu", agirlik: 11);
        Kol("onay", "Onay", agirlik: 6, hiz: DataGridViewContentAlignment.MiddleCenter);
        Kol("unvan", "Müşteri", agirlik: 18);
        Kol("tel", "Cep Tel", agirlik: 9);
        Kol("cihaz", "Marka / Model", agirlik: 14);
        Kol("seri", "Seri No / Plaka", agirlik: 10);
        Kol("ariza", "Müşteri Talebi", agirlik: 18);
        Kol("gorevli", "Teknisyen", agirlik: 9);
        Kol("plan", "Planlama", agirlik: 8, hiz: DataGridViewContentAlignment.MiddleCenter);
        Kol("net", "Net Toplam", agirlik: 9, hiz: DataGridViewContentAlignment.MiddleRight, fmt: "N2");
        Kol("fatura", "Fatura", agirlik: 8);
        Kol("ekleyen", "Ekleyen", agirlik: 8);
    }

    protected override IEnumerable<ServisFormKayit> Getir(GridSorgu sorgu)
    {
        // Statuses and colors are reloaded on every refresh, so edits to them show without
        // reopening the screen. Grouping by name keeps duplicate names from throwing in
        // ToDictionary; the first status with that name supplies the color.
        _durumlar = TeknikServisServis.Durumlar(KayitDurum.Aktif);
        // Yalnız rengi çözülebilen durumlar hücre renklendirmesine girer.
        _durumRenk = _durumlar.Where(d => TeknikServisServis.RenkCoz(d.RenkKodu) != null)
            .GroupBy(d => d.Adi).ToDictionary(g => g.Key, g => TeknikServisServis.RenkCoz(g.First().RenkKodu)!.Value);
        // A failed count query is swallowed so the list still loads. The strip rebuild is posted
        // with BeginInvoke so it runs on the UI thread after this call, and it is skipped before
        // the window handle exists.
        try { _sayilar = TeknikServisServis.DurumSayilari(_t1, _t2); }
        catch { _sayilar = new(); }
        // Şeridi güncel sayılarla yeniden kur.
        if (IsHandleCreated) BeginInvoke(new Action(DurumSeridiKur));
        // sorgu.Durum is the record state, such as active or deleted, while _durumFiltre is the
        // service status.
        var liste = TeknikServisServis.Formlar(_t1, _t2, _durumFiltre, sorgu.Durum);
        // An empty or whitespace search returns the whole fetched list. Otherwise a form matches
        // if any field contains the text; for example, "ab12" matches serial "AB123". The phone
        // check is case-sensitive.
        var q = sorgu.Arama.Trim();
        if (q.Length == 0) return liste;
        return liste.Where(f => f.FormNo.Contains(q, StringComparison.OrdinalIgnoreCase)
            || f.Unvani.Contains(q, StringComparison.OrdinalIgnoreCase)
            || f.CepTel.Contains(q)
            || f.Marka.Contains(q, StringComparison.OrdinalIgnoreCase)
            || f.Model.Contains(q, StringComparison.OrdinalIgnoreCase)
            || f.SeriNo.Contains(q, StringComparison.OrdinalIgnoreCase)
            || f.PlakaNo.Contains(q, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The device column is trimmed, so a form with only a brand shows no trailing space. The
    /// serial falls back to the plate. The invoice column shows the number, or "ID:42" when only
    /// invoice id 42 exists, or blank. NetToplam stays numeric so the "N2" format applies.
    /// </summary>
    protected override object[] SatirDegerleri(ServisFormKayit f)
    {
        return
        [
            f.Tarih.ToString("dd.MM.yyyy"),
            f.FormNo,
            f.DurumAdi,
            f.Onayli ? "ONAYLI" : "",
            f.Unvani,
            f.CepTel,
            $"{f.Marka} {f.Model}".Trim(),
            f.SeriNo.Length > 0 ? f.SeriNo : f.PlakaNo,
            f.MusteriTalebi,
            f.GorevliAdi,
            f.PlanTarih?.ToString("dd.MM.yyyy") ?? "",
            f.NetToplam,
            f.FaturaNo.Length > 0 ? f.FaturaNo : (f.FatId > 0 ? $"ID:{f.FatId}" : ""),
            f.Ekleyen,
        ];
    }

    /// <summary>Servis durumu hücresi durumun rengiyle, onay kırmızıyla,
    /// fatura yeşille boyanır.</summary>
    protected override Color? HucreRengi(string kolonAd, string metin)
    {
        // The status color is darkened by 25. Approval and invoice cells are colored only when
        // non-empty, that is, when the form is approved or has an invoice number or id.
        switch (kolonAd)
        {
            case "durum" when _durumRenk.TryGetValue(metin, out var renk):
                return UiTema.Koyult(renk, 25);
            case "onay" when metin.Length > 0:
                return Color.FromArgb(220, 38, 38);
            case "fatura" when metin.Length > 0:
                return Color.FromArgb(22, 163, 74);
            default:
                return null;
        }
    }

    /// <summary>
    /// For example, three forms totalling 1250 give "3 servis formu · net 1,250.00" in the current
    /// culture.
    /// </summary>
    protected override string OzetMetni(IReadOnlyList<ServisFormKayit> k)
        => $"{k.Count} servis formu · net {k.Sum(f => f.NetToplam):N2}";

    protected override string DosyaAdi() => "ServisFormlari";

    /// <summary>
    /// The card's first argument is the form to edit and the second the form to copy from; zero in
    /// both opens a blank card.
    /// </summary>
    protected override void YeniEkle() => KartAc(new ServisFormKartForm(0, 0));

    protected override void Duzenle(ServisFormKayit f) => KartAc(new ServisFormKartForm(f.Id, 0));

    protected override void Cogalt(ServisFormKayit f) => KartAc(new ServisFormKartForm(0, f.Id));

    /// <summary>Modal kart açar; kayıt olduysa listeyi tazeler.</summary>
    private void KartAc(ServisFormKartForm f)
    {
        // The dialog is disposed after it closes, and Degisti is read before disposal.
        using (f)
        {
            f.ShowDialog(this);
            if (f.Degisti) Yenile();
        }
    }

    /// <summary>Formu siler. Faturası kesilmiş form silinemez.</summary>
    protected override void SilKaydi(ServisFormKayit f)
    {
        // Deletion stops in the deleted-records view, on an invoiced form, or when the user does
        // not answer Yes. The description passed looks like "No 12 \ name".
        if (SeciliDurum == KayitDurum.Silinen) { Bilgi("Bu form zaten silinmiş."); return; }
        if (f.FatId > 0) { Bilgi($"Form No {f.FormNo}: faturası kesilmiş form silinemez."); return; }
        if (Mesaj.Goster(this, $"Form No {f.FormNo} — {f.Unvani} silinsin mi?", "CyvoDor",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        try { TeknikServisServis.FormSil(f.Id, "No " + f.FormNo + " \\ " + f.Unvani); Yenile(); }
        catch (Exception ex) { Mesaj.Goster(this, ex.Message, "CyvoDor", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
    }

    /// <summary>Tek seçili formun servis formu çıktısını verir.</summary>
    protected override bool YazdirOzel()
    {
        // Returning false leaves printing to the base class unless exactly one form is selected.
        // The form is fetched again by id; if that returns null nothing prints, but true is still
        // returned.
        if (SeciliKayitlar.Count != 1) return false;
        var f = TeknikServisServis.FormGetir(SeciliKayitlar[0].Id);
        if (f != null) ServisFormYazdir.Yazdir(this, f);
        return true;
    }

    /// <summary>Seçili formların durumunu menüden seçilen durumla değiştirir.</summary>
    private void DurumMenusu(Control b)
    {
        // The selection is copied when the menu opens, so a later click acts on those forms even
        // if the grid selection changes.
        var secili = SeciliKayitlar.ToList();
        if (secili.Count == 0) { Bilgi("Önce bir ya da daha çok form seçin."); return; }
        var menu = new ContextMenuStrip { Font = new Font("Segoe UI", 10f) };
        foreach (var d in TeknikServisServis.Durumlar(KayitDurum.Aktif))
        {
            var it = menu.Items.Add(d.Adi);
            if (TeknikServisServis.RenkCoz(d.RenkKodu) is { } c) it.ForeColor = UiTema.Koyult(c, 25);
            int id = d.Id;
            it.Click += (_, _) =>
            {
                try
                {
                    // Forms are updated one at a time; if one throws, the earlier ones stay
                    // changed and the reload is skipped.
                    foreach (var f in secili) TeknikServisServis.DurumDegistir(f.Id, id);
                    Yenile();
                }
                catch (Exception ex) { Mesaj.Goster(this, ex.Message, "CyvoDor", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
            };
        }
        // The menu drops down just below the clicked button.
        menu.Show(b, new Point(0, b.Height));
    }

    /// <summary>Onaylama / onay kaldırma menüsü. Yalnız tam yetkili kullanıcıya açıktır.</summary>
    private void OnayMenusu(Control b)
    {
        // Permission is checked before the selection, so an unauthorized user never sees the
        // selection prompt.
        if (!Oturum.Yetki.TamYetki) { Bilgi("Servis formu onaylama yalnız tam yetkili kullanıcıya açıktır."); return; }
        var secili = SeciliKayitlar.ToList();
        if (secili.Count == 0) { Bilgi("Önce bir ya da daha çok form seçin."); return; }
        var menu = new ContextMenuStrip { Font = new Font("Segoe UI", 10f) };
        menu.Items.Add("Seçili Formları Onayla", null, (_, _) => Onayla(secili, true));
        menu.Items.Add("Seçili Formların Onayını Kaldır", null, (_, _) => Onayla(secili, false));
        menu.Show(b, new Point(0, b.Height));
    }

    private void Onayla(List<ServisFormKayit> secili, bool onay)
    {
        // The prompt shows the count, for example "3 servis formu onaylanacak", and all ids are
        // sent in one call.
        var msg = onay ? $"{secili.Count} servis formu onaylanacak (onaylı form değiştirilemez)." : $"{secili.Count} formun onayı kaldırılacak.";
        if (Mesaj.Goster(this, msg, "CyvoDor", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK) return;
        TeknikServisServis.OnayDegistir(secili.Select(f => f.Id), onay);
        Yenile();
    }

    /// <summary>Tek seçili formdan fatura oluşturur.</summary>
    private void FaturaKes()
    {
        // Only a single form can be invoiced, and the list reloads only when ServisFatura.Kes
        // returns true.
        if (SeciliKayitlar.Count != 1) { Bilgi("Fatura kesmek için tek bir form seçin."); return; }
        var f = TeknikServisServis.FormGetir(SeciliKayitlar[0].Id);
        if (f != null && ServisFatura.Kes(this, f)) Yenile();
    }

}
