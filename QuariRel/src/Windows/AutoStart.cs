/*
 * Turns start-up at sign-in on by writing a command that launches the given executable with
 * "--tepsi" under the current user's Run key, reports whether an entry exists, and checks whether
 * that entry names a given path.
 */
using System;
using Microsoft.Win32;

namespace QuariRel.Windows
{
    /// <summary>
    /// Açılışta çalıştırma — HKCU Run anahtarı (yönetici gerektirmez).
    /// </summary>
    public static class AutoStart
    {
        private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private const string Name = "QuariRel";

        public static void Enable(string exePath)
        {
            using (var key = Registry.CurrentUser.CreateSubKey(RunKey))
            {
                if (key == null) return;
                key.SetValue(Name, "\"" + exePath + "\" --tepsi");
            }
        }

        public static bool IsEnabled()
        {
            using (var key = Registry.CurrentUser.OpenSubKey(RunKey))
                return key?.GetValue(Name) != null;
        }

        /// <summary>Kayıtlı komut bu programı ve bu konumu mu gösteriyor?</summary>
        public static bool PointsTo(string exePath)
        {
            using (var key = Registry.CurrentUser.OpenSubKey(RunKey))
            {
                var value = key?.GetValue(Name) as string;
                // A case-insensitive substring match: an entry pointing to another folder gives
                // false here while IsEnabled still gives true.
                return value != null && value.IndexOf(exePath, StringComparison.OrdinalIgnoreCase) >= 0;
            }
        }
    }
}
