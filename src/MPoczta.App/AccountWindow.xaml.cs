/*
 * Backs the account setup dialog. Leaving the address box prefills empty user, name and host
 * fields from the address's domain. Save checks the form, builds an Account, awaits a live
 * connection test, then encrypts the password and stores the account. The window closes with a
 * true result only when all of that succeeds; any exception keeps it open with the error shown.
 */
using System.Windows;
using System.Windows.Controls;
using MPoczta.Core;

namespace MPoczta.App;

public partial class AccountWindow : Window
{
    public AccountWindow() => InitializeComponent();

    private void AddressBox_LostFocus(object sender, RoutedEventArgs e)
    {
        string address = AddressBox.Text.Trim();
        int at = address.IndexOf('@');
        if (at <= 0 || at == address.Length - 1) return;
        string domain = address[(at + 1)..];
        var host = $"mail.{domain}";
        // Only blank fields are filled, so values the user already typed are never overwritten.
        if (string.IsNullOrWhiteSpace(UserBox.Text)) UserBox.Text = address;
        if (string.IsNullOrWhiteSpace(NameBox.Text)) NameBox.Text = address;
        if (string.IsNullOrWhiteSpace(ImapHostBox.Text)) ImapHostBox.Text = host;
        if (string.IsNullOrWhiteSpace(SmtpHostBox.Text)) SmtpHostBox.Text = host;
    }

    /// <summary>
    /// Index 0 means STARTTLS; every other index, including -1 for no selection, yields TLS.
    /// </summary>
    private static ConnectionSecurity SecurityOf(ComboBox box)
        => box.SelectedIndex == 0 ? ConnectionSecurity.StartTls : ConnectionSecurity.Tls;

    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        MessageText.Text = "";
        if (!int.TryParse(ImapPortBox.Text, out int imapPort) || !int.TryParse(SmtpPortBox.Text, out int smtpPort) ||
            string.IsNullOrWhiteSpace(AddressBox.Text) || string.IsNullOrWhiteSpace(UserBox.Text) ||
            string.IsNullOrWhiteSpace(ImapHostBox.Text) || string.IsNullOrWhiteSpace(SmtpHostBox.Text) ||
            PasswordBox.Password.Length == 0)
        {
            MessageText.Text = "Uzupełnij wszystkie pola (porty muszą być liczbami).";
            return;
        }
        string password = PasswordBox.Password;
        var account = new Account
        {
            Name = string.IsNullOrWhiteSpace(NameBox.Text) ? AddressBox.Text.Trim() : NameBox.Text.Trim(),
            Address = AddressBox.Text.Trim(),
            Username = UserBox.Text.Trim(),
            ImapHost = ImapHostBox.Text.Trim(), ImapPort = imapPort, ImapSecurity = SecurityOf(ImapSecurityBox),
            SmtpHost = SmtpHostBox.Text.Trim(), SmtpPort = smtpPort, SmtpSecurity = SecurityOf(SmtpSecurityBox),
        };
        // Disabled during the awaited test so a second click cannot add the account twice; it is
        // re-enabled only on failure.
        SaveButton.IsEnabled = false;
        MessageText.Foreground = System.Windows.Media.Brushes.Gray;
        MessageText.Text = "Sprawdzanie połączenia…";
        try
        {
            // Weryfikuj poświadczenia BEZ zapisanego hasła (dopiero potem zapis konta).
            await AppServices.Sync.TestConnectionAsync(account, password);
            account.PasswordProtected = AppServices.Protector.Protect(password);
            AppServices.Db.AddAccount(account);
            DialogResult = true;
        }
        catch (Exception ex)
        {
            MessageText.Foreground = System.Windows.Media.Brushes.DarkRed;
            MessageText.Text = "Nie udało się połączyć: " + ex.Message;
            SaveButton.IsEnabled = true;
        }
    }
}
