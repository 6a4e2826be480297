namespace ___codefort {
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media.Effects;
    
    
    /// <summary>
    /// ConnectPanel
    /// </summary>
    public sealed partial class ConnectPanel : System.Windows.Controls.UserControl, System.Windows.Markup.IComponentConnector {
        /// <summary>
        /// This is an ordinal, case-sensitive match on CountryID against the current selection. The
        /// match in PickRandomServerUrl ignores case.
        /// </summary>
        private bool MatchesCountry(ServerEntry server) {
            return server.CountryID == SelectedCountry.CountryID;
        }
        private static bool HasIvacCertificate(ServerEntry server) {
            return server.IsIvacycert;
        }
    }
}
