/*
 * Builds a sales profitability report per stock item for the T1–T2 range. Channel check boxes and
 * two account-group pickers narrow what MaliyetServis.Karlilik returns, and the rows can
 * optionally be merged across sources. The private fields hold the filter state. Every control
 * handler first writes its field and then calls YenidenListele, so the next Veri call reads the
 * new values. HucreRengi colours the profit columns, and OzetMetni sums the visible rows into one
 * totals line.
 */
using ElmeMex.Masaustu.Satis;

namespace ElmeMex.Masaustu.Forms;

/// <summary>Satış Kârlılığı Raporu — stok adı başına Miktar / Net Satış (KDV hariç) / Maliyet / Brüt Kâr / Kâr %
/// + tarih aralığı. Kâr % hücre rengi: negatif kırmızı; %20 altı kehribar; %20+ yeşil (Excel koşullu biçimlendirme gibi).</summary>
public sealed class SatisKarlilikRaporForm : MaliyetRaporBase<KarlilikSatir>
{
    /// <summary>
    /// All channels start enabled and merged, so the first listing covers every source combined.
    /// </summary>
    private bool _pos = true, _fatura = true, _restoran = true, _birlestir = true;
    /// <summary>
    /// Null means no group filter; a picker sets a value only when a real group is chosen.
    /// </summary>
    private int? _grup1, _grup2;

    protected override string EkranBaslik => "Satış Kârlılığı Raporu";
    protected override string AramaIpucu => "Stok adı, kodu ya da grubu ara…";

    /// <summary>Kanal onay kutuları + Hesap Grubu 1/2 seçicileri (standart üst çubuğun devamı).</summary>
    protected override void EkFiltreler(FlowLayoutPanel bar)
    {
        OnayEkle("POS Satışları", _pos, b => _pos = b);
        OnayEkle("Satış Faturaları", _fatura, b => _fatura = b);
        OnayEkle("Restoran", _restoran, b => _restoran = b);
        OnayEkle("Kaynakları birleştir", _birlestir, b => _birlestir = b);
        GrupSecici("Hesap Grubu 1:", 1, g => _grup1 = g);
        GrupSecici("Hesap Grubu 2:", 2, g => _grup2 = g);

        // The field is assigned before relisting so that Veri sees the updated flag.
        void OnayEkle(string metin, bool ilk, Action<bool> ata)
        {
            var cb = Onay(metin, ilk);
            cb.CheckedChanged += (_, _) => { ata(cb.Checked); YenidenListele(); };
            bar.Controls.Add(cb);
        }

        ComboBox GrupSecici(string etiket, int tipId, Action<int?> ata)
        {
            bar.Controls.Add(new Label { Text = etiket, AutoSize = true, ForeColor = UiTema.Metin, Font = new Font("Segoe UI", 9.5F, FontStyle.Bold), Margin = new Padding(12, 10, 4, 0) });
            var cb = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 170, Font = new Font("Segoe UI", 9.5F), Margin = new Padding(0, 6, 4, 0) };
            // Id 0 is the sentinel for "all groups"; it is turned into null when the selection
            // changes.
            cb.Items.Add(new GrupSecim(0, "— Tümü —"));
            try
            {
                foreach (var g in TanimServis.MuhGruplarTip(tipId))
                    cb.Items.Add(new GrupSecim(g.Id, g.Kodu.Length > 0 ? g.Kodu + " — " + g.Adi : g.Adi));
            }
            catch
            {
                // gruplar okunamazsa yalnız "Tümü" seçeneği kalır
            }
            // The default is selected before the handler is attached, so setting it does not
            // trigger a relist.
            cb.SelectedIndex = 0;
            cb.SelectedIndexChanged += (_, _) =>
            {
                ata(cb.SelectedItem is GrupSecim s && s.Id > 0 ? s.Id : (int?)null);
                YenidenListele();
            };
            bar.Controls.Add(cb);
            return cb;
        }
    }

    protected override void KolonlariKur()
    {
        Kol("kaynak", "Kaynak", 8, DataGridViewContentAlignment.MiddleCenter);
        Kol("kodu", "Stok Kodu", 10, DataGridViewContentAlignment.MiddleLeft);
        Kol("adi", "Stok Adı", 22, DataGridViewContentAlignment.MiddleLeft);
        Kol("grup", "Grup", 12, DataGridViewContentAlignment.MiddleLeft);
        Kol("birim", "Birim", 6, DataGridViewContentAlignment.MiddleCenter);
        Kol("miktar", "Miktar", 8, DataGridViewContentAlignment.MiddleRight, "N2");
        Kol("satis", "Net Satış (KDV hariç)", 11, DataGridViewContentAlignment.MiddleRight, "N2");
        Kol("maliyet", "Maliyet", 10, DataGridViewContentAlignment.MiddleRight, "N2");
        Kol("kar", "Brüt Kâr", 10, DataGridViewContentAlignment.MiddleRight, "N2");
        Kol("karyuzde", "Kâr %", 7, DataGridViewContentAlignment.MiddleRight, "N1");
    }

    protected override List<KarlilikSatir> Veri()
    {
        // Null group ids and false channel flags are passed straight to the service as the filter.
        var ham = MaliyetServis.Karlilik(T1, T2, _pos, _fatura, _restoran, _grup1, _grup2);
        // Unmerged rows are returned in the order the service gives them.
        if (!_birlestir) return ham;
        // Birleştirilmiş görünüm: kaynaklar stok bazında (StokId) toplanır.
        return ham.GroupBy(x => x.StokId)
            .Select(g => new KarlilikSatir
            {
                Kaynak = string.Join("+", g.Select(x => x.Kaynak).Distinct()),
                StokId = g.Key,
                Kodu = g.First().Kodu,
                Adi = g.First().Adi,
                Grup = g.First().Grup,
                Birim = g.First().Birim,
                Miktar = g.Sum(x => x.Miktar),
                Satis = g.Sum(x => x.Satis),
                Maliyet = g.Sum(x => x.Maliyet),
            })
            .OrderByDescending(x => x.Satis)
            .ToList();
    }

    protected override bool Eslesir(KarlilikSatir k, string q)
        => Icerir(k.Adi, q) || Icerir(k.Kodu, q) || Icerir(k.Grup, q);

    /// <summary>
    /// A null profit percentage becomes DBNull, which leaves the grid cell empty instead of showing
    /// a number.
    /// </summary>
    protected override object?[] SatirDegerleri(KarlilikSatir k)
        => new object?[] { k.Kaynak, k.Kodu, k.Adi, k.Grup, k.Birim, k.Miktar, k.Satis, k.Maliyet, k.Kar, k.KarYuzde ?? (object)DBNull.Value };

    /// <summary>Kâr sütunlarının hücre rengi (koşullu biçimlendirme): Kâr % eşik renkleriyle; Brüt Kâr yalnız zararda kırmızı.</summary>
    protected override Color? HucreRengi(string kolonAd, string metin)
    {
        // Only the two profit columns are coloured; every other column gets the default colour.
        if (kolonAd != "karyuzde" && kolonAd != "kar") return null;
        // The colour is chosen from the displayed text, parsed with the TrK culture; text that
        // does not parse stays uncoloured.
        if (!decimal.TryParse(metin, System.Globalization.NumberStyles.Number, TrK, out var d)) return null;
        // Gross profit is coloured only when it is negative; zero or positive values keep the
        // default colour.
        if (kolonAd == "kar") return d < 0m ? Color.FromArgb(220, 38, 38) : null;
        // Thresholds: −2 turns red, 15,3 turns amber and 20 or more turns green, since the
        // boundary value 20 falls into the green branch.
        return d < 0m ? Color.FromArgb(220, 38, 38)
             : d < 20m ? Color.FromArgb(217, 119, 6)     // kâr var ama zayıf (<%20)
             : Color.FromArgb(22, 163, 74);              // sağlıklı (≥%20)
    }

    protected override string OzetMetni(IReadOnlyList<KarlilikSatir> k)
    {
        var satis = k.Sum(x => x.Satis);
        var maliyet = k.Sum(x => x.Maliyet);
        var kar = satis - maliyet;
        // The percentage comes from the totals, not from an average of the row percentages. For
        // example, sales 1.000 and cost 800 give profit 200 and %20,0. Zero sales show "—" to
        // avoid dividing by zero.
        var yuzde = satis != 0 ? "%" + (kar / satis * 100).ToString("N1", TrK) : "—";
        return $"{k.Count} satır   ·   Net satış {satis.ToString("N2", TrK)} ₺   ·   Maliyet {maliyet.ToString("N2", TrK)} ₺   ·   Brüt kâr {kar.ToString("N2", TrK)} ₺ ({yuzde})";
    }

    protected override string DosyaAdi() => $"SatisKarlilik_{T1:yyyyMMdd}_{T2:yyyyMMdd}";

    /// <summary>
    /// ToString returns Ad, so the ComboBox displays the label while Id is what gets stored.
    /// </summary>
    private sealed record GrupSecim(int Id, string Ad)
    {
        public override string ToString() => Ad;
    }
}
