/*
 * Card form that adds one manual entitlement entry for a person: either an opening carryover (type
 * 2) or a plus/minus adjustment (type 3). Yukle defaults the type to carryover and the date to
 * today. Kaydet validates the signed day count and stores it with HakedisEkle. It then calls
 * HakedisleriYaz for that person only and returns true.
 */
using ElmeMex.Masaustu.Common;
using ElmeMex.Masaustu.IK;

namespace ElmeMex.Masaustu.Forms;

public sealed class IkIzinHakedisForm : BaseKartForm
{
    private readonly int _personelId;
    private readonly string _ad;
    protected override string EkranBaslik => "İzin Hakedişi — " + _ad;

    private readonly ComboBox _tip = IkUi.Combo(260);
    private readonly DateTimePicker _t = IkUi.Tarih();
    private readonly TextBox _gun = IkUi.Kutu(100);
    private readonly TextBox _ack = IkUi.Kutu(320);

    public IkIzinHakedisForm(int personelId, string ad)
    {
        _personelId = personelId;
        _ad = ad;
        ClientSize = new Size(520, 330);
    }

    protected override Control Govde()
    {
        var pan = new Panel { Dock = DockStyle.Fill, BackColor = UiTema.Panel, Padding = new Padding(4) };
        IkUi.Alan(pan, 0, 0, "Tip", _tip);
        IkUi.Alan(pan, 0, 1, "Tarih", _t);
        IkUi.Alan(pan, 0, 2, "Gün (+/-)", _gun);
        IkUi.Alan(pan, 0, 3, "Açıklama", _ack);
        pan.Controls.Add(IkUi.Not("Açılış devri: sisteme geçişte personelin O TARİHE KADARKİ kalan izni. Bu tarihten önceki kıdem yılları için otomatik hakediş yazılmaz (çift sayılmasın). Düzeltme: elle + / - gün.", 14, IkUi.Y(4), 470, 56));
        _gun.TextAlign = HorizontalAlignment.Right;
        return pan;
    }

    protected override void Yukle()
    {
        IkUi.Doldur(_tip, [(2, "Açılış Devri (kalan izin)"), (3, "Düzeltme (+ / -)")], 2);
        _t.Value = DateTime.Today;
    }

    protected override bool Kaydet()
    {
        var gun = EmlakUi.Sayi(_gun);
        // If the text starts with "-" but the parsed value is positive, the value is negated. This
        // way "-3" ends up as -3 whether or not EmlakUi.Sayi keeps the sign.
        if (_gun.Text.Trim().StartsWith("-") && gun > 0) gun = -gun;
        // A zero day count is rejected and focus is sent to the day box.
        if (gun == 0) { Uyar("Gün girin.", _gun); return false; }
        // An opening carryover must not be negative; a negative balance has to be entered as an
        // adjustment instead.
        if (IkUi.Id(_tip) == 2 && gun < 0)
        { Uyar("Açılış devri eksi olamaz — eksi bakiye için Düzeltme kullanın.", _gun); return false; }

        IkIzinServis.HakedisEkle(_personelId, _t.Value.Date, gun, IkUi.Id(_tip), _ack.Text);
        // Re-runs automatic entitlement writing for this person right after the manual entry is
        // stored.
        IkIzinServis.HakedisleriYaz(_personelId);
        return true;
    }
}
