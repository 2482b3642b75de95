/*
 * Provides the modal card forms of the personnel module: relatives and emergency contacts,
 * personnel documents, issued equipment and its return, free history notes, leaving the job, and
 * re-hiring. Each form derives from BaseKartForm and fills three overrides. Govde lays out the
 * controls on a panel, mostly one row per field through IkUi.Alan. Yukle copies the record, or
 * today's date, into those controls. Kaydet validates the input and hands the data to an IkServis
 * method. On bad input Kaydet shows a warning through Uyar and returns false; otherwise it returns
 * true after the service call.
 */
using ElmeMex.Masaustu.IK;
namespace ElmeMex.Masaustu.Forms;

/// <summary>Yakın / acil kişi kartı.</summary>
public sealed class IkYakinKartForm : BaseKartForm
{
    /// <summary>
    /// A record Id of zero is treated as a new entry; any other Id means editing.
    /// </summary>
    protected override string EkranBaslik => _k.Id != 0 ? "Yakın / Acil Kişi Düzelt" : "Yeni Yakın / Acil Kişi";
    private readonly IkYakin _k;
    private readonly ComboBox _yk = IkUi.Secenek("YAKINLIK", 220);
    private readonly TextBox _ad = IkUi.Kutu(320), _tc = IkUi.Kutu(160), _tel = IkUi.Kutu(220), _ack = IkUi.Kutu(320);
    private readonly DateTimePicker _dt = IkUi.Tarih();
    private readonly CheckBox _acil = IkUi.Kutucuk("Acil durumda aranacak kişi"), _cal = IkUi.Kutucuk("Çalışıyor"), _eng = IkUi.Kutucuk("Engelli");

    public IkYakinKartForm(IkYakin k)
    {
        _k = k;
        ClientSize = new Size(520, 400);
    }

    protected override Control Govde()
    {
        Panel p = new() { Dock = DockStyle.Fill, BackColor = UiTema.Panel, Padding = new Padding(4) };
        IkUi.Alan(p, 0, 0, "Yakınlık", _yk);
        IkUi.Alan(p, 0, 1, "Ad Soyad", _ad);
        IkUi.Alan(p, 0, 2, "TC Kimlik No", _tc);
        IkUi.Alan(p, 0, 3, "Doğum Tarihi", _dt);
        IkUi.Alan(p, 0, 4, "Telefon", _tel);
        IkUi.Alan(p, 0, 5, "Açıklama", _ack);
        // The checkboxes have no caption label, so they are placed by hand at x 150 on rows 6 and
        // 7 instead of through IkUi.Alan; _eng shares row 7 with _cal at x 290.
        _acil.Location = new Point(150, IkUi.Y(6) + 2);
        p.Controls.Add(_acil);
        _cal.Location = new Point(150, IkUi.Y(7));
        p.Controls.Add(_cal);
        _eng.Location = new Point(290, IkUi.Y(7));
        p.Controls.Add(_eng);
        // Only the length of the identity number is limited, to 11 characters; its content is not
        // checked.
        _tc.MaxLength = 11;
        return p;
    }

    protected override void Yukle()
    {
        _yk.Text = _k.Yakinlik;
        _ad.Text = _k.AdSoyad;
        _tc.Text = _k.Tckn;
        EmlakUi.TarihYaz(_dt, _k.DogumTarihi);
        _tel.Text = _k.Tel;
        _ack.Text = _k.Aciklama;
        _acil.Checked = _k.AcilDurum;
        _cal.Checked = _k.Calisiyor;
        _eng.Checked = _k.Engelli;
    }

    protected override bool Kaydet()
    {
        // Only the name is required, and a name of only spaces counts as empty. The fields are
        // saved as typed, without trimming.
        if (_ad.Text.Trim().Length == 0) { Uyar("Ad soyad girin.", _ad); return false; }
        // A new IkYakin is built from the controls, so the _k passed to the constructor is not
        // changed; only its Id and PersonelId are carried over.
        IkServis.YakinKaydet(new IkYakin
        {
            Id = _k.Id, PersonelId = _k.PersonelId, Yakinlik = _yk.Text, AdSoyad = _ad.Text, Tckn = _tc.Text,
            DogumTarihi = EmlakUi.TarihOku(_dt), Tel = _tel.Text, Aciklama = _ack.Text,
            AcilDurum = _acil.Checked, Calisiyor = _cal.Checked, Engelli = _eng.Checked
        });
        return true;
    }
}

/// <summary>Personel belgesi kartı (belge dosyası burada değil — kaydetmeden sonra ayrı eklenir).</summary>
public sealed class IkBelgeKartForm : BaseKartForm
{
    protected override string EkranBaslik => _k.Id != 0 ? "Personel Belgesi Düzelt" : "Yeni Personel Belgesi";
    private readonly IkBelge _k;
    private readonly string _personelAdi;
    /// <summary>
    /// The permission is read once, when the form is created. It decides whether _ozel can be
    /// toggled and whether the document type may set it automatically.
    /// </summary>
    private readonly bool _ozelYetki = IkYetki.Al().OzelBilgi;
    private readonly ComboBox _tur = IkUi.Secenek("BELGETURU", 320);
    private readonly TextBox _no = IkUi.Kutu(220), _ack = IkUi.Kutu(320);
    private readonly DateTimePicker _vt = IkUi.Tarih(), _gt = IkUi.Tarih();
    private readonly CheckBox _ozel = IkUi.Kutucuk("Özel nitelikli (sağlık, adli sicil…) — yalnız yetkili görür");

    public IkBelgeKartForm(IkBelge k, string personelAdi)
    {
        _k = k;
        _personelAdi = personelAdi;
        ClientSize = new Size(520, 360);
    }

    protected override Control Govde()
    {
        Panel p = new() { Dock = DockStyle.Fill, BackColor = UiTema.Panel, Padding = new Padding(4) };
        IkUi.Alan(p, 0, 0, "Belge Türü", _tur);
        IkUi.Alan(p, 0, 1, "Belge No", _no);
        IkUi.Alan(p, 0, 2, "Veriliş Tarihi", _vt);
        IkUi.Alan(p, 0, 3, "Geçerlilik Bitişi", _gt);
        IkUi.Alan(p, 0, 4, "Açıklama", _ack);
        _ozel.Location = new Point(150, IkUi.Y(5) + 2);
        p.Controls.Add(_ozel);
        // Without the permission the checkbox is disabled but still shows the loaded value. Kaydet
        // saves _ozel.Checked, so an existing flag is kept as it was.
        _ozel.Enabled = _ozelYetki;
        p.Controls.Add(IkUi.Not("Dosyanın kendisi (PDF / fotoğraf) kaydettikten sonra “Dosyalar (Drive)” ile eklenir — veritabanında tutulmaz.", 14, IkUi.Y(6) + 4, 470, 34));
        // If this handler is already attached when Yukle sets _tur.Text, the later _ozel.Checked
        // assignment in Yukle overrides whatever the handler set.
        _tur.TextChanged += (_, _) =>
        {
            // Yeni belgede Özel işareti otomatik (Sağlık / Adli / Sabıka türlerinde)
            if (_k.Id != 0 || !_ozelYetki) return;
            string t = _tur.Text;
            // A type such as "Sağlık Raporu" ticks the box, while "Diploma" clears it. This also
            // clears a box the user ticked by hand, since every text change reassigns it.
            _ozel.Checked = t.Contains("Sağlık", StringComparison.CurrentCultureIgnoreCase)
                || t.Contains("Adli", StringComparison.CurrentCultureIgnoreCase)
                || t.Contains("Sabıka", StringComparison.CurrentCultureIgnoreCase);
        };
        return p;
    }

    protected override void Yukle()
    {
        _tur.Text = _k.BelgeTuru;
        _no.Text = _k.BelgeNo;
        EmlakUi.TarihYaz(_vt, _k.VerilisTarihi);
        EmlakUi.TarihYaz(_gt, _k.GecerlilikTarihi);
        _ack.Text = _k.Aciklama;
        _ozel.Checked = _k.Ozel;
    }

    protected override bool Kaydet()
    {
        if (_tur.Text.Trim().Length == 0) { Uyar("Belge türünü seçin.", _tur); return false; }
        // Both dates are optional, so the order is checked only when both are set. For example, a
        // date given of 10.05 with an expiry of 01.05 is rejected.
        DateTime? vt = EmlakUi.TarihOku(_vt), gt = EmlakUi.TarihOku(_gt);
        if (vt != null && gt != null && gt < vt) { Uyar("Geçerlilik bitişi veriliş tarihinden önce olamaz.", _gt); return false; }
        // The id returned by the service is kept because a new record only gets its key here, and
        // that key is needed to attach the file.
        int id = IkServis.BelgeKaydet(new IkBelge
        {
            Id = _k.Id, PersonelId = _k.PersonelId, BelgeTuru = _tur.Text, BelgeNo = _no.Text,
            VerilisTarihi = vt, GecerlilikTarihi = gt, Aciklama = _ack.Text,
            Ozel = _ozel.Checked
        });
        // The offer to attach a file is made only for new documents. The file is linked by the
        // table name and the returned id, with a caption of the form "person name — type".
        if (_k.Id == 0 && Mesaj.Onay(this, "Belge kaydedildi. Dosyasını (PDF / fotoğraf) şimdi eklemek ister misiniz?", "CyvoDor"))
            BelgeDialog.Goster(this, "IK_PERSONEL_BELGE", id, _personelAdi + " — " + _tur.Text);
        return true;
    }
}

// ---------------------------------------------------------------- Zimmetler

/// <summary>Zimmet formu (personel seçimli; düzenlemede listede olmayan personel listenin başına eklenir).</summary>
public sealed class IkZimmetKartForm : BaseKartForm
{
    protected override string EkranBaslik => _k.Id != 0 ? "Zimmet Düzelt" : "Yeni Zimmet";
    private readonly IkZimmet _k;
    private readonly ComboBox _personel = IkUi.Combo(320), _tur = IkUi.Secenek("ZIMMETTURU", 320);
    private readonly TextBox _ack = IkUi.Kutu(320), _sn = IkUi.Kutu(220), _adet = IkUi.Kutu(80), _deger = IkUi.Kutu(140), _iack = IkUi.Kutu(320);
    private readonly DateTimePicker _vt = IkUi.Tarih(false), _it = IkUi.Tarih();

    public IkZimmetKartForm(IkZimmet k)
    {
        _k = k;
        ClientSize = new Size(520, 430);
    }

    protected override Control Govde()
    {
        Panel p = new() { Dock = DockStyle.Fill, BackColor = UiTema.Panel, Padding = new Padding(4) };
        IkUi.Alan(p, 0, 0, "Personel", _personel);
        IkUi.Alan(p, 0, 1, "Zimmet Türü", _tur);
        IkUi.Alan(p, 0, 2, "Açıklama / Marka", _ack);
        IkUi.Alan(p, 0, 3, "Seri No", _sn);
        IkUi.Alan(p, 0, 4, "Adet", _adet);
        EmlakUi.Alan(p, "Değeri", 250, _deger, 300, IkUi.Y(4));
        IkUi.Alan(p, 0, 5, "Veriliş Tarihi", _vt);
        IkUi.Alan(p, 0, 6, "İade Tarihi", _it);
        IkUi.Alan(p, 0, 7, "İade Açıklaması", _iack);
        _adet.TextAlign = _deger.TextAlign = HorizontalAlignment.Right;
        return p;
    }

    protected override void Yukle()
    {
        // If the assigned person is not in the list that comes back, they are fetched and inserted
        // at position 0. This lets the combo still show and select them while editing.
        var liste = IkServis.PersonelKisaListe(0);
        if (_k.PersonelId > 0 && liste.All(x => x.Id != _k.PersonelId))
        {
            var pp = IkServis.PersonelGetir(_k.PersonelId);
            if (pp != null) liste.Insert(0, (pp.Id, pp.AdSoyad));
        }
        IkUi.Doldur(_personel, liste, _k.PersonelId, true);
        _tur.Text = _k.ZimmetTuru;
        _ack.Text = _k.Aciklama;
        _sn.Text = _k.SeriNo;
        // With the "0.##" format and IkUi.Tr, a quantity of 2.50 shows as "2,5" and a quantity of
        // 3 shows as "3".
        _adet.Text = _k.Adet.ToString("0.##", IkUi.Tr);
        // A value of zero or less is shown as an empty box rather than "0,00".
        _deger.Text = _k.Deger > 0 ? _k.Deger.ToString("N2", IkUi.Tr) : "";
        // A record with no issue date defaults to today's date.
        EmlakUi.TarihYaz(_vt, _k.VerilisTarihi ?? DateTime.Today);
        EmlakUi.TarihYaz(_it, _k.IadeTarihi);
        _iack.Text = _k.IadeAciklama;
    }

    protected override bool Kaydet()
    {
        if (IkUi.Id(_personel) == 0) { Uyar("Personel seçin.", _personel); return false; }
        if (_tur.Text.Trim().Length == 0) { Uyar("Zimmet türünü seçin.", _tur); return false; }
        // The parse results are not checked; the out values are used as they come.
        UretimUi.Sayi(_adet.Text, out decimal adet);
        UretimUi.Sayi(_deger.Text, out decimal deger);
        IkServis.ZimmetKaydet(new IkZimmet
        {
            Id = _k.Id, PersonelId = IkUi.Id(_personel), ZimmetTuru = _tur.Text, Aciklama = _ack.Text,
            SeriNo = _sn.Text, Adet = adet <= 0 ? 1 : adet, Deger = deger,
            VerilisTarihi = EmlakUi.TarihOku(_vt), IadeTarihi = EmlakUi.TarihOku(_it), IadeAciklama = _iack.Text
        });
        return true;
    }
}

/// <summary>Zimmet iade formu (iade tarihi zorunlu, bugün öntanımlı).</summary>
public sealed class IkZimmetIadeForm : BaseKartForm
{
    protected override string EkranBaslik => "Zimmet İade Al";
    private readonly IkZimmet _k;
    private readonly DateTimePicker _t = IkUi.Tarih(false);
    private readonly TextBox _ack = IkUi.Kutu(320);

    public IkZimmetIadeForm(IkZimmet k)
    {
        _k = k;
        ClientSize = new Size(520, 250);
    }

    protected override Control Govde()
    {
        Panel p = new() { Dock = DockStyle.Fill, BackColor = UiTema.Panel, Padding = new Padding(4) };
        p.Controls.Add(new Label
        {
            Text = $"{_k.PersonelAdi}  —  {_k.ZimmetTuru} {_k.Aciklama} {_k.SeriNo}".Trim(),
            AutoSize = false, Size = new Size(480, 26), Location = new Point(14, IkUi.Y(0) + 4),
            Font = new Font("Segoe UI", 10F, FontStyle.Bold), ForeColor = UiTema.Vurgu
        });
        IkUi.Alan(p, 0, 1, "İade Tarihi", _t);
        IkUi.Alan(p, 0, 2, "Açıklama / Durum", _ack);
        return p;
    }

    protected override void Yukle()
    {
        // The return date always starts at today and is not read from the record.
        _t.Value = DateTime.Today;
    }

    protected override bool Kaydet()
    {
        // .Date drops the time part. The original _k is passed together with the new date and the
        // note.
        IkServis.ZimmetIade(_k, _t.Value.Date, _ack.Text);
        return true;
    }
}

// --------------------------------------------------------------- Tarihçe not

/// <summary>Personel tarihçesine serbest not ekleme.</summary>
public sealed class IkNotForm : BaseKartForm
{
    protected override string EkranBaslik => "Tarihçeye Not Ekle";
    private readonly int _personelId;
    private readonly DateTimePicker _t = IkUi.Tarih(false);
    private readonly TextBox _ack = IkUi.CokSatir(320, 90);

    public IkNotForm(int personelId)
    {
        _personelId = personelId;
        ClientSize = new Size(520, 280);
    }

    protected override Control Govde()
    {
        Panel p = new() { Dock = DockStyle.Fill, BackColor = UiTema.Panel, Padding = new Padding(4) };
        IkUi.Alan(p, 0, 0, "Tarih", _t);
        IkUi.Alan(p, 0, 1, "Not", _ack);
        return p;
    }

    /// <summary>
    /// The note date starts at today and can be changed before saving.
    /// </summary>
    protected override void Yukle() { _t.Value = DateTime.Today; }

    protected override bool Kaydet()
    {
        if (_ack.Text.Trim().Length == 0) { Uyar("Notu yazın.", _ack); return false; }
        // Only the date part is passed. The note text is saved untrimmed, but it must contain
        // something other than spaces.
        IkServis.NotEkle(_personelId, _t.Value.Date, _ack.Text);
        return true;
    }
}

// ----------------------------------------------------- İşten çıkış / tekrar giriş

/// <summary>
/// İşten çıkış: çıkış tarihi (bugün öntanımlı), SGK çıkış kodu, nedeni.
/// Zimmetli ise uyarır (önce zimmetleri iade edin).
/// </summary>
public sealed class IkIstenCikisForm : BaseKartForm
{
    protected override string EkranBaslik => "İşten Çıkış — " + _p.AdSoyad;
    private readonly IkPersonel _p;
    private readonly DateTimePicker _t = IkUi.Tarih(false);
    /// <summary>
    /// This combo is empty until Yukle fills it with the exit codes.
    /// </summary>
    private readonly ComboBox _kod = IkUi.Combo(560);
    private readonly TextBox _neden = IkUi.CokSatir(560, 60);

    public IkIstenCikisForm(IkPersonel p)
    {
        _p = p;
        ClientSize = new Size(740, 360);
    }

    protected override Control Govde()
    {
        Panel pn = new() { Dock = DockStyle.Fill, BackColor = UiTema.Panel, Padding = new Padding(4) };
        pn.Controls.Add(new Label
        {
            Text = $"Sicil {_p.SicilNo}  ·  İşe giriş {IkUi.T(_p.IseGirisTarihi)}  ·  Kıdem {IkPersonelListForm.KidemMetni(_p)}",
            AutoSize = false, Size = new Size(700, 26), Location = new Point(14, IkUi.Y(0) + 4),
            Font = new Font("Segoe UI", 10F, FontStyle.Bold), ForeColor = UiTema.Vurgu
        });
        IkUi.Alan(pn, 0, 1, "Çıkış Tarihi", _t);
        IkUi.Alan(pn, 0, 2, "SGK Çıkış Kodu", _kod);
        IkUi.Alan(pn, 0, 3, "Açıklama / Neden", _neden);
        pn.Controls.Add(IkUi.Not("İşten ayrılış bildirgesi çıkıştan itibaren 10 gün içinde e-Bildirge’den verilmelidir. Kıdem / ihbar tazminatı ve kullanılmayan izin ücreti bordro aşamasında (Faz 3) hesaplanacak.", 14, IkUi.Y(5) + 6, 700, 40));
        return pn;
    }

    protected override void Yukle()
    {
        _t.Value = DateTime.Today;
        // The entries are sorted ordinally on the whole "Kod - Ad" string, so the sort is
        // character by character. For example, "10 - …" would come before "9 - …".
        foreach (string s in IkSabit.CikisKodlari.Select(k => k.Kod + " - " + k.Ad).OrderBy(x => x, StringComparer.Ordinal))
            _kod.Items.Add(s);
        // Nothing is preselected, so Kaydet forces an explicit choice of code.
        _kod.SelectedIndex = -1;
        // The count of unreturned items is only a warning; it does not block the exit.
        int zimmet = IkServis.TeslimdekiZimmetSayisi(_p.Id);
        if (zimmet > 0) Uyar($"Bu personelde iade edilmemiş {zimmet} zimmet var — sicil kartının Zimmet sekmesinden iade alın.");
    }

    /// <summary>
    /// Takes the code out of a "Kod - Ad" entry. "03 - X" gives "03" because " -" is found at index
    /// 2. Text without " -" gives its first two characters, so "ABCD" becomes "AB", while "7" stays
    /// "7". A null input gives "".
    /// </summary>
    private static string KodAl(string metin)
    {
        string s = (metin ?? "").Trim();
        int i = s.IndexOf(" -", StringComparison.Ordinal);
        return (i > 0 ? s[..i] : s.Length > 2 ? s[..2] : s).Trim();
    }

    protected override bool Kaydet()
    {
        // The pattern match fails when nothing is selected, because SelectedItem is then null.
        // Every item added in Yukle is a string, so any selection passes.
        if (_kod.SelectedItem is not string kod) { Uyar("SGK çıkış kodunu seçin.", _kod); return false; }
        // If the user declines the confirmation, the form stays as it is and nothing is saved.
        if (!Mesaj.Onay(this, $"{_p.AdSoyad} {_t.Value:dd.MM.yyyy} tarihinde işten çıkarılacak (kod {KodAl(kod)}). Onaylıyor musunuz?", "CyvoDor")) return false;
        IkServis.IstenCikis(_p, _t.Value.Date, KodAl(kod), _neden.Text);
        return true;
    }
}

/// <summary>
/// Yeniden işe giriş: pasif personel için yeni giriş tarihi alır. Kıdem başlangıcının
/// yeni giriş tarihine çekilmesi isteğe bağlıdır (önceki dönem tazminatı ödendiyse).
/// </summary>
public sealed class IkYenidenGirisForm : BaseKartForm
{
    protected override string EkranBaslik => "Yeniden İşe Giriş — " + _p.AdSoyad;
    private readonly IkPersonel _p;
    private readonly DateTimePicker _t = IkUi.Tarih(false);
    private readonly CheckBox _kidem = IkUi.Kutucuk("Kıdem başlangıcı yeni giriş tarihi olsun (önceki dönem tazminatı ödendiyse)");

    public IkYenidenGirisForm(IkPersonel p)
    {
        _p = p;
        ClientSize = new Size(640, 260);
    }

    protected override Control Govde()
    {
        Panel pn = new() { Dock = DockStyle.Fill, BackColor = UiTema.Panel, Padding = new Padding(4) };
        pn.Controls.Add(new Label
        {
            Text = "Son çıkış: " + IkUi.T(_p.CikisTarihi) + " — " + IkSabit.CikisKoduAdi(_p.CikisKodu),
            AutoSize = false, Size = new Size(600, 26), Location = new Point(14, IkUi.Y(0) + 4),
            Font = new Font("Segoe UI", 10F, FontStyle.Bold), ForeColor = UiTema.Vurgu
        });
        IkUi.Alan(pn, 0, 1, "Yeni Giriş Tarihi", _t);
        _kidem.Location = new Point(150, IkUi.Y(2) + 2);
        pn.Controls.Add(_kidem);
        // The checkbox starts ticked, so the seniority start moves to the new date unless the user
        // clears it.
        _kidem.Checked = true;
        return pn;
    }

    protected override void Yukle() { _t.Value = DateTime.Today; }

    protected override bool Kaydet()
    {
        // The checkbox state is passed to the service as its third argument.
        IkServis.YenidenIseGiris(_p, _t.Value.Date, _kidem.Checked);
        return true;
    }
}
