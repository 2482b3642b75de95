/*
 * Shows one person's payroll detail in a tabbed WinForms dialog and lets an authorised user change
 * values and recalculate them. The constructor only builds the controls; Doldur fills every grid,
 * label and card from _x, the items returned by IK.IkBordroServis.Kalemler and the saved manual
 * overrides in _elle, and it runs again after each recalculation. Edits in the editable grid
 * columns are recorded in _degisen, and the top-panel fields are compared with the values in _x.
 * YenidenHesapla turns both into a list of IK.IkBordroElle entries through EllelerTopla, saves it,
 * has the service recompute this person, reloads _x and calls Doldur. Sifirla does the same with
 * an empty list, and closing the form warns about edits that were never recalculated.
 */
namespace ElmeMex.Masaustu.Forms {
public sealed class IkBordroDetayForm : Form {
	readonly IK.IkBordroBaslik _b;
	readonly string _donem, _isyeri;
	/// <summary>
	/// Reassigned after every recalculation or reset with the row read back from the service; the
	/// old object is kept if the person is not found, so this field is never set to null by this
	/// form.
	/// </summary>
	IK.IkBordroSatir _x;
	/// <summary>
	/// Both lists are replaced by Doldur each time it runs; EllelerTopla builds the next override
	/// set from copies of _elle.
	/// </summary>
	List<IK.IkBordroKalem> _kalemler = new();
	List<IK.IkBordroElle> _elle = new();
	/// <summary>
	/// Active definitions loaded once, before the constructor body runs; grid row order and the
	/// combo item ids follow these lists, and combo id i+1 in _kanun maps back to _kanunlar[i].
	/// </summary>
	readonly List<IK.IkMesaiTanim> _mesailer = IK.IkTanimServis.Mesailer(Common.KayitDurum.Aktif);
	readonly List<IK.IkEkOdemeTanim> _ekler = IK.IkTanimServis.EkOdemeler(Common.KayitDurum.Aktif);
	readonly List<IK.IkSgkKanun> _kanunlar = IK.IkTanimServis.Kanunlar(Common.KayitDurum.Aktif);
	/// <summary>
	/// Fixed for the life of the form; it gates F5, both top buttons, the enabled state of the
	/// top-panel inputs and whether Duzenlenebilir makes any grid column editable.
	/// </summary>
	readonly bool _yazilabilir;
	readonly TextBox _ucret = IkBtUi.SayiKutu(110), _sgkGun = IkBtUi.SayiKutu(56), _eksikGun = IkBtUi.SayiKutu(56);
	readonly ComboBox _ucretTip = IkUi.Combo(100), _brutNet = IkUi.Combo(80), _eksikKod = IkUi.Combo(210), _kanun = IkUi.Combo(290);
	readonly Label _kimlik = new(){AutoSize=true,Font=new Font("Segoe UI",10.5f,FontStyle.Bold)},
		_bilgi = new(){AutoSize=true,Font=new Font("Segoe UI",9)}, _uyari = new(){AutoSize=true,Font=new Font("Segoe UI",9,FontStyle.Bold)};
	readonly DataGridView _gMesai = IkUi.Izgara(), _gEk = IkUi.Izgara(), _gKesinti = IkUi.Izgara(), _gKesTanim = IkUi.Izgara();
	readonly TableLayoutPanel _vergi = new(){Dock=DockStyle.Fill,BackColor=UiTema.Panel,Padding=new Padding(10),ColumnCount=3,AutoScroll=true};
	readonly Label _tesvik = new(){AutoSize=false,Dock=DockStyle.Fill,Font=new Font("Consolas",10),Padding=new Padding(12)};
	readonly Label _kumulatif = new(){AutoSize=false,Dock=DockStyle.Bottom,Height=110,Font=new Font("Consolas",9.5f),Padding=new Padding(10,4,10,4)};
	readonly Label _tKazanc=Deger(), _tKesinti=Deger(), _tNet=Deger(), _tOdeme=Deger();
	static readonly System.Drawing.Color DuzenZemin = UiTema.KutuZemin, DuzenMetin = UiTema.TusMetin;
	/// <summary>
	/// Besides colouring text, this exact value marks a row as manually overridden: HucreBoya
	/// compares a row's ForeColor with it to decide how editable cells are painted.
	/// </summary>
	static readonly System.Drawing.Color ElleRenk = Color.FromArgb(194, 65, 12);
	static readonly System.Drawing.Color DuzenSecili = UiTema.Karistir(UiTema.KutuZemin, Color.White, 0.5f);
	/// <summary>
	/// Filled only by Duzenlenebilir, so it stays empty for a read-only form and HucreBoya then
	/// leaves every grid unpainted.
	/// </summary>
	readonly Dictionary<DataGridView, string[]> _duzenKolon = new();
	/// <summary>
	/// Holds (grid, row index) pairs edited since the last load; the set form means several edits
	/// to one row are read only once. The indexes are valid only until the grids are refilled,
	/// which is why Doldur clears the set.
	/// </summary>
	readonly HashSet<(DataGridView g, int satir)> _degisen = new();
	/// <summary>
	/// _yukleniyor stops CellValueChanged from treating rows added during a fill as user edits;
	/// _hesaplandi makes closing report OK.
	/// </summary>
	bool _yukleniyor, _hesaplandi;
	public IkBordroDetayForm(IK.IkBordroSatir x, IK.IkBordroBaslik b, string donem, string isyeri) {
		_x=x;_b=b;_donem=donem;_isyeri=isyeri;
		// Editing needs both an unapproved header and the wage-view permission; if either is
		// missing the whole form is read-only.
		_yazilabilir = !b.Onayli && IK.IkYetki.Al().UcretGor;
		Text="CyvoDor — Bordro"; StartPosition=FormStartPosition.CenterScreen;
		BackColor=UiTema.Arkaplan; Font=new Font("Segoe UI",10);
		var sinir=Screen.FromPoint(Cursor.Position).WorkingArea;
		// Keeps a 40-pixel margin inside the work area of the screen under the cursor: on a
		// 1366×728 work area the client size becomes 1240×688.
		ClientSize=new Size(Math.Min(1240,sinir.Width-40),Math.Min(780,sinir.Height-40));
		KeyPreview=true;
		// Escape goes through Close and therefore through the unsaved-edits prompt in
		// OnFormClosing.
		KeyDown+=(_,e)=>{ if(e.KeyCode==Keys.Escape) Close(); else if(e.KeyCode==Keys.F5&&_yazilabilir) YenidenHesapla(); };
		var sekme=new TabControl{Dock=DockStyle.Fill,Font=new Font("Segoe UI",10,FontStyle.Bold)};
		// WinForms docks the last added control first, so the title bar takes the top edge, the
		// top panel goes under it, the bottom bar takes the bottom and the tab control fills what
		// is left.
		sekme.TabPages.Add(KazancSekmesi()); sekme.TabPages.Add(VergiSekmesi()); sekme.TabPages.Add(KesintiSekmesi()); sekme.TabPages.Add(TesvikSekmesi());
		Controls.Add(sekme);
		Controls.Add(AltBar());
		Controls.Add(UstPanel());
		Controls.Add(UiTema.BaslikBar(this,"Bordro",48));
		// Filling waits for Load, so the service calls run only after every control exists.
		Load+=(_,_)=>Doldur();
	}
	/// <summary>
	/// Every value label starts as "0,00" until Doldur writes the real totals.
	/// </summary>
	static Label Deger() => new(){Text="0,00",AutoSize=false,Dock=DockStyle.Fill,TextAlign=ContentAlignment.MiddleRight,
		Font=new Font("Segoe UI",12.5f,FontStyle.Bold),ForeColor=UiTema.Metin};
	/// <summary>
	/// Recolours the label passed in and docks it to fill the box; the caption is added after it,
	/// so it docks to the top first and the value takes the rest.
	/// </summary>
	static Panel ToplamKutu(string ad, Label deger, Color renk) {
		var p=new Panel{Width=176,Height=50,BackColor=UiTema.Zebra,Margin=new Padding(8,6,0,0),Padding=new Padding(8,2,8,3)};
		deger.ForeColor=renk; p.Controls.Add(deger);
		p.Controls.Add(new Label{Text=ad,Dock=DockStyle.Top,Height=16,AutoSize=false,Font=new Font("Segoe UI",8.5f),ForeColor=UiTema.MetinSoluk});
		p.Paint+=(_,e)=>{ using var kalem=new Pen(UiTema.Cizgi); e.Graphics.DrawRectangle(kalem,0,0,p.Width-1,p.Height-1); };
		return p;
	}
	/// <summary>
	/// The first row is treated as a column header and always drawn muted in the regular font, even
	/// when its toplam flag is set; later rows with toplam set are bold, and their third column
	/// uses the success colour.
	/// </summary>
	static TableLayoutPanel Kart3(string baslik, params (string ad, string bu, string tarife, bool toplam)[] satirlar) {
		var t=new TableLayoutPanel{ColumnCount=3,AutoSize=true,AutoSizeMode=AutoSizeMode.GrowAndShrink,BackColor=UiTema.Zebra,Padding=new Padding(10,8,10,8),Margin=new Padding(6),Anchor=AnchorStyles.Top|AnchorStyles.Left|AnchorStyles.Right};
		t.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,44)); t.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,28)); t.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,28));
		var b0=new Label{Text=baslik,AutoSize=true,ForeColor=UiTema.Vurgu,Font=new Font("Segoe UI",9.5f,FontStyle.Bold),Margin=new Padding(0,0,0,8)};
		t.Controls.Add(b0); t.SetColumnSpan(b0,3);
		for(int i=0;i<satirlar.Length;i++){
			var(ad,bu,tarife,toplam)=satirlar[i];
			var ilk=i==0;
			var f=new Font("Segoe UI",toplam&&!ilk?10.5f:9.75f,toplam&&!ilk?FontStyle.Bold:FontStyle.Regular);
			var renkA=ilk?UiTema.MetinSoluk:(toplam?UiTema.Metin:UiTema.MetinSoluk);
			var renkT=ilk?UiTema.MetinSoluk:(toplam?UiTema.Basari:UiTema.Metin);
			t.Controls.Add(new Label{Text=ad,AutoSize=true,ForeColor=renkA,Font=f,Margin=new Padding(0,3,0,3),Anchor=AnchorStyles.Left,AutoEllipsis=true});
			t.Controls.Add(new Label{Text=bu,AutoSize=true,ForeColor=ilk?UiTema.MetinSoluk:UiTema.Metin,Font=f,Anchor=AnchorStyles.Right,Margin=new Padding(0,3,0,3)});
			t.Controls.Add(new Label{Text=tarife,AutoSize=true,ForeColor=renkT,Font=f,Anchor=AnchorStyles.Right,Margin=new Padding(0,3,0,3)});
		}
		t.Paint+=(_,e)=>{ using var kalem=new Pen(UiTema.Cizgi); e.Graphics.DrawRectangle(kalem,0,0,t.Width-1,t.Height-1); };
		return t;
	}
	/// <summary>
	/// Two-column version that formats each decimal with N2 and IkUi.Tr; toplam rows are bold and
	/// their amount is drawn in the success colour.
	/// </summary>
	static TableLayoutPanel Kart(string baslik, params (string ad, decimal deger, bool toplam)[] satirlar) {
		var t=new TableLayoutPanel{ColumnCount=2,AutoSize=true,AutoSizeMode=AutoSizeMode.GrowAndShrink,BackColor=UiTema.Zebra,Padding=new Padding(10,8,10,8),Margin=new Padding(6),Anchor=AnchorStyles.Top|AnchorStyles.Left|AnchorStyles.Right};
		t.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,62)); t.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,38));
		var b0=new Label{Text=baslik,AutoSize=true,ForeColor=UiTema.Vurgu,Font=new Font("Segoe UI",9.5f,FontStyle.Bold),Margin=new Padding(0,0,0,8)};
		t.Controls.Add(b0); t.SetColumnSpan(b0,2);
		foreach(var(ad,deger,toplam) in satirlar){
			var f=new Font("Segoe UI",toplam?10.5f:9.75f,toplam?FontStyle.Bold:FontStyle.Regular);
			t.Controls.Add(new Label{Text=ad,AutoSize=true,ForeColor=toplam?UiTema.Metin:UiTema.MetinSoluk,Font=f,Margin=new Padding(0,3,0,3),Anchor=AnchorStyles.Left});
			t.Controls.Add(new Label{Text=deger.ToString("N2",IkUi.Tr),AutoSize=true,ForeColor=toplam?UiTema.Basari:UiTema.Metin,Font=f,
				Anchor=AnchorStyles.Right,Margin=new Padding(0,3,0,3)});
		}
		t.Paint+=(_,e)=>{ using var kalem=new Pen(UiTema.Cizgi); e.Graphics.DrawRectangle(kalem,0,0,t.Width-1,t.Height-1); };
		return t;
	}
	/// <summary>
	/// Positions are absolute; klt places each caption 16 pixels above its input and enables the
	/// input only when the form is writable.
	/// </summary>
	Panel UstPanel() {
		var p=new Panel{Dock=DockStyle.Top,Height=150,BackColor=UiTema.Panel,Padding=new Padding(12,6,12,4)};
		_kimlik.ForeColor=UiTema.Metin; _kimlik.Location=new Point(12,6);
		_bilgi.ForeColor=UiTema.MetinSoluk; _bilgi.Location=new Point(12,32);
		_uyari.ForeColor=Color.FromArgb(217,119,6); _uyari.Location=new Point(12,122);
		p.Controls.Add(_kimlik); p.Controls.Add(_bilgi); p.Controls.Add(_uyari);
		const int yS=58;
		void klt(string etiket, Control c, int x, int y){
			p.Controls.Add(new Label{Text=etiket,AutoSize=true,ForeColor=UiTema.MetinSoluk,Font=new Font("Segoe UI",8.5f),Location=new Point(x,y-16)});
			c.Location=new Point(x,y); c.Enabled=_yazilabilir; p.Controls.Add(c);
		}
		klt("Ücret",_ucret,12,yS+16); klt("Ücret Tipi",_ucretTip,130,yS+16); klt("Brüt / Net",_brutNet,238,yS+16);
		klt("SGK Gün",_sgkGun,326,yS+16); klt("Eksik Gün",_eksikGun,390,yS+16);
		klt("Eksik Gün Nedeni",_eksikKod,454,yS+16); klt("Teşvik Kanunu",_kanun,672,yS+16);
		IkUi.Doldur(_ucretTip, IK.IkSabit.UcretTipleri, 0);
		IkUi.Doldur(_brutNet, IK.IkSabit.BrutNet, 0);
		// Id 0 means "none"; each code gets id i+1 so that EllelerTopla can map the selection back
		// with ei-1.
		_eksikKod.Items.Add(new IkUi.Secim(0,"—"));
		for(int i=0;i<IK.IkSabit.EksikGunKodlari.Length;i++) _eksikKod.Items.Add(new IkUi.Secim(i+1,IK.IkSabit.EksikGunKodlari[i].Kod+" - "+IK.IkSabit.EksikGunKodlari[i].Ad));
		_kanun.Items.Add(new IkUi.Secim(0,"— teşvik yok —"));
		for(int i=0;i<_kanunlar.Count;i++) _kanun.Items.Add(new IkUi.Secim(i+1,_kanunlar[i].ToString()));
		// The X position is taken from the panel width at construction, and the right anchor then
		// keeps both buttons at the same distance from the right edge as the form resizes.
		var hesapla=new PosButton{Text="Yeniden Hesapla (F5)",Renk=Color.FromArgb(124,58,237),Size=new Size(190,34),
			Location=new Point(p.Width-420,yS+40),Anchor=AnchorStyles.Top|AnchorStyles.Right,Font=new Font("Segoe UI",9.5f,FontStyle.Bold),Enabled=_yazilabilir};
		hesapla.Click+=(_,_)=>YenidenHesapla();
		var sifirla=new PosButton{Text="Elle Değerleri Sil",Renk=UiTema.GriButon,Size=new Size(170,34),
			Location=new Point(p.Width-220,yS+40),Anchor=AnchorStyles.Top|AnchorStyles.Right,Font=new Font("Segoe UI",9.5f,FontStyle.Bold),Enabled=_yazilabilir};
		sifirla.Click+=(_,_)=>Sifirla();
		p.Controls.Add(hesapla); p.Controls.Add(sifirla);
		return p;
	}
	Panel AltBar() {
		var bar=new Panel{Dock=DockStyle.Bottom,Height=62,BackColor=UiTema.Panel};
		var toplamlar=new FlowLayoutPanel{Dock=DockStyle.Fill,WrapContents=false,BackColor=UiTema.Panel};
		toplamlar.Controls.Add(ToplamKutu("TOPLAM KAZANÇ",_tKazanc,UiTema.Vurgu));
		toplamlar.Controls.Add(ToplamKutu("TOPLAM KESİNTİ",_tKesinti,UiTema.Tehlike));
		toplamlar.Controls.Add(ToplamKutu("NET ÜCRET",_tNet,UiTema.Basari));
		toplamlar.Controls.Add(ToplamKutu("NET ÖDEME (ele geçen)",_tOdeme,UiTema.Basari));
		var dugmeler=new FlowLayoutPanel{Dock=DockStyle.Right,Width=320,FlowDirection=FlowDirection.RightToLeft,
			Padding=new Padding(8,12,8,0),BackColor=UiTema.Panel};
		var kapat=new PosButton{Text="Kapat (Esc)",Renk=UiTema.GriButon,Size=new Size(130,36),Font=new Font("Segoe UI",10,FontStyle.Bold)};
		kapat.Click+=(_,_)=>Close();
		var pusula=new PosButton{Text="Pusula Yazdır",Renk=UiTema.Vurgu,Size=new Size(150,36),Font=new Font("Segoe UI",10,FontStyle.Bold)};
		// The lambda reads _x when clicked, so after a recalculation the refreshed row is printed.
		pusula.Click+=(_,_)=>IkPusulaYazdir.Onizle(new[]{_x},_b,IkPusulaTur.Tek);
		dugmeler.Controls.Add(kapat); dugmeler.Controls.Add(pusula);
		bar.Controls.Add(toplamlar); bar.Controls.Add(dugmeler);
		return bar;
	}
	TabPage KazancSekmesi() {
		var tp=IkUi.Sekme("Kazançlar");
		var bol=new SplitContainer{Dock=DockStyle.Fill,BackColor=UiTema.Cizgi,SplitterWidth=4};
		bol.Panel1.BackColor=bol.Panel2.BackColor=UiTema.Panel;
		IkUi.Kolon(_gMesai,"kod","Kod",11,DataGridViewContentAlignment.MiddleLeft);
		IkUi.Kolon(_gMesai,"ad","Mesai Adı",25,DataGridViewContentAlignment.MiddleLeft);
		IkUi.Kolon(_gMesai,"gun","Gün",8,DataGridViewContentAlignment.MiddleRight);
		IkUi.Kolon(_gMesai,"saat","Saat",8,DataGridViewContentAlignment.MiddleRight);
		IkUi.Kolon(_gMesai,"birim","Birim Ücret",11,DataGridViewContentAlignment.MiddleRight);
		IkUi.Kolon(_gMesai,"tutar","Brüt Tutar",13,DataGridViewContentAlignment.MiddleRight);
		IkUi.Kolon(_gMesai,"tabi","S/G/D",7,DataGridViewContentAlignment.MiddleCenter);
		_gMesai.Columns["tabi"].DefaultCellStyle.ForeColor=UiTema.MetinSoluk; _gMesai.Columns["tabi"].DefaultCellStyle.Font=new Font("Segoe UI",9);
		IkUi.Kolon(_gEk,"ad","Ek Kazanç Adı",34,DataGridViewContentAlignment.MiddleLeft);
		IkUi.Kolon(_gEk,"brut","Brüt Tutar",16,DataGridViewContentAlignment.MiddleRight);
		IkUi.Kolon(_gEk,"net","Net Tutar",16,DataGridViewContentAlignment.MiddleRight);
		IkUi.Kolon(_gEk,"kaynak","Kaynak",14,DataGridViewContentAlignment.MiddleLeft);
		// Only gün/saat in the overtime grid and brüt/net in the extra-earnings grid become
		// editable; Duzenlenebilir makes every other column read-only.
		Duzenlenebilir(_gMesai,"gun","saat"); Duzenlenebilir(_gEk,"brut","net");
		bol.Panel1.Controls.Add(_gMesai); bol.Panel2.Controls.Add(_gEk);
		bol.Panel1.Controls.Add(Baslik("MESAİ KAZANÇLARI — gün / saat değiştirilip Yeniden Hesapla"));
		bol.Panel2.Controls.Add(Baslik("EK KAZANÇLAR — brüt ya da net tutar girilir"));
		tp.Controls.Add(bol);
		bool ilk=true;
		// The splitter is set once, on the first resize that gives a real width: a 1200-pixel
		// split gets a distance of 696 (58%).
		bol.SizeChanged+=(_,_)=>{ if(ilk&&bol.Width>100){ ilk=false; bol.SplitterDistance=bol.Width*58/100; } };
		return tp;
	}
	TabPage VergiSekmesi() {
		var tp=IkUi.Sekme("Kesinti ve Vergiler");
		for(int i=0;i<3;i++) _vergi.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,33.3f));
		// VergiDoldur fills this 3×2 layout by (column, row): five fixed cards plus the bracket
		// card at (2,1).
		_vergi.RowCount=2; _vergi.RowStyles.Add(new RowStyle(SizeType.AutoSize)); _vergi.RowStyles.Add(new RowStyle(SizeType.AutoSize));
		tp.Controls.Add(_vergi);
		return tp;
	}
	TabPage KesintiSekmesi() {
		var tp=IkUi.Sekme("Ek Kesintiler");
		var bol=new SplitContainer{Dock=DockStyle.Fill,BackColor=UiTema.Cizgi,SplitterWidth=4};
		bol.Panel1.BackColor=bol.Panel2.BackColor=UiTema.Panel;
		IkUi.Kolon(_gKesinti,"tip","Tür",14,DataGridViewContentAlignment.MiddleLeft);
		IkUi.Kolon(_gKesinti,"ad","Açıklama",50,DataGridViewContentAlignment.MiddleLeft);
		IkUi.Kolon(_gKesinti,"tutar","Tutar",16,DataGridViewContentAlignment.MiddleRight);
		IkUi.Kolon(_gKesTanim,"ad","Kesinti Tanımı",40,DataGridViewContentAlignment.MiddleLeft);
		IkUi.Kolon(_gKesTanim,"tutar","Tutar",18,DataGridViewContentAlignment.MiddleRight);
		IkUi.Kolon(_gKesTanim,"sekil","Brüt / Net",14,DataGridViewContentAlignment.MiddleLeft);
		Duzenlenebilir(_gKesTanim,"tutar");
		bol.Panel1.Controls.Add(_gKesinti);
		bol.Panel1.Controls.Add(Baslik("BU BORDRODAKİ KESİNTİLER (avans, icra / nafaka, BES, net kesintiler)"));
		bol.Panel2.Controls.Add(_gKesTanim);
		bol.Panel2.Controls.Add(Baslik("KESİNTİ GİRİŞİ — tanımlı kesinti kalemlerine tutar yazın"));
		_kumulatif.ForeColor=UiTema.Metin; _kumulatif.BackColor=UiTema.Zebra;
		bol.Panel2.Controls.Add(_kumulatif);
		tp.Controls.Add(bol);
		bool ilk=true;
		// Same one-time splitter set-up as the earnings tab, split evenly.
		bol.SizeChanged+=(_,_)=>{ if(ilk&&bol.Width>100){ ilk=false; bol.SplitterDistance=bol.Width/2; } };
		return tp;
	}
	TabPage TesvikSekmesi() {
		var tp=IkUi.Sekme("Teşvik");
		_tesvik.ForeColor=UiTema.Metin; _tesvik.BackColor=UiTema.Panel;
		tp.Controls.Add(_tesvik);
		return tp;
	}
	static Label Baslik(string s) => new(){Text=s,Dock=DockStyle.Top,Height=26,ForeColor=UiTema.Vurgu,BackColor=UiTema.Panel,
		Font=new Font("Segoe UI",9,FontStyle.Bold),TextAlign=ContentAlignment.MiddleLeft,Padding=new Padding(4,0,0,0)};
	/// <summary>
	/// For a read-only form this returns before anything is wired, so no edit or validation
	/// handlers exist and the grid is not registered for HucreBoya.
	/// </summary>
	void Duzenlenebilir(DataGridView g, params string[] kolonlar) {
		if(!_yazilabilir) return;
		g.ReadOnly=false;
		foreach(DataGridViewColumn k in g.Columns) k.ReadOnly=!kolonlar.Contains(k.Name);
		_duzenKolon[g]=kolonlar;
		g.EditMode=DataGridViewEditMode.EditOnKeystrokeOrF2;
		// DÜZENLEME KUTUSU hücreyle AYNI tema renginde
		g.EditingControlShowing+=(_,e)=>{
			e.CellStyle.BackColor=DuzenZemin; e.CellStyle.ForeColor=DuzenMetin;
			e.Control.BackColor=DuzenZemin; e.Control.ForeColor=DuzenMetin;
			if(e.Control is TextBox tb){ tb.BorderStyle=BorderStyle.None; tb.TextAlign=HorizontalAlignment.Right; }
		};
		// Rows added while filling are ignored through _yukleniyor; a real edit records the row
		// and shows the recalculation reminder.
		g.CellValueChanged+=(_,e)=>{ if(!_yukleniyor&&e.RowIndex>=0){ _degisen.Add((g,e.RowIndex)); _uyari.Text="Değişiklikler kaydedilmedi — Yeniden Hesapla (F5)."; } };
		// Only listed columns are checked. An empty cell passes, and a value with no comma has its
		// dots turned into commas before parsing with IkUi.Tr ("12.5" is tried as "12,5"). A
		// failed parse cancels validation and keeps the user in the cell.
		g.CellValidating+=(_,e)=>{
			if(e.RowIndex<0||!kolonlar.Contains(g.Columns[e.ColumnIndex].Name)) return;
			var s=Convert.ToString(e.FormattedValue)?.Trim()??"";
			if(s.Length>0&&!decimal.TryParse(s.Contains(',')?s:s.Replace('.',','),System.Globalization.NumberStyles.Number,IkUi.Tr,out decimal _)) e.Cancel=true;
		};
	}
	/// <summary>
	/// Runs after each grid is filled, because it reads the manual-override ForeColor set on the
	/// rows. Read-only rows (UCRET, TOPLAM) and read-only cells (the unused gün or saat cell) are
	/// skipped.
	/// </summary>
	void HucreBoya(DataGridView g) {
		if(!_duzenKolon.TryGetValue(g,out var kolonlar)) return;
		foreach(DataGridViewRow satir in g.Rows){
			bool elle=satir.DefaultCellStyle.ForeColor==ElleRenk;
			foreach(var kol in kolonlar){
				var c=satir.Cells[kol]; if(satir.ReadOnly||c.ReadOnly) continue;
				c.Style.BackColor=DuzenZemin; c.Style.ForeColor=elle?ElleRenk:DuzenMetin;
				c.Style.SelectionBackColor=DuzenSecili;
				c.Style.SelectionForeColor=elle?ElleRenk:DuzenMetin;
			}
		}
	}
	void Doldur() {
		// The flag is cleared in finally, so a failing service call cannot leave later edits
		// unrecorded.
		_yukleniyor=true;
		try {
			_kalemler=IK.IkBordroServis.Kalemler(_x.BordroId,_x.PersonelId);
			_elle=IK.IkBordroServis.ElleOku(_x.BordroId,_x.PersonelId);
			// Grid rows are about to be rebuilt, so earlier (grid, row) pairs would point at the
			// wrong rows.
			_degisen.Clear();
			var x=_x;
			_kimlik.Text=$"{x.AdSoyad}   ·   sicil {x.SicilNo}   ·   {x.Departman}   ·   {_donem}   ·   {_isyeri}";
			_bilgi.Text=$"TC {x.Tckn}   ·   belge türü {x.SigortaTuru}   ·   meslek {x.MeslekKodu}   ·   bordro tipi {(x.BordroTipi.Length>0?x.BordroTipi:"Normal")}"
				+(x.UcretBrutNet==1?$"   ·   net ücretin brüt karşılığı {x["BRUTUCRET"]:N2}":"")+(_b.Onayli?"   ·   ONAYLI (salt okunur)":"");
			_uyari.Text=x.Uyari;
			_ucret.Text=IkBtUi.Sayi(x["UCRET"],2);
			IkUi.Sec(_ucretTip,x.UcretTipi); IkUi.Sec(_brutNet,x.UcretBrutNet);
			_sgkGun.Text=x["SGKGUN"].ToString("0.##",IkUi.Tr);
			_eksikGun.Text=x["EKSIKGUN"].ToString("0.##",IkUi.Tr);
			// A code not found in the list selects item 0 ("—"); otherwise array index i maps to
			// combo index i+1, matching the ids added in UstPanel.
			int ei=Array.FindIndex(IK.IkSabit.EksikGunKodlari,k=>k.Kod==x.EksikGunKodu);
			_eksikKod.SelectedIndex=ei>=0?ei+1:0;
			int ki=_kanunlar.FindIndex(k=>k.Kodu==x.KanunKodu);
			_kanun.SelectedIndex=ki>=0?ki+1:0;
			// — SEKME 1: Mesai kazançları (ucret satırı, puantajdan) —
			_gMesai.Rows.Clear();
			foreach(var m in _mesailer){
				// The pattern "Tip is 1 or 2" applies only to Tip, so this takes the first day- or
				// hour-based item whose KaynakId matches the definition.
				var k=_kalemler.FirstOrDefault(c=>c.KaynakId==m.Id&&c.Tip is 1 or 2);
				decimal miktar=k?.Miktar??0;
				int row=_gMesai.Rows.Add(m.Kodu,m.Adi,m.Birim==1?S(miktar):"",m.Birim==0?S(miktar):"",
					k==null?"":k.BirimFiyat.ToString("N2",IkUi.Tr),k==null?"":k.Tutar.ToString("N2",IkUi.Tr),
					$"{(m.SgkTabi?"S":"-")}/{(m.GvTabi?"G":"-")}/{(m.DvTabi?"D":"-")}");
				_gMesai.Rows[row].Tag=m;
				// Birim 1 puts the quantity in the gün column and Birim 0 in the saat column; the
				// other cell is locked, and EllelerTopla reads the same column by the same rule.
				if(m.Birim==1) _gMesai.Rows[row].Cells["saat"].ReadOnly=true; else _gMesai.Rows[row].Cells["gun"].ReadOnly=true;
				if(_elle.Any(e=>e.Tur==1&&e.KaynakId==m.Id)) _gMesai.Rows[row].DefaultCellStyle.ForeColor=ElleRenk;
			}
			var ucret=_kalemler.FirstOrDefault(c=>c.Kodu=="UCRET");
			if(ucret!=null){
				// Inserted at index 0 after the definition rows, so every definition row moves
				// down one; _degisen is still empty at this point, so no stored index is shifted.
				// The row has no Tag, so EllelerTopla ignores it even if it were recorded.
				_gMesai.Rows.Insert(0,"UCRET",ucret.Adi,S(ucret.Miktar),"",ucret.BirimFiyat.ToString("N2",IkUi.Tr),ucret.Tutar.ToString("N2",IkUi.Tr),"S/G/D");
				_gMesai.Rows[0].ReadOnly=true; _gMesai.Rows[0].DefaultCellStyle.Font=new Font("Segoe UI",9.5f,FontStyle.Bold);
			}
			// The gün total adds only Tip 1 items of Birim 1 definitions, and the saat total adds
			// every Tip 2 item. The amount column is TEMELUCRET plus MESAITUTAR from _x, not a sum
			// of the rows shown.
			int toplam=_gMesai.Rows.Add("","TOPLAM",S(_mesailer.Where(m=>m.Birim==1).Sum(m=>_kalemler.Where(c=>c.KaynakId==m.Id&&c.Tip==1).Sum(c=>c.Miktar))),
				S(_kalemler.Where(c=>c.Tip==2).Sum(c=>c.Miktar)),"",(x["TEMELUCRET"]+x["MESAITUTAR"]).ToString("N2",IkUi.Tr),"");
			_gMesai.Rows[toplam].ReadOnly=true;
			_gMesai.Rows[toplam].DefaultCellStyle.Font=new Font("Segoe UI",9.5f,FontStyle.Bold);
			_gMesai.Rows[toplam].DefaultCellStyle.BackColor=UiTema.Zebra;
			HucreBoya(_gMesai);
			// — SEKME 1: Ek kazançlar —
			_gEk.Rows.Clear();
			foreach(var e in _ekler.Where(e=>e.Tur==0)){
				var kalemler=_kalemler.Where(c=>c.Tip==3&&c.KaynakId==e.Id).ToList();
				var elle=_elle.FirstOrDefault(o=>o.Tur==2&&o.KaynakId==e.Id);
				var brut=kalemler.Sum(c=>c.Tutar);
				// The net cell is filled only when a manual override for this definition exists
				// with Net set; otherwise it stays blank.
				var net=elle is{Net:true}?S2(elle.Miktar):(kalemler.Count>0&&kalemler.All(c=>c.Adi.Contains("(net "))?"":"");
				int row=_gEk.Rows.Add(e.Adi+(e.HesapSekli==1?"  (net tanımlı)":""),brut==0?"":S2(brut),net,
					elle!=null?"elle":string.Join(", ",kalemler.Select(c=>c.Adi.Contains('(')?c.Adi[(c.Adi.IndexOf('(')+1)..].TrimEnd(')'):"").Where(s=>s.Length>0).Distinct()));
				_gEk.Rows[row].Tag=e;
				if(elle!=null) _gEk.Rows[row].DefaultCellStyle.ForeColor=ElleRenk;
			}
			HucreBoya(_gEk);
			// — SEKME 3: Kesintiler + kesinti sekmesi bilgileri —
			_gKesinti.Rows.Clear();
			// Lists every item that IK.IkKalemTip.Brut does not classify as gross, plus every Tip
			// 4 item; amounts are shown as absolute values whatever their sign.
			foreach(var k in _kalemler.Where(k=>!IK.IkKalemTip.Brut(k.Tip)||k.Tip==4))
				_gKesinti.Rows.Add(k.TipAdi,k.Adi,Math.Abs(k.Tutar).ToString("N2",IkUi.Tr));
			_gKesTanim.Rows.Clear();
			foreach(var e in _ekler.Where(e=>e.Tur==1)){
				var kalemler=_kalemler.Where(c=>c.Tip is 4 or 5&&c.KaynakId==e.Id).ToList();
				var elle=_elle.FirstOrDefault(o=>o.Tur==2&&o.KaynakId==e.Id);
				// Tip 4 and 5 items of a deduction definition are summed before Math.Abs, so the
				// total keeps its size even when the items are stored as negatives.
				var brut=Math.Abs(kalemler.Sum(c=>c.Tutar));
				int row=_gKesTanim.Rows.Add(e.Adi,brut==0?"":S2(brut),e.HesapSekli==1?"Net":"Brüt");
				_gKesTanim.Rows[row].Tag=e;
				if(elle!=null) _gKesTanim.Rows[row].DefaultCellStyle.ForeColor=ElleRenk;
			}
			HucreBoya(_gKesTanim);
			// The fixed field width of 16 lines the amounts up in the monospaced label.
			_kumulatif.Text=
				$"Kümülatif GV matrahı (bu ay dahil) : {x["KUMGVMATRAH"],16:N2}\n"+
				$"Asgari ücret kümülatif matrahı     : {x["ASGARIGVMATRAH"],16:N2}  (bu ay)\n"+
				$"SGK devirden kullanılan            : {x["SGKDEVIRKULLANILAN"],16:N2}\n"+
				$"Bu ay doğan SGK devri (tavan üstü) : {x["SGKDEVIR0"],16:N2}   sonraki aya devir: {x["SGKDEVIR1"]:N2}";
			// — SEKME 2: Vergiler + gelir vergisi dilim dağılımı —
			VergiDoldur();
			var kanun=_kanunlar.FirstOrDefault(k=>k.Kodu==x.KanunKodu);
			// — SEKME: Teşvik —
			_tesvik.Text = kanun==null
				? "Bu bordroda teşvik uygulanmadı.\n\nTeşvik için üstteki \"Teşvik Kanunu\" alanından kanun seçip Yeniden Hesapla; kalıcı olması için sicil kartı → Bildirge / SGK sekmesinde \"Teşvik uygula\" + kanun kodu."
				: $"Kanun               : {kanun}\n"+
				  $"İndirim türü        : {IK.IkTanimServis.IndirimTurleri.FirstOrDefault(t=>t.Id==kanun.IndirimTuru).Adi}\n"+
				  $"Oran / puan         : {kanun.Oran:0.##}\n"+
				  $"SGK işveren payı    : {x["SGKISVEREN"],14:N2}\n"+
				  $"İşsizlik işveren    : {x["ISSIZLIKISVEREN"],14:N2}\n"+
				  $"TEŞVİK İNDİRİMİ     : {x["TESVIK"],14:N2}\n"+
				  (x["GVINDIRIM"]!=0?$"GV teşvik indirimi  : {x["GVINDIRIM"],14:N2}\n":"")+
				  $"\n"+kanun.Aciklama;
			// — Alt bar toplamları —
			var kesintiToplam=x["SGKISCI"]+x["ISSIZLIKISCI"]+x["GV"]+x["DV"]+x["KESINTITOPLAM"];
			_tKazanc.Text=S2(x["TOPLAMBRUT"]); _tKesinti.Text=S2(kesintiToplam);
			_tNet.Text=S2(x["NET"]); _tOdeme.Text=S2(x["ELEGECEN"]);
		} finally { _yukleniyor=false; }
	}
	/// <summary>
	/// S blanks a zero so empty grid cells stay empty; S2 always prints N2, zero included.
	/// </summary>
	static string S(decimal d) => d==0?"":d.ToString("0.##",IkUi.Tr);
	static string S2(decimal d) => d.ToString("N2",IkUi.Tr);
	/// <summary>
	/// Rebuilt on every Doldur: layout is suspended, the old cards are removed, and the cards are
	/// recreated from the current _x.
	/// </summary>
	void VergiDoldur() {
		_vergi.SuspendLayout();
		UiTema.KontrolleriTemizle(_vergi.Controls);
		var x=_x;
		_vergi.Controls.Add(Kart("SGK İŞÇİ KESİNTİLERİ",
			("Toplam SGK Matrahı",x["SGKMATRAH"],false),("SGK İşçi Payı",x["SGKISCI"],false),
			("İşsizlik İşçi Payı",x["ISSIZLIKISCI"],false),("Damga Vergisi Matrahı",x["DVMATRAH"],false),
			("Hesaplanan DV",x["DVHESAPLANAN"],false),("DV İstisnası",x["DVISTISNA"],false),
			("Damga Vergisi",x["DV"],true)),0,0);
		_vergi.Controls.Add(Kart("SGK İŞVEREN KESİNTİLERİ",
			("Toplam SGK Matrahı",x["SGKMATRAH"],false),("SGK İşveren Payı",x["SGKISVEREN"],false),
			("İşsizlik İşveren Payı",x["ISSIZLIKISVEREN"],false),("Teşvik İndirimi",x["TESVIK"],false),
			("Asgari Ücret Desteği (bilgi)",x["ASGARIDESTEK"],false),("İşveren Maliyeti",x["MALIYET"],true)),1,0);
		_vergi.Controls.Add(Kart("GELİR VERGİSİ",
			("GV Matrahı",x["GVMATRAH"],false),("Kümülatif GV Matrahı",x["KUMGVMATRAH"],false),
			("Engelli İndirimi",x["ENGELLIINDIRIM"],false),("Hesaplanan GV",x["GVHESAPLANAN"],false),
			("Asgari Ücret GV İstisnası",x["GVISTISNA"],false),("GV Teşvik İndirimi",x["GVINDIRIM"],false),
			("Gelir Vergisi",x["GV"],true)),2,0);
		_vergi.Controls.Add(Kart("ÖDEME",
			("Toplam Brüt",x["TOPLAMBRUT"],false),("SGK + İşsizlik İşçi",x["SGKISCI"]+x["ISSIZLIKISCI"],false),
			("Gelir + Damga Vergisi",x["GV"]+x["DV"],false),("Net Ücret",x["NET"],true),
			("Avans",x["AVANS"],false),("İcra / Nafaka",x["ICRA"],false),("BES",x["BES"],false),
			("Kesintiler Toplamı",x["KESINTITOPLAM"],false),("Ele Geçen",x["ELEGECEN"],true)),0,1);
		_vergi.Controls.Add(Kart("ÖZET",
			("Çalışma Günü (SGK)",x["SGKGUN"],false),("Eksik Gün",x["EKSIKGUN"],false),
			("Temel Ücret",x["TEMELUCRET"],false),("Mesai Tutarı",x["MESAITUTAR"],false),
			("Ek Ödemeler",x["EKODEME"],false),("Toplam Kazanç",x["TOPLAMBRUT"],true)),1,1);
		// GV dilim dağılımı
		var par=IK.IkTanimServis.Parametre(new DateTime(_b.Yil,_b.Ay,1));
		if(par!=null){
			// The earlier months' base is the cumulative base minus this month: KUMGVMATRAH 150000
			// and GVMATRAH 30000 give 120000 carried in.
			var onceki=x["KUMGVMATRAH"]-x["GVMATRAH"];
			var dag=IK.IkBordroMotor.DilimDagilimi(par,onceki,x["GVMATRAH"]);
			var satirlar=new List<(string ad,string bu,string tarife,bool toplam)>{
				("Dilim","Matrah","Vergi",true),
				("Devreden (önceki aylar)",S2(onceki),"",false),
				("Bu ay",S2(x["GVMATRAH"]),"",false)};
			foreach(var(oran,alt,ust,mt,gv) in dag)
				satirlar.Add(($"%{oran:0.##}  ({alt/1000:0.#}K – {(ust==decimal.MaxValue?"üzeri":(ust/1000).ToString("0.#",IkUi.Tr)+"K")})",S2(mt),S2(gv),false));
			// The total is the sum of the fifth element of each bracket, that is, the tax shown in
			// the third column.
			satirlar.Add(("Hesaplanan GV","",S2(dag.Sum(d=>d.Item5)),true));
			_vergi.Controls.Add(Kart3("VERGİ DİLİMLERİ — bu ay",satirlar.ToArray()),2,1);
		}
		_vergi.ResumeLayout();
	}
	/// <summary>
	/// Starts from copies of the loaded overrides. When sicildenOku is set it drops Tur 3 to 6, the
	/// kinds set from the top panel, and returns before the top panel is compared, so those values
	/// come back from the card. Koy removes any entry with the same Tur and KaynakId before adding,
	/// so each key appears only once.
	/// </summary>
	List<IK.IkBordroElle> EllelerTopla(bool sicildenOku) {
		var liste=_elle.Select(e=>new IK.IkBordroElle{PersonelId=e.PersonelId,Tur=e.Tur,KaynakId=e.KaynakId,Miktar=e.Miktar,Net=e.Net,Kod=e.Kod}).ToList();
		if(sicildenOku) liste.RemoveAll(e=>e.Tur is >=3 and <=6);
		void Koy(int tur, int kaynak, decimal miktar, bool net, string kod) {
			liste.RemoveAll(e=>e.Tur==tur&&e.KaynakId==kaynak);
			liste.Add(new IK.IkBordroElle{PersonelId=_x.PersonelId,Tur=tur,KaynakId=kaynak,Miktar=miktar,Net=net,Kod=kod});
		}
		// Mesai / ek kazanç / kesinti düzenlenmişse o satırın değeri
		foreach(var (g,satir) in _degisen) {
			var row=g.Rows[satir];
			// Overtime rows become Tur 1 keyed by the definition Id, read from gün for Birim 1 and
			// from saat otherwise. An emptied cell reads as 0, so a zero override is stored rather
			// than the entry being removed.
			if(g==_gMesai&&row.Tag is IK.IkMesaiTanim m){ Koy(1,m.Id,HucreSayi(m.Birim==1?row.Cells["gun"]:row.Cells["saat"]),false,""); continue; }
			if(g==_gEk&&row.Tag is IK.IkEkOdemeTanim e){
				var net=HucreSayi(row.Cells["net"]); var brut=HucreSayi(row.Cells["brut"]);
				// A non-zero net amount wins and is stored with Net set; otherwise the gross cell
				// is stored, zero included.
				if(net!=0) Koy(2,e.Id,net,true,""); else Koy(2,e.Id,brut,false,"");
				continue;
			}
			// Deduction definitions share Tur 2 with extra earnings, keyed by the definition Id,
			// and are always stored as non-net.
			if(g==_gKesTanim&&row.Tag is IK.IkEkOdemeTanim k){ Koy(2,k.Id,HucreSayi(row.Cells["tutar"]),false,""); continue; }
		}
		if(sicildenOku) return liste;
		var ucret=IkBtUi.Oku(_ucret);
		// The wage override is written only for a positive amount that differs from _x in amount,
		// wage type or gross/net choice. KaynakId carries the wage type id, and Net is set when
		// the gross/net combo id is 1.
		if(ucret>0&&(ucret!=_x["UCRET"]||IkUi.Id(_ucretTip)!=_x.UcretTipi||IkUi.Id(_brutNet)!=_x.UcretBrutNet))
			Koy(6,IkUi.Id(_ucretTip),ucret,IkUi.Id(_brutNet)==1,"");
		var sgk=IkBtUi.Oku(_sgkGun);
		if(sgk!=_x["SGKGUN"]) Koy(3,0,sgk,false,"");
		var eksik=IkBtUi.Oku(_eksikGun);
		var kodlar=IK.IkSabit.EksikGunKodlari;
		int ei=IkUi.Id(_eksikKod);
		// Converts the combo id back to a code; id 0 or an out-of-range id gives an empty code.
		var kod=ei>0&&ei<=kodlar.Length?kodlar[ei-1].Kod:"";
		// One Tur 4 entry carries both the missing-day count and its reason code, so a change in
		// either rewrites both.
		if(eksik!=_x["EKSIKGUN"]||kod!=_x.EksikGunKodu) Koy(4,0,eksik,false,kod);
		var ki=IkUi.Id(_kanun);
		var kanun=ki>0&&ki<=_kanunlar.Count?_kanunlar[ki-1].Kodu:"";
		// The law is stored only as Kod with a zero amount. Choosing "no incentive" when _x had a
		// law code stores an empty code.
		if(kanun!=_x.KanunKodu) Koy(5,0,0,false,kanun);
		return liste;
	}
	void YenidenHesapla() {
		try {
			// EndEdit commits a cell still being edited so that its CellValueChanged records the
			// row before EllelerTopla reads _degisen.
			_gMesai.EndEdit(); _gEk.EndEdit(); _gKesTanim.EndEdit();
			var sonuc=Mesaj.UcSecenek(this,
				"Ücret, SGK günü, eksik gün ve teşvik kanunu SİCİL KARTI + PUANTAJDAN yeniden okunsun mu?\n\n"+
				"- Sicil kartından oku: üstteki alanlar karttan / puantajdan gelir (üst alanlardaki elle değerler silinir).\n"+
				"- Ekrandaki değerlerle: üstteki alanlar yazdığınız gibi kalır.\n\n"+
				"Mesai ve ek kazanç / kesinti girişleri her iki seçimde de korunur.",
				"Sicil kartından oku","Ekrandaki değerlerle","Vazgeç","CyvoDor");
			// Yes reloads the top-panel values from the card, No keeps the screen values, and
			// Cancel saves nothing.
			if(sonuc==DialogResult.Cancel) return;
			Cursor=Cursors.WaitCursor;
			// Overrides are saved before the recalculation so that the service calculates with
			// them.
			IK.IkBordroServis.ElleKaydet(_x.BordroId,_x.PersonelId,EllelerTopla(sonuc==DialogResult.Yes));
			var uyari=IK.IkBordroServis.KisiYenidenHesapla(_b,_x.PersonelId);
			_x=IK.IkBordroServis.Satirlar(_x.BordroId).FirstOrDefault(s=>s.PersonelId==_x.PersonelId)??_x;
			// Doldur clears _degisen and sets _uyari from the new row, so the recalculation
			// warnings are written after it. "Puantaj kilitli" messages are filtered out and
			// duplicates removed.
			Doldur();
			_hesaplandi=true;
			_uyari.Text = uyari.Count>0 ? string.Join(" · ",uyari.Where(u=>!u.StartsWith("Puantaj kilitli")).Distinct()) : "Yeniden hesaplandı.";
		} catch(Exception e){ Mesaj.Goster(this,e.Message,"CyvoDor",MessageBoxButtons.OK,MessageBoxIcon.Warning); } finally { Cursor=Cursors.Default; }
	}
	void Sifirla() {
		if(!Mesaj.Onay(this,"Bu personelin bordro üstünde elle girdiği tüm değerler silinip puantaj / parametre değerleriyle yeniden hesaplansın mı?","CyvoDor")) return;
		try {
			// An empty list removes every manual override this person had in this payroll before
			// recalculating.
			IK.IkBordroServis.ElleKaydet(_x.BordroId,_x.PersonelId,Array.Empty<IK.IkBordroElle>());
			IK.IkBordroServis.KisiYenidenHesapla(_b,_x.PersonelId);
			_x=IK.IkBordroServis.Satirlar(_x.BordroId).FirstOrDefault(s=>s.PersonelId==_x.PersonelId)??_x;
			Doldur(); _hesaplandi=true;
		} catch(Exception e){ Mesaj.Goster(this,e.Message,"CyvoDor",MessageBoxButtons.OK,MessageBoxIcon.Warning); }
	}
	protected override void OnFormClosing(FormClosingEventArgs e) {
		// The prompt appears only for a writable form with recorded edits; declining cancels the
		// close. Escape and the close button both pass through here.
		if(_degisen.Count>0&&_yazilabilir&&!Mesaj.Onay(this,"Hesaplanmamış değişiklikler var. Kaydetmeden kapatılsın mı?","CyvoDor")){ e.Cancel=true; return; }
		// OK is returned when any recalculation or reset ran, even if the user later made edits
		// that were not recalculated.
		if(_hesaplandi) DialogResult=DialogResult.OK;
		base.OnFormClosing(e);
	}
	/// <summary>
	/// Uses the same dot-to-comma rule as cell validation: with no comma, "12.5" becomes "12,5",
	/// and "1.250" also becomes "1,250". An empty or unparsable cell returns 0.
	/// </summary>
	internal static decimal HucreSayi(DataGridViewCell c) { var s=Convert.ToString(c.Value)?.Trim()??""; if(s.Length==0) return 0; if(!s.Contains(',')) s=s.Replace('.',','); return decimal.TryParse(s,System.Globalization.NumberStyles.Number,IkUi.Tr,out var d)?d:0; }
}
}
