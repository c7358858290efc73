/*
 * Runs one synchronization pass between local manuals, steps, media and clips and the server, and
 * reports the items that failed. Sync2 checks local data first, fetches server data, builds a tree
 * of SyncItem objects under a root item, and gives that tree to SyncDialog2, which runs
 * DoSync2Work on a background worker. DoSyncItems clears the deleted-model lists, walks the tree
 * depth-first through the ExecuteSyncItem dispatcher, and then puts deletions that did not succeed
 * back into those lists. It also collects failed items into errorSyncItems. Most item kinds
 * execute their children before themselves, so a parent can read its children's final statuses.
 * After the dialog closes, Sync2 turns errorSyncItems into one message and resets the shared
 * executingSyncItems and errorSyncItems fields.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Windows.Data;
using QuadaNor.Dialog;
using QuadaNor.Model;
using QuadaNor.Properties;

namespace QuadaNor.ViewModel {

  public partial class MainViewModel : ViewModelBase {

    #region sync code execution

    /// <summary>
    /// Children run first only for op types other than UpdatedInBoth and UpdatedInLocal. For those
    /// two types, the switch below decides whether and when the children run: conflict resolution
    /// may clear them, and UpdatedInLocal runs them only in its equal-timestamp branch.
    /// </summary>
    private void ExecuteSyncItemManual(SyncItem syncItem, MyBackgroundWorker worker) {
      // origManual is the local model and newManual the server model; each is null when the model
      // is not an IxranexManual. AddedInServer reads only newManual, and both deletion cases read
      // only origManual.
      IxranexManual origManual = syncItem.SyncModel as IxranexManual;
      IxranexManual newManual = syncItem.NewModel as IxranexManual;

      if (syncItem.Children.Count > 0) {
        if (syncItem.OpType != SyncOpType.UpdatedInBoth) {
          if (syncItem.OpType != SyncOpType.UpdatedInLocal) {
            ExecuteSyncItems(syncItem.Children, worker);
          }
        }
      }


      // Reports the item itself as user state with progress 0, before its status becomes
      // Executing.
      if (worker != null) {
        worker.ReportProgress(0, syncItem);
      }
      syncItem.Status = SyncStatus.Executing;

      switch (syncItem.OpType) {
      // The manual joins the master list _manuals and its room count rises by one. It joins the
      // visible Manuals list only when the selected room id is 0 or equals the manual's room, and
      // its thumbnail is then queued for download.
      case SyncOpType.AddedInServer:
        _manuals.Add(newManual);
        setRoomCount(newManual, 1);
        if (SelectedRoom != null) {
          if (SelectedRoom.Id == 0 || SelectedRoom.Id == newManual.RoomId) {
            Manuals.Add(newManual);
          }
        }
        IxranexImage.addDownload(ImagePriority.Medium, ImageKind.Thumbnail, newManual.Image);
        syncItem.Status = SyncStatus.Success;
        break;

      case SyncOpType.DeletedInLocal:
        // On failure the error type is set by precedence: network error first, then server error,
        // otherwise None. PostExecSyncItems later puts a failed local deletion back into
        // ManualDeleted.
        syncItem.CommResult = CommService.getSvc().DeleteManual(origManual);
        if (isResultOK(syncItem.CommResult)) {
          ManualDeleted.Remove(origManual);
          syncItem.Status = SyncStatus.Success;
        } else {
          syncItem.Status = SyncStatus.Failure;
          SyncErrorType errType = SyncErrorType.None;
          if (syncItem.CommResult.isNetErr()) {
            errType = SyncErrorType.NetError;
          } else if (syncItem.CommResult.isServerErr()) {
            errType = SyncErrorType.ServerError;
          }
          syncItem.ErrorType = errType;
        }
        break;

      case SyncOpType.DeletedInServer:
        // Mirrors AddedInServer in reverse. It clears the selection only when the selected manual
        // is this exact instance, then passes the manual to handleRemovedVideos.
        _manuals.Remove(origManual);
        setRoomCount(origManual, -1);
        if (SelectedRoom != null) {
          if (SelectedRoom.Id == 0 || SelectedRoom.Id == origManual.RoomId) {
            Manuals.Remove(origManual);
          }
        }
        if (Object.ReferenceEquals(SelectedManual, origManual)) {
          SelectedManual = null;
        }
        handleRemovedVideos(origManual);
        syncItem.Status = SyncStatus.Success;
        break;

      case SyncOpType.UpdatedInBoth:
        // UseServerData drops the child items and relabels the item UpdatedInServer before
        // downloading. UseLocalData resets the item to Ready and relabels it UpdatedInLocal before
        // Upload2SyncItemManual. Any other action leaves the item in the Executing status.
        EnumConflictAction retAction = getConflictAction(syncItem, worker);
        switch (retAction) {
        case EnumConflictAction.UseServerData:
          syncItem.Children.Clear();
          syncItem.OpType = SyncOpType.UpdatedInServer;
          DownloadSyncItemManual(syncItem, origManual, newManual);
          break;

        case EnumConflictAction.UseLocalData:
          syncItem.Status = SyncStatus.Ready;
          syncItem.OpType = SyncOpType.UpdatedInLocal;
          Upload2SyncItemManual(syncItem, origManual, newManual, worker);
          break;
        }
        break;

      case SyncOpType.CreatedInLocal:
        UploadSyncItemManual(syncItem, origManual, newManual);
        break;

      case SyncOpType.UpdatedInLocal:
        // When Org_content_lastedit is equal on both models, the children run now, between a Ready
        // and an Executing status, before the plain upload. Otherwise Upload2SyncItemManual
        // receives the worker instead.
        if (origManual.Org_content_lastedit == newManual.Org_content_lastedit) {
          syncItem.Status = SyncStatus.Ready;
          ExecuteSyncItems(syncItem.Children, worker);
          syncItem.Status = SyncStatus.Executing;
          UploadSyncItemManual(syncItem, origManual, newManual);
        } else {
          syncItem.Status = SyncStatus.Ready;
          Upload2SyncItemManual(syncItem, origManual, newManual, worker);
        }
        break;

      case SyncOpType.UpdatedInServer:
        // A manual with loaded Steps takes the full download path. Without Steps, the server
        // fields are copied onto the existing instance, so lists and the selection that hold
        // origManual keep the same object.
        if (origManual.Steps != null) {
          DownloadSyncItemManual(syncItem, origManual, newManual);
        } else {
          IxranexVideo prevVideo = origManual.Video;
          // Room counts move around the Copy. For example, a manual moving from room 3 to room 5
          // takes one from room 3 before the copy and adds one to room 5 after it.
          bool roomChanged = !Object.Equals(origManual.RoomId, newManual.RoomId);
          if (roomChanged) {
            setRoomCount(origManual, -1);
          }
          origManual.Copy(newManual);
          if (roomChanged) {
            setRoomCount(origManual, 1);
          }
          // For the selected manual, RoomChange follows it to its new room. Otherwise, a specific
          // selected room (non-zero) drops the manual if it no longer matches and adds it if it
          // now matches. A selected room of 0 leaves Manuals unchanged.
          if (roomChanged) {
            if (Object.ReferenceEquals(SelectedManual, origManual)) {
              RoomChange(origManual.RoomId);
            } else if (SelectedRoom != null && SelectedRoom.Id != 0 && SelectedRoom.Id != origManual.RoomId) {
              Manuals.Remove(origManual);
            } else if (SelectedRoom != null && SelectedRoom.Id != 0 && SelectedRoom.Id == origManual.RoomId) {
              Manuals.Add(origManual);
            }
          }
          // Clears the dirty marks set by copying server data. The video captured before Copy is
          // then passed to handleRemovedVideo, and the thumbnail is queued again.
          origManual.ClearDirty();
          if (prevVideo != null) {
            handleRemovedVideo(prevVideo);
          }
          IxranexImage.addDownload(ImagePriority.Medium, ImageKind.Thumbnail, origManual.Image);
          syncItem.Status = SyncStatus.Success;
        }
        break;
      }
    }

    /// <summary>
    /// Media children (audio, video, image) run first, so their statuses decide what the step
    /// request skips and how the step ends.
    /// </summary>
    private void ExecuteSyncItemStep(SyncItem syncItem, MyBackgroundWorker worker) {
      // Flags combine bitwise. For example, an audio child with Failure and an image child with
      // Success give SkipMediaItem.Audio only.
      SkipMediaItem skipNewMediaItem = SkipMediaItem.None;

      if (syncItem.Children.Count > 0) {
        ExecuteSyncItems(syncItem.Children, worker);
      }

      if (worker != null) {
        worker.ReportProgress(0, syncItem);
      }
      syncItem.Status = SyncStatus.Executing;

      IxranexStep origStep = syncItem.SyncModel as IxranexStep;
      SyncItem audioSync = null;
      SyncItem videoSync = null;
      SyncItem imageSync = null;
      // When several children share a media type, the last one in the list wins.
      if (syncItem.Children != null) {
        foreach (SyncItem child in syncItem.Children) {
          switch (child.ItemType) {
          case SyncItemType.Audio:
            audioSync = child;
            break;
          case SyncItemType.Image:
            imageSync = child;
            break;
          case SyncItemType.Video:
            videoSync = child;
            break;
          }
        }
      }
      if (audioSync != null && audioSync.Status != SyncStatus.Success) {
        skipNewMediaItem |= SkipMediaItem.Audio;
      }
      if (videoSync != null && videoSync.Status != SyncStatus.Success) {
        skipNewMediaItem |= SkipMediaItem.Video;
      }
      if (imageSync != null && imageSync.Status != SyncStatus.Success) {
        skipNewMediaItem |= SkipMediaItem.Image;
      }

      switch (syncItem.OpType) {
      case SyncOpType.CreatedInLocal:
        // A new step is created only under a manual that already has a server id above 0.
        // Otherwise no request is sent here, and a null CommResult makes the item a Failure below.
        // On success, the server-assigned "id" is stored on the local step.
        if (origStep.Manual.Id > 0) {
          syncItem.CommResult = CommService.getSvc().CreateStep(origStep, origStep.Manual.Id, skipNewMediaItem);
          if (isResultOK(syncItem.CommResult)) {
            JObject response = IxranexBaseModel.getJObject(syncItem.CommResult.response);
            origStep.Id = (int)response["id"];
            origStep.ClearDirty();
          }
        }
        break;

      case SyncOpType.UpdatedInLocal:
        syncItem.CommResult = CommService.getSvc().UpdateStep(origStep, skipNewMediaItem);
        if (isResultOK(syncItem.CommResult)) {
          origStep.ClearDirty();
        }
        break;

      case SyncOpType.DeletedInLocal:
        syncItem.CommResult = CommService.getSvc().DeleteStep(origStep);
        if (isResultOK(syncItem.CommResult)) {
          StepDeleted.Remove(origStep);
        }
        break;
      }

      // A successful request gives Success only if every present media child succeeded, otherwise
      // Warning. A failed request gives Failure with a classified error type, and a null result
      // gives Failure with ErrorType left untouched.
      if (syncItem.CommResult != null) {
        if (isResultOK(syncItem.CommResult)) {
          if (audioSync == null || audioSync.Status == SyncStatus.Success) {
            if (videoSync == null || videoSync.Status == SyncStatus.Success) {
              if (imageSync == null || imageSync.Status == SyncStatus.Success) {
                syncItem.Status = SyncStatus.Success;
              } else {
                syncItem.Status = SyncStatus.Warning;
              }
            } else {
              syncItem.Status = SyncStatus.Warning;
            }
          } else {
            syncItem.Status = SyncStatus.Warning;
          }
        } else {
          syncItem.Status = SyncStatus.Failure;
          SyncErrorType errType = SyncErrorType.None;
          if (syncItem.CommResult.isNetErr()) {
            errType = SyncErrorType.NetError;
          } else if (syncItem.CommResult.isServerErr()) {
            errType = SyncErrorType.ServerError;
          }
          syncItem.ErrorType = errType;
        }
      } else {
        syncItem.Status = SyncStatus.Failure;
      }

      // Re-marks the step dirty after the ClearDirty above whenever any media child did not
      // succeed, so the step still counts as locally changed.
      if (audioSync != null && audioSync.Status != SyncStatus.Success) {
        origStep.SetDirty();

      }
      if (videoSync != null && videoSync.Status != SyncStatus.Success) {
        origStep.SetDirty();

      }
      if (imageSync != null && imageSync.Status != SyncStatus.Success) {
        origStep.SetDirty();
      }
    }

    /// <summary>
    /// A base-video upload is a child whose parent model is this video. Because children run first,
    /// Base_video is replaced by the uploaded server copy before this video's own checks.
    /// </summary>
    private void ExecuteSyncItemVideo(SyncItem syncItem, MyBackgroundWorker worker) {
      if (syncItem.Children.Count > 0) {
        ExecuteSyncItems(syncItem.Children, worker);
      }

      ProgressReport pr = null;
      // pr exists only when a worker is given, and the CreateVideo call below passes
      // pr.HandleUploadProgress.
      if (worker != null)
        pr = new ProgressReport(syncItem, worker);

      if (worker != null) {
        worker.ReportProgress(0, syncItem);
      }
      IxranexVideo newModel = syncItem.SyncModel as IxranexVideo;
      // Only locally created videos with a negative id are uploaded; every other case ends with
      // status None. A marking video whose base video still has no server id (Id <= 0) ends as a
      // Warning, with no request sent.
      if (syncItem.OpType == SyncOpType.CreatedInLocal && newModel.Id < 0) {
        if (newModel.Base_video == null || newModel.Base_video.Id > 0) {
          syncItem.Status = SyncStatus.Executing;
          // The quota check uses limit and current for plain videos, and marking_video_limit and
          // marking_video_current for videos with a base. Upload is allowed only when limit >
          // current: 10 and 9 allow it, while 10 and 10 refuse it. A missing or unparsable field
          // is swallowed by the catch and counts as a refusal.
          syncItem.CommResult = CommService.getSvc().GetVideoCount();
          if (isResultOK(syncItem.CommResult)) {
            bool isAble2Upload = false;
            JObject response = IxranexBaseModel.getJObject(syncItem.CommResult.response);
            try {
              if (newModel.Base_video == null) {
                int limit = (int)response["limit"];
                int curr = (int)response["current"];
                if (limit > curr) {
                  isAble2Upload = true;
                }
              } else {
                int limit = (int)response["marking_video_limit"];
                int curr = (int)response["marking_video_current"];
                if (limit > curr) {
                  isAble2Upload = true;
                }
              }
            } catch {
            }
            if (isAble2Upload) {
              syncItem.CommResult = CommService.getSvc().CreateVideo(newModel, pr.HandleUploadProgress);
              if (isResultOK(syncItem.CommResult)) {
                JObject rsp = IxranexBaseModel.getJObject(syncItem.CommResult.response);
                IxranexVideo prevVideo = null;
                // The video built from the response replaces the reference on the parent,
                // whichever of the four model types it is. The replaced video then goes to
                // handleRemovedVideo. For any other parent type, NewModel is not set and null is
                // passed.
                IxranexVideo currVideo = new IxranexVideo(rsp);
                if (syncItem.ParentModel is IxranexClip) {
                  syncItem.NewModel = currVideo;
                  prevVideo = ((IxranexClip)syncItem.ParentModel).Video;
                  ((IxranexClip)syncItem.ParentModel).Video = currVideo;
                } else if (syncItem.ParentModel is IxranexManual) {
                  syncItem.NewModel = currVideo;
                  prevVideo = ((IxranexManual)syncItem.ParentModel).Video;
                  ((IxranexManual)syncItem.ParentModel).Video = currVideo;
                } else if (syncItem.ParentModel is IxranexStep) {
                  syncItem.NewModel = currVideo;
                  prevVideo = ((IxranexStep)syncItem.ParentModel).Video;
                  ((IxranexStep)syncItem.ParentModel).Video = currVideo;
                } else if (syncItem.ParentModel is IxranexVideo) {
                  syncItem.NewModel = currVideo;
                  prevVideo = ((IxranexVideo)syncItem.ParentModel).Base_video;
                  ((IxranexVideo)syncItem.ParentModel).Base_video = currVideo;
                }
                syncItem.Status = SyncStatus.Success;

                handleRemovedVideo(prevVideo);
              } else {
                syncItem.Status = SyncStatus.Failure;
                SyncErrorType errType = SyncErrorType.None;
                if (syncItem.CommResult.isNetErr()) {
                  errType = SyncErrorType.NetError;
                } else if (syncItem.CommResult.isServerErr()) {
                  errType = SyncErrorType.ServerError;
                }
                syncItem.ErrorType = errType;
              }
            } else {
              // A refused quota chooses its message by video kind and sets ErrorType to
              // VideoCount, which buildErrMessage later turns into its own section.
              if (newModel.Base_video == null) {
                syncItem.Message = Resources.SyncItemMessageVideoCountErr;
              } else {
                syncItem.Message = Resources.SyncItemMessageVideoCountErr1;
              }
              syncItem.Status = SyncStatus.Failure;
              syncItem.ErrorType = SyncErrorType.VideoCount;
            }
          } else {
            syncItem.Status = SyncStatus.Failure;
            SyncErrorType errType = SyncErrorType.None;
            if (syncItem.CommResult.isNetErr()) {
              errType = SyncErrorType.NetError;
            } else if (syncItem.CommResult.isServerErr()) {
              errType = SyncErrorType.ServerError;
            }
            syncItem.ErrorType = errType;
          }
        } else {
          syncItem.Status = SyncStatus.Warning;
        }
      } else {
        syncItem.Status = SyncStatus.None;
      }
    }

    /// <summary>
    /// Reports overall progress from CalcParcentage before and after the item, which requires a
    /// non-null worker. Item types with no case only produce those two reports.
    /// </summary>
    private void ExecuteSyncItem(SyncItem syncItem, MyBackgroundWorker worker) {
      if (syncItem != null) {
        worker.ReportProgress(CalcParcentage(), null);
        switch (syncItem.ItemType) {
        case SyncItemType.Audio:
          ExecuteSyncItemAudio(syncItem, worker);
          break;
        case SyncItemType.Clip:
          ExecuteSyncItemClip(syncItem, worker);
          break;
        case SyncItemType.Clipboard:
          ExecuteSyncItemClipboard(syncItem, worker);
          break;
        case SyncItemType.Cover:
          ExecuteSyncItemCover(syncItem, worker);
          break;
        case SyncItemType.Image:
          ExecuteSyncItemImage(syncItem, worker);
          break;
        case SyncItemType.Link:
          ExecuteSyncItemLink(syncItem, worker);
          break;
        case SyncItemType.Manual:
          ExecuteSyncItemManual(syncItem, worker);
          break;
        case SyncItemType.Step:
          ExecuteSyncItemStep(syncItem, worker);
          break;
        case SyncItemType.Video:
          ExecuteSyncItemVideo(syncItem, worker);
          break;
        }
        worker.ReportProgress(CalcParcentage(), null);
      }
    }

    /// <summary>
    /// A null list does nothing. Recursion through the per-type methods back into this loop gives
    /// the depth-first execution order.
    /// </summary>
    private void ExecuteSyncItems(SyncItems syncItems, MyBackgroundWorker worker) {
      if (syncItems != null) {
        foreach (SyncItem syncItem in syncItems) {
          ExecuteSyncItem(syncItem, worker);
        }
      }
    }

    /// <summary>
    /// Looks only at top-level Manual and Clipboard items. For a manual it checks only direct Step
    /// children and ignores Cover children, and every clipboard child is read as a clip. Local
    /// deletions that did not end in Success are added back to the deleted lists.
    /// </summary>
    private void PostExecSyncItems(SyncItems syncItems) {
      foreach (SyncItem manSyncItem in syncItems) {
        if (manSyncItem.ItemType == SyncItemType.Manual) {
          if (manSyncItem.OpType == SyncOpType.DeletedInLocal && manSyncItem.Status != SyncStatus.Success) {
            ManualDeleted.Add(manSyncItem.SyncModel as IxranexManual);
          }
          foreach (SyncItem stepSyncItem in manSyncItem.Children) {
            if (stepSyncItem.ItemType == SyncItemType.Cover) {
            } else if (stepSyncItem.ItemType == SyncItemType.Step) {
              if (stepSyncItem.OpType == SyncOpType.DeletedInLocal && stepSyncItem.Status != SyncStatus.Success) {
                StepDeleted.Add(stepSyncItem.SyncModel as IxranexStep);
              }
            }
          }
        } else if (manSyncItem.ItemType == SyncItemType.Clipboard) {
          foreach (SyncItem clipSyncItem in manSyncItem.Children) {
            IxranexClip syncClip = clipSyncItem.SyncModel as IxranexClip;
            if (clipSyncItem.OpType == SyncOpType.DeletedInLocal && clipSyncItem.Status != SyncStatus.Success) {
              ClipDeleted.Add(syncClip);
            }
          }
        }
      }
    }

    /// <summary>
    /// Order matters: the lists are cleared before execution, so the post pass leaves only this
    /// run's failed deletions in them. Failures are collected only after every item has finished.
    /// </summary>
    public void DoSyncItems(SyncItems syncItems, MyBackgroundWorker worker) {
      ManualDeleted.Clear();
      StepDeleted.Clear();
      ClipDeleted.Clear();

      ExecuteSyncItems(syncItems, worker);

      PostExecSyncItems(syncItems);

      CreateSyncReport(syncItems);
    }

    /// <summary>
    /// Walks the tree children-first. Only items with status Failure are collected; Warning items
    /// are not reported.
    /// </summary>
    private void CreateSyncItemReport(SyncItem syncItem, SyncItems errorItems) {
      if (syncItem != null) {
        if (syncItem.Children.Count > 0) {
          CreateSyncItemsReport(syncItem.Children, errorItems);
        }
        if (syncItem.Status == SyncStatus.Failure) {
          errorItems.Add(syncItem);
        }
      }
    }

    private void CreateSyncItemsReport(SyncItems syncItems, SyncItems errorItems) {
      if (syncItems != null) {
        foreach (SyncItem syncItem in syncItems) {
          CreateSyncItemReport(syncItem, errorItems);
        }
      }
    }

    /// <summary>
    /// Replaces errorSyncItems on every run. Sync2 reads the field after the dialog closes.
    /// </summary>
    private void CreateSyncReport(SyncItems syncItems) {
      this.errorSyncItems = new SyncItems();
      CreateSyncItemsReport(syncItems, this.errorSyncItems);
    }

    /// <summary>
    /// The worker and the item tree come from the DoWork sender and argument; either is null if it
    /// has a different type.
    /// </summary>
    private void DoSync2Work(object sender, DoWorkEventArgs e) {
      MyBackgroundWorker worker = sender as MyBackgroundWorker;
      SyncItems syncItems = e.Argument as SyncItems;
      DoSyncItems(syncItems, worker);
    }
    #endregion sync code execution 

    /// <summary>
    /// Only media with Id &lt;= 0 must exist as a local file. Each missing file adds one message
    /// with the manual title, or the no-title placeholder, plus the step number for step media. All
    /// checks run, so every missing file is listed.
    /// </summary>
    private bool checkVideoAudioFile(IxranexManual manual, List<string> errList) {
      bool ret = false;
      if (manual.Video != null && manual.Video.Id <= 0 && !File.Exists(manual.Video.File_name)) {
        string msg = String.Format(Resources.VideoFileNotFound3, String.IsNullOrEmpty(manual.Title) ? Resources.WatermarkNoTitle : manual.Title);
        errList.Add(msg);
        ret = true;
      }
      if (manual.Audio != null && manual.Audio.Id <= 0 && !File.Exists(manual.Audio.File_name)) {
        String msg = String.Format(Resources.AudioFileNotFound3, String.IsNullOrEmpty(manual.Title) ? Resources.WatermarkNoTitle : manual.Title);
        errList.Add(msg);
        ret = true;
      }
      if (manual.Steps != null) {
        foreach (IxranexStep step in manual.Steps) {
          if (step.Video != null && step.Video.Id <= 0 && !File.Exists(step.Video.File_name)) {
            string msg = String.Format(Resources.VideoFileNotFound2, String.IsNullOrEmpty(manual.Title) ? Resources.WatermarkNoTitle : manual.Title, step.StepNo);
            errList.Add(msg);
            ret = true;
          }
          if (step.Audio != null && step.Audio.Id <= 0 && !File.Exists(step.Audio.File_name)) {
            String msg = String.Format(Resources.AudioFileNotFound2, String.IsNullOrEmpty(manual.Title) ? Resources.WatermarkNoTitle : manual.Title, step.StepNo);
            errList.Add(msg);
            ret = true;
          }
        }
      }
      return ret;
    }

    /// <summary>
    /// Same check for a clip's own video and audio, using the clip-specific message formats.
    /// </summary>
    private bool checkVideoAudioFile(IxranexClip clip, List<string> errList) {
      bool ret = false;
      if (clip.Video != null && clip.Video.Id <= 0 && !File.Exists(clip.Video.File_name)) {
        string msg = String.Format(Resources.VideoFileNotFound4, String.IsNullOrEmpty(clip.Title) ? Resources.WatermarkNoTitle : clip.Title);
        errList.Add(msg);
        ret = true;
      }
      if (clip.Audio != null && clip.Audio.Id <= 0 && !File.Exists(clip.Audio.File_name)) {
        string msg = String.Format(Resources.AudioFileNotFound4, String.IsNullOrEmpty(clip.Title) ? Resources.WatermarkNoTitle : clip.Title);
        errList.Add(msg);
        ret = true;
      }
      return ret;
    }

    /// <summary>
    /// Uses |= rather than a short-circuit, so every manual and clip adds its messages even after a
    /// first hit.
    /// </summary>
    private bool checkVideoAudioFile(List<string> errList) {
      bool ret = false;
      foreach (IxranexManual manual in _manuals) {
        ret |= checkVideoAudioFile(manual, errList);
      }
      foreach (IxranexClip clip in Clipboards) {
        ret |= checkVideoAudioFile(clip, errList);
      }
      return ret;
    }

    /// <summary>
    /// Validation aborts come first, before any network work: manuals with too many steps, then
    /// media files missing on disk.
    /// </summary>
    private void Sync2() {
      IxranexManual[] invalidManuals = null;
            View.GaSendEvent(View.ScreenName, "Sync", null, 0);
      if (tooManySteps(ref invalidManuals)) {
        string msg0 = Resources.MessageTooManySteps;
        string msg1 = "";
        // Joins the offending titles with single spaces, using the placeholder for empty titles.
        // For example, "A" and an untitled manual give "A " followed by the placeholder.
        for (int i = 0; i < invalidManuals.Length; ++i) {
          if (i != 0) {
            msg1 += " ";
          }
          msg1 += String.IsNullOrEmpty(invalidManuals[i].Title) ? Resources.WatermarkNoTitle : invalidManuals[i].Title;
        }
        string msg = String.Format(msg0, msg1);
        MessageDialog mgsDlg = new MessageDialog(View, msg, "W010");
        mgsDlg.ShowDialog();
        return;
      }

      List<string> notFoundList = new List<string>();
      if (checkVideoAudioFile(notFoundList)) {
        StringBuilder sb = new StringBuilder();
        sb.AppendLine(Resources.MessageVideoAudioFileNotFound);
        sb.AppendLine();
        foreach (string f in notFoundList) {
          sb.AppendLine(f);
        }
        string msg = sb.ToString();
        MessageDialog msgDlg = new MessageDialog(View, msg, "W014");
        msgDlg.ShowDialog();
        return;
      }

      ManualCollection serverManuals = null;
      ClipCollection serverClips = null;
      RoomCollection serverRooms = null;
      CommServiceResult commResult = null;
      IxranexGroup newGroup = null;
      IxranexUser newUser = null;
      List<CommServiceResult> removedVideoResults = null;

      bool roomChanged = false;
      // Server data is fetched only when the network reports available, and a session problem
      // during the fetch ends the sync silently.
      bool? doSync = IsNetworkAvailable;
      if (doSync == true) {
        bool uploadedSessionNG;
        doSync = getServerData(ref newGroup, ref newUser, ref serverRooms, ref serverManuals, ref serverClips, ref commResult, ref removedVideoResults, out uploadedSessionNG, null);
        if (uploadedSessionNG) {
          return;
        }
      }
      // Without fresh server data the sync stops. If nothing is dirty it stops silently; only a
      // false result shows a dialog. The dialog text is: no network when there is no result, the
      // exception text for a network error, otherwise the server response message.
      if (doSync != true) {
        if (CountDirty() == 0) {
          return;
        }
        if (doSync == false) {
          MessageDialog msgDlg;
          string msg;
          if (commResult == null) {
            msg = Resources.MessageNoNetwork;
          } else if (commResult.isNetErr()) {
            msg = Resources.MessageNetworkErr1 + "\n\n" + QuadaNor.CommServiceResult.getExceptionMessage(commResult.ex);
          } else {
            msg = Resources.MessageServerError + "\n\n" + QuadaNor.CommServiceResult.getResponseMessage(commResult);
          }
          msgDlg = new MessageDialog(View, msg, "E016");
          msgDlg.ShowDialog();
        }
        return;
      } else {
        // Applies server group, user and room data. The data upgrade runs once, only when both
        // flags are set, and it clears both flags.
        Group = newGroup;
        User = newUser;
        roomChanged = checkRooms(serverRooms);
        if (needToUpgrade && gotServerData) {
          UpgradeData(serverManuals, serverClips, serverRooms, removedVideoResults);
          needToUpgrade = false;
          gotServerData = false;
        }

        // A root item of type None holds the top-level items. executingSyncItems refers to its
        // Children list while the dialog runs.
        SyncItem rootSyncItem = new SyncItem(null, SyncOpType.None, SyncItemType.None);
        executingSyncItems = rootSyncItem.Children;

        ListupSyncItems(rootSyncItem, serverManuals, serverClips);

        // The dialog opens only when there is something to sync. Errors collected during the run
        // are written to the trace, with any trace exception ignored, and then shown.
        if (executingSyncItems.Count > 0) {
          SyncDialog2 dlg = new SyncDialog2(View, executingSyncItems, DoSync2Work);
          dlg.ShowDialog();
          if (errorSyncItems != null && errorSyncItems.Count > 0) {
            string msg = buildErrMessage(Resources.SyncDialog2ErrorForSync);
            try {
              Trace.TraceError(msg);
            }
            catch {
            }
            MessageDialog msgDlg = new MessageDialog(View, msg, "E045");
            msgDlg.ShowDialog();
          }
        }
        // Shared sync state is reset before rooms are updated and the manual view is refreshed.
        errorSyncItems = null;
        executingSyncItems = null;
        if (roomChanged) {
          updateRooms(serverRooms);
        }
        CollectionViewSource.GetDefaultView(Manuals).Refresh();
      }
    }

    /// <summary>
    /// ORs the error types of all failed items into one flag set, then adds one fixed line per kind
    /// present. Only the VideoCount and NetError lines set needNewLine. For example,
    /// VideoCount|ServerError gives the header, a blank line, the video line, a blank line and the
    /// server line.
    /// </summary>
    private string buildErrMessage(string header) {
      bool needNewLine = false;
      StringBuilder sb = new StringBuilder();
      SyncErrorType errType = SyncErrorType.None;

      sb.AppendLine(header);
      sb.AppendLine();

      foreach (SyncItem errItem in errorSyncItems) {
        errType |= errItem.ErrorType;
      }

      if (errType.HasFlag(SyncErrorType.ImageData)) {
        sb.AppendLine(Resources.ExceptionImageData);
      }
      if (errType.HasFlag(SyncErrorType.AudioCount)) {
        sb.AppendLine(Resources.SyncDialog2ErrorAudioCount);
      }
      if (errType.HasFlag(SyncErrorType.VideoCount)) {
        if (needNewLine) {
          sb.AppendLine();
        }
        sb.AppendLine(Resources.SyncDialog2ErrorVideoCount);
        needNewLine = true;
      }
      if (errType.HasFlag(SyncErrorType.NetError)) {
        if (needNewLine) {
          sb.AppendLine();
        }
        sb.AppendLine(Resources.SyncDialog2ErrorNetErr);
        needNewLine = true;
      }
      if (errType.HasFlag(SyncErrorType.ServerError)) {
        if (needNewLine) {
          sb.AppendLine();
        }
        sb.AppendLine(Resources.SyncDialog2ErrorSvrErr);
      }
      return sb.ToString();
    }

    /// <summary>
    /// Both results are reset first, so an early return leaves uploadedManualResult null. The
    /// manual is fetched for editing by its FamilyId only when it has a server id above 0.
    /// </summary>
    private void DoUpload2WorkPre(object sender, DoWorkEventArgs e) {
      uploadedManualResult = null;
      uploadedSessionResult = null;

      uploadedSessionResult = CommService.getSvc().CheckSession(null);

      if (!postSessionResult1(uploadedSessionResult, User.Id)) {
        return;
      }

      IxranexManual um = e.Argument as IxranexManual;
      if (um != null) {
        if (um.Id > 0) {
          uploadedManualResult = CommService.getSvc().GetManual(um.FamilyId.ToString(), "edit");
        }
      }
    }

  }
}
