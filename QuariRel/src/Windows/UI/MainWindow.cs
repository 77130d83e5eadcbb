/*
 * Builds the main form: four status labels at the top, recent job results below them, and a button
 * row that opens the login, device, technical and log windows or calls Reconnect and SignOut on
 * the host. ShowStatus fills the labels and the list from an AgentStatus and the host's results,
 * and the constructor calls it once.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace QuariRel.Windows.UI;

/// <summary>Ana pencere: dört durum satırı, son sonuçlar ve komut düğmeleri. Kapatınca gizlenir.</summary>
public sealed class MainWindow : Form
{
    private readonly AgentHost _host;
    private readonly Label[] _lines = new Label[4];
    private readonly ListView _results = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true };
    private readonly Button _technical;

    public MainWindow(AgentHost host)
    {
        _host = host;
        Text = "QuariRel " + AgentHost.Version;
        ClientSize = new Size(680, 420);
        StartPosition = FormStartPosition.CenterScreen;

        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, Padding = new Padding(6) };
        buttons.Controls.Add(NewButton("Giriş", () => new LoginDialog(host).ShowDialog(this)));
        buttons.Controls.Add(NewButton("Cihaz seç", () => new DeviceDialog(host).ShowDialog(this)));
        buttons.Controls.Add(NewButton("Yeniden bağlan", host.Reconnect));
        buttons.Controls.Add(NewButton("Oturumu kapat", host.SignOut));
        buttons.Controls.Add(_technical = NewButton("Teknik", () => new TechnicalDialog(host).ShowDialog(this)));
        buttons.Controls.Add(NewButton("Günlük", () => new LogWindow(host.Log).Show(this)));

        _results.Columns.Add("İş", 170);
        _results.Columns.Add("Sonuç", 380);
        _results.Columns.Add("Z / Fiş", 100);
        Controls.Add(_results);
        // With DockStyle.Top, the control added last docks topmost, so adding in reverse puts
        // _lines[0] on top. The list was added first, so it fills what is left.
        for (int i = _lines.Length - 1; i >= 0; i--)
            Controls.Add(_lines[i] = new Label { Dock = DockStyle.Top, Height = 26, TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(6, 0, 6, 0) });
        _lines[0].Font = new Font(Font, FontStyle.Bold);
        Controls.Add(buttons);
        ShowStatus(host.Status);
    }

    public void ShowStatus(AgentStatus status)
    {
        _lines[0].Text = status.ValsavanPos;
        _lines[0].ForeColor = TrayApp.Colour(status.Light);
        _lines[1].Text = status.Device;
        _lines[2].Text = status.Activity;
        _lines[3].Text = status.LastJob;
        // Shown only for a technician session, and rechecked on each status refresh.
        _technical.Visible = _host.Technician;

        _results.BeginUpdate();
        // Rebuilt from scratch between BeginUpdate and EndUpdate, so the list redraws once.
        _results.Items.Clear();
        foreach (var r in _host.Results.Recent(30))
            _results.Items.Add(new ListViewItem(new[] { r.JobId, r.Message, r.FNo > 0 ? r.ZNo + " / " + r.FNo : string.Empty }));
        _results.EndUpdate();
    }

    internal static Button NewButton(string text, Action click)
    {
        var button = new Button { Text = text, AutoSize = true };
        button.Click += (_, _) => click();
        return button;
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Closing only hides the window; the program goes on in the tray until Çıkış.
        if (e.CloseReason == CloseReason.UserClosing)
        {
            // Only a close by the user is cancelled; other close reasons, such as
            // Application.Exit, close the form.
            e.Cancel = true;
            Hide();
        }
        base.OnFormClosing(e);
    }
}
