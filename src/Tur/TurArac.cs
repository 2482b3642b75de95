/*
 * Holds one TurArac row's ids, Kapasite, DoluKisi and texts, with ProgramAdi, BolgeAdi and
 * SoforAdi starting empty.
 */
using ElmeMex.Masaustu.Data;

namespace ElmeMex.Masaustu.Tur;

public sealed class TurArac
{
    public int Id, Kapasite, DoluKisi, ProgramId, BolgeId, SoforId;
    public bool Aktif;
    public string Plaka = "", Marka = "", ModelYili = "", ProgramAdi = "", BolgeAdi = "", SoforAdi = "",
        AracSahibi = "", AracSahibiTel = "", AracNot = "";
}
