using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace ElmeMex.Masaustu.Forms;

/// <summary>
/// Pano (dashboard) ekranlarının ortak parçaları: grafiklerin kültürü ve boş durum çizimi, başlıklı
/// kutu, KPI ve iki sütunlu satır düzenleri, tablo biçimi ve kolon ekleme.
/// </summary>
internal static class GrafikOrtak
{
    /// <summary>Sayı ve tarih biçimleri makinenin kültürüne bakmadan Türkçe yazılır.</summary>
    public static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");

    /// <summary>Verisi olmayan grafiğin yerine ortada soluk "Veri yok" yazar.</summary>
    public static void BosCiz(Graphics g, Rectangle r)
    {
        using var f = new Font("Segoe UI", 10f, FontStyle.Bold);
        using var b = new SolidBrush(UiTema.MetinSoluk);
        using var sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
        g.DrawString("Veri yok", f, b, r, sf);
    }

    /// <summary>Başlıklı kutu: üstte başlık, altında içerik (grafik ya da tablo) kalan alanı doldurur.</summary>
    public static Panel Kutu(string baslik, Control icerik)
    {
        var kutu = new Panel
        {
            Dock = DockStyle.Fill,
            BackColor = UiTema.Panel,
            Padding = new Padding(12, 8, 12, 10),
            Margin = new Padding(0),
        };
        var lbl = new Label
        {
            Text = baslik,
            Dock = DockStyle.Top,
            Height = 28,
            AutoEllipsis = true,
            UseMnemonic = false,
            ForeColor = UiTema.Metin,
            Font = new Font("Segoe UI", 10.5f, FontStyle.Bold),
            TextAlign = ContentAlignment.MiddleLeft,
        };
        icerik.Dock = DockStyle.Fill;
        icerik.Margin = new Padding(0);
        // The filled content is added first, so the docked title takes the top edge before it.
        kutu.Controls.Add(icerik);
        kutu.Controls.Add(lbl);
        return kutu;
    }

    /// <summary>Tek satırlık, eşit genişlikte <paramref name="sutun"/> sütunlu düzen.</summary>
    public static TableLayoutPanel SatirTlp(int sutun)
    {
        sutun = Math.Max(1, sutun);
        var t = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = sutun,
            RowCount = 1,
            Margin = new Padding(0),
            Padding = new Padding(0),
            BackColor = UiTema.Arkaplan,
            GrowStyle = TableLayoutPanelGrowStyle.FixedSize,
        };
        for (int i = 0; i < sutun; i++) t.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f / sutun));
        t.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        return t;
    }

    /// <summary>İki kutuyu yan yana, yarı yarıya ve aralarında boşlukla koyar.</summary>
    public static TableLayoutPanel IkiliSatir(Control sol, Control sag)
    {
        var t = SatirTlp(2);
        sol.Dock = sag.Dock = DockStyle.Fill;
        sol.Margin = new Padding(0, 0, 6, 12);
        sag.Margin = new Padding(6, 0, 0, 12);
        t.Controls.Add(sol, 0, 0);
        t.Controls.Add(sag, 1, 0);
        return t;
    }

    /// <summary>KPI kartlarını eşit genişlikte tek satıra dizer; kartlar arası <paramref name="bosluk"/> px.</summary>
    public static TableLayoutPanel KpiSatir(int bosluk, params Control[] kartlar)
    {
        var t = SatirTlp(kartlar.Length);
        for (int i = 0; i < kartlar.Length; i++)
        {
            Control k = kartlar[i];
            k.Dock = DockStyle.Fill;
            // Half the gap on each inner side, none on the outer edges, and the full gap below.
            k.Margin = new Padding(i == 0 ? 0 : bosluk / 2, 0, i == kartlar.Length - 1 ? 0 : bosluk - bosluk / 2, bosluk);
            t.Controls.Add(k, i, 0);
        }
        return t;
    }

    /// <summary>Pano tablosunun ortak biçimi: salt okunur, tam satır seçimli, sütunlar genişliği doldurur.</summary>
    public static void GridBicim(DataGridView g)
    {
        UiTema.IzgaraStil(g);
        g.AutoGenerateColumns = false;
        g.Font = new Font("Segoe UI", 9.5f);
        g.ColumnHeadersDefaultCellStyle.Font = new Font("Segoe UI", 9f, FontStyle.Bold);
        g.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
        g.ColumnHeadersHeight = 32;
        g.RowTemplate.Height = 28;
        g.DefaultCellStyle.Padding = new Padding(4, 0, 4, 0);
        g.ColumnHeadersDefaultCellStyle.Padding = new Padding(4, 0, 4, 0);
    }

    /// <summary>
    /// Tabloya kolon ekler. <paramref name="w"/> doldurma ağırlığıdır. Hiza verilmezse biçimli (sayısal)
    /// kolon sağa, diğerleri sola yaslanır; <paramref name="fmt"/> sayıya Türkçe biçimde uygulanır.
    /// </summary>
    public static DataGridViewTextBoxColumn Kolon(DataGridView g, string ad, string baslik, int w,
        DataGridViewContentAlignment? hiz = null, string? fmt = null)
    {
        var k = new DataGridViewTextBoxColumn
        {
            Name = ad,
            HeaderText = baslik,
            FillWeight = Math.Max(1, w),
            SortMode = DataGridViewColumnSortMode.NotSortable,
        };
        k.DefaultCellStyle.Alignment = hiz ?? (fmt != null ? DataGridViewContentAlignment.MiddleRight : DataGridViewContentAlignment.MiddleLeft);
        k.HeaderCell.Style.Alignment = k.DefaultCellStyle.Alignment;
        if (fmt != null)
        {
            k.DefaultCellStyle.Format = fmt;
            k.DefaultCellStyle.FormatProvider = Tr;
        }
        g.Columns.Add(k);
        return k;
    }
}
