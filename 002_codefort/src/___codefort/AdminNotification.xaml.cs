using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Diagnostics;

namespace ___codefort
{
    public sealed partial class AdminNotification : UserControl
    {
        private System.Windows.Threading.DispatcherTimer notificationTimer;

        public static readonly DependencyProperty MessageProperty = DependencyProperty.Register("Message", typeof(string), typeof(AdminNotification));

        public string Message {
			get {
				return (string) GetValue(MessageProperty);
			}
			set {
				SetValue(MessageProperty, value);
			}
		}

        // Using a DependencyProperty as the backing store for IsError.  This enables animation, styling, binding, etc...
        public static readonly DependencyProperty IsErrorProperty = DependencyProperty.Register("IsError", typeof(bool), typeof(AdminNotification));

        public bool IsError {
			get {
				return (bool) GetValue(IsErrorProperty);
			}
			set {
				SetValue(IsErrorProperty, value);
			}
		}

private bool isClosing;
private bool isPointerOver;
private string pendingMessage;
private bool isShown;

        public bool IsClosing {
			get {
				return isClosing;
			}
			set {
				isClosing = value;
			}
		}

		public bool IsPointerOver {
			get {
				return isPointerOver;
			}
			set {
				isPointerOver = value;
			}
		}

		public string PendingMessage {
			get {
				return pendingMessage;
			}
			set {
				pendingMessage = value;
			}
		}

		public bool IsShown {
			get {
				return isShown;
			}
			set {
				isShown = value;
			}
		}

public AdminNotification()
{
	InitializeComponent();
	notificationTimer = new DispatcherTimer();
	notificationTimer.Interval = new TimeSpan(0, 0, 25);
	notificationTimer.Tick += new EventHandler(NotificationTimer_Tick);
}

/// <summary>
/// Shows message (marked as an error when isError is set). With autoHide the notice is
/// cleared after 25 seconds; otherwise it stays until the close button or the next notice.
/// </summary>
public void ShowNotification(string message, bool isError, bool autoHide)
{
	notificationTimer.Stop();
	notificationTimer.Interval = new TimeSpan(0, 0, 25);
	Message = message;
	IsError = isError;
	IsClosing = false;
	PendingMessage = "";
	// Only a notice that hides itself starts the timer, whose tick clears it.
	IsShown = true;
	Visibility = Visibility.Visible;
	if (autoHide)
		notificationTimer.Start();
	return;
}

/// <summary>
/// Hides the notice and drops the current and the queued message.
/// </summary>
public void ResetControl()
{
	Message = "";
	IsError = false;
	PendingMessage = "";
	IsShown = false;
	Visibility = Visibility.Collapsed;
	return;
}

		/// <summary>
		/// Opens the support page in the system's default handler for the link.
		/// </summary>
		private void SupportLink_Click(object sender, RoutedEventArgs e)
{
	Process.Start("http://www.miralio.com/support/");
	return;
}

private void CloseButton_Click(object sender, RoutedEventArgs e)
{
	ResetControl();
	return;
}

/// <summary>
/// Tracks the pointer only; the tick handler never reads this flag.
/// </summary>
private void Control_MouseEnter(object sender, EventArgs e)
{
	IsPointerOver = true;
	return;
}

private void Control_MouseLeave(object sender, EventArgs e)
{
	IsPointerOver = false;
	return;
}

/// <summary>
/// Each tick either shows the queued message or hides the panel, so one timer serves both the
/// display period and the queue.
/// </summary>
private void NotificationTimer_Tick(object sender, EventArgs e)
{
	// While a message is up, a tick means its display time has run out.
	if (IsShown)
	{
		// Nothing queued: the display time is over, so the timer stops and the panel is cleared.
		if (string.IsNullOrEmpty(PendingMessage))
		{
			notificationTimer.Stop();
			IsShown = false;
			ResetControl();
			return;
		}

		// The timer is stopped before the interval changes so the new message gets a full 25
		// seconds from now.
		notificationTimer.Stop();
		notificationTimer.Interval = new TimeSpan(0, 0, 25);
		Message = PendingMessage;
		IsError = false;
		IsClosing = false;
		// Clearing the queue means the next tick hides the panel unless another message has been
		// queued by then.
		PendingMessage = "";
		IsShown = true;
		notificationTimer.Start();
		return;
	}

	// A tick while not shown clears the panel and leaves the timer stopped until something
	// restarts it.
	ResetControl();
	notificationTimer.Stop();
	return;
}

    }
}
