namespace ___codefort
{
    using miralio;
    using System;
    using System.CodeDom.Compiler;
    using System.Diagnostics;
    using System.Reflection;
    using System.Runtime.CompilerServices;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Markup;

    public sealed partial class AboutUsWindow : Window, IComponentConnector
    {
        public string VersionPrefix;
        /// <summary>
        /// Backs the Version property so markup bindings can read it; it is registered with no
        /// default metadata, so it reads null until the constructor sets it.
        /// </summary>
        public static readonly DependencyProperty VersionProperty = DependencyProperty.Register("Version", typeof(string), typeof(AboutUsWindow));

        public AboutUsWindow()
        {
            this.VersionPrefix = "Miralio Monitor VPN Desktop Client (for Windows) Version ";
            this.InitializeComponent();
            this.Version = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            this.Title = "Miralio Monitor - Secure Virtual Private Network Connection";
            // VersionLabel exists only after InitializeComponent has run. The text is the
            // four-part assembly version, so version 1.2 reads as 1.2.0.0.
            this.VersionLabel.Content = "Miralio Monitor Desktop VPN Client (for Windows) Version " + this.Version;
            this.CopyrightLabel.Content = "© 2016 Miralio Monitor (TM), All Rights Reserved.";
        }

        public string Version
        {
            get
            {
                return (string) base.GetValue(AboutUsWindow.VersionProperty);
            }
            set
            {
                base.SetValue(AboutUsWindow.VersionProperty, value);
            }
        }

        private void SupportLink_Click(object sender, RoutedEventArgs e)
        {
            // With ProcessStartInfo given a URL, shell execution opens the page in the default
            // handler.
            Process.Start(new ProcessStartInfo("http://www.miralio.example/support/"));
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
