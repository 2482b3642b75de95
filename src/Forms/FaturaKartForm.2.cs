/*
 * Builds the body of the invoice card: one fill panel holding the header field groups, a band of
 * mode chips, the invoice line grid, a collapsible bottom panel with totals and a tab control, and
 * a floating customer list. Govde overrides the base form's body hook. It mostly places controls
 * that already exist as fields, using the Etiket and Yerlestir helpers, and then wires events for
 * the discount boxes, the totals summary and the panel toggle. The order of Controls.Add calls
 * decides how the docked panels stack. Basla is called only after the whole tree is built, just
 * before the panel is returned.
 */
using System.Windows.Forms;

namespace ElmeMex.Masaustu.Forms;

public sealed partial class FaturaKartForm : BaseKartForm
{
    protected override Control Govde()
    {
        // Row offset shared by both header groups: Y(0)=22, Y(1)=50, and Y(4)=22+4*28=134, which
        // leaves the fifth row inside the 170-pixel-high group boxes.
        int Y(int cb) => 22 + cb * 28;

        var sol = new Panel { Dock = DockStyle.Fill, BackColor = UiTema.Panel };

        var ust = new Panel { Dock = DockStyle.Top, Height = 176, BackColor = UiTema.Panel };
        var header = new GroupBox
        {
            Text = "Fatura Başlık Bilgileri", Location = new System.Drawing.Point(8, 2), Size = new System.Drawing.Size(658, 170),
            Font = new System.Drawing.Font("Segoe UI", 9f, System.Drawing.FontStyle.Bold), ForeColor = UiTema.Metin, BackColor = UiTema.Panel,
        };
        // Each row pairs a label from Etiket with a field control placed by Yerlestir at the same
        // y, so label and input stay on one line. The right-hand column starts at x 356/432.
        header.Controls.Add(Etiket("Fatura Türü", 12, Y(0))); Yerlestir(header, _fistur, 104, Y(0));
        header.Controls.Add(Etiket("Fatura No", 356, Y(0))); Yerlestir(header, _fatno, 432, Y(0));
        header.Controls.Add(Etiket("Cari Hesap", 12, Y(1))); Yerlestir(header, _cariAra, 104, Y(1));
        header.Controls.Add(Etiket("Firma", 356, Y(1))); Yerlestir(header, _firma, 432, Y(1));
        UiTema.Ipucu(_cariAra, "kod / ad yazın, listeden seçin");
        header.Controls.Add(Etiket("Fatura Ünvanı", 12, Y(2))); Yerlestir(header, _unvan, 104, Y(2));
        // The two address boxes share row 3, at x 104 and 412.
        header.Controls.Add(Etiket("Adres", 12, Y(3))); Yerlestir(header, _adres1, 104, Y(3)); Yerlestir(header, _adres2, 412, Y(3));
        header.Controls.Add(Etiket("Vd.", 12, Y(4))); Yerlestir(header, _vd, 104, Y(4));
        header.Controls.Add(Etiket("Vd No", 280, Y(4))); Yerlestir(header, _vdno, 330, Y(4));

        var tarihsube = new GroupBox
        {
            Text = "Tarih ve Şube Bilgileri", Location = new System.Drawing.Point(672, 2), Size = new System.Drawing.Size(520, 170),
            Font = new System.Drawing.Font("Segoe UI", 9f, System.Drawing.FontStyle.Bold), ForeColor = UiTema.Metin, BackColor = UiTema.Panel,
        };
        // The widths are fixed so that the controls fit the 520-wide group: Şube and Depo run from
        // x 96 to 96+410=506, and Açıklama runs from 330 to 330+178=508.
        _sube.Width = 410; _depo.Width = 410; _doviz.Width = 56; _kur.Width = 65; _aciklama.Width = 178;
        tarihsube.Controls.Add(Etiket("Tarih", 12, Y(0))); Yerlestir(tarihsube, _tarih, 96, Y(0));
        tarihsube.Controls.Add(Etiket("Proje", 226, Y(0))); Yerlestir(tarihsube, _proje, 306, Y(0));
        tarihsube.Controls.Add(Etiket("Vade", 12, Y(1))); Yerlestir(tarihsube, _vade, 96, Y(1));
        tarihsube.Controls.Add(Etiket("Masraf Mrk.", 226, Y(1))); Yerlestir(tarihsube, _masMer, 306, Y(1));
        tarihsube.Controls.Add(Etiket("Şube", 12, Y(2))); Yerlestir(tarihsube, _sube, 96, Y(2));
        tarihsube.Controls.Add(Etiket("Depo", 12, Y(3))); Yerlestir(tarihsube, _depo, 96, Y(3));
        tarihsube.Controls.Add(Etiket("Döviz", 12, Y(4))); Yerlestir(tarihsube, _doviz, 96, Y(4));
        tarihsube.Controls.Add(Etiket("Kur", 160, Y(4))); Yerlestir(tarihsube, _kur, 188, Y(4));
        tarihsube.Controls.Add(Etiket("Açıklama", 264, Y(4))); Yerlestir(tarihsube, _aciklama, 330, Y(4));

        // Neither group is docked; they sit side by side at x 8–666 and 672–1192 inside the
        // 176-high top panel.
        ust.Controls.Add(header); ust.Controls.Add(tarihsube);

        var modBand = new Panel { Dock = DockStyle.Top, Height = 38, BackColor = UiTema.Panel };
        // The size is set after Yerlestir, so these chip sizes are what finally apply; the next
        // chip starts 4 pixels after the previous one ends (8+64+4=76).
        Yerlestir(modBand, _modStok, 8, 4); _modStok.Size = new System.Drawing.Size(64, 30);
        Yerlestir(modBand, _modHizmet, 76, 4); _modHizmet.Size = new System.Drawing.Size(76, 30);
        Yerlestir(modBand, _kdvDahilChip, 160, 4); _kdvDahilChip.Size = new System.Drawing.Size(96, 30);
        modBand.Controls.Add(new Label { Text = "Fatura Satırları — boş satırda Barkod/Kod ya da AD hücresine yazıp ENTER (çoklu eşleşmede liste); Enter sonraki alana, son alandan alt satıra geçer; Del = satır sil. KDV DAHİL açıkken girilen fiyat KDV dahildir (kayıtta hariç fiyata çevrilir).", AutoSize = true, Location = new System.Drawing.Point(266, 11), ForeColor = UiTema.MetinSoluk, Font = new System.Drawing.Font("Segoe UI", 8.5f) });

        // alt and toplamGrup are assigned to fields instead of locals, so other members of this
        // partial class can reach them.
        alt = new Panel { Dock = DockStyle.Bottom, Height = 284, BackColor = UiTema.Panel };
        toplamGrup = new GroupBox
        {
            Text = "Fatura Toplamları", Dock = DockStyle.Right, Width = 300,
            Font = new System.Drawing.Font("Segoe UI", 9f, System.Drawing.FontStyle.Bold), ForeColor = UiTema.Metin, BackColor = UiTema.Panel,
            Padding = new Padding(8),
        };
        // Each call adds one totals row at the given row index. The last argument is true only for
        // the GENEL TOPLAM row.
        Satirlar("Brüt Toplam", _tBrut, 0, false); Satirlar("İndirim Tutarı", _tInd, 1, false);
        Satirlar("Ek İndirim/Masraf", _tEkIndirimBilgi, 2, false); Satirlar("Net Toplam", _tNet, 3, false);
        Satirlar("Ötv Toplam", _tOtv, 4, false); Satirlar("Öiv Toplam", _tOiv, 5, false);
        Satirlar("Kdv Toplam", _tKdv, 6, false); Satirlar("GENEL TOPLAM", _tGenel, 7, true);

        // Local aliases of the tab control and the e-invoice page, which are both held in fields.
        var efTab = _efTab; var efSayfa = _efSayfa;
        _efMukellefEt.Text = "VKN girilince e-fatura/e-arşiv olacağı otomatik kontrol edilir.";
        _efMukellefEt.ForeColor = UiTema.MetinSoluk;
        var efAltDetay = new Panel { Dock = DockStyle.Top, Height = 42, BackColor = UiTema.Panel };
        // The detail label starts hidden at y 22, under the taxpayer hint, inside the 42-high
        // strip at the top of the e-invoice page.
        _efDetayEt.Location = new System.Drawing.Point(14, 22); _efDetayEt.Visible = false;
        efAltDetay.Controls.Add(_efMukellefEt); efAltDetay.Controls.Add(_efDetayEt);
        efSayfa.Controls.Add(efAltDetay);

        efScroll = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = UiTema.Panel };
        // The empty first item lets the transmission method be left unselected.
        _efIletimYontemi.Items.AddRange(new object[] { "", "KAĞIT", "MAIL" });
        // The arguments are the label text, the control, the label x, the control x and the row.
        // The page has four column pairs at x 10/125, 345/445, 655/760 and 900/980. Where the last
        // argument is given, it is a longer wording of the short label.
        EfSatir("Web Adresi", _efWebAdresi, 345, 445, 0, null);
        EfSatir("E-Fatura Durum", _efDurum, 10, 125, 1, null);
        EfSatir("Telefon", _efTelefon, 345, 445, 1, null);
        EfSatir("Fax", _efFax, 655, 760, 1, null);
        EfSatir("E-Fatura No", _efFaturaNo, 10, 125, 2, null);
        EfSatir("Email", _efEmail, 345, 445, 2, null);
        EfSatir("1.İade Tarihi", _iade1Tarih, 655, 760, 2, "1. İade Fatura Tarihi");
        EfSatir("1.İade No", _iade1No, 900, 980, 2, "1. İade Fatura No");
        EfSatir("E-Devlet Durum", _efDevletDurum, 10, 125, 3, null);
        EfSatir("Ef.Açıklama", _efAciklama, 345, 445, 3, "E-Fatura Açıklama");
        EfSatir("2.İade Tarihi", _iade2Tarih, 655, 760, 3, "2. İade Fatura Tarihi");
        EfSatir("2.İade No", _iade2No, 900, 980, 3, "2. İade Fatura No");
        EfSatir("Fatura Türü", _efFaturaTuru, 10, 125, 4, null);
        EfSatir("Posta Kutusu", _efPostaKutusu, 345, 445, 4, null);
        EfSatir("Red Açıklama", _efRedAciklama, 655, 760, 4, null);
        EfSatir("İletim Yöntemi", _efIletimYontemi, 10, 125, 5, null);
        EfSatir("KDVsizlik", _kdvSizlikSec, 345, 445, 5, "KDVsizlik Kod/Nedeni");
        EfSatir("IBAN", _efIban, 655, 760, 5, "IBAN (Kamu için)");
        efSayfa.Controls.Add(efScroll);
        efTab.TabPages.Add(efSayfa);

        var sekEi = new TabPage("eİrsaliye Bilgileri");
        eiScroll = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = UiTema.Panel };
        // Each e-irsaliye row holds a label and field pair on the left and, optionally, a second
        // pair. Rows 7 and 9 pass null for the second pair, so they have only the left field.
        EiSatir("Satıcı Ünvanı", _eiSaticiUnvan, "Satıcı VKNO", _eiSaticiVkno, 0);
        EiSatir("Alıcı Ünvanı", _eiAliciUnvan, "Alıcı VKNO", _eiAliciVkno, 1);
        EiSatir("İşlemi Başlatan Ünvan", _eiIslemBaslatanUnvan, "Başlatan VKNO", _eiIslemBaslatanVkno, 2);
        EiSatir("Taşıyıcı Ünvan", _eiTasiyiciUnvan, "Taşıyıcı VKNO", _eiTasiyiciVkno, 3);
        EiSatir("Araç Plaka", _eiAracPlaka, "Dorse Plaka", _eiDorsePlaka, 4);
        EiSatir("Şoför Ad Soyad", _eiSoforAdSoyad, "Şoför ID", _eiSoforId, 5);
        EiSatir("Teslimat Tanım", _eiTeslimatTanim, "Taşıyıcı Posta Kutusu", _eiTasiyiciPostaKutusu, 6);
        EiSatir("Teslimat Adres", _eiTeslimatAdres, null, null, 7);
        EiSatir("Teslimat İl", _eiTeslimatIl, "Teslimat İlçe", _eiTeslimatIlce, 8);
        EiSatir("Teslimat Ülke", _eiTeslimatUlke, null, null, 9);
        sekEi.Controls.Add(eiScroll);
        efTab.TabPages.Add(sekEi);

        var sekKdv = new TabPage("Kdv Dağılımı");
        // The KDV breakdown columns use fill weights 8+18+18+56=100. The rate uses the "0.##"
        // format, so 18 shows as 18 and 8.5 as 8.5, while the amounts use N2.
        _kdvGrid.Dock = DockStyle.Fill; UiTema.IzgaraStil(_kdvGrid);
        KdvKolon("kdvo", "Kdv %", 8, DataGridViewContentAlignment.MiddleCenter, "0.##");
        KdvKolon("matrah", "Matrah", 18, DataGridViewContentAlignment.MiddleRight, "N2");
        KdvKolon("kdvt", "Kdv Tutar", 18, DataGridViewContentAlignment.MiddleRight, "N2");
        KdvKolon("toplam", "Toplam", 56, DataGridViewContentAlignment.MiddleRight, "N2");
        sekKdv.Controls.Add(_kdvGrid);
        efTab.TabPages.Add(sekKdv);

        var sekInd = new TabPage("Fatura İndirim ve Açıklamalar");
        indGrup = new GroupBox
        {
            Text = "İndirim / Masraf — Net Toplam'a yansır", Location = new System.Drawing.Point(8, 2), Size = new System.Drawing.Size(430, 170),
            Font = new System.Drawing.Font("Segoe UI", 9f, System.Drawing.FontStyle.Bold), ForeColor = UiTema.Metin, BackColor = UiTema.Panel,
        };
        // Three discount rows (−) and three expense rows (+), each with an amount box and a rate
        // box, in rows 0–5 of the group.
        IndirimSatir("(-) İndirim 1", _ind1T, _ind1O, 0);
        IndirimSatir("(-) İndirim 2", _ind2T, _ind2O, 1);
        IndirimSatir("(-) İndirim 3", _ind3T, _ind3O, 2);
        IndirimSatir("(+) Masraf 1", _ek1T, _ek1O, 3);
        IndirimSatir("(+) Masraf 2", _ek2T, _ek2O, 4);
        IndirimSatir("(+) Masraf 3", _ek3T, _ek3O, 5);
        // Each rate box is linked to the amount box of its own row, using the same pairs passed to
        // IndirimSatir above.
        OranTutarBagla(_ind1O, _ind1T);
        OranTutarBagla(_ind2O, _ind2T);
        OranTutarBagla(_ind3O, _ind3T);
        OranTutarBagla(_ek1O, _ek1T);
        OranTutarBagla(_ek2O, _ek2T);
        OranTutarBagla(_ek3O, _ek3T);
        // All twelve boxes share one handler, so a change to any rate or amount of any row runs
        // IndirimMasrafDegisti.
        foreach (var tb in new TextBox[] { _ind1T, _ind1O, _ind2T, _ind2O, _ind3T, _ind3O, _ek1T, _ek1O, _ek2T, _ek2O, _ek3T, _ek3O })
            tb.TextChanged += IndirimMasrafDegisti;
        var detayGrup = new GroupBox
        {
            Text = "Fatura Detayları", Location = new System.Drawing.Point(446, 2), Size = new System.Drawing.Size(420, 170),
            Font = new System.Drawing.Font("Segoe UI", 9f, System.Drawing.FontStyle.Bold), ForeColor = UiTema.Metin, BackColor = UiTema.Panel,
        };
        // This group uses SatirY for rows instead of the local Y helper used by the header groups.
        detayGrup.Controls.Add(Etiket("İrsaliye No", 10, SatirY(0))); Yerlestir(detayGrup, _irsaliyeNo, 110, SatirY(0));
        detayGrup.Controls.Add(Etiket("İrsaliye Tarihi", 10, SatirY(1))); Yerlestir(detayGrup, _irsaliyeTarih, 110, SatirY(1));
        detayGrup.Controls.Add(Etiket("Fiş Açıklama", 10, SatirY(2))); Yerlestir(detayGrup, _fisAciklama, 110, SatirY(2));
        detayGrup.Controls.Add(Etiket("İptal Açıklama", 10, SatirY(3))); Yerlestir(detayGrup, _iptalAciklama, 110, SatirY(3));
        sekInd.Controls.Add(indGrup);
        sekInd.Controls.Add(detayGrup);
        efTab.TabPages.Add(sekInd);

        var sekKisa = new TabPage("Fatura Kısayolları");
        kisaAkis = new FlowLayoutPanel { Dock = DockStyle.Fill, BackColor = UiTema.Panel, Padding = new Padding(12), FlowDirection = FlowDirection.LeftToRight, WrapContents = true };
        // Each shortcut button goes into the wrapping flow panel in call order. Its text shows the
        // key combination next to the action it runs.
        KisayolBtn("F1  Stok Listesi", StokListesiAc);
        KisayolBtn("Ctrl+F  Fiyat Değiştir", FiyatDegistir);
        KisayolBtn("Ctrl+S  Stok Detay", StokKartiAc);
        KisayolBtn("Ctrl+B  Barkod Bas", BarkodKuyruguEkle);
        KisayolBtn("Ctrl+D  Alış/Satış Bilgisi", AlisSatisBilgisi);
        KisayolBtn("Ctrl+Y  Yeni Stok Aç", YeniStokAc);
        KisayolBtn("Cari Ürün Eşleştirmeleri", CariUrunEslestirmeleriGoster);
        // The returned button is kept in a field; its text starts with a count of zero.
        _silinenSatirlarBtn = KisayolBtn("Silinen Satırlar (0)", SilinenSatirlariGoster);
        sekKisa.Controls.Add(kisaAkis);
        efTab.TabPages.Add(sekKisa);

        var sekVergi = new TabPage("Vergiler");
        var vergiUst = new Panel { Dock = DockStyle.Top, Height = 40, BackColor = UiTema.Panel };
        // The add and delete buttons sit 8 pixels apart (8+140=148, next at 156) in a 40-high
        // strip above the grid.
        var ekleBtn = new PosButton { Text = "+ Vergi Ekle", Size = new System.Drawing.Size(140, 30), Location = new System.Drawing.Point(8, 5), Renk = UiTema.Basari, RenkAlt = UiTema.BasariKoyu, UstMetin = System.Drawing.Color.White, Font = new System.Drawing.Font("Segoe UI", 9.5f, System.Drawing.FontStyle.Bold) };
        var silBtn = new PosButton { Text = "Seçili Satırı Sil", Size = new System.Drawing.Size(150, 30), Location = new System.Drawing.Point(156, 5), Renk = UiTema.Tehlike, RenkAlt = UiTema.TehlikeKoyu, UstMetin = System.Drawing.Color.White, Font = new System.Drawing.Font("Segoe UI", 9.5f, System.Drawing.FontStyle.Bold) };
        vergiUst.Controls.Add(ekleBtn);
        vergiUst.Controls.Add(silBtn);
        _vergiGrid.Dock = DockStyle.Fill; UiTema.IzgaraStil(_vergiGrid);
        // The tax grid's fill weights add up to 22+14+30+12+16=94. Only the rate and amount
        // columns get a format; the rest are left-aligned text.
        VergiKolon("tur", "Vergi Türü", 22, DataGridViewContentAlignment.MiddleLeft, null);
        VergiKolon("kodu", "Vergi Kodu", 14, DataGridViewContentAlignment.MiddleLeft, null);
        VergiKolon("acik", "Açıklama", 30, DataGridViewContentAlignment.MiddleLeft, null);
        VergiKolon("oran", "Oran %", 12, DataGridViewContentAlignment.MiddleRight, "0.##");
        VergiKolon("tutar", "Vergi Tutar", 16, DataGridViewContentAlignment.MiddleRight, "N2");
        // The buttons are wired here, after the grid columns exist.
        ekleBtn.Click += VergiEkleTikla;
        silBtn.Click += VergiSilTikla;
        // The fill-docked grid is added before the top strip. Docking follows reverse z-order, so
        // the strip takes its 40 pixels first and the grid fills what is left.
        sekVergi.Controls.Add(_vergiGrid);
        sekVergi.Controls.Add(vergiUst);
        efTab.TabPages.Add(sekVergi);

        var sekIslem = new TabPage("İrsaliye-Satış-Barkod");
        isbAkis = new FlowLayoutPanel { Dock = DockStyle.Fill, BackColor = UiTema.Panel, Padding = new Padding(12), FlowDirection = FlowDirection.LeftToRight, WrapContents = true };
        // Only this button's reference is kept. Its third argument follows _satis, and the hint
        // text is chosen from the same flag. The two module entries below pass a null handler and
        // false.
        _fisAktarBtn = IsIsbBtn("Satış Fişi Aktar", SatisFisiAktar, _satis, _satis ? "Son 30 gündeki bir satış fişini seçip satırlarını bu faturaya aktarır." : "Yalnız Satış Faturası'nda kullanılabilir.");
        IsIsbBtn("Servis Formu Aktar", null, false, "Bu modül CyvoDor'ta henüz yok.");
        IsIsbBtn("Barkod Hazırla", BarkodHazirlaAc, true, null);
        IsIsbBtn("İrsaliye Aktar", null, false, "Bu modül CyvoDor'ta henüz yok.");
        sekIslem.Controls.Add(isbAkis);
        efTab.TabPages.Add(sekIslem);

        var sekOdeme = new TabPage("Fatura Ödeme Tahsilat");
        var odemePnl = new Panel { Dock = DockStyle.Fill, BackColor = UiTema.Panel, Padding = new Padding(16) };
        // The payment fields are placed at fixed coordinates, with labels at x 8 and inputs at x
        // 160, in rows at y 20 and 52.
        odemePnl.Controls.Add(Etiket("Fatura Ödeme Hesabı", 8, 20)); Yerlestir(odemePnl, _odemeHesapSec, 160, 20);
        odemePnl.Controls.Add(Etiket("Ödeme Tutarı", 8, 52)); Yerlestir(odemePnl, _odemeTutar, 160, 52);
        sekOdeme.Controls.Add(odemePnl);
        efTab.TabPages.Add(sekOdeme);

        var sekIrsaliye = new TabPage("İrsaliyeler");
        _irsaliyelerGrid.Dock = DockStyle.Fill; UiTema.IzgaraStil(_irsaliyelerGrid);
        // Unlike the other grids, this one lets the user add and delete rows directly. Dates are
        // shown as dd.MM.yyyy.
        _irsaliyelerGrid.AllowUserToAddRows = true; _irsaliyelerGrid.AllowUserToDeleteRows = true;
        _irsaliyelerGrid.Columns.Add(new DataGridViewTextBoxColumn { Name = "no", HeaderText = "İrsaliye No", FillWeight = 50 });
        _irsaliyelerGrid.Columns.Add(new DataGridViewTextBoxColumn { Name = "tarih", HeaderText = "İrsaliye Tarihi", FillWeight = 50, DefaultCellStyle = { Format = "dd.MM.yyyy" } });
        sekIrsaliye.Controls.Add(_irsaliyelerGrid);
        efTab.TabPages.Add(sekIrsaliye);

        // The totals group docks to the right at 300 pixels wide inside the 284-high bottom panel,
        // next to the tab control.
        alt.Controls.Add(efTab);
        alt.Controls.Add(toplamGrup);
        // GridKur runs before the line grid is added to the panel.
        GridKur();
        sol.Controls.Add(_grid);

        var altToggleSola = new Panel { Dock = DockStyle.Bottom, Height = 34, BackColor = UiTema.Panel };
        // altToggle and altOzet are fields. The summary label is docked right, 620 wide, inside
        // the 34-high strip that holds the toggle.
        altToggle = new PosButton { Renk = UiTema.Vurgu, RenkAlt = UiTema.VurguKoyu, Size = new System.Drawing.Size(230, 28), Location = new System.Drawing.Point(8, 3), Font = new System.Drawing.Font("Segoe UI", 9f, System.Drawing.FontStyle.Bold) };
        altOzet = new Label
        {
            AutoSize = false,
            TextAlign = System.Drawing.ContentAlignment.MiddleRight, Dock = DockStyle.Right, Width = 620,
            Font = new System.Drawing.Font("Segoe UI", 10f, System.Drawing.FontStyle.Bold), ForeColor = UiTema.Metin,
        };
        altToggleSola.Controls.Add(altOzet);
        altToggleSola.Controls.Add(altToggle);
        // Each click shows or hides the bottom panel, passing the negation of the current _altAcik
        // state.
        altToggle.Click += (_, _) => AltPaneliGoster(!_altAcik);
        // A change to any of the general, net or KDV total boxes refreshes the summary, so it
        // follows the totals while the panel is collapsed.
        _tGenel.TextChanged += (_, _) => OzetGuncelle();
        _tNet.TextChanged += (_, _) => OzetGuncelle();
        _tKdv.TextChanged += (_, _) => OzetGuncelle();
        AltOzetGuncelle();

        // If no state has been set yet, the panel opens only when the primary screen's working
        // area is at least 800 pixels tall: 1040 opens it and 728 keeps it closed. With no primary
        // screen, the lifted comparison gives false, so the panel stays closed.
        AltPaneliGoster(_altAcik ?? Screen.PrimaryScreen?.WorkingArea.Height >= 800);

        // The add order sets the docking: the top panel, added last, docks first at the top edge
        // and the mode band goes under it. The bottom panel docks at the bottom edge, and the
        // toggle strip sits directly above it.
        sol.Controls.Add(altToggleSola);
        sol.Controls.Add(alt);
        sol.Controls.Add(modBand);
        sol.Controls.Add(ust);

        // The strip is set up once the docked parts are in place, and before the grid is brought
        // to the front.
        EfaturaSeridiKur(sol);

        // BringToFront moves the grid to index 0, so it is docked last and fills the space left
        // between the top and bottom panels. Otherwise it could lie under them.
        _grid.Dock = DockStyle.Fill; _grid.BringToFront();
        // Four read-only, unsortable columns with fill weights 18+34+34+14=100.
        foreach (var (c, baslik, g) in new (string, string, int)[] { ("kodu", "Kod", 18), ("aciklama", "Açıklama", 34), ("unvan", "Ünvan (faturaya yazılır)", 34), ("vdno", "VD No", 14) })
            _cariListe.Columns.Add(new DataGridViewTextBoxColumn { Name = c, HeaderText = baslik, FillWeight = g, ReadOnly = true, SortMode = DataGridViewColumnSortMode.NotSortable });
        sol.Controls.Add(_cariListe);
        // The customer list is not docked. It sits at a fixed position and is brought to the front
        // so that it overlays the controls beneath it.
        _cariListe.Location = new System.Drawing.Point(112, 78); _cariListe.Size = new System.Drawing.Size(760, 168); _cariListe.BringToFront();

        // Basla runs only after every control is created and placed, and before the finished panel
        // goes back to the base form.
        Basla();
        return sol;
    }
}
