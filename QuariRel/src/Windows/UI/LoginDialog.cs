/*
 * Collects the tenant host, username and password, stores the trimmed host in settings, then
 * awaits AgentHost.LoginAsync with the selected branch id, or an empty string while no branch is
 * chosen. If the server asks for a branch, the branch box is filled and enabled and the user
 * presses Giriş again. Success sets DialogResult to OK; an ApiException's message is shown in the
 * dialog.
 */
using System.Linq;
using System.Windows.Forms;
using QuariRel.Core.Link;

namespace QuariRel.Windows.UI;

/// <summary>ValsavanPos girişi: işletme adresi, kullanıcı, şifre; sunucu isterse şube seçimi.</summary>
public sealed class LoginDialog : DialogForm
{
    private readonly AgentHost _host;
    private readonly TextBox _tenant;
    private readonly TextBox _username;
    private readonly TextBox _password;
    private readonly ComboBox _branch;

    public LoginDialog(AgentHost host) : base("ValsavanPos girişi", 230)
    {
        _host = host;
        _tenant = Row("İşletme adresi", new TextBox { Text = host.Settings.TenantHost });
        _username = Row("Kullanıcı adı", new TextBox { Text = host.Settings.Username });
        _password = Row("Şifre", new TextBox { UseSystemPasswordChar = true });
        _branch = Row("Şube", new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Enabled = false });
        AcceptButton = AddButton("Giriş", Login);
        AddButton("Vazgeç", Close);
    }

    private async void Login()
    {
        // The password is not trimmed, so spaces alone count as a password; host and username need
        // a non-blank character.
        if (_tenant.Text.Trim().Length == 0 || _username.Text.Trim().Length == 0 || _password.Text.Length == 0)
        {
            Say("İşletme adresi, kullanıcı adı ve şifre gerekli.");
            return;
        }
        _host.Settings.TenantHost = _tenant.Text.Trim();
        Enabled = false;
        Say("Giriş yapılıyor…");
        try
        {
            var result = await _host.LoginAsync(_username.Text, _password.Text, (_branch.SelectedItem as Branch)?.Id ?? string.Empty);
            if (result.RequiresBranchSelection)
            {
                _branch.Items.Clear();
                _branch.Items.AddRange(result.Branches.ToArray<object>());
                // Preselecting the first branch means the next press sends its id even if the user
                // picks nothing.
                _branch.SelectedIndex = 0;
                _branch.Enabled = true;
                Say("Şubeyi seçip yeniden Giriş'e basın.");
                return;
            }
            DialogResult = DialogResult.OK;
        }
        catch (ApiException ex)
        {
            Say(ex.Message);
        }
        finally
        {
            Enabled = true;
        }
    }
}
