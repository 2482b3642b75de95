/*
 * Lists job applicants filtered by a date range, a status set and search text, and opens a card
 * dialog to add or edit one applicant. The list form fills the base list's hooks. Getir asks
 * IkAdayServis for rows and then filters them in memory, and SatirDegerleri turns each applicant
 * into grid cells. SicileAktar asks IkAdayServis.PersoneleDonustur for a personnel record dated
 * today, then opens that record's card. The card form copies the applicant into controls in Yukle
 * and back in Kaydet, and shows the wage and sensitive fields only when the IkYetki permissions
 * allow.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using ElmeMex.Masaustu.Common;
using ElmeMex.Masaustu.Forms;
using ElmeMex.Masaustu.IK;

namespace ElmeMex.Masaustu.Forms;

/// <summary>İşe alım ön kaydı listesi. Durum filtresiyle; adaydan Personel Sicil Kartı
/// tek tıkla üretilir (kimlik, iletişim, şube/departman/pozisyon ve yabancı dil otomatik aktarılır, aday İşe Alındı olur).</summary>
public sealed class IkAdayListForm : BaseListForm<IkAday>
{
    /// <summary>
    /// Getir reads Bas and Bit from this bar with the null-forgiving operator, so both must hold
    /// values before the first refresh.
    /// </summary>
    private readonly IkTarihBar _tarih = new(365);
    private readonly ComboBox _filtre = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 170, Font = new Font("Segoe UI", 10F), Margin = new Padding(4, 6, 0, 0) };

    // Hazır filtreler — birden fazla durum birleştirilebilir
    private static readonly (string Ad, int[]? D)[] Filtreler =
    [
        ("Açık başvurular", new[] { 0, 1, 5, 2 }),
        ("Olumlu", new[] { 2 }),
        ("Olumsuz", new[] { 3 }),
        ("İşe alınanlar", new[] { 4 }),
        ("Tümü", null),
    ];

    protected override string EkranBaslik => "Personel Adayları";
    protected override bool EkleVar => true;
    protected override bool DuzeltVar => true;
    protected override bool SilVar => true;
    protected override bool BelgeVar => false;
    protected override string AramaIpucu => "Ad, telefon, TC, önceki iş yeri…";
    protected override string LogKaynak => "IK_ADAY";
    protected override int LogKayitId(IkAday x) => x.Id;
    protected override (string, string)? GeriAlHedef => ("IK_ADAY", "IK_ADAYID");

    protected override Control? UstFiltreBar()
    {
        // Names are added in Filtreler order, so the combo's SelectedIndex doubles as the index
        // into Filtreler in Getir.
        foreach (var f in Filtreler) _filtre.Items.Add(f.Ad);
        // The default is set before the handler is attached, so filling the combo does not trigger
        // a refresh of its own.
        _filtre.SelectedIndex = 0;
        _filtre.SelectedIndexChanged += (_, _) => Yenile();
        return _tarih.Kur(() => Yenile(), SpaUi.BarEtiket("Durum:"), _filtre);
    }

    protected override void KolonlariKur()
    {
        // The column keys ("durum" in particular) are what HucreRengi matches on, and the order
        // here must match the value order in SatirDegerleri.
        Kol("tarih", "Başvuru", 8, DataGridViewContentAlignment.MiddleCenter);
        Kol("ad", "Ad Soyad", 15);
        Kol("tel", "Telefon", 9);
        Kol("tc", "TC Kimlik No", 9, varsayilanGizli: true);
        Kol("dep", "Departman", 10);
        Kol("poz", "Pozisyon", 10);
        Kol("sube", "Şube", 8, varsayilanGizli: true);
        Kol("onc", "Önceki İş Yeri", 12);
        Kol("oncg", "Önceki Görevi", 10, varsayilanGizli: true);
        Kol("sekil", "Başvuru Şekli", 8);
        Kol("dil", "Yabancı Dil", 8, varsayilanGizli: true);
        Kol("durum", "Durum", 8);
        Kol("dosya", "Belge", 4, DataGridViewContentAlignment.MiddleCenter);
        Kol("not", "Notlar", 14, varsayilanGizli: true);
    }

    protected override IEnumerable<IkAday> Getir(GridSorgu sorgu)
    {
        // Math.Max turns a SelectedIndex of -1 (nothing selected) into 0, the first filter. A null
        // status array ("Tümü") is passed straight to the service.
        var liste = IkAdayServis.Adaylar(sorgu.Durum, _tarih.Bas!.Value.Date, _tarih.Bit!.Value.Date,
            Filtreler[Math.Max(0, _filtre.SelectedIndex)].D);
        // Empty or all-space search text returns the service list unchanged. Otherwise a row is
        // kept if any one of four fields contains the text.
        var q = sorgu.Arama.Trim();
        // Name and previous workplace are compared ignoring case under the current culture, so
        // "ahmet" matches "Ahmet Yılmaz". Phone and TC number use the default case-sensitive
        // match.
        return q.Length == 0 ? liste : liste.Where(x =>
            x.AdSoyad.Contains(q, StringComparison.CurrentCultureIgnoreCase) || x.Tel.Contains(q) ||
            x.Tckn.Contains(q) || x.OncekiIsyeri.Contains(q, StringComparison.CurrentCultureIgnoreCase));
    }

    /// <summary>
    /// Fourteen values for the fourteen columns, in column order. DepoAdi fills the "Şube" column,
    /// and a document count of zero shows as an empty cell.
    /// </summary>
    protected override object?[] SatirDegerleri(IkAday x) => new object?[]
    {
        IkUi.T(x.BasvuruTarihi), x.AdSoyad, x.Tel, x.Tckn, x.DepartmanAdi, x.PozisyonAdi, x.DepoAdi, x.OncekiIsyeri, x.OncekiGorevi,
        x.BasvuruSekli, x.YabanciDil, x.DurumAdi, x.DosyaSayisi > 0 ? x.DosyaSayisi.ToString() : "", x.Notlar,
    };

    /// <summary>
    /// Only the status column is coloured, by its displayed text. Any other status, or any other
    /// column, returns null and keeps the default colour.
    /// </summary>
    protected override Color? HucreRengi(string kolonAd, string metin) => kolonAd == "durum" ? metin switch
    {
        "Olumlu" => Color.FromArgb(22, 163, 74),
        "Olumsuz" => UiTema.Tehlike,
        "İşe Alındı" => Color.FromArgb(37, 99, 235),
        "Görüşmede" => Color.FromArgb(217, 119, 6),
        _ => null,
    } : null;

    /// <summary>
    /// The list is refreshed after the documents dialog closes, so the count in the "Belge" column
    /// is current.
    /// </summary>
    protected override IEnumerable<(string, Action<IkAday>)> EkIslemler =>
    [
        ("Sicil Kartı Oluştur", SicileAktar),
        ("Belgeler", x => { BelgeDialog.Goster(this, "IK_ADAY", x.Id, "Aday — " + x.AdSoyad); Yenile(); }),
    ];

    /// <summary>
    /// The checks run in order: create permission, an existing personnel link, an extra
    /// confirmation for status 3, then the final confirmation. Any refusal returns before anything
    /// is written.
    /// </summary>
    private void SicileAktar(IkAday x)
    {
        if (!YetkiKontrol(EkranYetkisi.Yeni, "Kayıt Ekleme")) return;
        // A PersonelId above zero means a personnel record already exists for this applicant, so a
        // second record is not created.
        if (x.PersonelId > 0) { Bilgi("Bu adaydan zaten sicil kartı oluşturulmuş."); return; }
        if (x.Durum == 3 && !Mesaj.Onay(this, "Aday “Olumsuz” durumda. Yine de sicil kartı oluşturulsun mu?", "CyvoDor")) return;
        if (!Mesaj.Onay(this, x.AdSoyad + " için bugün işe girişli Personel Sicil Kartı oluşturulsun mu?\n\nKimlik, iletişim, şube / departman / pozisyon ve yabancı dil aktarılır; aday “İşe Alındı” olur. Sicil kartı açılır, eksikleri tamamlayın.", "CyvoDor")) return;
        try
        {
            // The list is refreshed before the personnel card opens, so the applicant's new status
            // is visible however the card is closed. If the conversion throws, its message is
            // shown and neither the refresh nor the card happens.
            var id = IkAdayServis.PersoneleDonustur(x, DateTime.Today);
            Yenile();
            using var frm = new IkPersonelKartForm(id);
            frm.ShowDialog(this);
        }
        catch (Exception ex) { Bilgi(ex.Message); }
    }

    /// <summary>
    /// Permissions are read once, when the list form is created, and the same object is handed to
    /// every card it opens.
    /// </summary>
    private readonly IkYetki _y = IkYetki.Al();

    protected override void YeniEkle()
    {
        // A fresh IkAday has Id 0, which gives the card the "Yeni Personel Adayı" title.
        using var frm = new IkAdayKartForm(new IkAday(), _y);
        if (frm.ShowDialog(this) == DialogResult.OK) Yenile();
    }

    protected override void Duzenle(IkAday x)
    {
        using var frm = new IkAdayKartForm(x, _y);
        if (frm.ShowDialog(this) == DialogResult.OK) Yenile();
    }

    protected override void SilKaydi(IkAday x)
    {
        // Deletion is refused while the list is showing deleted records.
        if (SeciliDurum == KayitDurum.Silinen) { Bilgi("Bu kayıt zaten silinmiş."); return; }
        if (!Mesaj.Onay(this, "“" + x.AdSoyad + "” aday kaydı silinsin mi?", "CyvoDor")) return;
        IkAdayServis.Sil(x); Yenile();
    }
}

/// <summary>Ön kayıt kartı — başvuru tarihi, kimlik/iletişim, ikamet, önceki iş bilgisi (ücret yetkiyle), başvuru şekli, yabancı dil,
/// istenen şube/departman/pozisyon, özel nitelikli bilgi (yetkiye bağlı) ve 3 referans. TCKN 11 hane + doğrulama.</summary>
public sealed class IkAdayKartForm : BaseKartForm
{
    /// <summary>
    /// The card edits this same instance: Kaydet writes the control values into it before calling
    /// the service, so the caller's object reflects the edits.
    /// </summary>
    private readonly IkAday _x;
    private readonly IkYetki _y;
    public IkAdayKartForm(IkAday x, IkYetki y)
    {
        _x = x; _y = y;
        var wa = Screen.FromPoint(Cursor.Position).WorkingArea;
        // The height is capped at 820 or at the working area of the screen under the cursor minus
        // 40. For example, a working area 768 high gives 728.
        ClientSize = new Size(900, Math.Min(820, wa.Height - 40));
    }
    protected override string EkranBaslik => _x.Id == 0 ? "Yeni Personel Adayı" : "Aday — " + _x.AdSoyad;

    private readonly DateTimePicker _basvuru = IkUi.Tarih(false);
    private readonly TextBox _ad = IkUi.Kutu(260), _soyad = IkUi.Kutu(260), _tc = IkUi.Kutu(260), _tel = IkUi.Kutu(260),
        _mail = IkUi.Kutu(260), _il = IkUi.Kutu(260), _ilce = IkUi.Kutu(260), _adres = IkUi.Kutu(676), _not = IkUi.CokSatir(676, 44),
        _oncIs = IkUi.Kutu(260), _oncGorev = IkUi.Kutu(260), _oncMaas = IkBtUi.SayiKutu(140), _adliSebep = IkUi.Kutu(676);
    private readonly ComboBox _sekil = IkUi.Secenek(new[] { "Şahsen", "Telefon", "E-posta", "Kariyer Sitesi", "Referans", "İŞKUR", "Sosyal Medya", "Web Sitesi" }, 260),
        _dil = IkUi.Secenek("YABANCIDIL", 260),
        _durum = IkUi.Combo(260), _depo = IkUi.Combo(260), _dep = IkUi.Combo(260), _poz = IkUi.Combo(260);
    private readonly CheckBox _sigara = IkUi.Kutucuk("Sigara kullanıyor"), _alkol = IkUi.Kutucuk("Alkol kullanıyor"), _adli = IkUi.Kutucuk("Adli sicil kaydı var");
    private readonly TextBox[] _refAd = { IkUi.Kutu(230), IkUi.Kutu(230), IkUi.Kutu(230) };
    private readonly TextBox[] _refGorev = { IkUi.Kutu(220), IkUi.Kutu(220), IkUi.Kutu(220) };
    private readonly TextBox[] _refTel = { IkUi.Kutu(170), IkUi.Kutu(170), IkUi.Kutu(170) };

    protected override Control Govde()
    {
        var p = new Panel { Dock = DockStyle.Fill, BackColor = UiTema.Panel, Padding = new Padding(4), AutoScroll = true };
        IkUi.Alan(p, 0, 0, "Başvuru Tarihi", _basvuru, 0); IkUi.Alan(p, 1, 0, "Durum", _durum, 260);
        IkUi.Alan(p, 0, 1, "Adı", _ad, 260); IkUi.Alan(p, 1, 1, "Soyadı", _soyad, 260);
        IkUi.Alan(p, 0, 2, "TC Kimlik No", _tc, 260); IkUi.Alan(p, 1, 2, "Telefon", _tel, 260);
        IkUi.Alan(p, 0, 3, "E-posta", _mail, 260); IkUi.Alan(p, 1, 3, "Başvuru Şekli", _sekil, 260);
        IkUi.Alan(p, 0, 4, "İkamet İli", _il, 260); IkUi.Alan(p, 1, 4, "İkamet İlçesi", _ilce, 260);
        IkUi.Alan(p, 0, 5, "Adres", _adres, 0);
        IkUi.Alan(p, 0, 6, "Önceki İş Yeri", _oncIs, 260); IkUi.Alan(p, 1, 6, "Önceki Görevi", _oncGorev, 260);
        // Without wage permission the previous-wage box is never placed, so cell 0 of row 7 stays
        // empty.
        if (_y.UcretGor) IkUi.Alan(p, 0, 7, "Önceki Maaş", _oncMaas, 0);
        IkUi.Alan(p, 1, 7, "Yabancı Dil", _dil, 260);
        IkUi.Alan(p, 0, 8, "Düşünülen Şube", _depo, 260); IkUi.Alan(p, 1, 8, "Departman", _dep, 260);
        IkUi.Alan(p, 0, 9, "Pozisyon", _poz, 260);
        // Rows 10 and 11 hold either the sensitive checkboxes and the reason field, or, without
        // permission, a note explaining why they are hidden.
        if (_y.OzelBilgi)
        {
            _sigara.Location = new Point(150, IkUi.Y(10) + 2); p.Controls.Add(_sigara);
            _alkol.Location = new Point(330, IkUi.Y(10) + 2); p.Controls.Add(_alkol);
            _adli.Location = new Point(510, IkUi.Y(10) + 2); p.Controls.Add(_adli);
            IkUi.Alan(p, 0, 11, "Adli Sicil Sebebi", _adliSebep, 0);
        }
        else p.Controls.Add(IkUi.Not("Sigara / alkol / adli sicil bilgisi özel nitelikli veridir — görme yetkiniz yok (İK Yetkileri → Özel Bilgi).", 14, IkUi.Y(10) + 4, 820, 34));
        IkUi.Alan(p, 0, 12, "Notlar", _not, 0);
        // referanslar (3 satır: ad soyad / görev / telefon)
        var grp = EmlakUi.Grup("Referanslar (Ad / Görev / Telefon)", 8, IkUi.Y(14) - 2, 830, 128);
        // Each of the three reference rows sits 32 pixels below the previous one, with the name,
        // role and phone boxes at fixed x positions.
        for (var i = 0; i < 3; i++)
        {
            _refAd[i].Location = new Point(14, 26 + i * 32); _refGorev[i].Location = new Point(254, 26 + i * 32); _refTel[i].Location = new Point(484, 26 + i * 32);
            UiTema.Ipucu(_refAd[i], $"{i + 1}. referans adı"); UiTema.Ipucu(_refGorev[i], "görevi"); UiTema.Ipucu(_refTel[i], "telefon");
            grp.Controls.Add(_refAd[i]); grp.Controls.Add(_refGorev[i]); grp.Controls.Add(_refTel[i]);
        }
        p.Controls.Add(grp);
        // This small spacer below the group gives the auto-scrolling panel some bottom margin past
        // the reference group.
        p.Controls.Add(new Panel { Location = new Point(8, grp.Bottom), Size = new Size(10, 16), BackColor = UiTema.Panel });
        // An 11-digit TC number fits exactly; typing beyond 11 characters is blocked.
        _tc.MaxLength = 11;
        return p;
    }

    protected override void Yukle()
    {
        // The lists are filled before text values are set, so each combo can select the
        // applicant's saved id.
        IkUi.Doldur(_durum, IkAdayServis.Durumlar, _x.Durum);
        IkUi.Doldur(_depo, IkServis.Depolar(), _x.DepoId, true);
        IkUi.Doldur(_dep, IkServis.Departmanlar(KayitDurum.Aktif).Select(d => (d.Id, d.ToString())), _x.DepartmanId, true);
        IkUi.Doldur(_poz, IkServis.Pozisyonlar(KayitDurum.Aktif).Select(z => (z.Id, z.Adi)), _x.PozisyonId, true);
        // An applicant without an application date shows today's date.
        EmlakUi.TarihYaz(_basvuru, _x.BasvuruTarihi ?? DateTime.Today);
        _ad.Text = _x.Adi; _soyad.Text = _x.Soyadi; _tc.Text = _x.Tckn; _tel.Text = _x.Tel; _mail.Text = _x.Email;
        _il.Text = _x.Il; _ilce.Text = _x.Ilce; _adres.Text = _x.Adres; _not.Text = _x.Notlar;
        _oncIs.Text = _x.OncekiIsyeri; _oncGorev.Text = _x.OncekiGorevi; _oncMaas.Text = IkBtUi.Sayi(_x.OncekiMaas, 2);
        _sekil.Text = _x.BasvuruSekli; _dil.Text = _x.YabanciDil;
        _sigara.Checked = _x.Sigara; _alkol.Checked = _x.Alkol; _adli.Checked = _x.AdliSicil; _adliSebep.Text = _x.AdliSicilSebebi;
        // The loop reads indexes 0 to 2, so the applicant's reference arrays must hold at least
        // three entries.
        for (var i = 0; i < 3; i++)
        {
            _refAd[i].Text = _x.RefAd[i];
            _refGorev[i].Text = _x.RefGorev[i];
            _refTel[i].Text = _x.RefTel[i];
        }
        if (_x.PersonelId > 0) DurumYaz("Bu adaydan sicil kartı oluşturuldu.");
    }

    protected override bool Kaydet()
    {
        // Only the first name is required. Surname, phone and the other fields may be left empty.
        if (_ad.Text.Trim().Length == 0) { Uyar("Adını girin.", _ad); return false; }
        // An empty TC number skips validation. A non-empty one that fails validation can still be
        // saved if the user confirms.
        if (_tc.Text.Trim().Length > 0 && !IkSabit.TcknGecerli(_tc.Text) &&
            !Mesaj.Onay(this, "TC kimlik numarası doğrulamadan geçmedi. Yine de kaydedilsin mi?", "CyvoDor")) return false;
        _x.BasvuruTarihi = EmlakUi.TarihOku(_basvuru); _x.Durum = IkUi.Id(_durum);
        // Only the TC number is trimmed; the other text fields are stored as typed.
        _x.Adi = _ad.Text; _x.Soyadi = _soyad.Text; _x.Tckn = _tc.Text.Trim(); _x.Tel = _tel.Text; _x.Email = _mail.Text;
        _x.Il = _il.Text; _x.Ilce = _ilce.Text; _x.Adres = _adres.Text; _x.Notlar = _not.Text;
        _x.OncekiIsyeri = _oncIs.Text; _x.OncekiGorevi = _oncGorev.Text; _x.OncekiMaas = IkBtUi.Oku(_oncMaas);
        _x.BasvuruSekli = _sekil.Text; _x.YabanciDil = _dil.Text;
        _x.DepoId = IkUi.Id(_depo); _x.DepoAdi = IkUi.Ad(_depo);
        _x.DepartmanId = IkUi.Id(_dep); _x.DepartmanAdi = IkUi.Ad(_dep);
        _x.PozisyonId = IkUi.Id(_poz); _x.PozisyonAdi = IkUi.Ad(_poz);
        // The sensitive fields are written back even when they were hidden. They then keep the
        // values Yukle put into them.
        _x.Sigara = _sigara.Checked; _x.Alkol = _alkol.Checked; _x.AdliSicil = _adli.Checked; _x.AdliSicilSebebi = _adliSebep.Text;
        for (var i = 0; i < 3; i++)
        {
            _x.RefAd[i] = _refAd[i].Text;
            _x.RefGorev[i] = _refGorev[i].Text;
            _x.RefTel[i] = _refTel[i].Text;
        }
        IkAdayServis.Kaydet(_x);
        return true;
    }
}
