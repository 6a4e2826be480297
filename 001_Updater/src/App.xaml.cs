/*
 * Holds the reseller name and installer URL that the updater window uses for its title, download
 * folder, icon and launch paths.
 */
using System.Windows;
using System.Security.AccessControl;
using System.Windows.Markup;

namespace Updater
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        public static string resellerName = "Miralio";
        public static string updaterUrl = "https://downloads.example/windows/miralio_setup.exe";
    }
}
