/*
 * Records one service call's outcome (exception, HTTP status, response text, service name, start
 * and finish times) and renders it as multi-line text, showing an exception as its chain of inner
 * messages.
 */
using System;
using System.Net;
using System.Text;

namespace QuadaNorLib
{
	public class CommServiceResult
	{
		public Exception ex;
		public HttpStatusCode statusCode;
		public string response;
		public string serviceName;
		/// <summary>
		/// Both times default to construction time, so they stay nearly equal unless a caller sets
		/// them.
		/// </summary>
		public DateTime timeStart = DateTime.Now;
		public DateTime timeFinish = DateTime.Now;

		public CommServiceResult(string service = null)
		{
			this.serviceName = service;
		}


		public override string ToString()
		{
			StringBuilder sb = new StringBuilder();
			sb.AppendFormat("time:{0} - {1}\n",timeStart.ToString(),timeFinish.ToString());
			sb.AppendFormat("serviceName:{0}\n", this.serviceName==null?"null":this.serviceName);
			sb.AppendFormat(" ex:{0}\n", this.ex==null?"null":getExceptionMessage(ex));
			sb.AppendFormat(" statusCode:{0}\n", this.statusCode.ToString());
			sb.AppendFormat(" response:{0}\n", this.response==null?"null":this.response);


			return sb.ToString();
		}

		public static string getExceptionMessage(Exception e)
		{
			if (e == null)
			{
				return "";
			}
			if (e.InnerException == null)
			{
				return e.Message;
			}
			StringBuilder sb = new StringBuilder();
			string tmp = "";
			bool first = true;
			// When inner exceptions exist, the outer message is dropped; for A wrapping B wrapping
			// C the result is "B\n  C", each level indented two more spaces.
			while (e.InnerException != null)
			{
				if (!first) { sb.Append("\n"); }
				sb.Append(tmp);
				sb.Append(e.InnerException.Message);
				first = false;
				e = e.InnerException;
				tmp = tmp + "  ";
			}
			return sb.ToString();
		}
	}
}
