/*
 * Shows a maximized dialog listing restaurant bills closed in a chosen date range, with the
 * selected bill's order lines and payments below. Getir fills _liste from AdisyonServis and builds
 * one grid row per entry in the same order, so a grid row index is also the _liste index every
 * handler uses. Selecting a row reloads the detail grids and re-evaluates which action buttons are
 * enabled. Each action (reprint, payment split fix, cancel, undo cancel, business-date fix)
 * confirms with the user, calls the service, then calls Getir again. _iptalMod switches the whole
 * screen between normal and cancelled bills, and the permission flags decide which buttons exist.
 */
using System.Globalization;
using ElmeMex.Masaustu.Satis;

namespace ElmeMex.Masaustu.Forms;

/// <summary>Kapalı adisyonları listeler; fiş yeniden yazdırma, iptal / iptali geri alma,
/// ödeme türü ve tarih düzeltme.</summary>
public sealed class RestoranAdisyonGorDialog : Form
{
    /// <summary>
    /// Used for every amount shown; "N2" with this culture groups with dots and uses a decimal
    /// comma, so 1234.5 is written "1.234,50".
    /// </summary>
    private static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");

	private readonly DateTimePicker _bas = new() { Format = DateTimePickerFormat.Short, Width = 120 };
	private readonly DateTimePicker _bit = new() { Format = DateTimePickerFormat.Short, Width = 120 };
	private readonly DataGridView _grid = new();
	private readonly DataGridView _detay = new();
	private readonly Label _detayBaslik = new();
	private readonly DataGridView _odeme = new();
	private readonly Label _odemeBaslik = new();
	private PosButton? _odemeDuzeltBtn;
	private PosButton? _iptalBtn;
	private PosButton? _tarihDuzeltBtn;
	private PosButton? _geriAlBtn;
	private PosButton? _yenidenYazdirBtn;
	/// <summary>
	/// Assigned in AraBar, which the constructor runs, so it is non-null before IptallerBtnBoya or
	/// any click handler uses it.
	/// </summary>
	private PosButton _iptallerBtn;
	/// <summary>
	/// False shows closed bills; true shows cancelled bills. It changes the query, the detail
	/// query, the status column and which buttons are enabled.
	/// </summary>
	private bool _iptalMod;
	private List<AdisyonBaslik> _liste = [];
	/// <summary>
	/// Read once when the dialog is created; if false, the payment-fix, cancel and undo buttons are
	/// never created and their fields stay null.
	/// </summary>
	private readonly bool _kapaliDuzeltYetkisi =
		RestoranOturum.AktifGarson?.AdisyonDuzelt ?? false;
	/// <summary>
	/// Read once at creation; only when true is the date-fix button created.
	/// </summary>
	private readonly bool _tamYetki = Auth.Oturum.Yetki.TamYetki;

	public RestoranAdisyonGorDialog()
	{
		Text = "CyvoDor — Adisyon Gör";
		StartPosition = FormStartPosition.CenterParent;
		FormBorderStyle = FormBorderStyle.FixedDialog;
		MinimizeBox = false;
		WindowState = FormWindowState.Maximized;
		MinimumSize = new Size(1100, 700);
		BackColor = UiTema.Arkaplan;
		Font = new Font("Segoe UI", 10F);
		KeyPreview = true;
		// The default range runs from seven days ago through today.
		_bas.Value = DateTime.Today.AddDays(-7);
		_bit.Value = DateTime.Today;
		// Docking places the last-added control first, so the title bar goes at the very top, the
		// search bar sits below it, and Merkez fills the remaining space.
		Controls.Add(Merkez());
		Controls.Add(AraBar());
		Controls.Add(UiTema.BaslikBar(this, "Adisyon Gör"));
		// The first query runs on Load rather than in the constructor, so the initial list is
		// fetched when the form is shown.
		Load += (_, _) => Getir();
	}

	private Panel AraBar()
	{
		Panel bar = new()
		{
			Dock = DockStyle.Top,
			Height = 54,
			BackColor = UiTema.Panel,
			Padding = new Padding(14, 10, 14, 10),
		};
		FlowLayoutPanel sira = new()
		{
			Dock = DockStyle.Fill,
			WrapContents = false,
			BackColor = UiTema.Panel,
		};
		sira.Controls.Add(new Label
		{
			Text = "Tarih:",
			AutoSize = true,
			Font = new Font("Segoe UI", 9.5F, FontStyle.Bold),
			Margin = new Padding(0, 8, 4, 0),
		});
		_bas.Margin = new Padding(0, 4, 4, 0);
		sira.Controls.Add(_bas);
		sira.Controls.Add(new Label { Text = "–", AutoSize = true, Margin = new Padding(2, 8, 2, 0) });
		_bit.Margin = new Padding(0, 4, 12, 0);
		sira.Controls.Add(_bit);
		PosButton getir = new()
		{
			Text = "Getir",
			Renk = UiTema.Vurgu,
			RenkAlt = UiTema.VurguKoyu,
			Size = new Size(100, 34),
			Font = new Font("Segoe UI", 10F, FontStyle.Bold),
			Margin = new Padding(0, 4, 8, 0),
		};
		getir.Click += (_, _) => Getir();
		sira.Controls.Add(getir);
		PosButton yeniden = new()
		{
			Text = "Yeniden Yazdır",
			Renk = Color.FromArgb(51, 65, 85),
			RenkAlt = Color.FromArgb(30, 41, 59),
			Size = new Size(140, 34),
			Font = new Font("Segoe UI", 9.5F, FontStyle.Bold),
			Margin = new Padding(0, 4, 8, 0),
		};
		yeniden.Click += (_, _) => YenidenYazdirTikla();
		sira.Controls.Add(yeniden);
		_yenidenYazdirBtn = yeniden;
		_iptallerBtn = new PosButton
		{
			Text = "İptaller",
			Size = new Size(110, 34),
			Font = new Font("Segoe UI", 9.5F, FontStyle.Bold),
			Margin = new Padding(0, 4, 8, 0),
		};
		// Switching the view flips the mode, repaints the button for the new mode, then reloads
		// the list. Getir also re-evaluates the buttons, so reprint and the fix buttons are
		// disabled in the cancelled view.
		_iptallerBtn.Click += (_, _) =>
		{
			_iptalMod = !_iptalMod;
			IptallerBtnBoya();
			Getir();
		};
		IptallerBtnBoya();
		sira.Controls.Add(_iptallerBtn);
		// The three buttons below start disabled; SecimDurumGuncelle enables them once a suitable
		// row is selected.
		if (_kapaliDuzeltYetkisi)
		{
			PosButton odeme = new()
			{
				Text = "Ödeme Türünü Düzelt",
				Renk = Color.FromArgb(217, 119, 6),
				RenkAlt = Color.FromArgb(146, 64, 14),
				Size = new Size(170, 34),
				Font = new Font("Segoe UI", 9.5F, FontStyle.Bold),
				Margin = new Padding(0, 4, 8, 0),
				Enabled = false,
			};
			odeme.Click += (_, _) => OdemeDuzeltTikla();
			sira.Controls.Add(odeme);
			_odemeDuzeltBtn = odeme;
			PosButton iptal = new()
			{
				Text = "Kapalı Adisyonu İptal Et",
				Renk = UiTema.Tehlike,
				RenkAlt = UiTema.TehlikeKoyu,
				Size = new Size(180, 34),
				Font = new Font("Segoe UI", 9.5F, FontStyle.Bold),
				Margin = new Padding(0, 4, 0, 0),
				Enabled = false,
			};
			iptal.Click += (_, _) => IptalTikla();
			sira.Controls.Add(iptal);
			_iptalBtn = iptal;
			PosButton geriAl = new()
			{
				Text = "İptali Geri Al",
				Renk = UiTema.Basari,
				RenkAlt = UiTema.BasariKoyu,
				Size = new Size(140, 34),
				Font = new Font("Segoe UI", 9.5F, FontStyle.Bold),
				Margin = new Padding(8, 4, 0, 0),
				Enabled = false,
			};
			geriAl.Click += (_, _) => GeriAlTikla();
			sira.Controls.Add(geriAl);
			_geriAlBtn = geriAl;
		}
		if (_tamYetki)
		{
			PosButton tarih = new()
			{
				Text = "Tarih Düzelt",
				Renk = Color.FromArgb(79, 70, 229),
				RenkAlt = Color.FromArgb(55, 48, 163),
				Size = new Size(130, 34),
				Font = new Font("Segoe UI", 9.5F, FontStyle.Bold),
				Margin = new Padding(0, 4, 8, 0),
				Enabled = false,
			};
			tarih.Click += (_, _) => TarihDuzeltTikla();
			sira.Controls.Add(tarih);
			_tarihDuzeltBtn = tarih;
		}
		bar.Controls.Add(sira);
		return bar;
	}

	/// <summary>Seçili satıra göre iptal / ödeme düzelt butonları:
	/// yalnız bugün kapanmış adisyona izinli; ÖKC'ye kesilmiş adisyon iptal EDİLMEZ.
	/// "İptali Geri Al" tarihten bağımsız olarak iptaller görünümünde açılır.</summary>
	private void SecimDurumGuncelle()
	{
		if (_yenidenYazdirBtn != null) _yenidenYazdirBtn.Enabled = !_iptalMod;
		// The index comes from the selected row, falling back to the current row, or -1 when
		// neither exists. It is compared against _liste because rows are added in list order.
		int idx = _grid.SelectedRows.Count > 0 ? _grid.SelectedRows[0].Index : _grid.CurrentRow?.Index ?? -1;
		bool gecerli = idx >= 0 && idx < _liste.Count;
		// For example, a bill closed yesterday at 23:50 is not allowed today. A bill with no
		// KapanisSaati is never allowed.
		bool izinli = !_iptalMod && gecerli && _liste[idx].KapanisSaati.HasValue
			&& _liste[idx].KapanisSaati!.Value.Date == DateTime.Today;
		if (_odemeDuzeltBtn != null) _odemeDuzeltBtn.Enabled = izinli;
		// The && short-circuits, so _liste[idx] is only read when izinli is true, which already
		// requires a valid index.
		if (_iptalBtn != null) _iptalBtn.Enabled = izinli && !OkcFisli(_liste[idx]);
		// Undo is enabled for any valid row in the cancelled view, with no date check.
		if (_geriAlBtn != null) _geriAlBtn.Enabled = _iptalMod && gecerli;
	}

	/// <summary>
	/// A bill counts as printed on the fiscal register when OkcFisNo is non-empty and not "0"; for
	/// example "0" and "" both give false, and "1523" gives true.
	/// </summary>
	private static bool OkcFisli(AdisyonBaslik a) => a.OkcFisNo.Length > 0 && a.OkcFisNo != "0";

	/// <summary>"İptaller"in metnini/renginini İptal Et tuşuyla aynı dille anlatır:
	/// asıl görünüm (iptalMod kapalı) neyse butonun KENDİSİ o olur (kırmızı "İptaller"), basınca
	/// ters düzen ("Tüm Adisyonlar", mavi).</summary>
	private void IptallerBtnBoya()
	{
		_iptallerBtn.Text = _iptalMod ? "Tüm Adisyonlar" : "İptaller";
		_iptallerBtn.Renk = _iptalMod ? UiTema.Vurgu : UiTema.Tehlike;
		_iptallerBtn.RenkAlt = _iptalMod ? UiTema.VurguKoyu : UiTema.TehlikeKoyu;
		_iptallerBtn.Invalidate();
	}

	/// <summary>İptal edilmiş adisyonu geri al — onay sonrası
	/// adisyon yeniden aktif olur (ciro/gün sonuna tekrar dahil olur).</summary>
	private void GeriAlTikla()
	{
		int idx = _grid.SelectedRows.Count > 0 ? _grid.SelectedRows[0].Index : _grid.CurrentRow?.Index ?? -1;
		// Rechecks the mode and index, so the handler does nothing outside the cancelled view or
		// with no valid selection.
		if (!_iptalMod || idx < 0 || idx >= _liste.Count) return;
		AdisyonBaslik baslik = _liste[idx];
		if (!Mesaj.Onay(this, $"Fiş #{baslik.FisCounter} — {baslik.Toplam.ToString("N2", Tr)} ₺ — iptali geri alınıp adisyon yeniden aktif edilsin mi?\n"
			+ $"(Ciro/Gün Sonu raporlarına yeniden dahil olur.)")) return;
		try
		{
			AdisyonServis.KapaliAdisyonIptalGeriAl(baslik.FisCounter);
			Mesaj.Bilgi(this, "İptal geri alındı — adisyon yeniden aktif.");
			Getir();
		}
		catch (Exception ex)
		{
			Mesaj.Hata(this, "Geri alınamadı:\n" + ex.Message);
		}
	}

	private void TarihDuzeltGuncelle()
	{
		if (_tarihDuzeltBtn == null) return;
		int idx = _grid.SelectedRows.Count > 0 ? _grid.SelectedRows[0].Index : _grid.CurrentRow?.Index ?? -1;
		// Unlike the cancel and payment fixes, this needs no close-date check: any valid row in
		// the normal view qualifies.
		_tarihDuzeltBtn.Enabled = !_iptalMod && idx >= 0 && idx < _liste.Count;
	}

	private void YenidenYazdirTikla()
	{
		int idx = _grid.SelectedRows.Count > 0 ? _grid.SelectedRows[0].Index : _grid.CurrentRow?.Index ?? -1;
		// With no valid selection the user is warned instead of printing.
		if (idx < 0 || idx >= _liste.Count) { Mesaj.Uyari(this, "Önce bir adisyon seçin."); return; }
		try
		{
			RestoranYazdirmaServis.AdisyonYazdir(this, _liste[idx].FisCounter);
		}
		catch (Exception ex)
		{
			Mesaj.Hata(this, "Fiş yazdırılamadı:\n" + ex.Message);
		}
	}

	/// <summary>Kapalı adisyonu (kısmi ödeme dahil) ödeme kırılımına yeniden böl:
	/// kullanıcıdan yalnız Nakit ve Kredi Kartı sorulur; kalanı default olarak Açık
	/// Hesap (seçili cari ile) sayılır — kullanıcı isterse 0 ₺ verip farkı açık
	/// hesaba sayabilir.</summary>
	private void OdemeDuzeltTikla()
	{
		int idx = _grid.SelectedRows.Count > 0 ? _grid.SelectedRows[0].Index : _grid.CurrentRow?.Index ?? -1;
		if (idx < 0 || idx >= _liste.Count) return;
		AdisyonBaslik baslik = _liste[idx];
		// Each prompt is prefilled with the bill's current amount; a null result means the user
		// backed out, and the method stops without changes.
		decimal? nakit = AdetNumpadDialog.SorFiyat(this, "Ödeme Türünü Düzelt",
			$"Fiş #{baslik.FisCounter} — Toplam {baslik.Toplam.ToString("N2", Tr)} ₺\nNakit tutarı:", baslik.Nakit);
		if (nakit == null) return;
		decimal? kart = AdetNumpadDialog.SorFiyat(this, "Ödeme Türünü Düzelt",
			$"Fiş #{baslik.FisCounter} — Toplam {baslik.Toplam.ToString("N2", Tr)} ₺\nKredi Kartı tutarı:", baslik.Kart);
		if (kart == null) return;
		// The remainder goes to the open account. For example, Toplam 500, nakit 200 and kart 250
		// give kalan 50, so a customer account must be picked. Rounding to two decimals means the
		// check below rejects overpayments of 0.02 or more only.
		decimal kalan = Math.Round(baslik.Toplam - nakit.Value - kart.Value, 2);
		if (kalan < -0.01m)
		{
			Mesaj.Uyari(this, "Nakit + Kredi Kartı toplamı fiş toplamını aşıyor.");
			return;
		}
		// A one-kuruş overpayment passes. For example, Toplam 100.00, nakit 60.00 and kart 40.01
		// give kalan -0.01, which is clamped to 0.
		if (kalan < 0) kalan = 0;
		int cariId = 0;
		string cariUnvan = "";
		// At exactly 0.01 no account is asked for, so that amount is passed on with cariId 0 and
		// an empty name.
		if (kalan > 0.01m)
		{
			Satis.RestoranCari? secim = RestoranCariSecDialog.Sec(this);
			if (secim == null) return; // cari seçilmedi — hiçbir işlem yapılmadı
			cariId = secim.Id;
			cariUnvan = secim.Unvan;
		}
		// The confirmation shows the full split, plus the account name in parentheses only when
		// one was chosen.
		if (!Mesaj.Onay(this,
			$"Fiş #{baslik.FisCounter} ödeme kırılımı:\nNakit: {nakit.Value.ToString("N2", Tr)} ₺\n"
			+ $"Kredi Kartı: {kart.Value.ToString("N2", Tr)} ₺\nAçık Hesap: {kalan.ToString("N2", Tr)} ₺"
			+ $"{(cariUnvan.Length > 0 ? $" ({cariUnvan})" : "")}\n\nDüzeltme kaydedilsin mi?"))
			return;
		try
		{
			// On success the list is reloaded so the grid's payment columns show the new split.
			AdisyonServis.KapaliAdisyonOdemeDuzelt(baslik.FisCounter, nakit.Value, kart.Value, kalan, cariId, cariUnvan);
			Mesaj.Goster(this, "Ödeme türü düzeltildi.", "CyvoDor", MessageBoxButtons.OK, MessageBoxIcon.Information);
			Getir();
		}
		catch (Exception ex)
		{
			Mesaj.Hata(this, "Düzeltilemedi:\n" + ex.Message);
		}
	}

	private void IptalTikla()
	{
		int idx = _grid.SelectedRows.Count > 0 ? _grid.SelectedRows[0].Index : _grid.CurrentRow?.Index ?? -1;
		if (idx < 0 || idx >= _liste.Count) return;
		AdisyonBaslik baslik = _liste[idx];
		// Checked again here, even though SecimDurumGuncelle already disables the button for such
		// bills.
		if (OkcFisli(baslik))
		{
			Mesaj.Uyari(this, $"Bu adisyon için yazarkasada fiş kesilmiş (ÖKC Fiş No {baslik.OkcFisNo}) — iptal edilemez.");
			return;
		}
		// The confirmation tells the user the cancel can be undone from the cancelled view, which
		// GeriAlTikla handles.
		if (!Mesaj.Onay(this, $"Fiş #{baslik.FisCounter} — {baslik.Toplam.ToString("N2", Tr)} ₺ — TAMAMEN iptal edilecek.\n"
			+ $"(Gerekirse \"İptaller\" listesinden geri alınabilir.) Emin misiniz?")) return;
		try
		{
			AdisyonServis.KapaliAdisyonIptal(baslik.FisCounter);
			Mesaj.Goster(this, "Adisyon iptal edildi.", "CyvoDor", MessageBoxButtons.OK, MessageBoxIcon.Information);
			Getir();
		}
		catch (Exception ex)
		{
			Mesaj.Hata(this, "İptal edilemedi:\n" + ex.Message);
		}
	}

	private Panel Merkez()
	{
		Panel orta = new()
		{
			Dock = DockStyle.Fill,
			BackColor = UiTema.Arkaplan,
			Padding = new Padding(14, 10, 14, 6),
		};
		SplitContainer split = new()
		{
			Dock = DockStyle.Fill,
			Orientation = Orientation.Horizontal,
			SplitterWidth = 6,
			BackColor = UiTema.Arkaplan,
			Panel1MinSize = 140,
			Panel2MinSize = 100,
		};
		GridStil(_grid);
		// Adds a read-only text column; FillWeight values are relative shares of the width,
		// because GridStil sets Fill auto-sizing.
		void sutun(string ad, string baslik, int w, DataGridViewContentAlignment hiz) =>
			_grid.Columns.Add(new DataGridViewTextBoxColumn
			{
				Name = ad,
				HeaderText = baslik,
				FillWeight = w,
				DefaultCellStyle = { Alignment = hiz },
			});
		// The column order here must match the argument order of Rows.Add in Getir, because cells
		// are filled by position.
		sutun("fis", "Fiş No", 8, DataGridViewContentAlignment.MiddleLeft);
		sutun("adsno", "Adisyon No", 7, DataGridViewContentAlignment.MiddleCenter);
		sutun("salon", "Salon", 13, DataGridViewContentAlignment.MiddleLeft);
		sutun("masa", "Masa", 8, DataGridViewContentAlignment.MiddleCenter);
		sutun("kisi", "Kişi", 6, DataGridViewContentAlignment.MiddleCenter);
		sutun("garson", "Garson", 11, DataGridViewContentAlignment.MiddleLeft);
		sutun("tarih", "Tarih", 9, DataGridViewContentAlignment.MiddleCenter);
		sutun("acilis", "Açılış", 10, DataGridViewContentAlignment.MiddleCenter);
		sutun("kapanis", "Kapanış Saati", 10, DataGridViewContentAlignment.MiddleCenter);
		sutun("tutar", "Tutar", 11, DataGridViewContentAlignment.MiddleRight);
		sutun("nakit", "Nakit", 10, DataGridViewContentAlignment.MiddleRight);
		sutun("kart", "Kredi Kartı", 10, DataGridViewContentAlignment.MiddleRight);
		sutun("acik", "Açık Hesap", 10, DataGridViewContentAlignment.MiddleRight);
		sutun("cari", "Cari Adı", 15, DataGridViewContentAlignment.MiddleLeft);
		sutun("okc", "ÖKC Fiş", 7, DataGridViewContentAlignment.MiddleCenter);
		sutun("durum", "Durum", 8, DataGridViewContentAlignment.MiddleCenter);
		// The details are loaded before the buttons are updated; all three handlers read the same
		// selected index.
		_grid.SelectionChanged += (_, _) => { DetayYukle(); SecimDurumGuncelle(); TarihDuzeltGuncelle(); };
		split.Panel1.Controls.Add(_grid);
		TableLayoutPanel details = new()
		{
			Dock = DockStyle.Fill,
			ColumnCount = 2,
			RowCount = 1,
			BackColor = UiTema.Arkaplan,
		};
		// The order-lines panel gets 60% of the lower half and the payments panel gets 40%.
		details.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 60));
		details.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 40));
		details.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
		GridStil(_detay);
		_detay.Columns.Add(new DataGridViewTextBoxColumn { Name = "adi", HeaderText = "Ürün", FillWeight = 55 });
		_detay.Columns.Add(new DataGridViewTextBoxColumn { Name = "adet", HeaderText = "Adet", FillWeight = 15, DefaultCellStyle = { Alignment = DataGridViewContentAlignment.MiddleRight } });
		_detay.Columns.Add(new DataGridViewTextBoxColumn { Name = "fiyat", HeaderText = "B.Fiyat", FillWeight = 15, DefaultCellStyle = { Alignment = DataGridViewContentAlignment.MiddleRight } });
		_detay.Columns.Add(new DataGridViewTextBoxColumn { Name = "tutar", HeaderText = "Tutar", FillWeight = 15, DefaultCellStyle = { Alignment = DataGridViewContentAlignment.MiddleRight } });
		_detayBaslik.Dock = DockStyle.Top;
		_detayBaslik.Height = 24;
		_detayBaslik.TextAlign = ContentAlignment.MiddleLeft;
		_detayBaslik.ForeColor = UiTema.MetinSoluk;
		_detayBaslik.Font = new Font("Segoe UI", 9f, FontStyle.Bold);
		_detayBaslik.Text = "  Sipariş satırları";
		_detayBaslik.BackColor = UiTema.Arkaplan;
		Panel sol = new()
		{
			Dock = DockStyle.Fill,
			Margin = new Padding(0, 0, 6, 0),
			BackColor = UiTema.Arkaplan,
		};
		sol.Controls.Add(_detay);
		// The grid is added before its label, so the label docks to the top and the grid fills the
		// space below it.
		sol.Controls.Add(_detayBaslik);
		GridStil(_odeme);
		_odeme.Columns.Add(new DataGridViewTextBoxColumn { Name = "zaman", HeaderText = "Zaman", FillWeight = 22, DefaultCellStyle = { Alignment = DataGridViewContentAlignment.MiddleCenter } });
		_odeme.Columns.Add(new DataGridViewTextBoxColumn { Name = "tur", HeaderText = "Ödeme Türü", FillWeight = 26 });
		_odeme.Columns.Add(new DataGridViewTextBoxColumn { Name = "tutar", HeaderText = "Tutar", FillWeight = 16, DefaultCellStyle = { Alignment = DataGridViewContentAlignment.MiddleRight } });
		_odeme.Columns.Add(new DataGridViewTextBoxColumn { Name = "kasiyer", HeaderText = "Kasiyer", FillWeight = 18 });
		_odeme.Columns.Add(new DataGridViewTextBoxColumn { Name = "aciklama", HeaderText = "Açıklama", FillWeight = 18 });
		_odemeBaslik.Dock = DockStyle.Top;
		_odemeBaslik.Height = 24;
		_odemeBaslik.TextAlign = ContentAlignment.MiddleLeft;
		_odemeBaslik.ForeColor = UiTema.MetinSoluk;
		_odemeBaslik.Font = new Font("Segoe UI", 9f, FontStyle.Bold);
		_odemeBaslik.Text = "  Ödemeler";
		_odemeBaslik.BackColor = UiTema.Arkaplan;
		Panel sag = new()
		{
			Dock = DockStyle.Fill,
			Margin = new Padding(6, 0, 0, 0),
			BackColor = UiTema.Arkaplan,
		};
		sag.Controls.Add(_odeme);
		sag.Controls.Add(_odemeBaslik);
		details.Controls.Add(sol, 0, 0);
		details.Controls.Add(sag, 1, 0);
		split.Panel2.Controls.Add(details);
		orta.Controls.Add(split);
		// The split is set after the handle exists, when the height is known. If half the height
		// breaks the 140/100 minimum panel sizes, such as a height of 200 giving 100, the setter's
		// exception is ignored and the default position stays.
		split.HandleCreated += (_, _) =>
		{
			try { split.SplitterDistance = (int)(split.Height * 0.5); } catch { }
		}; // üst/alt yarı yarıya
		return orta;
	}

	/// <summary>
	/// Every grid is read-only with single full-row selection, so SelectedRows holds at most one
	/// row, which the index lookups rely on.
	/// </summary>
	private static void GridStil(DataGridView g)
	{
		g.Dock = DockStyle.Fill;
		UiTema.IzgaraTema(g);
		g.BorderStyle = BorderStyle.FixedSingle;
		g.EnableHeadersVisualStyles = false;
		g.AllowUserToAddRows = false;
		g.AllowUserToDeleteRows = false;
		g.AllowUserToResizeRows = false;
		g.RowHeadersVisible = false;
		g.ReadOnly = true;
		g.MultiSelect = false;
		g.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
		g.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
		g.ColumnHeadersHeight = 32;
		g.RowTemplate.Height = 30;
		g.Font = new Font("Segoe UI", 9.5F);
		g.ColumnHeadersDefaultCellStyle.Font = new Font("Segoe UI", 9f, FontStyle.Bold);
	}

	private void Getir()
	{
		try
		{
			// If the query throws, _liste and the grid keep their previous contents, and the
			// button state is still refreshed below.
			_liste = AdisyonServis.AdisyonAra(_bas.Value, _bit.Value, _iptalMod);
			_grid.Rows.Clear();
			// Cells follow the column order from Merkez. Tarih equal to MinValue shows as empty,
			// zero payment amounts show as empty, and the ÖKC number shows only when OkcFisli is
			// true.
			foreach (AdisyonBaslik b in _liste)
				_grid.Rows.Add(
					b.FisCounter, b.AdisyonNo, b.DepAdi, b.MasaNo, b.Kisi, b.GarsonKodu,
					b.Tarih == DateTime.MinValue ? "" : b.Tarih.ToString("dd.MM.yyyy"),
					b.AcilisSaati.ToString("HH:mm"), b.KapanisSaati?.ToString("dd.MM.yyyy HH:mm") ?? "",
					b.Toplam.ToString("N2", Tr) + " ₺",
					b.Nakit > 0 ? b.Nakit.ToString("N2", Tr) + " ₺" : "",
					b.Kart > 0 ? b.Kart.ToString("N2", Tr) + " ₺" : "",
					b.Acik > 0 ? b.Acik.ToString("N2", Tr) + " ₺" : "",
					b.MusteriAdi,
					OkcFisli(b) ? b.OkcFisNo : "",
					_iptalMod ? "İptal" : b.KasiyerId > 0 ? "Kapalı" : "Açık");
		}
		catch (Exception ex)
		{
			Mesaj.Hata(this, "Adisyonlar okunamadı:\n" + ex.Message);
		}
		// These run even after a failed query, so the buttons always match the current grid and
		// _liste.
		SecimDurumGuncelle();
		TarihDuzeltGuncelle();
	}

	private void TarihDuzeltTikla()
	{
		int idx = _grid.SelectedRows.Count > 0 ? _grid.SelectedRows[0].Index : _grid.CurrentRow?.Index ?? -1;
		if (idx < 0 || idx >= _liste.Count) { Mesaj.Uyari(this, "Önce bir adisyon seçin."); return; }
		AdisyonBaslik baslik = _liste[idx];
		// The picker defaults to today when the bill has no business date, and otherwise to its
		// current date.
		DateTime? secilen = TarihSecDialog.Sor(this, "Adisyon Tarihi Düzelt",
			$"Fiş #{baslik.FisCounter} — mevcut iş günü tarihi: {(baslik.Tarih == DateTime.MinValue ? "(boş)" : baslik.Tarih.ToString("dd.MM.yyyy"))}\n"
			+ $"Adisyonun İŞ GÜNÜ ve tahsilat(lar)ın tarihi (saat korunarak) birlikte değişir — Gün Sonu ve diğer raporlarda yeni güne düşer. Gerçek kapanış zaman damgasına dokunulmaz.",
			baslik.Tarih == DateTime.MinValue ? DateTime.Today : baslik.Tarih);
		if (secilen == null) return;
		try
		{
			AdisyonServis.TarihDuzelt(baslik.FisCounter, secilen.Value);
			Mesaj.Goster(this, "Adisyon tarihi düzeltildi.", "CyvoDor", MessageBoxButtons.OK, MessageBoxIcon.Information);
			Getir();
		}
		catch (Exception ex)
		{
			Mesaj.Hata(this, "Tarih düzeltilemedi:\n" + ex.Message);
		}
	}

	private void DetayYukle()
	{
		// Both detail grids are cleared first, so no rows from the previous bill remain when the
		// selection becomes invalid or a query fails.
		_detay.Rows.Clear();
		_odeme.Rows.Clear();
		int idx = _grid.SelectedRows.Count > 0 ? _grid.SelectedRows[0].Index : _grid.CurrentRow?.Index ?? -1;
		if (idx < 0 || idx >= _liste.Count)
		{
			_detayBaslik.Text = "  Sipariş satırları";
			_odemeBaslik.Text = "  Ödemeler";
			return;
		}
		AdisyonBaslik baslik = _liste[idx];
		try
		{
			// The second argument is -6 in the cancelled view and 0 otherwise, so the lines are
			// queried differently for cancelled bills.
			List<AdisyonSatir> satirlar = AdisyonServis.AdisyonSatirlariGetir(baslik.FisCounter, _iptalMod ? -6 : 0);
			foreach (AdisyonSatir s in satirlar)
				_detay.Rows.Add(s.UrunAdi, s.Adet.ToString("0.##", Tr), s.BirimFiyat.ToString("N2", Tr), s.Tutar.ToString("N2", Tr));
			_detayBaslik.Text = $"  Fiş #{baslik.FisCounter} — {satirlar.Count} kalem";
		}
		catch (Exception ex)
		{
			// Errors here appear in the panel headers instead of message boxes, so moving through
			// rows does not open a dialog each time.
			_detayBaslik.Text = "  Satırlar alınamadı: " + ex.Message;
		}
		try
		{
			List<AdisyonServis.AdisyonOdemeSatiri> odemeler = AdisyonServis.AdisyonOdemeleriGetir(baslik.FisCounter);
			foreach (AdisyonServis.AdisyonOdemeSatiri o in odemeler)
				_odeme.Rows.Add(o.Zaman.ToString("dd.MM.yyyy HH:mm"), o.OdemeTuru, o.Tutar.ToString("N2", Tr), o.Kasiyer, o.Aciklama);
			// With no payments the header falls back to its plain title instead of showing "0
			// ödeme".
			_odemeBaslik.Text = odemeler.Count > 0 ? $"  {odemeler.Count} ödeme" : "  Ödemeler";
		}
		catch (Exception ex)
		{
			_odemeBaslik.Text = "  Ödemeler alınamadı: " + ex.Message;
		}
	}

	protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
	{
		// Escape closes the dialog from any focused control; other keys go through normal
		// processing.
		if (keyData == Keys.Escape)
		{
			Close();
			return true;
		}
		return base.ProcessCmdKey(ref msg, keyData);
	}
}
