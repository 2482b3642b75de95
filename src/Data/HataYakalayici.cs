/*
 * Installs process-wide error handlers that append to a rolling hata.log, and once a minute checks
 * resource use, logging a warning when it looks abnormal. Kur runs once at startup. Every write
 * goes through Satir, which swallows its own failures so that logging never raises a new
 * exception.
 */
namespace ElmeMex.Masaustu.Data;

using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using ElmeMex.Masaustu.Forms;

internal static class HataYakalayici
{
    // %APPDATA%\CyvoDor\hata.log — kalıcı çökme/hata kaydı, "sessiz kapanan uygulama"
    // teşhisi + canlıda uzun vadeli kaynak (thread/bellek) takibi icin.
    private static readonly string Yol = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "CyvoDor", "hata.log");
    /// <summary>
    /// Kept in a static field so the timer stays referenced and keeps firing.
    /// </summary>
    private static System.Threading.Timer? _izleyici;
    private static DateTime _sonKaynakLog = DateTime.MinValue;
    private static readonly DateTime Baslangic = DateTime.Now; // bu surecin baslangici (calisma suresi izi)

    public static void Kur()
    {
        // CatchException sends UI-thread exceptions to ThreadException, where they are logged and
        // shown while the application stays open; WinForms accepts this call only before any
        // window exists.
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        Application.ThreadException += (_, e) =>
        {
            Yaz(e.Exception);
            try { Mesaj.Goster(null, "Beklenmeyen bir hata oluştu, işlem tamamlanamadı ama uygulama açık kalacak:\n\n" + e.Exception.Message, "CyvoDor", MessageBoxButtons.OK, MessageBoxIcon.Error); } catch { }
        };
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            // Exceptions on background threads can only be logged here, because the process still
            // terminates.
            if (e.ExceptionObject is Exception ex) Yaz(ex, "ÇÖKME (arka plan thread)");
        };
        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            Yaz(e.Exception, "Gözlenmemiş Task hatası");
            e.SetObserved();
        };
        // ProcessExit fires on orderly shutdown, so this entry, with uptime and stack trace, tells
        // normal exits apart from crashes.
        AppDomain.CurrentDomain.ProcessExit += (_, _) =>
            Satir($"ÇIKIŞ (düzenli kapanış, çalışma süresi {DateTime.Now - Baslangic:hh\\:mm\\:ss})\n{Environment.StackTrace}");
        Satir("BAŞLANGIÇ");
        // Dakikada bir kaynak kullanımını ölçer, anormallik varsa hata.log'a yazar.
        _izleyici = new System.Threading.Timer(_ => KaynakOlc(), null, 60_000, 60_000);
    }

    private static void KaynakOlc()
    {
        try
        {
            using var p = Process.GetCurrentProcess();
            // .NET Framework havuzdaki thread sayısını kullanılabilir sayıdan, bekleyen işi hiç vermez.
            ThreadPool.GetMaxThreads(out int enCok, out _); ThreadPool.GetAvailableThreads(out int bos, out _);
            // Busy pool threads are the maximum minus the available count; for example, 1023 max
            // and 1000 free gives 23.
            int thread = enCok - bos; long bekleyen = 0;
            int toplamThread = p.Threads.Count;
            long ozelMB = p.PrivateMemorySize64 / 1048576, yonetilenMB = GC.GetTotalMemory(false) / 1048576;
            // Anormal ise (havuz thread >60 ya da toplam >120 ya da iş/MB biriktirme) belirt;
            // her 5 dk'da en fazla bir satır.
            bool anormal = thread > 60 || toplamThread > 120 || bekleyen > 500 || ozelMB > 900;
            // Since _sonKaynakLog starts at MinValue, the first abnormal reading is logged at
            // once, and later ones wait at least five minutes.
            if (!anormal || DateTime.Now - _sonKaynakLog < TimeSpan.FromMinutes(5)) return;
            _sonKaynakLog = DateTime.Now;
            Satir($"KAYNAK UYARISI — havuz thread={thread}, toplam thread={toplamThread}, bekleyen iş={bekleyen}, " +
                  $"özel bellek={ozelMB} MB, yönetilen={yonetilenMB} MB, çalışma süresi {DateTime.Now - Baslangic:hh\\:mm\\:ss}");
        }
        catch { }
    }

    private static void Yaz(Exception ex, string tur = "HATA") => Satir($"{tur} — {ex}");

    private static void Satir(string metin)
    {
        try
        {
            string klasor = Path.GetDirectoryName(Yol)!;
            if (!Directory.Exists(klasor)) Directory.CreateDirectory(klasor);
            var fi = new FileInfo(Yol);
            // Past 2 MB the log is moved to hata.eski.log, replacing any earlier copy, so at most
            // two files are kept.
            if (fi.Exists && fi.Length > 2 * 1024 * 1024) File.Move(Yol, Path.Combine(klasor, "hata.eski.log"), true);
            File.AppendAllText(Yol, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} — {metin}\n\n");
        }
        catch { }
    }
}
