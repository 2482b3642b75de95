/*
 * Two dialog forms on BaseKartForm for spa records: one edits a single service entry (SpaIslem),
 * the other applies a discount to a receipt (SpaFis). Each builds its controls in Govde and writes
 * back in Kaydet, returning false when a check fails. The edit form also fills its controls in
 * Yukle and recomputes the net price whenever price, discount or currency changes. The discount
 * form only collects a mode and a value and passes them, with the receipt Id, to
 * SpaServis.IndirimUygula.
 */
using ElmeMex.Masaustu.Common;
using ElmeMex.Masaustu.Data;
using ElmeMex.Masaustu.Spa;

namespace ElmeMex.Masaustu.Forms;

public sealed class SpaIslemForm : BaseKartForm
{
    /// <summary>
    /// Edited in place; Kaydet copies the control values onto this object before calling
    /// SpaServis.IslemKaydet.
    /// </summary>
    private readonly SpaIslem _x;
    /// <summary>
    /// Rates keyed by currency code, looked up through SpaServis.Kur whenever the currency text
    /// changes.
    /// </summary>
    private readonly Dictionary<string, decimal> _kurlar;
    protected override string EkranBaslik => "İşlem Bilgileri";

    /// <summary>
    /// These pickers start unchecked, and Kaydet reads the checkbox rather than the value, so an
    /// unchecked start or end time is stored as null.
    /// </summary>
    private static DateTimePicker ZamanKutu() => new() { Format = DateTimePickerFormat.Custom, CustomFormat = "dd.MM.yyyy HH:mm", Width = 160, ShowCheckBox = true, Checked = false };
    private readonly DateTimePicker _st = EmlakUi.TarihKutu();
    private readonly DateTimePicker _bas = ZamanKutu();
    private readonly DateTimePicker _bit = ZamanKutu();
    private readonly TextBox _hizmet = UretimUi.Kutu(390, saltOkunur: true);
    private readonly TextBox _ack = UretimUi.Kutu(470);
    private readonly TextBox _fiyat = UretimUi.Kutu(110), _kur = UretimUi.Kutu(90), _ind = UretimUi.Kutu(60), _net = UretimUi.Kutu(100, saltOkunur: true);
    private readonly PosButton _hizmetSec = new() { Text = "…", Size = new Size(70, 26), TabStop = false };
    private readonly ComboBox _gorevli = UretimUi.Combo(470), _mekan = UretimUi.Combo(220), _dvz = SpaUi.DovizCombo(80);
    private readonly PosButton _belge = new() { Text = "Belgeler / Resim (Drive)", Renk = Color.FromArgb(8, 145, 178), RenkAlt = Color.FromArgb(14, 116, 144), Size = new Size(220, 34) };

    public SpaIslemForm(SpaIslem x, Dictionary<string, decimal> kurlar)
    {
        _x = x;
        _kurlar = kurlar;
        ClientSize = new Size(640, 450);
    }

    protected override Control Govde()
    {
        var panel = new Panel { Dock = DockStyle.Fill, BackColor = UiTema.Panel };
        var grup = EmlakUi.Grup("İşlem Bilgileri", 12, 8, 616, 330);
        EmlakUi.Alan(grup, "Tarih", 12, _st, 120, 26);
        EmlakUi.Alan(grup, "Başlangıç", 12, _bas, 120, 58);
        EmlakUi.Alan(grup, "Bitiş", 320, _bit, 370, 58);
        EmlakUi.Alan(grup, "Hizmet", 12, _hizmet, 120, 92);
        _hizmetSec.Location = new Point(520, 92);
        grup.Controls.Add(_hizmetSec);
        EmlakUi.Alan(grup, "Görevli", 12, _gorevli, 120, 126);
        EmlakUi.Alan(grup, "Mekan", 12, _mekan, 120, 160);
        EmlakUi.Alan(grup, "Açıklama", 12, _ack, 120, 194);
        EmlakUi.Alan(grup, "Fiyat", 12, _fiyat, 120, 228);
        _dvz.Location = new Point(236, 228);
        grup.Controls.Add(_dvz);
        EmlakUi.Alan(grup, "Kur", 330, _kur, 362, 228);
        EmlakUi.Alan(grup, "%İnd", 460, _ind, 500, 228);
        EmlakUi.Alan(grup, "Net Fiyat", 12, _net, 120, 262);
        _belge.Location = new Point(120, 290);
        grup.Controls.Add(_belge);
        panel.Controls.Add(grup);

        _hizmetSec.Click += (_, _) =>
        {
            // A null result means the picker was closed without a choice, so nothing changes.
            var sec = SpaStokSecDialog.Sec(this);
            if (sec is null) return;
            _x.StokId = sec.StokId;
            _hizmet.Text = sec.Adi;
            // The description takes the service name only when it is blank, so text the user typed
            // is kept.
            if (_ack.Text.Trim().Length == 0) _ack.Text = sec.Adi;
        };
        // Changing the currency replaces whatever is in the rate box with the looked-up rate.
        _dvz.TextChanged += (_, _) => { _kur.Text = SpaServis.Kur(_kurlar, _dvz.Text).ToString("0.####", Tr); NetYaz(); };
        _fiyat.TextChanged += (_, _) => NetYaz();
        _ind.TextChanged += (_, _) => NetYaz();
        _belge.Click += (_, _) => BelgeDialog.Goster(this, "AJANDA", _x.Id, ("Spa İşlemi — " + _x.Misafir + " " + _hizmet.Text).Trim());
        return panel;
    }

    /// <summary>
    /// Net equals price × (100 − discount) / 100; for example, 250 at 20 gives 250 × 80 / 100 =
    /// 200,00. The rate is not used, so the net stays in the entry's own currency.
    /// </summary>
    private void NetYaz()
    {
        var f = EmlakUi.Sayi(_fiyat);
        var i = EmlakUi.Sayi(_ind);
        _net.Text = (f * (100 - i) / 100).ToString("N2", Tr);
    }

    protected override void Yukle()
    {
        // The placeholder is a string, so `as SpaGorevli` in Kaydet yields null and the staff Id
        // is stored as 0.
        _gorevli.Items.Add("— seçilmedi —");
        // Besides active staff, the filter keeps the currently assigned person, so an inactive
        // assignee still appears and stays selected.
        foreach (var g in SpaServis.Gorevliler(KayitDurum.Aktif).Where(x => x.Aktif || x.Id == _x.GorevliId)) _gorevli.Items.Add(g);
        _mekan.Items.Add("— seçilmedi —");
        foreach (var m in SpaServis.Mekanlar(KayitDurum.Aktif)) _mekan.Items.Add(m);
        // The placeholder is selected first and replaced only when an item's Id matches, so an Id
        // of 0 or an unknown Id leaves "— seçilmedi —" selected.
        _gorevli.SelectedIndex = 0;
        _mekan.SelectedIndex = 0;
        foreach (var o in _gorevli.Items)
            if (o is SpaGorevli g && g.Id == _x.GorevliId) { _gorevli.SelectedItem = o; break; }
        foreach (var o in _mekan.Items)
            if (o is SpaMekan m && m.Id == _x.MekanId) { _mekan.SelectedItem = o; break; }

        EmlakUi.TarihYaz(_st, _x.SatisTarihi ?? DateTime.Today);
        // Checked is set only when a time exists; otherwise the picker stays unchecked and reads
        // back as null.
        if (_x.Baslangic.HasValue) { _bas.Value = _x.Baslangic.Value; _bas.Checked = true; }
        if (_x.Bitis.HasValue) { _bit.Value = _x.Bitis.Value; _bit.Checked = true; }
        _hizmet.Text = _x.HizmetAdi;
        _ack.Text = _x.Aciklama;
        _fiyat.Text = EmlakUi.SayiYaz(_x.BirimFiyat);
        _ind.Text = EmlakUi.SayiYaz(_x.IndOran);
        // Setting the currency fires TextChanged, which puts the looked-up rate in the rate box.
        // The next line must run after it to restore the stored rate.
        _dvz.Text = _x.Doviz;
        _kur.Text = _x.Kur.ToString("0.####", Tr);
        NetYaz();
        // A closed receipt still loads for viewing and documents; Kaydet is what refuses changes.
        if (_x.FisKapandi) DurumYaz("Kapalı satış — işlem düzeltilemez (yalnız görüntüleme ve belgeler).");
    }

    protected override bool Kaydet()
    {
        // The check runs before any field is copied, so the entry is left untouched.
        if (_x.FisKapandi) { Uyar("Kapalı satış hizmeti düzeltilemez."); return false; }
        _x.SatisTarihi = EmlakUi.TarihOku(_st);
        _x.Baslangic = _bas.Checked ? _bas.Value : null;
        _x.Bitis = _bit.Checked ? _bit.Value : null;
        // When there is a start but no end, the end is set to start + Sure minutes, or + 30 when
        // Sure ≤ 0. For example, 14:00 with Sure 0 gives 14:30.
        if (_x.Baslangic.HasValue && !_x.Bitis.HasValue) _x.Bitis = _x.Baslangic.Value.AddMinutes(_x.Sure > 0 ? _x.Sure : 30);
        _x.GorevliId = (_gorevli.SelectedItem as SpaGorevli)?.Id ?? 0;
        _x.MekanId = (_mekan.SelectedItem as SpaMekan)?.Id ?? 0;
        _x.Aciklama = _ack.Text;
        _x.BirimFiyat = EmlakUi.Sayi(_fiyat);
        _x.IndOran = EmlakUi.Sayi(_ind);
        _x.Doviz = _dvz.Text.Trim();
        _x.Kur = EmlakUi.Sayi(_kur);
        // This range check runs after the fields are copied, so on rejection _x holds the edited
        // values but IslemKaydet is not called.
        if (_x.IndOran < 0 || _x.IndOran > 100) { Uyar("İndirim oranı 0-100 arasında olmalı.", _ind); return false; }
        SpaServis.IslemKaydet(_x);
        return true;
    }
}

/// <summary>Satır indirimi: oran / tutar / son tutar.</summary>
public sealed class SpaIndirimForm : BaseKartForm
{
    /// <summary>
    /// Used only for the totals label and for its Id when the discount is applied.
    /// </summary>
    private readonly SpaFis _f;
    protected override string EkranBaslik => "İndirim Ver";
    protected override string KaydetMetni => "✓  F5 Uygula";
    private readonly RadioButton _oran = new() { Text = "İndirim Oranı %", AutoSize = true, Checked = true, ForeColor = UiTema.Metin };
    private readonly RadioButton _tutar = new() { Text = "İndirim Tutarı", AutoSize = true, ForeColor = UiTema.Metin };
    private readonly RadioButton _son = new() { Text = "Son Tutar", AutoSize = true, ForeColor = UiTema.Metin };
    private readonly TextBox _deger = UretimUi.Kutu(160);

    public SpaIndirimForm(SpaFis f) { _f = f; ClientSize = new Size(460, 290); }

    protected override Control Govde()
    {
        var panel = new Panel { Dock = DockStyle.Fill, BackColor = UiTema.Panel };
        var grup = EmlakUi.Grup("İndirim", 12, 8, 436, 180);
        // The totals are formatted once when the body is built and are not refreshed.
        grup.Controls.Add(new Label { Text = $"Toplam: {_f.Tutar.ToString("N2", Tr)} {_f.Doviz}     Net: {_f.NetTutar.ToString("N2", Tr)} {_f.Doviz}", AutoSize = true, Location = new Point(14, 26), ForeColor = UiTema.Metin, Font = new Font("Segoe UI", 10f, FontStyle.Bold) });
        _oran.Location = new Point(14, 60);
        _tutar.Location = new Point(160, 60);
        _son.Location = new Point(300, 60);
        grup.Controls.Add(_oran);
        grup.Controls.Add(_tutar);
        grup.Controls.Add(_son);
        _deger.Font = new Font("Segoe UI", 14f, FontStyle.Bold);
        _deger.Size = new Size(180, 34);
        EmlakUi.Alan(grup, "Değer", 14, _deger, 120, 100);
        _deger.Font = new Font("Segoe UI", 14f, FontStyle.Bold);
        grup.Controls.Add(new Label { Text = "Oran fişin tüm hizmet satırlarına eşit dağıtılır.", AutoSize = true, Location = new Point(14, 146), ForeColor = UiTema.MetinSoluk, Font = new Font("Segoe UI", 8.5f) });
        panel.Controls.Add(grup);
        return panel;
    }

    protected override bool Kaydet()
    {
        // Zero passes this check; negative or unparsable input is rejected and focus goes to the
        // value box.
        if (!UretimUi.Sayi(_deger.Text, out var d) || d < 0) { Uyar("Geçerli bir değer girin.", _deger); return false; }
        // Mode codes are 0 for rate, 1 for amount and 2 for final total. The rate option is the
        // fallback whenever neither of the other two is checked.
        var tip = _tutar.Checked ? 1 : _son.Checked ? 2 : 0;
        SpaServis.IndirimUygula(_f.Id, tip, d);
        return true;
    }
}
