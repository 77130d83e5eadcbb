/*
 * Enforces a single running instance with a named global mutex, then loads settings, builds the
 * agent host and sends UI-thread and unhandled exceptions to the host log. It makes sure
 * auto-start points at this executable, starts the host and runs the tray loop. The mutex and host
 * are disposed only after Application.Run returns.
 */
using System;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using QuariRel.Core.Config;
using QuariRel.Windows;
using QuariRel.Windows.UI;

namespace QuariRel.App;

/// <summary>Tek örnek denetimi, ayar yükleme, hata günlüğü ve otomatik başlatmayı ayarlayıp tepsiyi çalıştırır.</summary>
public static class Entry
{
    public static int Run(string[] args)
    {
        // The mutex stays owned for all of Run, so a later launch gets created false.
        using var mutex = new Mutex(true, @"Global\QuariRel", out bool created);
        if (!created)
        {
            MessageBox.Show("QuariRel zaten çalışıyor (saatin yanındaki simge).",
                "QuariRel", MessageBoxButtons.OK, MessageBoxIcon.Information);
            // A duplicate launch also exits with code 0.
            return 0;
        }

        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);

        AgentSettings settings = AgentSettings.Load();
        using var host = new AgentHost(settings);
        Application.ThreadException += (_, e) => host.Log.Write("Arayüz hatası: " + e.Exception);
        AppDomain.CurrentDomain.UnhandledException += (_, e) => host.Log.Write("Beklenmeyen hata: " + e.ExceptionObject);

        try
        {
            // Auto-start is re-registered when it is missing or points to another path. A failure
            // is only logged, and startup goes on.
            if (!AutoStart.IsEnabled() || !AutoStart.PointsTo(Application.ExecutablePath))
                AutoStart.Enable(Application.ExecutablePath);
        }
        catch (Exception ex) { host.Log.Write("Otomatik başlatma ayarlanamadı: " + ex.Message); }

        host.Start();
        // The "--tepsi" argument is matched in any position and ignoring case.
        bool hiddenStart = args.Any(a => string.Equals(a, "--tepsi", StringComparison.OrdinalIgnoreCase));
        Application.Run(new TrayApp(host, hiddenStart));
        return 0;
    }
}
