/*
 * Records a cash or card collection, payment or slip for a restaurant account, in a new row or by
 * editing an existing KAŞAMÜH row. Yukle fills the currency, rate and account choices and wires
 * the boxes so the TL amount follows currency, rate and amount through DovizDegisti and TlHesapla.
 * Kaydet validates the amounts and branches on edit mode. A new record may first create a muhasebe
 * fişi and then passes its id to KasamuhEkle. An edit calls KasamuhGuncelle and warns if the
 * linked fiş could not be updated.
 */
using System.Globalization;
using ElmeMex.Masaustu.Satis;
using static ElmeMex.Masaustu.Satis.RestoranTanimServis;

namespace ElmeMex.Masaustu.Forms;

/// <summary>
/// Restoran cari işlem ekranı (Tahsilat / Ödeme / dekont). Kayıt KAŞAMÜH'a işlenir;
/// cari ve karşılık hesabı bağlıysa ve işlem türünün muhasebe fişi karşılığı varsa
/// muhasebe fişi de oluşturulur.
/// </summary>
public sealed class RestoranCariIslemForm : BaseKartForm
{
    private readonly RestoranCari _cari;
    private readonly string _islemTuru;
    private readonly string _islemTip;

    // Düzenleme modu: KAŞAMÜH satırı verilirse kayıt INSERT yerine UPDATE olur.
    private readonly KasamuhSatir? _duzelt;
    /// <summary>
    /// "NAKİT" is checked before "KK", so a type containing both gets 100. Zero means no fixed
    /// account type: the ComboBox stays hidden and the account is picked through the «Seç…» dialog
    /// instead.
    /// </summary>
    private int HesapTipi => _islemTuru.Contains("NAKİT") ? 100
        : _islemTuru.Contains("KK") ? 102 : 0;
    protected override string EkranBaslik => _duzelt != null
        ? _islemTuru + " Düzelt — " + _cari.Unvan
        : _islemTuru + " — " + _cari.Unvan;

    private readonly DateTimePicker _tarih = new()
    {
        Format = DateTimePickerFormat.Short,
        Value = DateTime.Today
    };
    private readonly ComboBox _doviz = new()
    {
        DropDownStyle = ComboBoxStyle.DropDownList,
        Size = new(160, 26),
        Font = new("Segoe UI", 10F)
    };
    private readonly TextBox _kur = TanimUi.Kutu(160);
    private readonly TextBox _tutar = TanimUi.Kutu(160);
    private readonly TextBox _tl = TanimUi.Kutu(160);
    private readonly TextBox _belgeNo = TanimUi.Kutu(240);
    private readonly TextBox _aciklama = TanimUi.Kutu(360);
    private Dictionary<string, decimal> _kurlar = new(StringComparer.OrdinalIgnoreCase);

    // Karşılık hesabı: hesap tipi belliyse ComboBox, değilse salt-görünüm kutu + «Seç…».
    private readonly ComboBox _khesapCombo = new()
    {
        DropDownStyle = ComboBoxStyle.DropDownList,
        Font = new("Segoe UI", 10F)
    };
    private readonly TextBox _khesapKutu = new() { ReadOnly = true, BackColor = UiTema.KutuZemin };
    private readonly Panel _khesapAramaPanel = new() { Dock = DockStyle.Fill, Margin = new(0) };
    private FisHesap? _seciliKhesap;
    private readonly Label _mhesapBilgi = new() { AutoEllipsis = true, ForeColor = UiTema.MetinSoluk };

    // Karşılık/Muhasebe blok paneli: en sona sabitlenir, yalnız yeni kayıtta görünür.
    private readonly Panel _ekBlokPanel = new() { Location = new(0, 294), Size = new(560, 84) };

    public RestoranCariIslemForm(RestoranCari cari, string islemTuru, string islemTip)
        : this(cari, islemTuru, islemTip, null)
    {
    }

    /// <summary>Düzenleme modu: mevcut KAŞAMÜH satırını yükle, kaydı UPDATE et.</summary>
    public RestoranCariIslemForm(RestoranCari cari, KasamuhSatir duzelt)
        : this(cari, duzelt.IslemTuru, duzelt.IslemTip, duzelt)
    {
    }

    /// <summary>
    /// Both public constructors chain here; a null duzelt means insert mode, and EkranBaslik, Yukle
    /// and Kaydet all branch on it.
    /// </summary>
    private RestoranCariIslemForm(RestoranCari cari, string islemTuru, string islemTip, KasamuhSatir? duzelt)
    {
        _cari = cari;
        _islemTuru = islemTuru;
        _islemTip = islemTip;
        _duzelt = duzelt;
        ClientSize = new(620, 534);
    }

    /// <summary>
    /// Rows 0–6 go on the main panel, while the account block sits on _ekBlokPanel at a fixed
    /// location below them, so its visibility can be toggled as a unit.
    /// </summary>
    protected override Control Govde()
    {
        Panel pan = new() { Dock = DockStyle.Fill, BackColor = UiTema.Panel, Padding = new(16) };
        TanimUi.Satir(pan, "Tarih", _tarih, 0);
        TanimUi.Satir(pan, "Döviz", _doviz, 1);
        TanimUi.Satir(pan, "Kur", _kur, 2);
        TanimUi.Satir(pan, "Tutar", _tutar, 3);
        TanimUi.Satir(pan, "TL Karşılığı", _tl, 4);
        TanimUi.Satir(pan, "Belge No", _belgeNo, 5);
        TanimUi.Satir(pan, "Açıklama", _aciklama, 6);

        TanimUi.Satir(_ekBlokPanel, "Kasa/Banka", KhesapKutusu(), 0);
        _mhesapBilgi.Size = new(400, 26);
        TanimUi.Satir(_ekBlokPanel, "Muh. Hesabı", _mhesapBilgi, 1);
        pan.Controls.Add(_ekBlokPanel);
        return pan;
    }

    /// <summary>Hesap kutusu: ComboBox ile salt-görünüm kutu + «Seç…» paneli birlikte kurulur.</summary>
    private Control KhesapKutusu()
    {
        // The ComboBox and the read-only box with its «Seç…» button share the same 280×26 area;
        // Yukle makes exactly one of them visible.
        Panel pan = new() { Size = new(280, 26) };
        _khesapCombo.Size = new(280, 26);
        pan.Controls.Add(_khesapCombo);

        PosButton sec = new()
        {
            Text = "Seç…",
            Renk = UiTema.Vurgu,
            RenkAlt = UiTema.VurguKoyu,
            Dock = DockStyle.Right,
            Width = 74,
            Font = new("Segoe UI", 9.5F, FontStyle.Bold),
            Yaricap = 8
        };
        sec.Click += (_, _) => KhesapSec();
        _khesapKutu.Size = new(280, 26);
        UiTema.Ipucu(_khesapKutu, "Kasa/Banka hesabını seçin…");
        _khesapAramaPanel.Size = new(280, 26);
        _khesapAramaPanel.Controls.Add(_khesapKutu);
        _khesapAramaPanel.Controls.Add(sec);
        pan.Controls.Add(_khesapAramaPanel);
        return pan;
    }

    private void KhesapSec()
    {
        FisHesap? s = CariIslemForm.HesapSecDialog.Sec(this);
        // Cancelling the dialog keeps any earlier selection.
        if (s == null)
        {
            return;
        }
        _seciliKhesap = s;
        _khesapKutu.Text = s.Ad + "  (" + s.Kodu + ")";
    }

    protected override void Yukle()
    {
        try
        {
            // If fetching rates fails, _kurlar stays empty, and choosing a foreign currency then
            // leaves the rate box blank for manual entry.
            _kurlar = SatisServis.KurGetir();
        }
        catch
        {
        }

        _doviz.Items.AddRange(["TL", "USD", "EUR", "GBP"]);
        // Handlers are attached before SelectedIndex is set below, so the initial selection
        // already runs DovizDegisti and fills the rate.
        _doviz.SelectedIndexChanged += (_, _) => DovizDegisti(_doviz, _kur, _tutar, _tl, _kurlar);
        _kur.TextChanged += (_, _) => TlHesapla(_doviz, _kur, _tutar, _tl);
        _tutar.TextChanged += (_, _) => TlHesapla(_doviz, _kur, _tutar, _tl);

        if (_duzelt != null)
        {
            _tarih.Value = _duzelt.Tarih;
            _belgeNo.Text = _duzelt.Eno;
            _aciklama.Text = _duzelt.Aciklama;
            // A stored currency not in the list falls back to index 0, which is TL.
            int i = _doviz.Items.IndexOf(_duzelt.Doviz);
            _doviz.SelectedIndex = i >= 0 ? i : 0;
            // These assignments follow the currency change on purpose: each TextChanged recomputes
            // TL, and setting _tl last makes the stored TL amount win over the recomputed one.
            _tutar.Text = _duzelt.DovizTutar.ToString("0.##", Tr);
            _kur.Text = _duzelt.Kur.ToString("0.####", Tr);
            _tl.Text = _duzelt.TlTutar.ToString("0.##", Tr);
        }
        else
        {
            _doviz.SelectedIndex = 0;
        }

        // Accounts and the fiş are only chosen for new records; an edit keeps the row's existing
        // links.
        _ekBlokPanel.Visible = _duzelt == null;
        if (_duzelt == null)
        {
            bool serbest = HesapTipi > 0;
            _khesapCombo.Visible = serbest;
            _khesapAramaPanel.Visible = !serbest;
            if (serbest)
            {
                List<FisHesap> liste = FisServis.Hesaplar(HesapTipi);
                _khesapCombo.Items.Clear();
                foreach (FisHesap h in liste)
                {
                    _khesapCombo.Items.Add(h);
                }

                if (_khesapCombo.Items.Count > 0)
                {
                    _khesapCombo.SelectedIndex = 0;
                }
            }

            // Shown for information only; Kaydet reads _cari.HesapId directly.
            FisHesap? mh = _cari.HesapId > 0 ? FisServis.HesapGetir(_cari.HesapId) : null;
            _mhesapBilgi.Text = mh != null ? mh.Ad + "  (" + mh.Kodu + ")" : "— (bağlı değil) —";
        }
    }

    // Also used by CariIslemForm, whose currency, rate, amount and TL boxes behave the same.
    internal static void DovizDegisti(ComboBox _doviz, TextBox _kur, TextBox _tutar, TextBox _tl, Dictionary<string, decimal> _kurlar)
    {
        // For TL the rate is fixed at 1 and the rate and TL boxes become read-only. For other
        // currencies the fetched rate is used only if it is positive, otherwise the box is
        // cleared.
        string doviz = _doviz.SelectedItem as string ?? "TL";
        bool tlMi = doviz == "TL";
        _kur.Text = tlMi ? "1" : _kurlar.TryGetValue(doviz, out decimal k) && k > 0 ? k.ToString("0.####", Tr) : "";
        _kur.ReadOnly = tlMi;
        _tl.ReadOnly = tlMi;
        TlHesapla(_doviz, _kur, _tutar, _tl);
    }

    internal static void TlHesapla(ComboBox _doviz, TextBox _kur, TextBox _tutar, TextBox _tl)
    {
        // While the user is typing in the TL box, recomputation is skipped so a manually entered
        // TL amount is not overwritten.
        if (_tl.Focused)
        {
            return;
        }

        decimal tutar = Say(_tutar);
        decimal kur = Say(_kur);
        // A missing or non-positive rate counts as 1. Example: amount 12.345 at rate 1.1 gives
        // 13.5795, rounded to 13.58; a zero result shows as an empty box.
        decimal tl = (_doviz.SelectedItem as string ?? "TL") == "TL"
            ? tutar
            : Math.Round(tutar * (kur <= 0 ? 1m : kur), 2, MidpointRounding.AwayFromZero);
        _tl.Text = tl == 0 ? "" : tl.ToString("0.##", Tr);
    }

    /// <summary>
    /// Periods are turned into commas before parsing with Tr; text that does not parse yields 0,
    /// which the callers treat as "not entered".
    /// </summary>
    internal static decimal Say(TextBox t) =>
        decimal.TryParse(t.Text.Replace('.', ',').Trim(), NumberStyles.Any, Tr, out decimal d) ? d : 0m;

    protected override bool Kaydet()
    {
        string doviz = _doviz.SelectedItem as string ?? "TL";
        decimal tutar = Say(_tutar);
        if (tutar <= 0)
        {
            Uyar("Tutar girin.", _tutar);
            return false;
        }

        // Validation runs amount first, then rate, and focuses the offending box via Uyar; TL
        // needs no rate check because it is forced to 1.
        decimal kur = doviz == "TL" ? 1m : Say(_kur);
        if (kur <= 0)
        {
            Uyar("Kur girin.", _kur);
            return false;
        }

        // An empty or zero TL box falls back to amount × rate, e.g. 100 at 32.5 gives 3250.00.
        decimal tl = doviz == "TL" ? tutar : Say(_tl);
        if (tl <= 0)
        {
            tl = Math.Round(tutar * kur, 2, MidpointRounding.AwayFromZero);
        }

        bool muhUyari = false;
        try
        {
            if (_duzelt != null)
            {
                // KAŞAMÜH düzenleme — bağlı muhasebe fişi varsa onun kalemleri de yeniden kurulur.
                muhUyari = !KasamuhGuncelle(_duzelt.Id, _tarih.Value.Date, doviz, kur, tutar, tl,
                    _belgeNo.Text.Trim(), _aciklama.Text.Trim());
            }
            else
            {
                // With a fixed account type the ComboBox selection is used, otherwise the dialog
                // choice; 0 means no account, which also prevents the fiş below.
                int hesapId = HesapTipi <= 0
                    ? _seciliKhesap?.HesapId ?? 0
                    : _khesapCombo.SelectedItem is FisHesap kh ? kh.HesapId : 0;
                int? muhEnoId = null;
                // Muhasebe fişi: cari ve karşı hesap bağlıysa ve işlem türünün fiş karşılığı varsa oluşturulur.
                if (_cari.HesapId > 0 && hesapId > 0)
                {
                    (int Tur, string On)? fis = KasamuhMuhFisEslesme.MarketFisTuru(_islemTuru);
                    if (fis.HasValue)
                    {
                        try
                        {
                            // Only Item1 of the returned tuple is used, and only a positive id is
                            // linked to the KAŞAMÜH row.
                            int fisId = FisServis.FisEkle(
                                _cari.HesapId, hesapId,
                                fis.Value.Tur, fis.Value.On, _tarih.Value.Date,
                                _belgeNo.Text.Trim(), _aciklama.Text.Trim(),
                                doviz, kur, tl, tutar).Item1;
                            if (fisId > 0)
                            {
                                muhEnoId = fisId;
                            }
                        }
                        catch (Exception exm)
                        {
                            // A fiş failure does not stop the save: muhEnoId stays null and the
                            // KAŞAMÜH row is still written without a link.
                            Mesaj.Goster(this, "Muhasebe Fişi oluşturulamadı, yalnız KASAMUH'a yazılacak:\n" + exm.Message,
                                "CyvoDor", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        }
                    }
                }

                KasamuhEkle(_cari.Id, _cari.HesapId, _islemTuru, _islemTip, _tarih.Value.Date,
                    doviz, kur, tutar, tl, _belgeNo.Text.Trim(), _aciklama.Text.Trim(),
                    hesapId, muhEnoId, true);
            }
        }
        catch (Exception ex)
        {
            // Any failure in either branch keeps the form open by returning false.
            Uyar("Kaydedilemedi:\n" + ex.Message, null);
            return false;
        }

        // A false result from KasamuhGuncelle is shown only after the KAŞAMÜH update itself has
        // gone through.
        if (muhUyari)
        {
            Mesaj.Goster(this, "KASAMUH güncellendi ama bağlı Muhasebe Fişi güncellenemedi (silinmiş olabilir).",
                "CyvoDor", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        // The confirmation reports the TL amount, not the foreign-currency amount.
        Mesaj.Goster(this,
            $"{_islemTuru} {(_duzelt != null ? "güncellendi" : "kaydedildi")}.\n\nCari: {_cari.Unvan}\nTutar: {tl.ToString("N2", Tr)} TL",
            "CyvoDor", MessageBoxButtons.OK, MessageBoxIcon.Information);
        return true;
    }
}
