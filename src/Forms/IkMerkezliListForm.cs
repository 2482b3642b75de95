/*
 * Base list form for payroll definitions whose records can come from a central server. Subclasses
 * supply the sync key, server table and id column. The base class uses them for the change log,
 * the revert target and the central operations. The constructor subscribes to
 * IkMerkezSenkron.Guncellendi and starts a background sync; when that event fires, Tazele queues
 * Yenile on the UI thread. Extra buttons pull from the centre or, when allowed, push to it. A row
 * action reverts a locally changed central record, and SilOrtak wraps deletion with confirmation.
 */
using ElmeMex.Masaustu.Common;
using System;
using System.Collections.Generic;
using System.Drawing;
using ElmeMex.Masaustu.IK;
using System.Windows.Forms;

#nullable enable
namespace ElmeMex.Masaustu.Forms
{
    /// <summary>Bordro tanım ekranlarının ortak bir merkez durumu var: sunucu kaydı,
    /// o ekrana özel uzak tablo ile anahtar kolon. Listenin kendi senkronu arka planda
    /// çalışır; açık ekran çalışma biter bitmez yeniden okunur.</summary>
    public abstract class IkMerkezliListForm<T> : BaseListForm<T> where T : IkMerkezliKayit
    {
        /// <summary>Merkez senkronunda bu listenin anahtarı.</summary>
        protected abstract string SenkronAd { get; }
        /// <summary>Sunucu tablo adı (merkez geri alma ve kayıt geçmişi için).</summary>
        protected abstract string Tablo { get; }
        /// <summary>Bu tablodaki anahtar kolon.</summary>
        protected abstract string IdKolon { get; }

        protected override bool EkleVar => true;
        protected override bool DuzeltVar => true;
        protected override bool SilVar => true;
        protected override bool BelgeVar => false;

        /// <summary>Kayıt geçmişi bu tablo adıyla tutulur.</summary>
        protected override string LogKaynak => Tablo;
        protected override int LogKayitId(T x) => x.Id;
        protected override (string, string)? GeriAlHedef => (Tablo, IdKolon);

        protected IkMerkezliListForm()
        {
            // Açık ekran arka planda başlatılan senkronun tamamlandığını anında görür.
            IkMerkezSenkron.Guncellendi += Tazele;
            // The subscription to the static event is removed on dispose so that a closed form is
            // no longer called or kept reachable by it.
            Disposed += (_, _) => IkMerkezSenkron.Guncellendi -= Tazele;
            // The sync starts after the subscription is in place, so an early completion still
            // reaches this form.
            IkMerkezSenkron.ArkaPlandaBirKez();
        }

        private void Tazele()
        {
            // The event may arrive after the form has closed or before its handle exists.
            // BeginInvoke needs a handle, so those cases skip the refresh.
            if (IsDisposed || !IsHandleCreated) return;
            // Yenile is queued on the UI thread without waiting. An exception from a handle
            // destroyed since the check above is swallowed.
            try { BeginInvoke(new Action(Yenile)); } catch { }
        }

        protected override IEnumerable<(string, Action<PosButton>)> EkButonlar
        {
            get
            {
                yield return ("Merkezden Güncelle", _ => MerkezdenGuncelle());
                // The push button exists only if MerkezYazabilir is true when the buttons are
                // enumerated.
                if (IkMerkezSenkron.MerkezYazabilir)
                    yield return ("Merkeze Gönder", _ =>
                    {
                        if (!Mesaj.Onay(this, "Bu listedeki kayıtlar (Nova firması) MERKEZE yazılacak ve tüm firmalara dağıtılacak.\n\nDevam edilsin mi?", Program.Baslik)) return;
                        try { Bilgi(IkMerkezSenkron.MerkezeGonder(SenkronAd)); Yenile(); }
                        catch (Exception hata) { Bilgi("Merkeze gönderilemedi:\n" + hata.Message); }
                    });
            }
        }

        protected override IEnumerable<(string, Action<T>)> EkIslemler => new[]
        {
            ("Merkez Değerine Dön", new Action<T>(x =>
            {
                // A MerkezId of zero or less means the record was entered locally. These checks
                // run before the permission check and the confirmation.
                if (x.MerkezId <= 0) { Bilgi("Bu kayıt firmada girilmiş — merkezde karşılığı yok."); return; }
                if (!x.FirmaDegisti) { Bilgi("Bu kayıt zaten merkezdeki değerde."); return; }
                if (!YetkiKontrol(EkranYetkisi.Duzelt, "Düzeltme")) return;
                if (!Mesaj.Onay(this, "Firmada yapılan değişiklik geri alınıp kayıt merkezdeki hâline döndürülsün mü?", Program.Baslik)) return;
                try { Bilgi(IkTanimServis.MerkezDegerineDon(SenkronAd, Tablo, IdKolon, x.Id)); Yenile(); }
                catch (Exception hata) { Bilgi(hata.Message); }
            }))
        };

        private void MerkezdenGuncelle()
        {
            // Yes sets zorla, which also overwrites locally edited records. No keeps the local
            // edits.
            bool zorla = Mesaj.Onay(this,
                "Merkezdeki güncel değerler alınacak.\n\n" +
                "Firmada elle DEĞİŞTİRİLMİŞ kayıtlar da merkez değerine dönsün mü?\n\n" +
                "Evet = hepsi merkez değerine döner   ·   Hayır = firmada değiştirilenler korunur",
                Program.Baslik);
            try
            {
                UseWaitCursor = true;
                // The sync runs on the UI thread under a wait cursor, and finally restores the
                // cursor even when it fails.
                var sonuc = IkMerkezSenkron.Calistir(true, zorla, SenkronAd);
                Yenile();
                Bilgi(sonuc.Ozet);
            }
            catch (Exception hata) { Bilgi("Merkeze ulaşılamadı:\n" + hata.Message); }
            finally { UseWaitCursor = false; }
        }

        /// <summary>
        /// In the "kaynak" column, exactly "Merkez" is blue, text starting with "Merkez (" is amber
        /// and anything else is muted. Other columns return null.
        /// </summary>
        protected override Color? HucreRengi(string kolonAd, string metin) =>
            kolonAd == "kaynak"
                ? (metin == "Merkez" ? Color.FromArgb(37, 99, 235)
                  : metin.StartsWith("Merkez (") ? Color.FromArgb(217, 119, 6)
                  : UiTema.MetinSoluk)
                : null;

        /// <summary>Silmeden önce onay ister; merkezden gelen kayıtta ek uyarı gösterir.</summary>
        protected void SilOrtak(T x, string ad, Action<T> sil)
        {
            // Deletion is refused while the selected state is Silinen.
            if (SeciliDurum == KayitDurum.Silinen) { Bilgi("Bu kayıt zaten silinmiş."); return; }
            if (!Mesaj.Onay(this, "“" + ad + "” silinsin mi?" + (x.MerkezId > 0
                    ? "\n\nKayıt merkezden geldiği için sonraki merkez güncellemesi bu silmeyi geri almaz." : ""), Program.Baslik)) return;
            // The list reloads only if the sil callback succeeds. Its exception message is shown
            // otherwise.
            try { sil(x); Yenile(); }
            catch (Exception hata) { Bilgi(hata.Message); }
        }
    }
}
