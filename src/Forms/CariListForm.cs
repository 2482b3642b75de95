/*
 * Lists account records in a grid built on BaseListForm, with each override supplying one piece to
 * that base: the title, the columns and the fetch. The fetch can be limited by an optional array
 * of account types. With the balance toggle on, the rows are re-fetched and their balances filled,
 * then shown as text with a B/A suffix that also drives the cell colour. Opening a row's detail
 * shows a statement dialog, either for one account or for a group of accounts. That dialog's row
 * actions use the same helpers, which route a statement line to the invoice, cheque, single-line
 * or accounting-voucher card, or delete it softly. Every bulk action, delete and restore first
 * checks Oturum.Yetki.TamYetki.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using ElmeMex.Masaustu.Satis;
using ElmeMex.Masaustu.Rapor;
using ElmeMex.Masaustu.Common;
using ElmeMex.Masaustu.Auth;

namespace ElmeMex.Masaustu.Forms;

public sealed class CariListForm : BaseListForm<CariSatir>
{
    /// <summary>
    /// Optional account-type filter passed straight to CariServis.Listele. Null means unfiltered.
    /// It also selects the grid key, and its first entry is the default type for a new record.
    /// </summary>
    private readonly int[]? _hesapTipleri;
    private readonly string _baslik;
    /// <summary>
    /// An int array of account type codes in the form the second constructor accepts as
    /// hesapTipleri.
    /// </summary>
    public static readonly int[] AliciSaticiTipleri = [120, 320];
    /// <summary>
    /// The parameterless constructor gives an unfiltered list under the default title.
    /// </summary>
    public CariListForm() : this(null, "Hesaplar (Cari)") { }

    public CariListForm(int[]? hesapTipleri, string baslik)
    {
        _hesapTipleri = hesapTipleri;
        _baslik = baslik;
    }

    protected override string EkranBaslik => _baslik;
    /// <summary>
    /// Filtered instances get their own grid key, so they don't share the unfiltered list's key
    /// from the base.
    /// </summary>
    protected override string IzgaraAnahtar => _hesapTipleri != null ? "CariListForm_AliciSatici" : base.IzgaraAnahtar;
    protected override string AramaIpucu => "Kod, ünvan veya GSM ara…";
    protected override bool EkleVar => true;
    protected override bool DuzeltVar => true;
    protected override bool SilVar => true;
    protected override bool DetayVar => true;
    protected override string DetayBaslik => "Ekstre";
    protected override string LogKaynak => "MUH_HESAP";
    /// <summary>
    /// Log entries are tied to the account's HesapId under the MUH_HESAP source.
    /// </summary>
    protected override int LogKayitId(CariSatir c) => c.HesapId;

    protected override IEnumerable<(string, Action<CariSatir>)> EkIslemler
        => [("İşlem", Islem)];

    protected override IEnumerable<(string, Action<PosButton>)> EkButonlar
        => [("Bakiye Göster", BakiyeToggle)];

    protected override IEnumerable<(string, Action)> SagTikEkleri
        => [("Toplu Güncelle…", TopluGuncelle),
            ("Uç Hesapları Düzenle", UcHesaplariDuzenle),
            ("E-Fatura Mükellef Kontrolü (GİB)…", EfaturaMukellefKontrol)];

    /// <summary>Alıcı/Satıcı carilerin Vergi/TC Kimlik No'larını GİB'in e-Fatura mükellef listesiyle karşılaştırır:
    /// listemizde olmayanı çeker ekler, posta kutusu değişmiş olanı günceller, carilere e-Fatura PK'sını yazar.</summary>
    private void EfaturaMukellefKontrol()
    {
        // Nothing runs unless the user confirms, because the check downloads the whole list and
        // can take minutes.
        if (!Mesaj.Onay(this,
                "Alıcı ve Satıcı carilerin Vergi / TC Kimlik No'ları GİB e-Fatura mükellef listesiyle karşılaştırılacak:\n\n" +
                "• E-Fatura firma listemizde olmayan mükellefler eklenir,\n" +
                "• Posta kutusu değişmiş firmalar güncellenir,\n" +
                "• Carilerin E-Fatura P.K. alanı doldurulur.\n\n" +
                "GİB'in tüm listesi indirildiği için birkaç dakika sürebilir. Devam edilsin mi?",
                "CyvoDor"))
            return;

        // A modeless wait window with a status label; the service's progress messages are written
        // into this label.
        var etiket = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, Font = new Font("Segoe UI", 10.5f, FontStyle.Bold), ForeColor = UiTema.Metin, Text = "Başlatılıyor…" };
        using var bekle = new Form { FormBorderStyle = FormBorderStyle.FixedDialog, ControlBox = false, StartPosition = FormStartPosition.CenterParent, ClientSize = new Size(520, 110), Text = "E-Fatura Mükellef Kontrolü", BackColor = UiTema.Panel, ShowInTaskbar = false };
        bekle.Controls.Add(etiket);
        bekle.Show(this);                 // modeless
        // Disabling the list form blocks further clicks while the call is running.
        Enabled = false;
        try
        {
            // The progress callback posts each message to the wait window through BeginInvoke, so
            // it can be called from any thread. Errors are swallowed so that a late message after
            // the window closes cannot break the run.
            var r = EfaturaPkYenileme.Bekle(() => EfaturaFirmaServis.CarileriKontrolEt(m =>
            {
                try { bekle.BeginInvoke(() => etiket.Text = m); } catch { }
            }));
            // The wait window is closed and the form re-enabled before any result box is shown.
            bekle.Close(); Enabled = true;
            // Zero checked accounts means no account had a tax/ID number, so only a warning is
            // shown and the list is not refreshed.
            if (r.KontrolEdilen == 0)
            {
                Mesaj.Uyari(this, "Vergi / TC Kimlik No'su girilmiş Alıcı/Satıcı cari bulunamadı.");
                return;
            }
            // Only the sample names in EklenenOrnek are listed. For example, Eklenen=25 with 10
            // samples prints those 10 lines followed by "…".
            Mesaj.Bilgi(this,
                $"Kontrol edilen VKN: {r.KontrolEdilen}\n" +
                $"Listemizde olmayan: {r.ListedeYoktu}\n" +
                $"  → GİB'de bulunup EKLENEN: {r.Eklenen}\n" +
                $"Posta kutusu güncellenen: {r.PkGuncellenen}\n" +
                $"E-Fatura P.K. yazılan cari: {r.CariPkYazilan}\n" +
                $"GİB'de e-Fatura mükellefi olmayan (e-Arşiv): {r.MukellefDegil}" +
                (r.EklenenOrnek.Count > 0 ? "\n\nEklenenler:\n" + string.Join("\n", r.EklenenOrnek) + (r.Eklenen > r.EklenenOrnek.Count ? "\n…" : "") : ""));
            Yenile();
        }
        catch (Exception ex)
        {
            // On failure the window is closed unless already disposed; the using declaration
            // disposes it when the method exits.
            if (!bekle.IsDisposed) bekle.Close();
            Enabled = true;
            Mesaj.Hata(this, "Kontrol yapılamadı:\n" + ex.Message);
        }
    }

    /// <summary>
    /// Rows that are not leaf accounts are drawn bold.
    /// </summary>
    protected override bool SatirKalin(CariSatir c) => !c.UcHesap;

    /// <summary>Hesap Planını değiştirir: alt hesabı olan ya da kodu 1-2 haneli kökleri ANA (UCHESAP=0), diğerlerini UÇ.
    /// Hesap planı kullanmayan (düz kodlu) firmada hepsi uç kalır.</summary>
    private void UcHesaplariDuzenle()
    {
        // The permission is checked before the confirmation, so users without full rights never
        // see the prompt.
        if (!Oturum.Yetki.TamYetki) { Mesaj.Uyari(this, "Bu işlem için tam yetki gerekir."); return; }
        if (!Mesaj.Onay(this, "Tüm hesap planı taranıp uç / ana hesap işaretleri düzeltilsin mi?\n\n" +
                "• Altında hesap olan (ör. 120 → 120.01) ya da kodu 1-2 haneli hesaplar ANA hesap olur.\n" +
                "• Diğer tüm hesaplar UÇ hesap olur (hareket görebilir).\n\n" +
                "Hesap planı kullanmayan (düz kodlu) firmada tüm hesaplar uç kalır.")) return;

        try
        {
            UseWaitCursor = true;
            // The service returns how many flags changed and the resulting number of main
            // accounts. The list is refreshed before the summary so the bold rows already match
            // it.
            var (degisen, ana) = CariServis.UcHesaplariDuzenle();
            Yenile();
            Mesaj.Bilgi(this, degisen == 0
                ? $"İşaretler zaten doğru — değişiklik yok. ({ana} ana hesap)"
                : $"{degisen} hesabın işareti düzeltildi. Toplam {ana} ana hesap.");
        }
        catch (Exception ex) { Mesaj.Hata(this, "Düzenlenemedi:\n" + ex.Message); }
        finally { UseWaitCursor = false; }
    }

    /// <summary>Seçili/ekrandaki carileri toplu günceller.</summary>
    private void TopluGuncelle()
    {
        // Checks run in this order: permission, then deleted-records view, then an empty visible
        // list, each ending with a message.
        if (!Oturum.Yetki.TamYetki)
        { Mesaj.Uyari(this, "Toplu güncelleme için tam yetki gerekir."); return; }
        if (SeciliDurum == KayitDurum.Silinen)
        { Bilgi("Silinen kayıtlar toplu güncellenemez."); return; }
        var kayitlar = GorunenKayitlar;
        if (kayitlar.Count == 0) { Bilgi("Listede kayıt yok."); return; }
        // The dialog gets both the selected records and all visible ones. The list refreshes only
        // when the dialog returns OK.
        using var d = new CariTopluGuncelleDialog(SeciliKayitlar, kayitlar);
        if (d.ShowDialog(this) == DialogResult.OK) Yenile();
    }

    /// <summary>
    /// These 15 columns are in the same order as the 15 values returned by SatirDegerleri; adding
    /// or moving one means changing both.
    /// </summary>
    protected override void KolonlariKur()
    {
        Kol("hesapid", "Hesap ID", 8, DataGridViewContentAlignment.MiddleRight, "0", null, true);
        Kol("kodu", "Kod", 9);
        Kol("aciklama", "Açıklama", 18);
        Kol("unvan", "Ünvan", 22);
        Kol("tip", "Hesap Tipi", 10);
        Kol("gsm", "GSM", 10, DataGridViewContentAlignment.MiddleCenter);
        Kol("vd", "Vergi Dairesi", 10);
        Kol("vdno", "Vergi No", 9, DataGridViewContentAlignment.MiddleCenter);
        Kol("adres", "Adres", 14);
        Kol("grupfirma", "Grup Firma", 12);
        Kol("hgrup1", "Hesap Grubu 1", 10);
        Kol("hgrup2", "Hesap Grubu 2", 10);
        Kol("tborc", "Toplam Borç", 11, DataGridViewContentAlignment.MiddleRight, "N2", null, false);
        Kol("talacak", "Toplam Alacak", 11, DataGridViewContentAlignment.MiddleRight, "N2", null, false);
        // No format string is given because BakiyeMetni already supplies the finished text.
        Kol("bakiye", "Bakiye", 13, DataGridViewContentAlignment.MiddleRight);   // Borç−Alacak (+B/−A/0)
    }

    /// <summary>Listeyi çeker; Bakiye Göster açıksa alanları bakiyelerle doldurur.</summary>
    protected override IEnumerable<CariSatir> Getir(GridSorgu sorgu)
    {
        // The result is materialised with ToList so BakiyeDoldur can fill the same objects. If
        // filling fails the list is still shown, and each row keeps whatever Bakiye it was listed
        // with.
        var liste = CariServis.Listele(sorgu, _hesapTipleri).ToList();
        if (_bakiyeAcik)
            try { CariServis.BakiyeDoldur(liste); } catch { }
        return liste;
    }

    /// <summary>
    /// An empty Aciklama falls back to Unvan, and an empty UnvaniHam falls back to Unvan too, so
    /// the two text columns are never blank just because the raw field is.
    /// </summary>
    protected override object?[] SatirDegerleri(CariSatir c)
        => new object?[]
        {
            c.HesapId,
            c.Kodu,
            c.Aciklama.Length > 0 ? c.Aciklama : c.Unvan,
            c.UnvaniHam.Length > 0 ? c.UnvaniHam : c.Unvan,
            c.TipAd,
            c.Gsm,
            c.Vd,
            c.VdNo,
            c.Adres,
            c.GrupFirmaAdi,
            c.HesapGrup1Adi,
            c.HesapGrup2Adi,
            c.TopBorc,
            c.TopAlacak,
            BakiyeMetni(c)                      // "1.234,56 (B)" | "1.234,56 (A)" | "0,00 (-)" | "" (bakiye kapalı)
        };

    /// <summary>
    /// Positive means debit (B) and negative means credit (A), both shown as an absolute value: -50
    /// prints the digits of 50 with "(A)". Null, meaning no balance was loaded, gives an empty
    /// cell, and exactly zero gives the fixed "0,00 (-)".
    /// </summary>
    private static string BakiyeMetni(CariSatir c)
        => c.Bakiye switch
        {
            > 0m => Math.Abs(c.Bakiye.Value).ToString("N2", Tr) + " (B)",
            < 0m => Math.Abs(c.Bakiye.Value).ToString("N2", Tr) + " (A)",
            null => "",
            _ => "0,00 (-)"
        };

    /// <summary>Bakiye hücrelerini borç = kırmızı, alacak = yeşil boyar ("1.234,56 (B)" / "(A)").</summary>
    protected override Color? HucreRengi(string kolonAd, string metin)
    {
        // Only the bakiye column is coloured, matched on the suffixes BakiyeMetni writes. Zero
        // "(-)", empty cells and other columns return null.
        if (kolonAd != "bakiye" || metin.Length == 0) return null;
        if (metin.EndsWith("(B)")) return UiTema.Tehlike;
        if (metin.EndsWith("(A)")) return UiTema.Basari;
        return null;
    }

    protected override string OzetMetni(IReadOnlyList<CariSatir> kayitlar)
        => $"{kayitlar.Count} hesap";

    protected override string DosyaAdi() => "CariListesi";

    protected override void YeniEkle()
    {
        // The type for a new record comes from the selected row first, then the filter's first
        // entry, then 0. FirstOrDefault on an empty filter array also gives 0.
        using var d = new CariKartForm(0, null, SeciliKayit?.HesapTipId ?? _hesapTipleri?.FirstOrDefault() ?? 0);
        if (d.ShowDialog(this) == DialogResult.OK) Yenile();
    }

    protected override void Duzenle(CariSatir c)
    {
        using var d = new CariKartForm(c.HesapId, null, 120);
        if (d.ShowDialog(this) == DialogResult.OK) Yenile();
    }

    protected override void SilKaydi(CariSatir c)
    {
        // Refused in the deleted view, then without full rights, then unless the user answers Yes.
        // The list refreshes only if CariServis.Sil succeeds.
        if (SeciliDurum == KayitDurum.Silinen)
        { Bilgi("Bu kayıt zaten silinmiş."); return; }
        if (!Oturum.Yetki.TamYetki)
        { Mesaj.Goster(this, "Cari silme yetkiniz yok.", "CyvoDor", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
        if (Mesaj.Goster(this, $"“{c.Unvan}” carisi silinsin mi?\n(Kayıt pasifleştirilir, fiziksel silinmez; kodu X öneki alır.)",
                "CyvoDor", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            return;
        try { CariServis.Sil(c.HesapId); Yenile(); }
        catch (Exception ex) { Mesaj.Goster(this, "Silinemedi:\n" + ex.Message, "CyvoDor", MessageBoxButtons.OK, MessageBoxIcon.Error); }
    }

    protected override void GeriAlKaydi(CariSatir c)
    {
        // Restore checks rights and confirmation only; the list refreshes after CariServis.GeriAl
        // succeeds.
        if (!Oturum.Yetki.TamYetki)
        { Mesaj.Goster(this, "Geri alma yetkiniz yok (tam yetki gerekir).", "CyvoDor", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
        if (Mesaj.Goster(this, $"“{c.Unvan}” carisi GERİ ALINSIN mı?\n(SIL=0 — koddaki X öneki kaldırılır, kayıt Aktif listeye döner.)",
                "CyvoDor", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            return;
        try { CariServis.GeriAl(c.HesapId); Yenile(); }
        catch (Exception ex) { Mesaj.Goster(this, "Geri alınamadı:\n" + ex.Message, "CyvoDor", MessageBoxButtons.OK, MessageBoxIcon.Error); }
    }

    protected override void Detay(CariSatir c)
    {
        var kullanici = Oturum.Kullanici;
        bool tam = Oturum.Yetki.TamYetki;

        // Şube listesi: tam yetki = Tüm Şubeler + tüm şubeler; değilse sadece oturum şubesi.
        var subeler = new List<(int Id, string Ad)>();
        // Id 0 is the "all branches" entry, offered only to full-rights users.
        if (tam) subeler.Add((0, "Tüm Şubeler"));
        try
        {
            // Users without full rights see only their own session branch. If reading branches
            // fails, the list keeps just what was added before the failure.
            foreach (DataRow r in Auth.KullaniciServis.Subeler().Rows)
            {
                int id = Convert.ToInt32(r["SUBEID"]);
                if (tam || id == kullanici.SubeId) subeler.Add((id, r["SUBEADI"].ToString() ?? ""));
            }
        }
        catch { }
        // The starting branch is 0 (all) for full rights and the user's branch otherwise. With an
        // empty list it is 0 and the dialog gets no branch selector.
        int subeId = subeler.Count > 0 ? (tam ? 0 : kullanici.SubeId) : 0;
        // The fetch lambdas capture subeId and devirli. The dialog's setter callbacks overwrite
        // them, so the next fetch uses the branch and carry-over choice made in the dialog.
        bool devirli = true;

        // --- tek hesap ---
        List<CariServis.GrupHesap> grup;
        // A failed group lookup counts as no group, so the single-account statement is shown.
        try { grup = CariServis.GrupHesaplari(c.HesapId); } catch { grup = new List<CariServis.GrupHesap>(); }
        // A group of zero or one account is treated as a single account.
        if (grup.Count <= 1)
        {
            EkstreDialog.GosterDevirli(this, "Hesap Ekstresi", $"{c.Kodu} — {c.Unvan}", EkstreKaynak(),
                (t1, t2) => CariServis.Ekstre(c.HesapId, t1, t2, subeId, devirli),
                (sahip, satir) => EkstreSatirAc(sahip, c, satir), "Fiş Ürünleri",
                (sahip, t1, t2) => AcikHesapTopluAc(sahip, c, t1, t2), "Açık Hesap (Toplu)",
                (sahip, satir) => EkstreSatirSil(sahip, c, satir),
                sahip => EkstreIslemGiris(sahip, c), "Şube:", subeler.Count > 0 ? subeler : null, subeId, id => subeId = id,
                devirli, d => devirli = d,
                toplaAlanlari: ["BORC", "ALACAK", "ISLEMMIKTAR"]);
            return;
        }

        // --- gruplu ---
        bool grupAcik = false;
        var kaynak = EkstreKaynak();
        // The group view adds an account-name column at the front of a fresh field list; the
        // EkstreKaynak call builds a new list each time.
        kaynak.Alanlar.Insert(0, new RaporAlan { Ad = "GRP_HESAPADI", Baslik = "Hesap", Agirlik = 14 });
        EkstreDialog.GosterGrupDevirli(this, "Hesap Ekstresi", $"{c.Kodu} — {c.Unvan}", kaynak,
            (t1, t2) =>
            {
                // grupAcik is switched by the dialog callback. With the group off, the
                // single-account table gets an empty GRP_HESAPADI column so it fits the field list
                // that includes it.
                if (grupAcik) return CariServis.GrupEkstre(grup, t1, t2, subeId, devirli);
                var t = CariServis.Ekstre(c.HesapId, t1, t2, subeId, devirli);
                if (!t.Columns.Contains("GRP_HESAPADI")) t.Columns.Add("GRP_HESAPADI", typeof(string));
                return t;
            },
            (sahip, satir) => EkstreSatirAc(sahip, SatirCarisi(c, satir), satir), "Fiş Ürünleri",
            (sahip, t1, t2) => AcikHesapTopluAc(sahip, c, t1, t2), "Açık Hesap (Toplu)",
            (sahip, satir) => EkstreSatirSil(sahip, SatirCarisi(c, satir), satir),
            sahip => EkstreIslemGiris(sahip, c), "Şube:", subeler.Count > 0 ? subeler : null, subeId, id => subeId = id,
            devirli, d => devirli = d,
            $"Grup Ekstresi ({grup.Count} hesap)", g => grupAcik = g,
            toplaAlanlari: ["BORC", "ALACAK", "ISLEMMIKTAR"]);
    }

    /// <summary>
    /// Maps a group statement line back to its own account, so open and delete act on the account
    /// the line belongs to.
    /// </summary>
    private static CariSatir SatirCarisi(CariSatir c, DataRow satir)
    {
        int hid = SatirTam(satir, "GRP_HESAPID");
        // A missing, null or non-positive GRP_HESAPID, or the current account's own id, keeps c. A
        // failed or null lookup also falls back to c.
        if (hid <= 0 || hid == c.HesapId) return c;
        try { return CariServis.Getir(hid) ?? c; }
        catch { return c; }
    }

    /// <summary>Hesaba işlem gir.</summary>
    private static void EkstreIslemGiris(Form sahip, CariSatir c)
    {
        int id = CariIslemSecDialog.Sec(sahip, $"{c.Kodu} — {c.Unvan}");
        // A non-positive result from the picker is treated as no selection.
        if (id <= 0) return;
        using var d = new CariIslemForm(c, id);
        d.ShowDialog(sahip);
    }

    /// <summary>Tarih aralığındaki açık hesap satışlarının fiş ürünlerini TEK ÖZET ekranda toplar.</summary>
    private static void AcikHesapTopluAc(Form sahip, CariSatir c, DateTime t1, DateTime t2)
    {
        try
        {
            // When the range has no products, only an information box is shown. Read errors are
            // reported without closing the statement dialog.
            var urunler = SatisServis.CariAcikUrunler(c.HesapId, t1, t2);
            if (urunler.Count == 0)
            {
                Mesaj.Goster(sahip, $"{t1:dd.MM.yyyy} - {t2:dd.MM.yyyy} aralığında açık hesap satışı yok.",
                    "CyvoDor", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            FisUrunleriDialog.TopluGoster(sahip, $"{c.Kodu} — {c.Unvan}", t1, t2, urunler);
        }
        catch (Exception ex)
        { Mesaj.Goster(sahip, "Açık hesap ürünleri okunamadı:\n" + ex.Message, "CyvoDor", MessageBoxButtons.OK, MessageBoxIcon.Error); }
    }

    // --- hesap ekstre satırı sağ-tık ---

    private static int SatirTam(DataRow r, string kolon)
        => r.Table.Columns.Contains(kolon) && r[kolon] != DBNull.Value ? Convert.ToInt32(r[kolon]) : 0;
    /// <summary>
    /// Returns a trimmed string, or "" when the column is missing or DBNull; SatirTam does the same
    /// with 0.
    /// </summary>
    private static string SatirStr(DataRow r, string kolon)
        => r.Table.Columns.Contains(kolon) && r[kolon] != DBNull.Value ? Convert.ToString(r[kolon])!.Trim() : "";

    /// <summary>
    /// Voucher types 1–6 are the single-line account transactions opened with CariIslemForm;
    /// IslemFisiMi checks the same range for delete.
    /// </summary>
    private static readonly HashSet<int> CariIslemTurleri = [1, 2, 3, 4, 5, 6];

    /// <summary>
    /// A line is deletable only if it comes from MUH_HESAPISL or MUH_FIS, has a positive FISID and
    /// has a type between 1 and 6.
    /// </summary>
    private static bool IslemFisiMi(string tablo, int fisId, int fisTur)
        => (tablo.Equals("MUH_HESAPISL", StringComparison.OrdinalIgnoreCase)
            || tablo.Equals("MUH_FIS", StringComparison.OrdinalIgnoreCase))
           && fisId > 0 && fisTur is >= 1 and <= 6;

    /// <summary>
    /// Returns null after a message when the voucher is gone or has more than one line, so the
    /// delete path only ever gets single-line vouchers.
    /// </summary>
    private static FisKayit? FisAlDenetle(Form sahip, int fisId, CariSatir c)
    {
        var kayit = FisServis.FisGetir(fisId, c.HesapId);
        if (kayit == null)
        {
            Mesaj.Goster(sahip, "Fiş bulunamadı (silinmiş olabilir) — listeyi yenileyin.",
                "CyvoDor", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return null;
        }
        if (kayit.SatirSayisi > 1)
        {
            Mesaj.Goster(sahip, "Bu fiş ÇOK SATIRLI bir muhasebe fişi — buradan düzeltilemez/silinemez.",
                "CyvoDor", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return null;
        }
        return kayit;
    }

    /// <summary>Ekstre hesabı ≠ fişin hesabı → fişin hesabına geçirir.</summary>
    private static CariSatir FisCarisi(CariSatir c, FisKayit kayit) =>
        kayit.HesapId == c.HesapId
            ? c
            : new CariSatir { HesapId = kayit.HesapId, Kodu = kayit.HesapKodu, Unvan = kayit.HesapAdi };

    /// <summary>Satır bir muhasebe fişine mi bağlı.</summary>
    private static bool FisSatiriMi(string tablo, int fisId)
        => (tablo.Equals("MUH_HESAPISL", StringComparison.OrdinalIgnoreCase) || tablo.Equals("MUH_FIS", StringComparison.OrdinalIgnoreCase))
           && fisId > 0;

    /// <summary>Ekstre satırına göre doğru kartı açar: fatura kaynaklı fiş = FaturaKartForm, çek/senet = CekSenetKartForm,
    /// tek satırlı cari işlem = CariIslemForm, diğerleri muhasebe fiş kartı (MuhasebeFisKartForm).</summary>
    private static void EkstreSatirAc(Form sahip, CariSatir c, DataRow satir)
    {
        // Lines from TUKETIMFIS with a positive record id open the product list directly. If the
        // id is 0, the line falls through and, because FisSatiriMi rejects that table, ends in the
        // information message.
        string tablo = SatirStr(satir, "TABLOADI");
        if (tablo.Equals("TUKETIMFIS", StringComparison.OrdinalIgnoreCase))
        {
            int mutId = SatirTam(satir, "TABLOKAYITID");
            if (mutId > 0)
            { FisUrunleriDialog.Goster(sahip, mutId); return; }
        }
        int fisId = SatirTam(satir, "FISID");
        if (FisSatiriMi(tablo, fisId))
        {
            // The order of checks sets the card that opens. An invoice-sourced voucher opens the
            // invoice even if it is single-line with type 1–6. If the invoice is not found, the
            // cheque lookup comes next, then the multi-line/type test.
            var (kaynak, kaynakId, fisTurId, satirSayisi) = FisServis.FisKaynakBilgisi(fisId);
            if (kaynak.Equals("FATURA", StringComparison.OrdinalIgnoreCase) && kaynakId > 0)
            {
                var fat = FaturaServis.Getir(kaynakId);
                if (fat != null)
                { using var fk = new FaturaKartForm(FaturaServis.SatisTuru(fat.FisTurId), fat); fk.ShowDialog(sahip); return; }
            }
            var cek = CekSenetServis.BulFisIle(fisId);
            if (cek != null)
            { using var cd = new CekSenetKartForm(cek.CekId); cd.ShowDialog(sahip); return; }
            // Multi-line vouchers and types outside 1–6 open the general accounting card; only
            // single-line types 1–6 reach CariIslemForm.
            if (satirSayisi is > 1 || !CariIslemTurleri.Contains(fisTurId))
            { using var muf = new MuhasebeFisKartForm(fisId); muf.ShowDialog(sahip); }
            else
            {
                var kayit = FisServis.FisGetir(fisId, c.HesapId);
                if (kayit == null)
                {
                    Mesaj.Goster(sahip, "Fiş bulunamadı (silinmiş olabilir) — listeyi yenileyin.",
                        "CyvoDor", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                // FisCarisi swaps in the voucher's own account when it differs from the
                // statement's account.
                using var ci = new CariIslemForm(FisCarisi(c, kayit), kayit);
                ci.ShowDialog(sahip);
            }
        }
        else
            Mesaj.Goster(sahip, "Bu satır düzeltilebilir bir işlem fişi ya da satış fişi değil\n(devir veya başka kaynaklı kayıt).",
                "CyvoDor", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    /// <summary>Ekstre satırındaki işlem fişini onayla siler (kayıt pasifleştirilir, fiziksel silinmez). Yalnız tam yetki.</summary>
    private static void EkstreSatirSil(Form sahip, CariSatir c, DataRow satir)
    {
        string tablo = SatirStr(satir, "TABLOADI");
        // Sales slips are refused before any other check and sent to the slip management screen.
        if (tablo.Equals("TUKETIMFIS", StringComparison.OrdinalIgnoreCase))
        { Mesaj.Goster(sahip, "Açık hesap satış fişi buradan silinemez.\nSatışı Fiş Yönetimi ekranından iptal edebilirsiniz.",
              "CyvoDor", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
        int fisId = SatirTam(satir, "FISID");
        int fisTur = SatirTam(satir, "FISTURID");
        // The type comes from the line's FISTURID, so a line without that column reads 0 and is
        // refused here.
        if (!IslemFisiMi(tablo, fisId, fisTur))
        {
            Mesaj.Goster(sahip, "Bu satır silinebilir bir işlem fişi değil\n(devir veya başka kaynaklı kayıt).",
                "CyvoDor", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        if (!Oturum.Yetki.TamYetki)
        {
            Mesaj.Goster(sahip, "İşlem silme yetkiniz yok (tam yetki gerekir).",
                "CyvoDor", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        // The voucher is loaded and checked only after the rights check. The confirmation shows
        // its stored number, account, date and amount rather than the grid text.
        var kayit = FisAlDenetle(sahip, fisId, c);
        if (kayit == null) return;
        string fisTurAd = SatirStr(satir, "FISTURADI");
        // An empty FISTURADI falls back to the word "İşlem" in the prompt.
        if (Mesaj.Goster(sahip, $"{(fisTurAd.Length > 0 ? fisTurAd : "İşlem")} fişi SİLİNSİN mi?\n\nFiş No: {kayit.FisNo}\nCari: {kayit.HesapAdi}\nTarih: {kayit.Tarih:dd.MM.yyyy}\nTutar: {kayit.TutarTl.ToString("N2", Tr)} TL" +
                "\n\n(Kayıt pasifleştirilir, fiziksel silinmez.)",
                "CyvoDor", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            return;
        try { FisServis.FisSil(kayit); }
        catch (Exception ex) { Mesaj.Goster(sahip, "Silinemedi:\n" + ex.Message, "CyvoDor", MessageBoxButtons.OK, MessageBoxIcon.Error); }
    }

    /// <summary>Hesap ekstresi rapor alan tanımı.</summary>
    internal static RaporVeriKaynak EkstreKaynak() => new()
    {
        Anahtar = "CARI_EKSTRE", Baslik = "Hesap Ekstresi",
        Alanlar =
        {
            new RaporAlan { Ad = "TARIH", Baslik = "Tarih", Agirlik = 9, Fmt = "dd.MM.yyyy" },
            new RaporAlan { Ad = "BELGENO", Baslik = "Belge", Agirlik = 10 },
            new RaporAlan { Ad = "FISTURADI", Baslik = "Fiş Türü", Agirlik = 12 },
            new RaporAlan { Ad = "ACIKLAMA", Baslik = "Açıklama", Agirlik = 24 },
            new RaporAlan { Ad = "BORC", Baslik = "Borç", Agirlik = 10, Sayisal = true, Fmt = "N2" },
            new RaporAlan { Ad = "ALACAK", Baslik = "Alacak", Agirlik = 10, Sayisal = true, Fmt = "N2" },
            new RaporAlan { Ad = "BAKIYE", Baslik = "Bakiye", Agirlik = 11, Sayisal = true, Fmt = "N2" },
            new RaporAlan { Ad = "DOVIZ", Baslik = "Döviz", Agirlik = 6 },
            new RaporAlan { Ad = "DBORC", Baslik = "D.Borç", Agirlik = 9, Sayisal = true, Fmt = "N2" },
            new RaporAlan { Ad = "DALACAK", Baslik = "D.Alacak", Agirlik = 9, Sayisal = true, Fmt = "N2" },
            new RaporAlan { Ad = "ISLEMMIKTAR", Baslik = "Miktar", Agirlik = 8, Sayisal = true, Fmt = "0.##" },
            new RaporAlan { Ad = "ISLEMBIRIM", Baslik = "Birim", Agirlik = 6 },
            new RaporAlan { Ad = "ISLEMBIRIMFIYAT", Baslik = "Birim Fiyat", Agirlik = 9, Sayisal = true, Fmt = "N2" },
            new RaporAlan { Ad = "KARSIHESAP", Baslik = "Karşı Hesap", Agirlik = 16 },
        },
    };

    // --- Bakiye Göster ayarı: ızgarada listeyi yeniden çeker (bakiyeyi yükler) ---

    private bool _bakiyeAcik;

    /// <summary>
    /// Flips the balance flag, then calls Yenile so Getir runs again and fills balances only when
    /// the flag is on.
    /// </summary>
    private void BakiyeToggle(PosButton b)
    {
        _bakiyeAcik = !_bakiyeAcik;
        b.Text = _bakiyeAcik ? "✓ Bakiye Açık" : "Bakiye Göster";
        // The off state uses fixed colours, while the on state uses the theme's success colours.
        b.Renk = _bakiyeAcik ? UiTema.Basari : Color.FromArgb(217, 119, 6);
        b.RenkAlt = _bakiyeAcik ? UiTema.BasariKoyu : Color.FromArgb(146, 64, 14);
        b.Invalidate();
        Yenile();
    }

    /// <summary>
    /// Same flow as EkstreIslemGiris, but the picker and form are owned by the list instead of a
    /// statement dialog.
    /// </summary>
    private void Islem(CariSatir c)
    {
        int id = CariIslemSecDialog.Sec(this, $"{c.Kodu} — {c.Unvan}");
        if (id <= 0) return;
        using var d = new CariIslemForm(c, id);
        d.ShowDialog(this);
    }
}
