/*
 * Shows the text that log.Tail(500) returns in a read-only, unwrapped monospace box. Each line the
 * log's Written event reports is then appended, and the view scrolls to the end when the window is
 * first shown.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using QuariRel.Core.Util;

namespace QuariRel.Windows.UI;

/// <summary>Bugünün günlüğü; yeni satırlar yazıldıkça eklenir.</summary>
public sealed class LogWindow : Form
{
    public LogWindow(FileLog log)
    {
        Text = "Günlük";
        ClientSize = new Size(820, 440);
        var box = new TextBox
        {
            Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, WordWrap = false,
            ScrollBars = ScrollBars.Both, Font = new Font(FontFamily.GenericMonospace, 9), Text = log.Tail(500),
        };
        Controls.Add(box);

        // Lines are written on the worker thread.
        Action<string> written = line =>
        {
            // Lines that arrive before the window handle exists are dropped, since BeginInvoke
            // needs a handle; the append itself runs on the UI thread.
            if (IsHandleCreated) BeginInvoke((Action)(() => box.AppendText(Environment.NewLine + line)));
        };
        log.Written += written;
        FormClosed += (_, _) => log.Written -= written;
        Shown += (_, _) =>
        {
            box.SelectionStart = box.TextLength;
            box.ScrollToCaret();
        };
    }
}
