namespace ___codefort
{
    using System;
    using System.CodeDom.Compiler;
    using System.Diagnostics;
    using System.Runtime.CompilerServices;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Markup;

    public sealed partial class UpdateNotAvailableWindow : Window, IComponentConnector
    {
        internal Button CloseButton;
        private bool _contentLoaded;

        static UpdateNotAvailableWindow()
        {
        }

        public UpdateNotAvailableWindow()
        {
            this.InitializeComponent();
            base.Title = "Miralio Monitor - Secure Virtual Private Network Connection";
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            base.Close();
        }

        [GeneratedCode("PresentationBuildTasks", "4.0.0.0"), DebuggerNonUserCode]
        public void InitializeComponent()
        {
            if (!this._contentLoaded)
            {
                this._contentLoaded = true;
                Uri resourceLocator = new Uri("/miralio;component/popups/updatenotavailablewindow.xaml", UriKind.Relative);
                Application.LoadComponent(this, resourceLocator);
            }
        }
    }
}
