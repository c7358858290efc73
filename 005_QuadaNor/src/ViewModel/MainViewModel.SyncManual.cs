/*
 * Pushes a manual's cover, its media and its steps to the server, then overwrites the local manual
 * in place with what the server returns. Each handler runs its child items first through
 * ExecuteSyncItems, reports progress, makes its CommService calls, and then sets Status,
 * CommResult and ErrorType on the SyncItem. The parent's result is built from its children: media
 * or steps that did not succeed turn Success into Warning or Failure. Those children also keep
 * their local models, because PostUploadSyncItemManual puts them back after the download.
 * DownloadSyncItemManual2 fills local steps by position and reads SelectedManual, SelectedRoom and
 * Manuals.
 */
using System.Threading;
using Newtonsoft.Json.Linq;
using QuadaNor.Dialog;
using QuadaNor.Model;

namespace QuadaNor.ViewModel
{
    public partial class MainViewModel : ViewModelBase
    {
        /// <summary>
        /// Syncs the manual cover. The media children run first, so their final statuses decide two
        /// things: which media the create or update call leaves out, and whether a good server
        /// result becomes Success or Warning. Example: the audio child ends Failure and the video
        /// child Success. Then skipMediaItem is Audio, the status becomes Warning, and SetDirty is
        /// called once.
        /// </summary>
        private void ExecuteSyncItemCover(SyncItem syncItem, MyBackgroundWorker worker)
        {
            // Starts empty; a flag is OR-ed in for each media child that did not succeed.
            SkipMediaItem skipMediaItem = SkipMediaItem.None;

            // Children must run before anything below, because their Status values are read later
            // in this method.
            if (syncItem.Children.Count > 0)
                ExecuteSyncItems(syncItem.Children, worker);

            // The worker may be null; progress is always reported as 0 with the item as user
            // state.
            if (worker != null)
                worker.ReportProgress(0, syncItem);
            syncItem.Status = SyncStatus.Executing;

            // This manual is sent to the server and, on success, overwritten in place with the
            // server's copy.
            var synclocalManual = syncItem.SyncModel as IxranexManual;
            SyncItem syncItemAudio = null, syncItemVideo = null, syncItemImage = null;

            if (syncItem.Children != null)
            {
                // If several children share a media type, the last one in the list is the one
                // used.
                foreach (var item in syncItem.Children)
                {
                    switch (item.ItemType)
                    {
                        case SyncItemType.Audio:
                            syncItemAudio = item;
                            break;
                        case SyncItemType.Image:
                            syncItemImage = item;
                            break;
                        case SyncItemType.Video:
                            syncItemVideo = item;
                            break;
                    }
                }
            }

            // Any status other than Success (Failure, Warning, None) counts as not uploaded, so
            // the server call leaves that media out.
            if (syncItemAudio != null && syncItemAudio.Status != SyncStatus.Success)
                skipMediaItem |= SkipMediaItem.Audio;
            if (syncItemVideo != null && syncItemVideo.Status != SyncStatus.Success)
                skipMediaItem |= SkipMediaItem.Video;
            if (syncItemImage != null && syncItemImage.Status != SyncStatus.Success)
                skipMediaItem |= SkipMediaItem.Image;

            // Only these two OpType values send a request; for any other, the outcome below is
            // decided by whatever CommResult the item already carries.
            if (syncItem.OpType == SyncOpType.CreatedInLocal)
            {
                // Create passes RoomId explicitly; the update call below does not.
                syncItem.CommResult = CommService.getSvc().CreateManual(synclocalManual, synclocalManual.RoomId, skipMediaItem);
                if (isResultOK(syncItem.CommResult))
                {
                    //Video ref
                    var oldVideo = synclocalManual.Video;

                    //Cover クライアント側の id を更新して上書きし、新旧を比較して変更箇所を isDirty にする
                    JObject serverObj = IxranexBaseModel.getJObject(syncItem.CommResult.response);
                    // The server response is parsed into a fresh manual and copied onto the
                    // existing local instance, so code holding that instance sees the server ids.
                    IxranexManual newServerManual = new IxranexManual(serverObj, false, ImagePriority.Low, ImagePriority.Medium, ImagePriority.Medium);
                    synclocalManual.Copy(newServerManual);

                    // Step_count is refreshed only on create, from the local step list after the
                    // copy.
                    synclocalManual.Step_count = synclocalManual.Steps.Count;

                    // The video is captured before Copy because Copy may replace
                    // synclocalManual.Video; the old reference goes to handleRemovedVideo.
                    if (oldVideo != null)
                        handleRemovedVideo(oldVideo);
                }
            }
            else if (syncItem.OpType == SyncOpType.UpdatedInLocal)
            {
                syncItem.CommResult = CommService.getSvc().UpdateManual(synclocalManual, skipMediaItem);
                if (isResultOK(syncItem.CommResult))
                {
                    //Video ref
                    var oldVideo = synclocalManual.Video;

                    //Cover クライアント側の id を更新して上書きし、新旧を比較して変更箇所を isDirty にする
                    JObject serverObj = IxranexBaseModel.getJObject(syncItem.CommResult.response);
                    // Same rebuild as in the create branch, with the same image priorities.
                    IxranexManual newServerManual = new IxranexManual(serverObj, false, ImagePriority.Low, ImagePriority.Medium, ImagePriority.Medium);
                    synclocalManual.Copy(newServerManual);

                    if (oldVideo != null)
                        handleRemovedVideo(oldVideo);
                }
            }

            // With a good result, Success needs every media child that exists to be Success; one
            // that is missing counts as fine. Any other status of a present media child gives
            // Warning.
            if (isResultOK(syncItem.CommResult))
            {
                if ((syncItemAudio == null) || (syncItemAudio.Status == SyncStatus.Success))
                {
                    if ((syncItemVideo == null) || (syncItemVideo.Status == SyncStatus.Success))
                    {
                        if ((syncItemImage == null) || (syncItemImage.Status == SyncStatus.Success))
                        {
                            syncItem.Status = SyncStatus.Success;
                        }
                        else
                        {
                            syncItem.Status = SyncStatus.Warning;
                        }
                    }
                    else
                    {
                        syncItem.Status = SyncStatus.Warning;
                    }
                }
                else
                {
                    syncItem.Status = SyncStatus.Warning;
                }
            }
            else
            {
                syncItem.Status = SyncStatus.Failure;
                // Net error is checked before server error; if neither matches, ErrorType is None.
                SyncErrorType errType = SyncErrorType.None;
                if (syncItem.CommResult.isNetErr())
                {
                    errType = SyncErrorType.NetError;
                } else if (syncItem.CommResult.isServerErr())
                {
                    errType = SyncErrorType.ServerError;
                } 
                syncItem.ErrorType = errType;
            }

            // Each media child that did not succeed keeps the manual dirty, so its media stays
            // marked as not yet synced.
            if ((syncItemAudio != null) && (syncItemAudio.Status != SyncStatus.Success))
                synclocalManual.SetDirty();
            if ((syncItemVideo != null) && (syncItemVideo.Status != SyncStatus.Success))
                synclocalManual.SetDirty();
            if ((syncItemImage != null) && (syncItemImage.Status != SyncStatus.Success))
                synclocalManual.SetDirty();
        }

        /// <summary>
        /// Uploads an image only when the op is create or update and the image has no server id yet
        /// (Id &lt; 0). Every other case ends with Status None and no request. Example: an
        /// UpdatedInLocal image with Id 42 makes no call and ends None. One with Id -1 is created,
        /// and on success the server's image replaces the parent's Image.
        /// </summary>
        private void ExecuteSyncItemImage(SyncItem syncItem, MyBackgroundWorker worker)
        {
            if (syncItem.Children.Count > 0)
                ExecuteSyncItems(syncItem.Children, worker);

            if (worker != null)
                worker.ReportProgress(0, syncItem);

            var localImage = syncItem.SyncModel as IxranexImage;
            if ((syncItem.OpType == SyncOpType.CreatedInLocal) || (syncItem.OpType == SyncOpType.UpdatedInLocal))
            {
                // A negative Id marks an image known only on the client; Id 0 or positive falls
                // through to None.
                if (localImage.Id < 0)
                {
                    syncItem.Status = SyncStatus.Executing;
                    syncItem.CommResult = CommService.getSvc().CreateImage(localImage);

                    if (isResultOK(syncItem.CommResult))
                    {
                        JObject serverObj = IxranexBaseModel.getJObject(syncItem.CommResult.response);
                        // The parent's type picks the priority set: clip and step use one set, the
                        // manual cover another. A parent of any other type still ends Success, but
                        // NewModel and the parent's Image are not set.
                        if (syncItem.ParentModel is IxranexClip)
                        {
                            //Clip
                            var newServerImage = new IxranexImage(serverObj, ImagePriority.None, ImagePriority.Medium, ImagePriority.Medium);
                            // NewModel keeps the server image so SearchStep and
                            // DownloadSyncItemManual2 can find it when SyncModel is null.
                            syncItem.NewModel = newServerImage;
                            ((IxranexClip)syncItem.ParentModel).Image = newServerImage;
                        }
                        else if (syncItem.ParentModel is IxranexManual)
                        {
                            //Cover
                            var newServerImage = new IxranexImage(serverObj, ImagePriority.Low, ImagePriority.Heigh, ImagePriority.Medium);
                            syncItem.NewModel = newServerImage;
                            ((IxranexManual)syncItem.ParentModel).Image = newServerImage;
                        }
                        else if (syncItem.ParentModel is IxranexStep)
                        {
                            //Step
                            var newServerImage = new IxranexImage(serverObj, ImagePriority.None, ImagePriority.Medium, ImagePriority.Medium);
                            syncItem.NewModel = newServerImage;
                            ((IxranexStep)syncItem.ParentModel).Image = newServerImage;
                        }

                        syncItem.Status = SyncStatus.Success;
                    }
                    else
                    {
                        syncItem.Status = SyncStatus.Failure;
                        SyncErrorType errType = SyncErrorType.None;
                        // The image exception is tested first, so bad local image data is reported
                        // as ImageData even when a net or server check would also match.
                        if (syncItem.CommResult.ex is IxranexImageException)
                        {
                            errType = SyncErrorType.ImageData;
                        }
                        else if (syncItem.CommResult.isNetErr())
                        {
                            errType = SyncErrorType.NetError;
                        } else if (syncItem.CommResult.isServerErr())
                        {
                            errType = SyncErrorType.ServerError;
                        }
                        syncItem.ErrorType = errType;

                    }
                    // Returning here keeps the final None assignment from overwriting Success or
                    // Failure.
                    return;
                }
            }
            // Reached for any other OpType, or for an image that already has a server id.
            syncItem.Status = SyncStatus.None;
        }

        /// <summary>
        /// Runs the children and reports progress, then blocks the worker thread for one second and
        /// marks Success without any server call.
        /// </summary>
        private void ExecuteSyncItemLink(SyncItem syncItem, MyBackgroundWorker worker)
        {
            if (syncItem.Children.Count > 0)
                ExecuteSyncItems(syncItem.Children, worker);

            if (worker != null)
                worker.ReportProgress(0, syncItem);
            syncItem.Status = SyncStatus.Executing;

            Thread.Sleep(1000);
            syncItem.Status = SyncStatus.Success;
        }

        /// <summary>
        /// Reconciles the server's step set with the local one, but only when the manual has a
        /// server id and every child item already succeeded; otherwise it sets Failure without a
        /// request. In order, it deletes server steps missing locally, creates local steps missing
        /// on the server, resends step indices if the order is dirty, and then downloads.
        /// PostUploadSyncItemManual runs on every path.
        /// </summary>
        private void UploadSyncItemManual(SyncItem syncItem, IxranexManual local, IxranexManual server)
        {
            //マニュアルの更新は、UpdateManual の後に必ず GetManual をして整合性を確認する (きちんと DB 登録されたか）
            //ステップ 取得して他のユーザーが作っていたステップを完全に満遍なく削除する
            //ローカルにあって取得したものにないステップを新規作成
            //ステップが存在していて operationindex が違っていたら更新する

            //ダウンロードを行わずにステップのアップロード状態を確認し、ステップに失敗がない場合にダウンロードを実行する。
            var isModified = false;
            // isNeedSucceeded is AND-ed with every delete, create and index call; errCResult keeps
            // the last failing result so its error type can be reported.
            var isNeedSucceeded = true;
            var isAllStepSucceeded = true;
            CommServiceResult errCResult = null;


            foreach (var childitem in syncItem.Children)
            {
                // With no children the loop does not run and the flag stays true.
                isAllStepSucceeded &= childitem.Status == SyncStatus.Success;
            }
            // Both operands are bool, so the non-short-circuit & gives the same result as &&.
            if ((local.Id > 0) & isAllStepSucceeded)
            {
                // Fetches the server's current manual by FamilyId for comparison.
                syncItem.CommResult = CommService.getSvc().GetManual(local.FamilyId.ToString(),"edit");
                if (isResultOK(syncItem.CommResult))
                {
                    var serverContents = syncItem.CommResult.response;

                    var isFirst = true;
                    // The first element is the manual cover itself, which the loop below skips;
                    // the rest are steps.
                    StepCollection serverSteps = new StepCollection(IxranexStep.getSteps(serverContents, local, false, ImagePriority.None, ImagePriority.None, ImagePriority.None));
                    foreach (var item in serverSteps)
                    {
                        if (isFirst)
                        {
                            isFirst = false;
                            continue;
                        }
                        // A server step with no local step of the same Id is deleted; a failure is
                        // recorded but the loop goes on.
                        if (local.Steps.Search(item.Id) == null)
                        {
                            CommServiceResult cResult = CommService.getSvc().DeleteStep(item);
                            if (!isResultOK(cResult))
                            {
                                errCResult = cResult;
                            }
                            isNeedSucceeded &= isResultOK(cResult);
                            isModified = true;
                        }
                    }
                    foreach (var item in local.Steps)
                    {
                        // A local step whose Id is not on the server is created. Example: local
                        // step Id -3 is not found, the server answers with id 118, so item.Id
                        // becomes 118 and its dirty flag is cleared; on failure the Id is kept.
                        if (serverSteps.Search(item.Id) == null)
                        {
                            CommServiceResult cResult = CommService.getSvc().CreateStep(item, local.Id,SkipMediaItem.None);
                            if (isResultOK(cResult))
                            {
                                JObject newStepObj = IxranexBaseModel.getJObject(cResult.response);
                                item.Id = ((int) newStepObj["id"]);
                                item.ClearDirty();
                            }
                            else
                            {
                                errCResult = cResult;
                            }
                            isNeedSucceeded &= isResultOK(cResult);
                            isModified = true;
                        }
                    }
                    // Indices are sent only when the collection order is dirty, and only for steps
                    // with a server id. The position in local.Steps is the index sent, starting at
                    // 0.
                    if (local.Steps.IsDirty)
                    {
                        var isAllIndexSucceeded = true;
                        for (var indexIndex = 0; indexIndex < local.Steps.Count; indexIndex++)
                        {
                            if (local.Steps[indexIndex].Id > 0)
                            {
                                var cresult = CommService.getSvc().UpdateStepIndex(local.Steps[indexIndex], local.Id, indexIndex);
                                if (!isResultOK(cresult))
                                    errCResult = cresult;
                                isAllIndexSucceeded &= isResultOK(cresult);
                            }
                        }
                        // The order-dirty flag is cleared only when every index call succeeded, so
                        // a partial failure leaves it set.
                        if (isAllIndexSucceeded)
                        {
                            local.Steps.ClearDirty();
                        }
                        isNeedSucceeded &= isAllIndexSucceeded;
                        isModified = true;
                    }
                    // If anything changed on the server, the manual is fetched again; otherwise
                    // the content already fetched is applied, saving a request.
                    if (isModified)
                    {
                        // DownloadSyncItemManual sets syncItem.Status itself; the block below
                        // overwrites it.
                        DownloadSyncItemManual(syncItem, local, server);
                    }
                    else
                    {
                        DownloadSyncItemManual2(syncItem, local, serverContents);
                    }

                    // Success needs every step operation to have succeeded and every child to be
                    // Success; if only a child is not Success, the result is Warning.
                    if (isNeedSucceeded)
                    {
                        var isAllStepSucceeded2 = true;
                        foreach (var childitem in syncItem.Children)
                        {
                            isAllStepSucceeded2 &= childitem.Status == SyncStatus.Success;
                        }
                        if (isAllStepSucceeded2)
                        {
                            syncItem.Status = SyncStatus.Success;
                        }
                        else
                        {
                            syncItem.Status = SyncStatus.Warning;
                        }
                    }
                    else
                    {
                        syncItem.Status = SyncStatus.Failure;
                        SyncErrorType errType = SyncErrorType.None;
                        // The type of the last failing step operation decides ErrorType; a null
                        // result leaves it None.
                        if (errCResult != null && errCResult.isNetErr())
                        {
                            errType = SyncErrorType.NetError;
                        }
                        else if (errCResult != null && errCResult.isServerErr())
                        {
                            errType = SyncErrorType.ServerError;
                        }
                        syncItem.ErrorType = errType;
                    }
                }
                else
                {
                    syncItem.Status = SyncStatus.Failure;
                    SyncErrorType errType = SyncErrorType.None;
                    if (syncItem.CommResult.isNetErr())
                    {
                        errType = SyncErrorType.NetError;
                    }
                    else if (syncItem.CommResult.isServerErr())
                    {
                        errType = SyncErrorType.ServerError;
                    }
                    syncItem.ErrorType = errType;
                }
            }
            else
            {
                // This path sets no ErrorType, so the item keeps whatever ErrorType it had.
                syncItem.Status = SyncStatus.Failure;
            }
            // Runs after the download so that local models of failed children can replace what the
            // download wrote.
            PostUploadSyncItemManual(syncItem, local);
        }

        /// <summary>
        /// Only children that did not succeed are handled. For a cover child, each media grandchild
        /// that did not succeed has its local model put back on the manual. For a step child that
        /// failed outright, the child's step is copied onto the local step with the same Id. For a
        /// step child with another non-success status, only its failed media are put back. Every
        /// restore marks the manual dirty.
        /// </summary>
        private void PostUploadSyncItemManual(SyncItem syncItem, IxranexManual local)
        {
            foreach (var childitem in syncItem.Children)
            {
                if (childitem.ItemType == SyncItemType.Cover)
                {
                    if (childitem.Status != SyncStatus.Success)
                    {
                        foreach (var grandC in childitem.Children)
                        {
                            if (grandC.Status != SyncStatus.Success)
                            {
                                switch (grandC.ItemType)
                                {
                                    case SyncItemType.Audio:
                                        // The cast assumes an Audio grandchild's SyncModel is an
                                        // IxranexAudio; Image and Video grandchildren are cast the
                                        // same way below.
                                        local.Audio = (IxranexAudio)grandC.SyncModel;
                                        local.SetDirty();
                                        break;
                                    case SyncItemType.Image:
                                        local.Image = (IxranexImage)grandC.SyncModel;
                                        local.SetDirty();
                                        break;
                                    case SyncItemType.Video:
                                        local.Video = (IxranexVideo)grandC.SyncModel;
                                        local.SetDirty();
                                        break;
                                }
                            }
                        }
                    }
                }
                else if (childitem.ItemType == SyncItemType.Step)
                {
                    if (childitem.Status != SyncStatus.Success)
                    {
                        var cstep = childitem.SyncModel as IxranexStep;
                        // Matched by Id in the current local steps; if no step matches, nothing is
                        // restored.
                        var lstep = local.Steps.Search(cstep.Id);
                        if (lstep != null)
                        {
                            if (childitem.Status == SyncStatus.Failure)
                            {
                                // Skips the copy when the child's step is the very object already
                                // in the list.
                                if (lstep != cstep)
                                {
                                    lstep.Copy(cstep);
                                }
                            }
                            else
                            {
                                foreach (var grandC in childitem.Children)
                                {
                                    if (grandC.Status != SyncStatus.Success)
                                    {
                                        switch (grandC.ItemType)
                                        {
                                            case SyncItemType.Audio:
                                                lstep.Audio = (IxranexAudio)grandC.SyncModel;
                                                // The manual, not the step, is marked dirty, as in
                                                // each case below.
                                                local.SetDirty();
                                                break;
                                            case SyncItemType.Image:
                                                lstep.Image = (IxranexImage)grandC.SyncModel;
                                                local.SetDirty();
                                                break;
                                            case SyncItemType.Video:
                                                lstep.Video = (IxranexVideo)grandC.SyncModel;
                                                local.SetDirty();
                                                break;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Rebuilds the manual's child items from a fresh server fetch, then runs them. The items
        /// are: one cover item, one item per local step (create if the server lacks its Id, update
        /// otherwise), and one delete item for each server step missing locally. Step indices are
        /// sent only if every child succeeded; the manual is then downloaded and the status set.
        /// Example: one step child fails, so indices are skipped, isNeedUpdateIndex stays true, and
        /// the status ends Warning.
        /// </summary>
        private void Upload2SyncItemManual(SyncItem syncItem, IxranexManual local, IxranexManual server, MyBackgroundWorker worker)
        {
            var isAllSucceeded = true;
            var isNeedUpdateIndex = true;
            SyncItem childItem;
            SyncItems childItemCollection = syncItem.Children;
            CommServiceResult errCResult = null;

            // The server argument passed in is replaced by the manual parsed from this response.
            syncItem.CommResult = CommService.getSvc().GetManual(local.FamilyId.ToString(), "edit");
            if (isResultOK(syncItem.CommResult))
            {
                StepCollection serverSteps = new StepCollection(IxranexStep.getSteps(syncItem.CommResult.response, local, false, ImagePriority.None, ImagePriority.None, ImagePriority.None));
                // The first parsed element is the manual; removing it leaves serverSteps holding
                // only steps.
                server = serverSteps[0] as IxranexManual;
                serverSteps.RemoveAt(0);

                //Manual は、表紙（mM～）とすべてのステップ（mS～）の組に細分化してから、個別に処理を行う
                //マニュアルの本体
                childItemCollection.Clear();

                childItem = new SyncItem(syncItem, SyncOpType.UpdatedInLocal, local, server, true);
                ListupStep(childItem, local);
                childItemCollection.Add(childItem);
                foreach (IxranexStep item in local.Steps)
                {
                    var serverStep = serverSteps.Search(item.Id);
                    if (serverStep == null)
                    {
                        // A step the server does not know is reset to Id 0 before it becomes a
                        // create item.
                        item.Id = 0;
                        childItem = new SyncItem(syncItem, SyncOpType.CreatedInLocal, item, serverStep, false);
                    }
                    else
                    {
                        childItem = new SyncItem(syncItem, SyncOpType.UpdatedInLocal, item, serverStep, false);
                    }
                    ListupStep(childItem, local);
                    childItemCollection.Add(childItem);
                }

                // Delete items get no ListupStep call and carry no local counterpart.
                foreach (IxranexStep item in serverSteps)
                {
                    if (local.Steps.Search(item.Id) == null)
                    {
                        childItem = new SyncItem(syncItem, SyncOpType.DeletedInLocal, item, null, false);
                        childItemCollection.Add(childItem);
                    }
                }

                // All rebuilt children run before progress is reported and before any index
                // update.
                ExecuteSyncItems(syncItem.Children, worker);

                if (worker != null)
                    worker.ReportProgress(0, syncItem);
                syncItem.Status = SyncStatus.Executing;

                foreach (var childI in syncItem.Children)
                {
                    isAllSucceeded &= childI.Status == SyncStatus.Success;
                }

                // If any child is not Success, indices are skipped and isNeedUpdateIndex stays
                // true, so the outcome is Warning rather than Failure.
                if (isAllSucceeded)
                {
                    var isAllIndexSucceeded = true;

                    for (int indexIndex = 0; indexIndex < local.Steps.Count; indexIndex++)
                    {
                        if (local.Steps[indexIndex].Id > 0)
                        {
                            var cresult = CommService.getSvc().UpdateStepIndex(local.Steps[indexIndex], local.Id, indexIndex);
                            if (!isResultOK(cresult))
                                errCResult = cresult;
                            isAllIndexSucceeded &= isResultOK(cresult);
                        }
                        else
                        {
                            // A step without a positive Id marks the index pass as failed, though
                            // the other steps still have their index sent.
                            isAllIndexSucceeded = false;
                        }
                    }
                    if (isAllIndexSucceeded)
                    {
                        local.Steps.ClearDirty();
                    }
                    isNeedUpdateIndex &= isAllIndexSucceeded;
                }
                // Runs whether or not the index pass succeeded; its own Success or Failure status
                // is overwritten below.
                DownloadSyncItemManual(syncItem, local, server);

                if (isNeedUpdateIndex)
                {
                    var isAllStepSucceeded = true;
                    foreach (var childI in syncItem.Children)
                    {
                        isAllStepSucceeded &= childI.Status == SyncStatus.Success;
                    }

                    if (isAllStepSucceeded)
                    {
                        syncItem.Status = SyncStatus.Success;
                    }
                    else
                    {
                        syncItem.Status = SyncStatus.Warning;
                    }
                }
                else
                {
                    syncItem.Status = SyncStatus.Failure;
                    SyncErrorType errType = SyncErrorType.None;
                    if (errCResult != null && errCResult.isNetErr())
                    {
                        errType = SyncErrorType.NetError;
                    }
                    else if (errCResult != null && errCResult.isServerErr())
                    {
                        errType = SyncErrorType.ServerError;
                    }
                    syncItem.ErrorType = errType;
                }
            }
            else
            {
                syncItem.Status = SyncStatus.Failure;
                SyncErrorType errType = SyncErrorType.None;
                if (syncItem.CommResult.isNetErr())
                {
                    errType = SyncErrorType.NetError;
                }
                else if (syncItem.CommResult.isServerErr())
                {
                    errType = SyncErrorType.ServerError;
                }
                syncItem.ErrorType = errType;
            }
            // Runs on every path, as in UploadSyncItemManual.
            PostUploadSyncItemManual(syncItem, local);
        }

        /// <summary>
        /// Fetches the manual by FamilyId and applies it with DownloadSyncItemManual2; the item
        /// ends Success, or Failure with a net or server error type.
        /// </summary>
        private void DownloadSyncItemManual(SyncItem syncItem, IxranexManual local, IxranexManual server)
        {
            syncItem.CommResult = CommService.getSvc().GetManual(local.FamilyId.ToString(), "edit");
            if (isResultOK(syncItem.CommResult))
            {
                var serverContents = syncItem.CommResult.response;
                DownloadSyncItemManual2(syncItem, local, serverContents);
                syncItem.Status = SyncStatus.Success;
            }
            else
            {
                syncItem.Status = SyncStatus.Failure;
                SyncErrorType errType = SyncErrorType.None;
                if (syncItem.CommResult.isNetErr())
                {
                    errType = SyncErrorType.NetError;
                }
                else if (syncItem.CommResult.isServerErr())
                {
                    errType = SyncErrorType.ServerError;
                }
                syncItem.ErrorType = errType;
            }
        }

        /// <summary>
        /// Overwrites the local manual and its steps in place from server JSON. Dirty tracking is
        /// paused so these writes do not mark anything dirty. The first element updates the cover
        /// unless the cover child failed. Later elements fill local step slots in order, and
        /// leftover local slots are removed. Any failed cover or step leaves the dirty state in
        /// place.
        /// </summary>
        private void DownloadSyncItemManual2(SyncItem syncItem, IxranexManual local, string content)
        {
            local.StopDirtyTraking();
            local.Steps.StopDirtyTraking();
            var isFirst = true;
            // Selection is captured before Copy and decides whether full-size images download at
            // high or background priority.
            bool isSelectManual = SelectedManual == local;
            bool isStepHaveMoved = false;

            // The original count separates slots that are replaced from those that are appended.
            var localStepCount = local.Steps.Count;
            var localStepIndex = 0;
            var serverSteps = IxranexStep.getSteps(content, local, false, ImagePriority.Low, ImagePriority.Medium, ImagePriority.Medium);
            foreach (IxranexStep serverStep in serverSteps)
            {
                if (isFirst)
                {
                    //Cover
                    var childCI = SearchCover(syncItem);
                    // With no cover child (a plain download) or a cover that did not fail, the
                    // server cover is applied.
                    if ((childCI == null) || (childCI.Status != SyncStatus.Failure))
                    {
                        var oldVideo = local.Video;
                        var newManual = serverStep as IxranexManual;
                        // On a room change, the count is lowered under the old RoomId before Copy
                        // and raised under the new one after. Example: RoomId 3 becomes 5, so room
                        // 3 loses one and room 5 gains one.
                        var isUpdateRoomid = !(local.RoomId == newManual.RoomId);
                        if (isUpdateRoomid)
                            setRoomCount(local, -1);
                        local.Copy(newManual);

                        if (isUpdateRoomid)
                            setRoomCount(local, 1);
                        if (isUpdateRoomid)
                        {
                            // The selected manual makes the view follow it to its new room.
                            // Otherwise it leaves Manuals when a specific room other than its new
                            // one is selected; room Id 0 keeps it.
                            if (SelectedManual == local)
                            {
                                RoomChange(local.RoomId);
                            }
                            else if ((SelectedRoom != null) && (SelectedRoom.Id != 0) && (SelectedRoom.Id != local.RoomId))
                            {
                                Manuals.Remove(local);
                            }
                        }

                        if (oldVideo != null)
                            handleRemovedVideo(oldVideo);

                        //変更は後(Copy) 表示ステータスは Copy 前

                        IxranexImage.addDownload(ImagePriority.Heigh, ImageKind.Thumbnail, local.Image);
                        // The thumbnail always downloads at high priority, the full image at high
                        // only for the selected manual, and the original always in the background.
                        if (isSelectManual)
                        {
                            IxranexImage.addDownload(ImagePriority.Heigh, ImageKind.Url, local.Image);
                        }
                        else
                        {
                            IxranexImage.addDownload(ImagePriority.Background, ImageKind.Url, local.Image);
                        }
                        IxranexImage.addDownload(ImagePriority.Background, ImageKind.Url_origin, local.Image);
                    }
                    else
                    {
                        // A failed cover keeps the local cover, and the flag keeps the manual and
                        // step order dirty.
                        isStepHaveMoved = true;
                    }
                    isFirst = false;
                }
                else
                {
                    //Steps
                    var childCI = SearchStep(syncItem, serverStep);

                    // The matching child is found by step Id, using SyncModel or, if that is null,
                    // NewModel.
                    if ((childCI == null) || (childCI.Status != SyncStatus.Failure))
                    {
                        var newStep = serverStep;
                        newStep.setManual(local);
                        if (isSelectManual)
                        {
                            IxranexImage.addDownload(ImagePriority.Heigh, ImageKind.Url, newStep.Image);
                        }
                        else
                        {
                            IxranexImage.addDownload(ImagePriority.Background, ImageKind.Url, newStep.Image);
                        }
                        //Add in order to be able to keep Video association without regard to order of steps on the server side
                        if (localStepIndex < localStepCount)
                        {
                            // The nth server step replaces the nth local slot, whatever their ids.
                            // Example: with 4 local steps and 3 from the server, slots 0 to 2 are
                            // replaced and slot 3 is removed below; with 5 from the server, all 4
                            // are replaced and the fifth is appended. Videos of the replaced step
                            // go to handleRemovedVideos.
                            var oldStep = local.Steps[localStepIndex];
                            local.Steps[localStepIndex++] = newStep;
                            handleRemovedVideos(oldStep);
                        }
                        else
                        {
                            
                            local.Steps.Add(newStep);
                        }

                    }
                    else
                    {
                        //同期に失敗したステップの時のみ行う操作
                        var lstep = (childCI.SyncModel != null) ? childCI.SyncModel as IxranexStep: childCI.NewModel as IxranexStep;
                        // For a failed step, the child's own step is linked to the manual while
                        // the server step still takes the slot. If the child holds no step,
                        // nothing is placed and the slot index does not advance.
                        if (lstep != null)
                        {
                            lstep.setManual(local);
                            if (localStepIndex < localStepCount)
                            {
                                var oldStep = local.Steps[localStepIndex];
                                local.Steps[localStepIndex++] = serverStep;
                                handleRemovedVideos(oldStep);
                            }
                            else
                            {
                                local.Steps.Add(serverStep);
                            }
                        }

                        isStepHaveMoved = true;
                    }
                }
            }

            // The removal point stays fixed because each RemoveAt shifts the next leftover into
            // the same position; localStepIndex only counts iterations. Example: index 3 with a
            // count of 5 removes position 3 twice.
            var currentStepIndex = localStepIndex;

            while (localStepIndex < localStepCount)
            {
                var oldStep = local.Steps[currentStepIndex];
                local.Steps.RemoveAt(currentStepIndex);
                handleRemovedVideos(oldStep);
                localStepIndex++;
            }

            // Order dirtiness is cleared only when no cover or step failed.
            if (!isStepHaveMoved)
                local.Steps.ClearDirty();

            // Tracking resumes before the cache check so that later edits are tracked again.
            local.Steps.StartDirtyTracking();

            local.StartDirtyTracking();

            // The cached flag is reset so CheckCached recomputes it for the newly downloaded
            // media.
            local.AllCached = false;
            local.CheckCached(false);
            //変更は最後 isDirty が down した影響で CheckCached が呼ばれないようにする
            if (!isStepHaveMoved)
                local.ClearDirty();
        }

        /// <summary>
        /// Returns the first Cover child, or null when the item is null or has no children.
        /// </summary>
        private SyncItem SearchCover(SyncItem syncItem)
        {
            SyncItem retItem = null;
            if ((syncItem == null) || (syncItem.Children.Count == 0))
                return retItem;

            foreach (var child in syncItem.Children)
            {
                if (child.ItemType == SyncItemType.Cover)
                {
                    retItem = child;
                    break;
                }
            }
            return retItem;
        }

        /// <summary>
        /// Returns the first Step child whose step (SyncModel, else NewModel) has the same Id as
        /// the given step, or null. Children holding no IxranexStep are skipped.
        /// </summary>
        private SyncItem SearchStep(SyncItem syncItem, IxranexStep step)
        {
            SyncItem retItem = null;
            if ((syncItem == null) || (syncItem.Children.Count == 0))
                return retItem;

            foreach (var child in syncItem.Children)
            {
                if (child.ItemType == SyncItemType.Step)
                {
                    var cstep = (child.SyncModel != null) ? child.SyncModel as IxranexStep: child.NewModel as IxranexStep;
                    if (cstep != null)
                        if (cstep.Id == step.Id)
                        {
                            retItem = child;
                            break;
                        }
                }
            }
            return retItem;
        }
    }
}
