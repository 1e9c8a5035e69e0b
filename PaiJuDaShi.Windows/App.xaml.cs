using System.Windows;

namespace PaiJuDaShi.Windows;

public partial class App
{
    /// <summary>Opens the main window over the account service and the saved session.</summary>
    protected override void OnStartup(StartupEventArgs e) {
        base.OnStartup(e);
        MainWindow = new MainWindow(AccountClient.Production, new AccountStore());
        MainWindow.Show();
    }
}
