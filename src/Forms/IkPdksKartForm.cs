/*
 * Edits a single time-clock movement. Yukle copies the IkPdks fields into the controls. Kaydet
 * checks that a person is chosen, writes the controls back into the same object and passes it to
 * IkPuantajServis.HareketKaydet, returning true only after that call.
 */
using ElmeMex.Masaustu.Common;
using ElmeMex.Masaustu.IK;

namespace ElmeMex.Masaustu.Forms;

/// <summary>PDKS tek hareket — elle düzeltme / eksik yönü tamamlama.</summary>
public sealed class IkPdksKartForm : BaseKartForm
{
    readonly IkPdks _x;
    public IkPdksKartForm(IkPdks x) { _x = x; ClientSize = new Size(520, 300); }

    /// <summary>
    /// An Id of 0 marks a record that has not been saved yet, which selects the "new" title.
    /// </summary>
    protected override string EkranBaslik => _x.Id != 0 ? "PDKS Hareketi Düzelt" : "Yeni PDKS Hareketi";

    readonly ComboBox _personel = IkUi.Combo(320);
    readonly ComboBox _yon = IkUi.Combo(140);
    readonly DateTimePicker _tarih = IkUi.Tarih(false);
    readonly DateTimePicker _saat = new() { Format = DateTimePickerFormat.Custom, CustomFormat = "HH:mm", ShowUpDown = true, Width = 90 };
    readonly TextBox _ack = IkUi.Kutu(320);

    protected override Control Govde()
    {
        var alan = new Panel { Dock = DockStyle.Fill, BackColor = UiTema.Panel, Padding = new Padding(4) };
        IkUi.Alan(alan, 0, 0, "Personel", _personel, 0);
        IkUi.Alan(alan, 0, 1, "Tarih", _tarih, 0);
        IkUi.Alan(alan, 0, 2, "Saat", _saat, 0);
        IkUi.Alan(alan, 0, 3, "Yön", _yon, 0);
        IkUi.Alan(alan, 0, 4, "Açıklama", _ack, 0);
        return alan;
    }

    protected override void Yukle()
    {
        var personeller = IkServis.PersonelKisaListe();
        // If the record's person is missing from the short list, it is inserted at the top so the
        // combo can still show the stored selection.
        if (_x.PersonelId > 0 && personeller.All(p => p.Id != _x.PersonelId))
            personeller.Insert(0, (_x.PersonelId, _x.PersonelAdi));
        IkUi.Doldur(_personel, personeller, _x.PersonelId);
        // A new record starts as Giriş (1), while an existing one keeps its stored direction,
        // which may be 0.
        IkUi.Doldur(_yon, new[] { (1, "Giriş"), (2, "Çıkış"), (0, "Bilinmiyor") }, _x.Id == 0 ? 1 : _x.Yon);
        _tarih.Value = _x.Zaman.Date;
        // The picker shows only the clock, so the stored time of day is placed on today's date.
        _saat.Value = DateTime.Today + _x.Zaman.TimeOfDay;
        _ack.Text = _x.Aciklama;
    }

    protected override bool Kaydet()
    {
        if (IkUi.Id(_personel) == 0) { Uyar("Personel seçin.", _personel); return false; }
        _x.PersonelId = IkUi.Id(_personel);
        _x.PersonelAdi = IkUi.Ad(_personel);
        // The date and the time come from separate pickers and seconds are dropped, so an 08:30
        // pick is stored at 08:30:00 on the chosen date.
        _x.Zaman = _tarih.Value.Date + new TimeSpan(_saat.Value.Hour, _saat.Value.Minute, 0);
        _x.Yon = IkUi.Id(_yon);
        _x.Aciklama = _ack.Text;
        IkPuantajServis.HareketKaydet(_x);
        return true;
    }
}
