/*
 * Edits a production recipe: a finished product found by barcode or name, a yield multiplier, a
 * description and ingredient rows typed into one grid. The constructor picks edit or copy mode,
 * and Yukle fills the fields and rows from the source recipe. Grid edits either resolve a stock
 * code (KodCoz) or re-read a row's numbers (SatirHesapla), and both end in ToplamGuncelle, which
 * refreshes the footer totals. Each grid row keeps its UretimReceteSatir in Tag, and only tagged
 * rows with a stock id and a positive quantity count as lines. Kaydet commits any open cell,
 * re-resolves the product, validates, and passes the header and lines to
 * UretimServis.ReceteKaydet.
 */
using System.Drawing;
using System.Windows.Forms;
using ElmeMex.Masaustu.Satis;

namespace ElmeMex.Masaustu.Forms;

/// <summary>Üretim reçetesi kartı — mamul, reçete çarpanı ve hammadde satırları tek ortak DataGridView üzerinde.</summary>
public sealed class UretimReceteKartForm : BaseKartForm
{
    private readonly UretimRecete? _duzelt;
    /// <summary>
    /// Set only when no recipe is being edited (see the constructor), so a form is never in edit
    /// and copy mode at once.
    /// </summary>
    private readonly UretimRecete? _kopya;
    /// <summary>
    /// Stays zero until a product is resolved; it is used to stop the product from being added as
    /// its own ingredient.
    /// </summary>
    private int _mamulStokId;

    protected override string EkranBaslik => _duzelt == null
        ? (_kopya == null ? "Yeni Üretim Reçetesi" : "Üretim Reçetesi Çoğalt")
        : "Üretim Reçetesi Düzelt";

    private readonly TextBox _receteAdi = UretimUi.Kutu(360);
    private readonly TextBox _mamulAra = UretimUi.Kutu(160);
    private readonly TextBox _mamulAdi = UretimUi.Kutu(330, true);
    private readonly PosButton _mamulSec = new()
    {
        Text = "Seç…",
        Size = new Size(64, 26),
        Font = new Font("Segoe UI", 9F)
    };
    private readonly TextBox _carpan = UretimUi.Kutu(100);
    private readonly Label _mamulBirim = new()
    {
        AutoSize = true,
        ForeColor = UiTema.MetinSoluk,
        Font = new Font("Segoe UI", 9.5F, FontStyle.Bold)
    };
    private readonly TextBox _aciklama = UretimUi.Kutu(600);
    private readonly UretimKalemGrid _grid = new();
    private readonly Label _toplam = UretimUi.ToplamKutu(true);
    private readonly Label _birimMaliyet = UretimUi.ToplamKutu(false);
    private readonly Label _fireToplam = UretimUi.ToplamKutu(false);
    /// <summary>
    /// Last product query that was resolved, so leaving the box with unchanged text does not search
    /// again.
    /// </summary>
    private string _sonMamulAra = "";
    /// <summary>
    /// Last grid code resolved, shared by all rows; it only suppresses a lookup on a row that
    /// already holds a line.
    /// </summary>
    private string _sonKodCozulen = "";

    public UretimReceteKartForm(UretimRecete? duzelt, UretimRecete? kopyaKaynak = null)
    {
        _duzelt = duzelt;
        // A copy source passed together with an edit target is ignored.
        _kopya = duzelt == null ? kopyaKaynak : null;
        FormBorderStyle = FormBorderStyle.Sizable;
        MaximizeBox = true;
        ClientSize = new Size(1000, 640);
        MinimumSize = new Size(900, 520);
    }

    protected override Control Govde()
    {
        // Rows sit 32 pixels apart from 24: Y(0)=24, Y(1)=56, Y(2)=88, Y(3)=120.
        int Y(int i) => 24 + i * 32;
        var govde = new Panel { Dock = DockStyle.Fill, BackColor = UiTema.Panel };

        var ust = new GroupBox
        {
            Text = "Reçete Bilgileri",
            Dock = DockStyle.Top,
            Height = 156,
            Font = new Font("Segoe UI", 9F, FontStyle.Bold),
            ForeColor = UiTema.Metin,
            BackColor = UiTema.Panel
        };
        ust.Controls.Add(UretimUi.Etiket("Üretilecek Mamul", 12, Y(0)));
        UretimUi.Yerlestir(ust, _mamulAra, 130, Y(0));
        UretimUi.Yerlestir(ust, _mamulAdi, 296, Y(0));
        _mamulSec.Location = new Point(632, Y(0) - 1);
        ust.Controls.Add(_mamulSec);
        UiTema.Ipucu(_mamulAra, "barkod / ad");
        _mamulAra.Leave += (_, _) => MamulCoz(_mamulAra.Text);
        // The button forces a lookup only when the box still holds the last resolved query; any
        // other text is resolved by the Leave handler.
        _mamulSec.Click += (_, _) => { if (_mamulAra.Text.Trim() == _sonMamulAra) MamulCoz(_mamulAra.Text, true); };
        ust.Controls.Add(UretimUi.Etiket("Reçete Adı", 12, Y(1)));
        UretimUi.Yerlestir(ust, _receteAdi, 130, Y(1));
        ust.Controls.Add(UretimUi.Etiket("1 Reçete =", 520, Y(1)));
        UretimUi.Yerlestir(ust, _carpan, 620, Y(1));
        _mamulBirim.Location = new Point(726, Y(1) + 4);
        ust.Controls.Add(_mamulBirim);
        // The multiplier affects only the per-unit cost, so a change just refreshes the totals.
        _carpan.TextChanged += (_, _) => ToplamGuncelle();
        ust.Controls.Add(UretimUi.Etiket("Açıklama", 12, Y(2)));
        UretimUi.Yerlestir(ust, _aciklama, 130, Y(2));
        ust.Controls.Add(new Label
        {
            Text = "“1 Reçete =” aşağıdaki hammaddelerle kaç birim mamul çıktığıdır (ör. 1 hamur = 50 adet ekmek). "
                   + "Fire % hammadde düşümüne dahildir.",
            AutoSize = true,
            ForeColor = UiTema.MetinSoluk,
            Font = new Font("Segoe UI", 8.5F),
            Location = new Point(12, Y(3))
        });

        var alt = new Panel { Dock = DockStyle.Bottom, Height = 44, BackColor = UiTema.Panel };
        void Oz(string t, int x) => alt.Controls.Add(new Label
        {
            Text = t,
            AutoSize = true,
            ForeColor = UiTema.MetinSoluk,
            Font = new Font("Segoe UI", 9F),
            Location = new Point(x, 14)
        });
        Oz("Fire Maliyeti", 8);
        _fireToplam.Location = new Point(96, 8);
        alt.Controls.Add(_fireToplam);
        Oz("Reçete Maliyeti", 260);
        _toplam.Location = new Point(366, 6);
        alt.Controls.Add(_toplam);
        Oz("1 Birim Mamul Maliyeti", 530);
        _birimMaliyet.Location = new Point(680, 8);
        alt.Controls.Add(_birimMaliyet);

        // The Fill grid is added before the Bottom and Top panels, so the panels claim their edges
        // and the grid takes the remaining area.
        GridKur();
        _grid.Dock = DockStyle.Fill;
        govde.Controls.Add(_grid);
        govde.Controls.Add(alt);
        govde.Controls.Add(ust);
        return govde;
    }

    private void GridKur()
    {
        UretimUi.GridStil(_grid, true);
        UretimUi.Kol(_grid, "barkod", "Hammadde Barkod/Kod", 13, false, DataGridViewContentAlignment.MiddleLeft);
        UretimUi.Kol(_grid, "ad", "Hammadde Adı", 24, true, DataGridViewContentAlignment.MiddleLeft);
        UretimUi.Kol(_grid, "birim", "Birim", 6, false, DataGridViewContentAlignment.MiddleCenter);
        UretimUi.Kol(_grid, "miktar", "Miktar", 8, false, DataGridViewContentAlignment.MiddleRight);
        UretimUi.Kol(_grid, "firey", "Fire %", 6, false, DataGridViewContentAlignment.MiddleRight);
        UretimUi.Kol(_grid, "fire", "Fire Miktar", 8, true, DataGridViewContentAlignment.MiddleRight, "0.####");
        UretimUi.Kol(_grid, "bmaliyet", "Birim Maliyet", 9, false, DataGridViewContentAlignment.MiddleRight);
        UretimUi.Kol(_grid, "maliyet", "Toplam Maliyet", 9, true, DataGridViewContentAlignment.MiddleRight, "N2");
        // Ending an edit in the code column looks up a stock item; an edit in any other column
        // re-reads the row into its line object.
        _grid.CellEndEdit += (_, e) =>
        {
            if (e.RowIndex < 0) return;
            var r = _grid.Rows[e.RowIndex];
            if (r.IsNewRow) return;
            if (_grid.Columns[e.ColumnIndex].Name == "barkod") KodCoz(r, r.Cells["barkod"].Value?.ToString() ?? "");
            else SatirHesapla(r);
        };
        _grid.UserDeletedRow += (_, _) => ToplamGuncelle();
        // Enter moves only through these editable columns, and a new line starts in the code
        // column.
        _grid.EnterIsle = () => UretimUi.GridEnter(this, _grid,
            new[] { "barkod", "miktar", "firey", "bmaliyet" }, "barkod");
        _grid.AsagiIsle = () => UretimUi.GridAsagi(this, _grid, "barkod");
        _grid.KeyDown += (_, e) =>
        {
            // Delete removes the whole row only when no cell is being edited, so inside a cell it
            // still deletes text; the empty new row is never removed.
            if (e.KeyCode != Keys.Delete || _grid.IsCurrentCellInEditMode) return;
            if (_grid.CurrentRow is { IsNewRow: false } r) { _grid.Rows.Remove(r); ToplamGuncelle(); e.Handled = true; }
        };
    }

    private void KodCoz(DataGridViewRow row, string q)
    {
        q = q.Trim();
        if (q.Length == 0) return;
        // A lookup is skipped when the row's line already has this code (case ignored) or when the
        // code matches the last one resolved.
        if (row.Tag is UretimReceteSatir t &&
            (t.Kodu.Equals(q, StringComparison.OrdinalIgnoreCase) || _sonKodCozulen == q)) return;
        try
        {
            var s = UretimUi.StokSec(this, q);
            if (s == null) { Uyar("Stok bulunamadı: " + q, null); return; }
            if (s.StokId == _mamulStokId) { Uyar("Mamulün kendisi reçetesine hammadde olarak eklenemez.", null); return; }
            // The code shown prefers the barcode over the stock code, and unit cost uses Maliyet
            // when it is positive, otherwise SonAlisF.
            var satir = new UretimReceteSatir
            {
                StokId = s.StokId,
                Kodu = s.Barkod.Length > 0 ? s.Barkod : s.Kodu,
                StokAdi = s.Adi,
                Birim = s.Birim,
                BirimMaliyet = s.Maliyet > 0 ? s.Maliyet : s.SonAlisF
            };
            // A positive quantity typed before the code is kept; the other fields come from the
            // new line object that replaces the tag.
            if (UretimUi.Sayi(row.Cells["miktar"].Value?.ToString(), out var mk) && mk > 0) satir.Miktar = mk;
            row.Tag = satir;
            SatirYaz(row, satir);
            _sonKodCozulen = q;
            int ri = row.Index;
            // The move to the quantity cell is posted rather than done inside the end-edit event,
            // and the index is rechecked because rows may change in between.
            BeginInvoke(() =>
            {
                if (ri >= 0 && ri < _grid.Rows.Count)
                    _grid.CurrentCell = _grid.Rows[ri].Cells["miktar"];
            });
        }
        catch (Exception ex) { Uyar("Arama hatası: " + ex.Message, null); }
    }

    private void SatirYaz(DataGridViewRow row, UretimReceteSatir s)
    {
        row.Cells["barkod"].Value = s.Kodu;
        row.Cells["ad"].Value = s.StokAdi;
        row.Cells["birim"].Value = s.Birim;
        // Zero quantity or fire % is shown as an empty cell; numbers are written with the Tr
        // culture so Sayi can read them back.
        row.Cells["miktar"].Value = s.Miktar > 0 ? s.Miktar.ToString("0.####", Tr) : "";
        row.Cells["firey"].Value = s.FireYuzde > 0 ? s.FireYuzde.ToString("0.##", Tr) : "";
        row.Cells["bmaliyet"].Value = s.BirimMaliyet.ToString("0.####", Tr);
        row.Cells["fire"].Value = s.Fire;
        row.Cells["maliyet"].Value = s.Maliyet;
        ToplamGuncelle();
    }

    private void SatirHesapla(DataGridViewRow row)
    {
        // Rows without a line object are ignored, so numbers typed before a code is resolved are
        // not counted.
        if (row.Tag is not UretimReceteSatir s) return;
        UretimUi.Sayi(row.Cells["miktar"].Value?.ToString(), out var mk);
        UretimUi.Sayi(row.Cells["firey"].Value?.ToString(), out var fy);
        UretimUi.Sayi(row.Cells["bmaliyet"].Value?.ToString(), out var bm);
        s.Miktar = mk;
        // Fire % is clamped, so 150 is stored as 100 and -5 as 0.
        s.FireYuzde = Math.Clamp(fy, 0m, 100m);
        s.BirimMaliyet = bm;
        // A blank unit cell keeps the line's previous unit.
        s.Birim = row.Cells["birim"].Value?.ToString()?.Trim() is { Length: > 0 } b ? b : s.Birim;
        row.Cells["fire"].Value = s.Fire;
        row.Cells["maliyet"].Value = s.Maliyet;
        ToplamGuncelle();
    }

    /// <summary>
    /// Only real lines count: the row is not the new row, is tagged, and has a stock id and a
    /// quantity above zero.
    /// </summary>
    private List<UretimReceteSatir> Satirlar() =>
        _grid.Rows.Cast<DataGridViewRow>()
            .Where(r => !r.IsNewRow && r.Tag is UretimReceteSatir s && s.StokId > 0 && s.Miktar > 0)
            .Select(r => (UretimReceteSatir)r.Tag!).ToList();

    /// <summary>
    /// A missing, non-numeric or non-positive multiplier falls back to 1, so the per-unit division
    /// never divides by zero.
    /// </summary>
    private decimal Carpan() => UretimUi.Sayi(_carpan.Text, out var c) && c > 0 ? c : 1m;

    private void ToplamGuncelle()
    {
        var liste = Satirlar();
        decimal toplam = liste.Sum(x => x.Maliyet);
        _toplam.Text = toplam.ToString("N2", Tr);
        _fireToplam.Text = liste.Sum(x => x.FireMaliyet).ToString("N2", Tr);
        // Example: a recipe cost of 250 with multiplier 50 shows 5.0000 per unit.
        _birimMaliyet.Text = (toplam / Carpan()).ToString("N4", Tr);
    }

    private void MamulCoz(string q, bool zorla = false)
    {
        q = q.Trim();
        // zorla skips the repeat check, which the Select button needs to search the same text
        // again.
        if (q.Length == 0 || (!zorla && q == _sonMamulAra)) return;
        try
        {
            var s = UretimUi.StokSec(this, q);
            if (s == null) { Uyar("Mamul bulunamadı: " + q, _mamulAra); return; }
            MamulAta(s.StokId, s.Adi, s.Barkod.Length > 0 ? s.Barkod : s.Kodu, s.Birim);
            // Stored after MamulAta has put the barcode or code in the box, so leaving the box
            // with that text does not search again.
            _sonMamulAra = _mamulAra.Text.Trim();
            if (_receteAdi.Text.Trim().Length == 0)
                _receteAdi.Text = s.Adi.Length > 50 ? s.Adi[..50] : s.Adi;
            DurumYaz("");
        }
        catch (Exception ex) { Uyar("Arama hatası: " + ex.Message, null); }
    }

    private void MamulAta(int stokId, string adi, string barkod, string birim)
    {
        _mamulStokId = stokId;
        _mamulAra.Text = barkod;
        _mamulAdi.Text = adi;
        _mamulBirim.Text = birim + " mamul";
    }

    /// <summary>
    /// New recipes start with multiplier 1; edit and copy both take the product, multiplier,
    /// description and lines from the source recipe.
    /// </summary>
    protected override void Yukle()
    {
        var src = _duzelt ?? _kopya;
        if (src == null)
        {
            _carpan.Text = "1";
            ToplamGuncelle();
            return;
        }
        MamulAta(src.StokId, src.MamulAdi, src.MamulBarkod, src.MamulBirim);
        _sonMamulAra = _mamulAra.Text;
        // A copy starts with an empty name so it is not saved under the source's name by mistake.
        _receteAdi.Text = _duzelt != null ? src.ReceteAdi : "";
        _carpan.Text = src.Carpan.ToString("0.####", Tr);
        _aciklama.Text = src.Aciklama;
        foreach (var s in UretimServis.ReceteSatirlari(src.Id))
        {
            int ri = _grid.Rows.Add();
            _grid.Rows[ri].Tag = s;
            SatirYaz(_grid.Rows[ri], s);
        }
        if (_kopya != null)
        {
            DurumYaz($"“{_kopya.ReceteAdi}” reçetesinden çoğaltıldı — mamulü ve reçete adını kontrol edin.");
        }
        ToplamGuncelle();
    }

    protected override bool Kaydet()
    {
        // Ends an open cell edit so CellEndEdit runs before the lines are read.
        _grid.EndEdit();
        // Resolves product text that was typed but never left; unchanged text is not searched
        // again.
        MamulCoz(_mamulAra.Text);
        if (_mamulStokId <= 0) { Uyar("Üretilecek mamulü seçin.", _mamulAra); return false; }
        if (!UretimUi.Sayi(_carpan.Text, out var carpan) || carpan <= 0)
        {
            Uyar("“1 Reçete =” sıfırdan büyük olmalı.", _carpan);
            return false;
        }
        var satirlar = Satirlar();
        if (satirlar.Count == 0) { Uyar("En az bir hammadde satırı girin (boş satıra barkod yazın).", null); return false; }
        // Checked again here because the product may have changed after lines were added.
        if (satirlar.Any(s => s.StokId == _mamulStokId))
        {
            Uyar("Mamulün kendisi hammadde satırı olamaz.", null);
            return false;
        }
        string ad = _receteAdi.Text.Trim();
        if (ad.Length == 0) ad = _mamulAdi.Text.Trim();
        // Id is the edited recipe's id, or 0 for a new or copied recipe; the name falls back to
        // the product name.
        UretimServis.ReceteKaydet(new UretimRecete
        {
            Id = _duzelt?.Id ?? 0,
            StokId = _mamulStokId,
            ReceteAdi = ad,
            Carpan = carpan,
            Aciklama = _aciklama.Text.Trim()
        }, satirlar);
        return true;
    }

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // While a cell is being edited, Escape only reverts that cell and is consumed here instead
        // of reaching the base handling.
        if (keyData == Keys.Escape && _grid.IsCurrentCellInEditMode)
        {
            _grid.CancelEdit();
            _grid.EndEdit();
            return true;
        }
        return base.ProcessCmdKey(ref msg, keyData);
    }
}
