using ElmeMex.Masaustu.Satis;

namespace ElmeMex.Masaustu.Forms;

/// <summary>
/// Salon masa planı: masalar (sandalyeleriyle, statü renginde) ve masa dışı nesneler kayıtlı konum/şekil/boyutlarıyla
/// çizilir. Düzenlenebilir modda sürükle-bırak (hizalanınca kırmızı kılavuz + yapışma), sağ/alt kenardan boyutlandırma,
/// döndürme ve çift tıkla şekil/nesne düzenleme; Kaydet yalnız değişen ögeleri yazar. Görünüm modunda masaya dokunmak
/// MasaTiklandi olayını tetikler.
/// </summary>
public sealed class RestoranMasaPlanPanel : Panel
{
    private const int Yapisma = 6, KenarPayi = 8, Bosluk = 16;
    private List<MasaTanim> _masalar = new();
    private List<RestoranPlanNesne> _nesneler = new();
    private IReadOnlyDictionary<int, decimal> _acikTutarlar = new Dictionary<int, decimal>();
    private HashSet<int> _hesabiYazilanlar = new();
    private readonly HashSet<IMasaPlanOgesi> _degisen = new();
    private IMasaPlanOgesi? _secili;
    private IMasaPlanOgesi? _surukle;
    private Point _surukleFark;
    private bool _boyutlandir;
    private Point _basNokta;
    private readonly List<(Point, Point)> _kilavuzlar = new();

    public bool Duzenlenebilir { get; set; }
    public event Action<MasaTanim>? MasaTiklandi;
    public event Action<RestoranPlanNesne>? NesneDuzenleIstendi;

    public bool DegisiklikVarMi => _degisen.Count > 0;
    public RestoranPlanNesne? SeciliNesne => _secili as RestoranPlanNesne;

    public RestoranMasaPlanPanel()
    {
        DoubleBuffered = true;
        ResizeRedraw = true;
        AutoScroll = true;
        BackColor = UiTema.Arkaplan;
    }

    /// <summary>Planı verilen masalar ve nesnelerle kurar; konumu olmayan ögeler boş yerlere dizilir.</summary>
    public void Ayarla(List<MasaTanim> masalar, List<RestoranPlanNesne> nesneler, Dictionary<int, decimal>? acikTutarlar, HashSet<int>? hesabiYazilanlar = null)
    {
        _masalar = masalar;
        _nesneler = nesneler;
        _acikTutarlar = acikTutarlar ?? new Dictionary<int, decimal>();
        _hesabiYazilanlar = hesabiYazilanlar ?? new HashSet<int>();
        _degisen.Clear();
        _secili = null;
        KonumsuzlariYerlestir();
        KaydirmaAlaniGuncelle();
        Invalidate();
    }

    public void YenidenCiz() => Invalidate();

    /// <summary>Değişen ögelerin konum/şekil/boyutunu kaydeder. Döner: yazılan öge sayısı.</summary>
    public int Kaydet()
    {
        int n = 0;
        foreach (var o in _degisen.ToList())
        {
            if (o is MasaTanim m) RestoranTanimServis.MasaPlanGuncelle(m.Id, m.XPos, m.YPos, m.Sekil, m.Genislik, m.Yukseklik);
            else if (o is RestoranPlanNesne p) RestoranPlanNesneServis.KonumGuncelle(p.Id, p.XPos, p.YPos, p.Sekil, p.Genislik, p.Yukseklik);
            _degisen.Remove(o);
            n++;
        }
        return n;
    }

    /// <summary>Seçili ögeyi 90° döndürür (gövde genişlik/yükseklik yer değiştirir).</summary>
    public bool SeciliyiDondur()
    {
        if (_secili is null) return false;
        var g = RestoranMasaGorsel.Govde(_secili);
        _secili.Genislik = g.Height;
        _secili.Yukseklik = g.Width;
        _degisen.Add(_secili);
        KaydirmaAlaniGuncelle();
        Invalidate();
        return true;
    }

    private IEnumerable<IMasaPlanOgesi> Ogeler => _nesneler.Cast<IMasaPlanOgesi>().Concat(_masalar);

    private static Rectangle Alan(IMasaPlanOgesi o) => new(new Point(o.XPos, o.YPos), RestoranMasaGorsel.ToplamAlan(o));

    private static Rectangle GovdeAlani(IMasaPlanOgesi o)
    {
        var t = RestoranMasaGorsel.ToplamAlan(o);
        var g = RestoranMasaGorsel.Govde(o);
        return new Rectangle(o.XPos + (t.Width - g.Width) / 2, o.YPos + (t.Height - g.Height) / 2, g.Width, g.Height);
    }

    private void KonumsuzlariYerlestir()
    {
        int x = Bosluk, y = Bosluk, satirYuk = 0;
        int genislik = Math.Max(400, ClientSize.Width);
        var yerlesik = Ogeler.Where(o => o.XPos != 0 || o.YPos != 0).Select(Alan).ToList();
        foreach (var o in Ogeler.Where(o => o.XPos == 0 && o.YPos == 0))
        {
            var boy = RestoranMasaGorsel.ToplamAlan(o);
            while (true)
            {
                if (x + boy.Width > genislik && x > Bosluk) { x = Bosluk; y += satirYuk + Bosluk; satirYuk = 0; }
                var r = new Rectangle(x, y, boy.Width, boy.Height);
                if (!yerlesik.Any(a => a.IntersectsWith(r))) break;
                x += Bosluk + 10;
            }
            o.XPos = x; o.YPos = y;
            yerlesik.Add(Alan(o));
            x += boy.Width + Bosluk;
            satirYuk = Math.Max(satirYuk, boy.Height);
        }
    }

    private void KaydirmaAlaniGuncelle()
    {
        int w = 0, h = 0;
        foreach (var o in Ogeler) { var r = Alan(o); w = Math.Max(w, r.Right); h = Math.Max(h, r.Bottom); }
        AutoScrollMinSize = new Size(w + Bosluk, h + Bosluk);
    }

    private Point Mantiksal(Point p) => new(p.X - AutoScrollPosition.X, p.Y - AutoScrollPosition.Y);

    private IMasaPlanOgesi? Bul(Point p) =>
        // Masalar nesnelerin üstünde çizildiğinden önce onlar aranır; sondan başa (üstteki önce).
        _masalar.Cast<IMasaPlanOgesi>().Reverse().Concat(_nesneler.Cast<IMasaPlanOgesi>().Reverse())
            .FirstOrDefault(o => (Duzenlenebilir ? Alan(o) : GovdeAlani(o)).Contains(p));

    private static bool KenardaMi(IMasaPlanOgesi o, Point p)
    {
        var g = GovdeAlani(o);
        return p.X >= g.Right - KenarPayi && p.X <= g.Right + KenarPayi && p.Y >= g.Top && p.Y <= g.Bottom + KenarPayi
            || p.Y >= g.Bottom - KenarPayi && p.Y <= g.Bottom + KenarPayi && p.X >= g.Left && p.X <= g.Right + KenarPayi;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var g = e.Graphics;
        g.TranslateTransform(AutoScrollPosition.X, AutoScrollPosition.Y);
        foreach (var n in _nesneler) RestoranMasaGorsel.NesneCiz(g, GovdeAlani(n), n, ReferenceEquals(n, _secili));
        foreach (var m in _masalar)
            RestoranMasaGorsel.Ciz(g, GovdeAlani(m), m, RestoranMasaGorsel.Etiket(m, _acikTutarlar), ReferenceEquals(m, _secili),
                m.Statu == 1 && _hesabiYazilanlar.Contains(m.Id));
        using var kalem = new Pen(Color.Red, 1f) { DashStyle = System.Drawing.Drawing2D.DashStyle.Dash };
        foreach (var (a, b) in _kilavuzlar) g.DrawLine(kalem, a, b);
        if (_masalar.Count == 0 && _nesneler.Count == 0)
        {
            using var f = new Font("Segoe UI", 11f);
            using var firca = new SolidBrush(UiTema.MetinSoluk);
            g.DrawString("Bu salonda masa yok.", f, firca, 20, 20);
        }
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        Focus();
        var p = Mantiksal(e.Location);
        var o = Bul(p);
        if (!Duzenlenebilir)
        {
            if (o is MasaTanim m && e.Button == MouseButtons.Left) MasaTiklandi?.Invoke(m);
            return;
        }
        _secili = o;
        if (o != null && e.Button == MouseButtons.Left)
        {
            _surukle = o;
            _boyutlandir = KenardaMi(o, p);
            _basNokta = p;
            _surukleFark = new Point(p.X - o.XPos, p.Y - o.YPos);
        }
        Invalidate();
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        var p = Mantiksal(e.Location);
        if (_surukle is null)
        {
            var o = Duzenlenebilir ? Bul(p) : null;
            Cursor = o is null ? (Duzenlenebilir ? Cursors.Default : (Bul(p) is MasaTanim ? Cursors.Hand : Cursors.Default))
                : KenardaMi(o, p) ? Cursors.SizeNWSE : Cursors.SizeAll;
            return;
        }
        if (Math.Abs(p.X - _basNokta.X) + Math.Abs(p.Y - _basNokta.Y) < 3) return;
        if (_boyutlandir)
        {
            var govde = GovdeAlani(_surukle);
            _surukle.Genislik = Math.Max(RestoranMasaGorsel.MinBoyut, p.X - govde.Left);
            _surukle.Yukseklik = Math.Max(RestoranMasaGorsel.MinBoyut, p.Y - govde.Top);
        }
        else
        {
            _surukle.XPos = Math.Max(0, p.X - _surukleFark.X);
            _surukle.YPos = Math.Max(0, p.Y - _surukleFark.Y);
            Hizala(_surukle);
        }
        _degisen.Add(_surukle);
        KaydirmaAlaniGuncelle();
        Invalidate();
    }

    /// <summary>Sürüklenen ögenin kenar/merkezi başka bir ögeninkine yakınsa ona yapıştırır ve kılavuz çizgisini kaydeder.</summary>
    private void Hizala(IMasaPlanOgesi o)
    {
        _kilavuzlar.Clear();
        var r = Alan(o);
        int? dx = null, dy = null;
        foreach (var d in Ogeler.Where(x => !ReferenceEquals(x, o)).Select(Alan))
        {
            foreach (var (a, b) in new[] { (r.Left, d.Left), (r.Right, d.Right), (r.Left + r.Width / 2, d.Left + d.Width / 2), (r.Left, d.Right), (r.Right, d.Left) })
                if (dx is null && Math.Abs(a - b) <= Yapisma)
                {
                    dx = b - a;
                    _kilavuzlar.Add((new Point(b, Math.Min(r.Top, d.Top)), new Point(b, Math.Max(r.Bottom, d.Bottom))));
                }
            foreach (var (a, b) in new[] { (r.Top, d.Top), (r.Bottom, d.Bottom), (r.Top + r.Height / 2, d.Top + d.Height / 2), (r.Top, d.Bottom), (r.Bottom, d.Top) })
                if (dy is null && Math.Abs(a - b) <= Yapisma)
                {
                    dy = b - a;
                    _kilavuzlar.Add((new Point(Math.Min(r.Left, d.Left), b), new Point(Math.Max(r.Right, d.Right), b)));
                }
        }
        if (dx is int x) o.XPos = Math.Max(0, o.XPos + x);
        if (dy is int y) o.YPos = Math.Max(0, o.YPos + y);
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        _surukle = null;
        _boyutlandir = false;
        _kilavuzlar.Clear();
        Invalidate();
    }

    protected override void OnMouseDoubleClick(MouseEventArgs e)
    {
        base.OnMouseDoubleClick(e);
        if (!Duzenlenebilir) return;
        var o = Bul(Mantiksal(e.Location));
        if (o is MasaTanim m)
        {
            // Masada çift tık: dikdörtgen ↔ yuvarlak.
            m.Sekil = m.Sekil == 1 ? 0 : 1;
            _degisen.Add(m);
            Invalidate();
        }
        else if (o is RestoranPlanNesne n) NesneDuzenleIstendi?.Invoke(n);
    }
}
