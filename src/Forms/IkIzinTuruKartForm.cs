/*
 * Edits one leave-type record in a card form. Govde lays out the controls on a panel. Yukle fills
 * the SGK missing-day combo and copies the record's fields into the controls. Kaydet checks that
 * code and name are filled, writes the controls back into the same record object, asks for
 * confirmation when an unpaid type has no SGK code, and then stores it through
 * IkIzinServis.TurKaydet.
 */
using ElmeMex.Masaustu.IK;

namespace ElmeMex.Masaustu.Forms;

public sealed class IkIzinTuruKartForm : BaseKartForm
{
    /// <summary>
    /// The record being edited; Kaydet writes into this instance directly, and an Id of 0 is
    /// treated as a new record by the title.
    /// </summary>
    private readonly IkIzinTuru _x;
    protected override string EkranBaslik => _x.Id == 0 ? "Yeni İzin Türü" : $"İzin Türü — {_x.Adi}";

    private readonly TextBox _kod = IkUi.Kutu(120), _ad = IkUi.Kutu(260), _gun = IkUi.Kutu(100), _sira = IkUi.Kutu(80), _ack = IkUi.Kutu(676);
    private readonly ComboBox _eks = IkUi.Combo(260);
    private readonly CheckBox _ucr = IkUi.Kutucuk("Ücretli"), _yil = IkUi.Kutucuk("Yıllık izin bakiyesinden düşer"),
        _ht = IkUi.Kutucuk("Hafta tatili / resmî tatil izinden sayılır"), _saat = IkUi.Kutucuk("Saatlik izin"),
        _belge = IkUi.Kutucuk("Belge zorunlu");

    public IkIzinTuruKartForm(IkIzinTuru x)
    {
        _x = x;
        // The fixed client size has to fit the widest row: the description box is 676 wide, and
        // the note is 820 wide starting at x 14.
        ClientSize = new Size(860, 400);
    }

    protected override Control Govde()
    {
        var form = new Panel { Dock = DockStyle.Fill, BackColor = UiTema.Panel, Padding = new Padding(4) };
        IkUi.Alan(form, 0, 0, "Kodu", _kod);
        IkUi.Alan(form, 1, 0, "Adı", _ad, 260);
        IkUi.Alan(form, 0, 1, "SGK Eksik Gün Kodu", _eks, 260);
        IkUi.Alan(form, 1, 1, "Varsayılan Gün", _gun);
        IkUi.Alan(form, 0, 2, "Sıra", _sira);

        _ucr.Location = new Point(150, IkUi.Y(3)); form.Controls.Add(_ucr);
        _yil.Location = new Point(290, IkUi.Y(3)); form.Controls.Add(_yil);
        _saat.Location = new Point(590, IkUi.Y(3)); form.Controls.Add(_saat);
        _ht.Location = new Point(150, IkUi.Y(4)); form.Controls.Add(_ht);
        _belge.Location = new Point(590, IkUi.Y(4)); form.Controls.Add(_belge);
        IkUi.Alan(form, 0, 5, "Açıklama", _ack);

        form.Controls.Add(IkUi.Not("Ücretsiz / raporlu izinde SGK eksik gün kodu puantaja ve bordroya taşınır. Yıllık izin gibi türlerde araya giren hafta tatili (vardiya planından) ve resmî tatil izin gününden sayılmaz; rapor ve ücretsiz izinde takvim günü sayılır.", 14, IkUi.Y(6), 820, 44));

        // Right-aligns the default day count so its number sits at the right edge like other
        // numeric fields.
        _gun.TextAlign = HorizontalAlignment.Right;
        return form;
    }

    protected override void Yukle()
    {
        _eks.Items.Clear();
        // Id 0 is the "not chosen" entry. Kaydet turns id 0 back into an empty code, so this entry
        // and an empty stored code map onto each other.
        _eks.Items.Add(new IkUi.Secim(0, "— seçilmedi —"));
        foreach (var (kod, ad) in IkSabit.EksikGunKodlari)
            _eks.Items.Add(new IkUi.Secim(int.TryParse(kod, out var id) ? id : 0, $"{kod} - {ad}"));
        // Selects by numeric id, so a stored "03" selects item 3. An empty or non-numeric stored
        // code selects the blank entry.
        IkUi.Sec(_eks, int.TryParse(_x.SgkEksikGunKodu, out var eks) ? eks : 0);

        _kod.Text = _x.Kodu;
        _ad.Text = _x.Adi;
        // Zero shows as an empty box. Otherwise the value is formatted with up to two decimals in
        // the Turkish culture, so 1.5 appears as "1,5".
        _gun.Text = _x.VarsayilanGun > 0 ? _x.VarsayilanGun.ToString("0.##", IkUi.Tr) : "";
        _sira.Text = _x.Sira > 0 ? _x.Sira.ToString() : "";
        _ack.Text = _x.Aciklama;
        _ucr.Checked = _x.Ucretli; _yil.Checked = _x.YillikIzin; _ht.Checked = _x.HaftaTatiliSayilir;
        _saat.Checked = _x.Saatlik; _belge.Checked = _x.BelgeZorunlu;
        // A positive MerkezId marks a record that came from the central source. The status line
        // warns that editing it stops later central updates from overwriting it.
        if (_x.MerkezId > 0) DurumYaz("Merkezden geldi — değiştirirseniz merkez güncellemesi bu kaydı artık ezmez.");
    }

    protected override bool Kaydet()
    {
        // Blank or whitespace-only code or name stops the save before anything is written into the
        // record.
        if (_kod.Text.Trim().Length == 0) { Uyar("Kodu girin.", _kod); return false; }
        if (_ad.Text.Trim().Length == 0) { Uyar("Adı girin.", _ad); return false; }
        _x.Kodu = _kod.Text;
        _x.Adi = _ad.Text;
        _x.VarsayilanGun = EmlakUi.Sayi(_gun);
        // An empty or non-numeric order falls back to 0, which Yukle then shows as an empty box.
        _x.Sira = short.TryParse(_sira.Text.Trim(), out var sra) ? sra : (short)0;
        _x.Aciklama = _ack.Text;
        // Writes the selected id back as two digits, so 3 becomes "03" and round-trips with the
        // parse in Yukle. The blank entry becomes an empty string.
        _x.SgkEksikGunKodu = IkUi.Id(_eks) > 0 ? IkUi.Id(_eks).ToString("00") : "";
        _x.Ucretli = _ucr.Checked;
        _x.YillikIzin = _yil.Checked;
        _x.HaftaTatiliSayilir = _ht.Checked;
        _x.Saatlik = _saat.Checked;
        _x.BelgeZorunlu = _belge.Checked;
        // The record fields are already updated at this point. Declining the prompt only skips the
        // service call and returns false.
        if (!_x.Ucretli && _x.SgkEksikGunKodu.Length == 0 && !Mesaj.Onay(this, "Ücretsiz izinde SGK eksik gün kodu boş. Yine de kaydedilsin mi?", "CyvoDor"))
            return false;
        IkIzinServis.TurKaydet(_x);
        return true;
    }
}
