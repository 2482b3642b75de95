/*
 * Shows tour vehicles in a list screen built on BaseListForm: KolonlariKur defines ten columns,
 * Getir loads vehicles by status and filters them by plate or driver text, and SatirDegerleri
 * returns values in the same column order. Add and edit open TurAracKartForm and reload on OK.
 * Delete checks the current status filter, full permission and a confirmation before calling
 * TurAracServis.AracSil.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using ElmeMex.Masaustu.Auth;
using ElmeMex.Masaustu.Common;
using ElmeMex.Masaustu.Tur;

namespace ElmeMex.Masaustu.Forms;

/// <summary>
/// Tur Operasyonları → Araç Bilgileri. 10 sütunluk özet; ekle/düzelt/sil
/// akışı <see cref="BaseListForm{T}"/>'dan gelir.
/// </summary>
public sealed class TurAracListForm : BaseListForm<TurArac>
{
    protected override string EkranBaslik => "Tur Araçları";
    protected override string AramaIpucu => "Plaka ara…";
    protected override bool EkleVar => true;
    protected override bool DuzeltVar => true;
    protected override bool SilVar => true;
    protected override string LogKaynak => "T_ARAC";

    protected override int LogKayitId(TurArac a) => a.Id;

    /// <summary>
    /// Pairs the same table name as LogKaynak with a key column name.
    /// </summary>
    protected override (string, string)? GeriAlHedef => ("T_ARAC", "ARACID");

    protected override void KolonlariKur()
    {
        // Column order must stay in step with the value array in SatirDegerleri.
        Kol("plaka", "Plaka", 12);
        Kol("marka", "Marka", 14);
        Kol("modelYili", "Model Yılı", 9, DataGridViewContentAlignment.MiddleCenter);
        Kol("kapasite", "Kapasite", 9, DataGridViewContentAlignment.MiddleRight);
        Kol("doluKisi", "Dolu Kişi", 9, DataGridViewContentAlignment.MiddleRight);
        Kol("soforAdi", "Şoför", 18);
        Kol("programAdi", "Program", 18);
        Kol("bolgeAdi", "Bölge", 14);
        Kol("aktif", "Aktif", 8, DataGridViewContentAlignment.MiddleCenter);
        Kol("aracSahibi", "Araç Sahibi", 16);
    }

    protected override IEnumerable<TurArac> Getir(GridSorgu sorgu)
    {
        // Durum filtresi sunucuda; aranacak alanlar plaka + şoför, istemcide süzülür.
        var liste = TurAracServis.Araclar(sorgu.Durum);
        // The search is trimmed and, when empty, the status-filtered list is returned unchanged.
        var q = sorgu.Arama.Trim();
        if (q.Length == 0) return liste;
        // Case-insensitive substring match on plate or driver name, e.g. "ab" matches plate "34 AB
        // 123".
        return liste.Where(a =>
            a.Plaka.Contains(q, StringComparison.OrdinalIgnoreCase) ||
            a.SoforAdi.Contains(q, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The active flag is shown as "Evet"/"Hayır" rather than a bool.
    /// </summary>
    protected override object?[] SatirDegerleri(TurArac a) => new object?[]
    {
        a.Plaka, a.Marka, a.ModelYili, a.Kapasite, a.DoluKisi,
        a.SoforAdi, a.ProgramAdi, a.BolgeAdi,
        a.Aktif ? "Evet" : "Hayır", a.AracSahibi,
    };

    protected override string OzetMetni(IReadOnlyList<TurArac> k) => $"{k.Count} araç";

    protected override string DosyaAdi() => "TurAraclari";

    // ---------------------- Ekle / düzelt / sil ----------------------

    protected override void YeniEkle()
    {
        using var f = new TurAracKartForm(null);
        // The list reloads only when the card dialog returns OK.
        if (f.ShowDialog(this) == DialogResult.OK) Yenile();
    }

    protected override void Duzenle(TurArac a)
    {
        using var f = new TurAracKartForm(a);
        if (f.ShowDialog(this) == DialogResult.OK) Yenile();
    }

    protected override void SilKaydi(TurArac a)
    {
        // In the deleted-records view the delete stops here with an info message.
        if (SeciliDurum == KayitDurum.Silinen) { Bilgi("Bu kayıt zaten silinmiş."); return; }
        // Deleting requires full permission; any other user gets a warning and nothing is deleted.
        if (!Oturum.Yetki.TamYetki)
        {
            Mesaj.Goster(this, "Araç silme yetkiniz yok.", "CyvoDor",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        if (Mesaj.Goster(this, $"\"{a.Plaka}\" plakalı araç silinsin mi?", "CyvoDor",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;

        // The plate is passed along with the id, then the list reloads to drop the row.
        TurAracServis.AracSil(a.Id, a.Plaka);
        Yenile();
    }
}
