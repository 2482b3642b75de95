namespace ElmeMex.Masaustu.Satis;

// AktarimTanim, AktarimDetay ve AktarimBelge HareketAktarimServis.cs'te tanımlıdır (tek kopya).
