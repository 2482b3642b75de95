/*
 * Lists tour drivers in a grid on top of BaseListForm, loading them by record status from
 * TurSoforServis and narrowing them by free-text search in memory. Adding and editing go through
 * TurSoforKartForm and reload only when it returns OK, while deleting also needs full permission.
 * The column keys and the row values are parallel lists kept in the same order.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using ElmeMex.Masaustu.Auth;
using ElmeMex.Masaustu.Common;
using ElmeMex.Masaustu.Tur;

namespace ElmeMex.Masaustu.Forms;

/// <summary>Tur şoförleri — ekle/düzenle/sil.</summary>
public sealed class TurSoforListForm : BaseListForm<TurSofor>
{
    protected override string EkranBaslik => "Tur Şoförleri";
    protected override string AramaIpucu => "Kod / ad soyad ara…";
    protected override bool EkleVar => true;
    protected override bool DuzeltVar => true;
    protected override bool SilVar => true;

    protected override string LogKaynak => "T_SOFOR";
    protected override int LogKayitId(TurSofor s) => s.Id;
    protected override (string, string)? GeriAlHedef => ("T_SOFOR", "SOFORID");

    /// <summary>
    /// Twelve columns, matched by position to the twelve values from SatirDegerleri.
    /// </summary>
    protected override void KolonlariKur()
    {
        Kol("kodu",       "Kod",           10, DataGridViewContentAlignment.MiddleLeft);
        Kol("adiSoyadi",  "Ad Soyad",      20, DataGridViewContentAlignment.MiddleLeft);
        Kol("cepTel",     "Cep Tel",       14, DataGridViewContentAlignment.MiddleLeft);
        Kol("aracPlaka",  "Araç Plaka",    12, DataGridViewContentAlignment.MiddleLeft);
        Kol("aracMarka",  "Marka",         12, DataGridViewContentAlignment.MiddleLeft);
        Kol("aracModel",  "Model",         12, DataGridViewContentAlignment.MiddleLeft);
        Kol("aracKapasite","Kapasite",      9, DataGridViewContentAlignment.MiddleRight);
        Kol("atananKisi", "Atanan Kişi",   10, DataGridViewContentAlignment.MiddleRight);
        Kol("calisiyor",  "Çalışıyor",      9, DataGridViewContentAlignment.MiddleCenter);
        Kol("bolgeAdi",   "Bölge",         14, DataGridViewContentAlignment.MiddleLeft);
        Kol("beldeAdi",   "Belde",         14, DataGridViewContentAlignment.MiddleLeft);
        Kol("grup",       "Grup",          10, DataGridViewContentAlignment.MiddleLeft);
    }

    protected override System.Collections.Generic.IEnumerable<TurSofor> Getir(GridSorgu sorgu)
    {
        var liste = TurSoforServis.Soforler(sorgu.Durum);
        // An empty trimmed search returns the list as loaded. Otherwise code, name or vehicle
        // plate is matched as a case-insensitive substring, so plate matches count even though the
        // search hint names only code and name.
        var q = sorgu.Arama.Trim();
        if (q.Length == 0) return liste;
        return
            from s in liste
            where s.Kodu.Contains(q, StringComparison.OrdinalIgnoreCase)
               || s.AdiSoyadi.Contains(q, StringComparison.OrdinalIgnoreCase)
               || s.AracPlaka.Contains(q, StringComparison.OrdinalIgnoreCase)
            select s;
    }

    /// <summary>
    /// The working flag is shown as Evet or Hayır rather than as a boolean.
    /// </summary>
    protected override object?[] SatirDegerleri(TurSofor s) => new object?[]
    {
        s.Kodu, s.AdiSoyadi, s.CepTel,
        s.AracPlaka, s.AracMarka, s.AracModel,
        s.AracKapasite, s.AtananKisi,
        s.Calisiyor ? "Evet" : "Hayır",
        s.BolgeAdi, s.BeldeAdi, s.Grup
    };

    protected override string OzetMetni(System.Collections.Generic.IReadOnlyList<TurSofor> k)
        => $"{k.Count} şoför";

    protected override string DosyaAdi() => "TurSoforleri";

    protected override void YeniEkle()
    {
        using var dlg = new TurSoforKartForm(null);
        if (dlg.ShowDialog(this) == DialogResult.OK) Yenile();
    }

    protected override void Duzenle(TurSofor s)
    {
        // No guard runs before editing, so any selected driver opens in the card.
        using var dlg = new TurSoforKartForm(s);
        if (dlg.ShowDialog(this) == DialogResult.OK) Yenile();
    }

    protected override void SilKaydi(TurSofor s)
    {
        // Guards run before the prompt, the deleted-records view first and then the TamYetki
        // permission, so users without full permission are never asked to confirm.
        if (SeciliDurum == KayitDurum.Silinen)
        {
            Bilgi("Bu kayıt zaten silinmiş.");
            return;
        }
        if (!Oturum.Yetki.TamYetki) { Mesaj.Goster(this, "Şoför silme yetkiniz yok.", "CyvoDor", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
        if (Mesaj.Goster(this, "\""+s.AdiSoyadi+"\" şoförü silinsin mi?", "CyvoDor", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        // Yenile runs only after SoforSil returns normally.
        TurSoforServis.SoforSil(s.Id, s.AdiSoyadi);
        Yenile();
    }
}
