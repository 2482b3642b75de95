/*
 * Shows one person's leave history: their entitlement entries in the upper pane, their
 * annual-leave requests in the lower pane, and a balance summary above both. Doldur rebuilds both
 * grids and the summary from IkIzinServis. It runs on Load, after the splitter is sized, and again
 * after every deletion. HakSil removes the selected entitlement, which is stored in the row's Tag,
 * once the user confirms. Escape closes the form.
 */
using Microsoft.Data.SqlClient;
using ElmeMex.Masaustu.Data;
using ElmeMex.Masaustu.IK;

namespace ElmeMex.Masaustu.Forms;

public sealed class IkIzinDetayForm : Form
{
    private readonly int _personelId;
    private readonly DataGridView _hak = IkUi.Izgara();
    private readonly DataGridView _izin = IkUi.Izgara();
    private readonly Label _ozet = new() { Dock = DockStyle.Top, Height = 30, Font = new Font("Segoe UI", 10.5f, FontStyle.Bold), ForeColor = UiTema.Metin, Padding = new Padding(10, 6, 0, 0) };

    public IkIzinDetayForm(int personelId, string ad)
    {
        _personelId = personelId;
        Text = "İzin Detayı";
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(980, 560);
        BackColor = UiTema.Panel;
        Font = new Font("Segoe UI", 10f);
        KeyPreview = true;

        IkUi.Kolon(_hak, "t", "Tarih", 10, DataGridViewContentAlignment.MiddleCenter);
        IkUi.Kolon(_hak, "tip", "Tip", 14);
        IkUi.Kolon(_hak, "yil", "Kıdem Yılı", 8, DataGridViewContentAlignment.MiddleRight);
        IkUi.Kolon(_hak, "gun", "Gün", 8, DataGridViewContentAlignment.MiddleRight);
        IkUi.Kolon(_hak, "ack", "Açıklama", 40);

        IkUi.Kolon(_izin, "tur", "İzin Türü", 18);
        IkUi.Kolon(_izin, "bas", "Başlangıç", 10, DataGridViewContentAlignment.MiddleCenter);
        IkUi.Kolon(_izin, "bit", "Bitiş", 10, DataGridViewContentAlignment.MiddleCenter);
        IkUi.Kolon(_izin, "gun", "Gün", 7, DataGridViewContentAlignment.MiddleRight);
        IkUi.Kolon(_izin, "durum", "Durum", 16);

        var bol = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal, BackColor = UiTema.Panel };
        var hakPan = new Panel { Dock = DockStyle.Fill };
        // The Fill grid is added before the docked strip and header, so it is docked last and
        // takes only the space they leave.
        hakPan.Controls.Add(_hak);
        hakPan.Controls.Add(IkUi.Serit(("Satırı Sil", UiTema.Tehlike, HakSil)));
        hakPan.Controls.Add(new Label { Text = "Hakedişler", Dock = DockStyle.Top, Height = 24, Font = new Font("Segoe UI", 10f, FontStyle.Bold), ForeColor = UiTema.Vurgu });
        bol.Panel1.Controls.Add(hakPan);

        var izinPan = new Panel { Dock = DockStyle.Fill };
        izinPan.Controls.Add(_izin);
        izinPan.Controls.Add(new Label { Text = "Yıllık İzinler", Dock = DockStyle.Top, Height = 24, Font = new Font("Segoe UI", 10f, FontStyle.Bold), ForeColor = UiTema.Vurgu });
        bol.Panel2.Controls.Add(izinPan);

        // The split container is added before the summary label and title bar so that it fills
        // whatever space those docked controls leave.
        Controls.Add(bol);
        Controls.Add(_ozet);
        Controls.Add(UiTema.BaslikBar(this, "İzin Detayı — " + ad));

        Load += (_, _) =>
        {
            // The splitter is set in Load, when the container has its real height, to half that
            // height minus 20 with a floor of 120. A height of 480 gives 220, while 200 gives 120.
            bol.SplitterDistance = Math.Max(120, bol.Height / 2 - 20);
            Doldur();
        };
    }

    private void Doldur()
    {
        _hak.Rows.Clear();
        foreach (var h in IkIzinServis.Hakedisler(_personelId))
        {
            // A HakYili of 0 or less shows as blank. The row's Tag keeps the entitlement object so
            // HakSil can read it back.
            int r = _hak.Rows.Add(h.HakTarihi.ToString("dd.MM.yyyy"), h.TipAdi, h.HakYili > 0 ? h.HakYili.ToString() : "",
                h.Gun.ToString("0.##", IkUi.Tr), h.Aciklama);
            _hak.Rows[r].Tag = h;
        }
        _izin.Rows.Clear();
        // Only leave whose type counts against annual leave (YillikIzin) is listed here.
        foreach (var z in IkIzinServis.Izinler(personelId: _personelId).Where(z => z.YillikIzin))
        {
            int r = _izin.Rows.Add(z.IzinTuruAdi, IkUi.T(z.Baslangic), IkUi.T(z.Bitis), z.Gun.ToString("0.##", IkUi.Tr), z.DurumAdi);
            // Status 3 is green, statuses that IkIzinDurum.Bekliyor treats as pending are amber,
            // and everything else is muted.
            _izin.Rows[r].Cells["durum"].Style.ForeColor = z.Durum == 3 ? Color.FromArgb(22, 163, 74)
                : IkIzinDurum.Bekliyor(z.Durum) ? Color.FromArgb(217, 119, 6) : UiTema.MetinSoluk;
        }
        var b = IkIzinServis.Bakiye(_personelId);
        // The summary is only rewritten when a balance is found, so a null result leaves the
        // previous text. The pending part appears only when Bekleyen is above zero.
        if (b != null)
            _ozet.Text = $"Toplam hak {b.Hak:0.##}  ·  kullanılan {b.Kullanilan:0.##}  ·  KALAN {b.Kalan:0.##} gün" + (b.Bekleyen > 0 ? $"  ·  onay bekleyen {b.Bekleyen:0.##}" : "");
    }

    private void HakSil()
    {
        // Does nothing when no row is selected or the row carries no entitlement.
        if (_hak.CurrentRow?.Tag is not IkIzinHakedis h) return;
        // For Tip 1 entries, the prompt warns that the "Hakedişleri Güncelle" action will write
        // them again.
        if (!Mesaj.Onay(this, $"{h.TipAdi} ({h.HakTarihi:dd.MM.yyyy}, {h.Gun:0.##} gün) silinsin mi?" + (h.Tip == 1 ? "\n\nOtomatik hakediş silinirse “Hakedişleri Güncelle” onu yeniden yazar." : ""), "CyvoDor")) return;
        IkIzinServis.HakedisSil(h);
        Doldur();
    }

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // Escape is handled here so it closes the form even while a grid has focus.
        if (keyData == Keys.Escape) { Close(); return true; }
        return base.ProcessCmdKey(ref msg, keyData);
    }
}
