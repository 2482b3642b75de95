/*
 * Builds the invoice form's bottom panel. Each helper either places controls at fixed pixel
 * offsets into one container (toplamGrup, efScroll, eiScroll, indGrup, kisaAkis, isbAkis) or adds
 * a column to _kdvGrid or _vergiGrid. Row helpers compute y from the sira index, so the caller
 * sets order through sira rather than call order. Changes to the Net, Kdv and Genel totals rebuild
 * the one-line altOzet summary, which AltPaneliGoster shows only while the panel itself is hidden.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace ElmeMex.Masaustu.Forms;

public sealed partial class FaturaKartForm : BaseKartForm
{
    // Alt panelin (toplamlar, e-fatura/e-irsaliye, indirim, kısayol, vergi, işlem sekmeleri) yerleşim yardımcıları.
        /// <summary>
        /// Each row sits 26 pixels below the previous one, starting at y=24; row 2 puts the box at
        /// y=76. The label is shifted 3 pixels lower so its text lines up with the box.
        /// </summary>
        internal void Satirlar(string ad, TextBox kutu, int sira, bool buyuk = false)
        {
            toplamGrup.Controls.Add(new Label
            {
                Text = ad,
                AutoSize = true,
                Location = new Point(10, 24 + sira * 26 + 3),
                Font = new Font("Segoe UI", buyuk ? 10 : 9, buyuk ? FontStyle.Bold : FontStyle.Regular),
                ForeColor = UiTema.Metin
            });
            kutu.Location = new Point(140, 24 + sira * 26);
            toplamGrup.Controls.Add(kutu);
        }

        /// <summary>
        /// The label goes at x=ex and the control at x=kx, both on the row's EfSatirY, so callers
        /// can align controls of different widths into columns.
        /// </summary>
        internal void EfSatir(string ad, Control k, int ex, int kx, int sira, string ipucu = null)
        {
            Label a = Etiket(ad, ex, EfSatirY(sira));
            efScroll.Controls.Add(a);
            Yerlestir(efScroll, k, kx, EfSatirY(sira));
            if (ipucu != null)
            {
                // The tooltip is set on both the label and the control, so hovering either one
                // shows it; when ipucu is null, neither gets one.
                _efIpucu.SetToolTip(a, ipucu);
                _efIpucu.SetToolTip(k, ipucu);
            }
        }

        /// <summary>
        /// Lays out up to two label/box pairs per row, the first at x=10 and 150 and the second at
        /// x=460 and 600; when k2 is null, ad2 is ignored and only the left pair appears.
        /// </summary>
        internal void EiSatir(string ad1, TextBox k1, string ad2, TextBox k2, int sira)
        {
            eiScroll.Controls.Add(Etiket(ad1, 10, EiSatirY(sira)));
            Yerlestir(eiScroll, k1, 150, EiSatirY(sira));
            if (k2 is not null)
            {
                eiScroll.Controls.Add(Etiket(ad2, 460, EiSatirY(sira)));
                Yerlestir(eiScroll, k2, 600, EiSatirY(sira));
            }
        }

        /// <summary>
        /// Adds a text column to _kdvGrid whose width share is FillWeight w; unlike VergiKolon, it
        /// does not set ReadOnly.
        /// </summary>
        internal void KdvKolon(string ad, string bas, int w, DataGridViewContentAlignment hiz, string fmt = null)
        {
            DataGridViewTextBoxColumn kol = new DataGridViewTextBoxColumn
            {
                Name = ad,
                HeaderText = bas,
                FillWeight = w,
                DefaultCellStyle = { Alignment = hiz }
            };
            if (fmt is not null)
            {
                kol.DefaultCellStyle.Format = fmt;
                kol.DefaultCellStyle.FormatProvider = Tr;
            }
            _kdvGrid.Columns.Add(kol);
        }

        /// <summary>
        /// Each discount row holds an amount box at x=110, a fixed "Oran %" caption at x=226 (4 px
        /// lower to line up with the text) and the rate box at x=286.
        /// </summary>
        internal void IndirimSatir(string ad, TextBox tutar, TextBox oran, int sira)
        {
            indGrup.Controls.Add(Etiket(ad, 10, IndSatirY(sira)));
            Yerlestir(indGrup, tutar, 110, IndSatirY(sira));
            indGrup.Controls.Add(new Label
            {
                Text = "Oran %",
                AutoSize = true,
                Location = new Point(226, IndSatirY(sira) + 4),
                ForeColor = UiTema.MetinSoluk,
                Font = new Font("Segoe UI", 8.5f)
            });
            Yerlestir(indGrup, oran, 286, IndSatirY(sira));
        }

        /// <summary>
        /// The binding runs one way only: editing the rate rewrites the amount, but editing the
        /// amount never changes the rate.
        /// </summary>
        internal void OranTutarBagla(TextBox oranKutu, TextBox tutarKutu)
        {
            oranKutu.TextChanged += (_, _) =>
            {
                Sayi(oranKutu.Text, out decimal o);
                // The base is the sum of Net over all current Kalemler, recomputed on every change
                // to the rate text; for a net of 1000 and a rate of 18, the amount becomes 180
                // shown with two decimals via Tr.
                decimal net = Kalemler().Sum(k => k.Net);
                tutarKutu.Text = (net * o / 100m).ToString("N2", Tr);
            };
        }

        internal void IndirimMasrafDegisti(object sender, EventArgs e)
        {
            ToplamGuncelle();
        }

        internal PosButton KisayolBtn(string metin, Action tik)
        {
            PosButton b = new PosButton
            {
                Text = metin,
                Size = new Size(220, 44),
                Margin = new Padding(0, 0, 10, 10),
                Renk = UiTema.GriButon,
                UstMetin = UiTema.Metin,
                Font = new Font("Segoe UI", 9.5f, FontStyle.Bold)
            };
            b.Click += (_, _) => tik();
            kisaAkis.Controls.Add(b);
            return b;
        }

        internal void VergiKolon(string ad, string bas, int w, DataGridViewContentAlignment hiz, string fmt = null)
        {
            DataGridViewTextBoxColumn kol = new DataGridViewTextBoxColumn
            {
                Name = ad,
                HeaderText = bas,
                FillWeight = w,
                ReadOnly = true,
                DefaultCellStyle = { Alignment = hiz }
            };
            if (fmt is not null)
            {
                kol.DefaultCellStyle.Format = fmt;
                kol.DefaultCellStyle.FormatProvider = Tr;
            }
            _vergiGrid.Columns.Add(kol);
        }

        internal void VergiEkleTikla(object sender, EventArgs e)
        {
            VergiEkle();
        }

        internal void VergiSilTikla(object sender, EventArgs e)
        {
            VergiSil();
        }

        /// <summary>
        /// Unlike KisayolBtn, tik may be null, and the button can be created disabled; a disabled
        /// button gets fixed muted gray fill and text colours instead of the theme's.
        /// </summary>
        internal PosButton IsIsbBtn(string metin, Action tik, bool aktif = true, string ipucu = null)
        {
            PosButton b = new PosButton
            {
                Text = metin,
                Size = new Size(220, 44),
                Margin = new Padding(0, 0, 10, 10),
                Renk = aktif ? UiTema.GriButon : Color.FromArgb(203, 213, 225),
                UstMetin = aktif ? UiTema.Metin : Color.FromArgb(148, 163, 184),
                Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
                Enabled = aktif
            };
            if (tik != null)
                b.Click += (_, _) => tik();
            if (ipucu != null)
                _isbIpucu.SetToolTip(b, ipucu);
            isbAkis.Controls.Add(b);
            return b;
        }

        internal void AltOzetGuncelle() => OzetGuncelle();

        internal void OzetGuncelle()
        {
            // Copies the text of the three total boxes as it stands, so the summary shows whatever
            // format those boxes already hold.
            altOzet.Text = $"Net: {_tNet.Text}    Kdv: {_tKdv.Text}    GENEL TOPLAM: {_tGenel.Text}   ";
        }

        /// <summary>
        /// Only true opens the panel; false and null both hide it, though the raw value, null
        /// included, is kept in _altAcik. The summary line is visible exactly when the panel is
        /// hidden, so the totals stay on screen either way.
        /// </summary>
        internal void AltPaneliGoster(bool? ac)
        {
            _altAcik = ac;
            bool acik = ac == true;
            alt.Visible = acik;
            altToggle.Text = acik ? "Alt paneli gizle (sekmeler/toplamlar)" : "Alt paneli göster (sekmeler/toplamlar)";
            altOzet.Visible = !acik;
            altToggle.Invalidate();
        }

        internal void AltToggleTiklandi(object sender, EventArgs e)
        {
            // The new state comes from the panel's current Visible flag, so a toggle click always
            // passes true or false, never null.
            AltPaneliGoster(!alt.Visible);
        }

        /// <summary>
        /// NetDegisti, KdvDegisti and GenelDegisti each rebuild the summary line, so a change to
        /// any one total refreshes it.
        /// </summary>
        internal void NetDegisti(object sender, EventArgs e)
        {
            OzetGuncelle();
        }

        internal void KdvDegisti(object sender, EventArgs e)
        {
            OzetGuncelle();
        }

        internal void GenelDegisti(object sender, EventArgs e)
        {
            OzetGuncelle();
        }
}
