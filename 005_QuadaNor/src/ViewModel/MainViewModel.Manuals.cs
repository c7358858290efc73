/*
 * Loads a manual's steps from the server behind a busy dialog, merges them with the local copy,
 * and pushes local step and manual edits back to the server. getStepsWithDialog merges the server
 * copy in one of three ways: it builds the steps on first load, keeps local content (taking only a
 * few status fields from the server), or replaces the steps with the server's. Which way depends
 * on the Content_lastedit timestamps, the dirty flag and a conflict dialog. synOneManual sends
 * creates, updates, deletes and order for one manual, then can re-fetch it through
 * synOneManualDownload. The other members raise DtaVersion on local-only items, check and rebuild
 * rooms, count pending changes, reset state and list local media for sync. They all share
 * _manuals, Manuals, StepDeleted, SelectedManual and the room lists, and pause dirty tracking
 * around each bulk copy so that server data is not recorded as a local edit.
 */
using System.ComponentModel;
using System.Windows;
using System.Web;
using System;
using QuadaNor.Dialog;
using QuadaNor.Model;
using QuadaNor.ViewModel;
using System.Linq;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using System.Text.RegularExpressions;
using System.Net;
using System.Windows.Threading;
using Newtonsoft.Json;
using System.Net.Http;
using System.Drawing;

namespace QuadaNor.ViewModel
{
    public partial class MainViewModel : ViewModelBase
    {
        /// <summary>
        /// Returns the manual's steps, or null when they can't be shown. err becomes true only when
        /// postSessionResult2 accepts a failed session check. With no network or a non-positive Id,
        /// cached steps are returned after a local version upgrade; with no cache, message E014 is
        /// shown and null is returned. When download is true, images of already cached steps are
        /// swapped in and the Steps property is set to the cached collection before any fetch, even
        /// if that collection is null.
        /// </summary>
        internal StepCollection getStepsWithDialog(IxranexManual manual, out bool err, bool download= false)
        {
            err = false;

            CommServiceResult sessionResult = null;
            CommServiceResult manualResult = null;
            if (manual.Steps != null)
            {
                if (download)
                {
                    ManualImageSwapin(manual);
                }
            }
            if (download)
            {
                Steps = manual.Steps;
            }
            if (IsNetworkAvailable && manual.Id > 0)
            {
                // The lambda stores both results in the locals above, and they are read only after
                // ShowDialog returns. If the session check fails and postSessionResult1 returns
                // false, the lambda returns before GetManual, so manualResult stays null.
                BusyDialog dialog = new BusyDialog(View, string.Format(Properties.Resources.BusyLoading, Properties.Resources.ManualContents), (o, ea) =>
                 {
                     sessionResult = CommService.getSvc().CheckSession();
                     if (!isResultOK(sessionResult))
                     {
                         if (!postSessionResult1(sessionResult, User.Id))
                         {
                             return;
                         }
                     }

                     manualResult = CommService.getSvc().GetManual(manual.FamilyId.ToString(), "edit");
                 }, true);
                dialog.ShowDialog();
                // When the session check failed with an exception and a cache exists, the cached
                // steps are returned without asking postSessionResult2. Otherwise
                // postSessionResult2 decides between an error (null) and the cached steps, which
                // may themselves be null.
                if (!isResultOK(sessionResult))
                {
                    if (sessionResult != null && sessionResult.ex != null && manual.Steps != null)
                    {
                        return manual.Steps;
                    }
                    if (postSessionResult2(sessionResult, "E026"))
                    {
                        err = true;
                        return null;
                    }

                    return manual.Steps;
                }
                else if (isResultOK(manualResult))
                {
                    // First load: getSteps yields the manual header first (cast to IxranexManual)
                    // and then the steps, so the first element is copied into the existing manual
                    // object and only the rest are added as steps.
                    if (manual.Steps == null)
                    {
                        var response = manualResult.response;
                        manual.StopDirtyTraking();
                        manual.Steps = new StepCollection();
                        manual.Steps.StopDirtyTraking();
                        bool first = true;
                        foreach (IxranexStep step1 in IxranexStep.getSteps(response, manual, false, ImagePriority.Low, ImagePriority.Medium, ImagePriority.Medium))
                        {
                            if (first)
                            {
                                // The current video is captured before Copy so that it can be
                                // passed to handleRemovedVideo afterwards; this happens whenever
                                // the manual had a video, whether or not the copied data changed
                                // it.
                                IxranexVideo removedVideo = manual.Video;
                                IxranexManual manual1 = step1 as IxranexManual;
                                // The room count is decremented under the old RoomId before Copy
                                // and incremented under the new one after it. This moves the
                                // manual between room totals; for example, room 3 goes from 4 to 3
                                // and room 5 from 1 to 2.
                                bool roomIdChanged = manual.RoomId != manual1.RoomId;
                                if (roomIdChanged)
                                {
                                    setRoomCount(manual, -1);
                                }
                                if (needToUpgrade)
                                {
                                    manual.Upgrade(manual1);
                                }
                                manual.Copy(manual1);
                                if (roomIdChanged)
                                {
                                    setRoomCount(manual, 1);
                                }
                                if (roomIdChanged)
                                {
                                    RoomChange(manual.RoomId);
                                }
                                if (removedVideo != null)
                                {
                                    handleRemovedVideo(removedVideo);
                                }
                                // The thumbnail is always queued at Heigh priority and the
                                // original at Background. The Url image is queued at Heigh only
                                // when the caller asked for a download.
                                IxranexImage.addDownload(ImagePriority.Heigh, ImageKind.Thumbnail, manual.Image);
                                if (download)
                                {
                                    IxranexImage.addDownload(ImagePriority.Heigh, ImageKind.Url, manual.Image);
                                }
                                else
                                {
                                    IxranexImage.addDownload(ImagePriority.Background, ImageKind.Url, manual.Image);
                                }
                                IxranexImage.addDownload(ImagePriority.Background, ImageKind.Url_origin, manual.Image);
                                first = false;
                            }
                            else
                            {
                                step1.setManual(manual);
                                manual.Steps.Add(step1);
                            }
                        }
                        // Tracking is restarted only after every step has been added, so that the
                        // load itself is not recorded as an edit.
                        manual.Steps.StartDirtyTracking();
                        manual.StartDirtyTracking();
                    }
                    else
                    {
                        // The manual already has steps, so the server header is parsed on its own
                        // into manual2 with ImagePriority.None, which queues no image work, just
                        // to compare fields.
                        IxranexManual manual2 = new IxranexManual(IxranexBaseModel.getJObject(manualResult.response), false, ImagePriority.None, ImagePriority.None, ImagePriority.None);
                        manual.StopDirtyTraking();
                        // Is_long_text is always taken from the server and written with tracking
                        // paused, so it never counts as a local change.
                        manual.Is_long_text = manual2.Is_long_text;
                        manual.StartDirtyTracking();
                        // Local content at least as new as the server's is kept. Only RoomId,
                        // Publish_status, Limited_token and Editors_size are compared, and if any
                        // of them differs, the server's status, token and editors size are copied
                        // in without marking the manual dirty.
                        if (manual.Content_lastedit >=manual2.Content_lastedit)
                        {
                            if (needToUpgrade)
                            {
                                this.UpgradeManual(manualResult.response, manual, manual2);
                            }
                            bool shouldConflict1 = false;
                            if (manual.RoomId != manual2.RoomId)
                            {
                                shouldConflict1 = true;
                            }
                            if (manual.Publish_status != manual2.Publish_status)
                            {
                                shouldConflict1 = true;
                            }
                            if (manual.Limited_token != manual2.Limited_token)
                            {
                                shouldConflict1 = true;
                            }
                            if (manual.Editors_size != manual2.Editors_size)
                            {
                                shouldConflict1 = true;
                            }
                            if (shouldConflict1)
                            {
                                manual.StopDirtyTraking();
                                manual.Publish_status = manual2.Publish_status;
                                manual.Limited_token = manual2.Limited_token;
                                manual.Editors_size = manual2.Editors_size;
                                manual.StartDirtyTracking();
                            }
                        }
                        else
                        {
                            // conflict dialog
                            EnumConflictAction ok = EnumConflictAction.NotYetSpecified;
                            // The server is newer. A clean manual silently takes the server data.
                            // A dirty one prompts only when tmp_content_lastedit differs from the
                            // server's timestamp, and either answer then stores that timestamp.
                            // For example, if the user picks local at server time T2, later loads
                            // still at T2 keep local data silently, while a server move to T3
                            // prompts again.
                            if (manual.IsDirty)
                            {
                                if (manual.tmp_content_lastedit != manual2.Content_lastedit)
                                {
                                    var s = string.Format(Properties.Resources.ConflictManual, string.IsNullOrEmpty(manual.Title) ? Properties.Resources.WatermarkNoTitle : manual.Title);

                                    ConflictDialog conflict = new ConflictDialog(this.View, s, false);
                                    conflict.ShowDialog();
                                    this.View.GaSendScreenName();
                                    ok = conflict.ConflictAction;
                                    if (ok == EnumConflictAction.UseLocalData)
                                    {
                                        manual.isUseLocal = true;
                                        manual.tmp_content_lastedit = manual2.Content_lastedit;
                                    }
                                    else
                                    {
                                        manual.isUseLocal = false;
                                        manual.tmp_content_lastedit = manual2.Content_lastedit;
                                    }
                                }
                                else
                                {
                                    ok = EnumConflictAction.UseLocalData;
                                }
                            }
                            else
                            {
                                ok = EnumConflictAction.UseServerData;
                            }

                            // Any dialog result other than UseLocalData or UseServerData falls
                            // through both branches and leaves the manual as it is.
                            if (ok == EnumConflictAction.UseLocalData)
                            {
                                if (needToUpgrade)
                                {
                                    this.UpgradeManual(manualResult.response, manual, manual2);
                                }
                                bool shouldConflict1 = false;
                                if (manual.RoomId != manual2.RoomId)
                                {
                                    shouldConflict1 = true;
                                }
                                if (manual.Publish_status != manual2.Publish_status)
                                {
                                    shouldConflict1 = true;
                                }
                                if (manual.Limited_token != manual2.Limited_token)
                                {
                                    shouldConflict1 = true;
                                }
                                if (manual.Editors_size != manual2.Editors_size)
                                {
                                    shouldConflict1 = true;
                                }
                                if (shouldConflict1)
                                {
                                    manual.StopDirtyTraking();
                                    manual.Publish_status = manual2.Publish_status;
                                    manual.Limited_token = manual2.Limited_token;
                                    manual.Editors_size = manual2.Editors_size;
                                    manual.StartDirtyTracking();
                                }
                            }
                            else if (ok == EnumConflictAction.UseServerData)
                            {
                                // Steps are replaced in place. Old positions are overwritten one
                                // by one, extra server steps are appended, and surplus old steps
                                // are removed afterwards. Every replaced or removed step goes to
                                // handleRemovedVideos.
                                var response = manualResult.response;
                                manual.StopDirtyTraking();
                                manual.Steps.StopDirtyTraking();
                                bool first = true;
                                // SelectedManual is captured once so that every image queued in
                                // this loop uses the same priority: Heigh for the open manual,
                                // Background otherwise.
                                bool isSelectedManual = this.SelectedManual==manual;
                                int lastCount = manual.Steps.Count;
                                int pos = 0;
                                foreach (IxranexStep step2 in IxranexStep.getSteps(response, manual, false, ImagePriority.Low, ImagePriority.Medium, ImagePriority.Medium))
                                {
                                    if (first)
                                    {
                                        IxranexVideo removedVideo = manual.Video;
                                        IxranexManual manual3 = step2 as IxranexManual;
                                        bool roomIdChanged = manual.RoomId != manual3.RoomId;
                                        if (roomIdChanged)
                                        { 
                                            setRoomCount(manual, -1);
                                        }
                                        if (needToUpgrade)
                                        {
                                            manual.Upgrade(manual3);
                                        }
                                        manual.Copy(manual3);
                                        if (roomIdChanged)
                                        {
                                            setRoomCount(manual, 1);
                                        }
                                        if (roomIdChanged)
                                        {
                                            RoomChange(manual.RoomId);
                                        }
                                        if (removedVideo != null)
                                        {
                                            handleRemovedVideo(removedVideo);
                                        }
                                        IxranexImage.addDownload(ImagePriority.Heigh, ImageKind.Thumbnail, manual.Image);
                                        if (isSelectedManual)
                                        {
                                            IxranexImage.addDownload(ImagePriority.Heigh, ImageKind.Url, manual.Image);
                                        }
                                        else
                                        {
                                            IxranexImage.addDownload(ImagePriority.Background, ImageKind.Url, manual.Image);
                                        }
                                        IxranexImage.addDownload(ImagePriority.Background, ImageKind.Url_origin, manual.Image);
                                        first = false;
                                    }
                                    else
                                    {
                                        step2.setManual(manual);
                                        if (isSelectedManual)
                                        {
                                            IxranexImage.addDownload(ImagePriority.Heigh, ImageKind.Url, step2.Image);
                                        }
                                        else
                                        {
                                            IxranexImage.addDownload(ImagePriority.Background, ImageKind.Url, step2.Image);
                                        }
                                        // pos advances only on replacement, so after the loop it
                                        // equals min(lastCount, number of server steps).
                                        if (pos < lastCount)
                                        {
                                            IxranexStep removedStep = manual.Steps[pos];
                                            manual.Steps[pos++] = step2;
                                            handleRemovedVideos(removedStep);
                                        }
                                        else
                                        {
                                            manual.Steps.Add(step2);
                                        }
                                    }
                                }
                                // Surplus old steps all sit at index SkipCount, because each
                                // RemoveAt shifts the next one down. For example, with 5 local and
                                // 3 server steps, pos and SkipCount are 3 and index 3 is removed
                                // twice; with 2 local and 4 server steps, pos reaches 2 and
                                // nothing is removed.
                                int SkipCount = pos;
                                while (pos < lastCount)
                                {
                                    IxranexStep removedStep = manual.Steps[SkipCount];
                                    manual.Steps.RemoveAt(SkipCount);
                                    handleRemovedVideos(removedStep);
                                    pos++;
                                }
                                // The order flag is cleared before tracking restarts, so the
                                // in-place replacements above are not later sent as an index
                                // update by synOneManual.
                                manual.Steps.ClearDirty();
                                manual.Steps.StartDirtyTracking();
                                manual.StartDirtyTracking();
                                // Pending deletions for this manual are matched by reference or by
                                // a nonzero delManualId equal to FamilyId. They are dropped so
                                // synOneManual won't send them, and they are collected first
                                // because removing during enumeration would alter StepDeleted
                                // mid-loop.
                                StepCollection removedSteps = new StepCollection();
                                foreach (IxranexStep s in StepDeleted)
                                {
                                    if (s.Manual == manual || (s.delManualId != 0 && s.delManualId == manual.FamilyId))
                                    {
                                        removedSteps.Add(s);
                                    }
                                }
                                foreach (IxranexStep s in removedSteps)
                                {
                                    this.StepDeleted.Remove(s);
                                }
                                // AllCached is reset so CheckCached recomputes it for the new
                                // steps; ClearDirty comes last so nothing done above is left
                                // pending.
                                manual.AllCached = false;
                                manual.CheckCached();
                                manual.ClearDirty();
                            }
                        }
                    }
                }
                else
                {
                    // A 404 without an exception means the manual is gone on the server. It is
                    // removed from both the full list and the shown list, its videos are released,
                    // and null is returned.
                    if (manualResult != null && manualResult.ex == null && manualResult.statusCode==System.Net.HttpStatusCode.NotFound)
                    {
                        string message = string.Format(Properties.Resources.MessageManualDeleted, string.IsNullOrEmpty(manual.Title) ? Properties.Resources.WatermarkNoTitle : manual.Title);
                        QuadaNor.Dialog.MessageDialog dialog2 = new QuadaNor.Dialog.MessageDialog(View, message, "W009");
                        dialog2.ShowDialog();
                        this._manuals.Remove(manual);
                        this.Manuals.Remove(manual);
                        this.handleRemovedVideos(manual);
                        return null;
                    }
                    else if (manual.Steps == null)
                    {
                        string message;
                        if (manualResult == null)
                        {
                            message = Properties.Resources.MessageNoNetwork;
                        }
                        else if (manualResult.isNetErr())
                        {
                            message = Properties.Resources.MessageNetworkErr1 + "\n\n" + CommServiceResult.getExceptionMessage(manualResult.ex);
                        }
                        else
                        {
                            message = Properties.Resources.MessageServerError1 + "\n\n" + string.Format(Properties.Resources.ManualDownloadError, manualResult.response);
                        }
                        QuadaNor.Dialog.MessageDialog dialog2 = new QuadaNor.Dialog.MessageDialog(View, message, "E013");
                        dialog2.ShowDialog();
                        return null;
                    }
                }
            }
            else if (manual.Steps != null)
            {
                // Offline with a cache: only local-only items are raised to the current
                // DtaVersion.
                if (needToUpgrade)
                {
                    UpgradeDtaVersion(manual);
                }
            }
            else
            {
                QuadaNor.Dialog.MessageDialog dialog2 = new QuadaNor.Dialog.MessageDialog(View, Properties.Resources.MessageNoNetwork, "E014");
                dialog2.ShowDialog();
                return null;
            }
            return manual.Steps;
        }

        /// <summary>
        /// Parses the server response with manual1 as owner, skipping the header element, and
        /// upgrades the manual from manual1. Each local step with a positive Id is upgraded from
        /// the server step with the same Id when one exists; otherwise its DtaVersion, and that of
        /// a negative-Id image, moves from DtaVersion_1_0 to Const.DtaVersion. For local steps
        /// without a positive Id, the step itself is raised only when its Id is exactly 0.
        /// </summary>
        private void UpgradeManual(String response, IxranexManual manual, IxranexManual manual1)
        {
            bool first = true;
            StepCollection steps = new StepCollection();
            foreach (IxranexStep step0 in IxranexStep.getSteps(response, manual1, false, ImagePriority.Medium, ImagePriority.Medium, ImagePriority.Medium))
            {
                if(first)
                {
                    first = false;
                }
                else
                {
                    steps.Add(step0);
                }
            }
            manual.Upgrade(manual1);
            if (manual.Steps != null)
            {
                foreach (IxranexStep step1 in manual.Steps)
                {
                    if (step1.Id > 0)
                    {
                        IxranexStep step2 = steps.Search(step1.Id);
                        if (step2 != null)
                        {
                            step1.Upgrade(step2);
                        }
                        else
                        {
                            if (step1.DtaVersion == Const.DtaVersion_1_0)
                            {
                                step1.DtaVersion = Const.DtaVersion;
                            }
                            if (step1.Image != null && step1.Image.Id < 0 && step1.Image.DtaVersion == Const.DtaVersion_1_0)
                            {
                                step1.Image.DtaVersion = Const.DtaVersion;
                            }
                        }
                    }
                    else
                    {
                        if (step1.Id == 0 && step1.DtaVersion == Const.DtaVersion_1_0)
                        {
                            step1.DtaVersion = Const.DtaVersion;
                        }
                        if (step1.Image != null && step1.Image.Id < 0 && step1.Image.DtaVersion == Const.DtaVersion_1_0)
                        {
                            step1.Image.DtaVersion = Const.DtaVersion;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Moves items still at DtaVersion_1_0 to Const.DtaVersion. This applies to the manual and
        /// each step only when their Id is 0, and to their images only when the image Id is
        /// negative. Items already upgraded are left alone, so repeated calls change nothing
        /// further.
        /// </summary>
        private void UpgradeDtaVersion(IxranexManual manual)
        {
            if (manual.Id == 0 && manual.DtaVersion == Const.DtaVersion_1_0)
            {
                manual.DtaVersion = Const.DtaVersion;
            }
            if (manual.Image != null && manual.Image.Id < 0 && manual.Image.DtaVersion == Const.DtaVersion_1_0)
            {
                manual.Image.DtaVersion = Const.DtaVersion;
            }
            if (manual.Steps != null)
            {
                foreach (IxranexStep step in manual.Steps)
                {
                    if (step.Id == 0 && step.DtaVersion == Const.DtaVersion_1_0)
                    {
                        step.DtaVersion = Const.DtaVersion;
                    }
                    if (step.Image != null && step.Image.Id < 0 && step.Image.DtaVersion == Const.DtaVersion_1_0)
                    {
                        step.Image.DtaVersion = Const.DtaVersion;
                    }
                }
            }
        }

        /// <summary>
        /// Same rule as the manual overload, applied to a single step and its image.
        /// </summary>
        private void UpgradeDtaVersion(IxranexStep step)
        {
            if (step.Id == 0 && step.DtaVersion == Const.DtaVersion_1_0)
            {
                step.DtaVersion = Const.DtaVersion;
            }
            if (step.Image != null && step.Image.Id < 0 && step.Image.DtaVersion == Const.DtaVersion_1_0)
            {
                step.Image.DtaVersion = Const.DtaVersion;
            }
        }

        /// <summary>
        /// Swaps in the Url and Url_origin images of the manual and of every step. Null images, the
        /// shared no-image placeholder and resource-sourced images are skipped. manual.Steps is
        /// enumerated unchecked, and the only caller shown invokes this only when Steps is
        /// non-null.
        /// </summary>
        private void ManualImageSwapin(IxranexManual manual)
        {
            if (manual.Image != null && manual.Image != IxranexImage.getNoImage() && manual.Image.sourceType != IxranexImageSource.Resource)
            {
                manual.Image.swapin(ImageKind.Url);
                manual.Image.swapin(ImageKind.Url_origin);
            }
            foreach (IxranexStep step in manual.Steps)
            {
                if (step.Image != null && step.Image != IxranexImage.getNoImage() && step.Image.sourceType != IxranexImageSource.Resource)
                {
                    step.Image.swapin(ImageKind.Url);
                    step.Image.swapin(ImageKind.Url_origin);
                }
            }
        }

        /// <summary>
        /// Returns true and fills list with every manual whose loaded step count exceeds Max_Steps.
        /// For example, 51 steps against a limit of 50 is listed, but 50 is not. A first pass
        /// counts so the array is sized exactly; when nothing exceeds the limit, list is left as
        /// the caller passed it. Manuals whose steps aren't loaded are never counted.
        /// </summary>
        public bool tooManySteps(ref IxranexManual[] list)
        {
            bool result = false;
            int count = 0;
            int pos = 0;
            if (_manuals != null)
            {
                foreach (IxranexManual m in _manuals)
                {
                    if (m.Steps != null && m.Steps.Count > m.Max_Steps)
                    {
                        count++;
                    }
                }
                if (count > 0)
                {
                    result = true;
                    list = new IxranexManual[count];
                    foreach (IxranexManual m in _manuals)
                    {
                        if (m.Steps != null && m.Steps.Count > m.Max_Steps)
                        {
                            list[pos] = m;
                            pos++;
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Pushes one manual's local changes in a fixed order: step creates and updates, then
        /// deletions, then step order, then the manual itself, and optionally a re-fetch. Because
        /// order runs after creates, steps created here already carry their server Id when
        /// UpdateStepIndex sends them. Each progress report is ++updateCount * 100 / updateNum; for
        /// example, updateCount 3 with updateNum 8 reports 4 * 100 / 8 = 50.
        /// </summary>
        private void synOneManual(BackgroundWorker worker, ref int updateCount, int updateNum, IxranexManual manual, bool afterDownload=true)
        {
            CommServiceResult result = null;
            if (manual.Steps != null)
            {
                foreach (IxranexStep m in manual.Steps)
                {
                    // Steps with no positive Id exist only locally and are created. On success the
                    // server's "id" field becomes the step's Id; on failure the step stays dirty
                    // and unnumbered for a later sync.
                    if (m.Id <= 0)
                    {
                        result = CommService.getSvc().CreateStep(m, manual.Id);
                        if (isResultOK(result))
                        {
                            JObject resultObj = IxranexBaseModel.getJObject(result.response);
                            m.Id = (int)resultObj["id"];
                            m.ClearDirty();
                        }
                        if (worker != null)
                        {
                            worker.ReportProgress(++updateCount * 100 / updateNum);
                        }
                    }
                    else if (m.IsDirty)
                    {
                        result = CommService.getSvc().UpdateStep(m);
                        if (isResultOK(result))
                        {
                            m.ClearDirty();
                        }
                        if (worker != null)
                        {
                            worker.ReportProgress(++updateCount * 100 / updateNum);
                        }
                    }
                }
                StepCollection removedSteps = new StepCollection();
                // Only deletions with a positive Id are sent to the server, but every matching
                // entry leaves StepDeleted whatever DeleteStep returned. updateCount also rises
                // once per removed entry without a progress report.
                foreach (IxranexStep s in StepDeleted)
                {
                    if (s.Manual == manual || (s.delManualId != 0 && s.delManualId == manual.FamilyId))
                    {
                        if (s.Id > 0)
                        {
                            result = CommService.getSvc().DeleteStep(s);
                            isResultOK(result);
                            if (worker != null)
                            {
                                worker.ReportProgress(++updateCount * 100 / updateNum);
                            }
                        }
                        removedSteps.Add(s);
                    }
                }
                foreach (IxranexStep s in removedSteps)
                {
                    this.StepDeleted.Remove(s);
                    updateCount++;
                }
                // A dirty collection sends every step's current position, with i running from 0,
                // and then clears the order flag whether or not each call succeeded.
                if (manual.Steps.IsDirty)
                {
                    for (int i = 0; i < manual.Steps.Count; i++)
                    {
                        result = CommService.getSvc().UpdateStepIndex(manual.Steps[i], manual.Id, i);
                        isResultOK(result);
                    }
                    manual.Steps.ClearDirty();
                    if (worker != null)
                    {
                        worker.ReportProgress(++updateCount * 100 / updateNum);
                    }
                }
            }
            // The manual is sent even when its steps are null, and its result is only passed to
            // isResultOK.
            result = CommService.getSvc().UpdateManual(manual);
            isResultOK(result);
            if (worker != null)
            {
                worker.ReportProgress(++updateCount * 100 / updateNum);
            }
            if (afterDownload)
            {
                synOneManualDownload(worker, ref updateCount, updateNum, manual);
            }
        }

        /// <summary>
        /// Re-fetches the manual and, on success, rebuilds its steps from scratch; on failure
        /// nothing changes. The old video and every old step are captured before Steps.Clear and
        /// are released through handleRemovedVideo(s) only after the new data is in place.
        /// manual.Steps is read before the result check and must already be set.
        /// </summary>
        public void synOneManualDownload(BackgroundWorker worker, ref int updateCount, int updateNum, IxranexManual manual)
        {
            CommServiceResult result = null;
            CommService svc = CommService.getSvc();
            int manualFamilyId = manual.FamilyId;
            result = svc.GetManual(manualFamilyId.ToString(), "edit");
            if (isResultOK(result))
            {
                IxranexVideo removedVideo = manual.Video;
                IxranexStep[] removedStep0 = new IxranexStep[manual.Steps.Count];
                manual.Steps.CopyTo(removedStep0, 0);
                var response = result.response;
                manual.StopDirtyTraking();
                manual.Steps.StopDirtyTraking();
                manual.Steps.Clear();
                bool first = true;
                bool isSelectedManual = this.SelectedManual == manual;
                foreach (IxranexStep step2 in IxranexStep.getSteps(response, manual, false, ImagePriority.Low, ImagePriority.Medium, ImagePriority.Medium))
                {
                    if (first)
                    {
                        IxranexManual manual2 = step2 as IxranexManual;
                        bool roomIdChanged = manual.RoomId != manual2.RoomId;
                        if (roomIdChanged)
                        {
                            setRoomCount(manual, -1);
                        }
                        manual.Copy(manual2);
                        if (roomIdChanged)
                        {
                            setRoomCount(manual, 1);
                        }
                        // When the room changes, the open manual switches the room view.
                        // Otherwise, if a specific room (nonzero Id) is shown that no longer
                        // matches, the manual is dropped from the shown Manuals list but stays in
                        // _manuals.
                        if (roomIdChanged)
                        {
                            if (this.SelectedManual == manual)
                            {
                                RoomChange(manual.RoomId);
                            }
                            else if (SelectedRoom != null && SelectedRoom.Id != 0 && SelectedRoom.Id != manual.RoomId)
                            {
                                Manuals.Remove(manual);
                            }
                        }
                        IxranexImage.addDownload(ImagePriority.Heigh, ImageKind.Thumbnail, manual.Image);
                        if (isSelectedManual)
                        {
                            IxranexImage.addDownload(ImagePriority.Heigh, ImageKind.Url, manual.Image);
                        }
                        else
                        {
                            IxranexImage.addDownload(ImagePriority.Background, ImageKind.Url, manual.Image);
                        }
                        IxranexImage.addDownload(ImagePriority.Background, ImageKind.Url_origin, manual.Image);
                        first = false;
                    }
                    else
                    {
                        step2.setManual(manual);
                        if (isSelectedManual)
                        {
                            IxranexImage.addDownload(ImagePriority.Heigh, ImageKind.Url, step2.Image);
                        }
                        else
                        {
                            IxranexImage.addDownload(ImagePriority.Background, ImageKind.Url, step2.Image);
                        }
                        manual.Steps.Add(step2);
                    }
                }
                manual.Steps.ClearDirty();
                manual.Steps.StartDirtyTracking();
                manual.StartDirtyTracking();
                // As in getStepsWithDialog, pending deletions for this manual are discarded
                // because the server copy now defines its steps. Each discarded entry still
                // advances updateCount.
                StepCollection removedSteps = new StepCollection();
                foreach (IxranexStep s in StepDeleted)
                {
                    if (s.Manual == manual || (s.delManualId != 0 && s.delManualId == manual.FamilyId))
                    {
                        removedSteps.Add(s);
                    }
                }
                foreach (IxranexStep s in removedSteps)
                {
                    this.StepDeleted.Remove(s);
                    updateCount++;
                }
                manual.AllCached = false;
                manual.CheckCached();
                manual.ClearDirty();
                if (removedVideo != null)
                {
                    handleRemovedVideo(removedVideo);
                }
                foreach (IxranexStep s in removedStep0)
                {
                    handleRemovedVideos(s);
                }
            }
        }

        /// <summary>
        /// Returns true when the server's rooms differ in structure: a different count, a local
        /// room Id missing from the new list, or a changed S0to2. Rooms whose Updated_at changed
        /// are copied in place with their local Count restored. The loop stops at the first
        /// structural difference, so later rooms are not refreshed in that call.
        /// </summary>
        public bool checkRooms(RoomCollection ixranexRooms)
        {
            bool result = false;
            if (_rooms.Length == ixranexRooms.Count)
            {
                foreach (IxranexRoom r in _rooms)
                {
                    IxranexRoom r1 = ixranexRooms.Search(r.Id);
                    if (r1 == null)
                    {
                        result = true;
                        break;
                    }
                    if (r.S0to2 != r1.S0to2)
                    {
                        result = true;
                        break;
                    }
                    if (r.Updated_at != r1.Updated_at)
                    {
                        r.StartDirtyTracking();
                        int count = r.Count;
                        r.Copy(r1);
                        r.Count = count;
                        r.StartDirtyTracking();
                    }
                }
            }
            else
            {
                result = true;
            }
            // Whatever the result, every manual whose RoomId is not in the new list gets RoomId
            // -2, written with tracking paused.
            foreach (IxranexManual m in _manuals)
            {
                if (ixranexRooms.Search(m.RoomId) == null)
                {
                    m.StopDirtyTraking();
                    m.RoomId = -2;
                    m.StartDirtyTracking();
                }
            }
            return result;
        }

        /// <summary>
        /// Replaces the room array, rebuilds Rooms and recounts. It then reselects the room with
        /// the same Id from the new collection, or else Rooms[0], so the rebuilt list is expected
        /// to have at least one room and SelectedRoom to be set on entry. The previous
        /// SelectedManual is captured first and restored only if it is still in the filtered
        /// Manuals list after RoomChanged.
        /// </summary>
        public void updateRooms(RoomCollection ixranexRooms)
        {
            IxranexRoom currentRoom = this.SelectedRoom;
            IxranexRoom sameRoom = ixranexRooms.Search(currentRoom.Id);
            IxranexManual selectedManual = this.SelectedManual;
            this._rooms = ixranexRooms.ToArray();
            this.Rooms.Clear();
            setRooms();
            this.setRoomCount();
            if (sameRoom != null)
            {
                this.SelectedRoom = sameRoom;
            }
            else
            {
                this.SelectedRoom = this.Rooms[0];
            }
            this.RoomChanged(this.SelectedRoom);
            if (Manuals.Contains(selectedManual))
            {
                this.SelectedManual = selectedManual;
            }
        }

        /// <summary>
        /// Counts pending work: queued clip, step and manual deletions, dirty clips, dirty manuals,
        /// dirty step order and dirty steps. Only whether the total is zero matters; for example,
        /// one dirty step alone returns true.
        /// </summary>
        public bool needToRefresh()
        {
            int dirtyCount = 0;
            dirtyCount += ClipDeleted.Count;
            dirtyCount += StepDeleted.Count;
            dirtyCount += ManualDeleted.Count;
            foreach(IxranexClip c in Clipboards)
            {
                if(c.IsDirty)
                {
                    dirtyCount++;
                }
            }
            if (_manuals != null)
            {
                foreach (IxranexManual m in _manuals)
                {
                    if (m.IsDirty)
                    {
                        dirtyCount++;
                    }
                    if (m.Steps != null)
                    {
                        if (m.Steps.IsDirty)
                        {
                            dirtyCount++;
                        }
                        foreach (IxranexStep s in m.Steps)
                        {
                            if (s.IsDirty)
                            {
                                dirtyCount++;
                            }
                        }
                    }
                }
            }
            if (dirtyCount == 0)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Clears the user, group, pending deletions, clipboard, manuals, rooms and the image
        /// cache. removeAllVideos runs first, before any list that could refer to videos is
        /// cleared.
        /// </summary>
        public void resetData()
        {
            removeAllVideos();
            User = null;
            Group = null;
            ClipDeleted.Clear();
            StepDeleted.Clear();
            ManualDeleted.Clear();
            Clipboards.Clear();
            SelectedClip = null;
            Clipboards.ClearDirty();
            _manuals.Clear();
            _manuals.ClearDirty();
            Manuals.Clear();
            SelectedManual = null;
            Rooms.Clear();
            SelectedManual = null;
            IxranexCacheMgr.reset();
        }

        /// <summary>
        /// Adds sync entries under parentItem for a step's local-only media, meaning those with a
        /// negative Id. An image with Id -3 becomes CreatedAndDeletedInLocal and any other negative
        /// image Id becomes CreatedInLocal. A local Base_video is nested under its video's entry
        /// rather than under parentItem. Each entry's ParentModel is the object that owns the
        /// media. local.Image is read without a null check, so the step is expected to have one.
        /// </summary>
        private void ListupStep(SyncItem parentItem, IxranexStep local)
        {
            SyncItems children = parentItem.Children;
            if(local.Image.Id<0)
            {
                SyncItem it = new SyncItem(parentItem, local.Image.Id == -3 ? SyncOpType.CreatedAndDeletedInLocal : SyncOpType.CreatedInLocal, local.Image);
                it.ParentModel = local;
                children.Add(it);
            }
            if (local.Video!=null && local.Video.Id < 0)
            {
                SyncItem it = new SyncItem(parentItem, SyncOpType.CreatedInLocal, local.Video);
                it.ParentModel = local;
                children.Add(it);
                if (local.Video.Base_video!=null && local.Video.Base_video.Id < 0)
                {
                    SyncItem it2 = new SyncItem(it, SyncOpType.CreatedInLocal, local.Video.Base_video);
                    it2.ParentModel = local.Video;
                    it.Children.Add(it2);
                }
            }
            if (local.Audio != null && local.Audio.Id < 0)
            {
                SyncItem it = new SyncItem(parentItem, SyncOpType.CreatedInLocal, local.Audio);
                it.ParentModel = local;
                children.Add(it);
            }
        }
    }
}
