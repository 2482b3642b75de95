/*
 * Edits one SGK code-table record. The constructor creates the input boxes and sizes the window,
 * Govde lays out the boxes, Yukle copies the record into them, and Kaydet validates the input and
 * passes a newly built IkKod to IkServis.KodKaydet. Whether the code box and its note appear
 * depends on whether the record's type is a coded one.
 */
using System.Windows.Forms;
using ElmeMex.Masaustu.IK;

namespace ElmeMex.Masaustu.Forms;

/// <summary>
/// SGK kod tablolarının tek kart ekranı. <see cref="IkKod.Tip"/> hangi tabloya kayıt eklendiğini, başlık ise
/// verilen tip adını gösterir; Kodlu kapalı olan tablolarda kod alanı gösterilmez.
/// </summary>
public sealed class IkKodKartForm : BaseKartForm
{
    private readonly IkKod _kayit;
    private readonly string _tipAdi;
    private readonly TextBox _ad, _sira, _kod;

    /// <summary>
    /// This is true only when IkSabit.KodTipi finds the type and that type's Kodlu is true, so a
    /// null lookup counts as not coded. It is evaluated again on every access.
    /// </summary>
    private bool Kodlu => IkSabit.KodTipi(_kayit.Tip)?.Kodlu == true;
    protected override string EkranBaslik => (_kayit.Id == 0 ? "Yeni — " : "Düzelt — ") + _tipAdi;

    public IkKodKartForm(IkKod kayit, string tipAdi)
    {
        _kayit = kayit;
        _tipAdi = tipAdi;
        _ad = IkUi.Kutu(320);
        _sira = IkUi.Kutu(80);
        _kod = IkUi.Kutu(100);
        // The coded layout is 60 pixels taller, which leaves room for the extra code row and the
        // note below the fields.
        ClientSize = new System.Drawing.Size(520, Kodlu ? 290 : 230);
    }

    protected override Control Govde()
    {
        var w = new Panel { Dock = DockStyle.Fill, BackColor = UiTema.Panel, Padding = new Padding(4) };
        // This is the row counter. When the type is not coded, "Adı" moves up to row 0 and "Sıra"
        // to row 1.
        var r = 0;
        if (Kodlu) IkUi.Alan(w, 0, r++, "SGK Kodu", _kod);
        IkUi.Alan(w, 0, r++, "Adı", _ad);
        IkUi.Alan(w, 0, r++, "Sıra", _sira);
        if (Kodlu)
            w.Controls.Add(IkUi.Not(
                "Kod, SGK bildirimlerinde (e-Bildirge / MUHSGK) kullanılan resmî koddur. Bu liste merkezden gelir; değiştirdiğiniz kayıt merkez güncellemesiyle ezilmez.",
                14, IkUi.Y(r), 470, 40));
        return w;
    }

    protected override void Yukle()
    {
        _ad.Text = _kayit.Adi;
        _kod.Text = _kayit.Kodu;
        // An order of zero or less shows as an empty box rather than "0".
        _sira.Text = _kayit.Sira > 0 ? _kayit.Sira.ToString() : "";
    }

    protected override bool Kaydet()
    {
        if (_ad.Text.Trim().Length == 0) { Uyar("Adı girin.", _ad); return false; }
        // A failed parse leaves sira at 0. An empty box, text such as "abc" or a value beyond the
        // short range such as "40000" is saved as 0 without any warning.
        _ = short.TryParse(_sira.Text.Trim(), out var sira);
        if (Kodlu && _kod.Text.Trim().Length == 0) { Uyar("SGK kodunu girin.", _kod); return false; }

        // A new object is built instead of changing _kayit. Kodu is sent untrimmed, and it is
        // still sent for uncoded types, carrying whatever Yukle loaded.
        IkServis.KodKaydet(new IkKod { Id = _kayit.Id, Tip = _kayit.Tip, Kodu = _kod.Text,
            Adi = _ad.Text, Sira = sira });
        return true;
    }
}
