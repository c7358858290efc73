using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Text;
using System.Windows.Documents;
using System.Windows.Controls;
using System.Text.RegularExpressions;
using System.Net;
using System.Net.Http;
using System.ServiceModel;
using System.Net.NetworkInformation;
using Microsoft.VisualBasic;
using QuadaNor.Dialog;
using QuadaNor.Model;
using QuadaNor;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using QuadaNorLib;

namespace QuadaNor.ViewModel
{
    public partial class MainViewModel : ViewModelBase
    {
        /// <summary>
        /// Runs on the background worker: sync the items, then post-process them, then build the
        /// report that fills errorSyncItems for the caller.
        /// </summary>
        private void DoUpload2Work(object sender, DoWorkEventArgs e)
        {
            MyBackgroundWorker w = sender as MyBackgroundWorker;
            SyncItems syncItems = e.Argument as SyncItems;

            ExecuteSyncItems(syncItems, w);

            PostExecSyncItems(syncItems);

            CreateSyncReport(syncItems);
        }

        /// <summary>
        /// Both results are cleared first because publish2 tells the unpublish and publish failures
        /// apart by which of them is null.
        /// </summary>
        private void DoPublish2WorkPre(object sender, DoWorkEventArgs e)
        {
            publishManualResult = null;
            unpublishManualResult = null;
            DoUpload2WorkPre(sender, e);
        }
        private void DoPublish2Work(object sender, DoWorkEventArgs e)
        {
            MyBackgroundWorker w = sender as MyBackgroundWorker;
            // An empty item list skips the upload but still goes on to publish, so a manual with
            // nothing to sync can be republished.
            if ((e.Argument as SyncItems).Count > 0)
                DoUpload2Work(sender, e);

            // アップロードに成功している場合は、Publish を開始する
            if (errorSyncItems == null || errorSyncItems.Count == 0)
            {
                object[] p = { Properties.Resources.SyncDialog2Publish_Pre, publishedManual.Title, Properties.Resources.SyncDialog2Publish_Post };
                w.ReportProgress(100/* Percent */, p);

                // A manual that is already published is unpublished first; if that fails the
                // method returns before publishing, leaving publishManualResult null so the caller
                // reports the unpublish error.
                if (publishedManual.Publish_status != 0)
                {
                    // - Unpublish
                    unpublishManualResult = CommService.getSvc().UnpublishContent(publishedManual);
                    if (!isResultOK(unpublishManualResult)) return;
                }

                // - Publish
                publishManualResult = CommService.getSvc().PublishContent(publishedManual, publishLimited, notifyPublishing, notifyPublishing, null);
                if (isResultOK(publishManualResult))
                {
                    JObject r = IxranexBaseModel.getJObject(publishManualResult.response);
                    // Tracking is paused so that copying the server's publish state back into the
                    // model does not mark the manual dirty and queue it for another upload.
                    publishedManual.StopDirtyTraking();
                    try
                    {
                        // A missing or malformed "family" object is swallowed below, leaving the
                        // old status and token in place; tracking is restarted either way.
                        publishedManual.Publish_status = (int)r["family"]["publish_status"];
                        publishedManual.Limited_token = (string)r["family"]["limited_token"];
                    }
                    catch { }
                    publishedManual.StartDirtyTracking();
                }
            }
        }
        /// <summary>
        /// Uploads one manual in two dialog passes: the first fetches the session and the server
        /// copy, the second runs the sync items built from the local and server copies.
        /// </summary>
        private void uploadManual2(IxranexManual m, bool isCreate = false)
        {
            if (m == null) return;

            // - Network availability check
            if (!IsNetworkAvailable)
            {
                MessageDialog msg = new MessageDialog(View, Properties.Resources.MessageNoNetwork, "E005", null, null);
                msg.ShowDialog();
                return;
            }

            // 各ステップの動画・音声ファイルが存在するかチェックしていない。
            // -> SyncDialogでExceptionが発生してしまうため

            if (m.Steps.Count > m.Max_Steps)
            {
                string base_msg = Properties.Resources.MessageTooManyStepsManual;
                string title = "";
                if (String.IsNullOrEmpty(m.Title))
                {
                    title = Properties.Resources.WatermarkNoTitle;
                }
                else
                {
                    title = m.Title;
                }
                string msg = String.Format(base_msg, title);
                MessageDialog dialog = new MessageDialog(View, msg, "W003", null, null);
                dialog.ShowDialog();
                return;
            }
            else
            {
                var wrongFilePath = new List<string>();
                // A true result means at least one step refers to a video or audio file that is
                // not on disk; the paths collected are listed in the warning.
                if (checkVideoAudioFile(m, wrongFilePath))
                {
                    var sb = new StringBuilder();
                    sb.AppendLine(Properties.Resources.MessageVideoAudioFileNotFound);
                    sb.AppendLine();
                    foreach (string path in wrongFilePath)
                    {
                        sb.AppendLine(path);
                    }
                    var msg = sb.ToString();
                    var dialog = new MessageDialog(View, msg, "W015", null, null);
                    dialog.ShowDialog();
                    return;
                }
            }

            // The first pass fills uploadedSessionResult and uploadedManualResult, which every
            // branch below reads.
            SyncDialog2 sd = new SyncDialog2(View, m, DoUpload2WorkPre, Properties.Resources.SyncDialog2TitleForRetrieving, isCancel: true, isShowFailedMessage: true);
            sd.ShowDialog();

            // Sessionアウト
            if (postSessionResult2(uploadedSessionResult, "E022")) return;    // Has been logged out!" and to server

            // resultが正しいか確認
            if (!isResultOK(uploadedSessionResult)) return;

            // A manual with Id 0 has never been on the server, so there is no server copy to
            // compare against and mServer stays null.
            if (m.Id == 0 || isResultOK(uploadedManualResult))
            {
                IxranexManual mServer = null;
                View.GaSendEvent(View.ScreenName, "Upload");
                {
                    SyncItem root = new SyncItem(null, SyncOpType.None, SyncItemType.None);
                    executingSyncItems = root.Children;

                    if (m.Id > 0)
                    {
                        // The server response is parsed against the local manual, and its first
                        // entry is taken as the manual itself.
                        mServer = IxranexStep.getSteps(uploadedManualResult.response, m)[0] as IxranexManual;
                    }

                    ListupManual(root, m, mServer);

                    // The sync dialog is shown only when there is something to sync; with no items
                    // no dialog and no error message appear.
                    if (executingSyncItems.Count > 0)
                    {
                        SyncDialog2 sd2 = new SyncDialog2(
                            View,
                            executingSyncItems,
                            DoUpload2Work,
                            (isCreate ? Properties.Resources.SyncDialog2TitleForCreate : Properties.Resources.SyncDialog2TitleForUpload),
                            isCancel: false,
                            isShowFailedMessage: false);
                        sd2.ShowDialog();

                        if (errorSyncItems != null && errorSyncItems.Count > 0)
                        {
                            string message = buildErrMessage(isCreate ? Properties.Resources.SyncDialog2ErrorForCreate : Properties.Resources.SyncDialog2ErrorForUpload);
                            try { Trace.TraceError(message); } catch { }
                            MessageDialog msg = new MessageDialog(View, message, "E046", null, null);
                            msg.ShowDialog();
                        }
                    }
                }
            }
            else if (uploadedManualResult != null && 
                uploadedManualResult.ex == null && 
                (uploadedManualResult.statusCode == HttpStatusCode.NotFound))
            {
                string msg = String.Format(Properties.Resources.MessageManualDeleted,
                    string.IsNullOrEmpty(m.Title) ? Properties.Resources.WatermarkNoTitle : m.Title);

                //　Delete Dlg
                MessageDialog dialog = new MessageDialog(View, msg, "W004", null, null);
                dialog.ShowDialog();

                // refresh data
                _manuals.Remove(m);
                Manuals.Remove(m);

                // make deleted videos
                handleRemovedVideos(m);
            }
            else
            {
                string message;
                // A null result is reported as no network; otherwise network errors show the
                // exception text and other failures show the server response.
                if (uploadedManualResult == null)
                    message = Properties.Resources.MessageNoNetwork;
                else if (uploadedManualResult.isNetErr())
                    message = Properties.Resources.MessageNetworkErr1 +
                        "\n\n" + CommServiceResult.getExceptionMessage(uploadedManualResult.ex);
                else
                    message = Properties.Resources.MessageServerError1 +
                        "\n\n" + string.Format((isCreate ? Properties.Resources.CreateError : Properties.Resources.UploadError), uploadedManualResult.response);

                MessageDialog msg = new MessageDialog(View, message, "E006", null, null);
                msg.ShowDialog();
            }
            // The shared results are cleared so the next upload or publish cannot read stale
            // values.
            uploadedManualResult = null;
            uploadedSessionResult = null;
        }
        // <summary>
        // Publish( have interaction with user )
        // </summary>
        // <param name="m"></param>
        private bool publishLimited;
        private void publish2(IxranexManual m, bool limited = false)
        {
            // Set before the null check so DoPublish2Work sees the manual being published; the
            // early returns below leave it set, and only the full path clears it.
            publishedManual = m;
            publishLimited = limited;
            if (m == null)
                return;

            // - Network availablity check
            if (!IsNetworkAvailable)
            {
                MessageDialog msg = new MessageDialog(View, Properties.Resources.MessageNoNetwork, "E009", null, null);
                msg.ShowDialog();
                return;
            }

            // 各ステップの動画・音声ファイルが存在するかチェックしていない。
            // -> SyncDialogでExceptionが発生してしまうため

            if (m.Steps.Count > m.Max_Steps)
            {
                string base_msg = Properties.Resources.MessageTooManyStepsManual;
                string title = "";
                if (String.IsNullOrEmpty(m.Title))
                {
                    title = Properties.Resources.WatermarkNoTitle;
                }
                else
                {
                    title = m.Title;
                }
                string msg = String.Format(base_msg, title);
                MessageDialog dialog = new MessageDialog(View, msg, "W005", null, null);
                dialog.ShowDialog();
                return;
            }
            else
            {
                var wrongFilePath = new List<string>();
                if (checkVideoAudioFile(m, wrongFilePath))
                {
                    var sb = new StringBuilder();
                    sb.AppendLine(Properties.Resources.MessageVideoAudioFileNotFound);
                    sb.AppendLine();
                    foreach (string path in wrongFilePath)
                    {
                        sb.AppendLine(path);
                    }
                    var msg = sb.ToString();
                    var dialog = new MessageDialog(View, msg, "W016", null, null);
                    dialog.ShowDialog();
                    return;
                }
            }
            // - Preprocess check
            if (!checkPublish(m))
            {
                MessageDialog msg = new MessageDialog(View, Properties.Resources.PublishPublishChkError, "W007", null, null);
                msg.ShowDialog();
                return;
            }

            SyncDialog2 sd = new SyncDialog2(View, m, DoPublish2WorkPre, Properties.Resources.SyncDialog2TitleForRetrieving, isCancel: true, isShowFailedMessage: true);
            sd.ShowDialog();

            // Sessionアウト
            if (postSessionResult2(uploadedSessionResult, "E022")) return;    // Has been logged out!" and to server

            // resultが正しいか確認
            if (!isResultOK(uploadedSessionResult)) return;

            // Same shape as uploadManual2, with the publish dialog added: cancelling it returns
            // before anything is synced.
            if (m.Id == 0 || isResultOK(uploadedManualResult))
            {
                notifyPublishing = false;
                PublishDialog publishDialog = new PublishDialog(View);
                // ShowDialog returns a nullable bool, so only an explicit true goes on.
                if (true != publishDialog.ShowDialog())
                    return;
                notifyPublishing = publishDialog.isInform;
                IxranexManual mServer = null;
                View.GaSendEvent(View.ScreenName, "Publish");
                {
                    SyncItem root = new SyncItem(null, SyncOpType.None, SyncItemType.None);
                    executingSyncItems = root.Children;

                    if (m.Id > 0)
                    {
                        mServer = IxranexStep.getSteps(uploadedManualResult.response, m)[0] as IxranexManual;
                    }

                    ListupManual(root, m, mServer);
                    SyncDialog2 sd2 = new SyncDialog2(
                        View,
                        executingSyncItems,
                        DoPublish2Work,
                        Properties.Resources.SyncDialog2TitleForPublish,
                        isCancel: false,
                        isShowFailedMessage: false);
                    sd2.ShowDialog();


                    // Sync errors are checked first, since a failed upload means publishing was
                    // never tried.
                    if (errorSyncItems != null && errorSyncItems.Count > 0)
                    {
                        string message = buildErrMessage(Properties.Resources.SyncDialog2ErrorForPublish);
                        try { Trace.TraceError(message); } catch { }
                        MessageDialog msg = new MessageDialog(View, message, "E046", null, null);
                        msg.ShowDialog();
                    }
                    else if (isResultOK(publishManualResult))
                    {
                        string msg = Properties.Resources.PublishOpenMessage;
                        ConfirmDialog dialog = new ConfirmDialog(View, msg);
                        if (true == dialog.ShowDialog())
                        {
                            showUrl(m);
                        }
                    }
                    else if (publishManualResult != null)
                    {
                        string message;
                        if (publishManualResult == null)
                            message = Properties.Resources.MessageNoNetwork;
                        else if (publishManualResult.isNetErr())
                            message = Properties.Resources.MessageNetworkErr1 +
                                "\n\n" + CommServiceResult.getExceptionMessage(publishManualResult.ex);
                        else
                            message = Properties.Resources.MessageServerError1 +
                                "\n\n" + string.Format(Properties.Resources.PublishPublishError, publishManualResult.response);
                        MessageDialog msg = new MessageDialog(View, message, "E012", null, null);
                        msg.ShowDialog();
                    }
                    else
                    {
                        string message;
                        if (unpublishManualResult == null)
                            message = Properties.Resources.MessageNoNetwork;
                        else if (unpublishManualResult.isNetErr())
                            message = Properties.Resources.MessageNetworkErr1 +
                                "\n\n" + CommServiceResult.getExceptionMessage(unpublishManualResult.ex);
                        else
                            message = Properties.Resources.MessageServerError1 +
                                "\n\n" + string.Format(Properties.Resources.PublishUnpublishError, unpublishManualResult.response);

                        MessageDialog msg = new MessageDialog(View, message, "E011", null, null);
                        msg.ShowDialog();
                    }
                }
            }
            else if (uploadedManualResult != null && 
                uploadedManualResult.ex == null && 
                (uploadedManualResult.statusCode == HttpStatusCode.NotFound))
            {
                string msg = String.Format(Properties.Resources.MessageManualDeleted,
                    string.IsNullOrEmpty(m.Title) ? Properties.Resources.WatermarkNoTitle : m.Title);

                //　Delete Dlg
                MessageDialog dialog = new MessageDialog(View, msg, "W006", null, null);
                dialog.ShowDialog();

                // refresh data
                _manuals.Remove(m);
                Manuals.Remove(m);

                // make deleted videos
                handleRemovedVideos(m);
            }
            else
            {
                string message;
                if (uploadedManualResult == null)
                    message = Properties.Resources.MessageNoNetwork;
                else if (uploadedManualResult.isNetErr())
                    message = Properties.Resources.MessageNetworkErr1 +
                        "\n\n" + CommServiceResult.getExceptionMessage(uploadedManualResult.ex);
                else
                    message = Properties.Resources.MessageServerError1 +
                        "\n\n" + string.Format(Properties.Resources.PublishPublishError, uploadedManualResult.response);

                MessageDialog msg = new MessageDialog(View, message, "E010", null, null);
                msg.ShowDialog();
            }
            // All shared state for this run is cleared so the next operation starts empty.
            publishedManual = null;
            uploadedManualResult = null;
            uploadedSessionResult = null;
            publishManualResult = null;
            unpublishManualResult = null;
        }

        /// <summary>
        /// Counts each dirty object: the clip collection and each clip, then each manual, its step
        /// collection and each step. A manual with null Steps adds at most one.
        /// </summary>
        private int CountDirty()
        {
            int cnt = 0;

            if (Clipboards.IsDirty)
                cnt++;

            foreach (IxranexClip c in Clipboards)
            {
                if (c.IsDirty)
                    cnt++;
            }
            foreach (IxranexManual m in _manuals)
            {
                if (m.IsDirty)
                    cnt++;

                if (m.Steps != null)
                {
                    if (m.Steps.IsDirty)
                        cnt++;

                    foreach (IxranexStep s in m.Steps)
                    {
                        if (s.IsDirty)
                            cnt++;
                    }
                }
            }
            return cnt;
        }

        /// <summary>
        /// Upgrades rooms, clips and manuals loaded from older local data, using the server copies
        /// where one is found.
        /// </summary>
        private void UpgradeData(ManualCollection ixranexManuals, ClipCollection ixranexClips, RoomCollection ixranexRooms, List<CommServiceResult> manualResultList)
        {
            // Upgrade Rooms
            updateRooms(ixranexRooms);

            // Upgrade Clips
            foreach (IxranexClip c in Clipboards)
            {
                // A clip with a server Id is upgraded from the matching server clip; without a
                // match only the version 1.0 markers are raised to the current version.
                if (c.Id > 0)
                {
                    IxranexClip tc = ixranexClips.Search(c.Id);
                    if (tc != null)
                    {
                        c.Upgrade(tc);
                    }
                    else
                    {
                        if (c.DtaVersion == Const.DtaVersion_1_0)
                            c.DtaVersion = Const.DtaVersion;

                        // make sure always fill new version
                        if (c.Image != null && c.Image.Id < 0 &&
                            c.Image.DtaVersion == Const.DtaVersion_1_0)
                        {
                            c.Image.DtaVersion = Const.DtaVersion;
                        }
                    }
                }
                else
                {
                    // make sure always fill new version
                    if (c.Id == 0 && c.DtaVersion == Const.DtaVersion_1_0)
                        c.DtaVersion = Const.DtaVersion;
                    if (c.Image != null && c.Image.Id < 0 &&
                        c.Image.DtaVersion == Const.DtaVersion_1_0)
                    {
                        c.Image.DtaVersion = Const.DtaVersion;
                    }
                }
            }

            // Upgrade Manuals
            foreach (IxranexManual m in _manuals)
            {
                // Only saved type-2 manuals are matched, and by FamilyId rather than Id.
                if (m.Id > 0 && m.IsType2)
                {
                    // find 
                    IxranexManual tm = ixranexManuals.Search(m.FamilyId);
                    if (tm != null)
                    {
                        m.Upgrade(tm);
                    }
                    else
                    {
                        UpgradeDtaVersion(m);
                    }
                }
                // Unsaved manuals are always raised to the current data version.
                if (m.Id == 0)
                {
                    // make sure always fill 
                    UpgradeDtaVersion(m);
                }
            }
            // Each server response is matched to a local manual by FamilyId; tm may be null when
            // no local manual has that family.
            foreach (CommServiceResult r in manualResultList)
            {
                IxranexManual mServer = new IxranexManual(IxranexBaseModel.getJObject(r.response), false, ImagePriority.None, ImagePriority.None, ImagePriority.None);
                IxranexManual tm = _manuals.Search(mServer.FamilyId);

                UpgradeManual(r.response, tm, mServer);
            }
        }

        /// <summary>
        /// The deleted lists are saved with the local state so deletions can be sent to the server
        /// later.
        /// </summary>
        public void informManualDeleted(IxranexManual manual)
        {
            ManualDeleted.Add(manual);
        }
        public void informStepDeleted(IxranexStep step)
        {
            StepDeleted.Add(step);
        }
        public void informClipDeleted(IxranexClip clip)
        {
            ClipDeleted.Add(clip);
        }

        /// <summary>
        /// Writes each part of the state as a UTF-8 JSON file in workingDir, then zips the whole
        /// directory into fname. Returns null on success, or else the exception that stopped it.
        /// </summary>
        public Exception saveVmData(string workingDir, string fname)
        {
            bool zipSuccess = false;
            Exception zipEx = null;
            var dlg = new BusyDialog(View, String.Format(Properties.Resources.BusyStoring, "Local Data"), (ss, ea) => {
                try
                {
                    JObject o = new JObject();
                    // The index records the settings and data version the rest of the files were
                    // written with.
                    o["timestamp"] = IxranexBaseModel.getTimeStamp();
                    o["GUID"] = Properties.Settings.Default.GUID;
                    o["authenticityToken"] = Properties.Settings.Default.authenticityToken;
                    o["CheckInCookie"] = Properties.Settings.Default.CheckInCookie;
                    o["CheckInDomain"] = Properties.Settings.Default.CheckInDomain;
                    o["CheckInUserID"] = Properties.Settings.Default.CheckInUserID;
                    o["CheckInGroupID"] = Properties.Settings.Default.CheckInGroupID;
                    o["PasswordHash"] = Properties.Settings.Default.PasswordHash;

                    o["LastCheckInID"] = Properties.Settings.Default.LastCheckInID;
                    o["LastGroupID"] = Properties.Settings.Default.LastGroupID;
                    o["Version"] = Version.ToString();
                    o["needToUpgrade"] = needToUpgrade;
                    o["DtaVersion"] = Const.DtaVersion;
                    string s = o.ToString();
                    File.WriteAllText(System.IO.Path.Combine(workingDir, "Index"), s, Encoding.UTF8);
        
                    // User
                    o = new JObject();
                    User.ToJObject(o);
                    s = o.ToString();
                    File.WriteAllText(System.IO.Path.Combine(workingDir, "User"), s, Encoding.UTF8);

                    // Group
                    o = new JObject();
                    Group.ToJObject(o);
                    s = o.ToString();
                    File.WriteAllText(System.IO.Path.Combine(workingDir, "Group"), s, Encoding.UTF8);

                    // Rooms
                    JArray ar = new JArray();
                    foreach (IxranexRoom room in _rooms)
                    {
                        o = new JObject();
                        room.ToJObject(o);
                        ar.Add(o);
                    }
                    s = ar.ToString();
                    File.WriteAllText(System.IO.Path.Combine(workingDir, "Rooms"), s, Encoding.UTF8);

                    // Clips
                    o = new JObject();
                    ar = new JArray();
                    foreach (IxranexClip cb in Clipboards)
                    {
                        JObject o1 = new JObject();
                        cb.ToJObject(o1);
                        ar.Add(o1);
                    }
                    // Clips are wrapped with their version and dirty flag, unlike the other lists,
                    // which are saved as bare arrays.
                    o["DtaVersion"] = Const.DtaVersion;
                    o["isDirty"] = Clipboards.IsDirty;
                    o["clips"] = ar;
                    s = o.ToString();
                    File.WriteAllText(System.IO.Path.Combine(workingDir, "Clipboards"), s, Encoding.UTF8);

                    // Manuals
                    ar = new JArray();
                    foreach (IxranexManual m in _manuals)
                    {
                        JObject o1 = new JObject();
                        m.ToJObject(o1);
                        ar.Add(o1);
                    }
                    s = ar.ToString();
                    File.WriteAllText(System.IO.Path.Combine(workingDir, "Manuals"), s, Encoding.UTF8);

                    // Deleted Clips
                    ar = new JArray();
                    foreach (IxranexClip c in ClipDeleted)
                    {
                        o = new JObject();
                        c.ToJObject(o);
                        ar.Add(o);
                    }
                    s = ar.ToString();
                    File.WriteAllText(System.IO.Path.Combine(workingDir, "ClipDeleted"), s, Encoding.UTF8);

                    // Deleted Steps
                    ar = new JArray();
                    foreach (IxranexStep st in StepDeleted)
                    {
                        o = new JObject();
                        st.ToJObject(o);
                        ar.Add(o);
                    }
                    s = ar.ToString();
                    File.WriteAllText(System.IO.Path.Combine(workingDir, "StepDeleted"), s, Encoding.UTF8);

                    // Deleted Manuals
                    ar = new JArray();
                    foreach (IxranexManual m in ManualDeleted)
                    {
                        o = new JObject();
                        m.ToJObject(o);
                        ar.Add(o);
                    }
                    s = ar.ToString();
                    File.WriteAllText(System.IO.Path.Combine(workingDir, "ManualDeleted"), s, Encoding.UTF8);

                    o = new JObject();
                    IxranexCacheMgr.ToJObject(o);
                    s = o.ToString();
                    File.WriteAllText(System.IO.Path.Combine(workingDir, "CacheMgr"), s, Encoding.UTF8);

                    // CreateFromDirectory throws if fname already exists; that is caught below and
                    // returned as the error.
                    System.IO.Compression.ZipFile.CreateFromDirectory(workingDir, fname);
                    zipSuccess = true;
                }
                catch (Exception ex)
                {
                    zipEx = ex;
                }
            }, cancellationPending: true);
            dlg.ShowDialog();

            // The partial archive is looked for under workingDir; if fname is absolute,
            // Path.Combine returns fname itself.
            if (!zipSuccess && File.Exists(System.IO.Path.Combine(workingDir, fname)))
            {
                try
                {
                    // Delete failures are ignored so that the original exception is what gets
                    // returned.
                    File.Delete(System.IO.Path.Combine(workingDir, fname));
                }
                catch
                {
                    ;
                }
            }

            if (zipSuccess) return null;
            else return zipEx;
        }
    }
}
