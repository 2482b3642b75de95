/*
 * Form for taking back a rented car and closing the rental. `Govde` lays out the inputs, and
 * `Yukle` fills in defaults and wires up a live summary of the recomputed charge. `Kaydet`
 * validates the input, recomputes the same figures on its own, asks for payment of any remaining
 * amount, then passes everything to `RentCarKiralamaServis.KiralamaKapat`. The charge formula
 * appears in both `OzetGuncelle` and `Kaydet`, so any change must be made in both places.
 */
using System.Drawing;
using System.Windows.Forms;
using ElmeMex.Masaustu.RentCar;
using ElmeMex.Masaustu.Satis;

namespace ElmeMex.Masaustu.Forms;

/// <summary>
/// Aracı teslim alıp kiralamayı kapatır: gerçek dönüş tarihi/km/yakıt, hasar notu,
/// cezalar — toplam tutara eklenir; kapora + daha önce alınanlar düşülüp
/// kalan tutar için ÜRÜN-satışı gibi ödeme penceresi (nakit/kart/açık) açılır.
/// </summary>
public sealed class RentCarTeslimAlForm : BaseKartForm
{
    /// <summary>
    /// The rental being closed; it supplies the start date, rates and prepayments used in every
    /// calculation.
    /// </summary>
    private readonly RentCarKiralama _k;

    protected override string EkranBaslik => "Teslim Al — " + _k.AracPlaka;

    private readonly DateTimePicker _gercekBitTarihi = new()
    {
        Format = DateTimePickerFormat.Custom,
        CustomFormat = "dd.MM.yyyy HH:mm",
        Width = 220,
        Font = new Font("Segoe UI", 10f)
    };
    private readonly TextBox _kmBitis = TanimUi.Kutu(140);
    private readonly TextBox _yakitBitis = TanimUi.Kutu(220);
    private readonly TextBox _hasarNotu = TanimUi.Kutu(600);
    private readonly TextBox _cezaTutari = TanimUi.Kutu(140);
    private readonly Label _ozet = new()
    {
        AutoSize = false,
        Location = new Point(20, 210),
        Size = new Size(700, 60),
        ForeColor = UiTema.MetinSoluk,
        Font = new Font("Segoe UI", 9.5f)
    };

    public RentCarTeslimAlForm(RentCarKiralama k)
    {
        _k = k;
        ClientSize = new Size(760, 410);
    }

    protected override Control Govde()
    {
        // Row r starts at 26 + 36r pixels, so row 0 sits at 26 and row 3 at 134.
        int Y(int r) => 26 + r * 36;

        var kap = new GroupBox
        {
            Dock = DockStyle.Fill,
            Text = "Dönüş Bilgileri",
            Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
            Padding = new Padding(10),
            BackColor = UiTema.Panel
        };
        kap.Controls.Add(Etiket("Gerçek Dönüş", 20, Y(0)));
        Yerlestir(kap, _gercekBitTarihi, 140, Y(0));
        kap.Controls.Add(Etiket("Km Bitiş", 20, Y(1)));
        Yerlestir(kap, _kmBitis, 140, Y(1));
        kap.Controls.Add(Etiket("Yakıt Bitiş", 430, Y(1)));
        Yerlestir(kap, _yakitBitis, 520, Y(1));
        kap.Controls.Add(Etiket("Hasar Notu", 20, Y(2)));
        Yerlestir(kap, _hasarNotu, 140, Y(2));
        kap.Controls.Add(Etiket("Ceza Tutarı", 20, Y(3)));
        Yerlestir(kap, _cezaTutari, 140, Y(3));
        kap.Controls.Add(_ozet);
        return kap;
    }

    protected override void Yukle()
    {
        _gercekBitTarihi.Value = DateTime.Now;
        // End km and end fuel start as the pickup values, so leaving them untouched records no
        // change.
        _kmBitis.Text = _k.KmBaslangic?.ToString() ?? "";
        _yakitBitis.Text = _k.YakitBaslangic;
        _cezaTutari.Text = "0";
        // The penalty updates the summary only when the box loses focus, not on each keystroke.
        _cezaTutari.Leave += (_, _) => OzetGuncelle();
        _gercekBitTarihi.ValueChanged += (_, _) => OzetGuncelle();
        OzetGuncelle();
    }

    private void OzetGuncelle()
    {
        // Days = hours from start to actual return divided by 24, rounded up, with a minimum of 1.
        // For example, 49 hours gives 2.04, which becomes 3 days; returning before the start still
        // counts as 1 day.
        int gunGercek = (int)Math.Max(1, Math.Ceiling((_gercekBitTarihi.Value - _k.BasTarihi).TotalHours / 24.0));
        // An unparseable penalty counts as 0 here, whereas `Kaydet` rejects it.
        decimal.TryParse(_cezaTutari.Text.Trim(), out var ceza);
        decimal v = gunGercek * _k.GunlukUcret;
        decimal toplam = v + _k.HizmetTutari + ceza;
        decimal onOdeme = _k.Kapora + _k.Odenen;
        decimal kalan = toplam - onOdeme;
        _ozet.Text =
            $"{gunGercek} gün × {_k.GunlukUcret:N2} = {v:N2}  +  Hizmet {_k.HizmetTutari:N2}  +  Ceza {ceza:N2}  =  Toplam {toplam:N2} {_k.Dvz}\n" +
            $"Daha önce alınan (Kapora+Ödenen): {onOdeme:N2} — Tahsil edilecek kalan: {Math.Max(0m, kalan):N2}";
    }

    protected override bool Kaydet()
    {
        // Unparseable km becomes 0, which is passed on as null.
        int.TryParse(_kmBitis.Text.Trim(), out var km);
        // A non-numeric or negative penalty blocks saving.
        if (!decimal.TryParse(_cezaTutari.Text.Trim(), out var ceza) || ceza < 0)
        {
            Uyar("Ceza tutarı geçersiz.", _cezaTutari);
            return false;
        }

        int gunGercek = (int)Math.Max(1, Math.Ceiling((_gercekBitTarihi.Value - _k.BasTarihi).TotalHours / 24.0));
        decimal toplam = gunGercek * _k.GunlukUcret + _k.HizmetTutari + ceza;
        decimal onOdeme = _k.Kapora + _k.Odenen;
        // Never negative. For example, total 3000 with deposit 500 and 1000 already paid leaves
        // 1500 to collect.
        decimal odenecek = Math.Max(0, toplam - onOdeme);

        int islemTipi = 1;
        decimal nakit = 0, kart = 0, acik = 0;
        // The payment dialog opens only when something is owed; cancelling it aborts the save and
        // the form stays open. When nothing is owed, transaction type 1 and zero amounts are sent.
        if (odenecek > 0)
        {
            var kur = SatisServis.KurGetir();
            using var od = new OdemeForm(odenecek, kur, 1, false);
            if (od.ShowDialog(this) != DialogResult.OK) return false;
            islemTipi = od.IslemTipi;
            nakit = od.Nakit; kart = od.Kart; acik = od.Acik;
        }

        // The deposit and earlier payments are added to the open-account amount from the dialog
        // before it is passed to the service.
        acik += onOdeme;
        try
        {
            // Any exception from closing the rental is shown as a warning, and the form stays
            // open.
            RentCarKiralamaServis.KiralamaKapat(_k, _gercekBitTarihi.Value, km > 0 ? km : null,
                _yakitBitis.Text, _hasarNotu.Text, ceza, islemTipi, nakit, kart, acik);
        }
        catch (Exception ex)
        {
            Uyar(ex.Message);
            return false;
        }
        return true;
    }

    /// <summary>
    /// Labels sit 4 px below the given y so they line up with the text boxes on the same row.
    /// </summary>
    private static Label Etiket(string t, int x, int y) => new()
    {
        Text = t,
        AutoSize = true,
        ForeColor = UiTema.Metin,
        Font = new Font("Segoe UI", 9.5f),
        Location = new Point(x, y + 4)
    };

    private static void Yerlestir(Control kap, Control c, int x, int y)
    {
        c.Location = new Point(x, y);
        kap.Controls.Add(c);
    }
}
