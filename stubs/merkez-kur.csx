// Makes the central database the program's appsettings.json names, with the program's own setup code
// (YerelKurulumServis.VeritabaniKur + SemaKur over the SQL Server stand-in), when it is missing.
// Run by the start command: csharp -r:out/CyvoDor.exe -r:out/Microsoft.Data.SqlClient.dll stubs/merkez-kur.csx
using ElmeMex.Masaustu.Data;
var merkez = Config.Merkez;
YerelKurulumServis.VeritabaniKur(DbBaglanti.MerkezDizesi("master"), merkez.Database, "sa", "");
var sonuc = YerelKurulumServis.SemaKur(DbBaglanti.MerkezDizesi());
Console.WriteLine("merkez-kur: " + merkez.Database + " hazır (" + sonuc.Item1 + " parti, " + sonuc.Item2.Count + " hata)");
foreach (var h in sonuc.Item2) Console.WriteLine("  " + h);
