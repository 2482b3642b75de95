/*
 * Lists the HR code records of one definition type, chosen from a combo in the top bar, in the
 * base grid. Getir re-reads the rows whenever the type changes or the form refreshes. Extra
 * buttons add default records, pull code lists from the central source, and push them back when
 * that is allowed. A per-row action reverts a locally changed record to its central value. A
 * static sync event also triggers a refresh, marshalled onto the UI thread.
 */
using ElmeMex.Masaustu.Common;
using ElmeMex.Masaustu.IK;

namespace ElmeMex.Masaustu.Forms;

public sealed class IkKodListForm : BaseListForm<IkKod>
{
    /// <summary>
    /// Falls back to the first definition type while nothing is selected, so queries and new
    /// records always get a type.
    /// </summary>
    private string SeciliTip => _tip.SelectedIndex < 0 ? IkSabit.KodTipleri[0].Tip : IkSabit.KodTipleri[_tip.SelectedIndex].Tip;

    protected override string EkranBaslik => "İK Kod Listeleri";
    protected override bool EkleVar => true;
    protected override bool DuzeltVar => true;
    protected override bool SilVar => true;
    protected override bool BelgeVar => false;
    protected override string? LogKaynak => "IK_KOD";
    protected override int LogKayitId(IkKod x) => x.Id;
    protected override (string, string)? GeriAlHedef => ("IK_KOD", "IK_KODID");

    private readonly ComboBox _tip = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 300,
        Font = new Font("Segoe UI", 10f), Margin = new Padding(6, 6, 0, 0) };

    protected override Control UstFiltreBar()
    {
        var bar = new FlowLayoutPanel
        { Dock = DockStyle.Top, Height = 44, Padding = new Padding(8, 4, 8, 0), BackColor = UiTema.Panel, WrapContents = false };
        bar.Controls.Add(SpaUi.BarEtiket("Tanım Listesi:"));
        foreach (var t in IkSabit.KodTipleri) _tip.Items.Add(t.Ad);
        // The first type is selected before the change handler is attached, so building the bar
        // does not trigger an extra Yenile.
        _tip.SelectedIndex = 0;
        _tip.SelectedIndexChanged += (_, _) => Yenile();
        bar.Controls.Add(_tip);
        bar.Controls.Add(new Label
        { Text = "SGK listeleri merkezden gelir (“Merkezden Güncelle”). Listede kayıt yoksa varsayılanlar kullanılır — kendi listeniz için “Varsayılanları Ekle”.", AutoSize = true, ForeColor = UiTema.MetinSoluk,
          Font = new Font("Segoe UI", 9f), Margin = new Padding(14, 11, 0, 0) });
        return bar;
    }

    public IkKodListForm()
    {
        // The event is static, so the handler is removed on dispose; otherwise the static list
        // would keep a closed form alive and keep calling it.
        IkMerkezSenkron.Guncellendi += Tazele;
        Disposed += (_, _) => IkMerkezSenkron.Guncellendi -= Tazele;
        IkMerkezSenkron.ArkaPlandaBirKez();
    }

    private void Tazele()
    {
        // BeginInvoke needs a window handle and runs Yenile on the UI thread. The catch covers the
        // form closing between the check and the call.
        if (IsDisposed || !IsHandleCreated) return;
        try { BeginInvoke(Yenile); } catch { }
    }

    protected override IEnumerable<(string, Action<PosButton>)> EkButonlar
    {
        get
        {
            yield return ("Varsayılanları Ekle", _ =>
            {
                if (!YetkiKontrol(EkranYetkisi.Yeni, "Kayıt Ekleme")) return;
                int sayi = IkServis.VarsayilanlariEkle(SeciliTip);
                Bilgi(sayi > 0 ? $"{sayi} varsayılan kayıt eklendi." : "Eklenecek varsayılan kayıt yok (hepsi listede).");
                Yenile();
            });
            yield return ("Merkezden Güncelle", _ =>
            {
                // The answer does not cancel the update. It only decides whether codes the firm
                // changed are also reset to their central values.
                bool hepsi = Mesaj.Onay(this, "SGK kod listeleri merkezden alınacak.\n\nFirmada elle DEĞİŞTİRİLMİŞ kodlar da merkez değerine dönsün mü?");
                try
                {
                    UseWaitCursor = true;
                    var s = IkMerkezSenkron.Calistir(true, hepsi, "KOD");
                    Yenile();
                    Bilgi(s.Ozet);
                }
                catch (Exception ex) { Bilgi("Merkeze ulaşılamadı:\n" + ex.Message); }
                finally { UseWaitCursor = false; }
            });
            // Checked each time the buttons are enumerated, so the send button appears only while
            // central writing is allowed.
            if (IkMerkezSenkron.MerkezYazabilir)
                yield return ("Merkeze Gönder", _ =>
                {
                    if (!Mesaj.Onay(this, "SGK kodlu listeler (belge türü, çıkış, eksik gün, tehlike, " +
                        "engellilik, çalışma şekli, sözleşme) MERKEZE yazılıp tüm firmalara dağıtılacak.\n\nDevam edilsin mi?"))
                        return;
                    try { Bilgi(IkMerkezSenkron.MerkezeGonder("KOD")); Yenile(); }
                    catch (Exception ex) { Bilgi("Merkeze gönderilemedi:\n" + ex.Message); }
                });
        }
    }

    protected override IEnumerable<(string, Action<IkKod>)> EkIslemler =>
    [
        ("Merkez Değerine Dön", x =>
        {
            // MerkezId of 0 or less marks a record entered by the firm. Both state checks run
            // before the permission check, so their messages show even without edit rights.
            if (x.MerkezId <= 0) { Bilgi("Bu kayıt firmada girilmiş — merkezde karşılığı yok."); return; }
            if (!x.FirmaDegisti) { Bilgi("Bu kayıt zaten merkezdeki değerde."); return; }
            if (!YetkiKontrol(EkranYetkisi.Duzelt, "Düzeltme")) return;
            try { Bilgi(IkTanimServis.MerkezDegerineDon("KOD", "IK_KOD", "IK_KODID", x.Id)); Yenile(); }
            catch (Exception ex) { Bilgi(ex.Message); }
        }),
    ];

    protected override void KolonlariKur()
    {
        Kol("kod", "SGK Kodu", 8, DataGridViewContentAlignment.MiddleLeft);
        Kol("ad", "Adı", 60, DataGridViewContentAlignment.MiddleLeft);
        Kol("sira", "Sıra", 6, DataGridViewContentAlignment.MiddleRight, "0");
        Kol("kaynak", "Kaynak", 12, DataGridViewContentAlignment.MiddleLeft);
    }

    /// <summary>
    /// Colours only the source column: exactly "Merkez" gets blue, text starting with "Merkez ("
    /// gets amber, and anything else gets the muted colour; all other columns return null and keep
    /// the default.
    /// </summary>
    protected override Color? HucreRengi(string kolonAd, string metin) => kolonAd == "kaynak"
        ? metin == "Merkez" ? Color.FromArgb(37, 99, 235)
          : metin.StartsWith("Merkez (") ? Color.FromArgb(217, 119, 6) : UiTema.MetinSoluk
        : null;

    protected override IEnumerable<IkKod> Getir(GridSorgu sorgu)
    {
        var list = IkServis.Kodlar(SeciliTip, sorgu.Durum);
        string q = sorgu.Arama.Trim();
        // The name matches case-insensitively in the current culture, but the code uses the plain
        // ordinal Contains, so its match is case-sensitive.
        return q.Length == 0 ? list : list.Where(x => x.Adi.Contains(q, StringComparison.CurrentCultureIgnoreCase) || x.Kodu.Contains(q));
    }

    protected override object[] SatirDegerleri(IkKod x) => [x.Kodu, x.Adi, (decimal)x.Sira, x.Kaynak];

    protected override void YeniEkle()
    {
        var x = new IkKod { Tip = SeciliTip };
        // Math.Max guards the -1 index of an empty selection, matching the fallback in SeciliTip.
        using var f = new IkKodKartForm(x, IkSabit.KodTipleri[Math.Max(0, _tip.SelectedIndex)].Ad);
        if (f.ShowDialog(this) == DialogResult.OK) Yenile();
    }

    protected override void Duzenle(IkKod x)
    {
        using var f = new IkKodKartForm(x, IkSabit.KodTipleri[Math.Max(0, _tip.SelectedIndex)].Ad);
        if (f.ShowDialog(this) == DialogResult.OK) Yenile();
    }

    protected override void SilKaydi(IkKod x)
    {
        // When the grid is showing deleted records, the delete request is refused before any
        // confirmation is asked.
        if (SeciliDurum == KayitDurum.Silinen) { Bilgi("Bu kayıt zaten silinmiş."); return; }
        if (!Mesaj.Onay(this, $"“{x.Adi}” silinsin mi?")) return;
        IkServis.KodSil(x);
        Yenile();
    }
}
