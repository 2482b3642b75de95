/*
 * Provides a read-only account picker made of a text box and two buttons. F1, a double-click or
 * the "…" button opens CariIslemForm.HesapSecDialog. The "✕" button clears the choice. HesapId
 * holds the chosen account, with 0 meaning none. Degisti is raised only for changes the user
 * makes, while Ata sets the value silently for loading a record.
 */
using Satis = ElmeMex.Masaustu.Satis;

namespace ElmeMex.Masaustu.Forms;

/// <summary>Salt okunur hesap seçim kutusu — F1, çift tık veya «…» ile
/// <c>CariIslemForm.HesapSecDialog</c> açılır, «✕» seçimi temizler.</summary>
internal sealed class EmlakHesapKutu : Panel
{
    private readonly TextBox _kutu;
    /// <summary>
    /// 0 means no account is selected; Ata never stores a negative id.
    /// </summary>
    public int HesapId { get; private set; }
    public string Metin => _kutu.Text;

    /// <summary>
    /// Raised after the user picks or clears an account; Ata does not raise it.
    /// </summary>
    public event Action? Degisti;

    private readonly PosButton _sec = new() { Text = "…", Font = new Font("Segoe UI", 9F, FontStyle.Bold), TabStop = false };
    private readonly PosButton _sil = new() { Text = "✕", Font = new Font("Segoe UI", 9F), TabStop = false };

    public EmlakHesapKutu(int genislik)
    {
        Size = new Size(genislik, 28);
        BackColor = Color.Transparent;
        // The 70 pixels left over fit two 32-pixel buttons: for genislik 300 the box is 230 wide,
        // with buttons at 232 and 266.
        _kutu = UretimUi.Kutu(genislik - 70);
        _kutu.ReadOnly = true;
        _kutu.TabStop = true;
        _kutu.BackColor = UiTema.KutuZemin;
        _kutu.Cursor = Cursors.Hand;
        UiTema.Ipucu(_kutu, "F1 / … ile hesap seçin");
        _kutu.Location = new Point(0, 0);
        _sec.Size = new Size(32, 26);
        _sec.Location = new Point(genislik - 68, 0);
        _sil.Size = new Size(32, 26);
        _sil.Location = new Point(genislik - 34, 0);
        Controls.Add(_kutu);
        Controls.Add(_sec);
        Controls.Add(_sil);

        _sec.Click += (_, _) => Sec();
        _kutu.DoubleClick += (_, _) => Sec();
        _kutu.KeyDown += (_, e) => { if (e.KeyCode == Keys.F1) { e.Handled = true; Sec(); } };
        _sil.Click += (_, _) =>
        {
            // Clearing an already empty box raises no event.
            if (HesapId == 0) return;
            HesapId = 0; _kutu.Text = "";
            Degisti?.Invoke();
        };
    }

    public void Etkin(bool acik)
    {
        // Sec checks _sec.Enabled, so disabling also blocks F1 and double-click, not only the
        // buttons.
        _sec.Enabled = _sil.Enabled = acik;
        _kutu.BackColor = acik ? UiTema.KutuZemin : Color.FromArgb(241, 245, 249);
    }

    /// <summary>Kimlik sıfırdan büyükse kimliği ve metni yazar, değilse kutuyu boşaltır.</summary>
    public void Ata(int id, string metin) { HesapId = id > 0 ? id : 0; _kutu.Text = HesapId > 0 ? metin : ""; }

    private void Sec()
    {
        // Without a host form no dialog can be owned, so nothing happens.
        if (!_sec.Enabled || FindForm() is not { } f) return;
        var h = CariIslemForm.HesapSecDialog.Sec(f);
        // A cancelled dialog leaves the current selection unchanged.
        if (h == null) return;
        HesapId = h.HesapId;
        // Shows "code — name", or only the name when the account has no code.
        _kutu.Text = h.Kodu.Length > 0 ? h.Kodu + " — " + h.Ad : h.Ad;
        Degisti?.Invoke();
    }
}
