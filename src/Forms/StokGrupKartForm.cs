/*
 * Creates or edits one stock group: its code, name, ÖKC section, five accounting account links and
 * an image. A null group in the constructor means a new record. Govde builds the panel and wires
 * each account box so that Enter or leaving the box runs HesapCoz, which turns typed text into an
 * account id. Yukle fills the ÖKC list and, when editing, the existing values. Kaydet saves the
 * group through TanimServis.GrupKaydet, then passes the returned id to the image area so the image
 * is written only after the group exists.
 */
using System.Windows.Forms;
using ElmeMex.Masaustu.Satis;

namespace ElmeMex.Masaustu.Forms;

/// <summary>
/// Grup kartı — kod, ad, ÖKC kısmı, 5 muhasebe hesap kodu ve grup görseli.
/// </summary>
public sealed class StokGrupKartForm : BaseKartForm
{
    protected override string EkranBaslik => _g is null ? "Yeni Stok Grubu" : "Stok Grubu Düzelt";

    /// <summary>
    /// The group being edited; null for a new one. It also picks the window title and the status
    /// text.
    /// </summary>
    private readonly StokGrupTanim? _g;
    private readonly TextBox _kodu = TanimUi.Kutu(180), _adi = TanimUi.Kutu(360);
    private readonly ComboBox _okc = TanimUi.Combo(360);
    /// <summary>
    /// Each HesapAlan keeps its text box, the resolved account id and the display text it was
    /// resolved to.
    /// </summary>
    private readonly HesapAlan _alis = new(), _alisIade = new(), _satis = new(), _satisIade = new(), _sarf = new();
    private readonly GrupResimAlani _resim = new();

    public StokGrupKartForm(StokGrupTanim? g)
    {
        _g = g;
        ClientSize = new Size(680, 560);
    }

    protected override Control Govde()
    {
        // AutoScroll keeps the lower rows reachable when the window is smaller than the content.
        var p = new Panel { Dock = DockStyle.Fill, BackColor = UiTema.Panel, Padding = new Padding(16), AutoScroll = true };
        TanimUi.Satir(p, "Grup Kodu", _kodu, 0);
        TanimUi.Satir(p, "Grup Adı", _adi, 1);
        // Row index 3 is left empty for the ÖKC note placed below at y 138.
        TanimUi.Satir(p, "ÖKC Kısmı", _okc, 2);
        p.Controls.Add(new Label
        {
            Text = "ÖKC Kısmı: grubun ürünleri yazarkasada hangi kısımdan satılacak\n(stok kartındaki ÖKC Kısım boşsa buradaki kullanılır).",
            AutoSize = true, ForeColor = UiTema.MetinSoluk, Font = new Font("Segoe UI", 8.5F), Location = new Point(150, 138),
        });
        // The five account rows use indexes 4 to 8, above the note placed at y 390.
        TanimUi.Satir(p, "Alış Hesap Kodu", _alis.Kutu, 4);
        TanimUi.Satir(p, "Alış İade Hesap Kodu", _alisIade.Kutu, 5);
        TanimUi.Satir(p, "Satış Hesap Kodu", _satis.Kutu, 6);
        TanimUi.Satir(p, "Satış İade Hesap Kodu", _satisIade.Kutu, 7);
        TanimUi.Satir(p, "Sarf/Tüketim Hesap Kodu", _sarf.Kutu, 8);
        p.Controls.Add(new Label
        {
            Text = "Bu grubun ürünleri açık hesaba satıldığında otomatik muhasebe fişi\n\"Satış Hesap Kodu\"na ALACAK yazar (Parametreler → Satış → \"Açık Hesap\nSatışlar İçin Fiş Oluştur\" açıkken). Boş bırakılırsa Parametreler'deki\nvarsayılan hesap kullanılır.",
            AutoSize = true, ForeColor = UiTema.MetinSoluk, Font = new Font("Segoe UI", 8.5F), Location = new Point(150, 390),
        });

        // Enter and leaving the box both resolve the account. Enter is marked handled and its key
        // press suppressed, so the key does nothing else in the form.
        void Bagla(HesapAlan alan)
        {
            alan.Kutu.KeyDown += (_, e) =>
            {
                if (e.KeyCode != Keys.Enter) return;
                e.Handled = true; e.SuppressKeyPress = true;
                HesapCoz(alan);
            };
            alan.Kutu.Leave += (_, _) => HesapCoz(alan);
        }

        Bagla(_alis);
        Bagla(_alisIade);
        Bagla(_satis);
        Bagla(_satisIade);
        Bagla(_sarf);
        // The image area sits in its own column at x 540. The callback reads the name box each
        // time, so the image dialog sees the current name.
        _resim.Ekle(this, p, 540, 16, () => _adi.Text);
        return p;
    }

    /// <summary>Enter / alandan çıkınca arar: tam bir sonuç varsa ona kilitle, birden çok varsa listele,
    /// hiç yoksa uyar. Yazılı metin seçilenden farklıysa (kullanıcı üzerine yazdıysa) yeniden çözülür.</summary>
    private void HesapCoz(HesapAlan alan)
    {
        var metin = alan.Kutu.Text.Trim();
        // Clearing the box clears the link, and the group is then saved with no account for that
        // slot.
        if (metin.Length == 0) { alan.HesapId = null; alan.Cozulmus = ""; return; }
        // Text that still equals the last resolved display needs no new search. This is what stops
        // leaving an already resolved box from searching again.
        if (metin == alan.Cozulmus) return;
        List<FisHesap> bulunan;
        try { bulunan = FisServis.HesapAra(metin); }
        catch (Exception ex) { Mesaj.Uyari(this, "Arama hatası:\n" + ex.Message); return; }
        if (bulunan.Count == 0) { Mesaj.Uyari(this, "Hesap bulunamadı: " + metin); alan.Kutu.Focus(); return; }
        // A single hit is taken as is. With several hits, only a case-insensitive exact code or
        // name match is accepted; for example, typing "600" against hits "600" and "6001" picks
        // "600".
        var sec = bulunan.Count == 1
            ? bulunan[0]
            : bulunan.FirstOrDefault(h => h.Kodu.Equals(metin, StringComparison.OrdinalIgnoreCase)
                                       || h.Ad.Equals(metin, StringComparison.OrdinalIgnoreCase));
        // When several hits have no exact match, HesapId keeps its previous value and focus
        // returns to the box.
        if (sec is null) { Mesaj.Uyari(this, $"Birden fazla eşleşme ({bulunan.Count}) — daha net yazın (tam kod ya da tam ad)."); alan.Kutu.Focus(); return; }
        alan.HesapId = sec.HesapId;
        // The "code — name" text is stored as Cozulmus too, so the next HesapCoz on the same text
        // returns early.
        alan.Cozulmus = alan.Kutu.Text = sec.Kodu + " — " + sec.Ad;
    }

    protected override void Yukle()
    {
        // The placeholder at index 0 is not an OkcOge, so choosing it saves an empty ÖKC code.
        _okc.Items.Add("— (yok) —");
        try
        {
            foreach (var k in StokKartServis.OkcKisimlar())
            {
                _okc.Items.Add(new TanimUi.OkcOge(k));
                // The saved PosGrubu is matched to a section code case-insensitively and selected.
                if (_g is not null && k.Kodu.Equals(_g.PosGrubu, StringComparison.OrdinalIgnoreCase))
                    _okc.SelectedIndex = _okc.Items.Count - 1;
            }
        }
        catch { }
        // If no stored section matched, the placeholder is selected.
        if (_okc.SelectedIndex < 0) _okc.SelectedIndex = 0;

        void Doldur(HesapAlan alan, int? id, string gosterim)
        {
            // A missing or non-positive id leaves the box empty and unresolved.
            if (id is not > 0) return;
            alan.HesapId = id;
            alan.Cozulmus = alan.Kutu.Text = gosterim;
        }

        if (_g is not null)
        {
            _kodu.Text = _g.Kodu;
            _adi.Text = _g.Adi;
            _resim.Yukle(_g.Id);
            Doldur(_alis, _g.MuhAlisHesapId, _g.MuhAlisHesapGosterim);
            Doldur(_alisIade, _g.MuhAlisIadeHesapId, _g.MuhAlisIadeHesapGosterim);
            Doldur(_satis, _g.MuhSatisHesapId, _g.MuhSatisHesapGosterim);
            Doldur(_satisIade, _g.MuhSatisIadeHesapId, _g.MuhSatisIadeHesapGosterim);
            Doldur(_sarf, _g.MuhSarfHesapId, _g.MuhSarfHesapGosterim);
        }
        DurumYaz(_g is null ? "Yeni grup GRUPTURU='STOK' olarak açılır." : "");
    }

    protected override bool Kaydet()
    {
        var okc = (_okc.SelectedItem as TanimUi.OkcOge)?.Kisim.Kodu ?? "";
        // Id 0 asks for a new group. The returned id is used for the image, so a new group's image
        // is written against its new id.
        var yeniId = TanimServis.GrupKaydet(_g?.Id ?? 0, _kodu.Text, _adi.Text, okc,
            _alis.HesapId, _alisIade.HesapId, _satis.HesapId, _satisIade.HesapId, _sarf.HesapId);
        _resim.Yaz(this, yeniId);
        // The form reports success once GrupKaydet returns; image errors have already been shown
        // as warnings.
        return true;
    }

    /// <summary>Bir muhasebe hesap kodu alanı: metin kutusu + çözülen hesabın ID'si ve gösterim metni.</summary>
    private sealed class HesapAlan
    {
        public readonly TextBox Kutu = new()
        {
            Size = new Size(360, 26), BorderStyle = BorderStyle.FixedSingle, Font = new Font("Segoe UI", 10F),
        };
        /// <summary>
        /// Shows the hint text in the empty box.
        /// </summary>
        public HesapAlan() => UiTema.Ipucu(Kutu, "Kod ya da ad yazıp Enter… (boş kalabilir)");
        public int? HesapId;
        public string Cozulmus = "";
    }
}
