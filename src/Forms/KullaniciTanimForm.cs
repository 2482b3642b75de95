/*
 * Three forms for user administration. KullaniciTanimForm plugs into BaseListForm to list users
 * from KullaniciServis.Listele, to add or edit them through KullaniciKartForm, to delete them, and
 * to offer two extra actions: the screen-permission matrix and copying permissions from another
 * user. KullaniciKartForm edits one user's identity fields, branch and store links, password,
 * special permission flags and full authority, and saves through KullaniciServis.Ekle or Guncelle.
 * YetkiMatrisiForm lists modules on the left and, for the selected module, its screens with one
 * checkbox column per permission bit, writing each toggled cell to the database at once. After
 * changes that can affect the signed-in user, EkranYetkiHaritasi.Temizle clears the cached
 * permission map.
 */
using System.Data;
using ElmeMex.Masaustu.Auth;
using ElmeMex.Masaustu.Common;
using ElmeMex.Masaustu.Data;

namespace ElmeMex.Masaustu.Forms;

/// <summary>
/// Kullanıcı Tanımları (NOVAUSER) — liste, kullanıcı kartı (bilgiler + özel yetkiler) ve ekran yetki
/// matrisi (NOVAUSERD). Genel Tanımlar menüsünden ve FirmaYonetForm'un firma kapsamında açılır.
/// </summary>
public sealed class KullaniciTanimForm : BaseListForm<DataRow>
{
    /// <summary>
    /// Optional title suffix; a null argument becomes empty, so no suffix is added.
    /// </summary>
    private readonly string _baslik;

    public KullaniciTanimForm(string baslik) => _baslik = baslik ?? "";

    protected override string EkranBaslik => "Kullanıcı Tanımları" + (_baslik.Length > 0 ? " — " + _baslik : "");
    protected override string AramaIpucu => "Kod ya da ad ara…";
    protected override bool EkleVar => true;
    protected override bool DuzeltVar => true;
    protected override bool SilVar => true;
    protected override bool DurumSekmeleriVar => false;
    protected override bool BelgeVar => false;
    protected override string LogKaynak => "NOVAUSER";
    /// <summary>
    /// The NOVAUSERID column is the user's id. Besides logging, it is used to reload the card, to
    /// copy permissions and to open the matrix.
    /// </summary>
    protected override int LogKayitId(DataRow r) => DrUzanti.Tam(r, "NOVAUSERID");
    protected override string DosyaAdi() => "Kullanicilar";

    /// <summary>
    /// Both extra actions first check edit permission on this screen through YetkiKontrol; without
    /// it nothing opens.
    /// </summary>
    protected override IEnumerable<(string, Action<DataRow>)> EkIslemler => new (string, Action<DataRow>)[]
    {
        ("Ekran Yetkileri", r => { if (YetkiKontrol(EkranYetkisi.Duzelt, "Düzeltme")) YetkiMatrisiForm.Ac(this, LogKayitId(r), DrUzanti.Str(r, "KODU") + " — " + DrUzanti.Str(r, "ADSOYAD")); }),
        ("Yetki Kopyala", r => { if (YetkiKontrol(EkranYetkisi.Duzelt, "Düzeltme")) YetkiKopyala(r); }),
    };

    protected override void KolonlariKur()
    {
        Kol("kodu", "Kullanıcı Kodu", 16);
        Kol("ad", "Adı Soyadı", 30);
        Kol("gorev", "Görevi", 20);
        Kol("tam", "Tam Yetki", 10, hiz: DataGridViewContentAlignment.MiddleCenter);
    }

    /// <summary>
    /// Only the search text from the grid query is passed to the service.
    /// </summary>
    protected override IEnumerable<DataRow> Getir(GridSorgu sorgu) =>
        KullaniciServis.Listele(sorgu.Arama).Rows.Cast<DataRow>();

    /// <summary>
    /// Values in the same order as the four columns set up in KolonlariKur; full authority appears
    /// as a check mark.
    /// </summary>
    protected override object?[] SatirDegerleri(DataRow r) => new object?[]
    {
        DrUzanti.Str(r, "KODU"), DrUzanti.Str(r, "ADSOYAD"), DrUzanti.Str(r, "GOREVI"),
        DrUzanti.Bool(r, "TAMYETKI") ? "✓" : "",
    };

    protected override string OzetMetni(IReadOnlyList<DataRow> k) => $"{k.Count} kullanıcı";

    protected override void YeniEkle()
    {
        using var f = new KullaniciKartForm(null);
        if (f.ShowDialog(this) == DialogResult.OK) Yenile();
    }

    protected override void Duzenle(DataRow r)
    {
        // Reloads the user by id instead of using the grid row, so the card shows current data. If
        // the user no longer exists, the list is refreshed instead.
        var kart = KullaniciServis.Getir(LogKayitId(r));
        if (kart == null) { Mesaj.Uyari(this, "Kullanıcı bulunamadı."); Yenile(); return; }
        using var f = new KullaniciKartForm(kart);
        // A save may change permissions, so the cached permission map is cleared before the list
        // reloads.
        if (f.ShowDialog(this) == DialogResult.OK) { EkranYetkiHaritasi.Temizle(); Yenile(); }
    }

    protected override void SilKaydi(DataRow r)
    {
        string kodu = DrUzanti.Str(r, "KODU");
        if (!Mesaj.Onay(this, "“" + kodu + " — " + DrUzanti.Str(r, "ADSOYAD") + "” kullanıcısı silinsin mi?")) return;
        // A service error is shown as a warning and the list is left as it was.
        try { KullaniciServis.Sil(LogKayitId(r), kodu); }
        catch (Exception ex) { Mesaj.Uyari(this, ex.Message); return; }
        Yenile();
    }

    /// <summary>Seçili kullanıcının ekran yetkilerini başka bir kullanıcınınkiyle değiştirir.</summary>
    private void YetkiKopyala(DataRow hedef)
    {
        // The candidate sources are every other user, read without a search filter.
        int hedefId = LogKayitId(hedef);
        var digerleri = KullaniciServis.Listele().Rows.Cast<DataRow>()
            .Where(x => DrUzanti.Tam(x, "NOVAUSERID") != hedefId)
            .Select(x => new Oge(DrUzanti.Tam(x, "NOVAUSERID"), DrUzanti.Str(x, "KODU") + " — " + DrUzanti.Str(x, "ADSOYAD"))).ToList();
        if (digerleri.Count == 0) { Mesaj.Bilgi(this, "Yetkisi kopyalanacak başka kullanıcı yok."); return; }
        using var f = new Form
        {
            Text = "CyvoDor — Yetki Kopyala", FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterParent,
            MinimizeBox = false, MaximizeBox = false, ClientSize = new Size(460, 150), BackColor = UiTema.Panel, Font = new Font("Segoe UI", 10f),
        };
        var kaynak = TanimUi.Combo(420);
        kaynak.Location = new Point(20, 44);
        kaynak.Items.AddRange(digerleri.ToArray());
        kaynak.SelectedIndex = 0;
        var tamam = new Button { Text = "Kopyala", DialogResult = DialogResult.OK, Location = new Point(250, 96), Size = new Size(90, 32) };
        var vazgec = new Button { Text = "Vazgeç", DialogResult = DialogResult.Cancel, Location = new Point(350, 96), Size = new Size(90, 32) };
        f.Controls.Add(new Label { Text = "Ekran yetkileri şu kullanıcıdan alınsın:", AutoSize = true, Location = new Point(20, 16), ForeColor = UiTema.Metin });
        f.Controls.AddRange(new Control[] { kaynak, tamam, vazgec });
        f.AcceptButton = tamam; f.CancelButton = vazgec;
        // Stops on cancel or when the selection is not an Oge; the pattern match also gives the
        // chosen item as k.
        if (f.ShowDialog(this) != DialogResult.OK || kaynak.SelectedItem is not Oge k) return;
        // Warns that all of the target's screen permissions will be replaced by the source's.
        if (!Mesaj.Onay(this, "“" + DrUzanti.Str(hedef, "KODU") + "” kullanıcısının TÜM ekran yetkileri silinip “" + k.Ad + "” kullanıcısınınkiler yazılsın mı?")) return;
        try
        {
            // Passes the target id first and the source id second, then clears the permission
            // cache.
            KullaniciServis.YetkileriKopyala(hedefId, k.Id);
            EkranYetkiHaritasi.Temizle();
            Mesaj.Bilgi(this, "Ekran yetkileri kopyalandı.");
        }
        catch (Exception ex) { Mesaj.Hata(this, "Kopyalanamadı:\n" + ex.Message); }
    }

    /// <summary>Açılır listelerin satırı.</summary>
    internal sealed record Oge(int Id, string Ad)
    {
        /// <summary>
        /// Combo boxes display items through ToString, so only the name is shown while Id is kept
        /// for saving.
        /// </summary>
        public override string ToString() => Ad;
    }
}

/// <summary>Kullanıcı kartı — kimlik ve bağlı şube/depo bilgileri, şifre, özel (satış/İK) yetkiler ve TAM YETKİ.</summary>
internal sealed class KullaniciKartForm : BaseKartForm
{
    /// <summary>
    /// Null for a new user. Otherwise it is the loaded card, which also supplies the stored
    /// full-authority value.
    /// </summary>
    private readonly KullaniciServis.Kart? _k;
    protected override string EkranBaslik => _k == null ? "Yeni Kullanıcı" : "Kullanıcı Düzelt — " + _k.Kodu;

    private readonly TextBox _kodu = TanimUi.Kutu(180);
    private readonly TextBox _sifre = TanimUi.Kutu(180);
    private readonly TextBox _sifre2 = TanimUi.Kutu(180);
    private readonly TextBox _ad = TanimUi.Kutu(320);
    private readonly TextBox _gorevi = TanimUi.Kutu(320);
    private readonly TextBox _departmani = TanimUi.Kutu(320);
    private readonly TextBox _email = TanimUi.Kutu(320);
    private readonly TextBox _adres = TanimUi.Kutu(320);
    private readonly TextBox _ceptel = TanimUi.Kutu(180);
    private readonly ComboBox _sube = TanimUi.Combo(320);
    private readonly ComboBox _depo = TanimUi.Combo(320);
    private readonly ComboBox _dep = TanimUi.Combo(320);
    private readonly ComboBox _garson = TanimUi.Combo(320);
    private readonly CheckBox _tam = new() { Text = "TAM YETKİ (tüm ekran ve işlemler)", AutoSize = true, Font = new Font("Segoe UI", 10f, FontStyle.Bold), ForeColor = UiTema.Tehlike };
    private readonly CheckedListBox _yetkiler = new() { Dock = DockStyle.Fill, CheckOnClick = true, BorderStyle = BorderStyle.None, Font = new Font("Segoe UI", 9.5f), IntegralHeight = false };
    /// <summary>
    /// Column names in the same order as the items of _yetkiler, so index i in one matches index i
    /// in the other when Kaydet reads the checks.
    /// </summary>
    private readonly List<string> _yetkiKolonlari = new();

    public KullaniciKartForm(KullaniciServis.Kart? k)
    {
        _k = k;
        ClientSize = new Size(1000, 690);
        _sifre.UseSystemPasswordChar = _sifre2.UseSystemPasswordChar = true;
    }

    protected override Control Govde()
    {
        var sol = new Panel { Dock = DockStyle.Left, Width = 500, BackColor = UiTema.Panel };
        TanimUi.Satir(sol, "Kullanıcı Kodu", _kodu, 0);
        TanimUi.Satir(sol, _k == null ? "Şifre" : "Yeni Şifre", _sifre, 1);
        TanimUi.Satir(sol, "Şifre (Tekrar)", _sifre2, 2);
        TanimUi.Satir(sol, "Adı Soyadı", _ad, 3);
        TanimUi.Satir(sol, "Görevi", _gorevi, 4);
        TanimUi.Satir(sol, "Departmanı", _departmani, 5);
        TanimUi.Satir(sol, "E-Posta", _email, 6);
        TanimUi.Satir(sol, "Adres", _adres, 7);
        TanimUi.Satir(sol, "Cep Telefonu", _ceptel, 8);
        TanimUi.Satir(sol, "Şube", _sube, 9);
        TanimUi.Satir(sol, "Depo", _depo, 10);
        TanimUi.Satir(sol, "Rest. Departmanı", _dep, 11);
        TanimUi.Satir(sol, "Garson", _garson, 12);
        // When editing, the hint tells the user that a blank new password keeps the old one.
        if (_k != null) UiTema.Ipucu(_sifre, "boş bırakılırsa değişmez");

        var sag = new Panel { Dock = DockStyle.Fill, BackColor = UiTema.Panel, Padding = new Padding(8, 16, 16, 8) };
        var ust = new Panel { Dock = DockStyle.Top, Height = 58, BackColor = UiTema.Panel };
        _tam.Location = new Point(0, 0);
        ust.Controls.Add(_tam);
        ust.Controls.Add(new Label { Text = "Özel yetkiler:", AutoSize = true, Location = new Point(0, 34), ForeColor = UiTema.MetinSoluk, Font = new Font("Segoe UI", 9.5f, FontStyle.Bold) });
        sag.Controls.Add(_yetkiler);
        sag.Controls.Add(ust);

        var p = new Panel { Dock = DockStyle.Fill, BackColor = UiTema.Panel, AutoScroll = true };
        p.Controls.Add(sag);
        p.Controls.Add(sol);
        return p;
    }

    protected override void Yukle()
    {
        // Only a full-authority user may grant or take away full authority.
        _tam.Enabled = Oturum.Yetki.TamYetki || KullaniciServis.YabanciFirma;
        // Sales permissions are always listed; an HR permission is listed only when NOVAUSER has
        // that column.
        foreach (var (kolon, ad) in KullaniciServis.SatisYetkileri.Concat(KullaniciServis.IkYetkileri.Where(y => KullaniciServis.NovaUserKolonVar(y.Kolon))))
        {
            _yetkiKolonlari.Add(kolon);
            // An item is checked only when the card holds true for that column, so a new user
            // starts with everything unchecked.
            _yetkiler.Items.Add(ad, _k != null && _k.Yetki.TryGetValue(kolon, out bool v) && v);
        }

        // A new user defaults to the signed-in user's branch, or to 0, which selects
        // "(Seçilmedi)".
        Doldur(_sube, KullaniciServis.Subeler(), "SUBEID", "SUBEADI", _k?.SubeId ?? Oturum.Kullanici?.SubeId ?? 0);
        Doldur(_depo, KullaniciServis.Depolar(), "DEPOID", "DEPOADI", _k?.DepoId ?? 0);
        // Restaurant department and waiter belong to the session firm's restaurant tables; in another
        // firm's scope KullaniciServis does not write them, so they stay closed there.
        bool restoran = !KullaniciServis.YabanciFirma;
        // Any query failure turns restoran off, so both lists end up empty and disabled.
        // Oturum.Kullanici must be set here, since its FirmaId is read with the null-forgiving
        // operator.
        DataTable Oku(string sql) { try { return SpHelper.SorguTablo(sql, ("@F", Oturum.Kullanici!.FirmaId)); } catch { restoran = false; return new DataTable(); } }
        // Both queries leave out rows marked SIL; departments are sorted by code and waiters by
        // name.
        var dep = restoran ? Oku("SELECT DEPARTMANID, ISNULL(KODU,'') + ' — ' + ISNULL(ADI,'') AD FROM DEPART WITH (NOLOCK) WHERE FIRMAID=@F AND ISNULL(SIL,0)=0 ORDER BY KODU") : new DataTable();
        var gar = restoran ? Oku("SELECT GARSONID, ISNULL(GKODU,'') + ' — ' + ISNULL(GADI,'') AD FROM GARSON WITH (NOLOCK) WHERE FIRMAID=@F AND ISNULL(SIL,0)=0 ORDER BY GADI") : new DataTable();
        Doldur(_dep, dep, "DEPARTMANID", "AD", _k?.DepId ?? 0);
        Doldur(_garson, gar, "GARSONID", "AD", _k?.GarsonId ?? 0);
        // When restoran is off, both combos stay on "(Seçilmedi)" and cannot be changed.
        _dep.Enabled = _garson.Enabled = restoran;

        // A new user's text fields stay empty.
        if (_k == null) return;
        _kodu.Text = _k.Kodu; _ad.Text = _k.AdSoyad; _gorevi.Text = _k.Gorevi; _departmani.Text = _k.Departmani;
        _email.Text = _k.Email; _adres.Text = _k.Adres; _ceptel.Text = _k.Ceptel;
        // The full-authority box starts checked only if the stored TAMYETKI value is true.
        _tam.Checked = _k.Yetki.TryGetValue("TAMYETKI", out bool t) && t;
    }

    /// <summary>"(Seçilmedi)" ile başlayan liste; seçili değer verilen id (listede yoksa ilk satır).</summary>
    private static void Doldur(ComboBox c, DataTable t, string idKolon, string adKolon, int secili)
    {
        c.Items.Clear();
        c.Items.Add(new KullaniciTanimForm.Oge(0, "(Seçilmedi)"));
        foreach (DataRow r in t.Rows)
            c.Items.Add(new KullaniciTanimForm.Oge(DrUzanti.Tam(r, idKolon), DrUzanti.Str(r, adKolon)));
        // Falls back to the "(Seçilmedi)" row when the id is not in the list, for example 0.
        c.SelectedItem = c.Items.Cast<KullaniciTanimForm.Oge>().FirstOrDefault(o => o.Id == secili) ?? c.Items[0];
    }

    /// <summary>
    /// No selection and the placeholder row both give 0.
    /// </summary>
    private static int Secili(ComboBox c) => (c.SelectedItem as KullaniciTanimForm.Oge)?.Id ?? 0;

    protected override bool Kaydet()
    {
        string kodu = _kodu.Text.Trim();
        // Checks run in order and stop at the first failure, focusing that field. The code and
        // name are required, a password is needed only for a new user, both password boxes must
        // match (two blanks pass when editing), and the code must not belong to another user; this
        // user's own id is excluded.
        if (kodu.Length == 0) { Uyar("Kullanıcı kodu boş olamaz.", _kodu); return false; }
        if (_ad.Text.Trim().Length == 0) { Uyar("Adı soyadı boş olamaz.", _ad); return false; }
        if (_k == null && _sifre.Text.Length == 0) { Uyar("Yeni kullanıcı için şifre girin.", _sifre); return false; }
        if (_sifre.Text != _sifre2.Text) { Uyar("Şifreler aynı değil.", _sifre2); return false; }
        if (KullaniciServis.KodVar(kodu, _k?.Id ?? 0)) { Uyar("“" + kodu + "” kodlu bir kullanıcı zaten var.", _kodu); return false; }

        var kart = new KullaniciServis.Kart
        {
            Id = _k?.Id ?? 0, Kodu = kodu, AdSoyad = _ad.Text.Trim(), Gorevi = _gorevi.Text.Trim(), Departmani = _departmani.Text.Trim(),
            Email = _email.Text.Trim(), Adres = _adres.Text.Trim(), Ceptel = _ceptel.Text.Trim(),
            SubeId = Secili(_sube), DepoId = Secili(_depo), DepId = Secili(_dep), GarsonId = Secili(_garson),
        };
        // Relies on _yetkiKolonlari and the list items staying in the same order.
        for (int i = 0; i < _yetkiKolonlari.Count; i++) kart.Yetki[_yetkiKolonlari[i]] = _yetkiler.GetItemChecked(i);
        // A user who may not change full authority keeps the stored value.
        kart.Yetki["TAMYETKI"] = _tam.Enabled ? _tam.Checked : _k != null && _k.Yetki.TryGetValue("TAMYETKI", out bool t) && t;

        // The password text is passed as typed, which may be blank when editing.
        if (_k == null) KullaniciServis.Ekle(kart, _sifre.Text);
        else KullaniciServis.Guncelle(kart, _sifre.Text);
        return true;
    }
}

/// <summary>
/// Ekran yetki matrisi: solda firmada etkin ana modüller, sağda seçili modülün kendisi ve ekranları;
/// her hücre NOVAUSERD'ye anında yazılır.
/// </summary>
internal sealed class YetkiMatrisiForm : Form
{
    /// <summary>
    /// Opens the matrix as a modal dialog; the form is disposed once it closes.
    /// </summary>
    public static void Ac(IWin32Window sahip, int kullaniciId, string baslik)
    {
        using var f = new YetkiMatrisiForm(kullaniciId, baslik);
        f.ShowDialog(sahip);
    }

    private readonly int _kullaniciId;
    private readonly ListBox _moduller = new() { Dock = DockStyle.Fill, BorderStyle = BorderStyle.None, Font = new Font("Segoe UI", 10f), IntegralHeight = false };
    private readonly DataGridView _grid = new();
    private readonly Label _durum = new() { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, ForeColor = UiTema.MetinSoluk };
    /// <summary>
    /// The user's bits, keyed by screen id and then by column name. Yenile reloads the whole map,
    /// and HucreYaz patches it after each successful write.
    /// </summary>
    private Dictionary<int, Dictionary<string, bool>> _matris = new();
    /// <summary>
    /// True while the grid is being filled or a cell is reverted in code, so CellValueChanged does
    /// not write those values back.
    /// </summary>
    private bool _dolduruluyor;

    private YetkiMatrisiForm(int kullaniciId, string baslik)
    {
        _kullaniciId = kullaniciId;
        Text = "CyvoDor — Ekran Yetkileri — " + baslik;
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = false;
        ClientSize = new Size(1100, 620);
        BackColor = UiTema.Arkaplan;
        Font = new Font("Segoe UI", 9.5f);
        KeyPreview = true;

        var ust = new Panel { Dock = DockStyle.Top, Height = 46, BackColor = UiTema.Marka };
        ust.Controls.Add(new Label { Text = "EKRAN YETKİLERİ — " + baslik, ForeColor = Color.White, AutoSize = true, Font = new Font("Segoe UI", 11.5f, FontStyle.Bold), Location = new Point(12, 12) });

        var sol = new Panel { Dock = DockStyle.Left, Width = 240, BackColor = UiTema.Panel, Padding = new Padding(8) };
        sol.Controls.Add(_moduller);
        _moduller.SelectedIndexChanged += (_, _) => EkranlariDoldur();

        _grid.Dock = DockStyle.Fill;
        UiTema.IzgaraStil(_grid);
        // The grid is made editable after IzgaraStil so the checkboxes can be toggled; the
        // screen-name column stays read-only.
        _grid.ReadOnly = false;
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "EKRAN", HeaderText = "Ekran", FillWeight = 34f, ReadOnly = true });
        foreach (var (kolon, ad) in KullaniciServis.MatrisBitleri)
            _grid.Columns.Add(new DataGridViewCheckBoxColumn { Name = kolon, HeaderText = ad, FillWeight = 9f });
        // Checkbox edits otherwise commit only when the cell loses focus. Committing on the dirty
        // event raises CellValueChanged right after each click.
        _grid.CurrentCellDirtyStateChanged += (_, _) => { if (_grid.IsCurrentCellDirty) _grid.CommitEdit(DataGridViewDataErrorContexts.Commit); };
        _grid.CellValueChanged += (_, e) => HucreYaz(e.RowIndex, e.ColumnIndex);
        var orta = new Panel { Dock = DockStyle.Fill, Padding = new Padding(8), BackColor = UiTema.Arkaplan };
        orta.Controls.Add(_grid);

        var alt = new Panel { Dock = DockStyle.Bottom, Height = 50, BackColor = UiTema.Panel, Padding = new Padding(12, 8, 12, 8) };
        var akis = new FlowLayoutPanel { Dock = DockStyle.Right, Width = 620, WrapContents = false, FlowDirection = FlowDirection.RightToLeft, BackColor = UiTema.Panel };
        var kapat = BelgeDialog.Btn("Kapat (Esc)", UiTema.GriButon, null, (_, _) => Close(), 110);
        // The button's own handler does nothing; the Click handler added below opens the menu
        // under it.
        var kaldir = BelgeDialog.Btn("Yetkileri Kaldır ▾", UiTema.Tehlike, UiTema.TehlikeKoyu, (_, _) => { }, 160);
        var menu = new ContextMenuStrip();
        // tur is the removal kind passed to YetkileriKaldir; ad is both the menu text and the
        // confirmation question.
        foreach (var (tur, ad) in new[] { ("YENI", "Kayıt ekleme yetkilerini kaldır"), ("DUZELT", "Düzeltme yetkilerini kaldır"), ("SIL", "Silme yetkilerini kaldır"), ("TUMU", "TÜM ekran yetkilerini kaldır") })
            menu.Items.Add(ad, null, (_, _) => Kaldir(tur, ad));
        kaldir.Click += (_, _) => menu.Show(kaldir, new Point(0, kaldir.Height));
        var ekle = BelgeDialog.Btn("Tüm Ekranlara Yetki Ver", UiTema.Basari, UiTema.BasariKoyu, (_, _) => TumunuEkle(), 200);
        akis.Controls.AddRange(new Control[] { kapat, kaldir, ekle });
        alt.Controls.Add(_durum);
        alt.Controls.Add(akis);

        Controls.Add(orta);
        Controls.Add(sol);
        Controls.Add(alt);
        Controls.Add(ust);
        // Data is loaded on Shown, once the form is on screen.
        Shown += (_, _) => Yukle();
    }

    private void Yukle()
    {
        try
        {
            _matris = KullaniciServis.YetkiMatrisi(_kullaniciId);
            _moduller.Items.Clear();
            foreach (DataRow r in KullaniciServis.Moduller().Rows)
                _moduller.Items.Add(new KullaniciTanimForm.Oge(DrUzanti.Tam(r, "EKRANID"), DrUzanti.Str(r, "EKRANADI")));
            // Selecting the first module raises SelectedIndexChanged, which fills the grid.
            if (_moduller.Items.Count > 0) _moduller.SelectedIndex = 0;
            else { _grid.Rows.Clear(); _durum.Text = "Firmada etkin modül yok."; }
        }
        catch (Exception ex) { Mesaj.Hata(this, "Yetkiler okunamadı:\n" + ex.Message); }
    }

    /// <summary>Modülün kendi satırı (modülü menüde açan EKRANAC buradadır) ve ekranları.</summary>
    private void EkranlariDoldur()
    {
        if (_moduller.SelectedItem is not KullaniciTanimForm.Oge m) return;
        _dolduruluyor = true;
        try
        {
            _grid.Rows.Clear();
            void Satir(int ekranId, string ad)
            {
                int i = _grid.Rows.Add();
                var row = _grid.Rows[i];
                // Tag holds the screen id that HucreYaz writes against.
                row.Tag = ekranId;
                row.Cells["EKRAN"].Value = ad;
                // A screen with no stored bits shows every box cleared.
                _matris.TryGetValue(ekranId, out var bitler);
                foreach (var (kolon, _) in KullaniciServis.MatrisBitleri)
                    row.Cells[kolon].Value = bitler != null && bitler.TryGetValue(kolon, out bool v) && v;
            }
            // Row 0 is the module itself, in bold, so the screen count in the status line
            // subtracts one.
            Satir(m.Id, "▣ " + m.Ad + " (modül)");
            _grid.Rows[0].DefaultCellStyle.Font = new Font(_grid.Font, FontStyle.Bold);
            foreach (DataRow r in KullaniciServis.ModulEkranlari(m.Id).Rows)
                Satir(DrUzanti.Tam(r, "EKRANID"), DrUzanti.Str(r, "EKRANADI"));
            _durum.Text = $"{_grid.Rows.Count - 1} ekran · değişiklikler anında kaydedilir";
        }
        catch (Exception ex) { Mesaj.Hata(this, "Ekranlar okunamadı:\n" + ex.Message); }
        finally { _dolduruluyor = false; }
    }

    private void HucreYaz(int satir, int kolon)
    {
        // Skips changes made while filling or reverting, the header row (index -1) and column 0,
        // the read-only name column.
        if (_dolduruluyor || satir < 0 || kolon <= 0) return;
        var row = _grid.Rows[satir];
        int ekranId = (int)row.Tag;
        string ad = _grid.Columns[kolon].Name;
        // Only a boxed true counts as checked; null or any other value is written as false.
        bool deger = row.Cells[kolon].Value is true;
        try
        {
            KullaniciServis.YetkiYaz(_kullaniciId, ekranId, ad, deger);
            // A new inner map compares column names ignoring case.
            if (!_matris.TryGetValue(ekranId, out var bitler)) _matris[ekranId] = bitler = new(StringComparer.OrdinalIgnoreCase);
            bitler[ad] = deger;
            Degisti();
        }
        catch (Exception ex)
        {
            Mesaj.Hata(this, "Yetki yazılamadı:\n" + ex.Message);
            // On a failed write the checkbox is flipped back with the guard set, so the revert
            // itself is not written.
            _dolduruluyor = true; row.Cells[kolon].Value = !deger; _dolduruluyor = false;
        }
    }

    private void TumunuEkle()
    {
        // The confirmation tells the user that only screens with no row yet are added, with full
        // rights, and that existing rows are left alone.
        if (!Mesaj.Onay(this, "Yetki satırı olmayan tüm etkin ekranlar TAM yetkiyle eklensin mi?\n(Var olan satırlara dokunulmaz.)")) return;
        try
        {
            // n is the number of screens the service added; it is shown in the status line after
            // the grid reloads.
            int n = KullaniciServis.ModulEkranlariEkle(_kullaniciId);
            Degisti();
            _durum.Text = n + " ekran eklendi.";
            Yenile();
        }
        catch (Exception ex) { Mesaj.Hata(this, "Eklenemedi:\n" + ex.Message); }
    }

    private void Kaldir(string tur, string ad)
    {
        if (!Mesaj.Onay(this, ad + "?")) return;
        // After removal, the cache check runs and the matrix is reloaded from the database.
        try { KullaniciServis.YetkileriKaldir(_kullaniciId, tur); Degisti(); Yenile(); }
        catch (Exception ex) { Mesaj.Hata(this, "Kaldırılamadı:\n" + ex.Message); }
    }

    private void Yenile()
    {
        // Reloads the bits from the database and redraws the selected module; the module list
        // itself is not reloaded.
        int secili = _moduller.SelectedIndex;
        _matris = KullaniciServis.YetkiMatrisi(_kullaniciId);
        if (secili >= 0 && secili < _moduller.Items.Count) EkranlariDoldur();
    }

    /// <summary>Oturumdaki kullanıcının kendi yetkileri değiştiyse menü yetki önbelleği boşaltılır.</summary>
    private void Degisti()
    {
        // The cache is cleared only when working in the session's own firm and the edited user is
        // the signed-in one.
        if (!KullaniciServis.YabanciFirma && Oturum.Kullanici?.NovaUserId == _kullaniciId) EkranYetkiHaritasi.Temizle();
    }

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // ProcessCmdKey runs before the focused control handles the key, so Escape closes the form
        // even while a grid cell has focus.
        if (keyData == Keys.Escape) { Close(); return true; }
        return base.ProcessCmdKey(ref msg, keyData);
    }
}
