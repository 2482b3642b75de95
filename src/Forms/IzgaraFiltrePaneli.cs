using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Drawing;
using System.Text.Json;

namespace ElmeMex.Masaustu.Forms;

/// <summary>
/// Bir DataGridView'in altına, her sütunun hizasına denk gelen filtre
/// kutucukları ekleyen paylaşılan kontrol.
///
/// İki modlu çalışır: grid <see cref="BindingSource"/>'a bağlıysa yerel kolonların filtresi BindingSource
/// üzerinden uygulanır; SQL alanı verilmiş kolon varsa kutu değiştiğinde <see cref="SqlDegisti"/>
/// tetiklenir ve çağıran sayfa verisini sunucudan yeniden çeker.
/// </summary>
internal sealed class IzgaraFiltrePaneli
{
    /// <summary>
    /// Başlık köşesindeki ☰ düğmesinin yatay payı (piksel).
    /// </summary>
    public const int KoseDugmesiGenislik = 26;

    /// <param name="Ad">Sütun adı; grid'deki kolon adıyla aynı olmalı (hizalama buna göre yapılır).</param>
    /// <param name="SqlAlan">Filtre/sıralamada kullanılan SQL ifadesi. null ise kutucuk yerel filtreleme yapar.</param>
    /// <param name="Sayisal">true ise kutuya virgülle yazılan ondalık, SQL'deki metin karşılaştırması için noktaya çevrilir.</param>
    public sealed record Kolon(string Ad, string? SqlAlan = null, bool Sayisal = false, bool Sag = false, string? SiralamaAlan = null);

    private readonly DataGridView _grid;
    private readonly BindingSource? _bs;
    private readonly IReadOnlyList<Kolon> _kolonlar;
    private readonly string _duzenAnahtar;
    private readonly Dictionary<string, TextBox> _kutular = new();
    private readonly System.Windows.Forms.Timer _bekletici = new() { Interval = 500 };
    private string _siralamaAlan = "";
    private bool _siralamaAzalan;

    public Panel Panel { get; } = new Panel();

    /// <summary>SQL modunda kutular değişti; çağıran sayfa ilk sayfadan yeniden sorgulamalı.</summary>
    public event Action? SqlDegisti;

    public IzgaraFiltrePaneli(DataGridView grid, BindingSource? bs, IReadOnlyList<Kolon> kolonlar, string duzenAnahtar, bool koseDugmesiVar = true)
    {
        _grid = grid;
        _bs = bs;
        _kolonlar = kolonlar;
        _duzenAnahtar = duzenAnahtar;
        Panel.Dock = DockStyle.Top;
        Panel.Height = 30;
        Panel.BackColor = UiTema.Panel;

        if (koseDugmesiVar)
        {
            var koseDugmesi = new Button
            {
                Text = "☰",
                FlatStyle = FlatStyle.Flat,
                Location = new Point(2, 3),
                Size = new Size(KoseDugmesiGenislik - 2, 24),
                Font = new Font("Segoe UI", 9f, FontStyle.Bold),
            };
            koseDugmesi.Click += (_, _) => KolonMenuGoster();
            Panel.Controls.Add(koseDugmesi);
        }

        foreach (var k in _kolonlar)
        {
            var kutu = new TextBox
            {
                BorderStyle = BorderStyle.FixedSingle,
                Font = new Font("Segoe UI", 9f),
                BackColor = Color.FromArgb(255, 249, 219),
                ForeColor = Color.FromArgb(30, 41, 59),
            };
            if (k.Sag)
                kutu.TextAlign = HorizontalAlignment.Right;
            // Restarting the 500 ms timer on each keystroke means filtering runs once, half a
            // second after the user stops typing.
            kutu.TextChanged += (_, _) => { _bekletici.Stop(); _bekletici.Start(); };
            _kutular[k.Ad] = kutu;
            Panel.Controls.Add(kutu);
        }
        // The timer is stopped first so one pause triggers exactly one filter pass.
        _bekletici.Tick += (_, _) => { _bekletici.Stop(); FiltreUygula(); };

        // Kolon genişliği, sırası, grid boyutu veya yatay kaydırma değişince kutular yeniden hizalanır.
        _grid.ColumnWidthChanged += (_, _) => Konumla();
        _grid.ColumnDisplayIndexChanged += (_, _) => Konumla();
        _grid.Resize += (_, _) => Konumla();
        _grid.Scroll += (_, _) => Konumla();
        _grid.ColumnHeaderMouseClick += (_, e) => BasligaTikla(e.ColumnIndex);
        // The timer belongs to the panel, not the grid, so it is disposed together with the grid.
        _grid.Disposed += (_, _) => _bekletici.Dispose();
        // Screen-to-client conversion needs a real window handle, so positions are recalculated
        // once it exists.
        Panel.HandleCreated += (_, _) => Konumla();

        // The layout is loaded before the first positioning, so the boxes line up with the
        // restored widths and order.
        DuzenYukle();
        Konumla();
    }

    /// <summary>Grid kolonları sonradan doldurulunca (ör. seri kolonları) çağrılır.</summary>
    public void YenidenKonumla() => Konumla();

    private void Konumla()
    {
        foreach (DataGridViewColumn col in _grid.Columns)
        {
            if (!_kutular.TryGetValue(col.Name, out var kutu)) continue;
            if (!col.Visible) { kutu.Visible = false; continue; }

            var rect = _grid.GetColumnDisplayRectangle(col.Index, false);
            // Grid'in görünür alanında olmayan (tamamen dışarı kaymış) kolonun kutusu gizlenir.
            var gorunur = rect.Right > 0 && rect.Left < _grid.Width;
            kutu.Visible = gorunur;
            if (!gorunur) continue;

            // Grid and panel coordinates are converted through screen space, so the boxes line up
            // even if the two controls have different parents.
            var ekran = _grid.PointToScreen(new Point(rect.Left, rect.Top));
            var istemci = Panel.PointToClient(ekran);
            kutu.SetBounds(istemci.X, 3, rect.Width, 24);
        }
    }

    private void BasligaTikla(int columnIndex)
    {
        if (columnIndex < 0 || columnIndex >= _grid.Columns.Count) return;
        var ad = _grid.Columns[columnIndex].Name;
        // Only columns that have a filter box can be sorted; other header clicks are ignored.
        if (!_kolonlar.Any(k => k.Ad == ad)) return;

        // Clicking the current sort column flips the direction; clicking another column always
        // starts ascending.
        _siralamaAzalan = _siralamaAlan == ad && !_siralamaAzalan;
        _siralamaAlan = ad;
        GlyphGuncelle();
        FiltreUygula();
    }

    private void GlyphGuncelle()
    {
        foreach (DataGridViewColumn col in _grid.Columns)
            col.HeaderCell.SortGlyphDirection = col.Name != _siralamaAlan ? SortOrder.None : _siralamaAzalan ? SortOrder.Descending : SortOrder.Ascending;
    }

    private void FiltreUygula()
    {
        var filtreler = new List<string>();
        // Local mode covers only columns without SqlAlan; SQL columns are left to SqlFiltre.
        foreach (var k in _kolonlar.Where(x => x.SqlAlan == null))
        {
            var deger = _kutular[k.Ad].Text.Trim();
            if (deger.Length == 0) continue;
            filtreler.Add($"CONVERT([{k.Ad}], System.String) LIKE '%{KacisDataView(deger)}%'");
        }

        if (_bs != null)
        {
            // An invalid filter expression would throw from the BindingSource; it is swallowed so
            // typing never crashes the page, and the previous filter stays in place.
            try { _bs.Filter = string.Join(" AND ", filtreler); } catch { }
            var aktif = _kolonlar.FirstOrDefault(x => x.Ad == _siralamaAlan);
            // SiralamaAlan lets a column sort by a different field than the one it shows; without
            // it the column's own name is used.
            var siraCol = aktif?.SiralamaAlan ?? _siralamaAlan;
            try
            {
                _bs.Sort = aktif != null ? $"[{siraCol}] {(_siralamaAzalan ? "DESC" : "ASC")}" : "";
            }
            catch { }
        }

        // SqlDegisti fires whenever any SQL-backed column exists, even if only a local box or the
        // sort changed, so the page requeries for both.
        if (_kolonlar.Any(k => k.SqlAlan != null))
            SqlDegisti?.Invoke();
    }

    /// <summary>Sunucu taraflı sayfalama için: WHERE koşulu (AND ile birleşmiş LIKE'lar) + parametreler. Boşsa "" döner.</summary>
    public (string Filtre, List<(string Ad, object Deger)> Parametreler) SqlFiltre()
    {
        var parcalar = new List<string>();
        var parametreler = new List<(string, object)>();
        foreach (var k in _kolonlar.Where(x => x.SqlAlan != null))
        {
            var deger = _kutular[k.Ad].Text.Trim();
            if (deger.Length == 0) continue;
            // Parameter names are numbered by how many were added, so empty boxes leave no gaps:
            // two filled boxes give @f0 and @f1.
            var ad = "@f" + parametreler.Count;
            // Sayısal kolonlarda CAST(... AS NVARCHAR(200)) ondalığı noktayla yazar;
            // kullanıcının virgülle girdiği değer eşleşsin diye virgül→nokta çevrilir.
            // Diğer kolonlara dokunulmaz.
            var cozum = k.Sayisal ? deger.Replace(',', '.') : deger;
            parametreler.Add((ad, "%" + LikeKacis(cozum) + "%"));
            // SqlAlan is put into the SQL text as written; only the user's value goes through a
            // parameter.
            parcalar.Add("CAST(" + k.SqlAlan + " AS NVARCHAR(200)) LIKE " + ad);
        }
        return (string.Join(" AND ", parcalar), parametreler);
    }

    /// <summary>Sunucu taraflı ORDER BY kolonu (ASC/DESC), yoksa "" (çağıranın varsayılanına düşer).</summary>
    public string SqlSiralama()
    {
        var aktif = _kolonlar.FirstOrDefault(x => x.SqlAlan != null && x.Ad == _siralamaAlan);
        // Ascending is left implicit, since SQL sorts ascending by default.
        return aktif == null ? "" : aktif.SqlAlan + (_siralamaAzalan ? " DESC" : "");
    }

    public void KolonMenuGoster()
    {
        var menu = new ContextMenuStrip { Font = new Font("Segoe UI", 9.5f) };
        foreach (DataGridViewColumn col in _grid.Columns.Cast<DataGridViewColumn>().OrderBy(x => x.DisplayIndex))
        {
            var it = new ToolStripMenuItem(col.HeaderText) { Checked = col.Visible, CheckOnClick = true };
            it.CheckedChanged += (_, _) =>
            {
                // At least one column must stay visible, so unchecking the last visible one is
                // undone right away.
                if (!it.Checked && _grid.Columns.Cast<DataGridViewColumn>().Count(x => x.Visible) <= 1)
                {
                    it.Checked = true;
                    return;
                }
                col.Visible = it.Checked;
                Konumla();
            };
            menu.Items.Add(it);
        }
        menu.Show(Cursor.Position);
    }

    // --- Kolon düzenini (sütun genişliği/sırası/gizli-görünür) makineye kalıcı kaydet ---

    private sealed record KolonDuzeni(string Ad, int Sira, int Genislik, bool Gorunur);

    private string DuzenDosya => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CyvoDor", "grid", _duzenAnahtar + ".json");

    /// <summary>Grid'in mevcut kolon düzenini makineye kaydeder.</summary>
    public void DuzenKaydet()
    {
        try
        {
            // Creates the folder on first save; the call does nothing if it already exists.
            Directory.CreateDirectory(Path.GetDirectoryName(DuzenDosya)!);
            var liste = _grid.Columns.Cast<DataGridViewColumn>().OrderBy(c => c.DisplayIndex)
                .Select(c => new KolonDuzeni(c.Name, c.DisplayIndex, c.Width, c.Visible)).ToList();
            File.WriteAllText(DuzenDosya, JsonSerializer.Serialize(liste));
        }
        catch { /* düzen kaydedilmezse varsayılan geçerli kalır */ }
    }

    private void DuzenYukle()
    {
        try
        {
            if (!File.Exists(DuzenDosya)) return;
            var liste = JsonSerializer.Deserialize<List<KolonDuzeni>>(File.ReadAllText(DuzenDosya));
            if (liste is null || liste.Count == 0) return;
            // Kolon kümesi değiştiyse (yeni sütun) kayıtlı düzen silinir, varsayılan kalır.
            var suankiAdlar = _grid.Columns.Cast<DataGridViewColumn>().Select(c => c.Name).ToHashSet();
            var kaydedilenAdlar = liste.Select(x => x.Ad).ToHashSet();
            // A saved layout whose column names differ from the grid's is deleted, so a stale file
            // is not read again on every open.
            if (!suankiAdlar.SetEquals(kaydedilenAdlar)) { try { File.Delete(DuzenDosya); } catch { } return; }
            // Önce genişlik+görünürlük, sonra sıra: her kolon adıyla bulunur,
            // DisplayIndex'ler küçükten büyüğe atanır.
            foreach (var k in liste)
            {
                // Indexing by name is safe here because the set comparison above guarantees every
                // saved name exists in the grid.
                var col = _grid.Columns[k.Ad];
                col.Width = k.Genislik;
                col.Visible = k.Gorunur;
            }
            // DisplayIndex values are assigned in ascending order, so each column is placed after
            // the ones before it are already set.
            foreach (var k in liste.OrderBy(x => x.Sira))
                _grid.Columns[k.Ad].DisplayIndex = k.Sira;
        }
        catch { /* bozuk düzen dosyası varsayılanı engellemesin */ }
    }

    /// <summary>
    /// Escapes the three characters T-SQL LIKE treats as special by wrapping each in brackets; "["
    /// must be replaced first, or the brackets added for "%" and "_" would be escaped again.
    /// </summary>
    private static string LikeKacis(string s) =>
        s.Replace("[", "[[]").Replace("%", "[%]").Replace("_", "[_]");

    /// <summary>
    /// Doubles single quotes so the value cannot close the DataView filter literal, then brackets
    /// the LIKE wildcards "%" and "*" so they match literally.
    /// </summary>
    private static string KacisDataView(string s) =>
        s.Replace("'", "''").Replace("[", "[[]").Replace("%", "[%]").Replace("*", "[*]");
}
