/*
 * Sends an e-invoice and recovers once from an error that EfaturaFirmaServis.PkHatasiMi classifies
 * as a mailbox failure. In that case it reads the invoice's tax number, asks the user whether to
 * refresh the recipient's mailbox from GİB, runs the refresh through Bekle, and then sends again.
 * Bekle runs work on a thread-pool task with a wait cursor and pumps window messages until the
 * task finishes.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using ElmeMex.Masaustu.Common;
using ElmeMex.Masaustu.Data;
using ElmeMex.Masaustu.Efatura;
using ElmeMex.Masaustu.Satis;

namespace ElmeMex.Masaustu.Forms;

/// <summary>
/// e-Fatura gönderim akışında ortak "alıcının posta kutusu değişmiş" kurtarması.
/// </summary>
internal static class EfaturaPkYenileme
{
    /// <summary>Faturayı gönderir; "Alıcı bulunamadı/posta kutusu" (PK hatası) alırsa
    ///  kullanıcıya GİB'deki güncel posta kutusunu sorup tekrar dener.</summary>
    public static EfaturaGonderSonucBaslik Gonder(IWin32Window? sahip, int fatId)
    {
        // The exception filter catches only mailbox errors, so every other failure reaches the
        // caller unchanged.
        try { return EfaturaServis.Gonder(fatId); }
        catch (Exception ex) when (EfaturaFirmaServis.PkHatasiMi(ex))
        {
            string vknOrj = Convert.ToString(SpHelper.Skaler(
                "SELECT TOP 1 ISNULL(VDNO,'') FROM FATURA WITH (NOLOCK) WHERE FATID=@F",
                ("@F", fatId))) ?? "";
            string vkn = Vkn.Temizle(vknOrj);
            // A bare throw rethrows the original send exception with its stack trace, here and
            // when the user answers anything but Yes.
            if (vkn.Length == 0) throw;   // "VKN/TCKN yok" — PK sorunu değil

            string pk = EfaturaFirmaServis.PkOku(vkn).Item2;
            if (Mesaj.Goster(sahip,
                    $"İzibiz: \"{ex.Message}\"\n\n" +
                    $"Alıcı ({vkn}) e-fatura posta kutusunu değiştirmiş olabilir" +
                    (pk.Length > 0 ? " — kayıtlı posta kutusu: " + pk : "") +
                    ".\n\nGüncel posta kutusu GİB'den okunup güncellensin ve fatura tekrar gönderilsin mi?\n" +
                    "(GİB listesi tarandığı için bu işlem 1-2 dakika sürebilir.)",
                    "Posta Kutusu Bulunamadı", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                throw;

            var (var_, pkEski, pkYeni) = Bekle(() => EfaturaFirmaServis.PkGibdenYenile(vkn));
            if (!var_)
                throw new InvalidOperationException(vkn + " GİB'de e-Fatura mükellefi olarak bulunamadı — " +
                                                    "posta kutusu güncellenemedi. Alıcının VKN'sini kontrol edin.", ex);
            // If the mailbox read from GİB equals the stored one (case-insensitive), resending
            // would fail the same way, so a new error wraps the original.
            if (pkYeni.Equals(pkEski, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("GİB'deki posta kutusu (" + pkYeni + ") kayıtlı olanla aynı — " +
                                                    "sorun posta kutusundan kaynaklanmıyor. İzibiz mesajı: " + ex.Message, ex);

            Mesaj.Goster(sahip, $"Posta kutusu güncellendi:\n{(pkEski.Length > 0 ? pkEski : "(boş)")}  →  {pkYeni}\n\nFatura tekrar gönderiliyor.",
                "CyvoDor", MessageBoxButtons.OK, MessageBoxIcon.Information);

            // This second attempt is not guarded, so a repeated mailbox error propagates.
            return EfaturaServis.Gonder(fatId);
        }
    }

    /// <summary>Ağır işi arka planda çalıştırıp UI'ı canlı tutar (imza/gönderim uzun sürebilir).</summary>
    public static T Bekle<T>(Func<T> is_)
    {
        var t = Task.Run(is_);
        var oldCur = Cursor.Current;
        Cursor.Current = Cursors.WaitCursor;
        try
        {
            // Polls every 30 ms and runs Application.DoEvents so the window keeps repainting while
            // the task runs.
            while (!t.IsCompleted) { Application.DoEvents(); Thread.Sleep(30); }
        }
        finally { Cursor.Current = oldCur; }
        // GetAwaiter().GetResult() rethrows the task's own exception instead of an
        // AggregateException.
        return t.GetAwaiter().GetResult();
    }
}
