/*
 * Sets up shared services at startup: DataDir comes from MPOCZTA_DATA or the local application
 * data folder, then the database and the IMAP sync service are created under it. Passwords are
 * stored only in DPAPI-encrypted form and are decrypted per account when the sync service asks for
 * them.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using MPoczta.Core;
using MPoczta.Data;
using MPoczta.Sync;

namespace MPoczta.App;

public sealed class DpapiProtector : IPasswordProtector
{
    /// <summary>
    /// Uses the current Windows user's DPAPI key with no extra entropy, so only that user can
    /// decrypt; Base64 makes the encrypted bytes storable as text.
    /// </summary>
    public string Protect(string plain) => Convert.ToBase64String(
        ProtectedData.Protect(Encoding.UTF8.GetBytes(plain), null, DataProtectionScope.CurrentUser));

    public string Unprotect(string protectedText) => Encoding.UTF8.GetString(
        ProtectedData.Unprotect(Convert.FromBase64String(protectedText), null, DataProtectionScope.CurrentUser));
}

public static class AppServices
{
    public static string DataDir { get; private set; } = "";
    public static DpapiProtector Protector { get; } = new();
    public static MailDatabase Db { get; private set; } = null!;
    public static ImapSyncService Sync { get; private set; } = null!;
    public static string PreviewDir => Path.Combine(DataDir, "preview");
    public static string WebViewDir => Path.Combine(DataDir, "webview2");
    public static string UpdatesDirectory => Path.Combine(DataDir, "updates");

    /// <summary>
    /// Must run before Db or Sync is read, since both start as null. Creating PreviewDir also
    /// creates DataDir as its parent.
    /// </summary>
    public static void Init()
    {
        DataDir = Environment.GetEnvironmentVariable("MPOCZTA_DATA")
                  ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MPoczta");
        Directory.CreateDirectory(PreviewDir);
        Db = new MailDatabase(Path.Combine(DataDir, "mpoczta.db"));
        Sync = new ImapSyncService(Db, a => Protector.Unprotect(a.PasswordProtected), Path.Combine(DataDir, "mail"));
    }
}

public partial class App : System.Windows.Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        try { AppServices.Init(); }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show("Nie można uruchomić MPoczta:\n" + ex.Message, "MPoczta", MessageBoxButton.OK, MessageBoxImage.Error);
            // base.OnStartup is skipped, and exit code 1 signals the failure.
            Shutdown(1); return;
        }
        base.OnStartup(e);
    }
}
