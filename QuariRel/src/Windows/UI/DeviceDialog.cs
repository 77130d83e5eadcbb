/*
 * Lists the wired devices the server has defined for the branch and passes the one the user picks
 * to the host. The list loads asynchronously when the form opens, so Seç can be pressed before any
 * rows exist and then only asks for a selection. Each row's Tag holds its WiredDevice, which is
 * what SelectDevice receives.
 */
using System.Windows.Forms;
using QuariRel.Core.Link;

namespace QuariRel.Windows.UI;

/// <summary>Panelde şubeye tanımlı kablolu cihazlardan bu bilgisayara bağlı olanı seçtirir.</summary>
public sealed class DeviceDialog : DialogForm
{
    private readonly ListView _devices;

    public DeviceDialog(AgentHost host) : base("Cihaz seç", 300)
    {
        _devices = Row(null, new ListView { View = View.Details, FullRowSelect = true, MultiSelect = false, Height = 190 });
        _devices.Columns.Add("Seri no", 110);
        _devices.Columns.Add("Ad", 150);
        _devices.Columns.Add("Bağlantı", 80);
        _devices.Columns.Add("Adres", 150);
        AcceptButton = AddButton("Seç", () =>
        {
            if (_devices.SelectedItems.Count == 0) { Say("Listeden bir cihaz seçin."); return; }
            host.SelectDevice((WiredDevice)_devices.SelectedItems[0].Tag);
            DialogResult = DialogResult.OK;
        });
        AddButton("Vazgeç", Close);

        Load += async (_, _) =>
        {
            Say("Cihazlar okunuyor…");
            try
            {
                var devices = await host.DevicesAsync();
                foreach (var d in devices)
                    _devices.Items.Add(new ListViewItem(new[] { d.Serial, d.Name, d.Connection, d.Connection == "usb" ? d.ComPort : d.Ip + ":" + d.Port }) { Tag = d });
                // The empty string clears the "reading" message once rows are on screen.
                Say(devices.Count == 0 ? "Panelde bu şubeye tanımlı kablolu cihaz yok." : string.Empty);
            }
            catch (ApiException ex)
            {
                Say(ex.Message);
            }
        };
    }
}
