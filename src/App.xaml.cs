using System.Windows;
using System.Windows.Threading;
using SyvaLor.Data;
using SyvaLor.Licensing;
using SyvaLor.Services;
using SyvaLor.Views;

namespace SyvaLor;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // Une erreur non prévue (base, licence bloquée pendant une transformation…) est montrée
        // au lieu de fermer le programme.
        DispatcherUnhandledException += (_, ev) =>
        {
            MessageBox.Show(ev.Exception.Message, "SyvaLor", MessageBoxButton.OK, MessageBoxImage.Error);
            ev.Handled = true;
        };

        Database.Initialize();
        LicenceManager.Initialize();
        // The theme comes before any window: the password window opened during login uses its brushes.
        Theme.ChargerDepuisParametres();
        Langue.Charger();

        if (new LoginWindow().ShowDialog() != true)
        {
            Shutdown();
            return;
        }
        MainWindow = new MainWindow();
        ShutdownMode = ShutdownMode.OnMainWindowClose;
        MainWindow.Show();
    }
}
