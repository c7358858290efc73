/*
 * Collects usage hits from WPF windows and delivers them to the Google Analytics service in the
 * background. Windows derived from GoogleAnalyticsWindow build typed hit objects, ApplyPreset on a
 * shared tracker fills their blank fields, and Send appends them to the tracker's queue. A
 * background thread started by each tracker drains that queue through CommGoogleService. It sends
 * one hit first, then batches of up to 16, and waits longer when the network or a send fails. The
 * queue can be saved to and loaded from a zipped JSON file, with JsonHitTypeConverter rebuilding
 * each hit as its concrete class from the stored "t" value.
 */
using System;
using System.Net;
using System.Net.NetworkInformation;
using System.IO;
using System.IO.Compression;
using System.Threading;
using System.Globalization;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Threading;
using System.Windows.Input;
using System.ComponentModel;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace QuadaNorLib
{
	/// <summary>
	/// Holds the preset values, the pending-hit queue and the sender thread; callers hand hits to
	/// Send and never wait on the network.
	/// </summary>
	public class GoogleAnalyticsTracker
	{
		static GoogleAnalyticsTracker defaultTracker = null;
		/// <summary>
		/// Returns the installed tracker, creating one on first call that has no TrackingID,
		/// ClientID or application values. After that, setDefaultTracker has no effect, so
		/// configure a tracker and call setDefaultTracker before the first GoogleAnalyticsWindow is
		/// constructed.
		/// </summary>
		public static GoogleAnalyticsTracker getDefaultTracker()
		{
			if(defaultTracker == null)
			{
				defaultTracker = new GoogleAnalyticsTracker();
			}
			return defaultTracker;
		}
		
		/// <summary>
		/// Waits in seconds between sender cycles: Interval1 after a successful cycle or an empty
		/// queue, Interval2 after a failed send or with no network. UseGoogleAnalytics false makes
		/// Send drop new hits, but hits already queued are still sent.
		/// </summary>
		public static int GoogleAnalyticsInterval1 = 60;
		public static int GoogleAnalyticsInterval2 = 300;
		public static bool UseGoogleAnalytics = true;

		/// <summary>
		/// Preset values copied into hits whose own field is null or empty; see ApplyPreset.
		/// </summary>
		public string TrackingID { get; set; }
		public string ClientID { get; set; }
		public string UserID { get; set; }
		public string DataSource { get; set; }
		public string ApplicationName { get; set; }
		public string ApplicationVersion { get; set; }
		public string ScreenResolution { get; set; }
		public string ScreenColors { get; set; }
		public string UserLanguage { get; set; }

		/// <summary>
		/// Pending hits, oldest first; the sender removes hits from the front only after the
		/// service accepts them, so unsent hits stay for the next cycle or for StoreData.
		/// </summary>
		GoogleAnalyticsQueue queue = new GoogleAnalyticsQueue();
		/// <summary>
		/// Tracker lock held for a whole sender cycle and by flush, so the two do not send the same
		/// front hits at once.
		/// </summary>
		private Object obj = new Object();

		/// <summary>
		/// Fills screen size (e.g. "1920x1080"), colour depth and UI culture name from the primary
		/// screen and current culture, then starts the sender thread. It is a background thread, so
		/// it does not keep the process alive, and each tracker built starts its own endless loop.
		/// </summary>
		public GoogleAnalyticsTracker()
		{
			var mv = System.Windows.Forms.Screen.PrimaryScreen;
			ScreenResolution = mv.Bounds.Width.ToString() + "x" + mv.Bounds.Height.ToString();
			ScreenColors = mv.BitsPerPixel.ToString();
			UserLanguage = System.Globalization.CultureInfo.CurrentUICulture.Name;
			Thread t = new Thread(new ThreadStart(this.ThreadProc)); t.IsBackground = true; t.Start();
		}

		/// <summary>
		/// Installs this instance only if no default exists yet; a later call, or one made after
		/// getDefaultTracker already created a tracker, leaves the existing default in place.
		/// </summary>
		public void setDefaultTracker()
		{
			if(defaultTracker == null)
			{
				defaultTracker = this;
			}
		}

		/// <summary>
		/// Fills each blank field of the hit from the tracker's own non-empty value, keeps fields
		/// the hit already set, and returns the same object. For example, a window hit that already
		/// carries sr "800x600" keeps it even though the tracker holds the primary screen's size.
		/// </summary>
		public GoogleAnalyticsBase ApplyPreset(GoogleAnalyticsBase token)
		{
			if(string.IsNullOrEmpty(token.TrackingID) && !string.IsNullOrEmpty(this.TrackingID)) token.TrackingID = this.TrackingID;
			if(string.IsNullOrEmpty(token.ClientID) && !string.IsNullOrEmpty(this.ClientID)) token.ClientID = this.ClientID;
			if(string.IsNullOrEmpty(token.UserID) && !string.IsNullOrEmpty(this.UserID)) token.UserID = this.UserID;
			if(string.IsNullOrEmpty(token.DataSource) && !string.IsNullOrEmpty(this.DataSource)) token.DataSource = this.DataSource;

			if(string.IsNullOrEmpty(token.ApplicationName) && !string.IsNullOrEmpty(this.ApplicationName)) token.ApplicationName = this.ApplicationName;
			if(string.IsNullOrEmpty(token.ApplicationVersion) && !string.IsNullOrEmpty(this.ApplicationVersion)) token.ApplicationVersion = this.ApplicationVersion;
			if(string.IsNullOrEmpty(token.ScreenResolution) && !string.IsNullOrEmpty(this.ScreenResolution)) token.ScreenResolution = this.ScreenResolution;
			if(string.IsNullOrEmpty(token.ScreenColors) && !string.IsNullOrEmpty(this.ScreenColors)) token.ScreenColors = this.ScreenColors;
			if(string.IsNullOrEmpty(token.UserLanguage) && !string.IsNullOrEmpty(this.UserLanguage)) token.UserLanguage = this.UserLanguage;
			return token;
		}
		 
		/// <summary>
		/// Only queues the hit; the background loop sends it later. List.Add stores the reference,
		/// so changing the hit after Send changes what is sent.
		/// </summary>
		public void Send(GoogleAnalyticsBase token)
		{
			if(!GoogleAnalyticsTracker.UseGoogleAnalytics)
			{
				return;
			}
			queue.Enqueue(token);
		}

		/// <summary>
		/// Writes the queue as indented JSON into a zip entry named "queuedata" and saves the zip
		/// to filename, replacing any existing file. Any exception is caught and ignored, so the
		/// caller gets no sign of failure.
		/// </summary>
		public void StoreData(string filename)
		{
			try 
			{
				using (var ms = new MemoryStream())
				{
					// leaveOpen is true so the MemoryStream survives the archive's disposal; the
					// archive must be disposed before the bytes are copied, because the zip's
					// directory is only written then.
					using (var archive = new ZipArchive(ms, ZipArchiveMode.Create, true))
					{
						using (Stream strm = archive.CreateEntry("queuedata").Open())
						{
							using(StreamWriter strw = new StreamWriter(strm)) strw.Write(GoogleAnalyticsBase.ContvertToJsonArray(queue));
						}
					}
					using (var fileStream = new FileStream(filename, FileMode.Create))
					{
						ms.Position = 0 ;
						// MemoryStream.WriteTo copies the whole buffer regardless of Position.
						ms.WriteTo(fileStream);
					}
				}
			}catch (Exception)
			{
			}
		}
	   
		/// <summary>
		/// Replaces the queue with the hits read back from the "queuedata" entry of a file written
		/// by StoreData, each rebuilt as its concrete hit class. Hits queued before the call are
		/// dropped, and unlike StoreData, errors such as a missing file reach the caller.
		/// </summary>
		public void RestoreData(string filename)
		{
			using (ZipArchive archive = ZipFile.OpenRead(filename))
			{
				using (StreamReader strm = new StreamReader(archive.GetEntry("queuedata").Open()))
				{
					queue = GoogleAnalyticsBase.ConvertArrayFromJson(strm.ReadToEnd());
				}
			}
		}

		/// <summary>
		/// Result of the loop's most recent send attempt; flush only tries to send when this is
		/// true.
		/// </summary>
		bool isLastSendOK = false;
		/// <summary>
		/// Sender loop on the thread started by the constructor. Each cycle, under the tracker
		/// lock: with no network it waits Interval2, and with an empty queue it waits Interval1.
		/// Otherwise it sends the front hit alone and, if that succeeds, up to 8 batches of up to
		/// 16, so at most 129 hits leave per cycle. Example: 40 queued hits go as 1, then 16, 16
		/// and 7, then the loop sleeps 60 seconds.
		/// </summary>
		public void ThreadProc()
		{
			for (;;) 
			{
				// Holds seconds despite its name; the multiply by 1000 and the sleep happen after
				// the lock is released, so flush is not blocked during the wait.
				int msec = 0;
				lock(obj)
				{
					if(NetworkInterface.GetIsNetworkAvailable())
					{
						if(queue.Count > 0) 
						{
							// The front hit is only dequeued on an OK status; on any other status
							// it stays at the front and the cycle ends with the longer Interval2.
							if (CommGoogleService.getSvc().Send("GooglrAnalytics", queue.Top).statusCode == HttpStatusCode.OK)
							{
								isLastSendOK = true; 
								msec = GoogleAnalyticsTracker.GoogleAnalyticsInterval1;
								queue.Dequeue(1);

								// Batch Send
								for(int i = 8; i > 0; i--)
								{
									if(queue.Count == 0) break;
									// Snapshot of up to 16 front hits; dequeuing array.Length
									// removes exactly those, so a failed batch leaves all of them
									// queued for the next cycle.
									GoogleAnalyticsBase[] array = queue.Top16;
									if (CommGoogleService.getSvc().SendBatch("GooglrAnalytics", array).statusCode != HttpStatusCode.OK)
									{
										isLastSendOK = false;
										msec = GoogleAnalyticsTracker.GoogleAnalyticsInterval2;
										break;
									}
									queue.Dequeue(array.Length);
									isLastSendOK = true;
								}
							}
							else
							{
								isLastSendOK = false;
								msec = GoogleAnalyticsTracker.GoogleAnalyticsInterval2;
							}
						}
						else
						{
							msec = GoogleAnalyticsTracker.GoogleAnalyticsInterval1;
						}
					}
					else
					{
						msec = GoogleAnalyticsTracker.GoogleAnalyticsInterval2;
					}
				}
				Thread.Sleep(msec * 1000);
			}
		}

		/// <summary>
		/// Sends everything queued in batches of up to 16 on the caller's thread while holding the
		/// tracker lock, stopping at the first failed batch or an empty queue. It does nothing
		/// before the loop's first successful send or after its last attempt failed, so a failing
		/// connection is not retried here.
		/// </summary>
		public void flush()
		{
			if(isLastSendOK)
			{
				lock(obj)
				{
					for(;;)
					{
						if(queue.Count <= 0) break;
						GoogleAnalyticsBase[] array = queue.Top16;
						if (CommGoogleService.getSvc().SendBatch("GooglrAnalytics", array).statusCode != HttpStatusCode.OK)
						{
							break;
						}
						queue.Dequeue(array.Length);
					}
				}
			}
		}
	}

	/// <summary>
	/// Common hit fields. The JsonProperty names are the hit's parameter keys, used for the saved
	/// queue file and matching the keys getDictionary adds. Subclasses set HitType through the
	/// protected constructors and add their own fields.
	/// </summary>
	public abstract class GoogleAnalyticsBase
	{
		// "1"
		[JsonProperty("v")]
		public string ProtocolVersion = "1";
		// object
		[JsonProperty("timestamp")]
		public DateTime timestamp;
		// "UA-XXXXX-Y"
		[JsonProperty("tid")]
		public string TrackingID;
		// numeric, number, GUID
		[JsonProperty("cid")]
		public string ClientID;
		[JsonProperty("uid")]
		public string UserID;
		/// <summary>
		/// Milliseconds between creation and the latest getDictionary call; only meaningful after
		/// that call.
		/// </summary>
		[JsonProperty("qt")]
		public int QueueTime;
		[JsonProperty("ds")]
		public string DataSource;

		[JsonProperty("an")]
		public string ApplicationName;
		// "2.1.0.0"
		[JsonProperty("av")]
		public string ApplicationVersion;

		// "screenview", "pageview" or "event"
		[JsonProperty("t")]
		public string HitType;
		// 0 (default value), 1
		[JsonProperty("ni")]
		public int NonInteractionHit;
		// e.g., START, END
		[JsonProperty("sc")]
		public string SessionControl;

		// 1920x1080
		[JsonProperty("sr")]
		public string ScreenResolution;
		// 890x890, 640x360, 320x240
		[JsonProperty("vp")]
		public string ViewportSize;
		// 24-bits
		[JsonProperty("sd")]
		public string ScreenColors;
		// en-US or ja-JP
		[JsonProperty("ul")]
		public string UserLanguage;


		/// <summary>
		/// Parameterless constructor for deserialization; timestamp stays DateTime.MinValue and
		/// HitType null until JSON fills them.
		/// </summary>
		public GoogleAnalyticsBase()
		{
		}

		protected GoogleAnalyticsBase(string hitType)
		{
			this.timestamp = DateTime.UtcNow;
			this.HitType = hitType;
		}
		
		/// <summary>
		/// Uses the window's laid-out size as sr, truncating fractions: 1023.6 by 767.9 gives
		/// "1023x767". A null view or a NaN or infinite size leaves sr empty so ApplyPreset can
		/// fill it. Before layout WPF reports ActualWidth and ActualHeight as 0, which gives "0x0"
		/// and keeps the preset out.
		/// </summary>
		protected GoogleAnalyticsBase(string hitType, Window view) : this(hitType)
		{
			if(view != null)
			{
				double w = view.ActualWidth;
				double h = view.ActualHeight;
				if(!(double.IsInfinity(w) || double.IsNaN(w) || double.IsInfinity(h) || double.IsNaN(h)))
				{
					this.ScreenResolution = ((int)(w)).ToString() + "x" + ((int)(h)).ToString();
				}
			}
		}
		
		/// <summary>
		/// Builds the parameter map for the hit; the virtual overload lets each subclass append its
		/// own keys after the base ones.
		/// </summary>
		public Dictionary<string,string> getDictionary()
		{
			Dictionary<string,string> d = new Dictionary<string, string>();
			getDictionary(d);
			return d;
		}

		/// <summary>
		/// Adds each field only when set (non-empty, or non-zero for ni), except qt, which is
		/// always added. Dictionary.Add throws on a repeated key, so an override must not re-add a
		/// key the base already added.
		/// </summary>
		protected virtual void getDictionary(Dictionary<string,string> data)
		{
			if(!string.IsNullOrEmpty(this.ProtocolVersion)) data.Add("v", this.ProtocolVersion);
			if(!string.IsNullOrEmpty(this.TrackingID)) data.Add("tid", this.TrackingID);
			if(!string.IsNullOrEmpty(this.ClientID)) data.Add("cid", this.ClientID);
			if(!string.IsNullOrEmpty(this.UserID)) data.Add("uid", this.UserID);
			// qt is the hit's age when the map is built, and QueueTime is updated to match.
			// Example: a hit stamped 10:00:00.000 whose map is built at 10:01:30.250 gets qt
			// "90250".
			TimeSpan period = DateTime.UtcNow - this.timestamp;
			this.QueueTime = (int)(period.TotalMilliseconds);
			data.Add("qt", this.QueueTime.ToString());
			if(!string.IsNullOrEmpty(this.DataSource)) data.Add("ds", this.DataSource);

			if(!string.IsNullOrEmpty(this.ApplicationName)) data.Add("an", this.ApplicationName);
			if(!string.IsNullOrEmpty(this.ApplicationVersion)) data.Add("av", this.ApplicationVersion);
			if(!string.IsNullOrEmpty(this.HitType)) data.Add("t", this.HitType);
			if(this.NonInteractionHit != 0) data.Add("ni", this.NonInteractionHit.ToString());
			if(!string.IsNullOrEmpty(this.SessionControl)) data.Add("sc", this.SessionControl);


			if(!string.IsNullOrEmpty(this.ScreenResolution)) data.Add("sr", this.ScreenResolution);
			if(!string.IsNullOrEmpty(this.ViewportSize)) data.Add("vp", this.ViewportSize);
			if(!string.IsNullOrEmpty(this.ScreenColors)) data.Add("sd", this.ScreenColors);
			if(!string.IsNullOrEmpty(this.UserLanguage)) data.Add("ul", this.UserLanguage);
		}

		/// <summary>
		/// Settings shared by both serializers and created on first use; UTC handling keeps
		/// timestamp written as UTC.
		/// </summary>
		private static JsonSerializerSettings jsonSerializerSettings = null;

		/// <summary>
		/// Serializes the runtime object, so the concrete subclass's fields are written along with
		/// the base ones; no converter is needed for writing.
		/// </summary>
		public static string ContvertToJson(GoogleAnalyticsBase data)
		{
			if(jsonSerializerSettings == null)
			{
				jsonSerializerSettings = new JsonSerializerSettings { DateTimeZoneHandling = DateTimeZoneHandling.Utc };
			}
			string json = JsonConvert.SerializeObject(data, Newtonsoft.Json.Formatting.Indented, jsonSerializerSettings);
			return json;
		}

		/// <summary>
		/// Serializes the whole queue as a JSON array; StoreData stores this text.
		/// </summary>
		public static string ContvertToJsonArray(GoogleAnalyticsQueue data)
		{
			if(jsonSerializerSettings == null)
			{
				jsonSerializerSettings = new JsonSerializerSettings { DateTimeZoneHandling = DateTimeZoneHandling.Utc };
			}
			string json = JsonConvert.SerializeObject(data, Newtonsoft.Json.Formatting.Indented, jsonSerializerSettings);
			return json;
		}

		/// <summary>
		/// The converter is required because the declared type is abstract; it picks the concrete
		/// class from the "t" value.
		/// </summary>
		public static GoogleAnalyticsBase ConvertFromJson(string data)
		{
			return JsonConvert.DeserializeObject<GoogleAnalyticsBase>(data, new JsonConverter[] { new JsonHitTypeConverter() });
		}

		/// <summary>
		/// Reads a JSON array into a queue, rebuilding each element through JsonHitTypeConverter;
		/// RestoreData uses this.
		/// </summary>
		public static GoogleAnalyticsQueue ConvertArrayFromJson(string data)
		{
			return JsonConvert.DeserializeObject<GoogleAnalyticsQueue>(data, new JsonConverter[] { new JsonHitTypeConverter() });
		}
	}

	/// <summary>
	/// Page hit: adds dh, dp and dt after the base fields, each only when non-empty.
	/// </summary>
	public class GoogleAnalyticsPageView : GoogleAnalyticsBase
	{
		// documentHostName
		[JsonProperty("dh")]
		public string DocumentHostName;
		// "/index.html", documentPath, eg. "/index.html"
		[JsonProperty("dp")]
		public string DocumentPath;
		// documentTitle
		[JsonProperty("dt")]
		public string DocumentTitle;

		/// <summary>
		/// JsonHitTypeConverter creates an empty instance through this constructor and then fills
		/// it from JSON; the other hit classes rely on theirs the same way.
		/// </summary>
		public GoogleAnalyticsPageView()
		{
		}

		public GoogleAnalyticsPageView(Window view, string documentHost, string documentPath, string documentTitle) : base("pageview", view)
		{
			this.DocumentHostName = documentHost;
			this.DocumentPath = documentPath;
			this.DocumentTitle = documentTitle;
		}

		protected override void getDictionary(Dictionary<string,string> data)
		{
			base.getDictionary(data);
			if(!string.IsNullOrEmpty(this.DocumentHostName)) data.Add("dh", this.DocumentHostName);
			if(!string.IsNullOrEmpty(this.DocumentPath)) data.Add("dp", this.DocumentPath);
			if(!string.IsNullOrEmpty(this.DocumentTitle)) data.Add("dt", this.DocumentTitle);
		}
	}

	/// <summary>
	/// Screen hit whose cd is the screen name; GoogleAnalyticsWindow sends one on Loaded with its
	/// ScreenName.
	/// </summary>
	public class GoogleAnalyticsScreenView : GoogleAnalyticsBase
	{
		// "1.本体選択"
		[JsonProperty("cd")]
		public string ScreenName;

		public GoogleAnalyticsScreenView()
		{
		}

		public GoogleAnalyticsScreenView(Window view, string screenName) : base("screenview", view)
		{
			this.ScreenName = screenName;
		}

		protected override void getDictionary(Dictionary<string,string> data)
		{
			base.getDictionary(data);
			if(!string.IsNullOrEmpty(this.ScreenName)) data.Add("cd", this.ScreenName);
		}
	}

	/// <summary>
	/// Event hit; ev is left out when 0, so a value of 0 and no value give the same map.
	/// </summary>
	public class GoogleAnalyticsEvent : GoogleAnalyticsBase
	{
		[JsonProperty("ec")]
		public string EventCategory;
		[JsonProperty("ea")]
		public string EventAction;
		[JsonProperty("el")]
		public string EventLabel;
		[JsonProperty("ev")]
		public int EventValue;

		public GoogleAnalyticsEvent()
		{
		}

		public GoogleAnalyticsEvent(Window view, string category, string action, string label = null, int value = 0) : base("event", view)
		{
			this.EventCategory = category;
			this.EventAction = action;
			this.EventLabel = label;
			this.EventValue = value;
		}
		/// <summary>
		/// Window-less variant: passes a null view, so sr stays empty and ApplyPreset fills it with
		/// the tracker's screen size.
		/// </summary>
		public GoogleAnalyticsEvent(string category, string action, string label = null, int value = 0) : this(null, category, action, label, value)
		{
		}

		protected override void getDictionary(Dictionary<string,string> data)
		{
			base.getDictionary(data);
			if(!string.IsNullOrEmpty(this.EventCategory)) data.Add("ec", this.EventCategory);
			if(!string.IsNullOrEmpty(this.EventAction)) data.Add("ea", this.EventAction);
			if(!string.IsNullOrEmpty(this.EventLabel)) data.Add("el", this.EventLabel);
			if(this.EventValue != 0) data.Add("ev", this.EventValue.ToString());
		}
	}

	/// <summary>
	/// Exception hit: exf is always written ("0" when not fatal), exd only when set.
	/// </summary>
	public class GoogleAnalyticsException : GoogleAnalyticsBase
	{
		[JsonProperty("exd")]
		public string ExceptionDescription;
		[JsonProperty("exf")]
		public int IsExceptionFatal;

		public GoogleAnalyticsException()
		{
		}

		public GoogleAnalyticsException(Window view, string description, int isFatal = 0) : base("exception", view)
		{
			this.ExceptionDescription = description;
			this.IsExceptionFatal = isFatal;
		}

		protected override void getDictionary(Dictionary<string,string> data)
		{
			base.getDictionary(data);
			if(!string.IsNullOrEmpty(this.ExceptionDescription)) data.Add("exd", this.ExceptionDescription);
			data.Add("exf", this.IsExceptionFatal.ToString());
		}
	}

	/// <summary>
	/// Timing hit: utt is always written even when 0, srt only when non-zero.
	/// </summary>
	public class GoogleAnalyticsTiming : GoogleAnalyticsBase
	{
		[JsonProperty("utc")]
		public string UserTimingCategory;
		[JsonProperty("utv")]
		public string UserTimingVariableName;
		[JsonProperty("utt")]
		public int UserTimingTime;
		[JsonProperty("utl")]
		public string UserTimingLabel;

		[JsonProperty("srt")]
		public int ServerResponseTime;

		public GoogleAnalyticsTiming()
		{
		}

		/// <summary>
		/// Passes no window, so sr comes only from ApplyPreset.
		/// </summary>
		public GoogleAnalyticsTiming(string category, string variableName, int timingTime, string timingLabel, int responseTime) : base("timing", null)
		{
			this.UserTimingCategory = category;
			this.UserTimingVariableName = variableName;
			this.UserTimingTime = timingTime;
			this.UserTimingLabel = timingLabel;
			this.ServerResponseTime = responseTime;
		}

		protected override void getDictionary(Dictionary<string,string> data)
		{
			base.getDictionary(data);
			if(!string.IsNullOrEmpty(this.UserTimingCategory)) data.Add("utc", this.UserTimingCategory);
			if(!string.IsNullOrEmpty(this.UserTimingVariableName)) data.Add("utv", this.UserTimingVariableName);
			data.Add("utt", this.UserTimingTime.ToString());
			if(!string.IsNullOrEmpty(this.UserTimingLabel)) data.Add("utl", this.UserTimingLabel);
			if(this.ServerResponseTime != 0) data.Add("srt", this.ServerResponseTime.ToString());
		}
	}

	// http://stackoverflow.com/questions/8030538/how-to-implement-custom-jsonconverter-in-json-net
	// http://stackoverflow.com/questions/22837061/json-deserialize-polymorphism-and-custom-naming-strategy
	public abstract class JsonCreationConverter<T> : JsonConverter
	{
		/// <summary>
		/// Returns a fresh instance chosen from the raw JSON object; ReadJson then fills its
		/// fields.
		/// </summary>
		protected abstract T Create(Type objectType, JObject jsonObject);

		/// <summary>
		/// Accepts T and every type assignable to it, so it also handles list elements typed as
		/// GoogleAnalyticsBase.
		/// </summary>
		public override bool CanConvert(Type objectType)
		{
			return typeof(T).IsAssignableFrom(objectType);
		}

		/// <summary>
		/// Buffers the whole object as a JObject so Create can inspect it, then populates the
		/// chosen instance from a second reader over the same object, mapping the JsonProperty
		/// names onto the concrete class's fields.
		/// </summary>
		public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
		{
			JObject jsonObject = JObject.Load(reader);
			T target = Create(objectType, jsonObject);
			serializer.Populate(jsonObject.CreateReader(), target);
			return target;
		}

		/// <summary>
		/// Reading only; the serializing methods above pass no converters, so they do not reach
		/// this.
		/// </summary>
		public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
		{
			throw new NotSupportedException();
		}
	}

	public class JsonHitTypeConverter : JsonCreationConverter<GoogleAnalyticsBase>
	{
		/// <summary>
		/// Maps the stored "t" value, which the typed constructors set, to a new empty instance of
		/// the matching class; any other value yields null.
		/// </summary>
		protected override GoogleAnalyticsBase Create(Type objectType, JObject jsonObject)
		{
			switch(((string)(jsonObject["t"])).ToString())
			{
			case "pageview":
				return new GoogleAnalyticsPageView();

			case "screenview":
				return new GoogleAnalyticsScreenView();

			case "event":
				return new GoogleAnalyticsEvent();

			case "exception":
				return new GoogleAnalyticsException();
			
			case "timing":
				return new GoogleAnalyticsTiming();

			default:
				return null;
			}
		}
	}

	/// <summary>
	/// Pending hits in List order, oldest at index 0; as a List subclass it serializes to and from
	/// a plain JSON array.
	/// </summary>
	public class GoogleAnalyticsQueue : List<GoogleAnalyticsBase>
	{
		public GoogleAnalyticsBase Top
		{
			get
			{
				if(this.Count == 0)
				{
					return null;
				}
				return this[0];
			}
		}

		/// <summary>
		/// Copy of the first min(Count, 16) hits without removing them; 20 queued hits give 16,
		/// then 4 after Dequeue(16). An empty queue gives a zero-length array.
		/// </summary>
		public GoogleAnalyticsBase[] Top16
		{
			get
			{
				if(this.Count == 0)
				{
					return new GoogleAnalyticsBase[0];
				}
				int len = this.Count > 16 ? 16 : this.Count;
				GoogleAnalyticsBase[] ret = new GoogleAnalyticsBase[len];
				this.CopyTo(0, ret, 0, len);
				return ret;
			}
		}

		/// <summary>
		/// Guards Add and RemoveRange so Send on a UI thread and Dequeue on the sender thread do
		/// not change the list at the same moment.
		/// </summary>
		private Object obj = new Object();

		public void Enqueue(GoogleAnalyticsBase d)
		{
			lock(obj)
			{
				this.Add(d);
			}
		}

		/// <summary>
		/// Removes the first n hits; callers pass a count no larger than what they just read from
		/// Top or Top16. An empty queue returns unchanged.
		/// </summary>
		public void Dequeue(int n = 1)
		{
			if(this.Count == 0)
			{
				return;
			}
			lock(obj)
			{
				this.RemoveRange(0, n);
			}
		}
	}

	public class GoogleAnalyticsConstants
	{
		public const string SNAPSHOT = "スナップショット";
		
		public const string START = "起動";
		
		public const string COMPLETE = "完了";

		public const string IMAGE_ONLY = "静止画";
		public const string VIDEO_ONLY = "動画";
		public const string IMAGE_AMD_VIDEO = "静止画と動画";
	}

	/// <summary>
	/// Window base class that reports a screenview on Loaded and, while the user is active, a
	/// periodic "Working" event under the window's ScreenName. Input, move and resize handlers set
	/// isWorking, and the timer turns that into IsWorking and decides whether to send.
	/// </summary>
	public class GoogleAnalyticsWindow : Window
	{
		/// <summary>
		/// Timer tick length in seconds, read when each window is constructed; a Working event is
		/// only considered every second tick, so with 60 the check runs every 120 seconds.
		/// </summary>
		public static int WorkingInterval = 60; // sec

		/// <summary>
		/// Defaults to the literal "ScreenName"; subclasses set their own through the protected
		/// setter.
		/// </summary>
		public static readonly DependencyProperty ScreenNameProperty = DependencyProperty.Register("ScreenName", typeof(string), typeof(GoogleAnalyticsWindow), new PropertyMetadata("ScreenName"));
		[Category("GoogleAnalytics"), Browsable(true), Description("GoogleAnalytics screenview hit screen name")]
		public string ScreenName
		{
		   get { return (string)GetValue(ScreenNameProperty); }
		   protected set { SetValue(ScreenNameProperty, value); }
		}

		System.Windows.Threading.DispatcherTimer dispatcherTimer = null;
		/// <summary>
		/// isWorking marks activity since the last tick and isWorking0 activity in the interval
		/// before; isSendFlag records that the window sent a hit of its own since the last
		/// reporting tick.
		/// </summary>
		bool isWorking0 = false;
		bool isWorking = false;
		bool isSendFlag = false;
		public GoogleAnalyticsWindow()
		{
			// The timer runs on this window's dispatcher, so its handler reads and writes window
			// state on the UI thread.
			dispatcherTimer = new System.Windows.Threading.DispatcherTimer(TimeSpan.FromSeconds(GoogleAnalyticsWindow.WorkingInterval), DispatcherPriority.Normal, this.dispatcherTimerHandler, this.Dispatcher);
			dispatcherTimer.Start();
			// Every window reports to the default tracker, which the application sets up at start.
			Tracker = GoogleAnalyticsTracker.getDefaultTracker();
			this.SizeChanged += GoogleAnalyticsWindow_SizeChanged;
			this.Loaded += GoogleAnalyticsWindow_Loaded;
		}

		void GoogleAnalyticsWindow_Loaded(object sender, RoutedEventArgs e)
		{
			this.GaSendScreenName();
		}

		void GoogleAnalyticsWindow_SizeChanged(object sender, SizeChangedEventArgs e)
		{
			// Resizes count as user activity, as do the key, mouse and move overrides below.
			this.IsWorking = isWorking = true;
		}

		bool skipFlag = false;
		/// <summary>
		/// On each tick IsWorking becomes true if activity happened in this or the previous
		/// interval, and the per-interval flag is reset. Every second tick, if CheckWorking and
		/// IsWorking hold and the window sent no hit since the last such tick, a Working event is
		/// queued. Example with 60 s ticks: activity only at 30 s gives IsWorking true at the 60 s
		/// and 120 s ticks, so the 120 s reporting tick sends one event.
		/// </summary>
		void dispatcherTimerHandler(object sender, EventArgs e)
		{
			IsWorking = isWorking0 || isWorking;
			isWorking0 = isWorking;
			isWorking = false;
			if (skipFlag)
			{
				if(this.CheckWorking && this.IsWorking && !isSendFlag)
				{
					if(Tracker != null)
					{
						// Category is the screen name and action is "Working"; ApplyPreset fills
						// any blank fields from the tracker.
						GoogleAnalyticsBase data = Tracker.ApplyPreset(new GoogleAnalyticsEvent(this, this.ScreenName, "Working", null, 0));
						try
						{
							System.Diagnostics.Trace.TraceInformation("NIH " + this.ScreenName + " " + this.Title); // dbg
						}
						catch
						{
						}
						Tracker.Send(data);
					}
				}
				// Cleared only on reporting ticks, so a screen, event or exception hit sent by the
				// window within those two intervals suppresses one Working event.
				isSendFlag = false;
			}
			skipFlag = !skipFlag;
		}

		/// <summary>
		/// Detaches the handlers and stops the timer so the closed window stops ticking and sending
		/// Working events.
		/// </summary>
		protected override void OnClosed(EventArgs e)
		{
			this.SizeChanged -= GoogleAnalyticsWindow_SizeChanged;
			this.Loaded -= GoogleAnalyticsWindow_Loaded;
			dispatcherTimer.Stop();
			base.OnClosed(e);
		}

		protected override void OnPreviewKeyDown(KeyEventArgs e)
		{
			this.IsWorking = isWorking = true;
			base.OnPreviewKeyDown(e);
		}
		
		protected override void OnPreviewKeyUp(KeyEventArgs e)
		{
			this.IsWorking = isWorking = true;
			base.OnPreviewKeyUp(e);
		}
		
		protected override void OnPreviewMouseDown(MouseButtonEventArgs e)
		{
			this.IsWorking = isWorking = true;
			base.OnPreviewMouseDown(e);
		}
		
		protected override void OnPreviewMouseUp(MouseButtonEventArgs e)
		{
			this.IsWorking = isWorking = true;
			base.OnPreviewMouseUp(e);
		}
		
		protected override void OnPreviewMouseWheel(MouseWheelEventArgs e)
		{
			this.IsWorking = isWorking = true;
			base.OnPreviewMouseWheel(e);
		}

		protected override void OnLocationChanged(EventArgs e)
		{
			this.IsWorking = isWorking = true;
			base.OnLocationChanged(e);
		}

		/// <summary>
		/// Each GaSend method first sets isSendFlag so the next reporting tick skips the Working
		/// event, then queues a preset-filled hit on the window's tracker; with no tracker nothing
		/// is sent, but the flag is still set.
		/// </summary>
		public void GaSendScreenName()
		{
			isSendFlag = true;
			if(Tracker != null)
			{
				Tracker.Send(Tracker.ApplyPreset(new GoogleAnalyticsScreenView(this, this.ScreenName)));
			}
		}

		public void GaSendEvent(string category, string action, string label = null, int value = 0)
		{
			isSendFlag = true;
			if(Tracker != null)
			{
				Tracker.Send(Tracker.ApplyPreset(new GoogleAnalyticsEvent(this, category, action, label, value)));
			}
		}
		
		public void GaSendException(string description, int isFatal = 0)
		{
			isSendFlag = true;
			if(Tracker != null)
			{
				Tracker.Send(Tracker.ApplyPreset(new GoogleAnalyticsException(this, description, isFatal)));
			}
		}

		/// <summary>
		/// Set by every activity handler and recomputed on each tick, so it stays true for up to
		/// two intervals after the last activity.
		/// </summary>
		public static readonly DependencyProperty IsWorkingProperty = DependencyProperty.Register("IsWorking", typeof(bool), typeof(GoogleAnalyticsWindow), new PropertyMetadata(false));
		[Category("GoogleAnalytics"), Browsable(true), Description("GoogleAnalytics isWorking flag")]
		public bool IsWorking
		{
		   get { return (bool)GetValue(IsWorkingProperty); }
		   protected set { SetValue(IsWorkingProperty, value); }
		}

		/// <summary>
		/// Defaults to true; false stops Working events while screen, event and exception hits
		/// still go out.
		/// </summary>
		public static readonly DependencyProperty CheckWorkingProperty = DependencyProperty.Register("CheckWorking", typeof(bool), typeof(GoogleAnalyticsWindow), new PropertyMetadata(true));
		[Category("GoogleAnalytics"), Browsable(true), Description("GoogleAnalytics Check Working")]
		public bool CheckWorking
		{
		   get { return (bool)GetValue(CheckWorkingProperty); }
		   protected set { SetValue(CheckWorkingProperty, value); }
		}

		/// <summary>
		/// Tracker for this window's hits; the constructor assigns the default tracker, and setting
		/// it to null stops all sends from the window.
		/// </summary>
		public static readonly DependencyProperty TrackerProperty = DependencyProperty.Register("TrackerProperty", typeof(GoogleAnalyticsTracker), typeof(GoogleAnalyticsWindow), new PropertyMetadata(null));
		[Category("GoogleAnalytics"), Browsable(true), Description("GoogleAnalytics Tracker")]
		public GoogleAnalyticsTracker Tracker
		{
		   get { return (GoogleAnalyticsTracker)GetValue(TrackerProperty); }
		   set { SetValue(TrackerProperty, value); }
		}
	}
}
