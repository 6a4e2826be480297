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
        /// <summary>
        /// No metadata is given, so Message defaults to null and IsError to false.
        /// </summary>
        public static readonly DependencyProperty MessageProperty = DependencyProperty.Register("Message", typeof(string), typeof(NotificationAreaUserControl));
        public static readonly DependencyProperty IsErrorProperty = DependencyProperty.Register("IsError", typeof(bool), typeof(NotificationAreaUserControl));

        private bool isOpen;
        private bool isMouseOver;
        private bool isTimerRunning;
        private string detail;

        public NotificationAreaUserControl()
        {
            this.InitializeComponent();
            // The timer is created stopped; only ShowMessageWithDetail starts it.
            this.timer = new DispatcherTimer();
            this.timer.Interval = new TimeSpan(0, 0, 25);
            this.timer.Tick += new EventHandler(this.OnTimerTick);
        }

        public bool IsOpen
        {
            get { return isOpen; }
            set { isOpen = value; }
        }
        public bool IsPointerOver
        {
            get { return isMouseOver; }
            set { isMouseOver = value; }
        }
        public string Detail
        {
            get { return detail; }
            set { detail = value; }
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
                this.SetValue(NotificationAreaUserControl.MessageProperty, value);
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
                this.SetValue(NotificationAreaUserControl.IsErrorProperty, value);
            }
        }

        /// <summary>
        /// Shows message in the bar (marked as an error when isError is set). With autoHide the bar
        /// closes after 25 seconds; otherwise the message stays until the next one or the close
        /// button.
        /// </summary>
        public void ShowMessage(string message, bool isError, bool autoHide)
        {
            this.ShowMessageWithDetail(message, isError, autoHide, "");
        }

        public void ShowNotification(string message, bool isError, bool autoHide)
        {
            this.ShowMessageWithDetail(message, isError, autoHide, "");
        }

        /// <summary>
        /// As ShowMessageWithDetail; detail is the message queued behind this one (empty for none).
        /// </summary>
        public void ShowNotification(string message, bool isError, bool autoHide, string detail)
        {
            this.ShowMessageWithDetail(message, isError, autoHide, detail);
        }

        public void ShowStatus(string message, bool isError, bool autoHide)
        {
            this.ShowMessageWithDetail(message, isError, autoHide, "");
        }

        /// <summary>
        /// Shows message for 25 seconds, then detail (not as an error), which then stays. Without a
        /// detail the bar closes after the 25 seconds only when autoHide is set.
        /// </summary>
        public void ShowMessageWithDetail(string message, bool isError, bool autoHide, string detail)
        {
            // Restarting gives each new message its full 25 seconds and drops the tick still
            // pending for the previous one.
            this.timer.Stop();
            this.timer.Interval = new TimeSpan(0, 0, 25);
            this.Message = message;
            this.IsError = isError;
            this.IsOpen = true;
            this.Detail = detail;
            // OnTimerTick closes the bar when this flag is off, and otherwise shows the queued
            // message or leaves the current one up.
            this.IsTimerRunning = !autoHide || !string.IsNullOrEmpty(detail);
            this.Visibility = Visibility.Visible;
            this.timer.Start();
        }

        /// <summary>
        /// Closes the bar and drops the current and the queued message.
        /// </summary>
        public void Close()
        {
            this.Message = "";
            this.IsError = false;
            this.IsOpen = false;
            this.Detail = "";
            this.IsTimerRunning = false;
            this.Visibility = Visibility.Collapsed;
        }

        private void OnHyperlinkClick(object sender, RoutedEventArgs e)
        {
            Hyperlink hyperlink = sender as Hyperlink;
            // Opens the link's target outside the app. The link text plays no part.
            Process.Start(new ProcessStartInfo(hyperlink.NavigateUri.ToString()));
        }

        private void OnCloseClick(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void OnPopupMouseEnter(object sender, EventArgs e)
        {
            this.IsPointerOver = true;
        }

        private void OnPopupMouseLeave(object sender, EventArgs e)
        {
            this.IsPointerOver = false;
        }

        private void OnTimerTick(object sender, EventArgs e)
        {
            // This covers an autoHide message without a detail, and a bar already closed by Close.
            if (!this.IsTimerRunning)
            {
                this.Close();
                this.timer.Stop();
                return;
            }
            // No queued message is left, so the current one stays up until the close button or the
            // next message. Example: a message at 0 s, its detail at 25 s, and the timer stops at
            // 50 s.
            if (string.IsNullOrEmpty(this.Detail))
            {
                this.timer.Stop();
                this.IsTimerRunning = false;
                return;
            }
            // The detail is promoted and cleared, with the flag kept on. The next tick then takes
            // the branch above and leaves this message up.
            this.timer.Stop();
            this.timer.Interval = new TimeSpan(0, 0, 25);
            this.Message = this.Detail;
            this.IsError = false;
            this.IsOpen = false;
            this.Detail = "";
            this.IsTimerRunning = true;
            this.timer.Start();
        }
    }
}
