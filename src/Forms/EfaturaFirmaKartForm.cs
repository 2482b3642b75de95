/*
 * Card form for creating or editing an e-invoice firm record, built on BaseKartForm by overriding
 * its title, body, load and save members. Govde lays out the fields, Yukle fills the combo items
 * and then the values, and Kaydet writes them back to the record and saves it through
 * EfaturaFirmaServis. The GİB button runs a live taxpayer lookup on a worker thread and fills the
 * fields from the result on the UI thread.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using ElmeMex.Masaustu.Satis;

namespace ElmeMex.Masaustu.Forms
{
    /// <summary>
    /// e-Fatura / e-İrsaliye Firma Kaydı kartı.
    /// GİB'den otomatik getirme: her zaman GERÇEK GİB'e gider
    /// (Test Modu'ndan ETKİLENMEZ, yalnız e-Fatura için çalışır).
    /// </summary>
    public sealed class EfaturaFirmaKartForm : BaseKartForm
    {
        private readonly EfaturaFirmaKaydi _k;
        /// <summary>
        /// A null record means a new entry; Kaydet then creates a new EfaturaFirmaKaydi.
        /// </summary>
        protected override string EkranBaslik => _k != null ? "E-Fatura Firma Kaydı Düzelt" : "Yeni E-Fatura Firma Kaydı";

        private readonly TextBox _vdno = TanimUi.Kutu(160);
        private readonly TextBox _kodu = TanimUi.Kutu(320);
        private readonly TextBox _unvani = TanimUi.Kutu(320);
        private readonly ComboBox _tipi = TanimUi.Combo(140);
        private readonly ComboBox _firmaTipi = TanimUi.Combo(160);
        private readonly DateTimePicker _kayitTarihi = new()
        {
            Format = DateTimePickerFormat.Short,
            Width = 140,
            Font = new Font("Segoe UI", 10f),
        };
        private readonly PosButton _gibBtn = new()
        {
            Text = "GİB'den Sorgula",
            Renk = UiTema.Vurgu, RenkAlt = UiTema.VurguKoyu,
            Size = new Size(160, 30),
            Font = new Font("Segoe UI", 9f, FontStyle.Bold),
        };

        public EfaturaFirmaKartForm(EfaturaFirmaKaydi k)
        {
            _k = k;
            ClientSize = new Size(660, 460);
        }

        protected override Control Govde()
        {
            var p = new Panel { Dock = DockStyle.Fill, BackColor = UiTema.Panel, Padding = new Padding(16) };
            TanimUi.Satir(p, "VKN/TCKN", _vdno, 0);
            _gibBtn.Location = new Point(300, 13);
            p.Controls.Add(_gibBtn);
            p.Controls.Add(new Label
            {
                Text = "Bu sorgu her zaman GERÇEK GİB'e gider, Test Modu'ndan etkilenmez — yalnız e-Fatura için çalışır.",
                AutoSize = true, ForeColor = UiTema.MetinSoluk,
                Font = new Font("Segoe UI", 8.5f), Location = new Point(16, 62),
            });
            TanimUi.Satir(p, "Kodu (PK Adresi)", _kodu, 2);
            TanimUi.Satir(p, "Ünvanı", _unvani, 3);
            TanimUi.Satir(p, "Tipi", _tipi, 4);
            TanimUi.Satir(p, "Firma Tipi", _firmaTipi, 5);
            TanimUi.Satir(p, "Kayıt Tarihi", _kayitTarihi, 6);
            // The handler is attached each time Govde runs.
            _gibBtn.Click += (_, _) => GibdenSorgulaTikla();
            return p;
        }

        protected override void Yukle()
        {
            // Item order sets the meaning of the indices: Tipi 0 is Özel and 1 is Kamu; Firma Tipi
            // 0 is e-Fatura and 1 is e-İrsaliye. Kaydet reads the same indices.
            _tipi.Items.AddRange(new object[] { "Özel", "Kamu" });
            _firmaTipi.Items.AddRange(new object[] { "e-Fatura", "e-İrsaliye" });
            if (_k == null)
            {
                _tipi.SelectedIndex = 0;
                _firmaTipi.SelectedIndex = 0;
                _kayitTarihi.Value = DateTime.Today;
            }
            else
            {
                _vdno.Text = _k.Vdno;
                _kodu.Text = _k.Kodu;
                _unvani.Text = _k.Unvani;
                // Any stored Tipi other than "kamu" (case-insensitive) shows as Özel.
                _tipi.SelectedIndex = _k.Tipi.Equals("kamu", StringComparison.OrdinalIgnoreCase) ? 1 : 0;
                _firmaTipi.SelectedIndex = _k.FirmaTipi == 1 ? 1 : 0;
                _kayitTarihi.Value = _k.KayitTarihi;
            }
        }

        private void GibdenSorgulaTikla()
        {
            string vkn = _vdno.Text.Trim();
            if (vkn.Length == 0)
            {
                Uyar("Önce VKN/TCKN girin.", _vdno);
                return;
            }
            // Index 1 is e-İrsaliye, for which the live query is refused.
            if (_firmaTipi.SelectedIndex == 1)
            {
                Mesaj.Uyari(this, "Canlı GİB sorgusu yalnız e-Fatura için çalışır (e-İrsaliye henüz desteklenmiyor).", "CyvoDor");
                return;
            }
            // The button stays disabled until the callback on the UI thread re-enables it, so only
            // one query runs at a time.
            _gibBtn.Enabled = false;
            Durum.Text = "GİB'de sorgulanıyor…";
            // Exceptions from the lookup are caught into hata and shown on the UI thread, so the
            // discarded task never faults.
            _ = Task.Run(() =>
            {
                Efatura.GibMukellefDetay? sonuc = null;
                string? hata = null;
                try { sonuc = EfaturaFirmaServis.GibdenSorgula(vkn); }
                catch (Exception ex) { hata = ex.Message; }
                // A form closed during the lookup skips the update. The catch below covers a close
                // that happens between this check and BeginInvoke.
                if (IsDisposed) return;
                try
                {
                    BeginInvoke(() =>
                    {
                        _gibBtn.Enabled = true;
                        Durum.Text = "";
                        if (hata != null)
                        {
                            Mesaj.Hata(this, hata, "CyvoDor");
                            return;
                        }
                        if (sonuc == null || !sonuc.Bulundu)
                        {
                            Mesaj.Bilgi(this, "Bu VKN GİB e-Fatura mükellef listesinde bulunamadı.", "CyvoDor");
                            return;
                        }
                        // Kodu is always overwritten, with an empty string if GİB returns none,
                        // while Unvani and the date change only when a value comes back.
                        _kodu.Text = sonuc.Kodu ?? "";
                        if (!string.IsNullOrWhiteSpace(sonuc.Unvani))
                            _unvani.Text = sonuc.Unvani;
                        _tipi.SelectedIndex = (sonuc.Tipi ?? "").Equals("kamu", StringComparison.OrdinalIgnoreCase) ? 1 : 0;
                        if (sonuc.KayitTarihi is { } t)
                            _kayitTarihi.Value = t;
                        Mesaj.Bilgi(this, "GİB'den bulundu, alanlar dolduruldu — kontrol edip Kaydet'e basın.", "CyvoDor");
                    });
                }
                catch (ObjectDisposedException) { /* eş zamanlı kapanış */ }
            });
        }

        protected override bool Kaydet()
        {
            if (_vdno.Text.Trim().Length == 0)
            {
                Uyar("VKN/TCKN boş olamaz.", _vdno);
                return false;
            }
            // When editing, the existing record object is changed in place before saving.
            var k = _k ?? new EfaturaFirmaKaydi();
            k.Vdno = _vdno.Text.Trim();
            k.Kodu = _kodu.Text.Trim();
            k.Unvani = _unvani.Text.Trim();
            k.Tipi = _tipi.SelectedIndex == 1 ? "kamu" : "ozel";
            k.FirmaTipi = _firmaTipi.SelectedIndex == 1 ? 1 : 0;
            // Only the date part is stored.
            k.KayitTarihi = _kayitTarihi.Value.Date;
            // A save exception is shown and false is returned, so the record is reported as not
            // saved.
            try { EfaturaFirmaServis.Kaydet(k); }
            catch (Exception ex)
            {
                Mesaj.Hata(this, ex.Message, "CyvoDor");
                return false;
            }
            return true;
        }
    }
}
