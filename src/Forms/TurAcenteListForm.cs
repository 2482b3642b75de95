/*
 * Lists tour agencies in a grid, with search, add, edit and delete. Getir loads agencies for the
 * selected status and filters them by the search text. SatirDegerleri turns each agency into one
 * row that matches the columns KolonlariKur defines. Adding and editing open TurAcenteKartForm as
 * a dialog, and deleting goes through status, permission and confirmation checks before calling
 * TurAcenteServis.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using ElmeMex.Masaustu.Auth;
using ElmeMex.Masaustu.Common;
using ElmeMex.Masaustu.Tur;

namespace ElmeMex.Masaustu.Forms;

/// <summary>Tur acenteleri listesi.</summary>
public sealed class TurAcenteListForm : BaseListForm<TurAcente>
{
    protected override string EkranBaslik => "Tur Acenteleri";
    protected override string AramaIpucu => "Ünvan / kod ara…";

    protected override bool EkleVar { get => true; }
    protected override bool DuzeltVar { get => true; }
    protected override bool SilVar { get => true; }
    protected override string LogKaynak => "T_ACENTALAR";

    protected override int LogKayitId(TurAcente a) => a.Id;

    protected override (string, string)? GeriAlHedef =>
        ("T_ACENTALAR", "ACENTALARID");

    protected override void KolonlariKur()
    {
        Kol("ozelKod", "Özel Kod", 9);
        Kol("kodu", "Kod", 9);
        Kol("unvani", "Ünvanı", 22);
        Kol("yetkili", "Yetkili", 14);
        Kol("cepTel", "Cep Tel", 13);
        Kol("ilce", "İlçe", 11);
        Kol("beldeAdi", "Belde", 13);
        Kol("dvz", "Döviz", 7, DataGridViewContentAlignment.MiddleCenter);
        Kol("odemeYontemi", "Ödeme", 9, DataGridViewContentAlignment.MiddleCenter);
        Kol("hesapAdi", "Cari Hesap", 16);
        Kol("aktif", "Aktif", 7, DataGridViewContentAlignment.MiddleCenter);
    }

    protected override IEnumerable<TurAcente> Getir(GridSorgu sorgu)
    {
        var liste = TurAcenteServis.Acenteler(sorgu.Durum);
        string q = sorgu.Arama.Trim();
        // A blank or whitespace-only search returns the whole list; otherwise an agency is kept
        // when its title or code contains the text, ignoring case, e.g. "tur" matches "Ege Tur".
        return q.Length == 0
            ? liste
            : liste.Where(a => a.Unvani.Contains(q, StringComparison.OrdinalIgnoreCase)
                || a.Kodu.Contains(q, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Values must follow the column order in KolonlariKur, eleven in each; Aktif is shown as
    /// "Evet" or "Hayır".
    /// </summary>
    protected override object?[] SatirDegerleri(TurAcente a) =>
    [
        a.OzelKod, a.Kodu, a.Unvani, a.Yetkili, a.CepTel, a.Ilce, a.BeldeAdi,
        a.Dvz, a.OdemeYontemi, a.HesapAdi, a.Aktif ? "Evet" : "Hayır"
    ];

    protected override string OzetMetni(IReadOnlyList<TurAcente> k) => $"{k.Count} acente";

    protected override string DosyaAdi() => "TurAcenteleri";

    protected override void YeniEkle()
    {
        // The card opens modally, and the list reloads only when it closes with OK.
        using var f = new TurAcenteKartForm(null);
        if (f.ShowDialog(this) == DialogResult.OK) Yenile();
    }

    protected override void Duzenle(TurAcente a)
    {
        using var f = new TurAcenteKartForm(a);
        if (f.ShowDialog(this) == DialogResult.OK) Yenile();
    }

    protected override void SilKaydi(TurAcente a)
    {
        // The checks run in order: an already-deleted record, then full permission, then a
        // confirmation where any answer other than Yes cancels.
        if (SeciliDurum == KayitDurum.Silinen) { Bilgi("Bu kayıt zaten silinmiş."); return; }
        if (!Oturum.Yetki.TamYetki)
        {
            Mesaj.Goster(this, "Acente silme yetkiniz yok.", "CyvoDor", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        if (Mesaj.Goster(this, $"\"{a.Unvani}\" acentesi silinsin mi?", "CyvoDor",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            return;

        // The title is passed along with the id, and the grid reloads afterwards to reflect the
        // deletion.
        TurAcenteServis.AcenteSil(a.Id, a.Unvani);
        Yenile();
    }
}
