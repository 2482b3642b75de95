/*
 * Shows a modal card for one real-estate sales call record (EmlakGorusme), used to create a new
 * record, edit an existing one, or prefill a new one from a copy. Govde lays out the controls and
 * attaches handlers that fill customer fields from the chosen account, refilter flats by project
 * and recompute net and commission. Yukle loads the record (or a fresh one) into the controls,
 * with _yukleniyor suppressing the project and flat handlers meanwhile. Kaydet checks the caller
 * name, copies every control back into the shared _g instance and passes it to
 * EmlakServis.GorusmeKaydet.
 */
using ElmeMex.Masaustu.Emlak;

namespace ElmeMex.Masaustu.Forms;

/// <summary>
/// Emlak görüşmesi kartı. Müşteri hesabı seçilince ad, telefon ve e-posta,
/// daire seçilince daire metni doldurulur; net toplam ve komisyon
/// girilen değerlerden hesaplanır.
/// </summary>
public sealed class EmlakGorusmeKartForm : BaseKartForm
{
    /// <summary>
    /// A positive value means an existing record is being edited; 0 means a new record.
    /// </summary>
    private readonly int _id;
    /// <summary>
    /// Source record whose fields prefill a new record; the constructor forces it to 0 when
    /// editing.
    /// </summary>
    private readonly int _kopyaId;
    /// <summary>
    /// The record being edited. It starts as a fresh instance, Yukle replaces it when a source
    /// record is found, and Kaydet writes every field into it before saving.
    /// </summary>
    private EmlakGorusme _g = new();

    /// <summary>
    /// Loaded once and used both for the currency combo and for the default currency in Yukle.
    /// </summary>
    private readonly List<string> _dovizler = EmlakServis.Dovizler();

    private readonly DateTimePicker _tarih = EmlakUi.TarihKutu();

    private readonly DateTimePicker _saat = new()
    {
        Format = DateTimePickerFormat.Time, ShowUpDown = true, Width = 95,
    };

    private readonly EmlakHesapKutu _musteriHesap = new(300);
    private readonly TextBox _musteri = UretimUi.Kutu(300);
    private readonly TextBox _tel = UretimUi.Kutu(140);
    private readonly TextBox _mail = UretimUi.Kutu(300);
    private readonly TextBox _ulke = UretimUi.Kutu(140);
    private readonly TextBox _sehir = UretimUi.Kutu(140);

    private readonly TextBox _daireMetin = UretimUi.Kutu(140);
    private readonly ComboBox _proje = UretimUi.Combo(300);
    private readonly ComboBox _daire = UretimUi.Combo(300);

    private readonly ComboBox _personel = UretimUi.Combo(300);
    private readonly ComboBox _emlakci = UretimUi.Combo(300);

    private readonly TextBox _liste = UretimUi.Kutu(120);
    private readonly ComboBox _dvz;
    private readonly TextBox _ind = UretimUi.Kutu(70);
    private readonly TextBox _net = UretimUi.Kutu(120);
    private readonly TextBox _komOran = UretimUi.Kutu(70);
    private readonly TextBox _komTutar = UretimUi.Kutu(120);

    private readonly CheckBox _transfer = new() { Text = "Transfer var", AutoSize = true, ForeColor = UiTema.Metin };
    private readonly CheckBox _konaklama = new() { Text = "Konaklama var", AutoSize = true, ForeColor = UiTema.Metin };
    private readonly CheckBox _vip = new() { Text = "VIP müşteri", AutoSize = true, ForeColor = UiTema.Metin };

    private readonly TextBox _musteriNot = Memo();
    private readonly TextBox _emlakciNot = Memo();
    private readonly TextBox _genelNot = Memo();

    /// <summary>Yükleme sırasında proje/daire seçim olaylarını susturur.</summary>
    private bool _yukleniyor;

    public EmlakGorusmeKartForm(int id, int kopyaId = 0)
    {
        _id = id;
        // For example, (5, 9) edits record 5 and ignores 9, while (0, 9) opens a new record
        // prefilled from record 9.
        _kopyaId = id > 0 ? 0 : kopyaId;
        // This is built in the constructor because a field initializer cannot read the instance
        // field _dovizler.
        _dvz = EmlakUi.DovizCombo(80, _dovizler);
        ClientSize = new Size(960, 620);
    }

    protected override string EkranBaslik => _id > 0 ? "Satış Görüşmesi Düzelt" : "Yeni Satış Görüşmesi";

    private static TextBox Memo() => new()
    {
        Size = new Size(400, 52), Multiline = true, ScrollBars = ScrollBars.Vertical,
        BorderStyle = BorderStyle.FixedSingle, Font = new Font("Segoe UI", 10f),
        BackColor = UiTema.KutuZemin,
    };

    protected override Control Govde()
    {
        // Rows are 34 px apart starting at 26, so Y(0)=26, Y(5)=196 and Y(11)=400.
        static int Y(int i) => 26 + i * 34;

        var govde = new Panel { Dock = DockStyle.Fill, BackColor = UiTema.Panel, AutoScroll = true };

        var grup = EmlakUi.Grup("Görüşme Bilgileri", 10, 6, 935, 470);
        govde.Controls.Add(grup);

        EmlakUi.Alan(grup, "Tarih", 12, _tarih, 130, Y(0));
        _saat.Location = new Point(265, Y(0));
        grup.Controls.Add(_saat);

        EmlakUi.Alan(grup, "Müşteri Hesabı", 12, _musteriHesap, 130, Y(1));
        EmlakUi.Alan(grup, "Arayan Müşteri", 12, _musteri, 130, Y(2));
        EmlakUi.Alan(grup, "Telefon", 12, _tel, 130, Y(3));
        EmlakUi.Alan(grup, "e-Mail", 12, _mail, 130, Y(4));
        EmlakUi.Alan(grup, "Ülke", 12, _ulke, 130, Y(5));
        EmlakUi.Alan(grup, "Şehir", 297, _sehir, 360, Y(5));
        _sehir.Width = 100; _ulke.Width = 140;

        EmlakUi.Alan(grup, "Proje", 12, _proje, 130, Y(6));
        EmlakUi.Alan(grup, "Daire", 12, _daire, 130, Y(7));
        EmlakUi.Alan(grup, "Daire (Not)", 12, _daireMetin, 130, Y(8));

        EmlakUi.Alan(grup, "İlgili Personel", 12, _personel, 130, Y(9));
        EmlakUi.Alan(grup, "İlgili Emlakçı", 12, _emlakci, 130, Y(10));

        _transfer.Location = new Point(130, Y(11) + 4);
        grup.Controls.Add(_transfer);
        _konaklama.Location = new Point(240, Y(11) + 4);
        grup.Controls.Add(_konaklama);
        _vip.Location = new Point(360, Y(11) + 4);
        grup.Controls.Add(_vip);

        // Sağ sütun.
        EmlakUi.Alan(grup, "Liste Fiyatı", 470, _liste, 580, Y(0));
        _dvz.Location = new Point(708, Y(0));
        grup.Controls.Add(_dvz);
        EmlakUi.Alan(grup, "İndirim %", 470, _ind, 580, Y(1));
        EmlakUi.Alan(grup, "Net Toplam", 470, _net, 580, Y(2));
        EmlakUi.Alan(grup, "Komisyon %", 470, _komOran, 580, Y(3));
        EmlakUi.Alan(grup, "Komisyon", 660, _komTutar, 730, Y(3));
        _komTutar.Width = 110;

        grup.Controls.Add(UretimUi.Etiket("Müşteri Notu", 470, Y(4)));
        _musteriNot.Location = new Point(470, Y(4) + 22);
        grup.Controls.Add(_musteriNot);

        // The note boxes are 52 px tall, so each label is pushed down to clear the memo above it:
        // the first memo spans 158–210, the second label sits at 244 with its memo at 266–318, and
        // the third label sits at 324 with its memo at 346.
        grup.Controls.Add(UretimUi.Etiket("Emlakçı Notu", 470, Y(6) + 14));
        _emlakciNot.Location = new Point(470, Y(6) + 36);
        grup.Controls.Add(_emlakciNot);

        grup.Controls.Add(UretimUi.Etiket("Genel Not", 470, Y(8) + 26));
        _genelNot.Location = new Point(470, Y(8) + 48);
        grup.Controls.Add(_genelNot);

        // Müşteri seçilince hesap bilgilerinden ad, telefon ve e-postayı doldur.
        _musteriHesap.Degisti += () =>
        {
            // Nothing changes when the lookup returns null. The name is always overwritten, but
            // phone and e-mail are replaced only when the account has non-empty values, so
            // anything typed by hand is otherwise kept.
            var hesap = EmlakServis.HesapBilgi(_musteriHesap.HesapId);
            if (hesap is null) return;
            _musteri.Text = hesap.Adi;
            if (hesap.Gsm.Length > 0) _tel.Text = hesap.Gsm;
            if (hesap.Email.Length > 0) _mail.Text = hesap.Email;
        };

        // Proje seçilince daire listesini süz; daire seçilince daire metnini doldur.
        _proje.SelectedIndexChanged += (_, _) =>
        {
            // Outside loading, a project change rebuilds the flat list for that project with 0 as
            // the selection, which discards the previously chosen flat.
            if (_yukleniyor) return;
            EmlakUi.GrupDoldur(_daire, EmlakServis.Daireler(EmlakUi.GrupId(_proje)), 0);
        };
        _daire.SelectedIndexChanged += (_, _) =>
        {
            if (_yukleniyor) return;
            // The flat note takes the flat's code, or its name when the code is empty.
            if (_daire.SelectedItem is EmlakGrup g)
                _daireMetin.Text = g.Kodu.Length > 0 ? g.Kodu : g.Adi;
        };

        // İndirim/net hesabı: liste fiyatı ve indirim değişince tetikle.
        foreach (var k in new[] { _liste, _ind })
        {
            // Net is recomputed only when the list price or discount box loses focus, and that
            // recomputation overwrites any net value typed by hand.
            k.Leave += (_, _) => NetHesapla();
        }
        _komOran.Leave += (_, _) =>
        {
            // Commission is computed from the current net only when the rate is above 0; a rate of
            // 0 leaves the amount as typed. For example, net 200000 at rate 3 gives 6000.00.
            // Changing the price later does not refresh it until this box is left again.
            if (EmlakUi.Sayi(_komOran) > 0)
                _komTutar.Text = EmlakUi.SayiYaz(Math.Round(EmlakUi.Sayi(_net) * EmlakUi.Sayi(_komOran) / 100m, 2));
        };
        return govde;
    }

    /// <summary>Net toplam = liste fiyatı × (1 − indirim%); liste fiyatı sıfırsa dokunmaz.</summary>
    private void NetHesapla()
    {
        var liste = EmlakUi.Sayi(_liste);
        var ind = EmlakUi.Sayi(_ind);
        // For example, a list price of 150000 with a 10 discount gives 150000 × 90 / 100 =
        // 135000.00.
        if (liste > 0)
            _net.Text = EmlakUi.SayiYaz(Math.Round(liste * (100m - ind) / 100m, 2));
    }

    protected override void Yukle()
    {
        // The GrupDoldur calls below raise SelectedIndexChanged, and this flag stops them from
        // reloading flats or overwriting the flat note during loading.
        _yukleniyor = true;
        // The source is the edited record, or else the copy source; with neither, no lookup is
        // made.
        var kaynakId = _id > 0 ? _id : _kopyaId;
        var g = kaynakId > 0 ? EmlakServis.GorusmeGetir(kaynakId) : null;
        if (g is not null)
        {
            _g = g;
            // When copying, Id is reset to 0 so the save creates a new record, and the date and
            // time are reset to now.
            if (_id <= 0)
            {
                _g.Id = 0;
                _g.Tarih = DateTime.Today;
                _g.Saat = DateTime.Now.TimeOfDay;
            }
        }
        else
        {
            // A new record gets the current time and the default currency from the loaded list.
            _g.Saat = DateTime.Now.TimeOfDay;
            _g.Doviz = EmlakServis.VarsayilanDoviz(_dovizler);
        }
        _tarih.Value = _g.Tarih;
        // A null time is shown as midnight.
        _saat.Value = DateTime.Today + (_g.Saat ?? TimeSpan.Zero);

        // The account box is set only for a positive id, and its display text is empty when the
        // account lookup fails.
        if (_g.ArayanMusteriId > 0)
            _musteriHesap.Ata(_g.ArayanMusteriId, EmlakServis.HesapBilgi(_g.ArayanMusteriId)?.ToString() ?? "");
        _musteri.Text = _g.ArayanMusteri;
        _tel.Text = _g.Telefon;
        _mail.Text = _g.Email;
        _ulke.Text = _g.Ulke;
        _sehir.Text = _g.Sehir;

        EmlakUi.GrupDoldur(_proje, EmlakServis.Projeler(), _g.ProjeId);
        // The flat list is filled for the stored project with the stored flat selected. The flat
        // note is then set directly because its handler is muted during loading.
        EmlakUi.GrupDoldur(_daire, EmlakServis.Daireler(_g.ProjeId), _g.DaireId);
        _daireMetin.Text = _g.Daire;

        // Only active representatives are offered, and the same list feeds both the staff and the
        // agent combo.
        var temsilciler = EmlakServis.Temsilciler(ElmeMex.Masaustu.Common.KayitDurum.Aktif);
        EmlakUi.TemsilciDoldur(_personel, temsilciler, _g.IlgiliPersonelId);
        EmlakUi.TemsilciDoldur(_emlakci, temsilciler, _g.IlgiliEmlakciId);

        _liste.Text = EmlakUi.SayiYaz(_g.ListeFiyati);
        _dvz.Text = _g.Doviz;
        _ind.Text = EmlakUi.SayiYaz(_g.IndirimYuzde);
        _net.Text = EmlakUi.SayiYaz(_g.NetToplam);
        _komOran.Text = EmlakUi.SayiYaz(_g.KomisyonOran);
        _komTutar.Text = EmlakUi.SayiYaz(_g.KomisyonTutar);

        _transfer.Checked = _g.TransferVarMi;
        _konaklama.Checked = _g.KonaklamaVarMi;
        _vip.Checked = _g.VipMusteri;
        _musteriNot.Text = _g.MusteriNotu;
        _emlakciNot.Text = _g.EmlakciNotu;
        _genelNot.Text = _g.GenelNot;
        // Cleared only after every control is set, which re-enables the cascading handlers.
        _yukleniyor = false;
    }

    protected override bool Kaydet()
    {
        // The caller name is the only required field, and returning false here leaves _g
        // untouched.
        if (_musteri.Text.Trim().Length == 0)
        {
            Uyar("Arayan müşteri adını girin.", _musteri);
            return false;
        }
        // Only the date part is kept here; the time of day comes separately from _saat.
        _g.Tarih = _tarih.Value.Date;
        _g.Saat = _saat.Value.TimeOfDay;
        _g.ArayanMusteriId = _musteriHesap.HesapId;
        _g.ArayanMusteri = _musteri.Text;
        _g.Telefon = _tel.Text;
        _g.Email = _mail.Text;
        _g.Ulke = _ulke.Text;
        _g.Sehir = _sehir.Text;
        _g.ProjeId = EmlakUi.GrupId(_proje);
        _g.DaireId = EmlakUi.GrupId(_daire);
        _g.Daire = _daireMetin.Text;
        _g.IlgiliPersonelId = EmlakUi.TemsilciId(_personel);
        // The display name is stored alongside the id; it is empty when nothing is selected or the
        // item is not a SatisTemsilci.
        _g.IlgiliPersonel = (_personel.SelectedItem as SatisTemsilci)?.AdSoyad ?? "";
        _g.IlgiliEmlakciId = EmlakUi.TemsilciId(_emlakci);
        _g.IlgiliEmlakci = (_emlakci.SelectedItem as SatisTemsilci)?.AdSoyad ?? "";

        // The numbers are saved as read from the boxes and are not recomputed, so net and
        // commission are stored exactly as shown.
        _g.ListeFiyati = EmlakUi.Sayi(_liste);
        _g.Doviz = _dvz.Text.Trim();
        _g.IndirimYuzde = EmlakUi.Sayi(_ind);
        _g.NetToplam = EmlakUi.Sayi(_net);
        _g.KomisyonOran = EmlakUi.Sayi(_komOran);
        _g.KomisyonTutar = EmlakUi.Sayi(_komTutar);

        _g.TransferVarMi = _transfer.Checked;
        _g.KonaklamaVarMi = _konaklama.Checked;
        _g.VipMusteri = _vip.Checked;
        _g.MusteriNotu = _musteriNot.Text;
        _g.EmlakciNotu = _emlakciNot.Text;
        _g.GenelNot = _genelNot.Text;

        // A record with Id 0 (new or copied) is saved as a new record; otherwise the existing one
        // is updated.
        EmlakServis.GorusmeKaydet(_g);
        return true;
    }
}
