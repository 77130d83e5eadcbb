/*
 * Runs AgentHost end to end through AgentBench. It checks what device choice, the technical
 * override and sign-out change in Host.Status, Host.Session and the saved settings. Each test
 * starts the host, logs in, and then uses WaitFor, because the states are reached asynchronously.
 */
using System.Linq;
using System.Threading.Tasks;
using QuariRel.Windows;
using Xunit;

namespace QuariRel.Tests
{
    /// <summary>What the device, technical and sign-out screens ask of AgentHost.</summary>
    public class ScreenJobTests
    {
        [Fact]
        public async Task A_device_chosen_in_a_branch_with_two_connects_to_that_one()
        {
            // Branch sahil has two wired devices, so the status asks for a choice first.
            using var bench = new AgentBench().Start().Login("sahil");
            AgentBench.WaitFor(() => bench.Host.Status.Device.StartsWith("Panelde 2 kablolu cihaz var"), "seçim isteği");
            var devices = await bench.Host.DevicesAsync();
            // Choosing Bar kasası saves serial JH20000001 with a usb connection, and the session
            // finds it on COM3.
            bench.Host.SelectDevice(devices.Single(d => d.Name == "Bar kasası"));
            AgentBench.WaitFor(() => bench.Host.Session.Paired, "bağlantı");
            Assert.Equal("COM3", bench.Host.Session.FoundComPort);
            Assert.Equal(("JH20000001", "usb"), (bench.Settings.DeviceSerial, bench.Settings.DeviceConnection));
        }

        [Fact]
        public async Task The_technical_override_connects_over_its_port_until_a_device_is_chosen_again()
        {
            using var bench = new AgentBench().Start().Login();
            AgentBench.WaitFor(() => bench.Host.Session.Paired, "Wi-Fi bağlantısı");
            // The override fields are set in place and saved, then Reconnect makes the host
            // connect with them.
            var o = bench.Settings.Override;
            (o.Enabled, o.Connection, o.ComPort) = (true, "usb", "COM3");
            bench.Settings.Save();
            bench.Host.Reconnect();
            AgentBench.WaitFor(() => bench.Host.Session.FoundComPort == "COM3", "USB bağlantısı");
            AgentBench.WaitFor(() => bench.Host.Status.Device.EndsWith("(USB COM3) — teknik ekrandaki geçici ayar"), "durum satırı");

            // Choosing a device again turns the override off. The plan returns to Wi-Fi on the
            // device IP and port 7500, and FoundComPort ends up empty.
            bench.Host.SelectDevice((await bench.Host.DevicesAsync())[0]);
            Assert.False(bench.Settings.Override.Enabled);
            Assert.Equal("Wi-Fi 127.0.0.1:7500", bench.Host.CurrentPlan().ToString());
            AgentBench.WaitFor(() => bench.Host.Session.Paired && bench.Host.Session.FoundComPort == "", "Wi-Fi'ye dönüş");
        }

        [Fact]
        public async Task Signing_out_turns_the_top_line_red()
        {
            using var bench = new AgentBench().Start().Login();
            // Waiting for a connected status first means the sign-out change is seen as a real
            // transition.
            AgentBench.WaitFor(() => bench.Host.Status.ValsavanPos.StartsWith("Bağlı"), "giriş");
            bench.Host.SignOut();
            AgentBench.WaitFor(() => bench.Host.Status.ValsavanPos == "ValsavanPos girişi yapılmadı.", "çıkış");
            Assert.Equal(Light.Red, bench.Host.Status.Light);
            // SignOut also removes the stored login from Settings.
            Assert.False(bench.Settings.HasLogin);
        }
    }
}
