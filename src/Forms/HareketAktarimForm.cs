/*
 * Lists the documents held by a source stock card or account card and moves the selected or all
 * listed ones to a target card through HareketAktarimServis. The constructor flag picks stock or
 * account mode, which drives the titles, columns, grid key, selection dialog and service calls.
 * Picking a source sets _kaynakId and refreshes the list. The base list then calls Getir, which
 * loads the source's documents, with an optional date range, and collects unreadable rows into
 * _uyarilar for OzetMetni to show. AktarBaslat validates the pair, warns about unit or currency
 * differences, confirms, transfers, offers to deactivate an emptied source, and refreshes.
 */
using ElmeMex.Masaustu.Common;
using ElmeMex.Masaustu.Satis;
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace ElmeMex.Masaustu.Forms;

/// <summary>
/// Stok veya Hesap hareket aktarımı: kaynak karttaki belgeleri hedef karta taşır.
/// </summary>
public sealed class HareketAktarimForm : BaseListForm<AktarimBelge>
{
    /// <summary>
    /// Fixed for the form's lifetime; true means stock cards, false means account cards.
    /// </summary>
    private readonly bool _stok;
    /// <summary>
    /// Zero means no card chosen yet; Getir, OzetMetni and AktarBaslat all treat values of 0 or
    /// below as unset.
    /// </summary>
    private int _kaynakId;
    private int _hedefId;
    private TextBox _kaynakKutu;
    private TextBox _hedefKutu;
    private Label _kaynakEtiket;
    private Label _hedefEtiket;
    /// <summary>
    /// Display names shown in RaporDonem and in the transfer confirmation; they stay empty until a
    /// card is picked.
    /// </summary>
    private string _kaynakAd = "";
    private string _hedefAd = "";
    /// <summary>
    /// The range runs from January 1 of the current year to today, but it is passed to the service
    /// only while this flag is false.
    /// </summary>
    private bool _tumTarihler = true;
    private DateTime _t1 = new DateTime(DateTime.Today.Year, 1, 1);
    private DateTime _t2 = DateTime.Today;
    /// <summary>
    /// Getir clears this list, HareketAktarimServis.Listele fills it during each load, and
    /// OzetMetni reads it, so it always reflects the latest load.
    /// </summary>
    private readonly List<string> _uyarilar = new List<string>();

    public HareketAktarimForm(bool stok)
    {
        _stok = stok;
    }

    /// <summary>
    /// The labels are created in UstFiltreBar, so this relies on that having run before OnLoad;
    /// only their text changes here, before base.OnLoad runs.
    /// </summary>
    protected override void OnLoad(EventArgs e)
    {
        string tur = _stok ? "Stok" : "Hesap";
        _kaynakEtiket.Text = "Kaynak " + tur + ":";
        _hedefEtiket.Text = "Hedef " + tur + ":";
        base.OnLoad(e);
    }

    protected override string EkranBaslik => _stok ? "Stok Hareket Aktarımı" : "Hesap Hareket Aktarımı";
    protected override string AramaIpucu => "Belge no / açıklama / tür ara…";
    /// <summary>
    /// Add, edit, delete and status tabs are all off: the grid is a read-only picker, and the
    /// transfer buttons are the only actions.
    /// </summary>
    protected override bool EkleVar => false;
    protected override bool DuzeltVar => false;
    protected override bool SilVar => false;
    protected override bool DurumSekmeleriVar => false;
    /// <summary>
    /// Each mode gets its own key, so stock and account grids are stored separately.
    /// </summary>
    protected override string IzgaraAnahtar => _stok ? "StokHareketAktarim" : "HesapHareketAktarim";

    /// <summary>
    /// Gives "Source → Target" when all dates are used; otherwise it appends " · start - end" in
    /// dd.MM.yyyy form.
    /// </summary>
    protected override string RaporDonem =>
        _kaynakAd + " → " + _hedefAd + (_tumTarihler ? "" : $" · {_t1:dd.MM.yyyy} - {_t2:dd.MM.yyyy}");

    protected override Control UstFiltreBar()
    {
        // The fixed height of 96 holds the two rows docked below.
        var kap = new Panel { Height = 96, BackColor = UiTema.Panel };

        var satir1 = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            BackColor = UiTema.Panel,
            Padding = new Padding(8, 6, 8, 0),
            WrapContents = false
        };
        _kaynakKutu = SecimKutusu();
        _hedefKutu = SecimKutusu();

        PosButton kaynakSec = Buton("Seç…", UiTema.Vurgu, UiTema.VurguKoyu, 64);
        // Changing the source reloads the grid because the list always shows the source card's
        // documents; a cancelled dialog changes nothing.
        kaynakSec.Click += (_, _) =>
        {
            if (KartSec(out int id, out string ad))
            {
                _kaynakId = id;
                _kaynakAd = ad;
                _kaynakKutu.Text = ad;
                Yenile();
            }
        };
        PosButton hedefSec = Buton("Seç…", UiTema.Vurgu, UiTema.VurguKoyu, 64);
        // The target does not affect the list, so choosing it does not call Yenile.
        hedefSec.Click += (_, _) =>
        {
            if (KartSec(out int id, out string ad))
            {
                _hedefId = id;
                _hedefAd = ad;
                _hedefKutu.Text = ad;
            }
        };

        _kaynakEtiket = Etiket("Kaynak:");
        _hedefEtiket = Etiket("Hedef:");
        satir1.Controls.Add(_kaynakEtiket);
        satir1.Controls.Add(_kaynakKutu);
        satir1.Controls.Add(kaynakSec);
        satir1.Controls.Add(_hedefEtiket);
        satir1.Controls.Add(_hedefKutu);
        satir1.Controls.Add(hedefSec);

        var satir2 = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            BackColor = UiTema.Panel,
            Padding = new Padding(8, 2, 8, 4),
            WrapContents = false
        };
        var tum = new CheckBox
        {
            Text = "Tüm tarihler",
            Checked = true,
            AutoSize = true,
            ForeColor = UiTema.Metin,
            Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
            Margin = new Padding(8, 9, 8, 0)
        };
        DateTimePicker t1 = Picker(_t1);
        DateTimePicker t2 = Picker(_t2);
        // The pickers start disabled to match the checked "all dates" box.
        t1.Enabled = t2.Enabled = false;
        // Toggling only updates the flag and picker state; the list reloads on Listele or on the
        // next source change.
        tum.CheckedChanged += (_, _) =>
        {
            _tumTarihler = tum.Checked;
            t1.Enabled = t2.Enabled = !tum.Checked;
        };
        // .Date drops the time part so the range bounds are whole days.
        t1.ValueChanged += (_, _) => _t1 = t1.Value.Date;
        t2.ValueChanged += (_, _) => _t2 = t2.Value.Date;

        PosButton listele = Buton("Listele", Color.FromArgb(37, 99, 235), Color.FromArgb(29, 78, 216), 90);
        listele.Click += (_, _) => Yenile();
        PosButton seciliAktar = Buton("Seçilenleri Aktar", Color.FromArgb(234, 88, 12), Color.FromArgb(194, 65, 12), 150);
        // Both buttons share AktarBaslat; the scope word is placed at the start of the
        // confirmation text.
        seciliAktar.Click += (_, _) => AktarBaslat(SeciliKayitlar, "seçili");
        PosButton tumunuAktar = Buton("Listedekilerin Tümünü Aktar", UiTema.Tehlike, UiTema.TehlikeKoyu, 220);
        tumunuAktar.Click += (_, _) => AktarBaslat(Kayitlar, "listedeki TÜM");
        // Disabling the buttons is only visual; AktarBaslat checks the permission again through
        // YetkiKontrol.
        seciliAktar.Enabled = tumunuAktar.Enabled = EkranYetkisi.Duzelt;

        satir2.Controls.Add(tum);
        satir2.Controls.Add(t1);
        satir2.Controls.Add(Etiket("—"));
        satir2.Controls.Add(t2);
        satir2.Controls.Add(listele);
        satir2.Controls.Add(seciliAktar);
        satir2.Controls.Add(tumunuAktar);
        satir2.Controls.Add(new Label
        {
            Text = "Çoklu seçim: Ctrl / Shift + tıklama",
            AutoSize = true,
            ForeColor = UiTema.MetinSoluk,
            Font = new Font("Segoe UI", 9f),
            Margin = new Padding(12, 10, 0, 0)
        });

        // With Dock=Top, the control added last docks first, so satir1 ends up above satir2.
        kap.Controls.Add(satir2);
        kap.Controls.Add(satir1);
        return kap;
    }

    /// <summary>
    /// Both outputs are reset first so callers get 0 and "" on cancel. Stock mode uses the nested
    /// StokSecDialog and account mode uses HesapSecDialog. The name is code plus name, trimmed, so
    /// a blank code leaves just the name.
    /// </summary>
    private bool KartSec(out int id, out string ad)
    {
        id = 0;
        ad = "";
        if (_stok)
        {
            (int, string)? stok = StokSecDialog.Sec(this);
            if (!stok.HasValue)
                return false;
            id = stok.Value.Item1;
            ad = stok.Value.Item2;
            return true;
        }

        FisHesap hesap = CariIslemForm.HesapSecDialog.Sec(this);
        if (hesap == null)
            return false;
        id = hesap.HesapId;
        ad = (hesap.Kodu + " " + hesap.Ad).Trim();
        return true;
    }

    /// <summary>
    /// The guards run in order: permission, source chosen, target chosen, source differs from
    /// target, list not empty. The first failing guard shows a message and stops.
    /// </summary>
    private void AktarBaslat(IReadOnlyList<AktarimBelge> belgeler, string kapsam)
    {
        if (!YetkiKontrol(EkranYetkisi.Duzelt, "Hareket Aktarma"))
            return;
        if (_kaynakId <= 0)
        {
            Mesaj.Goster(this, "Önce kaynak kartı seçin.", "CyvoDor", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        if (_hedefId <= 0)
        {
            Mesaj.Goster(this, "Önce hedef kartı seçin.", "CyvoDor", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        if (_hedefId == _kaynakId)
        {
            Mesaj.Goster(this, "Kaynak ve hedef aynı kart olamaz.", "CyvoDor", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        if (belgeler.Count == 0)
        {
            Mesaj.Goster(this, "Aktarılacak belge yok (listeden satır seçin).", "CyvoDor", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // uyari stays empty unless a mismatch is found; it is appended to the confirmation text.
        string uyari = "";
        try
        {
            if (_stok)
            {
                string kaynakBirim = HareketAktarimServis.StokBirim(_kaynakId);
                string hedefBirim = HareketAktarimServis.StokBirim(_hedefId);
                // Units are compared case-insensitively; a mismatch only warns, because quantities
                // move unconverted.
                if (!kaynakBirim.Equals(hedefBirim, StringComparison.OrdinalIgnoreCase))
                    uyari = $"\n\nDİKKAT: Birimler farklı (kaynak {kaynakBirim}, hedef {hedefBirim}) — miktarlar çevrilmeden taşınır.";
            }
            else
            {
                // Item2 is the currency; the deconstruction on the next line shows that Item1 is
                // the leaf-account flag.
                string kaynakDoviz = HareketAktarimServis.HesapBilgi(_kaynakId).Item2;
                var (hedefUc, hedefDoviz) = HareketAktarimServis.HesapBilgi(_hedefId);
                // A target that is not a leaf account blocks the transfer; a currency difference
                // only warns.
                if (!hedefUc)
                {
                    Mesaj.Goster(this, "Hedef bir ANA hesap — hareket yalnız uç (alt) hesaba aktarılabilir.", "CyvoDor", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                if (!kaynakDoviz.Equals(hedefDoviz, StringComparison.OrdinalIgnoreCase))
                    uyari = $"\n\nDİKKAT: Hesap dövizleri farklı (kaynak {kaynakDoviz}, hedef {hedefDoviz}).";
            }
        }
        catch
        {
        }

        // Groups documents by type, so three documents of which two are type A gives "  • 2 A" and
        // "  • 1 B" on separate lines.
        string ozet = string.Join("\n", belgeler.GroupBy(b => b.Tur).Select(g => $"  • {g.Count()} {g.Key}"));
        // Anything other than Yes cancels before any service call, so no refresh happens either.
        if (Mesaj.Goster(this,
                $"{kapsam} {belgeler.Count} belge aktarılacak:\n{ozet}\n\nKaynak: {_kaynakAd}\nHedef:  {_hedefAd}{uyari}\n\n" +
                "Bu işlem geri alınamaz (geri almak için ters yönde aktarım yapılır). Devam edilsin mi?",
                "Hareket Aktarımı", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
            return;

        try
        {
            // The wait cursor is cleared both after Aktar returns and in the catch, so it does not
            // stay on after an error.
            UseWaitCursor = true;
            int aktarilan = HareketAktarimServis.Aktar(_stok, _kaynakId, _hedefId, belgeler, _kaynakAd, _hedefAd);
            UseWaitCursor = false;
            // The source is re-counted after the transfer; only a count of zero leads to the
            // deactivation prompt, and Pasiflestir runs only if the user answers Yes.
            int kalan = HareketAktarimServis.KalanBelge(_stok, _kaynakId);
            if (kalan == 0)
            {
                if (Mesaj.Goster(this,
                        $"{aktarilan} belge aktarıldı. Kaynak kartta hiç hareket kalmadı.\n\n\"{_kaynakAd}\" Pasif'e alınsın mı?",
                        "Hareket Aktarımı", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                    HareketAktarimServis.Pasiflestir(_stok, _kaynakId);
            }
            else
            {
                Mesaj.Goster(this, $"{aktarilan} belge aktarıldı. Kaynak kartta {kalan} belge kaldı.",
                    "Hareket Aktarımı", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }
        catch (Exception ex)
        {
            UseWaitCursor = false;
            Mesaj.Goster(this, "Aktarım yapılamadı, hiçbir kayıt değiştirilmedi:\n" + ex.Message, "CyvoDor", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        // Reloads after success or failure so the grid shows what remains on the source.
        Yenile();
    }

    /// <summary>
    /// Column order must match the array built in SatirDegerleri; only the value column's header
    /// and width change with the mode.
    /// </summary>
    protected override void KolonlariKur()
    {
        Kol("tur", "Belge Türü", 12, DataGridViewContentAlignment.MiddleLeft, null, null, false);
        Kol("no", "Belge No", 14, DataGridViewContentAlignment.MiddleLeft, null, null, false);
        Kol("tarih", "Tarih", 9, DataGridViewContentAlignment.MiddleCenter, null, null, false);
        Kol("acik", "Açıklama", 40, DataGridViewContentAlignment.MiddleLeft, null, null, false);
        if (_stok)
            Kol("deger", "Miktar", 10, DataGridViewContentAlignment.MiddleRight, "N2", null, false);
        else
            Kol("deger", "Tutar", 12, DataGridViewContentAlignment.MiddleRight, "N2", null, false);
        Kol("durum", "Durum", 8, DataGridViewContentAlignment.MiddleLeft, null, null, false);
    }

    /// <summary>
    /// Returns an empty list with no service call when no source is chosen. Null bounds mean no
    /// date limit. The search text is trimmed and matched against No, Aciklama and Tur without
    /// case, and blank text returns the full list.
    /// </summary>
    protected override IEnumerable<AktarimBelge> Getir(GridSorgu sorgu)
    {
        _uyarilar.Clear();
        if (_kaynakId <= 0)
            return Array.Empty<AktarimBelge>();

        DateTime? bas = _tumTarihler ? null : _t1;
        DateTime? bit = _tumTarihler ? null : _t2;
        List<AktarimBelge> liste = HareketAktarimServis.Listele(_stok, _kaynakId, bas, bit, _uyarilar);

        string q = sorgu.Arama.Trim();
        if (q.Length == 0)
            return liste;
        return liste.Where(b =>
            b.No.Contains(q, StringComparison.OrdinalIgnoreCase) ||
            b.Aciklama.Contains(q, StringComparison.OrdinalIgnoreCase) ||
            b.Tur.Contains(q, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Values are in the same order as the columns; a null date becomes an empty string.
    /// </summary>
    protected override object[] SatirDegerleri(AktarimBelge b)
    {
        return new object[]
        {
            b.Tur,
            b.No,
            b.Tarih?.ToString("dd.MM.yyyy") ?? "",
            b.Aciklama,
            b.Deger,
            b.Silinmis ? "Silinmiş" : ""
        };
    }

    /// <summary>
    /// Counts the rows it is given and breaks them down by type, giving "5 belge · 3 A · 2 B", then
    /// appends any read warnings from the last load.
    /// </summary>
    protected override string OzetMetni(IReadOnlyList<AktarimBelge> kayitlar)
    {
        if (_kaynakId <= 0)
            return "Kaynak kartı seçin.";

        string metin = $"{kayitlar.Count} belge · " +
                       string.Join(" · ", kayitlar.GroupBy(b => b.Tur).Select(g => $"{g.Count()} {g.Key}"));
        if (_uyarilar.Count > 0)
            metin = metin + "   — Okunamayan: " + string.Join(" | ", _uyarilar);
        return metin;
    }

    /// <summary>
    /// Read-only and outside the tab order; it only shows the picked card's name.
    /// </summary>
    private static TextBox SecimKutusu()
    {
        return new TextBox
        {
            Width = 330,
            ReadOnly = true,
            TabStop = false,
            BorderStyle = BorderStyle.FixedSingle,
            Font = new Font("Segoe UI", 10f),
            BackColor = UiTema.KutuZemin,
            ForeColor = UiTema.Metin,
            Margin = new Padding(0, 6, 4, 0)
        };
    }

    private static Label Etiket(string t)
    {
        return new Label
        {
            Text = t,
            AutoSize = true,
            ForeColor = UiTema.Metin,
            Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
            Margin = new Padding(8, 10, 4, 0)
        };
    }

    private static DateTimePicker Picker(DateTime v)
    {
        return new DateTimePicker
        {
            Format = DateTimePickerFormat.Short,
            Value = v,
            Width = 120,
            Font = new Font("Segoe UI", 10f),
            Margin = new Padding(0, 5, 0, 0)
        };
    }

    /// <summary>
    /// Height is fixed at 34; only the width varies per button.
    /// </summary>
    private static PosButton Buton(string metin, Color renk, Color renkAlt, int w)
    {
        return new PosButton
        {
            Text = metin,
            Renk = renk,
            RenkAlt = renkAlt,
            Size = new Size(w, 34),
            Margin = new Padding(8, 2, 0, 2)
        };
    }

    /// <summary>
    /// A modal stock picker that yields an (id, display name) pair, or null when the user does not
    /// confirm with OK.
    /// </summary>
    private sealed class StokSecDialog : Form
    {
        private readonly TextBox _ara;
        private readonly DataGridView _grid;
        private (int, string)? _secilen;

        public static (int, string)? Sec(IWin32Window sahip)
        {
            using var dlg = new StokSecDialog();
            // _secilen is read before the using declaration disposes the dialog.
            return dlg.ShowDialog(sahip) == DialogResult.OK ? dlg._secilen : null;
        }

        private StokSecDialog()
        {
            _ara = new TextBox
            {
                Dock = DockStyle.Fill,
                BorderStyle = BorderStyle.FixedSingle,
                Font = new Font("Segoe UI", 11f)
            };
            UiTema.Ipucu(_ara, "Stok adı, kodu ya da barkod yazıp Enter…");
            _grid = new DataGridView { Dock = DockStyle.Fill };

            Text = "CyvoDor — Stok Seç";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(760, 480);
            BackColor = UiTema.Panel;
            Font = new Font("Segoe UI", 10f);
            KeyPreview = true;

            var ust = new Panel
            {
                Dock = DockStyle.Top,
                Height = 46,
                BackColor = UiTema.Panel,
                Padding = new Padding(12, 8, 12, 6)
            };
            ust.Controls.Add(_ara);

            UiTema.IzgaraStil(_grid);
            _grid.RowTemplate.Height = 28;
            _grid.ColumnHeadersHeight = 32;
            // Each column binds by name to a column of the search result; weights set relative
            // widths.
            foreach (var (ad, baslik, agirlik) in new[]
                     {
                         ("KODU", "Kodu", 18),
                         ("BARKOD", "Barkod", 20),
                         ("ADI", "Stok Adı", 46),
                         ("BIRIM", "Birim", 8),
                         ("DURUM", "Durum", 8)
                     })
            {
                _grid.Columns.Add(new DataGridViewTextBoxColumn
                {
                    Name = ad,
                    DataPropertyName = ad,
                    HeaderText = baslik,
                    FillWeight = agirlik
                });
            }
            // With auto-generation off, only these five columns show, even if the data source has
            // more fields, such as STOKID.
            _grid.AutoGenerateColumns = false;

            var govde = new Panel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(12, 0, 12, 12),
                BackColor = UiTema.Panel
            };
            govde.Controls.Add(_grid);
            // The Fill panel is added before the Top panel, so the search bar takes the top strip
            // and the grid fills the rest.
            Controls.Add(govde);
            Controls.Add(ust);

            // Enter runs the search; Down moves focus to the grid only when there are rows.
            // SuppressKeyPress stops the key from also reaching the text box.
            _ara.KeyDown += (_, e) =>
            {
                if (e.KeyCode == Keys.Enter)
                {
                    e.SuppressKeyPress = true;
                    Ara();
                    return;
                }
                if (e.KeyCode == Keys.Down && _grid.Rows.Count > 0)
                {
                    e.SuppressKeyPress = true;
                    _grid.Focus();
                }
            };
            _grid.CellDoubleClick += (_, e) =>
            {
                if (e.RowIndex >= 0)
                    Sec();
            };
            _grid.KeyDown += (_, e) =>
            {
                if (e.KeyCode == Keys.Enter)
                {
                    e.SuppressKeyPress = true;
                    Sec();
                }
            };
            // KeyPreview lets the form see Escape whichever child has focus.
            KeyDown += (_, e) =>
            {
                if (e.KeyCode == Keys.Escape)
                {
                    DialogResult = DialogResult.Cancel;
                    Close();
                }
            };
            Shown += (_, _) => _ara.Focus();
        }

        /// <summary>
        /// The raw text goes to the service; on an error a message is shown and the grid keeps its
        /// previous rows.
        /// </summary>
        private void Ara()
        {
            try
            {
                _grid.DataSource = HareketAktarimServis.StokAra(_ara.Text);
            }
            catch (Exception ex)
            {
                Mesaj.Goster(this, "Stok aranamadı:\n" + ex.Message, "CyvoDor", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Works only when the current row is bound to a DataRowView. STOKID must exist in the
        /// source even though it is not shown. The name is "KODU ADI", trimmed.
        /// </summary>
        private void Sec()
        {
            if (_grid.CurrentRow?.DataBoundItem is not DataRowView satir)
                return;
            _secilen = (Convert.ToInt32(satir["STOKID"]), $"{satir["KODU"]} {satir["ADI"]}".Trim());
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
