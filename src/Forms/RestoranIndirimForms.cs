using System.Globalization;
using ElmeMex.Masaustu.Common;
using ElmeMex.Masaustu.Satis;

namespace ElmeMex.Masaustu.Forms;

/// <summary>Restoran POS → İndirim Tanımları (POSINDIRIM): adisyon POS'undaki İndirim ekranında hızlı seçim olarak çıkan indirimler.</summary>
public sealed class RestoranIndirimListForm : BaseListForm<IndirimTanim>
{
    protected override string EkranBaslik => "İndirim Tanımları";
    protected override string AramaIpucu => "İndirim adı ara…";
    protected override bool EkleVar => true;
    protected override bool DuzeltVar => true;
    protected override bool SilVar => true;
    protected override string LogKaynak => "POSINDIRIM";
    protected override int LogKayitId(IndirimTanim t) => t.Id;
    protected override (string, string)? GeriAlHedef => ("POSINDIRIM", "POSINDIRIMID");

    protected override void KolonlariKur()
    {
        Kol("adi", "İndirim Adı", 24);
        Kol("bas", "Başlangıç", 11, DataGridViewContentAlignment.MiddleCenter);
        Kol("bit", "Bitiş", 11, DataGridViewContentAlignment.MiddleCenter);
        Kol("oran", "Oran %", 9, DataGridViewContentAlignment.MiddleRight, "0.##");
        Kol("tutar", "Tutar", 10, DataGridViewContentAlignment.MiddleRight, "N2");
        Kol("sira", "Sıra", 7, DataGridViewContentAlignment.MiddleRight);
        Kol("urun", "Ürün Satırı", 9, DataGridViewContentAlignment.MiddleRight);
        Kol("aktif", "Aktif", 8, DataGridViewContentAlignment.MiddleCenter);
    }

    protected override IEnumerable<IndirimTanim> Getir(GridSorgu sorgu)
    {
        var l = RestoranTanimServis.Indirimler(sorgu.Durum);
        var q = sorgu.Arama.Trim();
        return q.Length == 0 ? l : l.Where(t => t.Adi.Contains(q, StringComparison.OrdinalIgnoreCase));
    }

    protected override object?[] SatirDegerleri(IndirimTanim t) => new object?[]
    {
        t.Adi, t.Baslangic?.ToString("dd.MM.yyyy") ?? "", t.Bitis?.ToString("dd.MM.yyyy") ?? "", t.IndOrani, t.IndTutar, t.Sira,
        t.SatirSayi, t.Aktif ? "Evet" : "",
    };

    protected override string OzetMetni(IReadOnlyList<IndirimTanim> k) => $"{k.Count} indirim";
    protected override string DosyaAdi() => "IndirimTanimlari";

    protected override void YeniEkle()
    {
        using var f = new RestoranIndirimKartForm(null);
        if (f.ShowDialog(this) == DialogResult.OK) Yenile();
    }

    protected override void Duzenle(IndirimTanim t)
    {
        var d = RestoranTanimServis.IndirimDetayGetir(t.Id);
        if (d is null) { Bilgi("İndirim bulunamadı (silinmiş olabilir)."); return; }
        using var f = new RestoranIndirimKartForm(d);
        if (f.ShowDialog(this) == DialogResult.OK) Yenile();
    }

    protected override void SilKaydi(IndirimTanim t)
    {
        if (SeciliDurum == KayitDurum.Silinen) { Bilgi("Bu kayıt zaten silinmiş."); return; }
        if (!Auth.Oturum.Yetki.TamYetki)
        {
            Mesaj.Goster(this, "İndirim silme yetkiniz yok.", "CyvoDor", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        if (Mesaj.Goster(this, $"“{t.Adi}” silinsin mi?", "CyvoDor", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
        RestoranTanimServis.IndirimSil(t.Id, t.Adi);
        Yenile();
    }
}

/// <summary>İndirim tanımı: ad, geçerlilik tarihleri, oran ya da tutar, sıra, manuel/aktif ve ürüne özel oran/tutar satırları.</summary>
public sealed class RestoranIndirimKartForm : BaseKartForm
{
    private readonly IndirimTanim? _t;
    protected override string EkranBaslik => _t is null ? "Yeni İndirim" : "İndirim Düzelt — " + _t.Adi;
    private readonly TextBox _adi = TanimUi.Kutu(320), _oran = TanimUi.Kutu(100), _tutar = TanimUi.Kutu(120), _sira = TanimUi.Kutu(70);
    private readonly DateTimePicker _bas = new() { Format = DateTimePickerFormat.Short, Width = 140, ShowCheckBox = true, Checked = false };
    private readonly DateTimePicker _bit = new() { Format = DateTimePickerFormat.Short, Width = 140, ShowCheckBox = true, Checked = false };
    private readonly CheckBox _manuel = new() { Text = "Manuel (tutar kasada girilir)", AutoSize = true, ForeColor = UiTema.Metin };
    private readonly CheckBox _aktif = new() { Text = "Aktif", AutoSize = true, ForeColor = UiTema.Metin, Checked = true };
    private readonly DataGridView _satirlar = new();

    public RestoranIndirimKartForm(IndirimTanim? t)
    {
        _t = t;
        ClientSize = new Size(900, 600);
    }

    protected override Control Govde()
    {
        var p = new Panel { Dock = DockStyle.Fill, BackColor = UiTema.Panel, Padding = new Padding(16) };
        var ust = new Panel { Dock = DockStyle.Top, Height = 270, BackColor = UiTema.Panel };
        TanimUi.Satir(ust, "İndirim Adı", _adi, 0);
        TanimUi.Satir(ust, "Başlangıç", _bas, 1);
        TanimUi.Satir(ust, "Bitiş", _bit, 2);
        TanimUi.Satir(ust, "İndirim Oranı %", _oran, 3);
        TanimUi.Satir(ust, "İndirim Tutarı", _tutar, 4);
        TanimUi.Satir(ust, "Sıra", _sira, 5);
        _manuel.Location = new Point(480, 142);
        _aktif.Location = new Point(480, 172);
        ust.Controls.Add(_manuel);
        ust.Controls.Add(_aktif);

        UiTema.IzgaraStil(_satirlar);
        _satirlar.ReadOnly = false;
        _satirlar.Dock = DockStyle.Fill;
        _satirlar.Columns.Add(new DataGridViewTextBoxColumn { Name = "urun", HeaderText = "Ürün", ReadOnly = true, FillWeight = 50 });
        _satirlar.Columns.Add(new DataGridViewTextBoxColumn { Name = "oran", HeaderText = "Oran %", FillWeight = 20 });
        _satirlar.Columns.Add(new DataGridViewTextBoxColumn { Name = "tutar", HeaderText = "Tutar", FillWeight = 20 });
        var bar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 46, Padding = new Padding(0, 4, 0, 4), BackColor = UiTema.Panel };
        var ekle = new PosButton { Text = "+ Ürün Ekle", Size = new Size(130, 34), Renk = UiTema.Vurgu, RenkAlt = UiTema.VurguKoyu };
        ekle.Click += (_, _) => UrunEkle();
        var sil = new PosButton { Text = "Satır Sil", Size = new Size(110, 34), Renk = UiTema.Tehlike, RenkAlt = UiTema.TehlikeKoyu };
        sil.Click += (_, _) => { if (_satirlar.CurrentRow is { Index: >= 0 } r) _satirlar.Rows.RemoveAt(r.Index); };
        bar.Controls.Add(ekle);
        bar.Controls.Add(sil);
        bar.Controls.Add(new Label { Text = "Ürüne özel oran/tutar (boşsa başlıktaki değer)", AutoSize = true, ForeColor = UiTema.MetinSoluk, Margin = new Padding(12, 10, 0, 0) });
        p.Controls.Add(_satirlar);
        p.Controls.Add(bar);
        p.Controls.Add(ust);
        return p;
    }

    protected override void Yukle()
    {
        if (_t is null) return;
        _adi.Text = _t.Adi;
        if (_t.Baslangic is DateTime b) { _bas.Value = b; _bas.Checked = true; }
        if (_t.Bitis is DateTime e) { _bit.Value = e; _bit.Checked = true; }
        _oran.Text = _t.IndOrani == 0 ? "" : _t.IndOrani.ToString("0.##", Tr);
        _tutar.Text = _t.IndTutar == 0 ? "" : _t.IndTutar.ToString("0.##", Tr);
        _sira.Text = _t.Sira == 0 ? "" : _t.Sira.ToString(Tr);
        _manuel.Checked = _t.Manuel;
        _aktif.Checked = _t.Aktif;
        foreach (var s in _t.Satirlar) SatirEkle(s.StokId, s.UrunAdi, s.IndOrani, s.IndTutari);
    }

    private void SatirEkle(int stokId, string ad, decimal oran, decimal tutar)
    {
        int i = _satirlar.Rows.Add(ad, oran == 0 ? "" : oran.ToString("0.##", Tr), tutar == 0 ? "" : tutar.ToString("0.##", Tr));
        _satirlar.Rows[i].Tag = stokId;
    }

    private void UrunEkle()
    {
        var q = MetinGirDialog.Sor(this, "Ürün Ekle", "Menü ürünü adı ya da kodu:", "", 40, true);
        if (string.IsNullOrWhiteSpace(q)) return;
        var bulunan = RestoranTanimServis.MenuUrunAra(q);
        if (bulunan.Count == 0) { Uyar($"“{q}” ile eşleşen menü ürünü yok."); return; }
        foreach (var u in bulunan.Take(bulunan.Count == 1 ? 1 : 20))
            if (!_satirlar.Rows.Cast<DataGridViewRow>().Any(r => Equals(r.Tag, u.StokId)))
                SatirEkle(u.StokId, u.Adi, 0, 0);
        DurumYaz(bulunan.Count == 1 ? $"{bulunan[0].Adi} eklendi." : $"{Math.Min(20, bulunan.Count)} ürün eklendi — gereksizleri Satır Sil ile çıkarın.");
    }

    private bool Sayi(string metin, string ad, out decimal d)
    {
        d = 0;
        if (metin.Trim().Length == 0) return true;
        if (decimal.TryParse(metin.Trim(), NumberStyles.Number, Tr, out d) && d >= 0) return true;
        Uyar(ad + " geçerli bir sayı değil.");
        return false;
    }

    protected override bool Kaydet()
    {
        if (_adi.Text.Trim().Length == 0) { Uyar("İndirim adı boş olamaz.", _adi); return false; }
        if (!Sayi(_oran.Text, "İndirim oranı", out var oran) || !Sayi(_tutar.Text, "İndirim tutarı", out var tutar) || !Sayi(_sira.Text, "Sıra", out var sira)) return false;
        if (oran > 100) { Uyar("İndirim oranı 100'den büyük olamaz.", _oran); return false; }
        if (_bas.Checked && _bit.Checked && _bit.Value.Date < _bas.Value.Date) { Uyar("Bitiş tarihi başlangıçtan önce olamaz.", _bit); return false; }
        var t = new IndirimTanim
        {
            Id = _t?.Id ?? 0, Adi = _adi.Text, Baslangic = _bas.Checked ? _bas.Value.Date : null, Bitis = _bit.Checked ? _bit.Value.Date : null,
            IndOrani = oran, IndTutar = tutar, Sira = (int)sira, Manuel = _manuel.Checked, Aktif = _aktif.Checked,
        };
        foreach (DataGridViewRow r in _satirlar.Rows)
        {
            if (r.Tag is not int stokId) continue;
            if (!Sayi(Convert.ToString(r.Cells["oran"].Value) ?? "", "Satır oranı", out var so) || !Sayi(Convert.ToString(r.Cells["tutar"].Value) ?? "", "Satır tutarı", out var st)) return false;
            t.Satirlar.Add(new IndirimSatiri { StokId = stokId, UrunAdi = Convert.ToString(r.Cells["urun"].Value) ?? "", IndOrani = so, IndTutari = st });
        }
        RestoranTanimServis.IndirimKaydet(t);
        return true;
    }
}
