/*
 * Shows a dialog saying that no update is available. The constructor builds the markup and sets
 * the title, and the close button closes only this window.
 */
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
    }
}
