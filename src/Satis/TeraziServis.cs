using System.Globalization;
using System.Text;
using System.IO.Ports;
using ElmeMex.Masaustu.Data;

namespace ElmeMex.Masaustu.Satis
{
    /// <summary>
    /// Seri port terazi dinleyicisi (datasheet §2). Terazi sürekli ağırlık satırı basar
    /// (40 ms'de bir): ASCII, CR+LF ile biter —
    /// unstable: "U     1,230 kg\r\n" · stable: "S     1,230 kg\r\n"; bazı modelleri + / -
    /// gösterir ("+    1,230 kg"); sıfır/NET/BRÜT durumu "t     0,000 kg" biçiminde gelebilir.
    /// Kg değeri virgül ondalık ayırıcılı gelir. Değer degrejik veya boş olabilir (bağlantı yok).
    /// Veri alma sırasında baudrate ve parity bit değiştirilmemelidir.
    /// Okuyucu arka plan iş parçacığıdır; <see cref="AgirlikDegisti"/> de o iş
    /// parçacığından çağrılır — UI ile çağıran taraf BeginInvoke kullanmalıdır.
    /// </summary>
    public sealed class TeraziServis : IDisposable
    {
        private SerialPort? _port;
        private Thread? _okuyucu;
        private volatile bool _okuyucuDur;
        private readonly StringBuilder _tampon = new();
        private readonly object _kilit = new();

        /// <summary>Ağırlık: KG cinsinden, kararlı mı (S = sabit / kararlı; U = değişken / kararsız).</summary>
        public readonly record struct Tarti(decimal Kg, bool Kararli);

        /// <summary>Değişken (kararsız) veya kararlı ağırlık geldikçe — okuyucu iş parçacığından.</summary>
        public event Action<Tarti>? AgirlikDegisti;

        /// <summary>Port tanımsız / açılamadı gibi hatalarda çağrılır.</summary>
        public event Action<string>? Hata;

        public bool Acik => _port?.IsOpen == true;
        public Tarti Son { get; private set; }

        /// <summary>Terazi kullanılsın mı (ayar).</summary>
        public static bool Etkin => Ayarlar.Al("TeraziAktif") == "1";

        /// <summary>Ayarlardaki porta bağlanıp dinlemeye başla. False: port yok / açılamadı
        /// (Hata olayı ile çağıran nedeni alır).</summary>
        public bool Baglan()
        {
            // Closing first lets a second Baglan call stop the previous reader and release the old
            // port before a new one is opened.
            Kapat();
            if (!Etkin) return false;
            string port = (Ayarlar.Al("TeraziPort") ?? "").Trim();
            if (port.Length == 0)
            {
                Hata?.Invoke("Terazi COM portu tanımlı değil (Parametreler → Terazi).");
                return false;
            }
            // Fall back to 9600 when the setting is missing. The port is opened with 8 data bits,
            // no parity and one stop bit, so the scale must use the same framing.
            int baud = Ayarlar.Tam("TeraziBaud", 9600);   // 9600 bps (veri alma sırasında değiştirilmemeli)
            try
            {
                _port = new SerialPort(port, baud, Parity.None, 8, StopBits.One)
                {
                    Encoding = Encoding.ASCII,
                    ReadTimeout = 500,     // okuyucu bloklanmasın → kapatınca hızlı çıkar
                    DtrEnable = true,      // bazı USB-RS232 dönüştürücüleri DTR/RTS ister
                    RtsEnable = true,
                    NewLine = "\r\n",
                };
                _port.Open();
                // Okuyucu _port alanını değil bu yerel referansı kullanır; Kapat alanı
                // sıfırlasa ya da yeni Baglan alanı değiştirse de okuyucu etkilenmez.
                var p = _port;
                _okuyucuDur = false;
                // The lambda captures the local p rather than the _port field, so each reader
                // thread stays tied to the port it was started with.
                _okuyucu = new Thread(() => OkumaDongusu(p)) { IsBackground = true, Name = "TeraziOkuyucu" };
                _okuyucu.Start();
                return true;
            }
            catch (Exception ex)
            {
                _port = null;
                Hata?.Invoke($"Terazi portu açılamadı ({port} @ {baud}): {ex.Message}");
                return false;
            }
        }

        private void OkumaDongusu(SerialPort p)
        {
            while (!_okuyucuDur)
            {
                try
                {
                    if (!p.IsOpen) break;                                  // yerel p kapatılmışsa çık
                    // Poll instead of blocking on a read. Lines arrive about every 40 ms, so a 50
                    // ms sleep keeps latency low without a busy loop.
                    if (p.BytesToRead <= 0) { Thread.Sleep(50); continue; } // 40 ms'lik gelir → 50 ms bekle
                    string parca = p.ReadExisting();
                    if (parca.Length == 0) { Thread.Sleep(20); continue; }
                    // The same lock guards Kapat's buffer clear, so a close cannot empty the
                    // buffer while lines are being split out of it.
                    lock (_kilit) { _tampon.Append(parca); SatirlariIsle(); }
                }
                catch
                {
                    // Closing the port while a read is in progress throws here. Once the stop flag
                    // is set, that exception is treated as the normal exit.
                    if (_okuyucuDur) break;        // kapanırken okuma patlar — sessizce çık
                    Thread.Sleep(200);             // port geçici hatadaysa döngüyü doldurma
                }
            }
        }

        /// <summary>Tamponda biten satırları ayıkla, her birini yayınla (lock altında).</summary>
        private void SatirlariIsle()
        {
            while (true)
            {
                string icerik = _tampon.ToString();
                // Either CR or LF ends a line. When a lone LF follows an already removed CR, the
                // result is an empty line, which Ayristir rejects.
                int son = icerik.IndexOfAny(new[] { '\r', '\n' });
                if (son < 0)
                {
                    // Bilinmeyen bir satır formatında \r/\n gelmezse tampon sınırsız büyümesin.
                    // Son 256 karakteri sakla, öncesini at.
                    if (_tampon.Length > 1024)
                        _tampon.Remove(0, _tampon.Length - 256);
                    break;
                }
                string satir = icerik[..son];
                // Remove both characters only for a CRLF pair. A single CR or LF removes just one.
                int kes = son + 1 < icerik.Length && icerik[son] == '\r' && icerik[son + 1] == '\n' ? 2 : 1;
                _tampon.Remove(0, son + kes);
                var t = Ayristir(satir);
                // Son is set and the event is raised while _kilit is held on the reader thread. A
                // handler that blocks here also holds up Kapat.
                if (t != null) { Son = t.Value; AgirlikDegisti?.Invoke(t.Value); }
            }
        }

        /// <summary>Datasheet biçimi: "U     1,230 kg" / "S     1,230 kg"; bazı modeller
        /// + / - gösterir: "+    1,230 kg". Küçük harf 'p' / 't' / 'u' ile başlayan durum
        /// satırları ("t     0,000 kg") yok sayılır.
        /// Kg virgül ondalık ayırıcılı — InvariantCulture olarak dönüştürülür.</summary>
        public static Tarti? Ayristir(string satir)
        {
            if (string.IsNullOrWhiteSpace(satir)) return null;
            string t = satir.Trim();
            if (t.Length == 0) return null;
            // ToUpperInvariant keeps the length of ASCII text, so this index is also valid in t.
            int kg = t.ToUpperInvariant().IndexOf("KG", StringComparison.Ordinal);
            if (kg < 0) return null;
            // Only lowercase p/t/u followed by a space or end of line is a status line. Uppercase
            // "U " is a normal unstable reading.
            if (t[0] is 'p' or 't' or 'u' && (t.Length == 1 || t[1] == ' ')) return null;
            bool isStable = false;
            int basla = 0;

            // Durum işareti: boşluktan önce gelebilir ("S 123.456 kg" / "+    1,230 kg" / "-    0,500 kg").
            if (t.Length >= 2 && t[1] == ' ' && char.ToUpperInvariant(t[0]) is 'S' or 'U') { isStable = char.ToUpperInvariant(t[0]) == 'S'; basla = 2; }
            else if (t[0] is '+' or '-') { isStable = true; basla = 1; }   // + / - durumu kararlı say

            // Reject lines that have no number between the marker and "kg", e.g. "S kg".
            if (kg <= basla) return null;
            // For "S     1,230 kg", basla is 2 and the slice "    1,230 " becomes "1.230", which
            // parses to 1.230. A value such as "1.234,5" becomes "1.234.5", fails to parse, and
            // yields null.
            var kgMetin = t[basla..kg].Replace(',', '.').Replace(" ", "").Trim();
            if (decimal.TryParse(kgMetin, NumberStyles.Any, CultureInfo.InvariantCulture, out decimal v))
            {
                // A leading '-' makes the value negative even when the number itself has no sign.
                if (t[0] == '-') v = -Math.Abs(v);   // "-" işaretli satır negatif ağırlık
                // Round to three places with banker's rounding, e.g. 1.2345 becomes 1.234 and
                // 1.2355 becomes 1.236.
                return new Tarti(decimal.Round(v, 3), isStable); // gram hassasiyetine yuvarla
            }
            return null;
        }

        public void Kapat()
        {
            _okuyucuDur = true;
            // Take the thread and port out of their fields first, so a new Baglan can assign fresh
            // ones without touching what is being shut down.
            var iplik = _okuyucu; _okuyucu = null;
            lock (_kilit) _tampon.Clear();
            var p = _port; _port = null;
            if (p == null) return;
            try { if (p.IsOpen) p.Close(); } catch { }
            // Okuyucunun çıkmasını kısa süre bekle
            try { if (iplik != null && iplik != Thread.CurrentThread) iplik.Join(500); } catch { }
            try { p.Dispose(); } catch { }
        }

        public void Dispose() => Kapat();

        /// <summary>Sistemdeki COM port adları (ayarlar ekranı combosu).</summary>
        public static string[] Portlar()
        {
            // Any failure to enumerate ports yields an empty list rather than an exception in the
            // settings screen.
            try { return SerialPort.GetPortNames(); } catch { return Array.Empty<string>(); }
        }
    }
}
