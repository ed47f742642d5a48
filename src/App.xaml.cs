using System.Windows;
using System.Windows.Controls;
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

        // Chaque fenêtre prend les couleurs du thème, sauf celles qui ont les leurs, et le sens de
        // lecture de la langue.
        EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent, new RoutedEventHandler((source, _) =>
        {
            var fenetre = (Window)source;
            if (fenetre.ReadLocalValue(Control.BackgroundProperty) == DependencyProperty.UnsetValue)
            {
                fenetre.SetResourceReference(Control.BackgroundProperty, "BrushSurface");
                fenetre.SetResourceReference(Control.ForegroundProperty, "BrushText");
            }
            fenetre.FlowDirection = Langue.Sens;
        }));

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
