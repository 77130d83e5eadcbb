/*
 * Keeps a notification-area icon and a main window in step with an agent host's status. The
 * constructor builds the menu and icon, subscribes to the host's two events, shows the current
 * status, and opens the window unless started hidden. Host events are posted to the UI
 * synchronization context, so ShowStatus and balloon tips always run on the UI thread. Exit hides
 * and disposes the icon and window, then ends the message loop.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Threading;
using System.Windows.Forms;

namespace QuariRel.Windows.UI;

/// <summary>Saatin yanındaki simge: durum ışığı, ipucu, balon bildirimleri ve ana pencere.</summary>
public sealed class TrayApp : ApplicationContext
{
    private readonly NotifyIcon _icon;
    private readonly MainWindow _window;
    private readonly SynchronizationContext _ui;
    /// <summary>
    /// One icon per Light value, drawn on first use and reused afterwards.
    /// </summary>
    private readonly Dictionary<Light, Icon> _dots = new Dictionary<Light, Icon>();

    public TrayApp(AgentHost host, bool hiddenStart)
    {
        // Captures the constructing thread, so the constructor must run on the UI thread for
        // posted callbacks to land there.
        _ui = new WindowsFormsSynchronizationContext();
        _window = new MainWindow(host);
        var menu = new ContextMenuStrip();
        menu.Items.Add("Aç", null, (_, _) => ShowWindow());
        menu.Items.Add("Çıkış", null, (_, _) => Exit());
        _icon = new NotifyIcon { ContextMenuStrip = menu, Visible = true };
        _icon.DoubleClick += (_, _) => ShowWindow();

        // Both events come from the worker thread; the screens are touched on the UI thread only.
        host.StatusChanged += status => _ui.Post(_ => ShowStatus(status), null);
        host.Notify += (title, text, warning) => _ui.Post(_ =>
            _icon.ShowBalloonTip(10000, title, text, warning ? ToolTipIcon.Warning : ToolTipIcon.Info), null);
        ShowStatus(host.Status);
        if (!hiddenStart) ShowWindow();
    }

    private void ShowStatus(AgentStatus status)
    {
        _icon.Icon = Dot(status.Light);
        // The tray tooltip holds at most 63 characters.
        var tip = "QuariRel — " + status.ValsavanPos;
        // A 70-character tip is cut to its first 63 characters.
        _icon.Text = tip.Length > 63 ? tip.Substring(0, 63) : tip;
        _window.ShowStatus(status);
    }

    private Icon Dot(Light light)
    {
        if (_dots.TryGetValue(light, out var icon)) return icon;
        using var bitmap = new Bitmap(16, 16);
        using (var g = Graphics.FromImage(bitmap))
        using (var brush = new SolidBrush(Colour(light)))
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.FillEllipse(brush, 1, 1, 14, 14);
        }
        // Stores the new icon in the cache and returns it in one expression.
        return _dots[light] = Icon.FromHandle(bitmap.GetHicon());
    }

    /// <summary>
    /// Any value other than Green or Yellow shows as Firebrick.
    /// </summary>
    public static Color Colour(Light light) =>
        light == Light.Green ? Color.ForestGreen : light == Light.Yellow ? Color.Goldenrod : Color.Firebrick;

    private void ShowWindow()
    {
        _window.Show();
        // Restores a minimized window before bringing it to the front.
        _window.WindowState = FormWindowState.Normal;
        _window.Activate();
    }

    private void Exit()
    {
        // Hidden first so the icon leaves the tray before disposal.
        _icon.Visible = false;
        _icon.Dispose();
        _window.Dispose();
        ExitThread();
    }
}
