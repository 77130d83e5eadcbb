/*
 * Edits host.Settings.Override directly. Kaydet copies the fields into it, saves the settings,
 * reconnects and shows the new plan. Bağlantıyı dene runs Echo on the device through host.Run and
 * shows the Z and last receipt numbers, or the error code as described by the device.
 */
using System.Windows.Forms;

namespace QuariRel.Windows.UI;

/// <summary>Teknik ekran: paneldeki ayarın yerine geçici bağlantı ayarı ve cihaz bağlantı denemesi.</summary>
public sealed class TechnicalDialog : DialogForm
{
    public TechnicalDialog(AgentHost host) : base("Teknik", 300)
    {
        var o = host.Settings.Override;
        var enabled = Row(null, new CheckBox { Text = "Geçici bağlantı ayarını kullan", Checked = o.Enabled });
        var connection = Row("Bağlantı", new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Items = { "wifi", "usb" } });
        // Any stored value other than usb, null included, shows as wifi, and Kaydet would then
        // save it as wifi.
        connection.SelectedItem = o.Connection == "usb" ? "usb" : "wifi";
        var ip = Row("IP adresi", new TextBox { Text = o.Ip });
        var port = Row("Port", new NumericUpDown { Maximum = 65535, Value = o.Port });
        var comPort = Row("COM port", new TextBox { Text = o.ComPort });
        var baudRate = Row("Baud", new NumericUpDown { Maximum = 1000000, Value = o.BaudRate });
        var plan = Row("Şu anki bağlantı", new Label { AutoSize = true, Text = host.CurrentPlan().ToString() });

        AddButton("Kaydet", () =>
        {
            // The override changes only here, so closing without Kaydet leaves the settings as
            // they were.
            o.Enabled = enabled.Checked;
            o.Connection = (string)connection.SelectedItem;
            o.Ip = ip.Text.Trim();
            o.Port = (int)port.Value;
            o.ComPort = comPort.Text.Trim();
            o.BaudRate = (int)baudRate.Value;
            host.Settings.Save();
            host.Reconnect();
            plan.Text = host.CurrentPlan().ToString();
            Say("Kaydedildi; cihaza yeniden bağlanılıyor.");
        });
        AddButton("Bağlantıyı dene", async () =>
        {
            Say("Cihaza soruluyor…");
            // The register is only touched on the worker thread; the window waits without blocking.
            Say(await host.Run(() =>
            {
                var code = host.Session.Device.Echo(out var echo);
                // A code of 0 means the register answered and echo holds its counters; any other
                // code is turned into text by Describe.
                return code == 0
                    ? "Cihaz yanıt verdi: Z " + echo.ZNo + ", son fiş " + echo.FNo + "."
                    : "Cihaz yanıt vermedi: " + host.Session.Device.Describe(code);
            }));
        });
        AddButton("Kapat", Close);
    }
}
