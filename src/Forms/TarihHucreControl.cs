/*
 * Gives a DataGridView a date column whose cell value is a "dd.MM.yyyy" string, with the empty
 * string meaning no date. While a cell is edited, the grid hosts a DateTimePicker with a checkbox,
 * where unchecked stands for the empty date. The cell hands its formatted text to the control,
 * which parses it with the Turkish culture. The control returns the same text format when asked
 * for its value. Any value change or click marks the grid's current cell dirty.
 */
using System;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Windows.Forms;

namespace ElmeMex.Masaustu.Forms;

/// <summary>
/// DataGridView hücrelerinde tarih düzenlemek için kolon; hücrenin düzenleyicisi onay kutulu bir
/// DateTimePicker'dır (boş tarih = onay kutusu kapalı).
/// </summary>
public sealed class TarihHucreKolonu : DataGridViewColumn
{
    public TarihHucreKolonu() : base(new TarihHucreCell())
    {
    }

    public override DataGridViewCell? CellTemplate
    {
        get { return base.CellTemplate; }
        set
        {
            // Null is accepted; any template of another type throws.
            if (value != null && value is not TarihHucreCell)
            {
                throw new System.InvalidCastException("CellTemplate bir TarihHucreCell olmalı.");
            }
            base.CellTemplate = value;
        }
    }
}

public sealed class TarihHucreCell : DataGridViewTextBoxCell
{
    public override Type EditType => typeof(TarihHucreEditingControl);

    /// <summary>Değer "dd.MM.yyyy" metni olarak taşınır; boş tarih boş metindir.</summary>
    public override Type ValueType => typeof(string);

    public override void InitializeEditingControl(int rowIndex, object? initialFormattedValue, DataGridViewCellStyle dataGridViewCellStyle)
    {
        base.InitializeEditingControl(rowIndex, initialFormattedValue, dataGridViewCellStyle);
        if (DataGridView?.EditingControl is TarihHucreEditingControl denetim)
        {
            // A non-string initial value is treated as empty, which leaves the picker unchecked.
            denetim.EditingControlFormattedValue = initialFormattedValue as string ?? "";
        }
    }
}

public sealed class TarihHucreEditingControl : DateTimePicker, IDataGridViewEditingControl
{
    private DataGridView? _dataGridView;
    private bool _valueChanged;

    /// <summary>
    /// One culture is used for both parsing and formatting, so the text read back uses the same day
    /// and month order it was read in.
    /// </summary>
    private static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");

    public TarihHucreEditingControl()
    {
        Format = DateTimePickerFormat.Custom;
        ShowCheckBox = true;
        // A new editor starts as an empty date.
        Checked = false;
    }

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public DataGridView? EditingControlDataGridView { get => _dataGridView; set => _dataGridView = value; }

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public int EditingControlRowIndex { get; set; }

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public bool EditingControlValueChanged { get => _valueChanged; set => _valueChanged = value; }

    public Cursor EditingPanelCursor => Cursors.Default;
    public bool RepositionEditingControlOnValueChange => false;

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public object? EditingControlFormattedValue
    {
        get => GetEditingControlFormattedValue(DataGridViewDataErrorContexts.Formatting);
        [param: AllowNull]
        set
        {
            string metin = (value as string ?? "").Trim();
            // Empty or unparsable text only clears the checkbox and leaves Value as it was. The
            // getter still returns "" because it looks only at Checked.
            if (metin.Length > 0 && DateTime.TryParse(metin, Tr, DateTimeStyles.None, out DateTime tarih))
            {
                Checked = true;
                Value = tarih;
                return;
            }
            Checked = false;
        }
    }

    public object? GetEditingControlFormattedValue(DataGridViewDataErrorContexts context)
    {
        // An unchecked picker yields "" whatever its Value is, which is how an empty date goes
        // back to the cell.
        return !Checked ? "" : Value.ToString("dd.MM.yyyy", Tr);
    }

    public void ApplyCellStyleToEditingControl(DataGridViewCellStyle dataGridViewCellStyle)
    {
        Font = dataGridViewCellStyle.Font;
        ForeColor = dataGridViewCellStyle.ForeColor;
        CalendarForeColor = dataGridViewCellStyle.ForeColor;
        CalendarMonthBackground = dataGridViewCellStyle.BackColor;
    }

    public bool EditingControlWantsInputKey(Keys key, bool dataGridViewWantsInputKey)
    {
        // Modifier bits are masked off so Shift or Ctrl with an arrow key is still kept.
        Keys k = key & Keys.KeyCode;
        // Left, Right, Home and End stay with the picker to move between date sections. Any other
        // key goes to the grid whenever the grid wants it.
        return k switch
        {
            Keys.Left or Keys.Right or Keys.Home or Keys.End => true,
            _ => !dataGridViewWantsInputKey,
        };
    }

    public void PrepareEditingControlForEdit(bool selectAll)
    {
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        // A digit typed into an empty date ticks the checkbox first, so typing starts a date
        // without clicking the box.
        if (!Checked && ((e.KeyCode >= Keys.D0 && e.KeyCode <= Keys.D9) || (e.KeyCode >= Keys.NumPad0 && e.KeyCode <= Keys.NumPad9)))
        {
            Checked = true;
        }
        base.OnKeyDown(e);
    }

    protected override void OnValueChanged(EventArgs e)
    {
        _valueChanged = true;
        // Marking the cell dirty makes the grid treat the edit as a pending change, so it is
        // committed when editing ends.
        _dataGridView?.NotifyCurrentCellDirty(true);
        base.OnValueChanged(e);
    }

    protected override void OnClick(EventArgs e)
    {
        // A click also marks the cell dirty, even when it raises no ValueChanged.
        base.OnClick(e);
        _valueChanged = true;
        _dataGridView?.NotifyCurrentCellDirty(true);
    }
}
