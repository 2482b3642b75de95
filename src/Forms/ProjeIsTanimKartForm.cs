/*
 * Dialog for adding or editing a single work definition (a name plus an order number); passing
 * null to the constructor means a new record, otherwise an edit. The base form calls Govde for the
 * layout, Yukle to fill the fields from the given record, and Kaydet to validate and hand a new
 * record object to the service.
 */
using ElmeMex.Masaustu.Auth;
using ElmeMex.Masaustu.InsaatProje;

namespace ElmeMex.Masaustu.Forms
{
    /// <summary>Yapılan iş tanımı ekle/düzelt kartı — adı + sırası.</summary>
    public sealed class ProjeIsTanimKartForm : BaseKartForm
    {
        private readonly ProjeIsTanim? _t;
        protected override string EkranBaslik => _t == null ? "Yeni İş Tanımı" : "İş Tanımı Düzelt";

        private readonly TextBox _adi = TanimUi.Kutu(320);
        private readonly NumericUpDown _sira = new NumericUpDown
        {
            Minimum = 0,
            Maximum = 999,
            DecimalPlaces = 0,
            Width = 120,
            Font = new Font("Segoe UI", 10F),
        };

        public ProjeIsTanimKartForm(ProjeIsTanim? t)
        {
            _t = t;
            ClientSize = new Size(500, 220);
        }

        protected override Control Govde()
        {
            var govde = new Panel { Dock = DockStyle.Fill, BackColor = UiTema.Panel, Padding = new Padding(16) };
            TanimUi.Satir(govde, "İş Adı", _adi, 0);
            TanimUi.Satir(govde, "Sıra", _sira, 1);
            return govde;
        }

        protected override void Yukle()
        {
            if (_t == null) return;
            _adi.Text = _t.Adi;
            // NumericUpDown throws if Value is outside 0..999, so a stored order such as 1200 is
            // shown, and would be saved, as 999.
            _sira.Value = Math.Clamp(_t.Sira, 0, 999);
        }

        protected override bool Kaydet()
        {
            var adi = _adi.Text.Trim();
            if (adi.Length == 0)
            {
                Uyar("İş adı boş olamaz.", _adi);
                return false;
            }
            // Id is 0 for a new record and keeps the existing Id when editing; a new object is
            // built instead of changing _t.
            var t = new ProjeIsTanim { Id = _t?.Id ?? 0, Adi = adi, Sira = (int)_sira.Value };
            InsaatProjeServis.IsTanimKaydet(t);
            return true;
        }
    }
}
