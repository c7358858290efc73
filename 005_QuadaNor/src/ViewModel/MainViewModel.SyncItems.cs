/*
 * Builds and then runs a tree of sync operations that brings the local manuals and clips in line
 * with the lists fetched from the server. The listing methods match each local item to its server
 * copy (manuals by FamilyId, clips by Id), compare dirty flags and edit timestamps, and add a
 * SyncItem tagged with a SyncOpType under a parent item, with nested children for a manual's own
 * content, its steps and its deletions. The execute methods walk that tree child-first, call the
 * server, and set each node's Status and ErrorType; the counting methods total those statuses to
 * give a progress percentage. Conflicts are settled through a dialog on the UI thread, and the
 * user may have the choice stored on the background worker so that it is reused for the rest of
 * the run.
 */
using ImageEditLib;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;
using QuadaNor.Dialog;
using QuadaNor.Model;
using QuadaNor.Properties;
using QuadaNorLib;

namespace QuadaNor.ViewModel
{
    public partial class MainViewModel
    {

        /// <summary>
        /// Sorts one local clip into at most one SyncItem under parentItem. An Id of zero or less
        /// means it was never uploaded; no server copy means it was removed there; a dirty clip is
        /// pushed unless both sides changed and the server edit is newer; a clean clip is pulled
        /// only when the server Org_lastedit differs. Example: dirty local with Org_lastedit 100
        /// and lastedit 110, server with Org_lastedit 120 and lastedit 130, gives UpdatedInBoth.
        /// </summary>
        private void ListupClip(SyncItem parentItem, IxranexClip local, IxranexClip server)
        {
            SyncItems children = parentItem.Children;
            if (local.Id <= 0)
            {
                SyncItem item = new SyncItem(parentItem, SyncOpType.CreatedInLocal, local, server);
                // The new item and the clip go to ListupStep before the item is added, so it
                // reaches the tree with its children already listed.
                ListupStep(item, local);
                children.Add(item);
                return;
            }
            // Reached only with a positive Id, meaning the clip had been uploaded but is absent
            // from the server list.
            if (server == null)
            {
                SyncItem item = new SyncItem(parentItem, SyncOpType.DeletedInServer, local, server);
                children.Add(item);
                return;
            }
            if (local.IsDirty)
            {
                // Equal Org_lastedit values mean the server copy has not moved since the local one
                // was taken, so only the local side changed.
                if (local.Org_lastedit == server.Org_lastedit)
                {
                    SyncItem item = new SyncItem(parentItem, SyncOpType.UpdatedInLocal, local, server);
                    ListupStep(item, local);
                    children.Add(item);
                }
                else if (local.lastedit < server.lastedit)
                {
                    // Both sides changed and the server edit is later, so the choice is deferred
                    // to getConflictAction when the item executes.
                    SyncItem item = new SyncItem(parentItem, SyncOpType.UpdatedInBoth, local, server);
                    ListupStep(item, local);
                    children.Add(item);
                }
                else
                {
                    // Both sides changed but the local edit is as new or newer, so the local data
                    // is pushed without asking.
                    SyncItem item = new SyncItem(parentItem, SyncOpType.UpdatedInLocal, local, server);
                    ListupStep(item, local);
                    children.Add(item);
                }
            }
            else
            {
                // A clean clip whose server copy is unchanged produces no item at all.
                if (local.Org_lastedit != server.Org_lastedit)
                {
                    SyncItem item = new SyncItem(parentItem, SyncOpType.UpdatedInServer, local, server);
                    children.Add(item);
                }
            }
        }

        /// <summary>
        /// Lists a manual's own content and its steps as children of parentItem. Without isListAll
        /// only items whose dirty flags are set are listed; with it every step is listed, which
        /// ListupManual uses when a newer local manual must overwrite a server copy that also
        /// changed. Items with a positive Id are updates, others are creations.
        /// </summary>
        private void ListupCoverAndSteps(SyncItem parentItem, IxranexManual local, bool isListAll = false)
        {
            SyncItems children = parentItem.Children;
            if (isListAll || local.IsDirty2)
            {
                SyncOpType opType = local.Id > 0 ? SyncOpType.UpdatedInLocal : SyncOpType.CreatedInLocal;
                // The manual itself is added again as a child item, here with the extra true
                // argument, and gets its own ListupStep children.
                SyncItem item = new SyncItem(parentItem, opType, local, null, true);
                ListupStep(item, local);
                children.Add(item);
            }

            // When Steps is null neither steps nor deleted steps are listed for this manual.
            if (local.Steps != null)
            {
                foreach (IxranexStep step in local.Steps)
                {
                    if (isListAll || step.IsDirty)
                    {
                        SyncOpType opType = step.Id > 0 ? SyncOpType.UpdatedInLocal : SyncOpType.CreatedInLocal;
                        SyncItem item = new SyncItem(parentItem, opType, step, null);
                        ListupStep(item, step);
                        children.Add(item);
                    }
                }
                // StepDeleted is shared by all manuals, so only entries whose delManualId equals
                // this manual's FamilyId are taken, and only ones with a positive Id, since a step
                // never uploaded has nothing to delete on the server. Deletions are listed
                // whatever isListAll is.
                foreach (IxranexStep step in StepDeleted)
                {
                    if (step.Id > 0 && step.delManualId == local.FamilyId)
                    {
                        SyncItem item = new SyncItem(parentItem, SyncOpType.DeletedInLocal, step, null);
                        children.Add(item);
                    }
                }
            }
        }

        /// <summary>
        /// Same classification as ListupClip, applied to a manual: new means Id equal to zero, the
        /// timestamps are the content ones, and children come from ListupCoverAndSteps. A clean
        /// manual is also pulled when room, publish status, limited token or editor count differ
        /// from the server.
        /// </summary>
        private void ListupManual(SyncItem parentItem, IxranexManual local, IxranexManual server)
        {
            SyncItems children = parentItem.Children;
            if (local.Id == 0)
            {
                SyncItem item = new SyncItem(parentItem, SyncOpType.CreatedInLocal, local, server);
                // A new manual lists its content and steps by their dirty flags, since isListAll
                // stays false.
                ListupCoverAndSteps(item, local);
                children.Add(item);
                return;
            }
            if (server == null)
            {
                SyncItem item = new SyncItem(parentItem, SyncOpType.DeletedInServer, local, server);
                children.Add(item);
                return;
            }
            if (local.IsDirty)
            {
                if (local.Org_content_lastedit == server.Org_content_lastedit)
                {
                    SyncItem item = new SyncItem(parentItem, SyncOpType.UpdatedInLocal, local, server);
                    // Server content untouched since the local copy was taken, so only the dirty
                    // parts are pushed.
                    ListupCoverAndSteps(item, local);
                    children.Add(item);
                }
                else if (local.Content_lastedit < server.Content_lastedit)
                {
                    SyncItem item = new SyncItem(parentItem, SyncOpType.UpdatedInBoth, local, server);
                    // Server content edited later than the local edit; the dirty parts are listed
                    // but only sent if the user picks local data.
                    ListupCoverAndSteps(item, local);
                    children.Add(item);
                }
                else
                {
                    SyncItem item = new SyncItem(parentItem, SyncOpType.UpdatedInLocal, local, server);
                    // Local edit newer than a changed server copy, so every step is listed with
                    // isListAll and the whole local content replaces the server's.
                    ListupCoverAndSteps(item, local, true);

                    children.Add(item);
                }
            }
            else
            {
                // Any one of these five differences is enough; for example a manual whose only
                // change is Publish_status on the server still becomes UpdatedInServer.
                if (local.Org_content_lastedit != server.Org_content_lastedit ||
                    local.RoomId != server.RoomId ||
                    local.Publish_status != server.Publish_status ||
                    local.Limited_token != server.Limited_token ||
                    local.Editors_size != server.Editors_size)
                {
                    SyncItem item = new SyncItem(parentItem, SyncOpType.UpdatedInServer, local, server);
                    children.Add(item);
                }
            }
        }

        /// <summary>
        /// Fills parentItem with one pass over local manuals, one over server manuals missing
        /// locally, and one over locally deleted manuals, then does the same for clips under a
        /// single Clipboard group item. The server lists tmManuals and tmClips are only searched,
        /// not changed here.
        /// </summary>
        private void ListupSyncItems(SyncItem parentItem, QuadaNor.Model.ManualCollection tmManuals, QuadaNor.Model.ClipCollection tmClips)
        {
            SyncItems children = parentItem.Children;
            foreach (IxranexManual local in _manuals)
            {
                // A manual with Id 0 was never sent, so no server lookup is made and ListupManual
                // lists it as created.
                IxranexManual server = (local.Id == 0 ? null : tmManuals.Search(local.FamilyId));
                ListupManual(parentItem, local, server);
            }
            // Server manuals that are in ManualDeleted are skipped here and left to the deletion
            // pass below.
            foreach (IxranexManual server in tmManuals)
            {
                IxranexManual local = _manuals.Search(server.FamilyId);
                IxranexManual del = ManualDeleted.Search(server.FamilyId);
                if (local == null && del == null) // ローカルにも削除候補にもない＝サーバーに追加された
                {
                    children.Add(
                        new SyncItem(parentItem, SyncOpType.AddedInServer, local, server)
                        );
                }
            }
            // A deleted manual that was never uploaded, or is already gone from the server, yields
            // no item because there is nothing to remove remotely.
            foreach (IxranexManual del in ManualDeleted)
            {
                IxranexManual server = (del.Id == 0 ? null : tmManuals.Search(del.FamilyId));
                if (del.Id != 0 && server != null)// サーバー上にIDがあれば、サーバー上で削除されていなければ＝ローカルで削除された
                {
                    children.Add(
                        new SyncItem(parentItem, SyncOpType.DeletedInLocal, del, server)
                        );
                }
            }

            // The group item is tagged UpdatedInLocal so ExecuteSyncItemClipboard runs its reorder
            // and refresh step when it executes.
            SyncItem pClipItem = new SyncItem(parentItem, SyncOpType.UpdatedInLocal, SyncItemType.Clipboard);
            foreach (IxranexClip local in Clipboards)
            {
                // Clips are matched by Id, unlike manuals which use FamilyId.
                IxranexClip server = (local.Id == 0 ? null : tmClips.Search(local.Id));
                ListupClip(pClipItem, local, server);
            }
            SyncItems clipChildren = pClipItem.Children;
            foreach (IxranexClip server in tmClips)
            {
                IxranexClip local = Clipboards.Search(server.Id);
                IxranexClip del = ClipDeleted.Search(server.Id);
                if (local == null && del == null) // ローカルにも削除候補にもない＝サーバーに追加された
                {
                    clipChildren.Add(
                        new SyncItem(parentItem, SyncOpType.AddedInServer, local, server)
                        );
                }
            }
            foreach (IxranexClip del in ClipDeleted)
            {
                IxranexClip server = (del.Id == 0 ? null : tmClips.Search(del.Id));
                if (del.Id != 0 && server != null)// サーバー上にIDがあれば、サーバー上で削除されていなければ＝ローカルで削除された
                {
                    clipChildren.Add(
                        new SyncItem(parentItem, SyncOpType.DeletedInLocal, del, server)
                        );
                }
            }
            // The group is attached only when it has children, so an unchanged clip list adds
            // nothing to the tree.
            if (clipChildren.Count > 0)
            {
                children.Add(pClipItem);
            }
        }

        /// <summary>
        /// Counts nodes whose Status equals filter across the whole subtree, recursing through
        /// CountSyncItem; a null collection counts as zero.
        /// </summary>
        private int CountSyncItems(SyncItems syncItems, SyncStatus filter)
        {
            if (syncItems == null)
            {
                return 0;
            }

            int count = 0;
            foreach (SyncItem syncItem in syncItems)
            {
                count += CountSyncItem(syncItem, filter);
            }
            return count;
        }

        private int CountSyncItem(SyncItem syncItem, SyncStatus filter)
        {
            if (syncItem == null)
            {
                return 0;
            }

            // A node counts its descendants plus itself; a Ready parent with two Ready children
            // returns 3 for filter Ready.
            return CountSyncItems(syncItem.Children, filter) + (syncItem.Status == filter ? 1 : 0);
        }

        /// <summary>
        /// Counts every node in the subtree regardless of status, with the same mutual recursion as
        /// the filtered version.
        /// </summary>
        private int CountSyncItems(SyncItems syncItems)
        {
            if (syncItems == null)
            {
                return 0;
            }

            int count = 0;
            foreach (SyncItem syncItem in syncItems)
            {
                count += CountSyncItem(syncItem);
            }
            return count;
        }

        private int CountSyncItem(SyncItem syncItem)
        {
            if (syncItem == null)
            {
                return 0;
            }

            // The node itself adds one to its descendants' total.
            return CountSyncItems(syncItem.Children) + 1;
        }

        /// <summary>
        /// Gives the share of nodes in executingSyncItems that are no longer Ready. Example: 8
        /// nodes with 2 still Ready gives (8 - 2) * 100 / 8, which is 600 / 8 = 75 in integer
        /// division.
        /// </summary>
        private int CalcParcentage()
        {
            int total = CountSyncItems(executingSyncItems);
            int progress = CountSyncItems(executingSyncItems, SyncStatus.Ready);

            return (total - progress) * 100 / total;
        }

        #region Execute Sync reigon
        /// <summary>
        /// Returns the remembered worker.Action when one is set; otherwise shows ConflictDialog on
        /// the UI thread and returns the user's choice, storing it on the worker when the user asks
        /// for the same action on later conflicts.
        /// </summary>
        private EnumConflictAction getConflictAction(SyncItem syncItem, MyBackgroundWorker worker)
        {
            EnumConflictAction action = EnumConflictAction.NotYetSpecified;
            if (worker.Action == EnumConflictAction.NotYetSpecified)
            {
                bool doSame = false;
                // Invoke blocks the worker thread until the dialog closes, so action and doSame
                // are assigned before the code below reads them.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    string message = "";
                    // An empty title is replaced by the watermark text; item types other than
                    // manual and clip leave the message empty.
                    switch (syncItem.ItemType)
                    {
                        case SyncItemType.Manual:
                            {
                                IxranexManual manual = syncItem.SyncModel as IxranexManual;
                                message = string.Format(Properties.Resources.ConflictManual,
                                    string.IsNullOrEmpty(manual.Title) ? Properties.Resources.WatermarkNoTitle : manual.Title);
                            }
                            break;
                        case SyncItemType.Clip:
                            {
                                IxranexClip clip = syncItem.SyncModel as IxranexClip;
                                message = string.Format(Properties.Resources.ConflictClip,
                                    string.IsNullOrEmpty(clip.Title) ? Properties.Resources.WatermarkNoTitle : clip.Title);
                            }
                            break;
                    }
                    ConflictDialog dlg = new ConflictDialog(worker.View, message, true);
                    dlg.ShowDialog();
                    View.GaSendScreenName();
                    action = dlg.ConflictAction;
                    doSame = dlg.DoSameAction;
                });
                // Without the do-same choice the worker keeps NotYetSpecified, so the next
                // conflict shows the dialog again.
                if (doSame) worker.Action = action;
            }
            else
            {
                action = worker.Action;
            }
            return action;
        }

        /// <summary>
        /// Runs any children first, reports progress, then uploads the audio only when it was
        /// created locally and still has a negative Id; anything else ends with status None. The
        /// upload is preceded by a server check of the audio count.
        /// </summary>
        private void ExecuteSyncItemAudio(SyncItem syncItem, MyBackgroundWorker worker)
        {
            if (syncItem.Children.Count > 0)
            {
                ExecuteSyncItems(syncItem.Children, worker);
            }
            ProgressReport progressReport = (worker == null ? null : new ProgressReport(syncItem, worker));
            if (worker != null) worker.ReportProgress(0, syncItem);

            IxranexAudio local = syncItem.SyncModel as IxranexAudio;
            if (syncItem.OpType == SyncOpType.CreatedInLocal && local.Id < 0)
            { // 音声　新規作成
                syncItem.Status = SyncStatus.Executing;

                // 音声の登録数をチェック
                syncItem.CommResult = CommService.getSvc().GetAudioCount();
                if (isResultOK(syncItem.CommResult))
                {
                    bool ret = false;
                    JObject json = IxranexBaseModel.getJObject(syncItem.CommResult.response);
                    try
                    {
                        // A missing or non-numeric value throws inside the empty catch and leaves
                        // ret false, so the item fails with AudioCount instead of aborting the
                        // sync. Example: limit 10 and current 10 also gives false, since limit
                        // must exceed current.
                        int limit = (int)json["limit"];
                        int current = (int)json["current"];
                        if (limit > current) ret = true;
                    }
                    catch { }

                    if (ret)
                    {
                        syncItem.CommResult = CommService.getSvc().CreateAudio(local, new ProgressDelegate(progressReport.HandleUploadProgress));
                        if (isResultOK(syncItem.CommResult))
                        {
                            // The server's audio is stored as NewModel and set on the parent
                            // model, so a parent clip, manual or step sent after this child
                            // carries the server-side audio.
                            IxranexAudio audio = new IxranexAudio(IxranexBaseModel.getJObject(syncItem.CommResult.response));

                            if (syncItem.ParentModel is IxranexClip)
                            {
                                syncItem.NewModel = audio; (syncItem.ParentModel as IxranexClip).Audio = audio;
                            }
                            else if (syncItem.ParentModel is IxranexManual)
                            {
                                syncItem.NewModel = audio; (syncItem.ParentModel as IxranexManual).Audio = audio;
                            }
                            else if (syncItem.ParentModel is IxranexStep)
                            {
                                syncItem.NewModel = audio; (syncItem.ParentModel as IxranexStep).Audio = audio;
                            }
                            syncItem.Status = SyncStatus.Success;
                        }
                        else
                        {
                            // Error type is NetError if the result is a network error, otherwise
                            // ServerError if it is a server error, otherwise None; the same rule
                            // is used by each failure branch in this file.
                            syncItem.Status = SyncStatus.Failure;
                            SyncErrorType errType = SyncErrorType.None;
                            if (syncItem.CommResult.isNetErr())
                                errType = SyncErrorType.NetError;
                            else if (syncItem.CommResult.isServerErr())
                                errType = SyncErrorType.ServerError;
                            syncItem.ErrorType = errType;
                        }
                    }
                    else
                    {
                        syncItem.Message = Resources.SyncItemMessageAudioCountErr;
                        syncItem.Status = SyncStatus.Failure;
                        syncItem.ErrorType = SyncErrorType.AudioCount;
                    }
                }
                else
                {
                    syncItem.Status = SyncStatus.Failure;
                    SyncErrorType errType = SyncErrorType.None;
                    if (syncItem.CommResult.isNetErr())
                        errType = SyncErrorType.NetError;
                    else if (syncItem.CommResult.isServerErr())
                        errType = SyncErrorType.ServerError;
                    syncItem.ErrorType = errType;
                }
            }
            else
            {
                // No server call is made for any other operation, or for a created audio whose Id
                // is not negative.
                syncItem.Status = SyncStatus.None;
            }
        }

        /// <summary>
        /// Creates or updates the clip on the server, passing SkipMediaItem flags for each media
        /// child that did not succeed so that media is left out. Status becomes Success only when
        /// every present media child succeeded, Warning when the call worked but some media failed,
        /// and Failure when the call failed.
        /// </summary>
        private void UpdateSyncItemClip(SyncItem syncItem, IxranexClip local)
        {
            SkipMediaItem skipItem = SkipMediaItem.None;

            SyncItem audioItem = null;
            SyncItem videoItem = null;
            SyncItem imageItem = null;
            if (syncItem.Children != null)
            {
                // If two children share a media type, the last one seen is the one checked.
                foreach (SyncItem item in syncItem.Children)
                {
                    switch (item.ItemType)
                    {
                        case SyncItemType.Audio:
                            audioItem = item; break;
                        case SyncItemType.Image:
                            imageItem = item; break;
                        case SyncItemType.Video:
                            videoItem = item; break;
                    }
                }
            }
            // Example: failed audio, successful image and no video gives skipItem equal to Audio
            // alone.
            if (audioItem != null && audioItem.Status != SyncStatus.Success)
            {
                skipItem |= SkipMediaItem.Audio;
            }
            if (videoItem != null && videoItem.Status != SyncStatus.Success)
            {
                skipItem |= SkipMediaItem.Video;
            }
            if (imageItem != null && imageItem.Status != SyncStatus.Success)
            {
                skipItem |= SkipMediaItem.Image;
            }

            if (syncItem.OpType == SyncOpType.CreatedInLocal)
            {
                syncItem.CommResult = CommService.getSvc().CreateClipboard(local, skipItem);
            }
            else
            {
                syncItem.CommResult = CommService.getSvc().UpdateClipboard(local, skipItem);
            }
            if (isResultOK(syncItem.CommResult))
            {
                JObject json = IxranexBaseModel.getJObject(syncItem.CommResult.response);
                if (syncItem.OpType == SyncOpType.CreatedInLocal)
                {
                    // A created clip takes the server-assigned id, which ExecuteSyncItemClipboard
                    // then uses to find it in the refreshed list.
                    local.Id = (int)json["id"];
                }
                // The clip is marked dirty even on success; the clipboard pass clears it after
                // copying the server copy over successful clips.
                local.SetDirty();

                // A clip with no media children at all ends as Success here.
                if (audioItem == null || audioItem.Status == SyncStatus.Success)
                {
                    if (videoItem == null || videoItem.Status == SyncStatus.Success)
                    {
                        if (imageItem == null || imageItem.Status == SyncStatus.Success)
                        {
                            syncItem.Status = SyncStatus.Success;
                        }
                        else
                            syncItem.Status = SyncStatus.Warning;
                    }
                    else
                        syncItem.Status = SyncStatus.Warning;
                }
                else
                    syncItem.Status = SyncStatus.Warning;

            }
            else
            {
                syncItem.Status = SyncStatus.Failure;
                SyncErrorType errType = SyncErrorType.None;
                if (syncItem.CommResult.isNetErr())
                    errType = SyncErrorType.NetError;
                else if (syncItem.CommResult.isServerErr())
                    errType = SyncErrorType.ServerError;
                syncItem.ErrorType = errType;
            }
            // These run whether the request succeeded or failed, so a clip with any failed media
            // child stays dirty for the next sync.
            if (audioItem != null && audioItem.Status != SyncStatus.Success)
            {
                local.SetDirty();
            }
            if (videoItem != null && videoItem.Status != SyncStatus.Success)
            {
                local.SetDirty();
            }
            if (imageItem != null && imageItem.Status != SyncStatus.Success)
            {
                local.SetDirty();
            }
        }

        /// <summary>
        /// Applies one clip operation. Children run first except for UpdatedInBoth, whose media
        /// uploads wait until the user picks local data. The server copy comes from NewModel and
        /// the local one from SyncModel.
        /// </summary>
        private void ExecuteSyncItemClip(SyncItem syncItem, MyBackgroundWorker worker)
        {
            if (syncItem.Children.Count > 0 && syncItem.OpType != SyncOpType.UpdatedInBoth)
            {
                ExecuteSyncItems(syncItem.Children, worker);
            }
            if (worker != null) worker.ReportProgress(0, syncItem);

            syncItem.Status = SyncStatus.Executing;
            IxranexClip local = syncItem.SyncModel as IxranexClip;
            IxranexClip server = syncItem.NewModel as IxranexClip;
            switch (syncItem.OpType)
            {
                case SyncOpType.AddedInServer:
                    // A clip found only on the server is appended, and its image is queued for
                    // download at Medium priority for Url and Background priority for Url_origin.
                    Clipboards.Add(server);
                    IxranexImage.addDownload(ImagePriority.Medium, ImageKind.Url, server.Image);
                    IxranexImage.addDownload(ImagePriority.Background, ImageKind.Url_origin, server.Image);
                    syncItem.Status = SyncStatus.Success;
                    break;
                case SyncOpType.DeletedInLocal:
                    // The delete call is made only for a clip that was uploaded and still has a
                    // server copy.
                    if (local.Id > 0 && server != null)
                    {
                        syncItem.CommResult = CommService.getSvc().DeleteClipboard(local);
                        if (isResultOK(syncItem.CommResult))
                        {
                            syncItem.Status = SyncStatus.Success;
                        }
                        else
                        {
                            syncItem.Status = SyncStatus.Failure;
                            SyncErrorType errType = SyncErrorType.None;
                            if (syncItem.CommResult.isNetErr())
                                errType = SyncErrorType.NetError;
                            else if (syncItem.CommResult.isServerErr())
                                errType = SyncErrorType.ServerError;
                            syncItem.ErrorType = errType;
                        }
                    }
                    break;
                case SyncOpType.DeletedInServer:
                    // A clip removed on the server is dropped from Clipboards and passed to
                    // handleRemovedVideos.
                    Clipboards.Remove(local);
                    handleRemovedVideos(local);
                    syncItem.Status = SyncStatus.Success;
                    break;
                case SyncOpType.UpdatedInBoth:
                    {
                        EnumConflictAction action = getConflictAction(syncItem, worker);
                        if (action == EnumConflictAction.UseServerData)
                        {
                            // Choosing server data drops the pending media children and relabels
                            // the item UpdatedInServer, so the clipboard pass, which only
                            // refreshes created or locally updated clips, leaves the copied server
                            // data alone.
                            syncItem.Children.Clear();
                            syncItem.OpType = SyncOpType.UpdatedInServer;
                            local.Copy(server);
                            local.ClearDirty();
                            IxranexImage.addDownload(ImagePriority.Medium, ImageKind.Url, local.Image);
                            IxranexImage.addDownload(ImagePriority.Background, ImageKind.Url_origin, local.Image);
                            syncItem.Status = SyncStatus.Success;
                        }
                        else if (action == EnumConflictAction.UseLocalData)
                        {
                            // Choosing local data runs the deferred media uploads now, before the
                            // clip is sent, so their results set the skip flags and status in
                            // UpdateSyncItemClip.
                            if (syncItem.Children.Count > 0)
                            {
                                ExecuteSyncItems(syncItem.Children, worker);
                            }
                            syncItem.OpType = SyncOpType.UpdatedInLocal;
                            UpdateSyncItemClip(syncItem, local);
                        }
                    }
                    break;
                case SyncOpType.CreatedInLocal:
                case SyncOpType.UpdatedInLocal:
                    UpdateSyncItemClip(syncItem, local);
                    break;
                case SyncOpType.UpdatedInServer:
                    // Clean local clip with a changed server copy: the server data overwrites it
                    // and the dirty flag is cleared.
                    local.Copy(server);
                    local.ClearDirty();
                    IxranexImage.addDownload(ImagePriority.Medium, ImageKind.Url, local.Image);
                    IxranexImage.addDownload(ImagePriority.Background, ImageKind.Url_origin, local.Image);
                    syncItem.Status = SyncStatus.Success;
                    break;
            }
        }

        /// <summary>
        /// Runs the clip children, then, for the UpdatedInLocal group, sends every clip's position
        /// if the order changed and every child succeeded, refetches the server list, and refreshes
        /// each pushed clip from it. Status is Success when all children succeeded, Warning
        /// otherwise, and Failure if the list fetch fails.
        /// </summary>
        private void ExecuteSyncItemClipboard(SyncItem syncItem, MyBackgroundWorker worker)
        {
            bool isClipOK = true;
            // Read before the children run, so changes they make to Clipboards do not decide
            // whether order is sent.
            bool isNeedOrder = Clipboards.IsDirty;

            if (syncItem.Children.Count > 0)
            {
                ExecuteSyncItems(syncItem.Children, worker);
            }
            if (worker != null) worker.ReportProgress(0, syncItem);

            syncItem.Status = SyncStatus.Executing;
            if (syncItem.OpType == SyncOpType.UpdatedInLocal)//親が更新だったら処理する
            {
                // Every child counts, including server additions and deletions, so any child not
                // at Success blocks reordering and yields Warning.
                foreach (SyncItem child in syncItem.Children)
                {
                    isClipOK &= (child.Status == SyncStatus.Success);
                }

                // (clipが全部成功、順番変更あり、クリップあり)
                if (isClipOK && isNeedOrder && Clipboards.Count > 1)
                {
                    // Each clip is sent with its list position as index; a failed call is only
                    // traced and does not change any status.
                    for (int i = 0; i < Clipboards.Count; i++)
                    {
                        CommServiceResult tmpResult = CommService.getSvc().UpdateClipIndex(Clipboards[i], i);
                        if (!isResultOK(tmpResult))
                        {
                            try
                            {
                                Trace.TraceError("UpdateClipIndex " + tmpResult.ToString());
                            }
                            catch { }
                        }
                    }
                }

                syncItem.CommResult = CommService.getSvc().GetClipboardList();
                if (isResultOK(syncItem.CommResult))
                {
                    ClipCollection tmpClips = new ClipCollection(
                        IxranexClip.getClipboards(syncItem.CommResult.response,
                        ImagePriority.None, ImagePriority.None, ImagePriority.None));

                    // Successful clips take the fresh server copy; failed ones get back the models
                    // of their failed media children, keeping the unsent local media on the clip.
                    foreach (SyncItem clipItem in syncItem.Children)
                    {
                        IxranexClip local = (clipItem.SyncModel as IxranexClip);
                        if (clipItem.OpType == SyncOpType.UpdatedInLocal || clipItem.OpType == SyncOpType.CreatedInLocal)
                        {
                            // A clip missing from the refetched list is left as it is.
                            IxranexClip server = tmpClips.Search(local.Id);
                            if (server != null)
                            {
                                if (clipItem.Status == SyncStatus.Success)
                                {
                                    local.Copy(server);
                                    IxranexImage.addDownload(ImagePriority.Medium, ImageKind.Url, local.Image);
                                    IxranexImage.addDownload(ImagePriority.Background, ImageKind.Url_origin, local.Image);
                                    local.ClearDirty();
                                }
                                else
                                {
                                    foreach (SyncItem mediaItem in clipItem.Children)
                                    {
                                        switch (mediaItem.ItemType)
                                        {
                                            case SyncItemType.Audio:
                                                if (mediaItem.Status != SyncStatus.Success)
                                                {
                                                    local.Audio = mediaItem.SyncModel as IxranexAudio;
                                                }
                                                break;
                                            case SyncItemType.Image:
                                                if (mediaItem.Status != SyncStatus.Success)
                                                {
                                                    local.Image = mediaItem.SyncModel as IxranexImage;
                                                }
                                                break;
                                            case SyncItemType.Video:
                                                if (mediaItem.Status != SyncStatus.Success)
                                                {
                                                    local.Video = mediaItem.SyncModel as IxranexVideo;
                                                }
                                                break;
                                        }
                                    }
                                }
                            }
                        }
                    }

                    // The order is marked clean after the refresh even if some index updates
                    // failed.
                    Clipboards.ClearDirty();

                    if (isClipOK)
                    {
                        syncItem.Status = SyncStatus.Success;
                    }
                    else
                        syncItem.Status = SyncStatus.Warning;
                }
                else
                {
                    syncItem.Status = SyncStatus.Failure;
                    SyncErrorType errType = SyncErrorType.None;
                    if (syncItem.CommResult.isNetErr())
                        errType = SyncErrorType.NetError;
                    else if (syncItem.CommResult.isServerErr())
                        errType = SyncErrorType.ServerError;
                    syncItem.ErrorType = errType;
                }
            }
            else
            {
                // A group with any other operation type does nothing and ends with status None.
                syncItem.Status = SyncStatus.None;
            }
        }
        #endregion Execute Sync reigon

    }
}
