/*
 * Shows the add/edit form for an apartment record with its project, seller account, prices,
 * currency, rate and commission, and hands the filled record back through Sonuc. Yukle fills the
 * controls from the given record or from a fresh one. Govde lays out the fields and wires handlers
 * that refill the apartment list when the project changes and fill the commission amount and rate
 * from each other. Kaydet validates the selections and copies every field back.
 */
using System;
using System.Windows.Forms;
using ElmeMex.Masaustu.Emlak;

namespace ElmeMex.Masaustu.Forms;

/// <summary>Daire ekle/düzelt. Daire + gayrimenkul + fiyat ve komisyon bilgisi.</summary>
public sealed class EmlakDaireKartForm : BaseKartForm
{
    /// <summary>
    /// When null the form is in add mode; otherwise Kaydet writes into this same instance rather
    /// than a copy.
    /// </summary>
    private readonly EmlakDaire? _d;
    private readonly string _varsayilanDoviz;
    private readonly bool _komListeUstunden;
    /// <summary>
    /// Set while Yukle fills the combos, so the project handler does not clear the apartment list
    /// or overwrite the seller account that was just loaded.
    /// </summary>
    private bool _yukleniyor;

    /// <summary>
    /// Stays null until Kaydet succeeds.
    /// </summary>
    public EmlakDaire? Sonuc { get; private set; }
    protected override string EkranBaslik => _d != null ? "Daire Düzelt" : "Daire Ekle";

    private readonly ComboBox _proje = UretimUi.Combo(300);
    private readonly ComboBox _daire = UretimUi.Combo(300);
    private readonly EmlakHesapKutu _hesap = new(300);
    private readonly TextBox _acik = UretimUi.Kutu(300, false);
    private readonly TextBox _liste = UretimUi.Kutu(120, false);
    private readonly TextBox _reel = UretimUi.Kutu(120, false);
    private readonly ComboBox _dvz = EmlakUi.DovizCombo(90, EmlakServis.Dovizler());
    private readonly TextBox _kur = UretimUi.Kutu(90, false);
    private readonly TextBox _komOran = UretimUi.Kutu(70, false);
    private readonly TextBox _komTutar = UretimUi.Kutu(120, false);

    public EmlakDaireKartForm(EmlakDaire? d, string varsayilanDoviz, bool komListeUstunden)
    {
        _d = d;
        _varsayilanDoviz = varsayilanDoviz;
        _komListeUstunden = komListeUstunden;
        ClientSize = new System.Drawing.Size(500, 470);
    }

    protected override Control Govde()
    {
        // Row top for the i-th field, e.g. row 3 sits at 26 + 3*34 = 128.
        int Y(int i) => 26 + i * 34;
        var govde = new Panel { Dock = DockStyle.Fill, BackColor = UiTema.Panel };
        var g = EmlakUi.Grup("Gayrimenkul / Daire", 12, 8, 470, 340);
        EmlakUi.Alan(g, "Proje", 12, _proje, 150, Y(0));
        EmlakUi.Alan(g, "Daire", 12, _daire, 150, Y(1));
        EmlakUi.Alan(g, "Hesap (Satıcı / 340)", 12, _hesap, 150, Y(2));
        EmlakUi.Alan(g, "Açıklama", 12, _acik, 150, Y(3));
        EmlakUi.Alan(g, "Liste Fiyatı", 12, _liste, 150, Y(4));
        EmlakUi.Alan(g, "Satış Fiyatı", 12, _reel, 150, Y(5));
        EmlakUi.Alan(g, "Döviz", 12, _dvz, 150, Y(6));
        EmlakUi.Alan(g, "Kur", 260, _kur, 300, Y(6));
        EmlakUi.Alan(g, "Komisyon Oranı", 12, _komOran, 150, Y(7));
        EmlakUi.Alan(g, "Komisyon Tutarı", 12, _komTutar, 150, Y(8));
        govde.Controls.Add(g);

        // A new project reloads its apartments with nothing selected, and sets the seller account
        // only when the project defines one above zero.
        _proje.SelectedIndexChanged += (_, _) =>
        {
            if (_yukleniyor) return;
            int pid = EmlakUi.GrupId(_proje);
            EmlakUi.GrupDoldur(_daire, EmlakServis.Daireler(pid), 0);
            var pb = EmlakServis.ProjeBilgi(pid);
            if (pb != null && pb.Value.SaticiHesapId > 0)
                _hesap.Ata(pb.Value.SaticiHesapId, EmlakServis.HesapBilgi(pb.Value.SaticiHesapId)?.ToString() ?? "");
        };
        // When the rate is positive, the amount is the sale price minus the rate's complement of
        // the list price or the sale price. For example, sale 1000 and rate 3 without the list
        // setting give 1000 - 10*97 = 30; with list 1000 and sale 1100 they give 1100 - 970 = 130.
        _komOran.Leave += (_, _) =>
        {
            decimal o = EmlakUi.Sayi(_komOran), f = EmlakUi.Sayi(_reel), l = EmlakUi.Sayi(_liste);
            if (o > 0)
                _komTutar.Text = EmlakUi.SayiYaz(Math.Round(_komListeUstunden
                    ? f - l / 100m * (100m - o)
                    : f - f / 100m * (100m - o), 2));
        };
        // Fills the rate from the amount only when no rate is set and the sale price is positive,
        // e.g. 30 on 1000 gives 3, rounded to four decimals.
        _komTutar.Leave += (_, _) =>
        {
            decimal f = EmlakUi.Sayi(_reel);
            if (EmlakUi.Sayi(_komOran) <= 0 && f > 0)
                _komOran.Text = EmlakUi.SayiYaz(Math.Round(EmlakUi.Sayi(_komTutar) / f * 100m, 4));
        };
        return govde;
    }

    protected override void Yukle()
    {
        _yukleniyor = true;
        // A new record takes the default currency, or "EURO" when that is empty.
        var d = _d ?? new EmlakDaire { Doviz = _varsayilanDoviz.Length > 0 ? _varsayilanDoviz : "EURO" };
        EmlakUi.GrupDoldur(_proje, EmlakServis.Projeler(), d.ProjeId);
        EmlakUi.GrupDoldur(_daire, EmlakServis.Daireler(d.ProjeId), d.DaireId);
        _hesap.Ata(d.SaticiHesapId, d.SaticiHesapAdi);
        _acik.Text = d.Aciklama;
        _liste.Text = EmlakUi.SayiYaz(d.ListeFiyati);
        _reel.Text = EmlakUi.SayiYaz(d.ReelFiyati);
        _dvz.Text = d.Doviz;
        // A zero rate shows as blank, otherwise with up to four decimals in Turkish format.
        _kur.Text = d.Kur == 0 ? "" : d.Kur.ToString("0.####", System.Globalization.CultureInfo.GetCultureInfo("tr-TR"));
        _komOran.Text = EmlakUi.SayiYaz(d.KomisyonOran);
        _komTutar.Text = EmlakUi.SayiYaz(d.KomisyonTutar);
        _yukleniyor = false;
    }

    protected override bool Kaydet()
    {
        if (EmlakUi.GrupId(_proje) <= 0) { Uyar("Proje seçin.", _proje); return false; }
        if (EmlakUi.GrupId(_daire) <= 0) { Uyar("Daire seçin.", _daire); return false; }
        // Passing the check above means an item is selected, so it can be cast to read its id,
        // name and code.
        var g = (EmlakGrup)_daire.SelectedItem!;
        var d = _d ?? new EmlakDaire();
        d.ProjeId = EmlakUi.GrupId(_proje);
        d.ProjeAdi = EmlakUi.GrupAd(_proje);
        d.DaireId = g.Id;
        d.DaireAdi = g.Adi;
        d.DaireKodu = g.Kodu;
        d.SaticiHesapId = _hesap.HesapId;
        d.SaticiHesapAdi = _hesap.Metin;
        d.Aciklama = _acik.Text.Trim();
        d.ListeFiyati = EmlakUi.Sayi(_liste);
        d.ReelFiyati = EmlakUi.Sayi(_reel);
        // With no list price given, the sale price is stored as the list price.
        if (d.ListeFiyati <= 0) d.ListeFiyati = d.ReelFiyati;
        d.Doviz = _dvz.Text.Trim();
        d.Kur = EmlakUi.Sayi(_kur);
        d.KomisyonOran = EmlakUi.Sayi(_komOran);
        d.KomisyonTutar = EmlakUi.Sayi(_komTutar);
        Sonuc = d;
        return true;
    }
}
