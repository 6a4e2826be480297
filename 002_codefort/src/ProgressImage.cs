/*
 * Shows the animated progress bitmap from the app resources in a WPF Image. On load, the control
 * is sized to the bitmap, its current frame is converted to a BitmapSource, and the bitmap is
 * registered with ImageAnimator; unloading unregisters it. Frame-change callbacks are marshalled
 * to the dispatcher, which advances the frame and rebuilds Source.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using SD = System.Drawing;
using SWM = System.Windows.Media;
using SWMI = System.Windows.Media.Imaging;


internal sealed partial class ProgressImage : System.Windows.Controls.Image
{
	public delegate void FrameUpdatedEventHandler();

	private Bitmap bitmap;
	private BitmapSource bitmapSource;
	/// <summary>
	/// Releases the GDI handle that GetHbitmap allocates, which garbage collection does not free.
	/// </summary>
	[DllImport( "gdi32.dll", EntryPoint = "DeleteObject", CharSet = CharSet.Auto, SetLastError = true )]
	private static extern bool DeleteObject( IntPtr hObject );

	public ProgressImage()
	{
		this.Loaded += new RoutedEventHandler( this.OnLoaded );
		this.Unloaded += new RoutedEventHandler( this.OnUnloaded );
	}

	/// <summary>
	/// Lets the bitmap's frames advance; each frame change comes back through OnFrameChanged.
	/// </summary>
	private void StartAnimate()
	{
		if( this.bitmap != null )
		{
			ImageAnimator.Animate( this.bitmap, new EventHandler( this.OnFrameChanged ) );
		}
	}

	public void StopAnimate()
	{
		if( this.bitmap != null )
		{
			ImageAnimator.StopAnimate( this.bitmap, new EventHandler( this.OnFrameChanged ) );
		}
	}

	private void OnLoaded( object sender, RoutedEventArgs e )
	{
		// With no resource, the bitmap stays null, so the control shows nothing and StopAnimate
		// does nothing.
		if( global::miralio.Properties.Resources.ProgressIndicator == null )
		{
			return;
		}
		this.bitmap = global::miralio.Properties.Resources.ProgressIndicator;
		this.Width = ( double )this.bitmap.Width;
		this.Height = ( double )this.bitmap.Height;
		this.bitmapSource = this.GetBitmapSource();
		this.Source = this.bitmapSource;
		this.StartAnimate();
	}

	private void OnUnloaded( object sender, RoutedEventArgs e )
	{
		this.StopAnimate();
	}

	private void OnFrameChanged( object sender, EventArgs e )
	{
		// ImageAnimator raises this off the UI thread, so Source must be set through the
		// dispatcher.
		this.Dispatcher.BeginInvoke( DispatcherPriority.Normal, new FrameUpdatedEventHandler( this.UpdateFrame ) );
	}

	private void UpdateFrame()
	{
		// Moves the bitmap to its current frame before that frame is copied.
		ImageAnimator.UpdateFrames();
		if( this.bitmapSource != null )
		{
			this.bitmapSource.Freeze();
		}
		this.bitmapSource = this.GetBitmapSource();
		this.Source = this.bitmapSource;
		this.InvalidateVisual();
	}

	private BitmapSource GetBitmapSource()
	{
		IntPtr hbitmap = IntPtr.Zero;
		BitmapSource result;
		try
		{
			// The handle holds a copy of the current frame, and the finally block deletes it even
			// if the conversion throws.
			hbitmap = this.bitmap.GetHbitmap();
			result = Imaging.CreateBitmapSourceFromHBitmap( hbitmap, IntPtr.Zero, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions() );
		}
		finally
		{
			if( hbitmap != IntPtr.Zero )
			{
				ProgressImage.DeleteObject( hbitmap );
			}
		}
		return result;
	}
}
