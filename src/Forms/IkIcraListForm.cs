/*
 * Lists garnishment and alimony deduction records and edits them in a card dialog. The list form
 * loads records from IkBordroServis.Icralar only when the user may see wages, filters them in
 * memory by the search text, and turns each record into a grid row whose status and type cells are
 * coloured. Add and edit open IkIcraKartForm on a record, and the list reloads only when that
 * dialog returns OK. The card copies the record's fields into its controls on load, writes them
 * back into the same object on save, and passes it to IkBordroServis.IcraKaydet.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using ElmeMex.Masaustu.Common;
using ElmeMex.Masaustu.IK;

namespace ElmeMex.Masaustu.Forms
{
    /// <summary>
    /// İcra / nafaka kesintileri (<c>IK_ICRA</c>): nafaka önce, sonra SIRA sırasıyla
    /// dosyalar; her dosya netin <c>Oran</c>ı kadar (varsayılan %25) kesilir, borç bitene dek gider.
    /// </summary>
    public sealed class IkIcraListForm : BaseListForm<IkIcra>
    {
        /// <summary>
        /// Permission object read once when the form is built; its UcretGor flag gates the header
        /// text, the data load and the summary line.
        /// </summary>
        private readonly IkYetki _y = IkYetki.Al();

        protected override string EkranBaslik => "İcra / Nafaka";
        protected override bool EkleVar => true;
        protected override bool DuzeltVar => true;
        protected override bool SilVar => true;
        protected override bool DurumSekmeleriVar => false;
        protected override string AramaIpucu => "Personel, dosya no, icra dairesi…";
        protected override string LogKaynak => "IK_ICRA";
        protected override int LogKayitId(IkIcra x) => x.Id;

        protected override Control UstFiltreBar()
        {
            var bar = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                Height = 44,
                Padding = new Padding(8, 4, 8, 0),
                BackColor = UiTema.Panel,
                WrapContents = false,
            };
            // Without wage permission the bar shows IkDonemUi.UcretYok in place of the rule text;
            // the cast gives both branches of the conditional the common type Control.
            bar.Controls.Add(_y.UcretGor
                ? (Control)new Label
                {
                    Text = "Nafaka önce kesilir; icra dosyaları SIRA'ya göre tek tek, netin oranı (varsayılan %25) kadar, borç bitene dek kesilir.",
                    AutoSize = true,
                    ForeColor = UiTema.MetinSoluk,
                    Font = new Font("Segoe UI", 9f),
                    Margin = new Padding(6, 11, 0, 0),
                }
                : IkDonemUi.UcretYok());
            return bar;
        }

        protected override void KolonlariKur()
        {
            Kol("durum", "Durum", 7, DataGridViewContentAlignment.MiddleLeft);
            Kol("sicil", "Sicil", 6, DataGridViewContentAlignment.MiddleLeft);
            Kol("ad", "Personel", 14, DataGridViewContentAlignment.MiddleLeft);
            Kol("tur", "Tür", 6, DataGridViewContentAlignment.MiddleLeft);
            Kol("sira", "Sıra", 4, DataGridViewContentAlignment.MiddleCenter, "0");
            Kol("dosya", "Dosya No", 9, DataGridViewContentAlignment.MiddleLeft);
            Kol("daire", "İcra Dairesi", 13, DataGridViewContentAlignment.MiddleLeft);
            Kol("alacakli", "Alacaklı", 12, DataGridViewContentAlignment.MiddleLeft);
            Kol("borc", "Toplam Borç", 9, DataGridViewContentAlignment.MiddleRight, "N2");
            Kol("oran", "Oran %", 5, DataGridViewContentAlignment.MiddleRight, "0.##");
            Kol("aylik", "Aylık Tutar", 8, DataGridViewContentAlignment.MiddleRight, "N2");
            Kol("kesilen", "Kesilen", 9, DataGridViewContentAlignment.MiddleRight, "N2");
            Kol("kalan", "Kalan", 9, DataGridViewContentAlignment.MiddleRight, "N2");
            Kol("teblig", "Tebliğ", 8, DataGridViewContentAlignment.MiddleCenter, varsayilanGizli: true);
            Kol("iban", "IBAN", 14, DataGridViewContentAlignment.MiddleLeft, varsayilanGizli: true);
        }

        protected override IEnumerable<IkIcra> Getir(GridSorgu sorgu)
        {
            // With no wage permission the grid stays empty and OzetMetni shows its no-permission
            // text instead of totals.
            if (!_y.UcretGor) return [];
            IEnumerable<IkIcra> liste = IkBordroServis.Icralar(0, false);
            // The search is trimmed, so a blank or whitespace-only entry applies no filter; name
            // and office match case-insensitively under the current culture, while the file number
            // uses plain case-sensitive Contains.
            var q = sorgu.Arama.Trim();
            if (q.Length > 0)
                liste = liste.Where(x => x.PersonelAdi.Contains(q, System.StringComparison.CurrentCultureIgnoreCase)
                                      || x.DosyaNo.Contains(q)
                                      || x.IcraDairesi.Contains(q, System.StringComparison.CurrentCultureIgnoreCase));
            return liste;
        }

        /// <summary>
        /// Values must stay in the same order as the fifteen columns declared in KolonlariKur; Sira
        /// is cast to decimal for its "0" format column, and a null Kalan is shown as 0.
        /// </summary>
        protected override object?[] SatirDegerleri(IkIcra x) =>
            [x.DurumAdi, x.SicilNo, x.PersonelAdi, x.Nafaka ? "Nafaka" : "İcra", (decimal)x.Sira,
             x.DosyaNo, x.IcraDairesi, x.Alacakli, x.ToplamBorc, x.Oran, x.AylikTutar,
             x.Kesilen, x.Kalan ?? 0m, IkUi.T(x.TebligTarihi), x.Iban];

        /// <summary>
        /// Colours are chosen from the displayed text: any status other than the two named ones
        /// gets the faded theme colour, and only the alimony type is highlighted in the type
        /// column.
        /// </summary>
        protected override Color? HucreRengi(string kolonAd, string metin) => kolonAd switch
        {
            "durum" when metin == "Aktif" => Color.FromArgb(0xD9, 0x77, 0x06),
            "durum" when metin == "Tamamlandı" => Color.FromArgb(0x16, 0xA3, 0x4A),
            "durum" => UiTema.MetinSoluk,
            "tur" when metin == "Nafaka" => Color.FromArgb(0xDB, 0x27, 0x77),
            _ => null,
        };

        /// <summary>
        /// Active means Durum equal to 0, and a null Kalan adds 0 to the remaining total; for
        /// example records with Kesilen 100 and 250 give "kesilen 350.00" formatted in the current
        /// culture.
        /// </summary>
        protected override string OzetMetni(IReadOnlyList<IkIcra> k) => _y.UcretGor
            ? $"{k.Count} dosya  ·  aktif {k.Count(x => x.Durum == 0)}  ·  kesilen {k.Sum(x => x.Kesilen):N2}  ·  kalan {k.Sum(x => x.Kalan ?? 0m):N2}"
            : "Ücret yetkisi yok";

        protected override void YeniEkle()
        {
            // A fresh record has Id 0, which makes the card show its new-record title.
            using var f = new IkIcraKartForm(new IkIcra());
            if (f.ShowDialog(this) == DialogResult.OK) Yenile();
        }

        protected override void Duzenle(IkIcra x)
        {
            // The card edits the grid's own record object, not a copy.
            using var f = new IkIcraKartForm(x);
            if (f.ShowDialog(this) == DialogResult.OK) Yenile();
        }

        protected override void SilKaydi(IkIcra x)
        {
            // Deletion needs confirmation; if the service throws, its message is shown and the
            // list is not reloaded.
            if (!Mesaj.Onay(this, x.PersonelAdi + " — " + x.DosyaNo + " kaydı silinsin mi?")) return;
            try
            {
                IkBordroServis.IcraSil(x);
                Yenile();
            }
            catch (System.Exception ex)
            {
                Bilgi(ex.Message);
            }
        }
    }

    /// <summary>İcra/nafaka kartı.</summary>
    public sealed class IkIcraKartForm : BaseKartForm
    {
        /// <summary>
        /// Record being edited; Yukle reads from it and Kaydet writes back into it.
        /// </summary>
        private readonly IkIcra _x;
        private readonly ComboBox _per = IkUi.Combo(330);
        private readonly ComboBox _durum = IkUi.Combo(160);
        private readonly CheckBox _nafaka = IkUi.Kutucuk("Nafaka (önce kesilir)");
        private readonly DateTimePicker _teblig = IkUi.Tarih(true);
        private readonly TextBox _dosya = IkUi.Kutu(200), _daire = IkUi.Kutu(330), _alacakli = IkUi.Kutu(330),
                                  _iban = IkUi.Kutu(330), _borc = IkBtUi.SayiKutu(140), _oran = IkBtUi.SayiKutu(80),
                                  _aylik = IkBtUi.SayiKutu(140), _sira = IkBtUi.SayiKutu(70), _ack = IkUi.Kutu(330);

        public IkIcraKartForm(IkIcra x)
        {
            _x = x;
            ClientSize = new Size(560, 590);
        }

        /// <summary>
        /// Id 0 marks a record not yet saved.
        /// </summary>
        protected override string EkranBaslik => _x.Id == 0 ? "Yeni İcra / Nafaka" : "İcra / Nafaka — " + _x.PersonelAdi;

        protected override Control Govde()
        {
            var p = new Panel { Dock = DockStyle.Fill, BackColor = UiTema.Panel, Padding = new Padding(4), AutoScroll = true };
            IkUi.Alan(p, 0, 0, "Personel", _per);
            // Row 1 has no label: the checkbox is placed by hand at the field column, two pixels
            // below the row's IkUi.Y position.
            _nafaka.Location = new Point(150, IkUi.Y(1) + 2);
            p.Controls.Add(_nafaka);
            IkUi.Alan(p, 0, 2, "Tebliğ Tarihi", _teblig);
            IkUi.Alan(p, 0, 3, "Dosya No", _dosya);
            IkUi.Alan(p, 0, 4, "İcra Dairesi", _daire);
            IkUi.Alan(p, 0, 5, "Alacaklı", _alacakli);
            IkUi.Alan(p, 0, 6, "IBAN", _iban);
            IkUi.Alan(p, 0, 7, "Toplam Borç", _borc);
            IkUi.Alan(p, 0, 8, "Kesinti Oranı %", _oran);
            IkUi.Alan(p, 0, 9, "Aylık Tutar (nafaka)", _aylik);
            IkUi.Alan(p, 0, 10, "Sıra", _sira);
            IkUi.Alan(p, 0, 11, "Durum", _durum);
            IkUi.Alan(p, 0, 12, "Açıklama", _ack);
            return p;
        }

        protected override void Yukle()
        {
            IkUi.Doldur(_per, IkServis.PersonelKisaListe(), _x.PersonelId, true);
            IkUi.Doldur(_durum, IkBordroServis.IcraDurumlari, _x.Durum);
            EmlakUi.TarihYaz(_teblig, _x.TebligTarihi);
            _nafaka.Checked = _x.Nafaka;
            _dosya.Text = _x.DosyaNo;
            _daire.Text = _x.IcraDairesi;
            _alacakli.Text = _x.Alacakli;
            _iban.Text = _x.Iban;
            _borc.Text = IkBtUi.Sayi(_x.ToplamBorc);
            _oran.Text = IkBtUi.Sayi(_x.Oran, 4);
            _aylik.Text = IkBtUi.Sayi(_x.AylikTutar);
            _sira.Text = _x.Sira.ToString();
            _ack.Text = _x.Aciklama;
            // The deducted/remaining status appears only once something has been deducted, and the
            // remaining part only when Kalan has a value.
            if (_x.Kesilen != 0m)
                DurumYaz($"Bordrodan kesilen: {_x.Kesilen:N2}" + (_x.Kalan.HasValue ? $"  ·  kalan {_x.Kalan.Value:N2}" : ""));
        }

        protected override bool Kaydet()
        {
            // A personnel choice is required; an Id of 0 or less stops the save before any field
            // is written.
            if (IkUi.Id(_per) <= 0) { Uyar("Personel seçin.", _per); return false; }
            _x.PersonelId = IkUi.Id(_per);
            _x.PersonelAdi = IkUi.Ad(_per);
            _x.Nafaka = _nafaka.Checked;
            _x.TebligTarihi = EmlakUi.TarihOku(_teblig);
            _x.DosyaNo = _dosya.Text;
            _x.IcraDairesi = _daire.Text;
            _x.Alacakli = _alacakli.Text;
            _x.Iban = _iban.Text;
            _x.ToplamBorc = IkBtUi.Oku(_borc);
            _x.Oran = IkBtUi.Oku(_oran);
            _x.AylikTutar = IkBtUi.Oku(_aylik);
            // The decimal read is truncated by the int cast, so 2.7 becomes order 2.
            _x.Sira = (int)IkBtUi.Oku(_sira);
            _x.Durum = IkUi.Id(_durum);
            _x.Aciklama = _ack.Text;
            // All fields are already written into _x here, so even when the save throws, the
            // object keeps the values typed in.
            try
            {
                IkBordroServis.IcraKaydet(_x);
                return true;
            }
            catch (System.Exception ex)
            {
                // Any service error is reported against the debt field and the method returns
                // false.
                Uyar(ex.Message, _borc);
                return false;
            }
        }
    }
}
