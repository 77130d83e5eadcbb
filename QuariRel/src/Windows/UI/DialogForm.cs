/*
 * Base form for the program's dialogs: a two-column grid of fields, a red message line and a
 * button bar, which subclasses fill through Row, AddButton and Say. The order of adding controls
 * matters, because WinForms docks the last-added control first. So the buttons take the bottom
 * edge, the message sits just above them, and the grid fills whatever remains.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace QuariRel.Windows.UI;

/// <summary>Ekranların ortak kalıbı: etiketli alan satırları, bir mesaj satırı ve sağda düğmeler.</summary>
public class DialogForm : Form
{
    private readonly TableLayoutPanel _grid = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, Padding = new Padding(8) };
    /// <summary>
    /// With right-to-left flow, the first button added sits at the far right. In DeviceDialog, Seç
    /// is rightmost and Vazgeç is to its left.
    /// </summary>
    private readonly FlowLayoutPanel _buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(6) };
    private readonly Label _message = new Label { Dock = DockStyle.Bottom, Height = 44, Padding = new Padding(8, 0, 8, 0), ForeColor = Color.Firebrick };

    protected DialogForm(string title, int height)
    {
        Text = title;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(520, height);
        // The first column sizes itself to the widest label, and the second takes all remaining
        // width.
        _grid.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        _grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        Controls.Add(_grid);
        Controls.Add(_message);
        Controls.Add(_buttons);
    }

    /// <summary>Adds a labelled field; without a label the field takes the whole row.</summary>
    protected T Row<T>(string label, T field) where T : Control
    {
        field.Dock = DockStyle.Fill;
        if (label != null) _grid.Controls.Add(new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left });
        _grid.Controls.Add(field);
        // The grid fills cells left to right, so a label and its field share one row. A field
        // without a label spans both columns so that it, too, fills a row alone.
        if (label == null) _grid.SetColumnSpan(field, 2);
        return field;
    }

    protected Button AddButton(string text, Action click)
    {
        var button = MainWindow.NewButton(text, click);
        _buttons.Controls.Add(button);
        return button;
    }

    protected void Say(string text) => _message.Text = text;
}
