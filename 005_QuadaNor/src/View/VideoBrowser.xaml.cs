/*
 * Shows a video either from a local file in a MediaElement with its own slider and buttons, or
 * from a URL through an HTML video tag loaded into a WebBrowser. start picks local playback when
 * the Video's file exists, and otherwise picks the first non-empty cloud URL. The isShowLocal and
 * isShowCloud flags record which mode is active. Each start path first calls stop, so at most one
 * mode runs at a time. A half-second timer always runs, but only updates the slider and time text
 * in local mode once the duration is known.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Navigation;
using System.Windows.Threading;
using QuadaNor.Model;
using System.IO;
using System.Security.Permissions;

namespace QuadaNor.View
{
	/// <summary>
	/// VideoBrowser.xaml の相互作用ロジック
	/// </summary>
	public partial class VideoBrowser : UserControl
	{
		/// <summary>
		/// Empty page navigated to when cloud playback stops, which unloads the video element.
		/// </summary>
		private const string html0
			= @"<!DOCTYPE html>
    <html>
        <head>
            <meta http-equiv='Content-Type' content='text/html; charset=unicode' />
            <meta http-equiv='X-UA-Compatible' content='IE=11' /> 
            <title></title>
        </head>
        <body>
        </body>
    </html>";
		/// <summary>
		/// Format string with {0} as the source URL and {1} as the MIME type; CSS braces are
		/// doubled so string.Format leaves them as single braces.
		/// </summary>
		private const string html
			= @"<!DOCTYPE html>
    <html>
        <head>
            <meta http-equiv='Content-Type' content='text/html; charset=unicode' />
            <meta http-equiv='X-UA-Compatible' content='IE=11' /> 
            <title></title>
        <style type='text/css'>       
        #idVideo
        {{
        position: fixed;
        right: 0;
        bottom: 0;
        min-width: 100%;
        min-height: 100%;
        width: 100%;
        height: 100%;
        z-index: -100;
        no-repeat;
        }}
        </style>
        <script>
        </script>
        </head>
        <body>
            <video id='idVideo' name='myVideo' controls preload='metadata' autoplay>
                <source src='{0}' type='{1}' />
                not support
            </video>
        </body>
    </html>";
		/// <summary>
		/// Tries the standard and the prefixed full-screen calls in turn, stopping at the first one
		/// the browser engine provides.
		/// </summary>
		private const string fullScreenVideo
			= @"if(idVideo.requestFullScreen){
		        idVideo.requestFullScreen();
	        } else if(idVideo.webkitRequestFullScreen){
		        idVideo.webkitRequestFullScreen();
	        } else if(idVideo.mozRequestFullScreen){
		        idVideo.mozRequestFullScreen();
	        }";
		/// <summary>
		/// isShowCloud and isShowLocal are set by startCloud/startLocal and cleared by
		/// stopCloud/stopLocal; every action checks them before touching the browser or media
		/// element.
		/// </summary>
		private bool isShowCloud = false;

		private bool isShowLocal = false;
		private DispatcherTimer timerVideoTime;
		/// <summary>
		/// Filled in by MediaOpened; stays zero until then, which keeps the tick and seek code from
		/// dividing by it.
		/// </summary>
		private TimeSpan TotalTime;
		/// <summary>
		/// Found in VideoBrowser_Loaded once the template exists; while null, ticks do not update
		/// the slider.
		/// </summary>
		private Thumb sliderThumb;
		/// <summary>
		/// Registered with a default of 0.67.
		/// </summary>
		public static readonly DependencyProperty PaddingOpacityProperty
			= DependencyProperty.Register("PaddingOpacity",
										typeof(double), typeof(VideoBrowser),
										new PropertyMetadata(0.67, new PropertyChangedCallback(PaddingOpacityStateChanged)));
		private static void PaddingOpacityStateChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
		}
		public double PaddingOpacity
		{
			get { return (double)GetValue(PaddingOpacityProperty); }
			set { SetValue(PaddingOpacityProperty, value); }
		}

		/// <summary>
		/// Supplies the local file name, rotation and cloud URLs used by start and startLocal.
		/// </summary>
		public static readonly DependencyProperty VideoProperty
			= DependencyProperty.Register("Video",
										typeof(IxranexVideo), typeof(VideoBrowser),
										new PropertyMetadata(null, new PropertyChangedCallback(VideoStateChanged)));
		private static void VideoStateChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
		}
		public IxranexVideo Video
		{
			get { return (IxranexVideo)GetValue(VideoProperty); }
			set { SetValue(VideoProperty, value); }
		}
		public VideoBrowser()
		{
			InitializeComponent();
			// Insert code required on object creation below this point.
			timerVideoTime = new DispatcherTimer();
			// Runs from construction for the control's lifetime; ticks do nothing unless local
			// playback is active.
			timerVideoTime.Interval = TimeSpan.FromSeconds(0.5);
			timerVideoTime.Tick += new EventHandler(timer_Tick);
			timerVideoTime.Start();
			// Registered with handledEventsToo set to true so the seek still runs when the slider
			// parts have already marked the mouse-up as handled.
			timeSlider.AddHandler(Slider.MouseLeftButtonUpEvent, new MouseButtonEventHandler(timeSlider_MouseLeftButtonUp), true);
		}
		private void VideoBrowser_Loaded(object sender, RoutedEventArgs e)
		{
			Track track = timeSlider.Template.FindName("PART_Track", timeSlider) as Track;
			sliderThumb = track == null ? null : track.Thumb;
		}
		private void timer_Tick(object sender, EventArgs e)
		{
			if (isShowLocal) {
				if (mediaElement.NaturalDuration != Duration.Automatic) {
					if (mediaElement.NaturalDuration.TimeSpan.TotalSeconds > 0 && TotalTime.TotalSeconds > 0 && sliderThumb != null && sliderThumb.IsDragging == false) {
						// The slider is a 0–1 fraction of the whole clip, e.g. 30 s into a 120 s
						// clip gives 0.25.
						timeSlider.Value = mediaElement.Position.TotalSeconds / TotalTime.TotalSeconds;
						txtTimePos.Text = mediaElement.Position.ToString(@"hh\:mm\:ss");
					}
				}
			}
		}
		private void timeSlider_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
		{
			if (isShowLocal) {
				if (TotalTime.TotalSeconds > 0) {
					// Maps the fraction back to time, so 0.5 on a 120 s clip seeks to 60 s.
					mediaElement.Position = TimeSpan.FromSeconds(timeSlider.Value * TotalTime.TotalSeconds);
				}
			}
		}

		/// <summary>
		/// Returns the device-pixel scale from the composition target, e.g. 1.5 at 144 DPI, or 1
		/// when the visual is not yet in a presentation source.
		/// </summary>
		public Point GetDpiScaleFactor(System.Windows.Media.Visual visual)
		{
			var source = PresentationSource.FromVisual(visual);
			if (source != null && source.CompositionTarget != null) {
				// Return dpi value
				return new Point(source.CompositionTarget.TransformToDevice.M11,
								 source.CompositionTarget.TransformToDevice.M22);
			}
			return new Point(1, 1); // Default to 100%
		}

		private void webBrowser_LoadCompleted(object sender, NavigationEventArgs e) {
		}

		private void webBrowser_SizeChanged(object sender, SizeChangedEventArgs e)
		{
		}
		private void HideButton_Click(object sender, RoutedEventArgs e)
		{
			stop();
			webBrowser.Visibility = Visibility.Hidden;
			this.Visibility = Visibility.Hidden;
		}
		private int getBorwserWidth()
		{
			// Takes 32 off the layout width, keeps at least 64, then converts to device pixels;
			// 800 at scale 1.5 gives (800−32)×1.5 = 1152.
			double width = webBrowser.ActualWidth;
			Point myDpiWrapper = GetDpiScaleFactor(this);
			width -= 32;
			if (width < 64) {
				width = 64;
			}
			width *= myDpiWrapper.X;
			return (int)width;
		}
		private int getBrowserHeight()
		{
			double height = webBrowser.ActualHeight;
			Point myDpiWrapper = GetDpiScaleFactor(this);
			height -= 32;
			if (height < 64) {
				height = 64;
			}
			height *= myDpiWrapper.Y;
			return (int)height;
		}
		private void webBrowserPlay()
		{
			// Script calls address the element id idVideo from the html template and are only sent
			// while the cloud page is active.
			if (isShowCloud) {
				webBrowser.InvokeScript("eval", new object[] { "idVideo.play();" });
			}
		}
		private void webBrowserPause()
		{
			if (isShowCloud) {
				webBrowser.InvokeScript("eval", new object[] { "idVideo.pause();" });
			}
		}
		private void webBrowserFullscreen()
		{
			if (isShowCloud) {
				webBrowser.InvokeScript("eval", new object[] { fullScreenVideo });
			}
		}
		private void set_webBrowserSize()
		{
			if (isShowCloud) {
				int width = getBorwserWidth();
				int height = getBrowserHeight();
				// Sets the video element's width and height to the device-pixel values worked out
				// above.
				string script = string.Format("idVideo.width={0}; idVideo.height={1};", width, height);
				webBrowser.InvokeScript("eval", new object[] { script });
			}
		}
		private void startCloud(string url, string contentType)
		{
			// Any running playback in either mode is torn down first so both never play at once.
			if (isShowCloud || isShowLocal) {
				stop();
			}
			var data = string.Format(html, url, contentType);
			webBrowser.NavigateToString(data);
			videoPanel.Visibility = Visibility.Collapsed;
			webBrowser.Visibility = Visibility.Visible;
			isShowCloud = true;
		}
		private void startLocal(string fname)
		{
			if (isShowCloud || isShowLocal) {
				stop();
			}
			videoPanel.Visibility = Visibility.Visible;
			mediaElement.Visibility = Visibility.Visible;
			// Rotation comes from the Video property, so startLocal relies on start having checked
			// that Video is not null.
			meadiaElementRotate.Angle = Video.Rotate;
			isShowLocal = true;
			mediaElement.Source = new Uri(fname, UriKind.RelativeOrAbsolute);
			mediaElement.Play();
		}
		private void stopCloud()
		{
			if (isShowCloud) {
				webBrowserPause();
				// Pauses through script before swapping in the empty page, then clears the flag.
				webBrowser.NavigateToString(html0);
				isShowCloud = false;
			}
		}
		private void stopLocal()
		{
			if (isShowLocal) {
				mediaElement.Stop();
				// Clearing Source releases the file after stopping.
				mediaElement.Source = null;
				isShowLocal = false;
			}
		}
		public void start()
		{
			// A local file wins when its path exists; otherwise URLs are tried in the order
			// transcoded MP4, MP4, QuickTime. With none set, nothing starts.
			if (Video != null) {
				if (string.IsNullOrEmpty(Video.File_name) == false) {
					if (System.IO.File.Exists(Video.File_name) == true) {
						startLocal(Video.File_name);
						return;
					}
				}
				if (string.IsNullOrEmpty(Video.Url_mp4_transcoded) == false) {
					startCloud(Video.Url_mp4_transcoded, "video/mp4");
				} else if (string.IsNullOrEmpty(Video.Url_mp4) == false) {
					startCloud(Video.Url_mp4, "video/mp4");
				} else if (string.IsNullOrEmpty(Video.Url_quicktime) == false) {
					startCloud(Video.Url_quicktime, "video/quicktime");
				}
			}
		}
		public void stop()
		{
			// Each stop helper is guarded by its flag, so calling stop when nothing plays does
			// nothing.
			if (isShowCloud) {
				stopCloud();
			}
			if (isShowLocal) {
				stopLocal();
			}
		}
		private void videoPanelButtonClick(object sender, RoutedEventArgs e)
		{
			// The button's Tag string picks the action. Play and pause apply only in local mode,
			// while volume changes apply to the media element in either mode.
			if (sender is Button) {
				Button bb = sender as Button;
				string s = bb.Tag as string;
				double cv;
				switch (s) {
				case "play":
					if (isShowLocal == true) {
						mediaElement.Play();
					}
					break;
				case "pause":
					if (isShowLocal == true) {
						mediaElement.Pause();
					}
					break;
				case "volumeUp":
					// Steps of 0.1 are clamped to 0–1, so 0.95 goes up to 1.0 and 0.05 goes down
					// to 0.
					cv = (double)mediaElement.Volume;
					cv += 0.1;
					if (cv > 1.0) {
						cv = 1.0;
					}
					mediaElement.Volume = cv;
					break;
				case "volumeDown":
					cv = (double)mediaElement.Volume;
					cv -= 0.1;
					if (cv <0) {
						cv = 0;
					}
					mediaElement.Volume = cv;
					break;
				}
			}
		}
		private void mediaElement_MediaOpened(object sender, RoutedEventArgs e)
		{
			// Sets the total used for slider scaling and shows it as hh:mm:ss.
			TotalTime = mediaElement.NaturalDuration.TimeSpan;
			txtTimeSpan.Text = TotalTime.ToString(@"hh\:mm\:ss");
		}

		private void mediaElement_MediaFailed(object sender, ExceptionRoutedEventArgs e)
		{
		}

		private void mediaElement_MediaEnded(object sender, RoutedEventArgs e)
		{
			// Stop returns the media element to the start once the clip finishes.
			mediaElement.Stop();
		}

		private void mediaElement_SizeChanged(object sender, SizeChangedEventArgs e)
		{
		}

		private void mediaElement_BufferingStarted(object sender, RoutedEventArgs e)
		{
		}

		private void mediaElement_BufferingEnded(object sender, RoutedEventArgs e)
		{
		}
	}
}
