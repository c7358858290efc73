/*
 * Sends the desktop client's requests to a JSON web API over HttpClient and hands every reply back
 * as a CommServiceResult instead of throwing. One shared CommService, reached through getSvc,
 * holds the HttpClientHandler (and with it the cookie container), the chosen server base, the
 * authenticity token and the checked_in flag. The expected order is SetUp to choose server and
 * proxy, then CheckIn or setSession, before any method that gets its client from getMyHttpClient;
 * until checked_in is true those methods return a result whose ex holds the refusal. Each request
 * method builds a short-lived client over the shared handler, blocks in doPost until the status
 * and body arrive, traces the outcome, and on any exception records ex and timeFinish in the
 * result. The create and update methods for manuals, steps and clips first upload pending image,
 * video and audio through CreateImage, CreateVideo and CreateAudio, then send the ids the server
 * returned as form fields.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Net.Http;
using System.Web;
using System.Windows.Media.Imaging;
using QuadaNor.NuGetPackageService.HockeyApp;
using QuadaNor.Properties;
using QuadaNor.Model;
using System.Net;

namespace QuadaNor
{
    public class CommService
    {
        /// <summary>
        /// Base address that the constructor picks and that SetUp picks when useProdcutServer is
        /// false, so a service that never sees SetUp talks to this server. ServerUrl appends the
        /// API prefix that every endpoint constant below is added to when a request URL is built.
        /// </summary>
        const string Server = "http://staging-server.example";
        const string ServerUrl = Server + "/api/v1";

        /// <summary>
        /// Base address chosen by SetUp when useProdcutServer is true. ServerUrl2 is built from it
        /// the same way as ServerUrl, so switching servers changes both the cookie lookup base
        /// (server) and the request prefix (serverUrl) in one step.
        /// </summary>
        const string Server2 = "https://production-server.example";
        const string ServerUrl2 = Server2 + "/api/v1";

        /// <summary>
        /// Header names and values that CheckIn, GetUser, GetGroup and getMyHttpClient add to the
        /// default headers of each client they build. The Accept value asks for JSON replies;
        /// MeadiaTpyeJpeg labels the JPEG parts that CreateImage uploads.
        /// </summary>
        public const string REQUEST_HEADER_USER_AGENT = "User-Agent";
        public const string REQUEST_HEADER_ACCEPT = "Accept";
        public const string REQUEST_HEADER_ACCEPT_LANGUAGE = "Accept-Language";
        public const string UserAgentQuadaNorAgent = "jp.landezo.ixranex_dta/1.0";
        public const string AcceptApplicationJson = "application/json";
        public const string AcceptLanguageJp = "jp";
        public const string MeadiaTpyeJpeg = "image/jpeg";

        /// <summary>
        /// Endpoint paths appended to serverUrl. Paths ending in ".json/" are used whole as
        /// collection URLs, while the bare "/rooms/"-style paths are followed by an id and the JSON
        /// suffix, so MANUAL + "7" + JSON gives "/contents/7.json/".
        /// </summary>
        public const string QUICK_CHECK_IN = "/do_quick_check_in.json";
        public const string QUICK_CHECK_OUT = "/groups/do_logout.json";

        public const string ROOM_JSON = "/rooms.json/";
        public const string ROOM = "/rooms/";

        public const string MANUAL_JSON = "/contents.json/";
        public const string MANUAL = "/contents/";
        /// <summary>
        /// Form keys for a manual. Most use the content[field] shape so the fields travel under one
        /// object name in the form body; room_id and language are plain keys. CreateManual and
        /// UpdateManual build their dictionaries from these.
        /// </summary>
        public const string MANUAL_TITLE = "content[title]";
        public const string MANUAL_TEXT = "content[text]";
        public const string MANUAL_MARKING = "content[marking]";
        public const string MANUAL_IMAGE = "content[image_id]";
        public const string MANUAL_POSITION = "content[position]";
        public const string MANUAL_ROOM = "room_id";
        public const string MANUAL_LANGUAGE = "language";
        public const string MANUAL_FAMILY_ID = "content[family_id]";
        public const string MANUAL_VIDEO = "content[video_id]";
        public const string MANUAL_AUDIO = "content[audio_id]";
        public const string MANUAL_TAG = "content[tag]";
        public const string MANUAL_LATITUDE = "content[latitude]";
        public const string MANUAL_LONGITUDE = "content[longitude]";
        public const string MANUAL_CATEGORY = "content[category_id]";

        public const string STEP_JSON = "/steps.json/";
        public const string STEP = "/steps/";
        /// <summary>
        /// Step form keys in the step[field] shape. content_id carries the id of the manual the
        /// step belongs to: CreateStep takes it from its manual argument, UpdateStep and
        /// UpdateStepIndex2 from step.Manual.Id.
        /// </summary>
        public const string STEP_TITLE = "step[title]";
        public const string STEP_TEXT = "step[text]";
        public const string STEP_MARKING = "step[marking]";
        public const string STEP_IMAGE = "step[image_id]";
        public const string STEP_POSITION = "step[position]";
        public const string STEP_CONTENT = "content_id";
        public const string STEP_VIDEO = "step[video_id]";
        public const string STEP_AUDIO = "step[audio_id]";
        public const string STEP_TAG = "step[tag]";
        public const string STEP_LATITUDE = "step[latitude]";
        public const string STEP_LONGITUDE = "step[longitude]";

        public const string CLIPBORAD_JSON = "/clips.json/";
        public const string CLIPBORAD = "/clips/";
        /// <summary>
        /// Clip form keys, the same field set as steps under clip[...], with no parent id.
        /// </summary>
        public const string CLIP_TITLE = "clip[title]";
        public const string CLIP_TEXT = "clip[text]";
        public const string CLIP_MARKING = "clip[marking]";
        public const string CLIP_IMAGE = "clip[image_id]";
        public const string CLIP_POSITION = "clip[position]";
        public const string CLIP_VIDEO = "clip[video_id]";
        public const string CLIP_AUDIO = "clip[audio_id]";
        public const string CLIP_TAG = "clip[tag]";
        public const string CLIP_LATITUDE = "clip[latitude]";
        public const string CLIP_LONGITUDE = "clip[longitude]";

        /// <summary>
        /// Upload paths and multipart part names. CreateImage, CreateVideo and CreateAudio write
        /// the part names as quoted string literals rather than reading these constants, so
        /// renaming a part means changing both places.
        /// </summary>
        public const string IMAGE = "/images/";
        public const string IMAGE_ENTITY = "image[image]";
        public const string IMAGE_ORIGIN = "image[image_origin]";

        public const string VIDEO = "/videos/";
        public const string VIDEO_ENTITY = "video[video]";
        public const string VIDEO_ANGLE = "video[rotate_angle]";
        public const string VIDEO_BASE = "video[base_video_id]";
        public const string VIDEO_MARKING = "video[video_marking[mark_file]]";

        public const string AUDIO = "/audios/";
        public const string AUDIO_ENTITY = "audio[audio]";

        public const string LINK = "/links/";
        public const string LINK_JSON = "/links.json/";
        public const string LINK_ELEMENT_ID = "link[element_id]";
        public const string LINK_TITLE = "link[title]";
        public const string LINK_TEXT = "link[text]";
        public const string LINK_ORIGIN_TITLE = "link[origin_title]";
        public const string LINK_TARGET_ID = "link[target_id]";
        public const string LINK_URL = "link[url]";
        public const string LINK_IMAGE = "link[image_id]";
        public const string LINK_POSITION = "link[position]";
        public const string LINK_TYPE = "link_type";

        /// <summary>
        /// Per-user counters read by GetVideoCount and GetAudioCount; with JSON appended the path
        /// becomes "/users/video_count.json/".
        /// </summary>
        public const string GETVIDEOCOUNT = "/users/video_count";
        public const string GETAUDIOCOUNT = "/users/audio_count";

        /// <summary>
        /// Appended after "/contents/{FamilyId}" by PublishContent and UnpublishContent, so family
        /// id 7 publishes through "/contents/7/clone_to_publish.json/" and unpublishes through
        /// "/contents/7/destroy_publish.json/".
        /// </summary>
        public const string PUBLISH = "/clone_to_publish";
        public const string UNPUBISH = "/destroy_publish";

        /// <summary>
        /// Session paths used by CheckSession and DeleteSession; GETDTAVERSION is read by
        /// GetDtaVersion. Each gets JSON appended, e.g. "/top/check_session.json/".
        /// </summary>
        public const string CHECKSESSION = "/top/check_session";
        public const string DELETESESSION = "/top/delete_session";

        public const string GETDTAVERSION = "/top/ixranex_info";

        /// <summary>
        /// Suffix placed after an id or path, so STEP + "12" + JSON gives "/steps/12.json/"; the
        /// trailing slash stays in every URL built with it.
        /// </summary>
        public const string JSON = ".json/";

        /// <summary>
        /// Keys shared by several requests. authenticity_token goes out with most calls, in the
        /// form body, the query string or a multipart part; CheckIn, GetRoomList, GetManual,
        /// GetClipboardList, CheckSession, DeleteSession, GetDtaVersion and the two count calls
        /// send none.
        /// </summary>
        public const string GROUP_NAME = "group_name";
        public const string NAME_OR_ADDRESS = "name_or_address";
        public const string PASSWORD = "password";
        public const string DEVICE_TOKEN = "device_token";
        public const string USER_ID = "user_id";
        public const string PAGE = "page";
        public const string AUTHENTICITY_TOKEN = "authenticity_token";

        /// <summary>
        /// Sent in CheckIn's form and in CheckSession's query string.
        /// </summary>
        public const string OTHER_DEVICE_UUID = "other_device_uuid";

        /// <summary>
        /// Edit stamps copied from the model's Firstedit, Lastedit and ContentLastedit into create
        /// and update forms; content_lastedit is sent only for manuals.
        /// </summary>
        public const string FIRSTEDIT = "firstedit";
        public const string LASTEDIT = "lastedit";
        public const string CONTENT_LASTEDIT = "content_lastedit";

        /// <summary>
        /// GetManual takes publish_type as an argument defaulting to "edit"; the manual and step
        /// create and update URLs write "edit" into the query string directly.
        /// </summary>
        public const string PUBLISH_TYPE = "publish_type";
        public const string PUBLISH_TYPE_PUBLISHED = "published";
        public const string PUBLISH_TYPE_EDIT = "edit";

        /// <summary>
        /// Raw bodies of the latest replies, kept for other code to read. Each is assigned right
        /// after doPost returns, whatever the status code, so an error body replaces a good one;
        /// when the request throws before that point the previous value stays.
        /// </summary>
        public string CheckInResponse;
        public string ManualListResponse;
        public string ManualContentsResponse;
        public string ClipboardContentsResponse;
        /// <summary>
        /// Gate read by getMyHttpClient. Within this class only CheckIn sets it true, and only on
        /// status OK with a non-empty token; only SetUp sets it false. setSession leaves it
        /// untouched.
        /// </summary>
        public bool checked_in = false;

        /// <summary>
        /// One handler shared by every HttpClient this class builds. Clients are created with
        /// disposeHandler false, so disposing a client at the end of its using block keeps this
        /// handler, its cookie container and the session cookie alive for the next request. SetUp,
        /// and setSession when given no cookie, replace it with a new handler, which drops every
        /// stored cookie.
        /// </summary>
        HttpClientHandler httpClientHandler = new HttpClientHandler();
        /// <summary>
        /// Token taken from the CheckIn reply or given to setSession; SetUp clears it to null until
        /// one of those runs.
        /// </summary>
        string authenticityToken = null;
        /// <summary>
        /// serverUrl prefixes every request URL; server is the bare base used as the cookie lookup
        /// URI in setSession and getSession. The constructor and SetUp always set the two together.
        /// </summary>
        internal string serverUrl;
        internal string server;

        /// <summary>
        /// Instance handed out by getSvc, created on first use; the nested media uploads inside the
        /// create and update methods also go through it.
        /// </summary>
        static CommService service = null;

        // Instance to singleton
        CommService()
        {
            // The constructor is not public, so getSvc is the way to obtain the service; it starts
            // on the non-production pair until SetUp chooses otherwise.
            server = Server;
            serverUrl = ServerUrl;
        }
        /// <summary>
        /// Creates the instance on the first call with the non-production server and a handler that
        /// has library defaults; later calls return the same object, so SetUp, CheckIn and
        /// setSession affect every caller.
        /// </summary>
        public static CommService getSvc()
        {
            if (service == null)
            {
                service = new CommService();
            }
            return service;
        }
        /// <summary>
        /// Forwards the exception to HockeyAppExceptionHandler. Every caller invokes it inside its
        /// own try with an empty catch, so a failure while reporting can't replace the result being
        /// returned.
        /// </summary>
        private void handleExceptionByHockeyApp(Exception ex)
        {
            HockeyAppExceptionHandler.HandleException(ex);
        }
        // Set up communication
        public void SetUp(bool useProdcutServer, bool useProxy, bool useProxyIE, string proxyServer, string proxyPort, bool useProxyCredential, string proxyAccount, string proxyPassword)
        {
            // Resets the session first: checked_in false, a fresh handler with no cookies and no
            // token, so CheckIn or setSession has to run again before requests made through
            // getMyHttpClient succeed.
            checked_in = false;

            httpClientHandler = new HttpClientHandler();
            authenticityToken = null;

            // Chooses the base pair later URLs use; server and serverUrl change together.
            if (useProdcutServer)
            {
                server = Server2;
                serverUrl = ServerUrl2;
            }
            else
            {
                server = Server;
                serverUrl = ServerUrl;
            }

            // Without a proxy the handler is told to connect directly. The early return skips the
            // process-wide settings below, so ServicePointManager.Expect100Continue and
            // WebRequest.DefaultWebProxy keep whatever an earlier SetUp left there.
            if (useProxy == false)
            {
                httpClientHandler.Proxy = null;
                httpClientHandler.UseProxy = false;
                return;
            }
            // UseProxy true with the handler's Proxy left null makes requests go through the
            // process default proxy. Expect100Continue false is a process-wide ServicePointManager
            // switch that stops POST and PUT requests from sending an Expect: 100-continue header
            // and waiting for the server's go-ahead before the body.
            if (useProxyIE == true)
            {
                // Proxy server with Internet Exploerer
                httpClientHandler.UseProxy = true;
                System.Net.ServicePointManager.Expect100Continue = false;
            }
            else
            {
                // Proxy server - no credential
                System.Net.WebRequest.DefaultWebProxy = new System.Net.WebProxy(proxyServer, int.Parse(proxyPort));

                // The proxy was stored on WebRequest.DefaultWebProxy, a process-wide value, and
                // not on the handler; the handler's Proxy stays null, so with UseProxy true it
                // picks up that default. int.Parse throws on an empty or non-numeric port, and
                // SetUp has no catch, so that exception reaches the caller.
                httpClientHandler.UseProxy = true;

                // Proxy credential
                if (useProxyCredential == true)
                {
                    // Credentials go on the same process-wide proxy object created above; with
                    // useProxyCredential false the proxy is used without any.
                    System.Net.WebRequest.DefaultWebProxy.Credentials = new System.Net.NetworkCredential(proxyAccount, proxyPassword);
                }

                System.Net.ServicePointManager.Expect100Continue = false;
            }
        }

        /// <summary>
        /// Builds a client for calls that need a session. While checked_in is false it throws a
        /// plain Exception; every caller creates its client inside its try, so the message ends up
        /// in the result's ex. The 180-second timeout covers the whole request, and CreateVideo and
        /// CreateAudio raise it for large uploads before sending.
        /// </summary>
        private HttpClient getMyHttpClient()
        {
            if (checked_in)
            {
                // Create client with session
                var httpClient = new HttpClient(httpClientHandler, false);
                // Default request headers
                httpClient.DefaultRequestHeaders.Add(REQUEST_HEADER_USER_AGENT, UserAgentQuadaNorAgent);
                httpClient.DefaultRequestHeaders.Add(REQUEST_HEADER_ACCEPT, AcceptApplicationJson);
                httpClient.DefaultRequestHeaders.Add(REQUEST_HEADER_ACCEPT_LANGUAGE, AcceptLanguageJp);
                httpClient.DefaultRequestHeaders.Add("Cache-Control", "no-cache");
                httpClient.Timeout = TimeSpan.FromSeconds(180);
                return httpClient;
            }
            throw new Exception("not checked in yet");
        }
        /// <summary>
        /// Used for GET, PUT and DELETE as well as POST. It blocks on the send task and then on
        /// reading the body, so the calling thread waits for the full reply. A failed send or a
        /// timeout makes Wait throw an AggregateException, which the caller's catch records;
        /// statusCode, response and timeFinish are filled only when both waits succeed.
        /// </summary>
        private void doPost(Task<HttpResponseMessage> t1, CommServiceResult result)
        {
            t1.Wait();
            var statusCode = t1.Result.StatusCode;
            Task<string> t2 = t1.Result.Content.ReadAsStringAsync();
            t2.Wait();
            string response = t2.Result;
            result.statusCode = statusCode;
            result.response = response;
            result.timeFinish = DateTime.Now;
                
        }

        public CommServiceResult CheckIn(string groupName, string userId, string password, string guid, string guid2)
        {
            CommServiceResult outcome = new CommServiceResult("CheckIn");
            // CheckIn builds its client directly instead of through getMyHttpClient, because that
            // method refuses to work until checked_in is true, and this method is what sets it.
            try
            {
                // Client
                using (var httpClient = new HttpClient(httpClientHandler, false))
                {
                    // Default request headers
                    httpClient.DefaultRequestHeaders.Add(REQUEST_HEADER_USER_AGENT, UserAgentQuadaNorAgent);
                    httpClient.DefaultRequestHeaders.Add(REQUEST_HEADER_ACCEPT, AcceptApplicationJson);
                    httpClient.DefaultRequestHeaders.Add(REQUEST_HEADER_ACCEPT_LANGUAGE, AcceptLanguageJp);
                    httpClient.DefaultRequestHeaders.Add("Cache-Control", "no-cache");
                    httpClient.Timeout = TimeSpan.FromSeconds(180);

                    // Content
                    FormUrlEncodedContent content = new FormUrlEncodedContent(new Dictionary<string, string>()
                    {
                        { GROUP_NAME, groupName },
                        { NAME_OR_ADDRESS, userId },
                        { PASSWORD, password },
                        { DEVICE_TOKEN, guid },
                        { OTHER_DEVICE_UUID, guid2 }
                    });
                    // Post
                    var requestUri = serverUrl + QUICK_CHECK_IN;
                    // The form carries group name, user name or address, password, guid as
                    // device_token and guid2 as other_device_uuid; FormUrlEncodedContent writes a
                    // null value as an empty field. Cookies set by this reply are stored in the
                    // shared handler's container, which getSession later reads.
                    Task<HttpResponseMessage> t1 = httpClient.PostAsync(requestUri, content);
                    doPost(t1, outcome);
                    // The body is stored before the status check, so a rejected login leaves its
                    // error body in CheckInResponse.
                    CheckInResponse = outcome.response;

                    if (outcome.statusCode == System.Net.HttpStatusCode.OK)
                    {
                        // get the AuthenticityToken
                        JObject jsonResponse = JObject.Parse(outcome.response);
                        // The token is read from owner.authenticity_token. If the body isn't JSON
                        // or has no "owner" object, this line throws and the catch returns the
                        // result with ex set, leaving token and checked_in as they were. When
                        // owner exists without a token, authenticityToken becomes null and
                        // checked_in stays unchanged.
                        authenticityToken = (string)jsonResponse["owner"][AUTHENTICITY_TOKEN];
                        if (!string.IsNullOrEmpty(authenticityToken))
                        {
                            checked_in = true;
                        }
                    }

                    // OK replies are traced as information and any other status as a warning. Each
                    // trace call is wrapped so a failing listener or ToString can't turn a
                    // finished request into an error; the request methods below repeat this
                    // pattern.
                    if (outcome.statusCode == System.Net.HttpStatusCode.OK)
                    {
                        try { Trace.TraceInformation(outcome.ToString()); } catch { }
                    }
                    else
                    {
                        try { Trace.TraceWarning(outcome.ToString()); } catch { }
                    }

                    return outcome;
                }
            }
            catch (Exception ex)
            {
                // The catch records the finish time and the exception, traces an error and
                // forwards the exception, then returns the same result object, so callers inspect
                // ex and statusCode instead of catching.
                outcome.timeFinish = DateTime.Now;
                outcome.ex = ex;
                try
                {
                    Trace.TraceError(outcome.ToString());
                    handleExceptionByHockeyApp(ex);
                }
                catch { }

                return outcome;
            }
        }

        public CommServiceResult CheckOut()
        {
            // Posts the token to the group logout path. Nothing here clears checked_in,
            // authenticityToken or the handler's cookies; they stay until SetUp or setSession
            // replaces them.
            CommServiceResult outcome = new CommServiceResult("CheckOut");
            try
            {
                // Client
                using (var httpClient = getMyHttpClient())
                {
                    // Content
                    FormUrlEncodedContent content = new FormUrlEncodedContent(new Dictionary<string, string>()
                    {
                        { AUTHENTICITY_TOKEN, authenticityToken },
                    });
                    // Post
                    var requestUri = serverUrl + QUICK_CHECK_OUT;
                    Task<HttpResponseMessage> t1 = httpClient.PostAsync(requestUri, content);
                    doPost(t1, outcome);

                    if (outcome.statusCode == System.Net.HttpStatusCode.OK)
                    {
                        try { Trace.TraceInformation(outcome.ToString()); } catch { }
                    }
                    else
                    {
                        try { Trace.TraceWarning(outcome.ToString()); } catch { }
                    }

                    return outcome;
                }
            }
            catch (Exception ex)
            {
                outcome.timeFinish = DateTime.Now;
                outcome.ex = ex;
                try
                {
                    Trace.TraceError(outcome.ToString());
                    handleExceptionByHockeyApp(ex);
                }
                catch { }
                return outcome;
            }
        }

        public CommServiceResult GetUser(int user)
        {
            // Like CheckIn, this builds its own client, so it runs without the checked_in gate;
            // the query carries whatever token the last CheckIn or setSession left. User 15 gives
            // ".../users/15.json?authenticity_token=...", with no trailing slash because the JSON
            // constant isn't used.
            CommServiceResult outcome = new CommServiceResult("GetUser");
            try
            {
                // Client
                using (var httpClient = new HttpClient(httpClientHandler, false))
                {
                    // Default request headers
                    httpClient.DefaultRequestHeaders.Add(REQUEST_HEADER_USER_AGENT, UserAgentQuadaNorAgent);
                    httpClient.DefaultRequestHeaders.Add(REQUEST_HEADER_ACCEPT, AcceptApplicationJson);
                    httpClient.DefaultRequestHeaders.Add(REQUEST_HEADER_ACCEPT_LANGUAGE, AcceptLanguageJp);
                    httpClient.DefaultRequestHeaders.Add("Cache-Control", "no-cache");
                    httpClient.Timeout = TimeSpan.FromSeconds(180);

                    // Create uri
                    var uriBuilder = new UriBuilder(serverUrl + "/users/" + user.ToString() + ".json");
                    // UriBuilder writes out the port it parsed, so a URL on the scheme's default
                    // port would otherwise gain ":80" or ":443"; -1 leaves the port out.
                    // ParseQueryString on the empty query returns a collection whose ToString
                    // URL-encodes each name and value when the query is rebuilt.
                    uriBuilder.Port = -1;
                    var query = HttpUtility.ParseQueryString(uriBuilder.Query);
                    query[AUTHENTICITY_TOKEN] = authenticityToken;
                    uriBuilder.Query = query.ToString();
                    var requestUri = uriBuilder.ToString();

                    // Post
                    Task<HttpResponseMessage> t1 = httpClient.GetAsync(requestUri);
                    doPost(t1, outcome);

                    if (outcome.statusCode == System.Net.HttpStatusCode.OK)
                    {
                        try { Trace.TraceInformation(outcome.ToString()); } catch { }
                    }
                    else
                    {
                        try { Trace.TraceWarning(outcome.ToString()); } catch { }
                    }

                    return outcome;
                }
            }
            catch (Exception ex)
            {
                outcome.timeFinish = DateTime.Now;
                outcome.ex = ex;
                try
                {
                    Trace.TraceError(outcome.ToString());
                    handleExceptionByHockeyApp(ex);
                }
                catch { }
                return outcome;
            }
        }

        public CommServiceResult GetGroup(int group)
        {
            // Same steps as GetUser, against "/groups/{id}.json", also without the checked_in
            // gate.
            CommServiceResult outcome = new CommServiceResult("GetGroup");
            try
            {
                // Client
                using (var httpClient = new HttpClient(httpClientHandler, false))
                {
                    // Default request headers
                    httpClient.DefaultRequestHeaders.Add(REQUEST_HEADER_USER_AGENT, UserAgentQuadaNorAgent);
                    httpClient.DefaultRequestHeaders.Add(REQUEST_HEADER_ACCEPT, AcceptApplicationJson);
                    httpClient.DefaultRequestHeaders.Add(REQUEST_HEADER_ACCEPT_LANGUAGE, AcceptLanguageJp);
                    httpClient.DefaultRequestHeaders.Add("Cache-Control", "no-cache");
                    httpClient.Timeout = TimeSpan.FromSeconds(180);

                    // Create uri
                    var uriBuilder = new UriBuilder(serverUrl + "/groups/" + group.ToString() + ".json");
                    uriBuilder.Port = -1;
                    var query = HttpUtility.ParseQueryString(uriBuilder.Query);
                    query[AUTHENTICITY_TOKEN] = authenticityToken;
                    uriBuilder.Query = query.ToString();
                    var requestUri = uriBuilder.ToString();

                    // Post
                    Task<HttpResponseMessage> t1 = httpClient.GetAsync(requestUri);
                    doPost(t1, outcome);

                    if (outcome.statusCode == System.Net.HttpStatusCode.OK)
                    {
                        try { Trace.TraceInformation(outcome.ToString()); } catch { }
                    }
                    else
                    {
                        try { Trace.TraceWarning(outcome.ToString()); } catch { }
                    }

                    return outcome;
                }
            }
            catch (Exception ex)
            {
                outcome.timeFinish = DateTime.Now;
                outcome.ex = ex;
                try
                {
                    Trace.TraceError(outcome.ToString());
                    handleExceptionByHockeyApp(ex);
                }
                catch { }

                return outcome;
            }
        }

        public CommServiceResult GetRoomList()
        {
            // Needs the checked_in gate but sends no token and no query; the request is
            // ".../rooms.json/" with the port left out.
            CommServiceResult outcome = new CommServiceResult("GetRoomList");
            try
            {
                // Client
                using (var httpClient = getMyHttpClient())
                {
                    // Create uri
                    var uriBuilder = new UriBuilder(serverUrl + ROOM_JSON);
                    uriBuilder.Port = -1;
                    var requestUri = uriBuilder.ToString();

                    // Post
                    Task<HttpResponseMessage> t1 = httpClient.GetAsync(requestUri);
                    doPost(t1, outcome);

                    if (outcome.statusCode == System.Net.HttpStatusCode.OK)
                    {
                        try { Trace.TraceInformation(outcome.ToString()); } catch {  }
                    }
                    else
                    {
                        try { Trace.TraceWarning(outcome.ToString()); } catch {  }
                    }

                    return outcome;
                }
            }
            catch (Exception ex)
            {
                outcome.timeFinish = DateTime.Now;
                outcome.ex = ex;
                try
                {
                    Trace.TraceError(outcome.ToString());
                    handleExceptionByHockeyApp(ex);
                }
                catch { }

                return outcome;
            }
        }

        public CommServiceResult GetManualListN(string userid, int n = 1)
        {
            // Fetches one page of manuals. With userid "42" and n 3 the query reads
            // "user_id=42&type=2&per_page=128&page=3&authenticity_token=...", in the order the
            // keys are set; n defaults to the first page.
            CommServiceResult outcome = new CommServiceResult("GetManualListN");
            try
            {
                // Client
                using (var httpClient = getMyHttpClient())
                {
                    // Create uri
                    var uriBuilder = new UriBuilder(serverUrl + MANUAL_JSON);
                    uriBuilder.Port = -1;
                    var query = HttpUtility.ParseQueryString(uriBuilder.Query);
                    query[USER_ID] = userid;
                    query["type"] = "2";
                    query["per_page"] = "128";
                    query[PAGE] = n.ToString();
                    query[AUTHENTICITY_TOKEN] = authenticityToken;
                    uriBuilder.Query = query.ToString();
                    var requestUri = uriBuilder.ToString();

                    // Post
                    Task<HttpResponseMessage> t1 = httpClient.GetAsync(requestUri);
                    doPost(t1, outcome);
                    // Holds only the latest page's body, so each call replaces the previous page
                    // in ManualListResponse.
                    ManualListResponse = outcome.response;

                    if (outcome.statusCode == System.Net.HttpStatusCode.OK)
                    {
                        try { Trace.TraceInformation(outcome.ToString()); } catch {  }
                    }
                    else
                    {
                        try { Trace.TraceWarning(outcome.ToString()); } catch {  }
                    }

                    return outcome;
                }
            }
            catch (Exception ex)
            {
                outcome.timeFinish = DateTime.Now;
                outcome.ex = ex;
                try
                {
                    Trace.TraceError(outcome.ToString());
                    handleExceptionByHockeyApp(ex);
                }
                catch { }

                return outcome;
            }
        }

        public CommServiceResult GetManual(string familyid, string publish_type = PUBLISH_TYPE_EDIT)
        {
            // Requests one manual by family id; familyid "7" with the default gives
            // ".../contents/7.json/?publish_type=edit". familyid goes into the path as given,
            // while publish_type is URL-encoded by the query collection.
            CommServiceResult outcome = new CommServiceResult("GetManual");
            try
            {
                // Client
                using (var httpClient = getMyHttpClient())
                {
                    // Create uri
                    var uriBuilder = new UriBuilder(serverUrl + MANUAL + familyid + JSON);
                    uriBuilder.Port = -1;
                    var query = HttpUtility.ParseQueryString(uriBuilder.Query);
                    query[PUBLISH_TYPE] = publish_type;
                    uriBuilder.Query = query.ToString();
                    var requestUri = uriBuilder.ToString();

                    // Post
                    Task<HttpResponseMessage> t1 = httpClient.GetAsync(requestUri);
                    doPost(t1, outcome);
                    ManualContentsResponse = outcome.response;

                    if (outcome.statusCode == System.Net.HttpStatusCode.OK)
                    {
                        try { Trace.TraceInformation(outcome.ToString()); } catch {  }
                    }
                    else
                    {
                        try { Trace.TraceWarning(outcome.ToString()); } catch {  }
                    }

                    return outcome;
                }
            }
            catch (Exception ex)
            {
                outcome.timeFinish = DateTime.Now;
                outcome.ex = ex;
                try
                {
                    Trace.TraceError(outcome.ToString());
                    handleExceptionByHockeyApp(ex);
                }
                catch { }

                return outcome;
            }
        }

        public CommServiceResult CreateManual(IxranexManual manual, int room, SkipMediaItem skip = SkipMediaItem.None)
        {
            // Creates a manual in room `room`. Pending media, marked by an Id below zero, is
            // uploaded first so the form can refer to server ids. A skip flag leaves that media
            // kind out completely: no upload and no key in the form.
            CommServiceResult outcome = new CommServiceResult("CreateManual");
            try
            {
                // Client
                using (var httpClient = getMyHttpClient())
                {
                    // Content
                    Dictionary<string, string> items = new Dictionary<string, string>()
                    {
                        { MANUAL_TITLE, manual.Title },
                        { MANUAL_TEXT, manual.Text },
                        { MANUAL_MARKING, manual.Marking },
                        { MANUAL_ROOM, room.ToString() },

                        { FIRSTEDIT, manual.Firstedit },
                        { LASTEDIT, manual.Lastedit },
                        { CONTENT_LASTEDIT, manual.ContentLastedit },
                        { AUTHENTICITY_TOKEN, authenticityToken },
                    };
                    if (skip.HasFlag(SkipMediaItem.Image) == false)
                    {
                        // manual.Image must not be null whenever images aren't skipped, or the
                        // NullReferenceException ends up in the result. On a successful upload the
                        // model's Image is replaced by one built from the reply with priorities
                        // Low, Heigh and Medium; on failure the Id stays negative.
                        if (manual.Image.Id < 0)
                        {
                            var outcome1 = CommService.getSvc().CreateImage(manual.Image);
                            if (outcome1.isOK())
                            {
                                JObject jsonResponse = IxranexBaseModel.getJObject(outcome1.response);
                                manual.Image = new IxranexImage(jsonResponse, ImagePriority.Low, ImagePriority.Heigh, ImagePriority.Medium);
                            }
                        }
                        // Three cases: a positive Id is sent; Id 0 sends the key with an empty
                        // value; a negative Id left by a failed upload sends no image key at all.
                        if (manual.Image.Id > 0)
                        {
                            items.Add(MANUAL_IMAGE, manual.Image.Id.ToString());
                        }
                        else if (manual.Image.Id == 0)
                        {
                            items.Add(MANUAL_IMAGE, null);
                        }
                    }

                    // Language is added only when set, so an empty language leaves the key out of
                    // the form.
                    if (!string.IsNullOrEmpty(manual.Language))
                    {
                        items.Add(MANUAL_LANGUAGE, manual.Language);
                    }

                    // Manuals at DtaVersion_1_0 get none of the video, audio, tag, location or
                    // category fields below, and their pending video or audio isn't uploaded.
                    if (manual.DtaVersion != Const.DtaVersion_1_0)
                    {
                        if (skip.HasFlag(SkipMediaItem.Video) == false)
                        {
                            // The upload goes through the shared service with the default progress
                            // handler, which only traces. A failed upload keeps the negative Id,
                            // which the form line below turns into an empty value.
                            if (manual.Video != null && manual.Video.Id < 0)
                            {
                                var outcome1 = CommService.getSvc().CreateVideo(manual.Video);
                                if (outcome1.isOK())
                                {
                                    JObject jsonResponse = IxranexBaseModel.getJObject(outcome1.response);
                                    manual.Video = new IxranexVideo(jsonResponse);
                                }
                            }
                        }
                        if (skip.HasFlag(SkipMediaItem.Audio) == false)
                        {
                            if (manual.Audio != null && manual.Audio.Id < 0)
                            {
                                var outcome1 = CommService.getSvc().CreateAudio(manual.Audio);
                                if (outcome1.isOK())
                                {
                                    JObject jsonResponse = IxranexBaseModel.getJObject(outcome1.response);
                                    manual.Audio = new IxranexAudio(jsonResponse);
                                }
                            }
                        }
                        if (skip.HasFlag(SkipMediaItem.Video) == false)
                        {
                            // Video null gives an empty value, Id 12 gives "12", and Id -3 after a
                            // failed upload gives an empty value; the same mapping is used for
                            // audio.
                            items.Add(MANUAL_VIDEO, manual.Video == null ? null : manual.Video.Id > 0 ? manual.Video.Id.ToString() : null);
                        }
                        if (skip.HasFlag(SkipMediaItem.Audio) == false)
                        {
                            items.Add(MANUAL_AUDIO, manual.Audio == null ? null : manual.Audio.Id > 0 ? manual.Audio.Id.ToString() : null);
                        }
                        items.Add(MANUAL_TAG, manual.Tag);
                        items.Add(MANUAL_LATITUDE, manual.Latitude);
                        items.Add(MANUAL_LONGITUDE, manual.Longitude);
                        // Category null sends an empty value; otherwise its Id is sent as it
                        // stands, without the sign check used for media.
                        items.Add(MANUAL_CATEGORY, manual.Category == null ? null : manual.Category.Id.ToString());
                    }

                    FormUrlEncodedContent content = new FormUrlEncodedContent(items);

                    // Post
                    var requestUri = serverUrl + MANUAL_JSON + "?" + PUBLISH_TYPE + "=" + PUBLISH_TYPE_EDIT;
                    Task<HttpResponseMessage> t1 = httpClient.PostAsync(requestUri, content);
                    doPost(t1, outcome);

                    if (outcome.statusCode == System.Net.HttpStatusCode.OK)
                    {
                        try { Trace.TraceInformation(outcome.ToString()); } catch {  }
                    }
                    else
                    {
                        try { Trace.TraceWarning(outcome.ToString()); } catch {  }
                    }

                    // ClearDirty runs once the request has finished, whatever the status code; if
                    // anything throws before this line the model stays dirty.
                    manual.ClearDirty();
                    return outcome;
                }
            }
            catch (Exception ex)
            {
                outcome.timeFinish = DateTime.Now;
                outcome.ex = ex;
                try
                {
                    Trace.TraceError(outcome.ToString());
                    handleExceptionByHockeyApp(ex);
                }
                catch { }

                return outcome;
            }
        }

        public CommServiceResult UpdateManual(IxranexManual manual, SkipMediaItem skip = SkipMediaItem.None)
        {
            // Sends the whole manual with PUT. The family id appears both in the form and in the
            // URL, so FamilyId 7 goes to ".../contents/7.json/?publish_type=edit".
            CommServiceResult outcome = new CommServiceResult("UpdateManual");
            try
            {
                // Client
                using (var httpClient = getMyHttpClient())
                {
                    // Content
                    Dictionary<string, string> items = new Dictionary<string, string>()
                    {
                        { MANUAL_TITLE, manual.Title },
                        { MANUAL_TEXT, manual.Text },
                        { MANUAL_MARKING, manual.Marking },
                        { MANUAL_FAMILY_ID, manual.FamilyId.ToString() },

                        { FIRSTEDIT, manual.Firstedit },
                        { LASTEDIT, manual.Lastedit },
                        { CONTENT_LASTEDIT, manual.ContentLastedit },
                        { AUTHENTICITY_TOKEN, authenticityToken },
                    };
                    // room_id is sent only for a positive RoomId; zero or negative leaves the key
                    // out of the form.
                    if (manual.RoomId > 0)
                    {
                        items.Add(MANUAL_ROOM, manual.RoomId.ToString());
                    }
                    // Image, video and audio follow the same rules as in CreateManual: upload when
                    // the Id is below zero, send positive ids, empty values for Id 0 or a missing
                    // video or audio.
                    if (skip.HasFlag(SkipMediaItem.Image) == false)
                    {
                        if (manual.Image.Id < 0)
                        {
                            var outcome1 = CommService.getSvc().CreateImage(manual.Image);
                            if (outcome1.isOK())
                            {
                                JObject jsonResponse = IxranexBaseModel.getJObject(outcome1.response);
                                manual.Image = new IxranexImage(jsonResponse, ImagePriority.Low, ImagePriority.Heigh, ImagePriority.Medium);
                            }
                        }
                        if (manual.Image.Id > 0)
                        {
                            items.Add(MANUAL_IMAGE, manual.Image.Id.ToString());
                        }
                        else if (manual.Image.Id == 0)
                        {
                            items.Add(MANUAL_IMAGE, null);
                        }
                    }

                    if (!string.IsNullOrEmpty(manual.Language))
                    {
                        items.Add(MANUAL_LANGUAGE, manual.Language);
                    }

                    if (manual.DtaVersion != Const.DtaVersion_1_0)
                    {
                        if (skip.HasFlag(SkipMediaItem.Video) == false)
                        {
                            if (manual.Video != null && manual.Video.Id < 0)
                            {
                                var outcome1 = CommService.getSvc().CreateVideo(manual.Video);
                                if (outcome1.isOK())
                                {
                                    JObject jsonResponse = IxranexBaseModel.getJObject(outcome1.response);
                                    manual.Video = new IxranexVideo(jsonResponse);
                                }
                            }
                        }
                        if (skip.HasFlag(SkipMediaItem.Audio) == false)
                        {
                            if (manual.Audio != null && manual.Audio.Id < 0)
                            {
                                var outcome1 = CommService.getSvc().CreateAudio(manual.Audio);
                                if (outcome1.isOK())
                                {
                                    JObject jsonResponse = IxranexBaseModel.getJObject(outcome1.response);
                                    manual.Audio = new IxranexAudio(jsonResponse);
                                }
                            }
                        }
                        if (skip.HasFlag(SkipMediaItem.Video) == false)
                        {
                            items.Add(MANUAL_VIDEO, manual.Video == null ? null : manual.Video.Id > 0 ? manual.Video.Id.ToString() : null);
                        }
                        if (skip.HasFlag(SkipMediaItem.Audio) == false)
                        {
                            items.Add(MANUAL_AUDIO, manual.Audio == null ? null : manual.Audio.Id > 0 ? manual.Audio.Id.ToString() : null);
                        }
                        items.Add(MANUAL_TAG, manual.Tag);
                        items.Add(MANUAL_LATITUDE, manual.Latitude);
                        items.Add(MANUAL_LONGITUDE, manual.Longitude);
                        items.Add(MANUAL_CATEGORY, manual.Category == null ? null : manual.Category.Id.ToString());
                    }

                    FormUrlEncodedContent content = new FormUrlEncodedContent(items);

                    // Put
                    var requestUri = serverUrl + MANUAL + manual.FamilyId.ToString() + JSON + "?" + PUBLISH_TYPE + "=" + PUBLISH_TYPE_EDIT;
                    Task<HttpResponseMessage> t1 = httpClient.PutAsync(requestUri, content);
                    doPost(t1, outcome);

                    if (outcome.statusCode == System.Net.HttpStatusCode.OK)
                    {
                        try { Trace.TraceInformation(outcome.ToString()); } catch {  }
                    }
                    else
                    {
                        try { Trace.TraceWarning(outcome.ToString()); } catch {  }
                    }

                    manual.ClearDirty();
                    return outcome;
                }
            }
            catch (Exception ex)
            {
                outcome.timeFinish = DateTime.Now;
                outcome.ex = ex;
                try
                {
                    Trace.TraceError(outcome.ToString());
                    handleExceptionByHockeyApp(ex);
                }
                catch { }

                return outcome;
            }
        }

        public CommServiceResult DeleteManual(IxranexManual manual)
        {
            // Deletes by family id through the "/families/" path rather than the contents path;
            // FamilyId 7 gives ".../families/7.json/?authenticity_token=...", the token in the
            // query because the DELETE sends no body.
            CommServiceResult outcome = new CommServiceResult("DeleteManual");
            try
            {
                // Client
                using (var httpClient = getMyHttpClient())
                {
                    // Create uri
                    var uriBuilder = new UriBuilder(serverUrl + "/families/" + manual.FamilyId.ToString() + JSON);
                    uriBuilder.Port = -1;
                    var query = HttpUtility.ParseQueryString(uriBuilder.Query);
                    query[AUTHENTICITY_TOKEN] = authenticityToken;
                    uriBuilder.Query = query.ToString();
                    var requestUri = uriBuilder.ToString();

                    // Delete
                    Task<HttpResponseMessage> t1 = httpClient.DeleteAsync(requestUri);
                    doPost(t1, outcome);

                    if (outcome.statusCode == System.Net.HttpStatusCode.OK)
                    {
                        try { Trace.TraceInformation(outcome.ToString()); } catch {  }
                    }
                    else
                    {
                        try { Trace.TraceWarning(outcome.ToString()); } catch {  }
                    }

                    return outcome;
                }
            }
            catch (Exception ex)
            {
                outcome.timeFinish = DateTime.Now;
                outcome.ex = ex;
                try
                {
                    Trace.TraceError(outcome.ToString());
                    handleExceptionByHockeyApp(ex);
                }
                catch { }

                return outcome;
            }
        }

        public CommServiceResult CreateStep(IxranexStep step, int manual, SkipMediaItem skip = SkipMediaItem.None)
        {
            // Creates a step under the manual whose id is passed as `manual`, sent as content_id.
            // Uploaded images are rebuilt with priorities None, Medium and Medium, unlike manuals,
            // and steps carry no language or category.
            CommServiceResult outcome = new CommServiceResult("CreateStep");
            try
            {
                // Client
                using (var httpClient = getMyHttpClient())
                {
                    // Content
                    Dictionary<string, string> items = new Dictionary<string, string>()
                    {
                        { STEP_TITLE, step.Title },
                        { STEP_TEXT, step.Text },
                        { STEP_MARKING, step.Marking },
                        { STEP_CONTENT, manual.ToString() },
                        { FIRSTEDIT, step.Firstedit },
                        { LASTEDIT, step.Lastedit },
                        { AUTHENTICITY_TOKEN, authenticityToken },
                    };
                    if (skip.HasFlag(SkipMediaItem.Image) == false)
                    {
                        if (step.Image.Id < 0)
                        {
                            var outcome1 = CommService.getSvc().CreateImage(step.Image);
                            if (outcome1.isOK())
                            {
                                JObject jsonResponse = IxranexBaseModel.getJObject(outcome1.response);
                                step.Image = new IxranexImage(jsonResponse, ImagePriority.None, ImagePriority.Medium, ImagePriority.Medium);
                            }
                        }
                        if (step.Image.Id > 0)
                        {
                            items.Add(STEP_IMAGE, step.Image.Id.ToString());
                        }
                        else if (step.Image.Id == 0)
                        {
                            items.Add(STEP_IMAGE, null);
                        }
                    }

                    // Steps at DtaVersion_1_0 get no video, audio, tag or location fields; other
                    // versions upload pending media and then send the ids.
                    if (step.DtaVersion != Const.DtaVersion_1_0)
                    {
                        if (skip.HasFlag(SkipMediaItem.Video) == false)
                        {
                            if (step.Video != null && step.Video.Id < 0)
                            {
                                var outcome1 = CommService.getSvc().CreateVideo(step.Video);
                                if (outcome1.isOK())
                                {
                                    JObject jsonResponse = IxranexBaseModel.getJObject(outcome1.response);
                                    step.Video = new IxranexVideo(jsonResponse);
                                }
                            }
                        }
                        if (skip.HasFlag(SkipMediaItem.Audio) == false)
                        {
                            if (step.Audio != null && step.Audio.Id < 0)
                            {
                                var outcome1 = CommService.getSvc().CreateAudio(step.Audio);
                                if (outcome1.isOK())
                                {
                                    JObject jsonResponse = IxranexBaseModel.getJObject(outcome1.response);
                                    step.Audio = new IxranexAudio(jsonResponse);
                                }
                            }
                        }

                        if (skip.HasFlag(SkipMediaItem.Video) == false)
                        {
                            items.Add(STEP_VIDEO, step.Video == null ? null : step.Video.Id > 0 ? step.Video.Id.ToString() : null);
                        }
                        if (skip.HasFlag(SkipMediaItem.Audio) == false)
                        {
                            items.Add(STEP_AUDIO, step.Audio == null ? null : step.Audio.Id > 0 ? step.Audio.Id.ToString() : null);
                        }
                        items.Add(STEP_TAG, step.Tag);
                        items.Add(STEP_LATITUDE, step.Latitude);
                        items.Add(STEP_LONGITUDE, step.Longitude);
                    }

                    FormUrlEncodedContent content = new FormUrlEncodedContent(items);

                    // Post
                    var requestUri = serverUrl + STEP_JSON + "?" + PUBLISH_TYPE + "=" + PUBLISH_TYPE_EDIT;
                    // POSTs to ".../steps.json/?publish_type=edit"; ClearDirty below runs after
                    // any completed request.
                    Task<HttpResponseMessage> t1 = httpClient.PostAsync(requestUri, content);
                    doPost(t1, outcome);

                    if (outcome.statusCode == System.Net.HttpStatusCode.OK)
                    {
                        try { Trace.TraceInformation(outcome.ToString()); } catch {  }
                    }
                    else
                    {
                        try { Trace.TraceWarning(outcome.ToString()); } catch {  }
                    }

                    step.ClearDirty();
                    return outcome;
                }
            }
            catch (Exception ex)
            {
                outcome.timeFinish = DateTime.Now;
                outcome.ex = ex;
                try
                {
                    Trace.TraceError(outcome.ToString());
                    handleExceptionByHockeyApp(ex);
                }
                catch { }
                return outcome;
            }
        }

        public CommServiceResult UpdateStep(IxranexStep step, SkipMediaItem skip = SkipMediaItem.None)
        {
            // Sends the whole step with PUT. step.Manual must not be null because its Id goes into
            // content_id; step 12 goes to ".../steps/12.json/?publish_type=edit".
            CommServiceResult outcome = new CommServiceResult("UpdateStep");
            try
            {

                // Client
                using (var httpClient = getMyHttpClient())
                {

                    Dictionary<string, string> items = new Dictionary<string, string>()
                    {
                        { STEP_TITLE, step.Title },
                        { STEP_TEXT, step.Text },
                        { STEP_MARKING, step.Marking },
                        { STEP_CONTENT, step.Manual.Id.ToString() },
                        { FIRSTEDIT, step.Firstedit },
                        { LASTEDIT, step.Lastedit },
                        { AUTHENTICITY_TOKEN, authenticityToken },
                    };
                    // Image, video and audio handling matches CreateStep, including the None,
                    // Medium, Medium priorities for a freshly uploaded image.
                    if (skip.HasFlag(SkipMediaItem.Image) == false)
                    {
                        if (step.Image.Id < 0)
                        {
                            var outcome1 = CommService.getSvc().CreateImage(step.Image);
                            if (outcome1.isOK())
                            {
                                JObject jsonResponse = IxranexBaseModel.getJObject(outcome1.response);
                                step.Image = new IxranexImage(jsonResponse, ImagePriority.None, ImagePriority.Medium, ImagePriority.Medium);
                            }
                        }
                        if (step.Image.Id > 0)
                        {
                            items.Add(STEP_IMAGE, step.Image.Id.ToString());
                        }
                        else if (step.Image.Id == 0)
                        {
                            items.Add(STEP_IMAGE, null);
                        }
                    }

                    if (step.DtaVersion != Const.DtaVersion_1_0)
                    {
                        if (skip.HasFlag(SkipMediaItem.Video) == false)
                        {
                            if (step.Video != null && step.Video.Id < 0)
                            {
                                var outcome1 = CommService.getSvc().CreateVideo(step.Video);
                                if (outcome1.isOK())
                                {
                                    JObject jsonResponse = IxranexBaseModel.getJObject(outcome1.response);
                                    step.Video = new IxranexVideo(jsonResponse);
                                }
                            }
                        }
                        if (skip.HasFlag(SkipMediaItem.Audio) == false)
                        {
                            if (step.Audio != null && step.Audio.Id < 0)
                            {
                                var outcome1 = CommService.getSvc().CreateAudio(step.Audio);
                                if (outcome1.isOK())
                                {
                                    JObject jsonResponse = IxranexBaseModel.getJObject(outcome1.response);
                                    step.Audio = new IxranexAudio(jsonResponse);
                                }
                            }
                        }

                        if (skip.HasFlag(SkipMediaItem.Video) == false)
                        {
                            items.Add(STEP_VIDEO, step.Video == null ? null : step.Video.Id > 0 ? step.Video.Id.ToString() : null);
                        }
                        if (skip.HasFlag(SkipMediaItem.Audio) == false)
                        {
                            items.Add(STEP_AUDIO, step.Audio == null ? null : step.Audio.Id > 0 ? step.Audio.Id.ToString() : null);
                        }
                        items.Add(STEP_TAG, step.Tag);
                        items.Add(STEP_LATITUDE, step.Latitude);
                        items.Add(STEP_LONGITUDE, step.Longitude);
                    }

                    FormUrlEncodedContent content = new FormUrlEncodedContent(items);

                    // Put
                    var requestUri = serverUrl + STEP + step.Id.ToString() + JSON + "?" + PUBLISH_TYPE + "=" + PUBLISH_TYPE_EDIT;
                    Task<HttpResponseMessage> t1 = httpClient.PutAsync(requestUri, content);
                    doPost(t1, outcome);

                    if (outcome.statusCode == System.Net.HttpStatusCode.OK)
                    {
                        try { Trace.TraceInformation(outcome.ToString()); } catch {  }
                    }
                    else
                    {
                        try { Trace.TraceWarning(outcome.ToString()); } catch {  }
                    }
                    step.ClearDirty();
                    return outcome;
                }
            }
            catch (Exception ex)
            {
                outcome.timeFinish = DateTime.Now;
                outcome.ex = ex;
                try
                {
                    Trace.TraceError(outcome.ToString());
                    handleExceptionByHockeyApp(ex);
                }
                catch { }
                return outcome;
            }
        }

        public CommServiceResult UpdateStepIndex(IxranexStep step, int manual, int position)
        {
            // Moves a step by sending only its position, the edit stamps and the token; title,
            // text and media aren't in the form. Step 12 at position 2 sends
            // "step[position]=2&firstedit=...&lastedit=...&authenticity_token=..." to
            // ".../steps/12.json/?publish_type=edit".
            CommServiceResult outcome = new CommServiceResult("UpdateStepIndex");
            try
            {
                // Client
                using (var httpClient = getMyHttpClient())
                {
                    // Content
                    FormUrlEncodedContent content = new FormUrlEncodedContent(new Dictionary<string, string>()
                    {
                        { STEP_POSITION, position.ToString() },
                        { FIRSTEDIT, step.Firstedit },
                        { LASTEDIT, step.Lastedit },
                        { AUTHENTICITY_TOKEN, authenticityToken },
                    });

                    // Post
                    var requestUri = serverUrl + STEP + step.Id.ToString() + JSON + "?" + PUBLISH_TYPE + "=" + PUBLISH_TYPE_EDIT;
                    Task<HttpResponseMessage> t1 = httpClient.PutAsync(requestUri, content);
                    doPost(t1, outcome);

                    if (outcome.statusCode == System.Net.HttpStatusCode.OK)
                    {
                        try { Trace.TraceInformation(outcome.ToString()); } catch {  }
                    }
                    else
                    {
                        try { Trace.TraceWarning(outcome.ToString()); } catch {  }
                    }
                    step.ClearDirty();
                    return outcome;
                }
            }
            catch (Exception ex)
            {
                outcome.timeFinish = DateTime.Now;
                outcome.ex = ex;
                try
                {
                    Trace.TraceError(outcome.ToString());
                    handleExceptionByHockeyApp(ex);
                }
                catch { }
                return outcome;
            }
        }

        public CommServiceResult UpdateStepIndex2(IxranexStep step, int manual, int position)
        {
            // Sends the new position together with the full set of step fields in one PUT.
            CommServiceResult outcome = new CommServiceResult("UpdateStepIndex");
            try
            {
                // Client
                using (var httpClient = getMyHttpClient())
                {
                    // Content
                    Dictionary<string, string> items = new Dictionary<string, string>()
                    {
                        { STEP_POSITION, position.ToString() },
                        { STEP_TITLE, step.Title },
                        { STEP_TEXT, step.Text },
                        { STEP_MARKING, step.Marking },
                        { STEP_CONTENT, step.Manual.Id.ToString() },
                        { FIRSTEDIT, step.Firstedit },
                        { LASTEDIT, step.Lastedit },
                        { AUTHENTICITY_TOKEN, authenticityToken },
                    };
                    // No uploads happen here: ids are sent as they stand, so an image with a
                    // negative Id sends no image key, and a video or audio with a negative Id
                    // sends an empty value.
                    if (step.Image.Id > 0)
                    {
                        items.Add(STEP_IMAGE, step.Image.Id.ToString());
                    }
                    else if (step.Image.Id == 0)
                    {
                        items.Add(STEP_IMAGE, null);
                    }

                    if (step.DtaVersion != Const.DtaVersion_1_0)
                    {
                        items.Add(STEP_VIDEO, step.Video == null ? null : step.Video.Id > 0 ? step.Video.Id.ToString() : null);
                        items.Add(STEP_AUDIO, step.Audio == null ? null : step.Audio.Id > 0 ? step.Audio.Id.ToString() : null);
                        items.Add(STEP_TAG, step.Tag);
                        items.Add(STEP_LATITUDE, step.Latitude);
                        items.Add(STEP_LONGITUDE, step.Longitude);
                    }

                    FormUrlEncodedContent content = new FormUrlEncodedContent(items);

                    // Post
                    var requestUri = serverUrl + STEP + step.Id.ToString() + JSON + "?" + PUBLISH_TYPE + "=" + PUBLISH_TYPE_EDIT;
                    Task<HttpResponseMessage> t1 = httpClient.PutAsync(requestUri, content);
                    doPost(t1, outcome);

                    if (outcome.statusCode == System.Net.HttpStatusCode.OK)
                    {
                        try { Trace.TraceInformation(outcome.ToString()); } catch {  }
                    }
                    else
                    {
                        try { Trace.TraceWarning(outcome.ToString()); } catch {  }
                    } 
                    step.ClearDirty();
                    return outcome;
                }
            }
            catch (Exception ex)
            {
                outcome.timeFinish = DateTime.Now;
                outcome.ex = ex;
                try
                {
                    Trace.TraceError(outcome.ToString());
                }
                catch { }
                return outcome;
            }
        }

        public CommServiceResult DeleteStep(IxranexStep step)
        {
            // DELETE of ".../steps/{Id}.json/" with the token in the query string.
            CommServiceResult outcome = new CommServiceResult("DeleteStep");
            try
            {
                // Client
                using (var httpClient = getMyHttpClient())
                {
                    // Create uri
                    var uriBuilder = new UriBuilder(serverUrl + STEP + step.Id.ToString() + JSON);
                    uriBuilder.Port = -1;
                    var query = HttpUtility.ParseQueryString(uriBuilder.Query);
                    query[AUTHENTICITY_TOKEN] = authenticityToken;
                    uriBuilder.Query = query.ToString();
                    var requestUri = uriBuilder.ToString();

                    // Delete
                    Task<HttpResponseMessage> t1 = httpClient.DeleteAsync(requestUri);
                    doPost(t1, outcome);

                    if (outcome.statusCode == System.Net.HttpStatusCode.OK)
                    {
                        try { Trace.TraceInformation(outcome.ToString()); } catch {  }
                    }
                    else
                    {
                        try { Trace.TraceWarning(outcome.ToString()); } catch {  }
                    }

                    return outcome;
                }
            }
            catch (Exception ex)
            {
                outcome.timeFinish = DateTime.Now;
                outcome.ex = ex;
                try
                {
                    Trace.TraceError(outcome.ToString());
                    handleExceptionByHockeyApp(ex);
                }
                catch { }
                return outcome;
            }
        }

        public CommServiceResult GetClipboardList()
        {
            // Sends page_all=true instead of page numbers, giving ".../clips.json/?page_all=true";
            // no token goes with it. The body is kept in ClipboardContentsResponse.
            CommServiceResult outcome = new CommServiceResult("GetClipboardList");
            try
            {
                // Client
                using (var httpClient = getMyHttpClient())
                {
                    // Create uri
                    var uriBuilder = new UriBuilder(serverUrl + CLIPBORAD_JSON);
                    uriBuilder.Port = -1;
                    var query = HttpUtility.ParseQueryString(uriBuilder.Query);
                    query["page_all"] = "true";
                    uriBuilder.Query = query.ToString();
                    var requestUri = uriBuilder.ToString();

                    // Post
                    Task<HttpResponseMessage> t1 = httpClient.GetAsync(requestUri);
                    doPost(t1, outcome);
                    ClipboardContentsResponse = outcome.response;

                    if (outcome.statusCode == System.Net.HttpStatusCode.OK)
                    {
                        try { Trace.TraceInformation(outcome.ToString()); } catch {  }
                    }
                    else
                    {
                        try { Trace.TraceWarning(outcome.ToString()); } catch {  }
                    }

                    return outcome;
                }
            }
            catch (Exception ex)
            {
                outcome.timeFinish = DateTime.Now;
                outcome.ex = ex;
                try
                {
                    Trace.TraceError(outcome.ToString());
                    handleExceptionByHockeyApp(ex);
                }
                catch { }
                return outcome;
            }
        }

        public CommServiceResult CreateClipboard(IxranexClip clip, SkipMediaItem skip = SkipMediaItem.None)
        {
            // Creates a clip; there is no parent id and no publish_type, so the POST goes to
            // ".../clips.json/". Uploaded images use the same None, Medium, Medium priorities as
            // steps.
            CommServiceResult outcome = new CommServiceResult("CreateClipboard");
            try
            {
                // Client
                using (var httpClient = getMyHttpClient())
                {
                    // Content
                    Dictionary<string, string> items = new Dictionary<string, string>()
                    {
                        { CLIP_TITLE, clip.Title },
                        { CLIP_TEXT, clip.Text },
                        { CLIP_MARKING, clip.Marking },
                        { FIRSTEDIT, clip.Firstedit },
                        { LASTEDIT, clip.Lastedit },
                        { AUTHENTICITY_TOKEN, authenticityToken },
                    };
                    if (skip.HasFlag(SkipMediaItem.Image) == false)
                    {
                        if (clip.Image.Id < 0)
                        {
                            var outcome1 = CommService.getSvc().CreateImage(clip.Image);
                            if (outcome1.isOK())
                            {
                                JObject jsonResponse = IxranexBaseModel.getJObject(outcome1.response);
                                clip.Image = new IxranexImage(jsonResponse, ImagePriority.None, ImagePriority.Medium, ImagePriority.Medium);
                            }
                        }
                        if (clip.Image.Id > 0)
                        {
                            items.Add(CLIP_IMAGE, clip.Image.Id.ToString());
                        }
                        else if (clip.Image.Id == 0)
                        {
                            items.Add(CLIP_IMAGE, null);
                        }
                    }

                    // Clips at DtaVersion_1_0 get no video, audio, tag or location fields.
                    if (clip.DtaVersion != Const.DtaVersion_1_0)
                    {
                        if (skip.HasFlag(SkipMediaItem.Video) == false)
                        {
                            if (clip.Video != null && clip.Video.Id < 0)
                            {
                                var outcome1 = CommService.getSvc().CreateVideo(clip.Video);
                                if (outcome1.isOK())
                                {
                                    JObject jsonResponse = IxranexBaseModel.getJObject(outcome1.response);
                                    clip.Video = new IxranexVideo(jsonResponse);
                                }
                            }
                        }
                        if (skip.HasFlag(SkipMediaItem.Audio) == false)
                        {
                            if (clip.Audio != null && clip.Audio.Id < 0)
                            {
                                var outcome1 = CommService.getSvc().CreateAudio(clip.Audio);
                                if (outcome1.isOK())
                                {
                                    JObject jsonResponse = IxranexBaseModel.getJObject(outcome1.response);
                                    clip.Audio = new IxranexAudio(jsonResponse);
                                }
                            }
                        }

                        if (skip.HasFlag(SkipMediaItem.Video) == false)
                        {
                            items.Add(CLIP_VIDEO, clip.Video == null ? null : clip.Video.Id > 0 ? clip.Video.Id.ToString() : null);
                        }
                        if (skip.HasFlag(SkipMediaItem.Audio) == false)
                        {
                            items.Add(CLIP_AUDIO, clip.Audio == null ? null : clip.Audio.Id > 0 ? clip.Audio.Id.ToString() : null);
                        }
                        items.Add(CLIP_TAG, clip.Tag);
                        items.Add(CLIP_LATITUDE, clip.Latitude);
                        items.Add(CLIP_LONGITUDE, clip.Longitude);
                    }

                    FormUrlEncodedContent content = new FormUrlEncodedContent(items);

                    // Post
                    var requestUri = serverUrl + CLIPBORAD_JSON;
                    Task<HttpResponseMessage> t1 = httpClient.PostAsync(requestUri, content);
                    doPost(t1, outcome);

                    if (outcome.statusCode == System.Net.HttpStatusCode.OK)
                    {
                        try { Trace.TraceInformation(outcome.ToString()); } catch {  }
                    }
                    else
                    {
                        try { Trace.TraceWarning(outcome.ToString()); } catch {  }
                    } 

                    clip.ClearDirty();
                    return outcome;
                }
            }
            catch (Exception ex)
            {
                outcome.timeFinish = DateTime.Now;
                outcome.ex = ex;
                try
                {
                    Trace.TraceError(outcome.ToString());
                    handleExceptionByHockeyApp(ex);
                }
                catch { }

                return outcome;
            }
        }

        public CommServiceResult UpdateClipboard(IxranexClip clip, SkipMediaItem skip = SkipMediaItem.None)
        {
            // PUT of the whole clip to ".../clips/{Id}.json/"; media handling matches
            // CreateClipboard.
            CommServiceResult outcome = new CommServiceResult("UpdateClipboard");
            try
            {
                // Client
                using (var httpClient = getMyHttpClient())
                {
                    // Content
                    Dictionary<string, string> items = new Dictionary<string, string>()
                    {
                        { CLIP_TITLE, clip.Title },
                        { CLIP_TEXT, clip.Text },
                        { CLIP_MARKING, clip.Marking },
                        { FIRSTEDIT, clip.Firstedit },
                        { LASTEDIT, clip.Lastedit },
                        { AUTHENTICITY_TOKEN, authenticityToken },
                    };
                    if (skip.HasFlag(SkipMediaItem.Image) == false)
                    {
                        if (clip.Image.Id < 0)
                        {
                            var outcome1 = CommService.getSvc().CreateImage(clip.Image);
                            if (outcome1.isOK())
                            {
                                JObject jsonResponse = IxranexBaseModel.getJObject(outcome1.response);
                                clip.Image = new IxranexImage(jsonResponse, ImagePriority.None, ImagePriority.Medium, ImagePriority.Medium);
                            }
                        }
                        if (clip.Image.Id > 0)
                        {
                            items.Add(CLIP_IMAGE, clip.Image.Id.ToString());
                        }
                        else if (clip.Image.Id == 0)
                        {
                            items.Add(CLIP_IMAGE, null);
                        }
                    }

                    if (clip.DtaVersion != Const.DtaVersion_1_0)
                    {
                        if (skip.HasFlag(SkipMediaItem.Video) == false)
                        {
                            if (clip.Video != null && clip.Video.Id < 0)
                            {
                                var outcome1 = CommService.getSvc().CreateVideo(clip.Video);
                                if (outcome1.isOK())
                                {
                                    JObject jsonResponse = IxranexBaseModel.getJObject(outcome1.response);
                                    clip.Video = new IxranexVideo(jsonResponse);
                                }
                            }
                        }
                        if (skip.HasFlag(SkipMediaItem.Audio) == false)
                        {
                            if (clip.Audio != null && clip.Audio.Id < 0)
                            {
                                var outcome1 = CommService.getSvc().CreateAudio(clip.Audio);
                                if (outcome1.isOK())
                                {
                                    JObject jsonResponse = IxranexBaseModel.getJObject(outcome1.response);
                                    clip.Audio = new IxranexAudio(jsonResponse);
                                }
                            }
                        }
                   
                        if (skip.HasFlag(SkipMediaItem.Video) == false)
                        {
                            items.Add(CLIP_VIDEO, clip.Video == null ? null : clip.Video.Id > 0 ? clip.Video.Id.ToString() : null);
                        }
                        if (skip.HasFlag(SkipMediaItem.Audio) == false)
                        {
                            items.Add(CLIP_AUDIO, clip.Audio == null ? null : clip.Audio.Id > 0 ? clip.Audio.Id.ToString() : null);
                        }
                        items.Add(CLIP_TAG, clip.Tag);
                        items.Add(CLIP_LATITUDE, clip.Latitude);
                        items.Add(CLIP_LONGITUDE, clip.Longitude);
                    }

                    FormUrlEncodedContent content = new FormUrlEncodedContent(items);

                    // Post
                    var requestUri = serverUrl + CLIPBORAD + clip.Id.ToString() + JSON;
                    Task<HttpResponseMessage> t1 = httpClient.PutAsync(requestUri, content);
                    doPost(t1, outcome);

                    if (outcome.statusCode == System.Net.HttpStatusCode.OK)
                    {
                        try { Trace.TraceInformation(outcome.ToString()); } catch {  }
                    }
                    else
                    {
                        try { Trace.TraceWarning(outcome.ToString()); } catch {  }
                    }

                    clip.ClearDirty();
                    return outcome;
                }
            }
            catch (Exception ex)
            {
                outcome.timeFinish = DateTime.Now;
                outcome.ex = ex;
                try
                {
                    Trace.TraceError(outcome.ToString());
                    handleExceptionByHockeyApp(ex);
                }
                catch { }

                return outcome;
            }
        }

        public CommServiceResult UpdateClipIndex(IxranexClip clip, int position)
        {
            // Sends only the clip's new position, the edit stamps and the token to
            // ".../clips/{Id}.json/".
            CommServiceResult outcome = new CommServiceResult("UpdateClipIndex");
            try
            {
                // Client
                using (var httpClient = getMyHttpClient())
                {
                    // Content
                    FormUrlEncodedContent content = new FormUrlEncodedContent(new Dictionary<string, string>()
                    {
                        { CLIP_POSITION, position.ToString() },
                        { FIRSTEDIT, clip.Firstedit },
                        { LASTEDIT, clip.Lastedit },
                        { AUTHENTICITY_TOKEN, authenticityToken },
                    });

                    // Post
                    var requestUri = serverUrl + CLIPBORAD + clip.Id.ToString() + JSON;
                    Task<HttpResponseMessage> t1 = httpClient.PutAsync(requestUri, content);
                    doPost(t1, outcome);

                    if (outcome.statusCode == System.Net.HttpStatusCode.OK)
                    {
                        try { Trace.TraceInformation(outcome.ToString()); } catch {  }
                    }
                    else
                    {
                        try { Trace.TraceWarning(outcome.ToString()); } catch {  }
                    } 
                    clip.ClearDirty();
                    return outcome;
                }
            }
            catch (Exception ex)
            {
                outcome.timeFinish = DateTime.Now;
                outcome.ex = ex;
                try
                {
                    Trace.TraceError(outcome.ToString());
                    handleExceptionByHockeyApp(ex);
                }
                catch { }
                return outcome;
            }
        }

        public CommServiceResult DeleteClipboard(IxranexClip clip)
        {
            // DELETE of ".../clips/{Id}.json/" with the token in the query string.
            CommServiceResult outcome = new CommServiceResult("DeleteClipboard");
            try
            {
                // Client
                using (var httpClient = getMyHttpClient())
                {
                    // Create uri
                    var uriBuilder = new UriBuilder(serverUrl + CLIPBORAD + clip.Id.ToString() + JSON);
                    uriBuilder.Port = -1;
                    var query = HttpUtility.ParseQueryString(uriBuilder.Query);
                    query[AUTHENTICITY_TOKEN] = authenticityToken;
                    uriBuilder.Query = query.ToString();
                    var requestUri = uriBuilder.ToString();

                    // Delete
                    Task<HttpResponseMessage> t1 = httpClient.DeleteAsync(requestUri);
                    doPost(t1, outcome);
                    // The delete reply also replaces ClipboardContentsResponse, so code reading
                    // that field afterwards sees this body rather than the last list.
                    ClipboardContentsResponse = outcome.response;

                    if (outcome.statusCode == System.Net.HttpStatusCode.OK)
                    {
                        try { Trace.TraceInformation(outcome.ToString()); } catch {  }
                    }
                    else
                    {
                        try { Trace.TraceWarning(outcome.ToString()); } catch {  }
                    }

                    return outcome;
                }
            }
            catch (Exception ex)
            {
                outcome.timeFinish = DateTime.Now;
                outcome.ex = ex;
                try
                {
                    Trace.TraceError(outcome.ToString());
                    handleExceptionByHockeyApp(ex);
                }
                catch { }

                return outcome;
            }
        }

        public CommServiceResult CreateImage(IxranexImage image)
        {
            // Uploads an image as multipart form data: the token, the display image as
            // image[image] and the original as image[image_origin], both re-encoded as JPEG.
            // Callers build an IxranexImage from the reply body.
            CommServiceResult outcome = new CommServiceResult("CreateImage");
            try
            {
                // Client
                using (var httpClient = getMyHttpClient())
                {
                    // These two calls run before the null checks below, which then read UrlImage
                    // and OriginImage.
                    image.getUrlImage();
                    image.getOriginImage();

                    // An upload needs both the display image and the original. If either is
                    // missing, the method throws, and the catch records a IxranexImageException.
                    if (IxranexImage.IsNullImage(image.UrlImage) || IxranexImage.IsNullImage(image.OriginImage))
                    {
                        throw new IxranexImageException();
                    }

                    // The boundary is ten "=" signs on each side of the configured GUID.
                    // MultipartFormDataContent checks it, and a 36-character GUID gives 56
                    // characters, under the 70 that multipart allows; an empty or overlong setting
                    // throws here.
                    MultipartFormDataContent requestContent = new MultipartFormDataContent("=========="+Settings.Default.GUID+"==========");

                    // add field authenticity_token
                    var fileContent0 = new StringContent(authenticityToken, Encoding.ASCII);
                    fileContent0.Headers.ContentDisposition = new System.Net.Http.Headers.ContentDispositionHeaderValue("form-data");
                    fileContent0.Headers.ContentDisposition.Name = "\"authenticity_token\"";
                    requestContent.Add(fileContent0, "\"authenticity_token\"");

                    // add field image
                    MemoryStream ms = new MemoryStream();
                    // Dispatcher.Invoke runs the encoder on the application's UI thread and waits
                    // for it, because WPF bitmap objects that aren't frozen can only be used from
                    // the thread that owns them; when Invoke returns, ms holds the whole JPEG.
                    System.Windows.Application.Current.Dispatcher.Invoke(() =>
                    {
                        JpegBitmapEncoder encoder = new JpegBitmapEncoder();
                        encoder.Frames.Add(BitmapFrame.Create(image.UrlImage));
                        encoder.Save(ms);
                        ms.Position = 0; // 先頭に移動しないと取得できないみたい
                    });
                    // The file name only has to differ per upload. DateTime.ToBinary gives a long
                    // number, for example "IxranexImage5247813659812345678.jpg". Two calls in the
                    // same tick give the same name.
                    string filename0 = "IxranexImage"+DateTime.UtcNow.ToBinary().ToString()+".jpg";
                    var fileContent = new StreamContent(ms);
                    fileContent.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue(MeadiaTpyeJpeg);
                    fileContent.Headers.ContentDisposition = new System.Net.Http.Headers.ContentDispositionHeaderValue("form-data");
                    // The disposition carries only the plain filename set here; Add doesn't
                    // replace a disposition that is already set, so no filename* parameter is
                    // added.
                    fileContent.Headers.ContentDisposition.FileName = filename0;
                    fileContent.Headers.ContentDisposition.Name = "\"image[image]\"";
                    requestContent.Add(fileContent, "\"image[image]\"", filename0);


                    // add field image_origin
                    if (!IxranexImage.IsNullImage(image.OriginImage))
                    {
                        ms = new MemoryStream();
                        System.Windows.Application.Current.Dispatcher.Invoke(() =>
                        {
                            JpegBitmapEncoder encoder = new JpegBitmapEncoder();
                            encoder.Frames.Add(BitmapFrame.Create(image.OriginImage));
                            encoder.Save(ms);
                            ms.Position = 0; // 先頭に移動しないと取得できないみたい
                        });
                        filename0 = "IxranexImage" + DateTime.UtcNow.ToBinary().ToString() + ".jpg";
                        fileContent = new StreamContent(ms);
                        fileContent.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue(MeadiaTpyeJpeg);
                        fileContent.Headers.ContentDisposition = new System.Net.Http.Headers.ContentDispositionHeaderValue("form-data");
                        fileContent.Headers.ContentDisposition.FileName = filename0;
                        fileContent.Headers.ContentDisposition.Name = "\"image[image_origin]\"";
                        requestContent.Add(fileContent, "\"image[image_origin]\"", filename0);
                    }

                    // Post
                    var requestUri = serverUrl + IMAGE;
                    Task<HttpResponseMessage> t1 = httpClient.PostAsync(requestUri, requestContent);
                    doPost(t1, outcome);

                    if (outcome.statusCode == System.Net.HttpStatusCode.OK)
                    {
                        try { Trace.TraceInformation(outcome.ToString()); } catch {  }
                    }
                    else
                    {
                        try { Trace.TraceWarning(outcome.ToString()); } catch {  }
                    } 

                   return outcome;
                }
            }
            catch (Exception ex)
            {
                outcome.timeFinish = DateTime.Now;
                outcome.ex = ex;
                try
                {
                    Trace.TraceError(outcome.ToString());
                    handleExceptionByHockeyApp(ex);
                }
                catch { }
                return outcome;
            }
        }
   
        public CommServiceResult PublishContent(IxranexManual manual, bool limited = false, bool has_notification_to_members = false, bool has_notification_to_guests = false, string notification_message = null)
        {
            // Publishes a manual through a GET to
            // ".../contents/{FamilyId}/clone_to_publish.json/". Each option adds its key only when
            // true.
            CommServiceResult outcome = new CommServiceResult("PublishContent");
            try
            {
                // Set before the request so the result has a time even early on; doPost or the
                // catch overwrites it.
                outcome.timeFinish = DateTime.Now;
                // Client
                using (var httpClient = getMyHttpClient())
                {
                    // Create uri
                    var uriBuilder = new UriBuilder(serverUrl + MANUAL + manual.FamilyId.ToString() + PUBLISH + JSON);
                    uriBuilder.Port = -1;
                    var query = HttpUtility.ParseQueryString(uriBuilder.Query);
                    query[AUTHENTICITY_TOKEN] = authenticityToken;
                    if (limited)
                    {
                        query["limited"] = "true";
                    }
                    if (has_notification_to_members)
                    {
                        query["has_notification_to_members"] = "true";
                    }
                    if (has_notification_to_guests)
                    {
                        query["has_notification_to_guests"] = "true";
                    }
                    // The message goes out only when some notification is requested and the text
                    // is non-empty. With limited and has_notification_to_members true and message
                    // "hi" the query reads
                    // "authenticity_token=...&limited=true&has_notification_to_members=true&notification_message=hi".
                    if (has_notification_to_members || has_notification_to_guests)
                    {
                        if (!string.IsNullOrEmpty(notification_message))
                        {
                            query["notification_message"] = notification_message;
                        }
                    }
                    uriBuilder.Query = query.ToString();
                    var requestUri = uriBuilder.ToString();

                    
                    // Post
                    Task<HttpResponseMessage> t1 = httpClient.GetAsync(requestUri);
                    doPost(t1, outcome);

                    if (outcome.statusCode == System.Net.HttpStatusCode.OK)
                    {
                        try { Trace.TraceInformation(outcome.ToString()); } catch {  }
                    }
                    else
                    {
                        try { Trace.TraceWarning(outcome.ToString()); } catch {  }
                    }

                    return outcome;
                }
            }
            catch (Exception ex)
            {
                outcome.timeFinish = DateTime.Now;
                outcome.ex = ex;
                try
                {
                    Trace.TraceError(outcome.ToString());
                    handleExceptionByHockeyApp(ex);
                }
                catch { }
                return outcome;
            }
        }

        public CommServiceResult UnpublishContent(IxranexManual manual)
        {
            // GET to ".../contents/{FamilyId}/destroy_publish.json/" with only the token in the
            // query.
            CommServiceResult outcome = new CommServiceResult("UnpublishContent");
            try
            {
                // Client
                using (var httpClient = getMyHttpClient())
                {
                    // Create uri
                    var uriBuilder = new UriBuilder(serverUrl + MANUAL + manual.FamilyId.ToString() + UNPUBISH + JSON);
                    uriBuilder.Port = -1;
                    var query = HttpUtility.ParseQueryString(uriBuilder.Query);
                    query[AUTHENTICITY_TOKEN] = authenticityToken;
                    uriBuilder.Query = query.ToString();
                    var requestUri = uriBuilder.ToString();

                    // Post
                    Task<HttpResponseMessage> t1 = httpClient.GetAsync(requestUri);
                    doPost(t1, outcome);

                    if (outcome.statusCode == System.Net.HttpStatusCode.OK)
                    {
                        try { Trace.TraceInformation(outcome.ToString()); } catch {  }
                    }
                    else
                    {
                        try { Trace.TraceWarning(outcome.ToString()); } catch {  }
                    }

                   return outcome;
                }
            }
            catch (Exception ex)
            {
                outcome.timeFinish = DateTime.Now;
                outcome.ex = ex;
                try
                {
                    Trace.TraceError(outcome.ToString());
                    handleExceptionByHockeyApp(ex);
                }
                catch { }
                return outcome;
            }
        }

        public void setSession(string token, string cv, string cd)
        {
            // Restores a session saved by getSession. checked_in isn't changed here; it is a
            // public field, so the code restoring a session has to set it for getMyHttpClient to
            // allow requests.
            authenticityToken = token;
            // With an empty value or domain the handler is replaced, dropping all cookies; a new
            // handler starts from library defaults, so proxy flags that SetUp put on the old one
            // aren't on it. Otherwise the cookie is added to the current container with path "/"
            // and domain cd, and an invalid cookie throws out of this method.
            if (string.IsNullOrEmpty(cv) || string.IsNullOrEmpty(cd))
            {
                httpClientHandler = new HttpClientHandler();
            }
            else
            {
                httpClientHandler.CookieContainer.Add(new System.Net.Cookie("_Ixranex_session", cv, "/", cd));

            }
            // Traces the names of the cookies the container would send to the server base, for
            // diagnostics only; the session state is already set by this point.
            Uri targetUri = new Uri(server);

            foreach (System.Net.Cookie cookie in httpClientHandler.CookieContainer.GetCookies(targetUri).Cast<Cookie>())
            {
                try
                {
                    Trace.TraceInformation(cookie.Name);
                }
                catch { }
            }
        } //Set my session in the HTTPClient

        public void getSession(out string token, out string cv, out string cd)
        {
            // Returns the token and the first cookie named _Ixranex_session that the container
            // holds for the server base. If there is none, cv and cd stay null, and passing them
            // back to setSession then resets the handler instead of restoring a cookie.
            token = authenticityToken;
            cv = null;
            cd = null;
            Uri targetUri = new Uri(server);

            foreach (System.Net.Cookie cookie in httpClientHandler.CookieContainer.GetCookies(targetUri).Cast<Cookie>())
            {
                if (cookie.Name == "_Ixranex_session")
                {
                    cv = cookie.Value;
                    cd = cookie.Domain;
                    return;
                }
            }
        } //Save my session

        public CommServiceResult CheckSession(string other_device_uuid = null)
        {
            // Checks the session through a GET to ".../top/check_session.json/". A null or empty
            // argument falls back to Settings.Default.GUID2; with "X1" the query becomes
            // "other_device_uuid=X1", and if both are empty the URL has no query at all.
            CommServiceResult outcome = new CommServiceResult("CheckSession");

            if (string.IsNullOrEmpty(other_device_uuid))
            {
                other_device_uuid = Settings.Default.GUID2;
            }

            try
            {
                // Client

                using (var httpClient = getMyHttpClient())
                {

                    // Create uri
                    var uriBuilder = new UriBuilder(serverUrl + CHECKSESSION + JSON);
                    uriBuilder.Port = -1;
                    if (!string.IsNullOrEmpty(other_device_uuid))
                    {
                        var query = HttpUtility.ParseQueryString(uriBuilder.Query);
                        query[OTHER_DEVICE_UUID] = other_device_uuid;
                        uriBuilder.Query = query.ToString();
                    }
                    var requestUri = uriBuilder.ToString();

                    // Post
                    Task<HttpResponseMessage> t1 = httpClient.GetAsync(requestUri);
                    doPost(t1, outcome);

                    if (outcome.statusCode == System.Net.HttpStatusCode.OK)
                    {
                        try { Trace.TraceInformation(outcome.ToString()); } catch {  }
                    }
                    else
                    {
                        try { Trace.TraceWarning(outcome.ToString()); } catch {  }
                    }

                    return outcome;
                }
            }
            catch (Exception ex)
            {
                outcome.timeFinish = DateTime.Now;
                outcome.ex = ex;
                try
                {
                    Trace.TraceError(outcome.ToString());
                    handleExceptionByHockeyApp(ex);
                }
                catch { }
                return outcome;
            }
        }

        public CommServiceResult DeleteSession()
        {
            // GET to ".../top/delete_session.json/". Local state is left alone: checked_in, the
            // token and the cookies stay until SetUp or setSession replaces them.
            CommServiceResult outcome = new CommServiceResult("DeleteSession");
            try
            {
                // Client
                using (var httpClient = getMyHttpClient())
                {
                    // Create uri
                    var uriBuilder = new UriBuilder(serverUrl + DELETESESSION + JSON);
                    uriBuilder.Port = -1;
                    var requestUri = uriBuilder.ToString();

                    // Post
                    Task<HttpResponseMessage> t1 = httpClient.GetAsync(requestUri);

                    doPost(t1, outcome);

                    if (outcome.statusCode == System.Net.HttpStatusCode.OK)
                    {
                        try { Trace.TraceInformation(outcome.ToString()); } catch { }
                    }
                    else
                    {
                        try { Trace.TraceWarning(outcome.ToString()); } catch { }
                    }

                    return outcome;
                }
            }
            catch (Exception ex)
            {
                outcome.timeFinish = DateTime.Now;
                outcome.ex = ex;
                try
                {
                    Trace.TraceError(outcome.ToString());
                    handleExceptionByHockeyApp(ex);
                }
                catch { }
                return outcome;
            }
        }

        public CommServiceResult GetDtaVersion()
        {
            // GET to ".../top/ixranex_info.json/"; the body is returned in the result without
            // parsing.
            CommServiceResult outcome = new CommServiceResult("GetDtaVersion");
            try
            {
                // Client
                using (var httpClient = getMyHttpClient())
                {
                    // Create uri
                    var uriBuilder = new UriBuilder(serverUrl + GETDTAVERSION + JSON);
                    uriBuilder.Port = -1;
                    var requestUri = uriBuilder.ToString();

                    // Post
                    Task<HttpResponseMessage> t1 = httpClient.GetAsync(requestUri);

                    doPost(t1, outcome);

                    if (outcome.statusCode == System.Net.HttpStatusCode.OK)
                    {
                        try { Trace.TraceInformation(outcome.ToString()); } catch { }
                    }
                    else
                    {
                        try { Trace.TraceWarning(outcome.ToString()); } catch { }
                    }

                    return outcome;
                }
            }
            catch (Exception ex)
            {
                outcome.timeFinish = DateTime.Now;
                outcome.ex = ex;
                try
                {
                    Trace.TraceError(outcome.ToString());
                    handleExceptionByHockeyApp(ex);
                }
                catch { }
                return outcome;
            }
        }

        public CommServiceResult CreateVideo(IxranexVideo video, ProgressDelegate handler = null)
        {
            // Uploads a video file as multipart form data. The client's timeout is raised to 1800
            // seconds, thirty minutes, before the first send, the point after which HttpClient no
            // longer accepts a change.
            CommServiceResult outcome = new CommServiceResult("CreateVideo");
            try
            {
                // Client
                using (var httpClient = getMyHttpClient())
                {
                    httpClient.Timeout = TimeSpan.FromSeconds(1800);

                    MultipartFormDataContent requestContent = new MultipartFormDataContent("==========" + Settings.Default.GUID + "==========");

                    // add field authenticity_token
                    var fileContent0 = new StringContent(authenticityToken, Encoding.ASCII);
                    fileContent0.Headers.ContentDisposition = new System.Net.Http.Headers.ContentDispositionHeaderValue("form-data");
                    fileContent0.Headers.ContentDisposition.Name = "\"authenticity_token\"";
                    requestContent.Add(fileContent0, "\"authenticity_token\"");

                    // add field angle
                    fileContent0 = new StringContent(video.Rotate.ToString(), Encoding.ASCII);
                    fileContent0.Headers.ContentDisposition = new System.Net.Http.Headers.ContentDispositionHeaderValue("form-data");
                    fileContent0.Headers.ContentDisposition.Name = "\"video[rotate_angle]\"";
                    requestContent.Add(fileContent0, "\"video[rotate_angle]\"");

                    // Add field with marking
                    if (video.Base_video != null && video.Base_video.Id > 0)
                    {
                        // add base video id
                        fileContent0 = new StringContent(video.Base_video.Id.ToString(), Encoding.ASCII);
                        fileContent0.Headers.ContentDisposition = new System.Net.Http.Headers.ContentDispositionHeaderValue("form-data");
                        fileContent0.Headers.ContentDisposition.Name = "\"video[base_video_id]\"";
                        requestContent.Add(fileContent0, "\"video[base_video_id]\"");

                        // add marking
                        fileContent0 = new StringContent(video.Mark_file, Encoding.ASCII);
                        fileContent0.Headers.ContentDisposition = new System.Net.Http.Headers.ContentDispositionHeaderValue("form-data");
                        fileContent0.Headers.ContentDisposition.Name = "\"video[video_marking[mark_file]]\"";
                        requestContent.Add(fileContent0, "\"video[video_marking[mark_file]]\"");
                    }

                    // add field video
                    var fileStream = new System.IO.FileStream(video.File_name, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read);
                    string filename0 = System.IO.Path.GetFileName(video.File_name);
                    // ProgressStreamContent is given a 1024*1024 = 1,048,576 byte size; without a
                    // caller's handler, progress goes to HandleUploadProgress, which only traces.
                    var fileContent = new ProgressStreamContent(fileStream, 1024*1024);
                    if (handler == null)
                    {
                        fileContent.Progress = new ProgressDelegate(HandleUploadProgress);
                    }
                    else
                    {
                        fileContent.Progress = handler;
                    }
                    // The part's media type comes from the model's GetContentType.
                    fileContent.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue(video.GetContentType());
                    fileContent.Headers.ContentDisposition = new System.Net.Http.Headers.ContentDispositionHeaderValue("form-data");
                    fileContent.Headers.ContentDisposition.FileName = filename0;
                    fileContent.Headers.ContentDisposition.Name = "\"video[video]\"";

                    requestContent.Add(fileContent, "\"video[video]\"" , filename0);

                    // Create uri
                    var requestUri = serverUrl + VIDEO;

                    // Post
                    var msg = new HttpRequestMessage();
                    msg.Method = HttpMethod.Post;
                    msg.Content = requestContent;
                    msg.RequestUri = new Uri(requestUri);

                    // The request is built as an HttpRequestMessage and sent with SendAsync;
                    // doPost still blocks until the reply is read.
                    Task<HttpResponseMessage> t1 = httpClient.SendAsync(msg);
                    doPost(t1, outcome);

                    if (outcome.statusCode == System.Net.HttpStatusCode.OK)
                    {
                        try { Trace.TraceInformation(outcome.ToString()); } catch {  }
                    }
                    else
                    {
                        try { Trace.TraceWarning(outcome.ToString()); } catch {  }
                    } 
                }
            }
            catch (Exception ex)
            {
                outcome.timeFinish = DateTime.Now;
                outcome.ex = ex;
                try
                {
                    Trace.TraceError(outcome.ToString());
                    handleExceptionByHockeyApp(ex);
                }
                catch { }
            }
            // Both the normal path and the catch reach this single return, so the caller gets the
            // same result object either way.
            return outcome;
        }

        public CommServiceResult GetVideoCount()
        {
            // GET to ".../users/video_count.json/"; the count stays in the body for the caller to
            // parse.
            CommServiceResult outcome = new CommServiceResult("GetVideoCount");
            try
            {
                // Client
                using (var httpClient = getMyHttpClient())
                {
                    // Create uri
                    var uriBuilder = new UriBuilder(serverUrl + GETVIDEOCOUNT + JSON);
                    uriBuilder.Port = -1;
                    var requestUri = uriBuilder.ToString();

                    // Post
                    Task<HttpResponseMessage> t1 = httpClient.GetAsync(requestUri);

                    doPost(t1, outcome);

                    if (outcome.statusCode == System.Net.HttpStatusCode.OK)
                    {
                        try { Trace.TraceInformation(outcome.ToString()); } catch { }
                    }
                    else
                    {
                        try { Trace.TraceWarning(outcome.ToString()); } catch { }
                    }

                    return outcome;
                }
            }
            catch (Exception ex)
            {
                outcome.timeFinish = DateTime.Now;
                outcome.ex = ex;
                try
                {
                    Trace.TraceError(outcome.ToString());
                    handleExceptionByHockeyApp(ex);
                }
                catch { }
                return outcome;
            }
        }

        public CommServiceResult CreateAudio(IxranexAudio audio, ProgressDelegate handler = null)
        {
            // Uploads an audio file the same way as CreateVideo, with the same 1800-second timeout
            // and progress handling, but with no rotation or base fields.
            CommServiceResult outcome = new CommServiceResult("CreateAudio");
            try
            {
                // Client
                using (var httpClient = getMyHttpClient())
                {
                    httpClient.Timeout = TimeSpan.FromSeconds(1800);

                    MultipartFormDataContent requestContent = new MultipartFormDataContent("==========" + Settings.Default.GUID + "==========");

                    // add field authenticity_token
                    var fileContent0 = new StringContent(authenticityToken, Encoding.ASCII);
                    fileContent0.Headers.ContentDisposition = new System.Net.Http.Headers.ContentDispositionHeaderValue("form-data");
                    fileContent0.Headers.ContentDisposition.Name = "\"authenticity_token\"";
                    requestContent.Add(fileContent0, "\"authenticity_token\"");

                    // add field audio
                    var fileStream = new System.IO.FileStream(audio.File_name, System.IO.FileMode.Open);
                    string filename0 = System.IO.Path.GetFileName(audio.File_name);
                    var fileContent = new ProgressStreamContent(fileStream, 1024*1024);
                    if (handler == null)
                    {
                        fileContent.Progress = new ProgressDelegate(HandleUploadProgress);
                    }
                    else
                    {
                        fileContent.Progress = handler;
                    }
                    fileContent.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue(audio.GetContentType());
                    fileContent.Headers.ContentDisposition = new System.Net.Http.Headers.ContentDispositionHeaderValue("form-data");
                    fileContent.Headers.ContentDisposition.FileName = filename0;
                    fileContent.Headers.ContentDisposition.Name = "\"audio[audio]\"";
                    requestContent.Add(fileContent, "\"audio[audio]\"", filename0);

                    // Create uri
                    var requestUri = serverUrl + AUDIO;

                    // Post
                    var msg = new HttpRequestMessage();
                    msg.Method = HttpMethod.Post;
                    msg.Content = requestContent;
                    msg.RequestUri = new Uri(requestUri);

                    Task<HttpResponseMessage> t1 = httpClient.SendAsync(msg);

                    doPost(t1, outcome);

                    if (outcome.statusCode == System.Net.HttpStatusCode.OK)
                    {
                        try { Trace.TraceInformation(outcome.ToString()); } catch { }
                    }
                    else
                    {
                        try { Trace.TraceWarning(outcome.ToString()); } catch { }
                    }
                }
            }
            catch (Exception ex)
            {
                outcome.timeFinish = DateTime.Now;
                outcome.ex = ex;
                try
                {
                    Trace.TraceError(outcome.ToString());
                    handleExceptionByHockeyApp(ex);
                }
                catch { }
            }
            return outcome;
        }

        public CommServiceResult GetAudioCount()
        {
            // GET to ".../users/audio_count.json/".
            CommServiceResult outcome = new CommServiceResult("GetAudioCount");
            try
            {
                // Client
                using (var httpClient = getMyHttpClient())
                {
                    // Create uri
                    var uriBuilder = new UriBuilder(serverUrl + GETAUDIOCOUNT + JSON);
                    uriBuilder.Port = -1;
                    var requestUri = uriBuilder.ToString();

                    // Post
                    Task<HttpResponseMessage> t1 = httpClient.GetAsync(requestUri);
                    doPost(t1, outcome);
                    // Both branches of the trace share one try, so a tracing failure is ignored
                    // just as in the other request methods.
                    try
                    {
                        if (outcome.statusCode == System.Net.HttpStatusCode.OK)
                        {
                            Trace.TraceInformation(outcome.ToString());
                        }
                        else
                        {
                            Trace.TraceWarning(outcome.ToString());
                        }
                    }
                    catch { }

                    return outcome;
                }
            }
            catch (Exception ex)
            {
                outcome.timeFinish = DateTime.Now;
                outcome.ex = ex;
                try
                {
                    Trace.TraceError(outcome.ToString());
                    handleExceptionByHockeyApp(ex);
                }
                catch { }

                return outcome;
            }
        }

        /// <summary>
        /// Default progress callback for video and audio uploads. It traces only the running total
        /// and the expected total: with totalBytes 3145728 and totalBytesExpected 5242880 the
        /// message reads "Uploading 3145728/5242880"; the bytes argument isn't in the message.
        /// </summary>
        private void HandleUploadProgress(long bytes, long totalBytes, long totalBytesExpected)
        {
            var message = string.Format("Uploading {0}/{1}", totalBytes, totalBytesExpected);
            try { Trace.TraceInformation(message); } catch {  }
        }  

    }
}
