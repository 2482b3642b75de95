/*
 * An edit card for a pay code record. Yukle copies the record's fields into the text boxes and the
 * colour button. Kaydet checks the code, writes the edited values back onto the same object and
 * passes it to IkHakedisServis.KodKaydet. Govde builds the layout and wires the colour dialog,
 * which shares the picked colour with Kaydet through _renkArgb.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using ElmeMex.Masaustu;
using ElmeMex.Masaustu.IK;

namespace ElmeMex.Masaustu.Forms
{
    /// <summary>
    /// Hakediş kodu karti. NOT: Ucret = yevmiye carpani.
    /// </summary>
    public sealed class IkHakedisKodKartForm : BaseKartForm
    {
        private readonly IkHakedisKod _x;
        /// <summary>
        /// ARGB of the picked colour; zero means none was picked, which is shown as blue (37, 99,
        /// 235) but saved as zero.
        /// </summary>
        private int _renkArgb;

        protected override string EkranBaslik => _x.Id == 0 ? "Yeni Hakediş Kodu" : "Hakediş Kodu — " + _x.Kodu;

        private readonly TextBox _kod = IkUi.Kutu(80);
        private readonly TextBox _ad = IkUi.Kutu(320);
        private readonly TextBox _gun = IkBtUi.SayiKutu(90);
        private readonly TextBox _ucr = IkBtUi.SayiKutu(90);
        private readonly TextBox _sira = IkUi.Kutu(80);
        private readonly PosButton _renk = new PosButton { Text = "Renk Seç…", Size = new Size(140, 30),
            Font = new Font("Segoe UI", 9.5f, FontStyle.Bold) };

        public IkHakedisKodKartForm(IkHakedisKod x)
        {
            _x = x;
            ClientSize = new Size(540, 440);
        }

        protected override Control Govde()
        {
            var gv = new Panel { Dock = DockStyle.Fill, BackColor = UiTema.Panel, Padding = new Padding(4) };
            IkUi.Alan(gv, 0, 0, "Kod", _kod);
            IkUi.Alan(gv, 0, 1, "Açıklama", _ad);
            IkUi.Alan(gv, 0, 2, "Çalışılan Gün", _gun);
            IkUi.Alan(gv, 0, 3, "Yevmiye Çarpanı", _ucr);
            IkUi.Alan(gv, 0, 4, "Renk", _renk);
            IkUi.Alan(gv, 0, 5, "Sıra", _sira);
            gv.Controls.Add(IkUi.Not("Çalışılan gün: o günün çalışılan gün sayısına katkısı (tam gün 1, yarım gün 0,5). Yevmiye çarpanı: o gün için ödenecek yevmiye oranı (ücretli izin 1, rapor 0).", 14, IkUi.Y(6), 470, 44));

            _renk.Click += (_, _) =>
            {
                // The dialog opens on the current colour, or on the default blue when none is set;
                // only OK changes the stored value.
                using var d = new ColorDialog { Color = Color.FromArgb(_renkArgb == 0 ? Color.FromArgb(37, 99, 235).ToArgb() : _renkArgb), FullOpen = true };
                if (d.ShowDialog(this) == DialogResult.OK) { _renkArgb = d.Color.ToArgb(); RenkGoster(); }
            };
            return gv;
        }

        private void RenkGoster()
        {
            var r = Color.FromArgb(_renkArgb == 0 ? Color.FromArgb(37, 99, 235).ToArgb() : _renkArgb);
            _renk.Renk = r;
            // The button's second colour is the picked colour darkened by 30.
            _renk.RenkAlt = UiTema.Koyult(r, 30);
            _renk.Invalidate();
        }

        protected override void Yukle()
        {
            _kod.Text = _x.Kodu;
            _ad.Text = _x.Adi;
            _gun.Text = IkBtUi.Sayi(_x.Gun, 4);
            _ucr.Text = IkBtUi.Sayi(_x.Ucret, 4);
            // An order of zero or less is shown blank; on save, a blank or unparsable entry
            // becomes zero again.
            _sira.Text = _x.Sira > 0 ? _x.Sira.ToString() : "";
            _renkArgb = _x.Renk;
            RenkGoster();

            // A new record (Id 0) starts at one full day and a full daily-wage multiplier,
            // replacing the loaded values.
            if (_x.Id == 0) { _gun.Text = "1"; _ucr.Text = "1"; }
        }

        protected override bool Kaydet()
        {
            // A blank or whitespace-only code returns false before any field of the record is
            // changed.
            if (_kod.Text.Trim().Length == 0) { Uyar("Kodu girin.", _kod); return false; }
            _x.Kodu = _kod.Text;
            _x.Adi = _ad.Text;
            _x.Gun = IkBtUi.Oku(_gun);
            _x.Ucret = IkBtUi.Oku(_ucr);
            _x.Renk = _renkArgb;
            _x.Sira = int.TryParse(_sira.Text.Trim(), out var s) ? s : 0;

            // The fields are already written onto the caller's object, so it holds the edited
            // values even if this call fails.
            IkHakedisServis.KodKaydet(_x);
            return true;
        }
    }
}
