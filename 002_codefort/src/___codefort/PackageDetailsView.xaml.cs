namespace ___codefort
{
    using System;
    using System.Windows;
    using System.Windows.Controls;

    /// <summary>
    /// The support view: a live chat with the support team in ChatBorder, and a notice shown each
    /// time the view is opened.
    /// </summary>
    public sealed partial class PackageDetailsView : UserControl
    {
        public PackageDetailsView()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// Shows the notice over the view.
        /// </summary>
        /// <param name="order">The index of the main tab the user came from.</param>
        public void SetLoadingState(int order)
        {
            this.LoadingOverlay.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Opens the live chat page in ChatBorder.
        /// </summary>
        public void StartChat()
        {
            this.ChatBrowser.Navigate(WebEndpoints.ChatPath);
            this.ChatBorder.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Leaves the chat page and hides ChatBorder.
        /// </summary>
        public void EndChat()
        {
            this.ChatBrowser.Navigate("about:blank");
            this.ChatBorder.Visibility = Visibility.Collapsed;
        }

        private void StartChatButton_Click(object sender, RoutedEventArgs e)
        {
            this.StartChat();
        }

        private void EndChatButton_Click(object sender, RoutedEventArgs e)
        {
            this.EndChat();
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            this.LoadingOverlay.Visibility = Visibility.Collapsed;
        }
    }
}
