/*
 * Holds the outcome of one service call: start and finish times, HTTP status, response text and
 * any exception. It sorts that outcome into success, timeout, server fault or network fault. The
 * static helpers turn a result or an exception chain into text for dialogs and logs.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Text;
using QuadaNor.Model;
using System.IO.Compression;
using System.Net.Cache;
using System.Net.Http.Headers;

namespace QuadaNor {
    /************************************
     * 通信サービス
     */
    public class CommServiceResult {

        /// <summary>
        /// Null when the call raised nothing; isTimeOut, isServerErr and isNetErr all depend on it.
        /// </summary>
        public Exception ex;

        /// <summary>
        /// Both times default to the moment of construction until the caller sets them.
        /// </summary>
        public DateTime timeStart = DateTime.Now;
        public DateTime timeFinish = DateTime.Now;

        public System.Net.HttpStatusCode statusCode;

        public string response;
        /// <summary>
        /// response0 is printed by ToString only when it is neither null nor empty.
        /// </summary>
        public string response0;

        public string serviceName;

        public CommServiceResult(string service = null) {
            serviceName = service;
        }

        public override string ToString() {
            StringBuilder sb = new StringBuilder();
            sb.AppendFormat("time:{0} - {1}\n", timeStart.ToString(), timeFinish.ToString());
            sb.AppendFormat("serviceName:{0}\n", serviceName == null ? "null" : serviceName);
            sb.AppendFormat(" ex:{0}\n", ex == null ? "null" : getExceptionMessage(ex));
            sb.AppendFormat(" statusCode:{0}\n", statusCode.ToString());
            sb.AppendFormat(" response:{0}\n", response == null ? "null" : response);
            if (!string.IsNullOrEmpty(response0)) {
                sb.AppendFormat(" response0:{0}\n", response0);
            }
            return sb.ToString();
        }

        // Connection タイムアウト
        public bool isTimeOut() {

            // Counts as a timeout only when the direct inner exception is a TaskCanceledException.
            // A TaskCanceledException held directly in ex gives false.
            if (ex != null && ex.InnerException != null && ex.InnerException is System.Threading.Tasks.TaskCanceledException) {
                return true;
            }
            return false;
        }

        // 正常動作
        public bool isOK() {
            return statusCode == HttpStatusCode.OK;
        }

        // サーバ通信障害
        public bool isServerErr() {

            // Any non-OK result is exactly one of server error or net error. Status 500 with ex
            // null, or any timeout, counts as a server error; a non-OK result with any other
            // exception counts as a net error.
            return !isOK() && (ex == null || isTimeOut());
        }

        // ネット通信障害
        public bool isNetErr() {

            return !isOK() && ex != null && !isTimeOut();
        }

        /// <summary>
        /// Joins the service name, status and response with " / ". A null result gives "", and a
        /// null response prints as empty.
        /// </summary>
        public static string getResponseMessage(CommServiceResult result) {
            if (result == null) {
                return "";
            }
            return String.Format("{0} / {1} / {2}", result.serviceName,
                result.statusCode,
                result.response == null ? "" : result.response);
        }

        /// <summary>
        /// Without an inner exception it returns the outer message. Otherwise it returns only the
        /// inner messages, one per line, each indented two spaces more than the one before, and
        /// leaves the outer message out. For example, A wrapping B wrapping C gives "B\n  C".
        /// </summary>
        public static string getExceptionMessage(Exception e) {
            if (e == null) {
                return "";
            }
            if (e.InnerException == null) {
                return e.Message;
            }

            StringBuilder sb = new StringBuilder();
            string space = "";
            bool first = true;
            while (e.InnerException != null) {
                if (!first) {
                    sb.Append("\n");
                }
                sb.Append(space);
                sb.Append(e.InnerException.Message);
                first = false;
                space = space + "  ";
                e = e.InnerException;
            }
            return sb.ToString();
        }
    }
}
