using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Threading;

namespace ___codefort
{
    public sealed partial class NotificationAreaUserControl : UserControl
    {
        private DispatcherTimer timer;
        public static readonly DependencyProperty MessageProperty;
        public static readonly DependencyProperty IsErrorProperty;

        private bool isOpen;
        private bool isMouseOver;
        private bool isTimerRunning;
        private string url;

        public bool IsOpen
        {
            get { return isOpen; }
            set { isOpen = value; }
        }
        public bool IsMouseOver
        {
            get { return isMouseOver; }
            set { isMouseOver = value; }
        }
        public string Url
        {
            get { return url; }
            set { url = value; }
        }
        public bool IsTimerRunning
        {
            get { return isTimerRunning; }
            set { isTimerRunning = value; }
        }

        public string Message
        {
            get
            {
                return (string)this.GetValue(NotificationAreaUserControl.MessageProperty);
            }
            set
            {
                this.SetValue(NotificationAreaUserControl.MessageProperty, (object)value);
            }
        }

        public bool IsError
        {
            get
            {
                return (bool)this.GetValue(NotificationAreaUserControl.IsErrorProperty);
            }
            set
            {
                this.SetValue(NotificationAreaUserControl.IsErrorProperty, (object)value);
            }
        }

        private void OnHyperlinkClick(object sender, RoutedEventArgs e)
        {
            Hyperlink hyperlink = sender as Hyperlink;
            Process.Start(new ProcessStartInfo(hyperlink.NavigateUri.ToString()));
        }

        private void OnCloseClick(object sender, RoutedEventArgs e)
        {
            this.asr();
        }

        private void OnPopupMouseEnter(object sender, EventArgs e)
        {
            this.IsMouseOver = true;
        }

        private void OnPopupMouseLeave(object sender, EventArgs e)
        {
            this.IsMouseOver = false;
        }

        private void OnTimerTick(object sender, EventArgs e)
        {
            if (!this.IsTimerRunning)
            {
                this.asr();
                this.timer.Stop();
                return;
            }
            if (string.IsNullOrEmpty(this.Url))
            {
                this.timer.Stop();
                this.IsTimerRunning = false;
                return;
            }
            this.timer.Stop();
            this.timer.Interval = new TimeSpan(0, 0, 25);
            this.Message = this.Url;
            this.IsError = false;
            this.IsOpen = false;
            this.Url = "";
            this.IsTimerRunning = true;
            this.timer.Start();
        }
    }
}
