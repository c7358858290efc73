namespace QuadaNor.ViewModel
{
    using Dialog;
    using Model;
    using Newtonsoft.Json.Linq;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.IO.Compression;
    using System.Net;
    using System.Text;
    using System.Windows;
    using System.Threading;

    public partial class MainViewModel : ViewModelBase
    {
        public bool loadVmData(string workingDir, string fname, int userId)
        {
            bool bRet = false;
            bool bError = false;
            if (File.Exists(fname))
            {
                CommServiceResult result = null;
                CommServiceResult dtaVersionResult = null;
                CommServiceResult clipboardsResult = null;
                CommServiceResult roomsResult = null;
                CommServiceResult userResult = null;
                CommServiceResult groupResult = null;
                CommServiceResult manualListResult = null;
                List<CommServiceResult> manualListResults = new List<CommServiceResult>();
                List<CommServiceResult> manualResults = new List<CommServiceResult>();
                int groupID = 0;
                int userID = 0;

                gotServerData = false;
                CommService.getSvc().setSession(Properties.Settings.Default.authenticityToken, Properties.Settings.Default.CheckInCookie,
                                                Properties.Settings.Default.CheckInDomain);
                CommService.getSvc().checked_in = true;
                BusyDialog dlg = new BusyDialog(View, string.Format(Properties.Resources.BusyLoading, "Local Data"), (ss, ea) =>
                    {
                        try
                        {
                            if (IsNetworkAvailable)    // チェックイン中で、サーバー使用可能
                            {
                                // Check server session
                                result = CommService.getSvc().CheckSession(null);
                                // A session check that ends in an exception (no response) is not
                                // treated as a refusal. Loading goes on with local data only, and
                                // upgrading is skipped because the DTA version is never fetched.
                                if ((result.ex == null) &&
                                    (this.postSessionResult1(result, userId) == false))
                                {
                                    // A refused session that is not recovered by re-login leaves
                                    // bError false. The result check after the dialog then skips
                                    // all restoring, and the method returns false.
                                    return;
                                }
                                if (this.isResultOK(result))
                                {
                                    dtaVersionResult = CommService.getSvc().GetDtaVersion();
                                    if (this.isResultOK(dtaVersionResult))
                                    {
                                        JObject jo = JObject.Parse(dtaVersionResult.response);
                                        if (jo["dta_version"] != null)
                                        {
                                            var dtaVersion = (string)jo["dta_version"];
                                            if (dtaVersion != null)
                                            {
                                                this.webDtaVersion = dtaVersion;
                                            }
                                        }
                                    }
                                }
                            }

                            // Perform extraction in background thread
                            ZipFile.ExtractToDirectory(fname, IxranexImage.workingDir);

                            try
                            {
                                JObject joIdx = JObject.Parse(File.ReadAllText(workingDir + "\\Index", Encoding.UTF8));

                                // Is even the version stamped at all?
                                if (joIdx["DtaVersion"] == null)
                                {
                                    // There isn't one (incorrect old data)
                                    this.needToUpgrade = true;
                                }
                                else
                                {
                                    // When a version is stamped, the flag is taken from Index.
                                    // When it is missing, an upgrade is always forced.
                                    this.needToUpgrade = (bool)joIdx["needToUpgrade"];
                                }
                            }
                            catch
                            {
                                return;
                            }

                            // Server data is fetched for the upgrade only when the DTA version
                            // request succeeded. That request happens only while the network is
                            // available and the session is OK.
                            if (this.isResultOK(dtaVersionResult))
                            {
                                // Only when needToUpgrade is true, the data is fetched from the server.
                                if (this.needToUpgrade)
                                {
                                    JObject jo;
                                    bool b = true;
                                    try
                                    {
                                        jo = JObject.Parse(File.ReadAllText(workingDir + "\\User", Encoding.UTF8));

                                        userID = (int)jo["id"];
                                    }
                                    catch
                                    {
                                        b = false;
                                    }
                                    if (b != false)
                                    {
                                        try
                                        {
                                            jo = JObject.Parse(File.ReadAllText(workingDir + "\\Group", Encoding.UTF8));

                                            groupID = (int)jo["id"];
                                        }
                                        catch
                                        {
                                            b = false;
                                        }
                                    }

                                    // Each request runs only if every earlier step succeeded. The
                                    // first failure leaves b false, and gotServerData stays false
                                    // for the whole load.
                                    if (b != false)   // 前回の情報が正しいので、アップグレードを実施する
                                    {
                                        clipboardsResult = CommService.getSvc().GetClipboardList();
                                        b = this.isResultOK(clipboardsResult);
                                    }
                                    if (b != false)
                                    {
                                        roomsResult = CommService.getSvc().GetRoomList();
                                        b = this.isResultOK(roomsResult);
                                    }
                                    if (b != false)
                                    {
                                        userResult = CommService.getSvc().GetUser(userID);
                                        b = this.isResultOK(userResult);
                                    }
                                    if (b != false)
                                    {
                                        groupResult = CommService.getSvc().GetGroup(groupID);
                                        b = this.isResultOK(groupResult);
                                    }
                                    if (b != false)
                                    {
                                        // Manual list pages are numbered from 1. Pages are fetched
                                        // until the running count reaches contents_size, for
                                        // example 250 items in pages of 100 means pages 1, 2 and
                                        // 3. An empty page also ends the loop, so it cannot spin
                                        // when the server reports more items than it returns.
                                        int no = 1;
                                        manualListResult = CommService.getSvc().GetManualListN(userID.ToString(), no);
                                        b = this.isResultOK(manualListResult);
                                        // A body of "[]" or an empty body means no manuals.
                                        // manualListResults then stays empty and every local
                                        // manual with a positive Id falls back to a version-only
                                        // upgrade.
                                        if ((b != false) && (string.IsNullOrEmpty(manualListResult.response) == false) && (manualListResult.response != "[]"))
                                        {
                                            manualListResults.Add(manualListResult);

                                            int contents_size;
                                            int contents_total = 0;
                                            try
                                            {
                                                jo = JObject.Parse(manualListResult.response);

                                                contents_size = (int)jo["contents_size"];
                                                JArray jaContents = jo["contents"] as JArray;
                                                contents_total = jaContents.Count;

                                                while (contents_total < contents_size)
                                                {
                                                    no += 1;
                                                    manualListResult = CommService.getSvc().GetManualListN(userID.ToString(), no);
                                                    b = this.isResultOK(manualListResult);
                                                    if (b == false)
                                                    {
                                                        break;
                                                    }

                                                    jo = JObject.Parse(manualListResult.response);
                                                    // contents_size is read again from every page, so
                                                    // the loop ends against the latest total the server
                                                    // reports.
                                                    contents_size = (int)jo["contents_size"];
                                                    jaContents = jo["contents"] as JArray;
                                                    contents_total += jaContents.Count;
                                                    if (jaContents.Count == 0)
                                                    {
                                                        break;
                                                    }
                                                    manualListResults.Add(manualListResult);
                                                }
                                            }
                                            catch
                                            {
                                                b = false;
                                            }
                                        }
                                    }
                                    if (b != false)
                                    {
                                        // The cache manager is restored before the manuals are
                                        // built, which is the same order the local-only path uses.
                                        jo = JObject.Parse(File.ReadAllText(workingDir + "\\CacheMgr", Encoding.UTF8));

                                        IxranexCacheMgr.FromJObject(jo);

                                        JArray jaManuals = JArray.Parse(File.ReadAllText(workingDir + "\\Manuals", Encoding.UTF8));

                                        this._manuals = new ManualCollection(IxranexManual.getManuals(jaManuals, true, ImagePriority.Low, ImagePriority.None, ImagePriority.None));
                                        foreach (var m in this._manuals)
                                        {
                                            // Only manuals with a server Id and loaded steps get a
                                            // full edit copy. The first failed request stops the
                                            // loop and drops all server data.
                                            if ((m.Id > 0) && (m.Steps != null))
                                            {
                                                CommServiceResult manualResult = CommService.getSvc().GetManual(m.FamilyId.ToString(), "edit");
                                                b = this.isResultOK(manualResult);
                                                if (b == false)
                                                {
                                                    break;
                                                }
                                                manualResults.Add(manualResult);
                                            }
                                        }
                                    }
                                    // Everything after the busy dialog uses this flag to choose
                                    // between server copies and the extracted local files.
                                    this.gotServerData = b;
                                }
                            }

                        }
                        catch
                        {
                            bError = true;
                        }

                    }, true);
                dlg.ShowDialog();
                if (bError == false)
                {
                    // Restoring runs when no session check was made (offline), when the check
                    // failed with an exception, or when the session is OK. A server refusal that
                    // re-login did not clear restores nothing.
                    if ((result == null) ||
                        (result.ex != null) ||
                        (this.isResultOK(result)))
                    {
                        try
                        {
                            // Each extracted file is deleted once it has been read. If an
                            // exception occurs partway through, the files not yet read stay in
                            // workingDir.
                            File.Delete(workingDir + "\\Index");
                            JObject jo;
                            // When server data was used, CacheMgr was already loaded inside the
                            // busy dialog, so it is loaded here only in the local-only case.
                            if (this.gotServerData == false)
                            {
                                jo = JObject.Parse(File.ReadAllText(workingDir + "\\CacheMgr", Encoding.UTF8));
                                IxranexCacheMgr.FromJObject(jo);
                            }
                            File.Delete(workingDir + "\\CacheMgr");

                            if (this.gotServerData)
                            {
                                jo = JObject.Parse(userResult.response);
                            } 
                            else
                            {
                                jo = JObject.Parse(File.ReadAllText(workingDir + "\\User", Encoding.UTF8));
                            }
                            this.User = new IxranexUser(jo);
                            File.Delete(workingDir + "\\User");
                            if (this.gotServerData)
                            {
                                jo = JObject.Parse(groupResult.response);
                                // The group response nests the group under a "group" key. The
                                // local Group file holds the object directly.
                                jo = jo["group"] as JObject;
                            }
                            else
                            {
                                jo = JObject.Parse(File.ReadAllText(workingDir + "\\Group", Encoding.UTF8));
                            }
                            this.Group = new IxranexGroup(jo);
                            File.Delete(workingDir + "\\Group");
                            JArray jaRooms;
                            if (this.gotServerData)
                            {
                                jo = JObject.Parse(roomsResult.response);
                                // The rooms response nests the array under "rooms". The local
                                // Rooms file is a bare array.
                                jaRooms = jo["rooms"] as JArray;
                            }
                            else
                            {
                               jaRooms = JArray.Parse(File.ReadAllText(workingDir + "\\Rooms", Encoding.UTF8));
                            }
                            this._rooms = IxranexRoom.getRooms(jaRooms);
                            File.Delete(workingDir + "\\Rooms");
                            // Clipboards always come from the local file. Server copies are used
                            // only to upgrade matching items.
                            jo = JObject.Parse(File.ReadAllText(workingDir + "\\Clipboards", Encoding.UTF8));
                            jaRooms = (JArray)jo["clips"];

                            ClipCollection stubClipboards = IxranexClip.getClipboards(jaRooms, ImagePriority.None, ImagePriority.Medium, ImagePriority.Medium);
                            foreach (IxranexClip c in stubClipboards)
                            {
                                this.Clipboards.Add(c);
                            }

                            if (this.needToUpgrade)
                            {
                                if (this.gotServerData)
                                {
                                    IxranexClip c;
                                    ClipCollection joined = new ClipCollection(IxranexClip.getClipboards(clipboardsResult.response, ImagePriority.None, ImagePriority.None, ImagePriority.None));
                                    foreach (var item in this.Clipboards)
                                    {
                                        // A positive Id means the clip exists on the server and
                                        // can be matched. Id 0 is a local-only clip. An image with
                                        // a negative Id is local only.
                                        if (item.Id > 0)
                                        {
                                            c = joined.Search(item.Id);
                                            if (c != null)
                                            {
                                                item.Upgrade(c);
                                            }
                                            else
                                            {
                                                // A server clip with no match on the server keeps
                                                // its local content and only moves from DTA 1.0 to
                                                // the current version.
                                                if (item.DtaVersion == Const.DtaVersion_1_0)
                                                {
                                                    item.DtaVersion = Const.DtaVersion;
                                                }
                                                if ((item.Image != null) && (item.Image.Id < 0) && (item.Image.DtaVersion == Const.DtaVersion_1_0))
                                                {
                                                    item.Image.DtaVersion = Const.DtaVersion;
                                                }
                                            }
                                        }
                                        else
                                        {
                                            if ((item.Id == 0) && (item.DtaVersion == Const.DtaVersion_1_0))
                                            {
                                                item.DtaVersion = Const.DtaVersion;
                                            }
                                            if ((item.Image != null) && (item.Image.Id < 0) && (item.Image.DtaVersion == Const.DtaVersion_1_0))
                                            {
                                                item.Image.DtaVersion = Const.DtaVersion;
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    foreach (var item in this.Clipboards)
                                    {
                                        if (item.Id == 0)
                                        {
                                            if (item.DtaVersion == Const.DtaVersion_1_0)
                                            {
                                                item.DtaVersion = Const.DtaVersion;
                                            }
                                        }
                                        if ((item.Image != null) && (item.Image.Id < 0) && (item.Image.DtaVersion == Const.DtaVersion_1_0))
                                        {
                                            item.Image.DtaVersion = Const.DtaVersion;
                                        }
                                    }
                                }
                            }
                            // jo must still be the Clipboards object read above. Reassigning jo in
                            // between would read isDirty from the wrong document.
                            this.Clipboards.IsDirty = (bool)jo["isDirty"];
                            File.Delete(workingDir + "\\Clipboards");
                            // The local Manuals file is read here only when the server path did
                            // not already build _manuals from it.
                            if (this.gotServerData == false)
                            {
                                jaRooms = JArray.Parse(File.ReadAllText(workingDir + "\\Manuals", Encoding.UTF8));
                                this._manuals = new ManualCollection(IxranexManual.getManuals(jaRooms, true, ImagePriority.Low, ImagePriority.None, ImagePriority.None));
                            }
                            if (this.needToUpgrade)
                            {
                                if (gotServerData)
                                {
                                    ManualCollection joined = new ManualCollection();
                                    foreach (CommServiceResult result2 in manualListResults)
                                    {
                                        foreach (var item in IxranexManual.getManuals(result2.response, false, ImagePriority.None, ImagePriority.None, ImagePriority.None))
                                        {
                                            joined.Add(item);
                                        }
                                    }

                                    foreach (IxranexManual m in this._manuals)
                                    {
                                        // Only type-2 manuals are matched against the server list.
                                        // Other server manuals are left as they are in the list
                                        // step and are handled by the full-content step below.
                                        if ((m.Id > 0) && (m.IsType2))
                                        {
                                            IxranexManual lm = joined.Search(m.FamilyId);
                                            if (lm != null)
                                            {
                                                m.Upgrade(lm);
                                            }
                                            else
                                            {
                                                this.UpgradeDtaVersion(m);
                                            }
                                        }
                                        if (m.Id == 0)
                                        {
                                            this.UpgradeDtaVersion(m);
                                        }
                                    }
                                    // Each full edit copy is merged into the local manual with the
                                    // same FamilyId.
                                    foreach (var result2 in manualResults)
                                    {
                                        IxranexManual joinedItem = new IxranexManual(IxranexBaseModel.getJObject(result2.response), false, ImagePriority.None, ImagePriority.None, ImagePriority.None);
                                        IxranexManual _manualsItem = this._manuals.Search(joinedItem.FamilyId);
                                        UpgradeManual(result2.response, _manualsItem, joinedItem);
                                    }
                                    // Both flags are cleared once the server merge is done, so the
                                    // upgrade is not repeated.
                                    this.gotServerData = false;
                                    this.needToUpgrade = false;
                                }
                                else  // Cannot do upgrade for server data, upgrade dta version for manual local data. 
                                {
                                    // Without server data, every manual only has its DTA version
                                    // raised.
                                    foreach (IxranexManual m in this._manuals)
                                    {
                                        UpgradeDtaVersion(m);
                                    }
                                }
                            }
                            // Manuals just restored or upgraded are not marked as unsaved changes.
                            _manuals.ClearDirty();
                            File.Delete(workingDir + "\\Manuals");

                            jaRooms = JArray.Parse(File.ReadAllText(workingDir + "\\ClipDeleted", Encoding.UTF8));
                            foreach (var j in jaRooms)
                            {
                                this.ClipDeleted.Add(new IxranexClip(j, ImagePriority.None, ImagePriority.None, ImagePriority.None));
                            }
                            File.Delete(workingDir + "\\ClipDeleted");
                            jaRooms = JArray.Parse(File.ReadAllText(workingDir + "\\StepDeleted", Encoding.UTF8));
                            foreach (var j in jaRooms)
                            {
                                this.StepDeleted.Add(new IxranexStep(j, null, false, ImagePriority.None, ImagePriority.None, ImagePriority.None));
                            }
                            File.Delete(workingDir + "\\StepDeleted");
                            jaRooms = JArray.Parse(File.ReadAllText(workingDir + "\\ManualDeleted", Encoding.UTF8));
                            foreach (var j in jaRooms)
                            {
                                ManualDeleted.Add(new IxranexManual(j, false, ImagePriority.None, ImagePriority.None, ImagePriority.None));
                            }
                            File.Delete(workingDir + "\\ManualDeleted");
                            // Room assignments and counts are rebuilt only after rooms, clipboards
                            // and manuals are all loaded.
                            setRooms();
                            setRoomCount();

                            bRet = true;
                        }
                        catch (Exception ex)
                        {
                            try
                            {
                                System.Diagnostics.Trace.TraceError("loadVmData error" + "\n" + ex.ToString());
                            }
                            catch
                            {
                            }
                        }
                    }
                }


            }
            return bRet;
        }

        /// <summary>
        /// Success requires a non-null result with no exception and exactly HTTP 200. Any other 2xx
        /// counts as failure.
        /// </summary>
        bool isResultOK(CommServiceResult result)
        {
            if ((result != null) &&
                (result.ex == null) &&
                (result.statusCode == HttpStatusCode.OK))
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Replaces the raw response with a user message and keeps the original in response0.
        /// Results that carry an exception are left unchanged.
        /// </summary>
        void resultError(CommServiceResult result)
        {
            // 407 and 404 both map to the same login-not-found message.
            if (result.statusCode == HttpStatusCode.ProxyAuthenticationRequired)
            {
                result.response0 = result.response;
                result.response = Properties.Resources.LoginNotFound;
                return;
            }
            if (result.statusCode == HttpStatusCode.NotFound)
            {
                result.response0 = result.response;
                result.response = Properties.Resources.LoginNotFound;
                return;
            }
            if (result.statusCode == HttpStatusCode.Forbidden)
            {

                switch (result.response)
                {
                    case "authorized false":
                    case "{\"filter_error\":\"users_device_is_not_found\"}":
                        result.response0 = result.response;
                        result.response = Properties.Resources.ForbiddenAuthorizedFalse;
                        return;

                    case "your account is abeyance":
                        result.response0 = result.response;
                        result.response = Properties.Resources.ForbiddenAccountAbeyance;
                        return;

                    case "your device is abeyance":
                        result.response0 = result.response;
                        result.response = Properties.Resources.ForbiddenDeviceAbeyance;
                        return;

                    case "user deleted":
                        result.response0 = result.response;
                        result.response = Properties.Resources.ForbiddenUserDeleted;
                        return;

                    case "group is deleted":
                        result.response0 = result.response;
                        result.response = Properties.Resources.ForbiddenGroupDeleted;
                        return;

                    case "denied_by_ip_address_restriction":
                        result.response0 = result.response;
                        result.response = Properties.Resources.ForbiddenIpAddressRestriction;
                        return;

                    case "denied_by_device_restriction":
                        result.response0 = result.response;
                        result.response = Properties.Resources.ForbiddenDeviceRestriction;
                        return;

                    case "sim authorized false":
                        result.response0 = result.response;
                        result.response = Properties.Resources.ForbiddenSimFailure;
                        return;
                }
                // A 403 with text not listed here keeps its raw response unchanged.
                return;
            }
            // Any other status without an exception becomes the generic server error message.
            if (result.ex == null)
            {
                result.response0 = result.response;
                result.response = Properties.Resources.MessageServerError;
            }
        }

        /// <summary>
        /// Returns true when the session is OK, or when re-login as the same user succeeds. Every
        /// other refusal returns false without showing a message.
        /// </summary>
        bool postSessionResult1(CommServiceResult result, int userId)
        {
            if (this.isResultOK(result))
            {
                return true;
            }
            else if ((result != null) && (result.ex == null) &&
                     (result.statusCode == HttpStatusCode.Forbidden))
            {
                switch (result.response)
                {
                    case "authorized false":
                    case "{\"filter_error\":\"users_device_is_not_found\"}":
                        // ReAuthorized
                        DialogReCheckIn d = null;
                        CommServiceResult result2 = null;
                        bool? retCd = null;
                        bool? ret = null;
                        // Re-login is offered at most 3 times. Cancelling the dialog ends the
                        // attempts at once.
                        for (int cnt = 0; cnt < 3; cnt++)
                        {
                            // This can run on a background thread, so the dialog is created and
                            // shown on the UI dispatcher.
                            Application.Current.Dispatcher.Invoke(() =>
                            {
                                d = new DialogReCheckIn(this.View);
                                retCd = d.ShowDialog();
                                ret = d.ret;
                            });
                            if ((retCd == true) && (ret == true))
                            {
                                result2 = CommService.getSvc().CheckIn(d.GroupID, d.CheckInID, d.Password, Properties.Settings.Default.GUID, Properties.Settings.Default.GUID2);
                                if (this.isResultOK(result2))
                                {
                                    JObject jo = IxranexBaseModel.getJObject(result2.response);

                                    IxranexUser user = new IxranexUser(jo["owner"]["user"]);
                                    // Checking in as a different user counts as a failed attempt.
                                    // The previous user's data must not be reused.
                                    if (userId != user.Id)
                                    {
                                        Application.Current.Dispatcher.Invoke(() =>
                                        {
                                            MessageDialog dlg = new MessageDialog(this.View, Properties.Resources.MessageDifferentUser, "E017", null, null);
                                            dlg.ShowDialog();
                                        });
                                    }
                                    else
                                    {
                                        // The caller's result is rewritten to look successful, so
                                        // later isResultOK checks on it pass.
                                        result.statusCode = HttpStatusCode.OK;
                                        result.response = "";
                                        return true;
                                    }
                                }
                                else
                                {
                                    Application.Current.Dispatcher.Invoke(() =>
                                    {
                                        MessageDialog dlg = new MessageDialog(this.View, Properties.Resources.LoginNotFound, "W011", null, null);
                                        dlg.ShowDialog();
                                    });
                                }
                            }
                            else
                            {
                                break;
                            }
                        }
                        return false;

                    case "your account is abeyance":
                        return false;

                    case "your device is abeyance":
                        return false;

                    case "user deleted":
                        return false;

                    case "group is deleted":
                        return false;

                    case "denied_by_ip_address_restriction":
                        return false;

                    case "denied_by_device_restriction":
                        return false;

                    case "sim authorized false":
                        return false;

                    default:
                        return false;
                }
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Shows one message for a failed result and returns true only for a 403 refusal. An OK
        /// result shows nothing and returns false.
        /// </summary>
        bool postSessionResult2(CommServiceResult result, string errNo = null)
        {
            string message = "";
            bool forbidden = false;

            if (isResultOK(result) != false)
            {
                return false;
            }
            else if ((result != null) && (result.ex == null))
            {
                if (result.statusCode == HttpStatusCode.Forbidden)
                {
                    forbidden = true;
                    switch (result.response)
                    {
                        case "authorized false":
                        case "{\"filter_error\":\"users_device_is_not_found\"}":
                            message = Properties.Resources.MessageReauthError;
                            break;

                        case "your account is abeyance":
                            message = Properties.Resources.ForbiddenAccountAbeyance;
                            break;

                        case "your device is abeyance":
                            message = Properties.Resources.ForbiddenDeviceAbeyance;
                            break;

                        case "user deleted":
                            message = Properties.Resources.ForbiddenUserDeleted;
                            break;

                        case "group is deleted":
                            message = Properties.Resources.ForbiddenGroupDeleted;
                            break;

                        case "denied_by_ip_address_restriction":
                            message = Properties.Resources.ForbiddenIpAddressRestriction;
                            break;

                        case "denied_by_device_restriction":
                            message = Properties.Resources.ForbiddenDeviceRestriction;
                            break;

                        case "sim authorized false":
                            message = Properties.Resources.ForbiddenSimFailure;
                            break;

                        default:
                            message = result.response;
                            break;
                    }
                }
            }
            else if ((result != null) && (result.isNetErr() != false))
            {
                message = Properties.Resources.MessageNetworkErr1 + "\n\n" + CommServiceResult.getExceptionMessage(result.ex);
            }
            else if ((result != null) && (result.isServerErr() != false))
            {
                message = Properties.Resources.MessageServerError1 + "\n\n" + CommServiceResult.getResponseMessage(result);
            }
            else
            {
                message = Properties.Resources.MessageNoNetwork;
            }

            // A refusal ends the session: check out, clear the stored session, stop the cache and
            // reset the data before the message is shown.
            if (forbidden)   // 禁止
            {
                CommService.getSvc().CheckOut();

                CommService.getSvc().checked_in = false;
                CommService.getSvc().setSession(null, null, null);

                IxranexCacheMgr.Initialized = false;
                this.resetData();
            }
            if (string.IsNullOrEmpty(errNo))
            {
                errNo = "E018";
            }
            MessageDialog dlg = new MessageDialog(this.View, message, errNo, null, null);
            dlg.ShowDialog();
            // After a refusal the user must check in again, or the main window closes.
            if ((forbidden) &&                             // 禁止
                (this.View.CheckIn() == false))       // チェックインしていない
            {
                this.View.Close();
            }
            return forbidden;
        }

        /// <summary>
        /// Runs forever on a background thread. The first server check waits 5 minutes, then one
        /// cycle per 5 minutes until the counter reaches 6, about 30 minutes from start. Later
        /// checks come about 30 minutes after the last response.
        /// </summary>
        void SessionCheck()
        {
            int noResponseCnt = 1;
            // 起動直後の操作を優先するように５分待つ
            Thread.Sleep(5 * 60 * 1000);
            while (true)
            {
                if ((IxranexCacheMgr.Initialized != false) &&
                    (IxranexCacheMgr.Running != false) &&
                    (CommService.getSvc().checked_in != false))
                {
                    if (this.IsNetworkAvailable)         // 他のPCかネットに接続できないか 接続できない場合はスキップの意味がないため
                    {
                        int c = 0;
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            c = this.View.OwnedWindows.Count;
                        }, System.Windows.Threading.DispatcherPriority.Normal);
                        // Skipped while any owned window is open, so it does not interrupt work in
                        // progress. The counter keeps rising, so the check runs at the first cycle
                        // with no open windows.
                        if ((noResponseCnt >= 6) && (c == 0))   // 動作中の処理がある時は、待つ
                        {
                            // サーバーとの通信
                            CommServiceResult result = CommService.getSvc().CheckSession(null);
                            try
                            {
                                System.Diagnostics.Trace.TraceInformation("background sessionCheck:" + result.ToString());
                            }
                            catch
                            {
                            }
                            if (this.isResultOK(result) == false)   // サーバーからレスポンスがあれば、エラー／禁止の確認
                            {
                                if ((result != null) && (result.ex == null))   // サーバーからレスポンスあり
                                {
                                    Application.Current.Dispatcher.Invoke(() =>
                                    {
                                        if (this.postSessionResult1(result, this.User.Id) == false)
                                        {
                                            this.postSessionResult2(result, "E027");
                                        }
                                    }, System.Windows.Threading.DispatcherPriority.Normal);
                                    // Any server response, refused or not, restarts the 6-cycle
                                    // wait.
                                    noResponseCnt = 0;
                                }
                                else
                                {
                                    // A check with no response leaves the counter at 6 or more, so
                                    // it is retried on the next cycle.
                                    noResponseCnt++;
                                }
                            }
                            else                                    // サーバーとの通信が正常な時
                            {
                                noResponseCnt = 0;
                            }
                        }
                        else
                        {
                            noResponseCnt++;
                        }
                    }
                    else
                    {
                        noResponseCnt++;
                    }
                }
                Thread.Sleep(5 * 60 * 1000);
            }
        }

        /// <summary>
        /// Runs forever and polls every 60 seconds while the cache is running, or every 10 seconds
        /// while it is idle. Any CheckSession response that is OK marks the network as available.
        /// </summary>
        void NetworkCheck()
        {
            while (true)
            {
                if (this.isNetworkAvailable0 != false)
                {
                    if (IxranexCacheMgr.Running != false)
                    {
                        // サーバーとの通信
                        CommServiceResult result = CommService.getSvc().CheckSession(null);
                        try
                        {
                            System.Diagnostics.Trace.TraceInformation("background NetworkCheck:" + result.ToString());
                        }
                        catch
                        {
                        }
                        if (result.isOK() != false)   // サーバーからレスポンスがあれば、「ネットワーク確認可能」
                        {
                            this.IsNetworkAvailable = true;
                            Thread.Sleep(60 * 1000);
                        }
                        else
                        {
                            this.IsNetworkAvailable = false;
                            Thread.Sleep(60 * 1000);
                        }
                    }
                    else
                    {
                        Thread.Sleep(10 * 1000);
                    }
                }
                else
                {
                    Thread.Sleep(10 * 1000);
                }
            }
        }

        /// <summary>
        /// Polls every 4 seconds. A deep cache check runs only on the first poll after the network
        /// comes back and while no image downloads are running.
        /// </summary>
        void cachedCheck()
        {
            bool lastNetworkState = false;

            lastNetworkState = this.IsNetworkAvailable;

            while (true)
            {
                Thread.Sleep(4 * 1000);

                bool isDeepCheck = false;

                if ((IxranexCacheMgr.Running != false) &&
                    (IxranexCacheMgr.Initialized != false))
                {
                    if (this._manuals != null)
                    {
                        // 回復検知
                        if ((lastNetworkState == false) &&
                            (this.IsNetworkAvailable != false) &&
                            (this.ImageDownloadings == 0))
                        {
                            isDeepCheck = true;

                            lastNetworkState = true;
                            try
                            {
                                System.Diagnostics.Trace.TraceInformation("cachedCheck");
                            }
                            catch
                            {
                            }
                        }

                        foreach (IxranexManual m in this._manuals)
                        {
                            if ((m.Steps != null) && (m.AllCached == false))
                            {
                                m.CheckCached(isDeepCheck);
                            }
                        }
                        // lastNetworkState is updated only while it is true, so a drop to offline
                        // is latched until the next recovery is detected.
                        if (lastNetworkState != false)
                        {
                            lastNetworkState = this.IsNetworkAvailable;
                        }
                    }
                }

            }
        }

        /// <summary>
        /// 動画ファイルのチェックを行う
        /// </summary>
        public bool CheckVideoFile(MultiMediaFileChecker checker)
        {
            bool ret = false;
            // A file with no video stream or no known duration is always rejected.
            if (checker != null && checker.HasVideo && checker.HasTimeSpan)
            {
                // The group's movie option selects both the duration limit and the size limit.
                // Both limits must hold.
                if (Group.Has_movie_option)
                {
                    if (checker.TimeSpan <= Const.TimeSpanMaxVideoLengthWidthVideoOption &&
                    checker.FileLength <= Const.FileLengthVideoWithOption)
                    {
                        ret = true;
                    }
                }
                else
                {
                    if (checker.TimeSpan <= Const.TimeSpanMaxVideoLengthWoVideoOption &&
                    checker.FileLength <= Const.FileLengthVideoWoOption)
                    {
                        ret = true;
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// Always shows the message and sets the flag, so a later showCorruptedMessageOnce call
        /// shows nothing.
        /// </summary>
        public void showCorruptedMessage(string errNo)
        {
            lock(this.corruptedObj)
            {
                this.corruptedDialogShown = true;
            }
            // The dialog must run on the view's dispatcher thread, so calls from other threads are
            // marshalled with Invoke.
            if (this.View.Dispatcher.CheckAccess())
            {
                if (Properties.Settings.Default.SettingCapture2Disk)
                {
                    string message = Properties.Resources.MessageTempCorrupted + "\n\n" +
                                     string.Format(Properties.Resources.MessageCapturedFolder, Properties.Settings.Default.SettingCapture2DiskFolder);
                    MessageDialog2 dlg = new MessageDialog2(this.View, message, errNo, null);
                    dlg.ShowDialog();
                }
                else
                {
                    MessageDialog dlg = new MessageDialog(this.View, Properties.Resources.MessageTempCorrupted, errNo, null, null);
                    dlg.ShowDialog();
                }
            }
            else
            {
                this.View.Dispatcher.Invoke(() =>
                {
                    if (Properties.Settings.Default.SettingCapture2Disk)
                    {
                        string message = Properties.Resources.MessageTempCorrupted + "\n\n" +
                                         string.Format(Properties.Resources.MessageCapturedFolder, Properties.Settings.Default.SettingCapture2DiskFolder);
                        MessageDialog2 dlg = new MessageDialog2(this.View, message, errNo, null);
                        dlg.ShowDialog();
                    }
                    else
                    {
                        MessageDialog dlg = new MessageDialog(this.View, Properties.Resources.MessageTempCorrupted, errNo, null, null);
                        dlg.ShowDialog();
                    }
                });
            }
        }

        public void showCorruptedMessageOnce(string errNo)
        {
            bool f;
            // The flag is read and set under one lock, so only the first of several concurrent
            // callers shows the message.
            lock(this.corruptedObj)
            {
                f = this.corruptedDialogShown;
                this.corruptedDialogShown = true;
            }
            if (f == false)
            {
                this.showCorruptedMessage(errNo);
            }
        }
    }
}
