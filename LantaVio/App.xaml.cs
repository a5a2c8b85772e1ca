using System.Windows;

namespace LantaVio
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Shows the main window at startup; MainWindow starts the update check from its
        /// constructor.
        /// </summary>
        void Application_Startup(object? sender, StartupEventArgs e)
        {
            new MainWindow().Show();
        }
    }
}
