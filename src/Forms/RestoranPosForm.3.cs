/*
 * Builds the restaurant order screen. A left column of action buttons sits beside a basket area
 * (header, optional person bar, barcode box, basket grid, totals-and-actions bar), and a split
 * container puts that basket area next to the product panel from SagMenuPaneliKur.
 * SiparisPaneliKur is the entry point and calls the other builders. These builders style and place
 * form fields such as _sepetGrid, _barkodKutusu, _toplamLbl and _kisiBar, which the rest of the
 * class fills. Buttons only forward clicks to handlers on the same form. The person buttons share
 * _aktifKisiNo, and the split ratio is applied once the form is shown and stored again after a
 * drag.
 */
using ElmeMex.Masaustu.Data;
using ElmeMex.Masaustu.Models;

namespace ElmeMex.Masaustu.Forms;

public sealed partial class RestoranPosForm : Form
{
  // ---------------------------------------------------------------
  // PANELLER VE ÇİZİM
  // ---------------------------------------------------------------
  /// <summary>Sipariş paneli: solda dikey işlem butonları, yanında sepet (başlık / kişi çubuğu / barkod / ızgara / alt bar) ve ürün paneli.</summary>
  private Panel SiparisPaneliKur()
  {
    // Local factory so every left-column button fills its table cell with the same margin, radius
    // 8 and bold 9pt font; renkAlt is null only for the grey product buttons.
    PosButton Menu(string metin, Color renk, Color? renkAlt) => new()
    {
      Text = metin,
      Dock = DockStyle.Fill,
      Margin = new Padding(4),
      Yaricap = 8,
      Renk = renk,
      RenkAlt = renkAlt,
      Font = new Font("Segoe UI", 9f, FontStyle.Bold)
    };

    // 1 kolon, 12 sabit yükseklikte satır (Satır Sil, İade, İkram, Zayi, Fiyat, İndirim, Beklet, Bekleyenleri Gönder,
    // Adisyon Not, İlave/Not, Kilitle, Garson Değiştir) + 1 esnek satır.
    TableLayoutPanel sol = new()
    {
      Dock = DockStyle.Left,
      Width = 150,
      BackColor = UiTema.Panel,
      ColumnCount = 1,
      RowCount = 13,
      Padding = new Padding(6)
    };
    // Twelve 50px rows hold the twelve placed buttons; the final percent row takes the leftover
    // height so the buttons stay packed at the top.
    for (int i = 0; i < 12; i++)
    {
      sol.RowStyles.Add(new RowStyle(SizeType.Absolute, 50f));
    }
    sol.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));

    // öncelikli (her zaman) işlevler
    PosButton satirSilBtn = Menu("Satır\nSil", UiTema.Tehlike, UiTema.TehlikeKoyu);
    satirSilBtn.Click += (_, _) => SatirSilTikla();

    // İade/İkram/Zayi: imleç bir satırdaysa o satırı işler, değilse toplu modu açar.
    _iadeBtn = Menu("İade", Color.FromArgb(249, 115, 22), Color.FromArgb(194, 65, 12));
    // When the grid has a current row whose Tag is an int, that value is passed as the row to act
    // on; with no current row, or a Tag of another type, the bulk iade mode is toggled instead.
    _iadeBtn.Click += (_, _) => { if (_sepetGrid.CurrentRow?.Tag is int r) SatirIadeTikla(r); else IadeModuDegistir(); };

    _ikramBtn = Menu("İkram", Color.FromArgb(139, 92, 246), Color.FromArgb(109, 40, 217));
    // Same row-or-mode rule as İade; false tells the shared handler this is İkram.
    _ikramBtn.Click += (_, _) => { if (_sepetGrid.CurrentRow?.Tag is int r) SatirZayiIkramTikla(r, false); else IkramModuDegistir(); };

    _zayiBtn = Menu("Zayi", Color.FromArgb(101, 163, 13), Color.FromArgb(63, 98, 18));
    // Passes true to the same handler used by İkram, marking the row as Zayi.
    _zayiBtn.Click += (_, _) => { if (_sepetGrid.CurrentRow?.Tag is int r) SatirZayiIkramTikla(r, true); else ZayiModuDegistir(); };

    PosButton fiyatBtn = Menu("Fiyat", Color.FromArgb(8, 145, 178), Color.FromArgb(14, 116, 144));
    fiyatBtn.Click += (_, _) => FiyatTikla();

    PosButton indirimBtn = Menu("İndirim", Color.FromArgb(190, 24, 93), Color.FromArgb(157, 23, 77));
    indirimBtn.Click += (_, _) => IndirimTikla();

    PosButton bekletBtn = Menu("Beklet", Color.FromArgb(217, 119, 6), Color.FromArgb(146, 64, 14));
    bekletBtn.Click += (_, _) => BekletTikla();

    PosButton bekGonderBtn = Menu("Bekleyenleri\nGönder", Color.FromArgb(13, 148, 136), Color.FromArgb(15, 118, 110));
    bekGonderBtn.Click += (_, _) => BekleyenleriGonderTikla();

    PosButton notBtn = Menu("Adisyon\nNot", Color.FromArgb(71, 85, 105), Color.FromArgb(51, 65, 85));
    notBtn.Click += (_, _) => AdisyonNotTikla();

    PosButton ilaveBtn = Menu("İlave /\nNot", Color.FromArgb(202, 138, 4), Color.FromArgb(133, 77, 14));
    ilaveBtn.Click += (_, _) => IlaveNotTikla();

    PosButton kilitleBtn = Menu("Kilitle", Color.FromArgb(51, 65, 85), Color.FromArgb(30, 41, 59));
    kilitleBtn.Click += (_, _) => Kilitle(false);

    PosButton garsonBtn = Menu("Garson\nDeğiştir", UiTema.Mor, UiTema.Koyult(UiTema.Mor, 30));
    garsonBtn.Click += (_, _) => GarsonDegistir();

    // Both product buttons start hidden and use the grey colour with UstMetin text colour; their
    // clicks toggle product price and product image modes.
    _urunFiyatBtn = Menu("Ürün\nFiyat", UiTema.GriButon, null);
    _urunFiyatBtn.UstMetin = UiTema.GriButonMetin;
    _urunFiyatBtn.Visible = false;
    _urunFiyatBtn.Click += (_, _) => UrunFiyatModuDegistir();

    _urunResimBtn = Menu("Ürün\nResim", UiTema.GriButon, null);
    _urunResimBtn.UstMetin = UiTema.GriButonMetin;
    _urunResimBtn.Visible = false;
    _urunResimBtn.Click += (_, _) => UrunResimModuDegistir();

    // sıra yukarıdan aşağıya, tek kolon.
    sol.Controls.Add(satirSilBtn, 0, 0);
    sol.Controls.Add(_iadeBtn, 0, 1);
    sol.Controls.Add(_ikramBtn, 0, 2);
    sol.Controls.Add(_zayiBtn, 0, 3);
    sol.Controls.Add(fiyatBtn, 0, 4);
    sol.Controls.Add(indirimBtn, 0, 5);
    sol.Controls.Add(bekletBtn, 0, 6);
    sol.Controls.Add(bekGonderBtn, 0, 7);
    sol.Controls.Add(notBtn, 0, 8);
    sol.Controls.Add(ilaveBtn, 0, 9);
    sol.Controls.Add(kilitleBtn, 0, 10);
    sol.Controls.Add(garsonBtn, 0, 11);

    Panel ustSol = new()
    {
      Dock = DockStyle.Top,
      Height = 34,
      BackColor = UiTema.Panel
    };
    // The header label is a form field; here it is only styled and docked into the 34px header
    // strip.
    _ustBilgiLbl.Dock = DockStyle.Fill;
    _ustBilgiLbl.TextAlign = ContentAlignment.MiddleLeft;
    _ustBilgiLbl.Padding = new Padding(10, 0, 0, 0);
    _ustBilgiLbl.Font = new Font("Segoe UI", 9.5f, FontStyle.Bold);
    _ustBilgiLbl.ForeColor = UiTema.Metin;
    ustSol.Controls.Add(_ustBilgiLbl);
    Panel kisiBarPanel = KisiBarKur();
    Panel barkodPanel = new()
    {
      BackColor = UiTema.Arkaplan,
      Padding = new Padding(4, 3, 4, 3)
    };
    _barkodKutusu.Dock = DockStyle.Fill;
    _barkodKutusu.Font = new Font("Segoe UI", 13f);
    _barkodKutusu.BorderStyle = BorderStyle.FixedSingle;
    _barkodKutusu.BackColor = UiTema.Panel;
    // Enter starts BarkodOkut; SuppressKeyPress keeps the Enter key from also reaching the text
    // box itself.
    _barkodKutusu.KeyDown += (_, e) =>
    {
      if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; e.Handled = true; BarkodOkut(); }
    };
    barkodPanel.Controls.Add(_barkodKutusu);

    // Must run before _sepetGrid is added to row 3 below, so the grid already has its columns and
    // click handlers.
    SepetGridKur();
    Panel altBar = SiparisAltBarKur();

    TableLayoutPanel ic = new()
    {
      Dock = DockStyle.Fill,
      ColumnCount = 1,
      RowCount = 5
    };
    ic.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
    ic.RowStyles.Add(new RowStyle(SizeType.Absolute, 34f));   // başlık (ustSol)
    // Kişi çubuğu parametreyle açılır (varsayılan kapalı).
    bool kisiBarAcik = ParamServis.Bool("Adisyon Kişi Seçimi Gözüksün", false);
    kisiBarPanel.Visible = kisiBarAcik;
    // With the bar closed its row is 0px and the panel hidden; fixed rows then total 34+38+168 =
    // 240px instead of 292px, and the grid gets the rest.
    ic.RowStyles.Add(new RowStyle(SizeType.Absolute, kisiBarAcik ? 52f : 0f)); // kişi çubuğu
    ic.RowStyles.Add(new RowStyle(SizeType.Absolute, 38f)); // barkod/arama kutusu
    ic.RowStyles.Add(new RowStyle(SizeType.Percent, 100f)); // ızgara (esnek)
    // 168px matches the height set in SiparisAltBarKur.
    ic.RowStyles.Add(new RowStyle(SizeType.Absolute, 168f)); // alt bar (4 buton + toplam)

    // Her kontrol kendi hücresini doldursun.
    ustSol.Dock = DockStyle.Fill;
    kisiBarPanel.Dock = DockStyle.Fill;
    barkodPanel.Dock = DockStyle.Fill;
    altBar.Dock = DockStyle.Fill;
    barkodPanel.Margin = new Padding(0);

    ic.Controls.Add(ustSol, 0, 0);
    ic.Controls.Add(kisiBarPanel, 0, 1);
    ic.Controls.Add(barkodPanel, 0, 2);
    ic.Controls.Add(_sepetGrid, 0, 3);
    ic.Controls.Add(altBar, 0, 4);

    Panel sag = SagMenuPaneliKur();

    // WinForms docks controls in reverse order of addition, so the Left column added last claims
    // its 150px first and the Fill split takes what remains.
    _siparisPanel.Controls.Add(GovdeSplit(ic, sag));
    _siparisPanel.Controls.Add(sol);
    return _siparisPanel;
  }

  /// <summary>Sepet paneli solda, ürün paneli sağda; aralarında kullanıcının sürükleyebildiği ayırıcı.</summary>
  private Control GovdeSplit(Control sepetPanel, Control urunPanel)
  {
    // Vertical orientation places the two panels side by side: basket in Panel1, products in
    // Panel2.
    SplitContainer split = new()
    {
      Dock = DockStyle.Fill,
      Orientation = Orientation.Vertical,
      SplitterWidth = 6,
      BackColor = UiTema.Cizgi
    };
    split.Panel1.BackColor = UiTema.Arkaplan;
    split.Panel2.BackColor = UiTema.Panel;
    sepetPanel.Dock = DockStyle.Fill;
    urunPanel.Dock = DockStyle.Fill;
    split.Panel1.Controls.Add(sepetPanel);
    split.Panel2.Controls.Add(urunPanel);
    // Flags shared by the closures below; kullaniciTasiyor is true from SplitterMoving until
    // SplitterMoved.
    bool uygulandi = false, kullaniciTasiyor = false, gosterildi = false;
    // Subscribes to the form's Shown event, so UrunSetiUygula runs after the form is first
    // displayed rather than while controls are still being built.
    Shown += (_, _) =>
    {
      UrunSetiUygula();
      uygulandi = true;
      gosterildi = true;
    };
    // While the user is dragging, resizes do not re-apply the stored ratios, which would fight the
    // drag.
    split.SizeChanged += (_, _) => { if (!kullaniciTasiyor) OranlariAktar(split); };
    split.SplitterMoving += (_, _) => kullaniciTasiyor = true;
    split.SplitterMoved += (_, _) =>
    {
      // Hands the new splitter distance together with the container width to UrunSeti, then clears
      // the drag flag so later resizes apply ratios again.
      UrunSeti.OranYatayTanimi(split.SplitterDistance, split.Width);
      kullaniciTasiyor = false;
    };
    return split;
  }

  /// <summary>Kişi seçim çubuğu: 1..10 kişi butonu + seçili kişi göstergesi.</summary>
  private Panel KisiBarKur()
  {
    // 52px matches the person-bar row height used when the parameter is on.
    Panel kutu = new()
    {
      Dock = DockStyle.Top,
      Height = 52,
      BackColor = UiTema.Panel
    };
    FlowLayoutPanel yay = new()
    {
      Dock = DockStyle.Fill,
      WrapContents = false,
      BackColor = UiTema.Panel,
      Padding = new Padding(4)
    };
    _kisiBar.Dock = DockStyle.Left;
    _kisiBar.AutoSize = true;
    _kisiBar.WrapContents = false;
    _kisiBar.FlowDirection = FlowDirection.LeftToRight;
    // Ten person buttons, numbered 1 to 10; each Tag holds its number for KisiBarVurgula.
    for (int kisi = 1; kisi <= 10; kisi++)
    {
      // A for-loop variable is a single variable shared by all closures; without this copy every
      // button would see 11, the value kisi has after the loop.
      int k = kisi; // lambda yakalaması
      PosButton b = new()
      {
        Text = kisi.ToString(),
        Size = new Size(42, 40),
        Margin = new Padding(2, 2, 2, 2),
        Yaricap = 8,
        Renk = Color.FromArgb(71, 85, 105),
        RenkAlt = Color.FromArgb(51, 65, 85),
        Font = new Font("Segoe UI", 11f, FontStyle.Bold),
        Tag = k
      };
      // Clicking the selected person clears the selection, and any other click selects that
      // person: with 3 active, clicking 3 gives null and clicking 5 gives 5.
      b.Click += (_, _) => { _aktifKisiNo = _aktifKisiNo == k ? null : k; KisiBarVurgula(); };
      _kisiBar.Controls.Add(b);
    }
    _kisiGosterge.Dock = DockStyle.Fill;
    _kisiGosterge.TextAlign = ContentAlignment.MiddleLeft;
    _kisiGosterge.ForeColor = UiTema.MetinSoluk;
    _kisiGosterge.Font = new Font("Segoe UI", 9f, FontStyle.Bold);
    _kisiGosterge.Padding = new Padding(10, 0, 0, 0);
    yay.Controls.Add(_kisiBar);
    yay.Controls.Add(_kisiGosterge);
    kutu.Controls.Add(yay);
    return kutu;
  }

  private void KisiBarVurgula()
  {
    // The cast assumes every child of _kisiBar is a PosButton; any other control type would throw
    // InvalidCastException.
    foreach (PosButton b in _kisiBar.Controls)
    {
      // Comparing int with a null int? is false, so no button is highlighted when no person is
      // selected.
      bool secili = b.Tag is int k && k == _aktifKisiNo;
      b.Renk = secili ? UiTema.Vurgu : Color.FromArgb(71, 85, 105);
      b.RenkAlt = secili ? UiTema.VurguKoyu : Color.FromArgb(51, 65, 85);
    }
    // With no selection the indicator text becomes empty.
    _kisiGosterge.Text = _aktifKisiNo is { } n
        ? $"Kişi {n} seçili — eklenen ürünler bu kişiye yazılır"
        : "";
  }

  private void SepetGridKur()
  {
    _sepetGrid.Dock = DockStyle.Fill;
    UiTema.IzgaraStil(_sepetGrid);
    // Column weights are relative (30+7+9+7+13+14 = 80). Wrapping the name, combined with AllCells
    // row sizing, lets long names grow the row.
    _sepetGrid.Columns.Add(new DataGridViewTextBoxColumn
    {
      Name = "adi",
      HeaderText = "Ürün Adı",
      FillWeight = 30,
      DefaultCellStyle = { WrapMode = DataGridViewTriState.True }
    });
    // The minus column shows U+2212, not a hyphen.
    _sepetGrid.Columns.Add(new DataGridViewButtonColumn
    {
      Name = "eksi",
      HeaderText = "",
      FillWeight = 7,
      Text = "−",                   // U+2212 (minus işareti)
      UseColumnTextForButtonValue = true,
      FlatStyle = FlatStyle.Flat,
      DefaultCellStyle = { Alignment = DataGridViewContentAlignment.MiddleCenter }
    });
    _sepetGrid.Columns.Add(new DataGridViewTextBoxColumn
    {
      Name = "adet",
      HeaderText = "Adet",
      FillWeight = 9,
      DefaultCellStyle = { Alignment = DataGridViewContentAlignment.MiddleCenter }
    });
    _sepetGrid.Columns.Add(new DataGridViewButtonColumn
    {
      Name = "arti",
      HeaderText = "",
      FillWeight = 7,
      Text = "+",
      UseColumnTextForButtonValue = true,
      FlatStyle = FlatStyle.Flat,
      DefaultCellStyle = { Alignment = DataGridViewContentAlignment.MiddleCenter }
    });
    _sepetGrid.Columns.Add(new DataGridViewTextBoxColumn
    {
      Name = "fiyat",
      HeaderText = "B.Fiyat",
      FillWeight = 13,
      DefaultCellStyle = { Alignment = DataGridViewContentAlignment.MiddleRight }
    });
    _sepetGrid.Columns.Add(new DataGridViewTextBoxColumn
    {
      Name = "tutar",
      HeaderText = "Tutar",
      FillWeight = 14,
      DefaultCellStyle = { Alignment = DataGridViewContentAlignment.MiddleRight }
    });
    // Rows are at least 40px high even when content is shorter.
    _sepetGrid.RowTemplate.MinimumHeight = 40;
    _sepetGrid.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCells;
    // RowIndex −1 is the header row, so a double-click there does not open the quantity dialog.
    _sepetGrid.CellDoubleClick += (_, e) =>
    {
      if (e.RowIndex >= 0)
      {
        AdetDegistirTikla(e.RowIndex);
      }
    };
    // Clicks are routed by column Name rather than index, so each −/+ cell changes the quantity of
    // its row by one; header clicks are ignored.
    _sepetGrid.CellClick += (_, e) =>
    {
      if (e.RowIndex < 0) return;
      string kolon = _sepetGrid.Columns[e.ColumnIndex].Name;
      if (kolon == "eksi") AdetDegistirDelta(e.RowIndex, -1);
      else if (kolon == "arti") AdetDegistirDelta(e.RowIndex, +1);
    };
  }

  private Panel SiparisAltBarKur()
  {
    // Bottom action buttons use a larger radius (10) and font (10.5pt) than the left column.
    PosButton Buton(string metin, Color renk, Color renkAlt) => new()
    {
      Text = metin,
      Dock = DockStyle.Fill,
      Margin = new Padding(4),
      Yaricap = 10,
      Renk = renk,
      RenkAlt = renkAlt,
      Font = new Font("Segoe UI", 10.5f, FontStyle.Bold)
    };

    // Üstte toplamlar, altta eylem düğmeleri.
    TableLayoutPanel butonlar = new()
    {
      Dock = DockStyle.Bottom,
      Height = 168,
      BackColor = UiTema.Panel,
      ColumnCount = 4,
      RowCount = 2,
      Padding = new Padding(8)
    };
    for (int i = 0; i < 4; i++)
    {
      butonlar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25f));
    }
    butonlar.RowStyles.Add(new RowStyle(SizeType.Absolute, 70f));  // toplamlar
    butonlar.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));  // butonlar

    Panel toplamPanel = ToplamPaneliKur();
    butonlar.Controls.Add(toplamPanel, 0, 0);
    // The totals panel spans all four 25% columns; the four action buttons fill row 1, one per
    // column.
    butonlar.SetColumnSpan(toplamPanel, 4);

    PosButton kaydetBtn = Buton("Kaydet", UiTema.Vurgu, UiTema.VurguKoyu);
    PosButton adisyonBtn = Buton("Adisyon Yaz", Color.FromArgb(8, 145, 178), Color.FromArgb(14, 116, 144));
    PosButton odemeBtn = Buton("Ödeme Al", UiTema.Basari, UiTema.BasariKoyu);
    PosButton vazgecBtn = Buton("Vazgeç", UiTema.Tehlike, UiTema.TehlikeKoyu);

    kaydetBtn.Click += (_, _) => KaydetTikla();
    adisyonBtn.Click += (_, _) => AdisyonYazTikla();
    odemeBtn.Click += (_, _) => OdemeAlTikla();
    vazgecBtn.Click += (_, _) => VazgecTikla();

    butonlar.Controls.Add(kaydetBtn, 0, 1);
    butonlar.Controls.Add(adisyonBtn, 1, 1);
    butonlar.Controls.Add(odemeBtn, 2, 1);
    butonlar.Controls.Add(vazgecBtn, 3, 1);
    return butonlar;
  }

  /// <summary>Toplam paneli: solda kalem bilgisi ve döviz toplamı, sağ yarıda büyük genel toplam.</summary>
  private Panel ToplamPaneliKur()
  {
    // Labels inside are positioned by coordinates, not docked, except _toplamLbl, which is resized
    // on each size change.
    Panel kutu = new()
    {
      Dock = DockStyle.Fill,
      BackColor = UiTema.MarkaKoyu,
      Margin = new Padding(0, 2, 0, 4)
    };

    _kalemBilgiLbl.AutoSize = true;
    _kalemBilgiLbl.ForeColor = Color.FromArgb(147, 197, 253);
    _kalemBilgiLbl.BackColor = UiTema.MarkaKoyu;
    _kalemBilgiLbl.Font = new Font("Segoe UI", 8.5f);
    _kalemBilgiLbl.Location = new Point(14, 6);

    _dovizToplamLbl.AutoSize = true;
    _dovizToplamLbl.ForeColor = Color.FromArgb(191, 219, 254);
    _dovizToplamLbl.BackColor = UiTema.MarkaKoyu;
    _dovizToplamLbl.Font = new Font("Segoe UI", 10.5f, FontStyle.Bold);
    _dovizToplamLbl.Location = new Point(14, 38);

    _toplamLbl.AutoSize = false;
    _toplamLbl.BackColor = UiTema.MarkaKoyu;
    _toplamLbl.ForeColor = Color.White;
    _toplamLbl.Font = new Font("Segoe UI", 17f, FontStyle.Bold);
    _toplamLbl.TextAlign = ContentAlignment.MiddleRight;
    // Initial text shown before any total has been written.
    _toplamLbl.Text = "0,00 ₺";

    kutu.Controls.Add(_kalemBilgiLbl);
    kutu.Controls.Add(_dovizToplamLbl);
    kutu.Controls.Add(_toplamLbl);
    // Keeps the grand total in the right half: for width 500 it starts at x=250 with width
    // 500−250−16 = 234; for odd width 501, integer division gives x=250 and width 235.
    kutu.SizeChanged += (_, _) => _toplamLbl.Bounds = new Rectangle(kutu.Width / 2, 6, kutu.Width - kutu.Width / 2 - 16, kutu.Height - 12);
    return kutu;
  }
}
