/*
 * Edits one IkBelgeSablon in a dialog: a title, a group and rich-text content that is stored as
 * RTF. The toolbar applies font, style, alignment, bullet and colour to the current selection, and
 * inserts "[key]" personnel-field placeholders or "[?name]" question placeholders at the caret.
 * DurumGuncelle runs on every selection change and copies the selection's formatting back into the
 * toolbar. While it does so, the _guncelleniyor flag stops the font handlers from writing that
 * state back to the text. Kaydet validates the input, copies the values into Belge, saves through
 * IkBelgeServis and stores the returned Id. Vazgec asks for confirmation only when something
 * differs from Belge. IkTekMetinDialog collects the single trimmed name that is used for question
 * placeholders.
 */
using ElmeMex.Masaustu.IK;

namespace ElmeMex.Masaustu.Forms
{
    /// <summary>
    /// CyvoDor IK — belge editörü: Belge Başlığı + Grup + büyük içerik
    /// alanı + araç çubuğu + "Alan Ekle" menüsü (personel bilgisi
    /// yertutucuları) + [?Soru] alanı. İçerik RichTextBox RTF formatında saklanır.
    /// </summary>
    public sealed class IkBelgeEditorForm : Form
    {
        /// <summary>
        /// This is the same object the caller passed in, and Kaydet changes it in place, so after
        /// DialogResult.OK the caller already holds the saved title, group, RTF and Id.
        /// </summary>
        public IkBelgeSablon Belge { get; }
        private readonly TextBox _baslik;
        private readonly ComboBox _grup;
        private readonly RichTextBox _rtb;
        private readonly ToolStripComboBox _font = new ToolStripComboBox
        {
            Width = 170,
            DropDownStyle = ComboBoxStyle.DropDownList,
            FlatStyle = FlatStyle.Standard,
        };
        private readonly ToolStripComboBox _punto = new ToolStripComboBox
        {
            Width = 56,
            DropDownStyle = ComboBoxStyle.DropDownList,
            FlatStyle = FlatStyle.Standard,
        };
        private readonly ToolStripButton _kalin = new ToolStripButton("K") { CheckOnClick = true, ToolTipText = "Kalın (Ctrl+B)" };
        private readonly ToolStripButton _italik = new ToolStripButton("İ") { CheckOnClick = true, ToolTipText = "İtalik (Ctrl+I)" };
        private readonly ToolStripButton _alti = new ToolStripButton("A") { CheckOnClick = true, ToolTipText = "Altı çizili (Ctrl+U)" };
        private readonly ToolStripButton _sol = new ToolStripButton("Sol") { CheckOnClick = true };
        private readonly ToolStripButton _orta = new ToolStripButton("Orta") { CheckOnClick = true };
        private readonly ToolStripButton _sag = new ToolStripButton("Sağ") { CheckOnClick = true };
        /// <summary>
        /// Set only while DurumGuncelle assigns SelectedItem and Checked. Those programmatic
        /// changes fire the font handlers, and without this guard FontUygula would rewrite the
        /// selection's font while the toolbar was only being refreshed.
        /// </summary>
        private bool _guncelleniyor;

        public IkBelgeEditorForm(IkBelgeSablon belge)
        {
            Belge = belge;
            Text = "CyvoDor — Belge Düzenle";
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(1000, 720);
            MinimumSize = new Size(760, 500);
            BackColor = UiTema.Arkaplan;
            Font = new Font("Segoe UI", 9.5f);
            // KeyPreview lets the form see Esc, F5 and Ctrl+S before the focused RichTextBox does.
            // SuppressKeyPress on Ctrl+S keeps that keystroke from also reaching the control.
            KeyPreview = true;
            KeyDown += (_, e) =>
            {
                if (e.KeyCode == Keys.Escape) { Vazgec(); e.Handled = true; }
                if (e.KeyCode == Keys.F5) { Kaydet(); e.Handled = true; }
                if (e.Control && e.KeyCode == Keys.S) { Kaydet(); e.Handled = true; e.SuppressKeyPress = true; }
            };

            // Üstteki şerit: başlık + grup + açıklama
            var ustSerit = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                Height = 44,
                Padding = new Padding(10, 6, 8, 0),
                BackColor = UiTema.Panel,
                WrapContents = false,
            };
            _baslik = new TextBox { Width = 360, Font = new Font("Segoe UI", 10.5f) };
            _grup = new ComboBox { Width = 190, Font = new Font("Segoe UI", 10f), DropDownStyle = ComboBoxStyle.DropDown };
            _grup.Items.Add("Tesis Belgeleri");
            ustSerit.Controls.Add(SpaUi.BarEtiket("Belge Başlığı:"));
            _baslik.Margin = new Padding(4, 4, 0, 0);
            ustSerit.Controls.Add(_baslik);
            ustSerit.Controls.Add(SpaUi.BarEtiket("Grup:"));
            _grup.Margin = new Padding(4, 5, 0, 0);
            ustSerit.Controls.Add(_grup);
            ustSerit.Controls.Add(new Label
            {
                Text = "“Alan Ekle” personel bilgisi yerleştirir; “Soru Alanı” ([?Açıklama]) baskıda sorulur.",
                AutoSize = true,
                ForeColor = UiTema.MetinSoluk,
                Font = new Font("Segoe UI", 9f),
                Margin = new Padding(16, 11, 0, 0),
            });

            // Araç çubuğu: yazı tipi | stiller | hizalama | ekle
            var cubuk = new ToolStrip
            {
                Dock = DockStyle.Top,
                GripStyle = ToolStripGripStyle.Hidden,
                BackColor = UiTema.Panel,
                ForeColor = UiTema.Metin,
                Renderer = new ToolStripProfessionalRenderer(),
                Padding = new Padding(8, 2, 8, 2),
                ImageScalingSize = new Size(20, 20),
            };
            // Only families that support a regular style are listed, sorted by name. DurumGuncelle
            // selects a family only if its exact name appears in this list, and otherwise leaves
            // the combo box empty.
            foreach (var aile in System.Drawing.FontFamily.Families
                .Where(f => f.IsStyleAvailable(FontStyle.Regular))
                .Select(f => f.Name).OrderBy(n => n))
                _font.Items.Add(aile);
            // Sizes are stored as strings. DurumGuncelle rounds the selection size with
            // Math.Round's default to-even rule and looks up that string. For example, 10.5
            // becomes "10" and 11.5 becomes "12"; a size of 15 has no entry and leaves the box
            // empty.
            foreach (var p in new[] { 8, 9, 10, 11, 12, 13, 14, 16, 18, 20, 22, 24, 28, 32, 36 })
                _punto.Items.Add(p.ToString());
            _font.SelectedIndexChanged += (_, _) => { if (!_guncelleniyor) FontUygula(); };
            _punto.SelectedIndexChanged += (_, _) => { if (!_guncelleniyor) FontUygula(); };
            _kalin.Font = new Font("Segoe UI", 10f, FontStyle.Bold);
            _italik.Font = new Font("Segoe UI", 10f, FontStyle.Italic);
            _alti.Font = new Font("Segoe UI", 10f, FontStyle.Underline);
            // With CheckOnClick, the button's Checked value is toggled before Click is raised, so
            // FontUygula reads the new bold, italic or underline state.
            foreach (var b in new[] { _kalin, _italik, _alti })
                b.Click += (_, _) => { if (!_guncelleniyor) FontUygula(); };
            _sol.Click += (_, _) => Hiza(HorizontalAlignment.Left);
            _orta.Click += (_, _) => Hiza(HorizontalAlignment.Center);
            _sag.Click += (_, _) => Hiza(HorizontalAlignment.Right);

            var madde = new ToolStripButton("Madde") { CheckOnClick = true, ToolTipText = "Madde imi" };
            // Applies or removes bullets on the selected paragraphs according to the button's
            // state right after the click toggled it.
            madde.Click += (_, _) => _rtb.SelectionBullet = madde.Checked;

            var renk = new ToolStripButton("Renk") { ToolTipText = "Yazı rengi" };
            renk.Click += (_, _) =>
            {
                using var cd = new ColorDialog { Color = _rtb.SelectionColor, FullOpen = true };
                if (cd.ShowDialog(this) == DialogResult.OK) _rtb.SelectionColor = cd.Color;
            };

            var alanEkle = new ToolStripDropDownButton("Alan Ekle")
            {
                ToolTipText = "Personel bilgisi yer tutucusu ekle",
                Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
            };
            // AlanTanim supplies (key, description) pairs. Each menu item shows "description
            // [key]" and keeps the bare key in Tag.
            foreach (var (anahtar, aciklama) in IkPersonelBelgeYazdir.AlanTanim)
            {
                var mi = new ToolStripMenuItem(aciklama + "    [" + anahtar + "]") { Tag = anahtar };
                // The key is read back from the clicked item's Tag, and the inserted text is that
                // key wrapped in square brackets.
                mi.Click += (s, _) => Ekle("[" + (string)((ToolStripMenuItem)s)!.Tag! + "]");
                alanEkle.DropDownItems.Add(mi);
            }

            var soru = new ToolStripButton("Soru Alanı")
            {
                ToolTipText = "Baskı anında sorulacak serbest alan ekle — [?Soru]",
                Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
            };
            soru.Click += (_, _) =>
            {
                using var d = new IkTekMetinDialog("Soru Alanı",
                    "Baskıda sorulacak alanın adı (ör. Açıklama, Teslim Edilen Belgeler)");
                // Nothing is inserted if the dialog is cancelled or the trimmed name is empty.
                // Square brackets inside the name become parentheses, so "Ek [1]" is inserted as
                // "[?Ek (1)]" and the token has just one opening and one closing bracket.
                if (d.ShowDialog(this) == DialogResult.OK && d.Deger.Length > 0)
                    Ekle("[?" + d.Deger.Replace('[', '(').Replace(']', ')') + "]");
            };

            cubuk.Items.AddRange(new ToolStripItem[]
            {
                new ToolStripLabel("Yazı:"), _font, _punto, new ToolStripSeparator(),
                _kalin, _italik, _alti, new ToolStripSeparator(),
                _sol, _orta, _sag, madde, renk, new ToolStripSeparator(),
                alanEkle, soru,
            });

            // Alt şerit
            var altSerit = IkUi.Serit(
                ("✓  Kaydet (F5)", UiTema.Basari, Kaydet),
                ("Vazgeç (Esc)", Color.FromArgb(71, 85, 105), Vazgec));
            altSerit.Dock = DockStyle.Bottom;
            altSerit.Padding = new Padding(10, 5, 0, 5);
            altSerit.Height = 46;

            // İçerik alanı (gri masa + beyaz kâğıt)
            var masa = new Panel { Dock = DockStyle.Fill, BackColor = Color.FromArgb(100, 116, 139), Padding = new Padding(28, 14, 28, 14) };
            var kagit = new Panel { Dock = DockStyle.Fill, BackColor = Color.White, Padding = new Padding(40, 36, 40, 36) };
            _rtb = new RichTextBox
            {
                Dock = DockStyle.Fill,
                BorderStyle = BorderStyle.None,
                BackColor = Color.White,
                ForeColor = Color.Black,
                Font = new Font("Segoe UI", 11f),
                AcceptsTab = true,
                HideSelection = false,
                ShortcutsEnabled = true,
            };
            _rtb.SelectionChanged += (_, _) => DurumGuncelle();
            kagit.Controls.Add(_rtb);
            masa.Controls.Add(kagit);

            // Sırayla ekle (Dock doğruluğu için önemli).
            Controls.Add(masa);
            Controls.Add(altSerit);
            Controls.Add(cubuk);
            Controls.Add(ustSerit);
            Controls.Add(UiTema.BaslikBar(this,
                belge.Id == 0 ? "Yeni Belge" : "Belge Düzenle — " + belge.Baslik));

            _baslik.Text = belge.Baslik;
            _grup.Text = belge.Grup.Length > 0 ? belge.Grup : "Tesis Belgeleri";
            // If the Rtf setter throws, for example because the stored content is not valid RTF,
            // the raw string is loaded as plain text instead.
            try { _rtb.Rtf = belge.Icerik.Length > 0 ? belge.Icerik : ""; }
            catch { _rtb.Text = belge.Icerik; }
            // A new, empty document gets an explicit 11 pt Segoe UI selection font, so the first
            // typed text and the toolbar's initial state both start from it.
            if (belge.Icerik.Length == 0)
                _rtb.SelectionFont = new Font("Segoe UI", 11f);
            EnterGecis.Uygula(this, _rtb);
            DurumGuncelle();
            // Once the form is shown, focus goes to the title box if it is empty and to the editor
            // otherwise.
            Shown += (_, _) => (_baslik.Text.Length == 0 ? (Control)_baslik : _rtb).Focus();
        }

        /// <summary>Seçili metni imleçle değiştirir (alan/soru etiketi ekler).</summary>
        private void Ekle(string metin)
        {
            // Replaces the current selection, or inserts at the caret when nothing is selected,
            // then returns focus to the editor so typing continues after the inserted token.
            _rtb.SelectedText = metin;
            _rtb.Focus();
        }

        /// <summary>
        /// Sets the alignment of the selected paragraphs and keeps the three buttons mutually
        /// exclusive. CheckOnClick alone would toggle only the clicked button and leave the other
        /// two unchanged.
        /// </summary>
        private void Hiza(HorizontalAlignment h)
        {
            _rtb.SelectionAlignment = h;
            _sol.Checked = h == HorizontalAlignment.Left;
            _orta.Checked = h == HorizontalAlignment.Center;
            _sag.Checked = h == HorizontalAlignment.Right;
        }

        // ---------------------------------------------------------------- font
        private Font SecimFontu => _rtb.SelectionFont ?? _rtb.Font;

        private void FontUygula()
        {
            // Builds one font from the chosen family, size and the three toggles, and applies it
            // to the whole selection, so a mixed selection becomes uniform. An empty family or
            // size box falls back to the current font's family or size. TryParse on a null item
            // simply fails and keeps the base size.
            var baz = SecimFontu;
            var aile = _font.SelectedItem as string ?? baz.FontFamily.Name;
            float punto = float.TryParse(_punto.SelectedItem as string, out var p) ? p : baz.Size;
            var stil = FontStyle.Regular;
            if (_kalin.Checked) stil |= FontStyle.Bold;
            if (_italik.Checked) stil |= FontStyle.Italic;
            if (_alti.Checked) stil |= FontStyle.Underline;
            // If the Font constructor throws, for example when the family lacks the requested
            // style, the selection keeps its previous font.
            try { _rtb.SelectionFont = new Font(aile, punto, stil); } catch { }
            _rtb.Focus();
        }

        /// <summary>
        /// Runs once from the constructor and then on every selection change. A family or size with
        /// no matching item clears that combo box. The finally block resets the guard even if
        /// reading the selection throws.
        /// </summary>
        private void DurumGuncelle()
        {
            _guncelleniyor = true;
            try
            {
                var f = SecimFontu;
                _font.SelectedItem = _font.Items.Contains(f.FontFamily.Name) ? f.FontFamily.Name : null;
                var p = ((int)Math.Round(f.Size)).ToString();
                _punto.SelectedItem = _punto.Items.Contains(p) ? p : null;
                _kalin.Checked = f.Bold;
                _italik.Checked = f.Italic;
                _alti.Checked = f.Underline;
                var h = _rtb.SelectionAlignment;
                _sol.Checked = h == HorizontalAlignment.Left;
                _orta.Checked = h == HorizontalAlignment.Center;
                _sag.Checked = h == HorizontalAlignment.Right;
            }
            catch { }
            finally { _guncelleniyor = false; }
        }

        private void Kaydet()
        {
            // Both the trimmed title and the editor's plain text must be non-empty. If either is
            // empty, a warning is shown, focus moves to the offending field and nothing is written
            // to Belge.
            if (_baslik.Text.Trim().Length == 0) { Mesaj.Uyari(this, "Belge başlığı girin.", "CyvoDor"); _baslik.Focus(); return; }
            if (_rtb.Text.Trim().Length == 0) { Mesaj.Uyari(this, "Belge içeriği boş.", "CyvoDor"); _rtb.Focus(); return; }
            try
            {
                Belge.Baslik = _baslik.Text.Trim();
                // The formatted RTF is stored, not the plain text, so bold text, alignment,
                // colours and placeholders survive a reload. A document opened with Id 0 is shown
                // as new, and the Id returned by the service replaces it here.
                Belge.Icerik = _rtb.Rtf ?? "";
                Belge.Grup = _grup.Text.Trim();
                Belge.Id = IkBelgeServis.Kaydet(Belge);
                DialogResult = DialogResult.OK;
                Close();
            }
            catch (Exception ex) { Mesaj.Hata(this, ex.Message, "CyvoDor"); }
        }

        private void Vazgec()
        {
            // Confirmation is asked only when the editor's Modified flag is set or the trimmed
            // title or group differs from Belge. Otherwise the form closes at once with Cancel.
            if ((_rtb.Modified || _baslik.Text.Trim() != Belge.Baslik || _grup.Text.Trim() != Belge.Grup)
                && !Mesaj.Onay(this, "Kaydedilmemiş değişiklikler var. Vazgeçilsin mi?", "CyvoDor"))
                return;
            DialogResult = DialogResult.Cancel;
            Close();
        }
    }

    /// <summary>Tek satırlık metin girişi (ör. "Soru Alanı" adı) — CyvoDor modal stili.</summary>
    internal sealed class IkTekMetinDialog : BaseKartForm
    {
        private readonly string _baslik, _etiket;
        /// <summary>
        /// The width given here is overridden to 540 when Govde places the box.
        /// </summary>
        private readonly TextBox _kutu = IkUi.Kutu(360);
        /// <summary>
        /// Trimmed, so input made only of spaces counts as empty both here and in the editor's
        /// question-field check.
        /// </summary>
        public string Deger => _kutu.Text.Trim();
        protected override string EkranBaslik => _baslik;
        protected override string KaydetMetni => "✓  Ekle";

        public IkTekMetinDialog(string baslik, string etiket)
        {
            _baslik = baslik;
            _etiket = etiket;
            ClientSize = new Size(600, 200);
        }

        /// <summary>
        /// Builds the dialog body: a muted prompt label with the text box below it, laid out at
        /// fixed positions inside a filled panel.
        /// </summary>
        protected override Control Govde()
        {
            var p = new Panel { Dock = DockStyle.Fill, BackColor = UiTema.Panel, Padding = new Padding(4) };
            p.Controls.Add(new Label
            {
                Text = _etiket,
                Location = new Point(14, 10),
                AutoSize = true,
                ForeColor = UiTema.MetinSoluk,
                Font = new Font("Segoe UI", 9f),
            });
            _kutu.Location = new Point(14, 40);
            _kutu.Width = 540;
            _kutu.Font = new Font("Segoe UI", 10.5f);
            p.Controls.Add(_kutu);
            return p;
        }

        /// <summary>
        /// Reports true only when the trimmed input is non-empty.
        /// </summary>
        protected override bool Kaydet() => Deger.Length > 0;
    }
}
