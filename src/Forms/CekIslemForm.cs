/*
 * Records the collection of a received cheque or the payment of an issued one. The constructor
 * fixes the direction from the group of the cheque's last status. Yukle then fills the type box
 * with only the fiscal slip types of that group, and each type change refills the account box from
 * the type's account type. Kaydet checks both selections, passes them with the date and note to
 * CekSenetServis.TahsilatOdeme, and reports the slip number it returns.
 */
using ElmeMex.Masaustu.Satis;

namespace ElmeMex.Masaustu.Forms;

/// <summary>
/// Çek / senet tahsil ya da ödeme işlemi: portföydeki (giriş) çek bankaya/kasaya tahsil edilir,
/// verilen (çıkış) çek bankadan/kasadan ödenir (<see cref="CekSenetServis.TahsilatOdeme"/>).
/// </summary>
public sealed class CekIslemForm : BaseKartForm
{
    private readonly CekKayit _c;
    private readonly string _grup;
    private readonly ComboBox _tur = TanimUi.Combo(340), _hesap = TanimUi.Combo(340);
    private readonly DateTimePicker _tarih = new() { Format = DateTimePickerFormat.Short, Size = new(140, 26), Value = DateTime.Today };
    private readonly TextBox _aciklama = TanimUi.Kutu(420);
    private readonly Label _bilgi = new() { AutoSize = true, ForeColor = UiTema.MetinSoluk };

    /// <summary>
    /// The title shows the cheque number and its TL amount.
    /// </summary>
    protected override string EkranBaslik => $"Çek İşlem — {_c.CekNo} ({_c.TlTutar:N2} TL)";

    public CekIslemForm(CekKayit c)
    {
        _c = c;
        // A received cheque can only be collected, an issued one only paid.
        _grup = MuhasebeFisTuruKatalogu.CekDurumGrubu(c.SonCekDurumId) == "Giriş" ? "Tahsil" : "Ödeme";
        ClientSize = new Size(640, 360);
    }

    protected override Control Govde()
    {
        var p = new Panel { Dock = DockStyle.Fill, BackColor = UiTema.Panel, Padding = new Padding(16) };
        TanimUi.Satir(p, "Çek / Senet", _bilgi, 0);
        TanimUi.Satir(p, _grup + " Türü", _tur, 1);
        TanimUi.Satir(p, _grup == "Tahsil" ? "Tahsil Hesabı" : "Ödeme Hesabı", _hesap, 2);
        TanimUi.Satir(p, "Tarih", _tarih, 3);
        TanimUi.Satir(p, "Açıklama", _aciklama, 4);
        return p;
    }

    protected override void Yukle()
    {
        _bilgi.Text = $"{_c.CekTurAdi} · {_c.CekNo} · vade {_c.Vade:dd.MM.yyyy} · {_c.HesapAdi} · son durum: {_c.SonCekDurumAdi}";
        foreach (var t in MuhasebeFisTuruKatalogu.Turler)
            if (MuhasebeFisTuruKatalogu.CekDurumGrubu(t.FisTurId) == _grup) _tur.Items.Add(t);
        // The handler is attached before index 0 is set, so selecting the first type also fills
        // the account list.
        _tur.SelectedIndexChanged += (_, _) => HesaplariDoldur();
        if (_tur.Items.Count > 0) _tur.SelectedIndex = 0;
    }

    /// <summary>Seçilen türün hesap tipindeki (kasa 100 / banka 102) hesaplar.</summary>
    private void HesaplariDoldur()
    {
        _hesap.Items.Clear();
        // A type without an account type leaves the list empty, and Kaydet then asks for an
        // account.
        if (_tur.SelectedItem is not MuhasebeFisTuru t || t.HesapTipId is not int tip) return;
        foreach (FisHesap h in FisServis.Hesaplar(tip)) _hesap.Items.Add(h);
        if (_hesap.Items.Count > 0) _hesap.SelectedIndex = 0;
    }

    protected override bool Kaydet()
    {
        if (_tur.SelectedItem is not MuhasebeFisTuru t) { Uyar("İşlem türü seçin.", _tur); return false; }
        // The message names Kasa for account type 100 and Banka for any other type.
        if (_hesap.SelectedItem is not FisHesap h) { Uyar((t.HesapTipId == 100 ? "Kasa" : "Banka") + " hesabı seçin.", _hesap); return false; }
        int fisId = CekSenetServis.TahsilatOdeme(_c.CekId, t.FisTurId, h.HesapId, h.Kodu, h.Ad, _tarih.Value.Date, _aciklama.Text.Trim());
        Mesaj.Bilgi(this, $"{t.Adi} kaydedildi (fiş #{fisId}).");
        return true;
    }
}
