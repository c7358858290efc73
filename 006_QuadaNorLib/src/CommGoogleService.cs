using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace QuadaNorLib
{
	/// <summary>
	/// Sends analytics hits over the measurement protocol: one hit is the form data of
	/// GoogleAnalyticsBase.getDictionary(), posted to the collect endpoint; a batch is one such
	/// line per hit, posted to the batch endpoint. Used from the tracker's sender thread.
	/// </summary>
	public class CommGoogleService
	{
		/// <summary>
		/// Address of the analytics service. A setting, so a test can point it at a listener on
		/// this machine.
		/// </summary>
		public static string Server = "https://www.google-analytics.com";

		public const string COLLECT = "/collect";
		public const string BATCH = "/batch";

		public const string MediaTypeForm = "application/x-www-form-urlencoded";

		/// <summary>
		/// The tracker holds its queue lock through a send, and flush runs at exit, so a send
		/// gives up sooner than the content server's calls.
		/// </summary>
		const int TimeoutSeconds = 30;

		HttpClientHandler httpClientHandler = new HttpClientHandler();

		static CommGoogleService service = null;

		// Instance to singleton
		CommGoogleService()
		{
		}
		public static CommGoogleService getSvc()
		{
			if(service == null)
			{
				service = new CommGoogleService();
			}
			return service;
		}

		/// <summary>
		/// Takes the same settings as CommService.SetUp. The analytics service has one address for
		/// both servers, so useProdcutServer changes nothing here; the proxy settings apply as in
		/// CommService.
		/// </summary>
		public void SetUp(bool useProdcutServer, bool useProxy, bool useProxyIE, string proxyServer, string proxyPort, bool useProxyCredential, string proxyAccount, string proxyPassword)
		{
			httpClientHandler = new HttpClientHandler();

			if(useProxy == false)
			{
				httpClientHandler.Proxy = null;
				httpClientHandler.UseProxy = false;
				return;
			}
			if(useProxyIE == true)
			{
				// Proxy server with Internet Exploerer
				httpClientHandler.UseProxy = true;
				System.Net.ServicePointManager.Expect100Continue = false;
			}
			else
			{
				// Proxy server - no credential
				System.Net.WebRequest.DefaultWebProxy = new System.Net.WebProxy(proxyServer, int.Parse(proxyPort));

				httpClientHandler.UseProxy = true;

				// Proxy credential
				if(useProxyCredential == true)
				{
					System.Net.WebRequest.DefaultWebProxy.Credentials = new System.Net.NetworkCredential(proxyAccount, proxyPassword);
				}

				System.Net.ServicePointManager.Expect100Continue = false;
			}
		}

		private HttpClient getMyHttpClient()
		{
			var httpClient = new HttpClient(httpClientHandler, false);
			httpClient.DefaultRequestHeaders.Add("Cache-Control", "no-cache");
			httpClient.Timeout = TimeSpan.FromSeconds(TimeoutSeconds);
			return httpClient;
		}

		/// <summary>
		/// Records the status code and body of the reply, whatever the status; the tracker keeps
		/// the hits queued unless it is OK.
		/// </summary>
		private void doPost(Task<HttpResponseMessage> t1, CommServiceResult result)
		{
			t1.Wait();
			var statusCode = t1.Result.StatusCode;
			Task<string> t2 = t1.Result.Content.ReadAsStringAsync();
			t2.Wait();
			result.statusCode = statusCode;
			result.response = t2.Result;
			result.timeFinish = DateTime.Now;
		}

		/// <summary>
		/// One hit in the form-data encoding (key=value pairs joined by '&amp;').
		/// </summary>
		private static string getPayload(GoogleAnalyticsBase hit)
		{
			using(var content = new FormUrlEncodedContent(hit.getDictionary()))
			{
				return content.ReadAsStringAsync().Result;
			}
		}

		public CommServiceResult Send(string serviceName, GoogleAnalyticsBase hit)
		{
			return post(serviceName, COLLECT, () => getPayload(hit));
		}

		/// <summary>
		/// Sends every hit given, one line each; the tracker passes at most 16 (GoogleAnalyticsQueue.Top16)
		/// and removes exactly that many after an OK.
		/// </summary>
		public CommServiceResult SendBatch(string serviceName, GoogleAnalyticsBase[] hits)
		{
			return post(serviceName, BATCH, () =>
			{
				List<string> lines = new List<string>();
				foreach(GoogleAnalyticsBase hit in hits)
				{
					lines.Add(getPayload(hit));
				}
				return string.Join("\n", lines);
			});
		}

		/// <summary>
		/// Posts the form data that body builds to Server + path; a failure is reported in the
		/// outcome, never thrown.
		/// </summary>
		private CommServiceResult post(string serviceName, string path, Func<string> body)
		{
			CommServiceResult outcome = new CommServiceResult(serviceName);
			try
			{
				using(var httpClient = getMyHttpClient())
				{
					// Content
					StringContent content = new StringContent(body(), Encoding.UTF8, MediaTypeForm);
					// Post
					Task<HttpResponseMessage> t1 = httpClient.PostAsync(Server + path, content);
					doPost(t1, outcome);
					traceOutcome(outcome);
					return outcome;
				}
			}
			catch(Exception ex)
			{
				outcome.timeFinish = DateTime.Now;
				outcome.ex = ex;
				try { Trace.TraceError(outcome.ToString()); } catch { }
				return outcome;
			}
		}

		private void traceOutcome(CommServiceResult outcome)
		{
			if(outcome.statusCode == HttpStatusCode.OK)
			{
				try { Trace.TraceInformation(outcome.ToString()); } catch { }
			}
			else
			{
				try { Trace.TraceWarning(outcome.ToString()); } catch { }
			}
		}
	}
}
