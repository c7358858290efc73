using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using QuadaNorLib;
using Xunit;

namespace QuadaNor.Tests
{
    // This project also references QuadaNor, whose own CommServiceResult would win inside this namespace.
    using CommServiceResult = QuadaNorLib.CommServiceResult;

    /// <summary>
    /// The analytics queue and sender of QuadaNorLib. Hits are made with the parameterless
    /// constructors: the others take a WPF Window, which Mono lacks (stubs/PresentationFramework
    /// only lets Json.NET resolve the type when it stores and restores hits). The tracker reads
    /// Screen.PrimaryScreen, so these run under xvfb-run.
    /// </summary>
    public class QuadaNorLibTests
    {
        public QuadaNorLibTests()
        {
            // Every tracker's sender thread sends to this address: never the real service.
            CommGoogleService.Server = "http://127.0.0.1:" + FreePort();
            CommGoogleService.getSvc().SetUp(false, false, false, null, null, false, null, null);
        }

        [Fact]
        public void SendAndSendBatchPostTheHitFieldsAndReportTheStatus()
        {
            using (var service = new Collector())
            {
                CommGoogleService.Server = service.Url;
                var one = CommGoogleService.getSvc().Send("GooglrAnalytics", Event("cat 1", "act", "label", 5));
                service.Status = 503;
                var batch = CommGoogleService.getSvc().SendBatch("GooglrAnalytics", new[] { Event("cat", "a1"), Event("cat", "a2") });

                Assert.Equal(HttpStatusCode.OK, one.statusCode);
                Assert.Equal(HttpStatusCode.ServiceUnavailable, batch.statusCode);
                Assert.Equal("/collect", service.Requests[0].Key);
                Dictionary<string, string> fields = Fields(service.Requests[0].Value);
                Assert.Equal("event", fields["t"]);
                Assert.Equal("cat 1", fields["ec"]);
                Assert.Equal("label", fields["el"]);
                Assert.Equal("5", fields["ev"]);
                Assert.Equal("/batch", service.Requests[1].Key);
                Assert.Equal(new[] { "a1", "a2" }, service.Requests[1].Value.Split('\n').Select(line => Fields(line)["ea"]));
            }
            // Nothing listens any more: the failure is reported, not thrown.
            var refused = CommGoogleService.getSvc().Send("GooglrAnalytics", Event("cat", "act"));
            Assert.NotEqual(HttpStatusCode.OK, refused.statusCode);
            Assert.NotNull(refused.ex);
        }

        [Fact]
        public void RefusedHitsStayQueuedForTheNextCycle()
        {
            GoogleAnalyticsTracker.GoogleAnalyticsInterval1 = GoogleAnalyticsTracker.GoogleAnalyticsInterval2 = 1;
            try
            {
                using (var service = new Collector { Status = 503 })
                {
                    CommGoogleService.Server = service.Url;
                    var tracker = new GoogleAnalyticsTracker();
                    for (int i = 0; i < 3; i++)
                    {
                        tracker.Send(Event("cat", "a" + i));
                    }
                    WaitFor(() => service.Requests.Count > 0);
                    Assert.Equal(3, Queue(tracker).Count);

                    service.Status = 200;
                    WaitFor(() => Queue(tracker).Count == 0);
                    // The next cycle sends the first hit alone, then the rest as one batch.
                    KeyValuePair<string, string>[] last = service.Requests.Skip(service.Requests.Count - 2).ToArray();
                    Assert.Equal("/collect", last[0].Key);
                    Assert.Equal("a0", Fields(last[0].Value)["ea"]);
                    Assert.Equal("/batch", last[1].Key);
                    Assert.Equal(new[] { "a1", "a2" }, last[1].Value.Split('\n').Select(line => Fields(line)["ea"]));
                }
            }
            finally
            {
                GoogleAnalyticsTracker.GoogleAnalyticsInterval1 = 60;
                GoogleAnalyticsTracker.GoogleAnalyticsInterval2 = 300;
            }
        }

        // What App does at exit and at the next start: the unsent hits go to a file and come back
        // with their types and fields.
        [Fact]
        public void StoredHitsAreRestoredWithTheirTypes()
        {
            string file = Path.GetTempFileName();
            try
            {
                var tracker = new GoogleAnalyticsTracker();
                Queue(tracker).Add(Event("cat", "act", "label", 7));
                Queue(tracker).Add(new GoogleAnalyticsScreenView { HitType = "screenview", timestamp = DateTime.UtcNow, ClientID = "client", ScreenName = "MainWindow" });
                tracker.StoreData(file);

                var restored = new GoogleAnalyticsTracker();
                restored.RestoreData(file);

                GoogleAnalyticsQueue queue = Queue(restored);
                Assert.Equal(2, queue.Count);
                var hit = Assert.IsType<GoogleAnalyticsEvent>(queue[0]);
                Assert.Equal("label", hit.EventLabel);
                Assert.Equal(7, hit.EventValue);
                Assert.Equal("MainWindow", Assert.IsType<GoogleAnalyticsScreenView>(queue[1]).ScreenName);
            }
            finally
            {
                File.Delete(file);
            }
        }

        static GoogleAnalyticsEvent Event(string category, string action, string label = null, int value = 0)
        {
            return new GoogleAnalyticsEvent { HitType = "event", timestamp = DateTime.UtcNow, ClientID = "client", EventCategory = category, EventAction = action, EventLabel = label, EventValue = value };
        }

        static GoogleAnalyticsQueue Queue(GoogleAnalyticsTracker tracker)
        {
            return (GoogleAnalyticsQueue)typeof(GoogleAnalyticsTracker).GetField("queue", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(tracker);
        }

        static Dictionary<string, string> Fields(string form)
        {
            return form.Split('&').Select(pair => pair.Split('='))
                .ToDictionary(kv => kv[0], kv => Uri.UnescapeDataString(kv[1].Replace('+', ' ')));
        }

        static void WaitFor(Func<bool> condition)
        {
            for (int i = 0; i < 300 && !condition(); i++)
            {
                Thread.Sleep(100);
            }
            Assert.True(condition());
        }

        static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>A listener on this machine that records each request's path and body and answers with Status.</summary>
        sealed class Collector : IDisposable
        {
            readonly HttpListener listener = new HttpListener();
            public readonly string Url = "http://127.0.0.1:" + FreePort();
            public readonly List<KeyValuePair<string, string>> Requests = new List<KeyValuePair<string, string>>();
            public volatile int Status = 200;

            public Collector()
            {
                listener.Prefixes.Add(Url + "/");
                listener.Start();
                new Thread(Serve) { IsBackground = true }.Start();
            }

            void Serve()
            {
                try
                {
                    for (;;)
                    {
                        HttpListenerContext context = listener.GetContext();
                        using (var reader = new StreamReader(context.Request.InputStream))
                        {
                            lock (Requests)
                            {
                                Requests.Add(new KeyValuePair<string, string>(context.Request.Url.AbsolutePath, reader.ReadToEnd()));
                            }
                        }
                        context.Response.StatusCode = Status;
                        context.Response.Close();
                    }
                }
                catch (Exception)
                {
                    // closed
                }
            }

            public void Dispose()
            {
                listener.Close();
            }
        }
    }
}
