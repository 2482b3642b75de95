/*
 * Edits one service contract in a resizable card form: it loads a contract by id, or copies
 * another one as a new record, and binds its fields to the controls. The user picks a customer
 * account and, for each of the three fee lines, either an income account or a stock item,
 * depending on the invoice type. Yukle fills the controls from _s, and Topla validates the
 * controls and writes them back into _s. Kaydet and DonemOlustur both run Topla, save the contract
 * and can generate its monthly invoice periods. Edits to period rows in the grid are saved row by
 * row through DonemSatirKaydet, and any successful save sets Degisti.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using ElmeMex.Masaustu.Forms;
using ElmeMex.Masaustu.Satis;
using ElmeMex.Masaustu.TeknikServis;

namespace ElmeMex.Masaustu.Forms;

/// <summary>Hizmet Sözleşmesi kartı.</summary>
public sealed class SozlesmeKartForm : BaseKartForm
{
    /// <summary>
    /// Positive means an existing contract is being edited; zero or below means a new one.
    /// </summary>
    private readonly int _id;
    /// <summary>
    /// Working copy of the contract, replaced in Yukle when a record is found and overwritten from
    /// the controls by Topla.
    /// </summary>
    private Sozlesme _s = new();
    /// <summary>
    /// Becomes true after the contract or any period row is saved.
    /// </summary>
    public bool Degisti { get; private set; }
    protected override string EkranBaslik => _id <= 0 ? "Yeni Hizmet Sözleşmesi" : "Hizmet Sözleşmesi Düzelt";

    private readonly TextBox _cari = UretimUi.Kutu(330, true);
    private readonly PosButton _cariSec = new() { Text = "Seç…", Size = new Size(64, 28), Font = new Font("Segoe UI", 9) };
    private readonly DateTimePicker _bas = new() { Format = DateTimePickerFormat.Short, Width = 120 };
    private readonly DateTimePicker _bit = new() { Format = DateTimePickerFormat.Short, Width = 120 };
    private readonly DateTimePicker _ilk = new() { Format = DateTimePickerFormat.Short, Width = 120 };
    private readonly TextBox _ay = UretimUi.Kutu(70), _aylik = UretimUi.Kutu(110), _toplam = UretimUi.Kutu(110);
    private readonly CheckBox _kdvDahil = new() { Text = "Bedeller KDV dahil", AutoSize = true, Font = new Font("Segoe UI", 9.5f), ForeColor = UiTema.Metin };
    private readonly ComboBox _tur = UretimUi.Combo(170);
    private readonly TextBox _yazilim = UretimUi.Kutu(110), _donanim = UretimUi.Kutu(110), _diger = UretimUi.Kutu(110);
    /// <summary>
    /// Selected targets for the software, hardware and other fee lines: stock ids when the type is
    /// 52, income account ids otherwise.
    /// </summary>
    private int _yazId, _donId, _digId;
    private readonly TextBox _yazH = UretimUi.Kutu(250, true), _donH = UretimUi.Kutu(250, true), _digH = UretimUi.Kutu(250, true);
    private readonly TextBox _aciklama = UretimUi.Kutu(470);
    private readonly UretimKalemGrid _grid = new();
    private readonly PosButton _donemOlustur = new() { Text = "Dönem Oluştur", Renk = Color.FromArgb(124, 58, 237), RenkAlt = Color.FromArgb(109, 40, 217), Size = new Size(140, 32) };

    /// <summary>
    /// Source contract to copy from; always 0 when editing an existing record.
    /// </summary>
    private readonly int _kopyaId;

    public SozlesmeKartForm(int id, int kopyaId = 0)
    {
        _id = id;
        _kopyaId = id > 0 ? 0 : kopyaId;
        FormBorderStyle = FormBorderStyle.Sizable;
        MaximizeBox = true;
        ClientSize = new Size(1000, 640);
        MinimumSize = new Size(940, 560);
    }

    protected override Control Govde()
    {
        // Row layout helper with 33 pixels per row: Y(0) is 24 and Y(3) is 123.
        int Y(int x) => 24 + x * 33;

        var govde = new Panel { Dock = DockStyle.Fill, BackColor = UiTema.Panel };
        var ozGrp = new GroupBox
        {
            Text = "Sözleşme Bilgileri", Dock = DockStyle.Top, Height = 284,
            Font = new Font("Segoe UI", 9, FontStyle.Bold), ForeColor = UiTema.Metin
        };
        ozGrp.Controls.Add(UretimUi.Etiket("Cari Hesap", 12, Y(0)));
        UretimUi.Yerlestir(ozGrp, _cari, 130, Y(0));
        _cariSec.Location = new Point(466, Y(0) - 1);
        ozGrp.Controls.Add(_cariSec);
        ozGrp.Controls.Add(UretimUi.Etiket("Fatura Türü", 550, Y(0)));
        UretimUi.Yerlestir(ozGrp, _tur, 650, Y(0));

        ozGrp.Controls.Add(UretimUi.Etiket("Sözleşme Başlangıç", 12, Y(1)));
        UretimUi.Yerlestir(ozGrp, _bas, 130, Y(1));
        ozGrp.Controls.Add(UretimUi.Etiket("Bitiş", 270, Y(1)));
        UretimUi.Yerlestir(ozGrp, _bit, 316, Y(1));
        ozGrp.Controls.Add(UretimUi.Etiket("İlk Fatura Tarihi", 550, Y(1)));
        UretimUi.Yerlestir(ozGrp, _ilk, 650, Y(1));

        ozGrp.Controls.Add(UretimUi.Etiket("Süre (Ay)", 12, Y(2)));
        UretimUi.Yerlestir(ozGrp, _ay, 130, Y(2));
        ozGrp.Controls.Add(UretimUi.Etiket("Aylık Tutar", 220, Y(2)));
        UretimUi.Yerlestir(ozGrp, _aylik, 300, Y(2));
        ozGrp.Controls.Add(UretimUi.Etiket("Toplam", 550, Y(2)));
        UretimUi.Yerlestir(ozGrp, _toplam, 650, Y(2));
        _kdvDahil.Location = new Point(774, Y(2) + 2);
        ozGrp.Controls.Add(_kdvDahil);

        ozGrp.Controls.Add(UretimUi.Etiket("Yazılım Hiz. Bedeli", 12, Y(3)));
        UretimUi.Yerlestir(ozGrp, _yazilim, 130, Y(3));
        ozGrp.Controls.Add(UretimUi.Etiket("Yazılım Hesabı/Stoğu", 260, Y(3)));
        UretimUi.Yerlestir(ozGrp, _yazH, 400, Y(3));
        ozGrp.Controls.Add(UretimUi.Etiket("Donanım Hiz. Bedeli", 12, Y(4)));
        UretimUi.Yerlestir(ozGrp, _donanim, 130, Y(4));
        ozGrp.Controls.Add(UretimUi.Etiket("Donanım Hesabı/Stoğu", 260, Y(4)));
        UretimUi.Yerlestir(ozGrp, _donH, 400, Y(4));
        ozGrp.Controls.Add(UretimUi.Etiket("Diğer Hiz. Bedeli", 12, Y(5)));
        UretimUi.Yerlestir(ozGrp, _diger, 130, Y(5));
        ozGrp.Controls.Add(UretimUi.Etiket("Diğer Hesabı/Stoğu", 260, Y(5)));
        UretimUi.Yerlestir(ozGrp, _digH, 400, Y(5));
        ozGrp.Controls.Add(UretimUi.Etiket("Ft. Açıklama", 12, Y(6)));
        UretimUi.Yerlestir(ozGrp, _aciklama, 130, Y(6));
        _donemOlustur.Location = new Point(750, Y(6) - 3);
        ozGrp.Controls.Add(_donemOlustur);

        // tıklayıp seçim
        foreach (var (kt, sira) in new[] { (_yazH, 0), (_donH, 1), (_digH, 2) })
        {
            // Each text box passes its own index (0, 1 or 2) to KarsiSec, so the picked target
            // lands on the matching fee line.
            int s = sira;
            kt.Cursor = Cursors.Hand;
            kt.TabStop = true;
            UiTema.Ipucu(kt, "tıklayıp seçin");
            kt.Click += (_, _) => KarsiSec(s);
            kt.KeyDown += (_, e) =>
            {
                // Space or F1 opens the same picker as a click, so the box can be used from the
                // keyboard.
                if (e.KeyCode == Keys.Space || e.KeyCode == Keys.F1) { KarsiSec(s); e.Handled = true; }
            };
        }
        ozGrp.Controls.Add(new Label
        {
            Text = "Hizmet Satış faturasında satırlar seçilen GELİR HESABINA, Stok Satış faturasında seçilen STOĞA yazılır (tıklayıp / F1 ile seçin).",
            AutoSize = true, ForeColor = UiTema.MetinSoluk, Font = new Font("Segoe UI", 8.5f), Location = new Point(12, Y(7) - 2)
        });

        // KarsiSec, Yukle and Topla treat id 52 as the stock type; any other selection works with
        // income accounts.
        _tur.Items.Add(new FaturaTanim(62, "Hizmet Satış Faturası"));
        _tur.Items.Add(new FaturaTanim(52, "Stok Satış Faturası"));
        // An id picked for one type means nothing for the other, so changing the type clears all
        // three targets. Yukle sets the type before it fills the targets, so this clearing does
        // not wipe loaded values.
        _tur.SelectedIndexChanged += (_, _) => { _yazId = _donId = _digId = 0; _yazH.Text = _donH.Text = _digH.Text = ""; };
        _cariSec.Click += (_, _) => CariSec();
        _aylik.Leave += (_, _) =>
        {
            // When the monthly amount loses focus, the total becomes monthly × months; for example
            // 1500 × 12 gives 18.000,00 with N2 and Tr.
            if (UretimUi.Sayi(_aylik.Text, out var aylik) && int.TryParse(_ay.Text, out var ay) && ay > 0)
                _toplam.Text = (aylik * ay).ToString("N2", Tr);
        };
        _ay.Leave += (_, _) =>
        {
            if (int.TryParse(_ay.Text, out var ay) && ay > 0)
            {
                // The end date is the day before the same date that many months later; a 15 March
                // start with 12 months ends on 14 March of the next year.
                _bit.Value = _bas.Value.AddMonths(ay).AddDays(-1);
                if (UretimUi.Sayi(_aylik.Text, out var aylik)) _toplam.Text = (aylik * ay).ToString("N2", Tr);
            }
        };
        _donemOlustur.Click += (_, _) => DonemOlustur();

        UretimUi.GridStil(_grid, false);
        _grid.ReadOnly = false;
        _grid.AllowUserToAddRows = false;
        _grid.AllowUserToDeleteRows = false;
        _grid.DefaultCellStyle.ForeColor = Color.FromArgb(30, 41, 59);
        _grid.DefaultCellStyle.BackColor = Color.White;
        _grid.DefaultCellStyle.SelectionBackColor = Color.FromArgb(37, 99, 235);
        _grid.DefaultCellStyle.SelectionForeColor = Color.White;
        // The column keys are read back by name in DonemSatirKaydet, so renaming one here breaks
        // row saving.
        UretimUi.Kol(_grid, "tarih", "Fatura Tarihi", 10, false, DataGridViewContentAlignment.MiddleLeft);
        UretimUi.Kol(_grid, "donem", "Dönem", 7, true, DataGridViewContentAlignment.MiddleLeft);
        UretimUi.Kol(_grid, "yaz", "Yazılım", 9, false, DataGridViewContentAlignment.MiddleRight);
        UretimUi.Kol(_grid, "don", "Donanım", 9, false, DataGridViewContentAlignment.MiddleRight);
        UretimUi.Kol(_grid, "dig", "Diğer", 9, false, DataGridViewContentAlignment.MiddleRight);
        UretimUi.Kol(_grid, "toplam", "Toplam", 9, true, DataGridViewContentAlignment.MiddleRight, "N2");
        UretimUi.Kol(_grid, "acik", "Fatura Açıklaması", 24, false, DataGridViewContentAlignment.MiddleLeft);
        UretimUi.Kol(_grid, "fatura", "Fatura", 9, true, DataGridViewContentAlignment.MiddleLeft);
        _grid.Dock = DockStyle.Fill;
        _grid.CellBeginEdit += (_, e) =>
        {
            // A period that already has an invoice (FatId > 0) cannot be edited.
            if (_grid.Rows[e.RowIndex].Tag is SozlesmeDonem d && d.FatId > 0) e.Cancel = true;
        };
        // Each finished cell edit saves the whole row immediately; there is no separate save for
        // periods.
        _grid.CellEndEdit += (_, e) => DonemSatirKaydet(_grid.Rows[e.RowIndex]);

        var donGrp = new GroupBox
        {
            Text = "Aylık Fatura Dönemleri", Dock = DockStyle.Fill,
            Font = new Font("Segoe UI", 9, FontStyle.Bold), ForeColor = UiTema.Metin
        };
        donGrp.Controls.Add(_grid);

        // The Fill group is added before the Top group, so WinForms docks the top group first and
        // the grid takes the remaining space.
        govde.Controls.Add(donGrp);
        govde.Controls.Add(ozGrp);
        return govde;
    }

    private void CariSec()
    {
        // If the dialog is cancelled or nothing is selected, the current customer stays unchanged.
        using var f = new OdemeForm.CariSecDialog(null);
        if (f.ShowDialog(this) != DialogResult.OK || f.Secili is null) return;
        _s.HesapId = f.Secili.HesapId;
        _s.HesapKodu = f.Secili.Kodu;
        _s.HesapAdi = f.Secili.Aciklama;
        _cari.Text = _s.HesapKodu + " — " + _s.HesapAdi;
    }

    /// <summary>Hizmet türünde gelir hesabı seçilir, Stok türünde stokta arama yapılır.</summary>
    private void KarsiSec(int sira)
    {
        // The current type combo value decides the picker, not the type stored on the contract.
        var stok = (_tur.SelectedItem as FaturaTanim)?.Id == 52;
        int id;
        string ad;
        if (stok)
        {
            var kod = MetinGirDialog.Sor(this, "Stok Seç", "Stok barkodu / kodu ya da adı:", "", 250, zorunlu: true);
            // An empty search text cancels silently; a search that finds no stock shows a warning.
            if (string.IsNullOrWhiteSpace(kod)) return;
            var st = UretimUi.StokSec(this, kod.Trim());
            if (st is null) { Uyar("Stok bulunamadı."); return; }
            id = st.StokId;
            ad = st.Adi;
        }
        else
        {
            var h = CariIslemForm.HesapSecDialog.Sec(this);
            if (h is null) return;
            id = h.HesapId;
            ad = h.Kodu + " — " + h.Ad;
        }
        switch (sira)
        {
            case 0: _yazId = id; _yazH.Text = ad; break;
            case 1: _donId = id; _donH.Text = ad; break;
            // Any index other than 0 or 1 goes to the "other" line.
            default: _digId = id; _digH.Text = ad; break;
        }
    }

    protected override void Yukle()
    {
        // The record to read is the edited id, or the copy source when creating a new contract.
        int y = _id > 0 ? _id : _kopyaId;
        if (y > 0)
        {
            var s = TeknikServisServis.SozlesmeGetir(y);
            // If nothing is found, _s stays a new default contract.
            if (s is not null) _s = s;
        }
        // Zeroing the id makes a copied contract save as a new record instead of overwriting its
        // source.
        if (_id <= 0) _s.Id = 0;
        _cari.Text = _s.HesapId > 0 ? _s.HesapKodu + " — " + _s.HesapAdi : "";
        foreach (var it in _tur.Items)
            if (((FaturaTanim)it).Id == _s.FisTurId) _tur.SelectedItem = it;
        // When the stored type matches neither item, the first item (62, service invoice) is
        // selected.
        if (_tur.SelectedIndex < 0) _tur.SelectedIndex = 0;
        _bas.Value = _s.BaslangicTarihi;
        _bit.Value = _s.BitisTarihi;
        _ilk.Value = _s.IlkFaturaTarihi;
        _ay.Text = _s.Ay.ToString();
        _aylik.Text = _s.AylikTutar.ToString("N2", Tr);
        _toplam.Text = _s.ToplamTutar.ToString("N2", Tr);
        _kdvDahil.Checked = _s.KdvDahil;
        _yazilim.Text = _s.YazilimBedeli.ToString("N2", Tr);
        _donanim.Text = _s.DonanimBedeli.ToString("N2", Tr);
        _diger.Text = _s.DigerBedel.ToString("N2", Tr);
        // The stored type decides whether the stock or the account ids are shown.
        var stok = _s.FisTurId == 52;
        _yazId = stok ? _s.YazilimStokId : _s.YazilimHesapId;
        _donId = stok ? _s.DonanimStokId : _s.DonanimHesapId;
        _digId = stok ? _s.DigerStokId : _s.DigerHesapId;
        _yazH.Text = TeknikServisServis.KarsiAdi(_yazId, stok);
        _donH.Text = TeknikServisServis.KarsiAdi(_donId, stok);
        _digH.Text = TeknikServisServis.KarsiAdi(_digId, stok);
        _aciklama.Text = _s.Aciklama;
        DonemleriYukle();
        if (_kopyaId > 0) DurumYaz("Sözleşmeden çoğaltıldı — cari ve tarihleri kontrol edin, kaydedip dönem oluşturun.");
    }

    private void DonemleriYukle()
    {
        _grid.Rows.Clear();
        // An unsaved contract has no periods, so the grid is left empty.
        if (_s.Id <= 0) return;
        foreach (var d in TeknikServisServis.Donemler(_s.Id))
        {
            var row = _grid.Rows[_grid.Rows.Add(d.FTarih.ToString("dd.MM.yyyy"), $"{d.Ay:00}/{d.Yil}",
                d.YazilimBedeli.ToString("N2", Tr), d.DonanimBedeli.ToString("N2", Tr), d.DigerBedeli.ToString("N2", Tr),
                d.Toplam, d.Aciklama, d.FatId > 0 ? $"ID {d.FatId}" : "")];
            // The period object is kept on the row, and CellBeginEdit and DonemSatirKaydet read it
            // from there.
            row.Tag = d;
            // Invoiced periods are shown in green and locked by CellBeginEdit.
            if (d.FatId > 0)
                foreach (DataGridViewCell c in row.Cells)
                {
                    c.Style.BackColor = Color.FromArgb(220, 252, 231);
                    c.Style.ForeColor = Color.FromArgb(21, 94, 52);
                }
        }
    }

    private void DonemSatirKaydet(DataGridViewRow row)
    {
        // Invoiced periods and rows without a period object are never written.
        if (row.Tag is not SozlesmeDonem d || d.FatId > 0) return;
        // An unreadable date keeps the period's previous invoice date.
        if (!DateTime.TryParse(row.Cells["tarih"].Value?.ToString(), Tr, System.Globalization.DateTimeStyles.None, out var ft)) ft = d.FTarih;
        // The result of Sayi is ignored here, and whatever it outputs is stored as the fee.
        UretimUi.Sayi(row.Cells["yaz"].Value?.ToString(), out var y);
        UretimUi.Sayi(row.Cells["don"].Value?.ToString(), out var n);
        UretimUi.Sayi(row.Cells["dig"].Value?.ToString(), out var g);
        d.FTarih = ft;
        d.YazilimBedeli = y;
        d.DonanimBedeli = n;
        d.DigerBedeli = g;
        d.Aciklama = row.Cells["acik"].Value?.ToString() ?? "";
        try
        {
            TeknikServisServis.DonemGuncelle(d);
            // The total and the month/year label are refreshed from the saved period, so changing
            // the date moves the period label as well.
            row.Cells["toplam"].Value = d.Toplam;
            row.Cells["donem"].Value = $"{d.FTarih.Month:00}/{d.FTarih.Year}";
            Degisti = true;
        }
        catch (Exception ex) { Uyar(ex.Message); }
    }

    private bool Topla()
    {
        // Checks run in order and stop at the first failure, which focuses the related control.
        if (_s.HesapId <= 0) { Uyar("Cari hesap seçin.", _cariSec); return false; }
        // Duration must be a whole number from 1 to 240 months.
        if (!int.TryParse(_ay.Text.Trim(), out var ay) || ay <= 0 || ay > 240) { Uyar("Süre (ay) 1-240 arası olmalı.", _ay); return false; }
        UretimUi.Sayi(_aylik.Text, out var aylik);
        UretimUi.Sayi(_toplam.Text, out var toplam);
        UretimUi.Sayi(_yazilim.Text, out var y);
        UretimUi.Sayi(_donanim.Text, out var d);
        UretimUi.Sayi(_diger.Text, out var g);
        // With no type selected, 62 is used.
        var tur = (_tur.SelectedItem as FaturaTanim)?.Id ?? 62;
        _s.FisTurId = tur;
        _s.BaslangicTarihi = _bas.Value.Date;
        _s.BitisTarihi = _bit.Value.Date;
        _s.IlkFaturaTarihi = _ilk.Value.Date;
        _s.Ay = ay;
        _s.AylikTutar = aylik;
        // A typed total above zero is kept; otherwise it is monthly × months, for example 1000 ×
        // 12 gives 12000.
        _s.ToplamTutar = toplam > 0 ? toplam : aylik * ay;
        _s.KdvDahil = _kdvDahil.Checked;
        _s.YazilimBedeli = y;
        _s.DonanimBedeli = d;
        _s.DigerBedel = g;
        _s.Aciklama = _aciklama.Text.Trim();
        // Only one set of ids is kept: the set for the chosen type gets the selections and the
        // other set is zeroed.
        if (tur == 52)
        {
            _s.YazilimStokId = _yazId; _s.DonanimStokId = _donId; _s.DigerStokId = _digId;
            _s.YazilimHesapId = _s.DonanimHesapId = _s.DigerHesapId = 0;
        }
        else
        {
            _s.YazilimHesapId = _yazId; _s.DonanimHesapId = _donId; _s.DigerHesapId = _digId;
            _s.YazilimStokId = _s.DonanimStokId = _s.DigerStokId = 0;
        }
        // This check runs after _s has been filled, but callers stop on false, so nothing is
        // saved.
        if (y + d + g <= 0) { Uyar("En az bir hizmet bedeli (Yazılım/Donanım/Diğer) girin — aylık fatura bu bedellerden kesilir.", _yazilim); return false; }
        return true;
    }

    protected override bool Kaydet()
    {
        if (!Topla()) return false;
        // Whether the contract is new is decided before saving, because period generation is
        // offered only for new contracts.
        var yeni = _s.Id <= 0;
        TeknikServisServis.SozlesmeKaydet(_s);
        Degisti = true;
        if (yeni)
        {
            if (Mesaj.Goster(this, $"Sözleşme kaydedildi. {_s.Ay} aylık fatura dönemleri şimdi oluşturulsun mu?", "CyvoDor",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return true;
            // A failure in period generation shows a warning, but the contract stays saved and the
            // method still returns true.
            try { TeknikServisServis.DonemOlustur(_s.Id); }
            catch (Exception ex) { Mesaj.Goster(this, ex.Message, "CyvoDor", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        }
        return true;
    }

    private void DonemOlustur()
    {
        if (!Topla()) return;
        if (Mesaj.Goster(this, "Aylık dönemler (yeniden) oluşturulsun mu? Mevcut kesilmemiş dönemler silinip yeniden üretilir.", "CyvoDor",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        try
        {
            // The contract is saved first so that periods are generated from the values currently
            // on the form.
            TeknikServisServis.SozlesmeKaydet(_s);
            var n = TeknikServisServis.DonemOlustur(_s.Id);
            Degisti = true;
            // Reloading the grid shows the regenerated periods along with the invoiced ones.
            DonemleriYukle();
            DurumYaz($"{n} dönem oluşturuldu.");
        }
        catch (Exception ex) { Uyar(ex.Message); }
    }
}
