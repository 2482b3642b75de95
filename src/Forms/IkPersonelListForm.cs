/*
 * Personnel list screen built on the shared list form. A top bar lets the user pick year, month
 * and SGK workplace; each change is saved through IkDonemServis, and a label shows that period's
 * payroll status and whether it is closed. The stored period in _donem is shared state: the row
 * filter, the status label and the payroll actions all read it, and it is replaced only after a
 * save succeeds. Wage columns and wage values both depend on the same permission check, so the
 * columns and row values stay aligned. Row actions cover exit, rehire, single-person payroll,
 * payslip preview and document printing.
 */
using ElmeMex.Masaustu.Auth;
using ElmeMex.Masaustu.Common;
using ElmeMex.Masaustu.IK;

namespace ElmeMex.Masaustu.Forms;

/// <summary>Personel listesi; üst barda çalışma dönemi ve SGK işyeri seçimi,
/// seçilen dönemin bordro durumu.</summary>
public sealed class IkPersonelListForm : BaseListForm<IkPersonel>
{
    /// <summary>
    /// Guards the combo change handlers. It stays false while the combos are filled in code, so
    /// filling them does not call DonemSec and save a period. It is set true at the end of
    /// UstFiltreBar and restored in DonemSec's finally block.
    /// </summary>
    private bool _hazir;
    /// <summary>
    /// Permission snapshot taken once per form. UcretGor decides both the wage columns in
    /// KolonlariKur and the wage values in SatirDegerleri, so both use the same answer for the life
    /// of the form.
    /// </summary>
    private readonly ElmeMex.Masaustu.IK.IkYetki _y =
        ElmeMex.Masaustu.IK.IkYetki.Al();
    private readonly ComboBox _yil = IkDonemUi.Yil();
    private readonly ComboBox _ay = IkDonemUi.Ay();
    private readonly ComboBox _isyeri = new()
    {
        DropDownStyle = ComboBoxStyle.DropDownList,
        Width = 220,
        Font = new Font("Segoe UI", 10F),
        Margin = new Padding(4, 6, 0, 0),
    };
    private readonly Label _donemDurum = new()
    {
        AutoSize = true,
        Margin = new Padding(14, 11, 0, 0),
        Font = new Font("Segoe UI", 9.5F, FontStyle.Bold),
    };
    /// <summary>
    /// The currently stored working period. It starts from the service and is reloaded only after
    /// IkDonemServis.Kaydet succeeds.
    /// </summary>
    private IkCalismaDonemi _donem = IkDonemServis.Al();

    public IkPersonelListForm()
    {
        IkMerkezSenkron.ArkaPlandaBirKez();
    }

    protected override Control UstFiltreBar()
    {
        FlowLayoutPanel bar = new()
        {
            Dock = DockStyle.Top,
            Height = 44,
            Padding = new Padding(8, 4, 8, 0),
            BackColor = UiTema.Panel,
            WrapContents = false,
        };
        // Filling happens before the handlers are attached and before _hazir turns true, so
        // selecting the initial values saves nothing.
        IkDonemUi.Doldur(_yil, _ay, _donem.AyBas);
        // Id 0 stands for all workplaces; Getir and DonemDurumGoster treat IsyeriId 0 as no
        // workplace filter.
        _isyeri.Items.Add(new IkUi.Secim(0, "— tüm işyerleri —"));
        try
        {
            foreach (IkIsyeri i in IkServis.Isyerleri(KayitDurum.Aktif))
                _isyeri.Items.Add(new IkUi.Secim(i.Id, i.Adi));
        }
        catch
        {
            // İşyerleri okunamazsa yalnız "tüm işyerleri" seçeneği kalır.
        }
        IkUi.Sec(_isyeri, _donem.IsyeriId);

        bar.Controls.Add(SpaUi.BarEtiket("Çalışma Dönemi:"));
        bar.Controls.Add(_yil);
        bar.Controls.Add(_ay);
        bar.Controls.Add(SpaUi.BarEtiket("SGK İşyeri:"));
        bar.Controls.Add(_isyeri);
        bar.Controls.Add(_donemDurum);

        // All three combos share one handler, and any change re-saves the whole
        // year/month/workplace triple.
        foreach (ComboBox cb in new[] { _yil, _ay, _isyeri })
            cb.SelectedIndexChanged += (_, _) => { if (_hazir) DonemSec(); };

        _hazir = true;
        DonemDurumGoster();
        return bar;
    }

    /// <summary>
    /// Reads the three combos and saves them as the period. On failure it shows the error and puts
    /// the combos back to the stored period with _hazir off, so the restore does not call DonemSec
    /// again. The finally block re-arms the flag even if refilling throws. The status label and
    /// grid are refreshed on both paths.
    /// </summary>
    private void DonemSec()
    {
        int yil = IkDonemUi.YilDeger(_yil);
        int ay = IkDonemUi.AyDeger(_ay);
        int isyeriId = IkUi.Id(_isyeri);
        try
        {
            IkDonemServis.Kaydet(yil, ay, isyeriId);
            // Re-read from the service instead of built from the combo values, so _donem reflects
            // what was actually stored.
            _donem = IkDonemServis.Al();
        }
        catch (Exception ex)
        {
            Bilgi(ex.Message);
            // Seçimi kayıtlı döneme geri çek (olayları tetiklemeden).
            _hazir = false;
            try
            {
                IkDonemUi.Doldur(_yil, _ay, _donem.AyBas);
                IkUi.Sec(_isyeri, _donem.IsyeriId);
            }
            finally
            {
                _hazir = true;
            }
        }
        DonemDurumGoster();
        Yenile();
    }

    /// <summary>
    /// Builds the status text from the period name. Payroll status is added only when a specific
    /// workplace is chosen, because the payroll header is looked up per workplace. Approved payroll
    /// turns the label green; a closed period then overrides this with amber. For example, an
    /// approved, closed period shows "… · bordro ONAYLI · KAPANMIŞ DÖNEM" in amber.
    /// </summary>
    private void DonemDurumGoster()
    {
        try
        {
            string metin = _donem.Ad;
            Color renk = UiTema.Metin;
            if (_donem.IsyeriId > 0)
            {
                IkBordroBaslik? b = IkBordroServis.Baslik(_donem.Yil, _donem.Ay, _donem.IsyeriId);
                metin += b == null ? "  ·  bordro hesaplanmadı" : "  ·  bordro " + (b.Onayli ? "ONAYLI" : "taslak");
                if (b?.Onayli == true) renk = Color.FromArgb(22, 163, 74);
            }
            if (IkDonemServis.Kapali(_donem.Yil, _donem.Ay, _donem.IsyeriId))
            {
                metin += "  ·  KAPANMIŞ DÖNEM";
                renk = Color.FromArgb(217, 119, 6);
            }
            _donemDurum.Text = metin;
            _donemDurum.ForeColor = renk;
        }
        catch
        {
            // On any error only the name is shown, and the colour from the previous call is kept.
            _donemDurum.Text = _donem.Ad;
        }
    }

    protected override string EkranBaslik => "Personeller";
    protected override bool EkleVar => true;
    protected override bool DuzeltVar => true;
    protected override bool SilVar => true;
    protected override bool BelgeVar => false;
    protected override string AramaIpucu => "Ad, soyad, TC, sicil no, telefon…";
    protected override string LogKaynak => "IK_PERSONEL";
    protected override int LogKayitId(IkPersonel x) => x.Id;
    protected override (string, string)? GeriAlHedef => ("IK_PERSONEL", "IK_PERSONELID");

    /// <summary>
    /// Column order must match the value order in SatirDegerleri. The wage columns are added last,
    /// so SatirDegerleri appends their values at the end as well.
    /// </summary>
    protected override void KolonlariKur()
    {
        Kol("sicil", "Sicil No", 7, DataGridViewContentAlignment.MiddleLeft, null, null, false);
        Kol("ad", "Adı Soyadı", 16, DataGridViewContentAlignment.MiddleLeft, null, null, false);
        Kol("tc", "TC Kimlik No", 9, DataGridViewContentAlignment.MiddleLeft, null, null, false);
        Kol("dep", "Departman", 11, DataGridViewContentAlignment.MiddleLeft, null, null, false);
        Kol("poz", "Pozisyon", 11, DataGridViewContentAlignment.MiddleLeft, null, null, false);
        Kol("unvan", "Ünvan", 10, DataGridViewContentAlignment.MiddleLeft, null, null, true);
        Kol("sube", "Şube", 10, DataGridViewContentAlignment.MiddleLeft, null, null, false);
        Kol("isy", "SGK İşyeri", 10, DataGridViewContentAlignment.MiddleLeft, null, null, true);
        Kol("giris", "İşe Giriş", 8, DataGridViewContentAlignment.MiddleCenter, null, null, false);
        Kol("kidem", "Kıdem", 8, DataGridViewContentAlignment.MiddleLeft, null, null, false);
        Kol("cikis", "Çıkış Tarihi", 8, DataGridViewContentAlignment.MiddleCenter, null, null, false);
        Kol("ckod", "Çıkış Kodu", 6, DataGridViewContentAlignment.MiddleCenter, null, null, true);
        Kol("tel", "Cep Telefonu", 9, DataGridViewContentAlignment.MiddleLeft, null, null, false);
        Kol("yon", "Yönetici", 10, DataGridViewContentAlignment.MiddleLeft, null, null, true);
        Kol("szl", "Sözleşme", 8, DataGridViewContentAlignment.MiddleLeft, null, null, true);
        Kol("kanun", "SGK Kanun", 6, DataGridViewContentAlignment.MiddleCenter, null, null, true);
        Kol("grup", "Personel Grubu", 8, DataGridViewContentAlignment.MiddleLeft, null, null, true);
        // Ücret kolonları yalnız İK "Ücret" yetkisi olanlara.
        if (_y.UcretGor)
        {
            Kol("ucret", "Ücret", 8, DataGridViewContentAlignment.MiddleRight, "N2", null, false);
            Kol("utip", "Ücret Tipi", 7, DataGridViewContentAlignment.MiddleLeft, null, null, true);
        }
    }

    /// <summary>
    /// The workplace filter is applied in memory after the status and search query. A value of 0
    /// returns the whole list.
    /// </summary>
    protected override IEnumerable<IkPersonel> Getir(GridSorgu sorgu)
    {
        List<IkPersonel> liste = IkServis.Personeller(sorgu.Durum, sorgu.Arama);
        if (_donem.IsyeriId != 0)
            return liste.Where(p => p.IsyeriId == _donem.IsyeriId);
        return liste;
    }

    /// <summary>
    /// Seniority starts at KidemBaslangic, falling back to the hire date, and returns empty if
    /// neither is set. It ends at the exit date, or today for people still employed. For example, 2
    /// years 3 months gives "2 yıl 3 ay", and 0 years 5 months gives "5 ay".
    /// </summary>
    public static string KidemMetni(IkPersonel x)
    {
        if ((x.KidemBaslangic ?? x.IseGirisTarihi) is not DateTime bas) return "";
        var (yil, ay, _) = IkSabit.Kidem(bas, x.CikisTarihi ?? DateTime.Today);
        return yil > 0 ? $"{yil} yıl {ay} ay" : $"{ay} ay";
    }

    protected override object[] SatirDegerleri(IkPersonel x)
    {
        // These 17 values line up one-to-one with the 17 fixed columns. The contract cell shows
        // the type name, plus "→ end date" when an end date exists.
        List<object> d =
        [
            x.SicilNo, x.AdSoyad, x.Tckn, x.DepartmanAdi, x.PozisyonAdi, x.UnvanAdi,
            x.DepoAdi, x.IsyeriAdi, IkUi.T(x.IseGirisTarihi), KidemMetni(x),
            IkUi.T(x.CikisTarihi), x.CikisKodu, x.CepTel, x.YoneticiAdi,
            IkSabit.Ad(IkSabit.SozlesmeTurleri, x.SozlesmeTuru)
                + (x.SozlesmeBitis.HasValue ? " → " + IkUi.T(x.SozlesmeBitis) : ""),
            x.SgkKanunKodu, x.PersonelGrubu,
        ];
        if (_y.UcretGor)
        {
            d.Add(x.Ucret);
            // The wage type and gross/net text are shown only for a positive wage; otherwise the
            // cell stays empty.
            d.Add(x.Ucret > 0
                ? IkSabit.Ad(IkSabit.UcretTipleri, x.UcretTipi) + " " + IkSabit.Ad(IkSabit.BrutNet, x.UcretBrutNet)
                : "");
        }
        return [.. d];
    }

    /// <summary>
    /// Any state other than Aktif or Pasif is worded as deleted records.
    /// </summary>
    protected override string OzetMetni(IReadOnlyList<IkPersonel> kayitlar) => SeciliDurum switch
    {
        KayitDurum.Aktif => $"{kayitlar.Count} çalışan personel",
        KayitDurum.Pasif => $"{kayitlar.Count} işten ayrılmış personel",
        _ => $"{kayitlar.Count} silinmiş kayıt",
    };

    /// <summary>
    /// Each action receives the clicked row's person. Printing and payslips may widen this to the
    /// multi-selection.
    /// </summary>
    protected override IEnumerable<(string, Action<IkPersonel>)> EkIslemler =>
    [
        ("İşten Çıkış", IstenCikis),
        ("Yeniden İşe Al", YenidenIseAl),
        ("Bordro Oluştur", BordroOlustur),
        ("Hesap Pusulası", HesapPusulasi),
        ("Belge Yazdır", BelgeBas),
    ];

    /// <summary>Seçili personel için dönem bordrosu (yalnız bu kişinin satırı)
    /// oluşturur ya da mevcut satırı yeniden hesaplar.</summary>
    private void BordroOlustur(IkPersonel x)
    {
        // Three gates run in order: the HR wage permission, then any one of the new, edit or save
        // screen rights, and finally the Sil value. Sil 0 (active) and -1 (left the company) pass;
        // any other value is treated as deleted.
        if (!_y.UcretGor)
        {
            Bilgi("Bordro oluşturmak için İK “Ücret” yetkisi gerekir (Kullanıcı Tanımları → İK Yetkileri).");
            return;
        }
        if (!YetkiKontrol(EkranYetkisi.Yeni || EkranYetkisi.Duzelt || EkranYetkisi.Kaydet, "Bordro Oluşturma")) return;
        if (x.Sil is not (0 or -1))
        {
            Bilgi("Silinmiş personel için bordro oluşturulamaz.");
            return;
        }

        // Whether a row already exists for this person and period decides the question: a
        // recalculation for an existing row, or creation for a new one.
        var mevcut = IkBordroServis.KisiSatir(_donem.Yil, _donem.Ay, x);
        string isyeri = x.IsyeriAdi.Length > 0 ? x.IsyeriAdi : "işyeri atanmamış";
        string soru;
        if (mevcut.HasValue)
        {
            soru = x.AdSoyad + " — " + _donem.Ad + " bordrosu zaten var. Satırı YENİDEN hesaplansın mı?\n\n(Elle girilen mesai / ek kazanç değerleri korunur.)";
        }
        else
        {
            string cikis = x.CikisTarihi is DateTime ct
                ? $"\n\nİşten çıkış: {ct:dd.MM.yyyy} — SGK günü çıkış tarihine göre kıst hesaplanır; kıdem / ihbar / izin ücreti "
                  + "“Kıdem / İhbar Tazminatı” ekranından bu bordroya ek kazanç olarak işlenir."
                : "";
            soru = $"{x.AdSoyad} için {_donem.Ad} bordrosu ({isyeri}) oluşturulsun mu?" + cikis
                + "\n\nDönemin diğer personeli bu bordroya girmez; toplu bordro için Bordro ekranında “Hesapla” kullanın.";
        }
        if (!Mesaj.Onay(this, soru, "CyvoDor")) return;

        try
        {
            Cursor = Cursors.WaitCursor;
            var (baslik, satir, uyarilar) = IkBordroServis.KisiBordroOlustur(_donem.Yil, _donem.Ay, x.Id);
            // The cursor is reset here so the warning box does not show a wait cursor; the finally
            // block also covers the exception path.
            Cursor = Cursors.Default;
            if (uyarilar.Count > 0)
                Bilgi("Bordro hesaplandı.\n\n" + string.Join("\n", uyarilar.Take(20)));
            using var f = new IkBordroDetayForm(satir, baslik, _donem.Ad, isyeri);
            f.ShowDialog(this);
            // Refreshed because a payroll header may now exist, so "bordro hesaplanmadı" can
            // become "taslak".
            DonemDurumGoster();
        }
        catch (Exception ex)
        {
            Bilgi(ex.Message);
        }
        finally
        {
            Cursor = Cursors.Default;
        }
    }

    /// <summary>Seçili personellerin (seçim yoksa satırdaki kişinin) dönem bordro
    /// satırlarından hesap pusulası önizlemesi; yalnız ilk bulunan işyeri bordrosu.</summary>
    private void HesapPusulasi(IkPersonel x)
    {
        if (!_y.UcretGor)
        {
            Bilgi("Hesap pusulası için İK “Ücret” yetkisi gerekir.");
            return;
        }
        if (!YetkiKontrol(EkranYetkisi.Yazdir, "Yazdırma")) return;
        try
        {
            // With zero or one selected row the clicked person is used; with several selected
            // rows, all of them are used.
            IReadOnlyList<IkPersonel> kisiler = SeciliKayitlar.Count <= 1 ? [x] : SeciliKayitlar;
            List<IkBordroSatir> satirlar = [];
            IkBordroBaslik? baslik = null;
            List<string> atlanan = [];
            foreach (IkPersonel p in kisiler)
            {
                if (IkBordroServis.KisiSatir(_donem.Yil, _donem.Ay, p) is not { } ks)
                {
                    atlanan.Add(p.AdSoyad);
                    continue;
                }
                var (pBaslik, pSatir) = ks;
                // The first header found becomes fixed. People whose rows belong to another header
                // are skipped with a note. For example, if A and B are under header 5 and C is
                // under header 7, slips are made for A and B and C is listed as skipped.
                baslik ??= pBaslik;
                if (pBaslik.Id == baslik.Id) satirlar.Add(pSatir);
                else atlanan.Add(p.AdSoyad + " (farklı işyeri bordrosu)");
            }
            // Reached when nobody had a payroll row for the period.
            if (baslik == null || satirlar.Count == 0)
            {
                Bilgi(_donem.Ad + " için bordro satırı yok — önce “Bordro Oluştur” (ya da Bordro ekranında “Hesapla”).");
                return;
            }
            if (atlanan.Count > 0)
                Bilgi("Bordrosu olmayan / ayrı işyerinde olan personel atlandı:\n" + string.Join("\n", atlanan));

            // The skipped-people notice has already been shown, so cancelling here only stops the
            // preview.
            using var d = new IkPusulaTurDialog();
            if (d.ShowDialog(this) != DialogResult.OK) return;
            IkPusulaYazdir.Onizle(satirlar, baslik, d.Tur);
        }
        catch (Exception ex)
        {
            Bilgi(ex.Message);
        }
    }

    private void BelgeBas(IkPersonel x)
    {
        if (!YetkiKontrol(EkranYetkisi.Yazdir, "Yazdırma")) return;
        // Uses the same selection rule as HesapPusulasi.
        IReadOnlyList<IkPersonel> kisiler = SeciliKayitlar.Count <= 1 ? [x] : SeciliKayitlar;
        IkPersonelBelgeYazdir.Ac(this, kisiler, _y, EkranYetkisi);
    }

    private void KartAc(int id)
    {
        // Id 0 opens an empty card for a new record. The list reloads only when the card reports
        // that it saved.
        using var f = new IkPersonelKartForm(id);
        f.ShowDialog(this);
        if (f.Kaydedildi) Yenile();
    }

    protected override void YeniEkle() => KartAc(0);

    protected override void Duzenle(IkPersonel x) => KartAc(x.Id);

    protected override void SilKaydi(IkPersonel x)
    {
        // A record already on the deleted tab cannot be deleted again.
        if (SeciliDurum == KayitDurum.Silinen)
        {
            Bilgi("Bu kayıt zaten silinmiş.");
            return;
        }
        if (!Mesaj.Onay(this, "“" + x.AdSoyad + "” sicil kaydı SİLİNSİN mi?\n\nİşten ayrılan personel için silme yerine “İşten Çıkış” kullanın — silinen kayıt raporlarda ve tarihçede görünmez.", "CyvoDor")) return;
        IkServis.PersonelSil(x);
        Yenile();
    }

    protected override void GeriAlKaydi(IkPersonel x)
    {
        // Restoring requires full authority, no matter what this screen's own rights are.
        if (!Oturum.Yetki.TamYetki)
        {
            Mesaj.Goster(this, "Geri alma yetkiniz yok (tam yetki gerekir).", "CyvoDor", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        if (!Mesaj.Onay(this, "“" + x.AdSoyad + "” geri alınsın mı?", "CyvoDor")) return;
        IkServis.PersonelGeriAl(x.Id);
        Yenile();
    }

    private void IstenCikis(IkPersonel x)
    {
        if (!YetkiKontrol(EkranYetkisi.Duzelt, "Düzeltme")) return;
        // Exit is allowed only for active records (Sil 0). Rehire accepts only Sil -1, the records
        // on the passive tab.
        if (x.Sil != 0)
        {
            Bilgi("Bu personel zaten işten ayrılmış / silinmiş.");
            return;
        }
        using var f = new IkIstenCikisForm(x);
        if (f.ShowDialog(this) == DialogResult.OK) Yenile();
    }

    private void YenidenIseAl(IkPersonel x)
    {
        if (!YetkiKontrol(EkranYetkisi.Duzelt, "Düzeltme")) return;
        if (x.Sil != -1)
        {
            Bilgi("Yeniden işe alma yalnız işten ayrılmış personel için (Pasif sekmesi).");
            return;
        }
        using var f = new IkYenidenGirisForm(x);
        if (f.ShowDialog(this) == DialogResult.OK) Yenile();
    }
}
