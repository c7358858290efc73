using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Diagnostics;
using System.Drawing;
using System.Net;
using System.IO;
using Newtonsoft.Json.Linq;
using System.ComponentModel;

using QuadaNor.Dialog;
using QuadaNor.Properties;
using QuadaNorLib;
using QuadaNor.Model;

namespace QuadaNor.ViewModel
{
    public partial class MainViewModel : ViewModelBase
    {
        private void stepDelete(object arg)
        {
            if (arg is ListBoxItem)
            {
                string msg;
                bool netWorkErr = false;
                if ((arg as ListBoxItem).Content is IxranexClip)
                {
                    IxranexClip clip = (arg as ListBoxItem).Content as IxranexClip;

					msg = String.Format(Resources.ConfirmMessage, Resources.Clipboard, (String.IsNullOrEmpty(clip.Title) ? Resources.WatermarkNoTitle : clip.Title));
                    ConfirmDialog cdialog = new ConfirmDialog(View, msg);
                    if (cdialog.ShowDialog() != true)
                    {
                        return;
                    }

                    View.GaSendEvent(View.ScreenName, "DeleteClip");

                    CommServiceResult result = null;
                    CommServiceResult sessionResult = null;
                    // An Id of zero or less means the clip was never saved to the server, so it is
                    // removed locally without a server call.
                    if (clip.Id <= 0)
                    {
                        Clipboards.Remove(clip);
                        handleRemovedVideos(clip);
                    }
                    else if (IsNetworkAvailable)
                    {
                        // The delegate runs while the BusyDialog is shown. If the session check
                        // fails, DeleteClipboard is not called and result stays null.
                        BusyDialog bd = new BusyDialog(View, Resources.BusyConnecting, delegate(object s, DoWorkEventArgs ea)
                        {
                            sessionResult = CommService.getSvc().CheckSession(null);
                            if (!postSessionResult1(sessionResult, User.Id))
                            {
                                return;
                            }
                            result = CommService.getSvc().DeleteClipboard(clip);
                        }, true);

                        bd.ShowDialog();

                        // A session check that failed with an exception counts as being offline,
                        // so the clip is queued for deletion instead of reporting an error.
                        if (!isResultOK(sessionResult))
                        {
                            if (sessionResult.ex != null)
                            {
                                netWorkErr = true;
                            }
                            else if (postSessionResult2(sessionResult, "E020"))
                            {
                                return;
                            }
                        }
                        else if (isResultOK(result))
                        {
                            Clipboards.Remove(clip);
                            handleRemovedVideos(clip);
                        }
                        else if (result != null && result.ex != null)
                        {
                            // An exception from the delete call also counts as a network problem,
                            // so the clip is queued.
                            netWorkErr = true;
                        }
                        else
                        {
                            string msgText;
                            if (result == null)
                            {
                                msgText = Resources.MessageNoNetwork;
                            }
                            else if (result.isNetErr())
                            {
                                msgText = Resources.MessageNetworkErr1 + "\n\n" + CommServiceResult.getExceptionMessage(result.ex);
                            }
                            else
                            {
                                msgText = Resources.MessageServerError1 + "\n\n" + CommServiceResult.getResponseMessage(result);
                            }

                            MessageDialog mdialog = new MessageDialog(View, msgText, "E003");
                            mdialog.ShowDialog();
                        }
                    }
                    else
                    {
                        netWorkErr = true;
                    }

                    // Queued clips are removed from the visible list at once and kept in
                    // ClipDeleted until the server can be reached.
                    if (netWorkErr)
                    {
                        ClipDeleted.Add(clip);
                        Clipboards.Remove(clip);
                        handleRemovedVideos(clip);
                    }
                }
                else if ((arg as ListBoxItem).Content is IxranexStep)
                {
                    IxranexStep step = (arg as ListBoxItem).Content as IxranexStep;
					msg = String.Format(Resources.ConfirmMessage, Resources.Step, (String.IsNullOrEmpty(step.Title) ? Resources.WatermarkNoTitle : step.Title));
                    ConfirmDialog cdialog = new ConfirmDialog(View, msg);
                    if (cdialog.ShowDialog() != true)
                    {
                        return;
                    }

                    View.GaSendEvent(View.ScreenName, "DeleteStep");

					// The owning family id is stored before removal so a later server deletion
					// knows which manual the step belonged to.
					if (step.Manual != null)
                    {
						step.delManualId = step.Manual.FamilyId;
                    }

					// Steps are always removed locally. Only steps with a server id are queued in
					// StepDeleted, and no server call is made here.
					if (step.Id > 0)
                    {
						StepDeleted.Add(step);
                    }

                    Steps.Remove(step);
                    handleRemovedVideos(step);
                }
            }
        }

		public ICommand ShowUrlCommand
		{
            get { return showUrlCommand ?? (showUrlCommand = new RelayCommand<object>(arg => 
                {
                    showUrl(arg);
                })); }
		}

        private void showUrl(object arg)
        {
            string msg;
            IxranexManual manual = arg as IxranexManual;
            if (manual == null)
            {
                return;
            }

            string server = CommService.getSvc().server;
            // An unpublished manual has no public page, so the server root opens instead. A
            // limited token, when present, takes the place of the family id in the link.
            if (manual.Publish_status != 0)
            {
                // 限定公開対応
                if (String.IsNullOrEmpty(manual.Limited_token))
                {
                    msg = server + "/contents/" + manual.FamilyId.ToString();
                }
                else
                {
                    msg = server + "/contents/" +  manual.Limited_token;
                }
            }
            else
            {
                msg = server;
            }

            System.Diagnostics.Process.Start(msg);
        }

        public ICommand ManualEditCommand
        {
            get { return manualEditCommand ?? (manualEditCommand = new RelayCommand<object>(arg => 
                    {
                        manualEdit(arg);
                    })); }
        }

        private void manualEdit(object arg)
        {
            IxranexManual manual = arg as IxranexManual;
            if (manual != null)
            {
                StepDetailDialog sdialog = new StepDetailDialog(View, manual, -1);
                sdialog.ShowDialog();
                View.GaSendScreenName();
            }
        }

        public ICommand ManualDeleteCommand
        {
            get { return manualDeleteCommand ?? (manualDeleteCommand = new RelayCommand<object>(arg =>
                    {
                        manualDelete(arg);
                    })); }
        }

        private void manualDelete(object arg)
        {
            IxranexManual manual = arg as IxranexManual;
            if (manual != null)
            {
                string msg = String.Format(Resources.ConfirmMessage, Resources.Manual, (String.IsNullOrEmpty(manual.Title) ? Resources.WatermarkNoTitle : manual.Title));
                ConfirmDialog cdialog = new ConfirmDialog(View, msg);
                if (cdialog.ShowDialog() != true)
                {
                    return;
                }

                View.GaSendEvent(View.ScreenName, "DeleteManual");

                bool netWorkErr = false;
                CommServiceResult result = null;
                CommServiceResult sessionResult = null;
                // A manual that was never saved is removed from both lists, and its room count is
                // lowered without a server call.
                if (manual.Id <= 0)
                {
                    Manuals.Remove(manual);
                    _manuals.Remove(manual);
                    setRoomCount(manual, -1);
                    handleRemovedVideos(manual);
                }
                else if (IsNetworkAvailable)
                {
                    BusyDialog bd = new BusyDialog(View, Resources.BusyConnecting, delegate(object s, DoWorkEventArgs ea)
                    {
                        sessionResult = CommService.getSvc().CheckSession(null);
                        if (!postSessionResult1(sessionResult, User.Id))
                        {
                            return;
                        }
                        result = CommService.getSvc().DeleteManual(manual);
                    }, true);
                    bd.ShowDialog();

                    if (!isResultOK(sessionResult))
                    {
                        if (sessionResult.ex != null)
                        {
                            netWorkErr = true;
                        }
                        else if (postSessionResult2(sessionResult, "E021"))
                        {
                            return;
                        }
                    }
                    else if (isResultOK(result))
                    {
                        Manuals.Remove(manual);
                        _manuals.Remove(manual);
                        setRoomCount(manual, -1);
                        handleRemovedVideos(manual);
                    }
                    else if (result != null && result.statusCode == HttpStatusCode.NotFound)
                    {
                        MessageDialog ndialog = new MessageDialog(View, Resources.MessageManualDeleted2, "W002", Resources.ConfirmTitle);
                        ndialog.ShowDialog();
                        Manuals.Remove(manual);
                        _manuals.Remove(manual);
                        setRoomCount(manual, -1);
                        handleRemovedVideos(manual);
                    }
                    else if (result != null && result.ex != null)
                    {
                        netWorkErr = true;
                    }
                    else
                    {
                        string msgText;
                        if (result == null)
                        {
                            msgText = Resources.MessageNoNetwork;
                        }
                        else if (result.isNetErr())
                        {
                            msgText = Resources.MessageNetworkErr1 + "\n\n" + CommServiceResult.getExceptionMessage(result.ex);
                        }
                        else
                        {
                            msgText = Resources.MessageServerError1 + "\n\n" + CommServiceResult.getResponseMessage(result);
                        }

                        MessageDialog mdialog = new MessageDialog(View, msgText, "E004");
                        mdialog.ShowDialog();
                    }
                }
                else
                {
                    netWorkErr = true;
                }

                // When offline, the manual is queued in ManualDeleted and removed locally. The
                // room count drops right away, even though the server delete comes later.
                if (netWorkErr)
                {
                    Manuals.Remove(manual);
                    _manuals.Remove(manual);
                    ManualDeleted.Add(manual);
                    setRoomCount(manual, -1);
                    handleRemovedVideos(manual);
                }
            }
        }

        public ICommand HelpCommand
        {
            get { return helpCommand ?? (helpCommand = new RelayCommand<object>(arg =>
                    {
                        View.GaSendEvent(View.ScreenName, "Help");
                        Process.Start("https://manuals.example/r/help");
                    })); }
        }

        public ICommand FullImageCommand
        {
            get { return fullImageCommand ?? (fullImageCommand = new RelayCommand<object>(arg =>
                    {
                        IxranexStep step;
                        if (arg is ListBoxItem)
                        {
                            step = (IxranexStep)(arg as ListBoxItem).Content;
                        }
                        else
                        {
                            step = (IxranexStep)arg;
                        }

                        // The cast above throws if the argument is neither a ListBoxItem holding a
                        // step nor a step. The full view opens only for a real image.
                        if (!IxranexImage.IsNullImage(step.Image.UrlImage))
						{
                            View.GaSendEvent(View.ScreenName, "ShowFullImage");
							View.fullImage.Source = step.Image.UrlImage;
							View.fullImageGrid.Visibility = Visibility.Visible;
						}
                    })); }
        }

        public ICommand PlayVideoCommand
        {
            get { return playVideoCommand ?? (playVideoCommand = new RelayCommand<object>(arg =>
                    {
                        IxranexStep step;
                        if (arg is ListBoxItem)
                        {
                            step = (IxranexStep)(arg as ListBoxItem).Content;
                        }
                        else
                        {
                            step = (IxranexStep)arg;
                        }

                        if (step.Video != null)
                        {
                            // A video with a server id can play without a local file. A local-only
                            // video needs its file on disk. When that file is missing, the video
                            // is detached from the step after the message.
                            if (step.Video.Id > 0 || System.IO.File.Exists(step.Video.File_name))
                            {
                                VideoPlayer player = new VideoPlayer(View, step);
                                player.ShowDialog();
                            }
                            else
                            {
                                MessageDialog mdialog = new MessageDialog(View, Resources.VideoFileNotFound1, "E047");
                                mdialog.ShowDialog();
                                step.Video = null;
                            }
                        }
            })); }
        }

        public ICommand UpdateCheckCommand
        {
            get { return updateCheckCommand ?? (updateCheckCommand = new RelayCommand(() =>
                    {
                        updateCheck();
                    })); }
        }

        internal void updateCheck()
        {
            // The version dialog is given WebDtaVersion and owned by the main view, so it stays
            // modal over it.
            Window vdialog = new VersionCheck(WebDtaVersion);

            vdialog.Owner = View;

            vdialog.ShowDialog();
            View.GaSendScreenName();
        }

        public ICommand DownloadDtaCommand
        {
            get { return downloadDtaCommand ?? (downloadDtaCommand = new RelayCommand(() =>
                    {
                        View.GaSendEvent("VersionCheck", "DownloadDta");
                        Process.Start("https://manuals.example/function/dta/");
                    })); }
        }

        public ICommand UnpublishCommand
        {
            get { return unpublishCommand ?? (unpublishCommand = new RelayCommand<object>(arg =>
            {
                unpublish(arg as IxranexManual);
            })); }
        }

        public ICommand PublishCommand
        {
            get { return publishCommand ?? (publishCommand = new RelayCommand<object>(arg =>
            {
                publish2(arg as IxranexManual);
            })); }
        }

        public ICommand LimitedPublishCommand
        {
            get { return limitedPublishCommand ?? (limitedPublishCommand = new RelayCommand<object>(arg =>
            {
                publish2(arg as IxranexManual, true);
            })); }
        }

        /// <summary>
        /// Unpublishing needs a network connection and a valid session. Without a connection the
        /// user is told and nothing is queued, unlike deletion.
        /// </summary>
        private void unpublish(IxranexManual m)
        {
            CommServiceResult sessionResult = null;
            CommServiceResult unpublishResult = null;

            if (m == null)
            {
                return;
            }

            if (!IsNetworkAvailable)
            {
                MessageDialog mdialog = new MessageDialog(View, Resources.MessageNoNetwork, "E007");
                mdialog.ShowDialog();
                return;
            }

            BusyDialog bd = new BusyDialog(View, Resources.BusyUpdating, delegate(object s, DoWorkEventArgs ea)
            {
                sessionResult = CommService.getSvc().CheckSession(null);
                if (!postSessionResult1(sessionResult, User.Id))
                {
                    return;
                }
                unpublishResult = CommService.getSvc().UnpublishContent(m);
            }, true);
            bd.ShowDialog();

            // postSessionResult2 runs first so its own handling can end the command. Any other
            // session failure then returns silently, before the unpublish result is looked at.
            if (postSessionResult2(sessionResult, "E023"))
            {
                return;
            }

            if (!isResultOK(sessionResult))
            {
                return;
            }

            View.GaSendEvent(View.ScreenName, "Unpublish");

            if (isResultOK(unpublishResult))
            {
				// Dirty tracking is paused so that clearing the publish state is not treated as a
				// local edit to upload.
				m.StopDirtyTraking();
				m.Publish_status = 0;
                // The limited token is cleared along with the status, so showUrl falls back to the
                // server root.
                m.Limited_token = null;
				m.StartDirtyTracking();
            }
            else
            {
                string msg;
                if (unpublishResult == null)
                {
                    msg = Resources.MessageNoNetwork;
                }
                else if (unpublishResult.isNetErr())
                {
                    msg = Resources.MessageNetworkErr1 + "\n\n" + CommServiceResult.getExceptionMessage(unpublishResult.ex);
                }
                else
                {
                    msg = Resources.MessageServerError1 + "\n\n" + String.Format(Resources.PublishUnpublishError, unpublishResult.response);
                }

                MessageDialog mdialog = new MessageDialog(View, msg, "E008");
                mdialog.ShowDialog();
            }
        }

        /// <summary>
        /// Publishes a manual, or republishes it with limited set. The session is checked first. A
        /// dirty manual is then created or fetched on the server, edit conflicts are resolved, and
        /// its data is synced. The manual is published only if it passes checkPublish.
        /// </summary>
        private void publish(IxranexManual m, bool limited = false)
        {
            CommServiceResult publishResult = null;
            CommServiceResult unpublishResult = null;
            CommServiceResult beforeResult = null;
            IxranexManual beforeM = null;

            if (m == null)
            {
                return;
            }

            if (!IsNetworkAvailable)
            {
                MessageDialog mdialog = new MessageDialog(View, Resources.MessageNoNetwork, "E009");
                mdialog.ShowDialog();
                return;
            }

            CommServiceResult sessionResult = null;
            BusyDialog sbd = new BusyDialog(View, Resources.BusyUpdating, delegate(object s, DoWorkEventArgs ea)
            {
                sessionResult = CommService.getSvc().CheckSession(null);
                // The session result is judged after the dialog closes, by postSessionResult2 and
                // isResultOK below. Both must pass before anything else happens.
                postSessionResult1(sessionResult, User.Id);
            }, true);
            sbd.ShowDialog();

            if (postSessionResult2(sessionResult, "E024"))
            {
                return;
            }

            if (!isResultOK(sessionResult))
            {
                return;
            }

            // The step limit is checked after the session check but before any server write, so a
            // manual with too many steps is never uploaded or published.
            if (m.Steps.Count > m.Max_Steps)
            {
                string mesg = Resources.MessageTooManyStepsManual;
                string title = (String.IsNullOrEmpty(m.Title) ? Resources.WatermarkNoTitle : m.Title);
                string msg = String.Format(mesg, title);
                MessageDialog mdialog = new MessageDialog(View, msg, "W005");
                mdialog.ShowDialog();
                return;
            }

            View.GaSendEvent(View.ScreenName, "Publish");

            BusyDialog bd = new BusyDialog(View, Resources.BusyUpdating, delegate(object s, DoWorkEventArgs ea)
            {
                if (m.IsDirty)
                {
                    // ローカル更新情報有

					if (m.Id == 0)
					{
						// 新規
						beforeResult = CommService.getSvc().CreateManual(m, m.RoomId, SkipMediaItem.None);
						if (isResultOK(beforeResult))
						{
                            IxranexVideo oldVideo = m.Video;
							IxranexManual manual2 = new IxranexManual(IxranexBaseModel.getJObject(beforeResult.response), false, ImagePriority.Low, ImagePriority.Medium, ImagePriority.Medium);
							m.Copy(manual2);
                            // Copy takes the step count from the server reply. It is set again
                            // from the local steps so checkPublish sees the real count.
                            m.Step_count = m.Steps.Count;
                            if (oldVideo != null)
                            {
                                handleRemovedVideo(oldVideo);
                            }
						}                       
					}
					else
					{
						beforeResult = CommService.getSvc().GetManual(m.FamilyId.ToString(), "edit");
					}

                    if (isResultOK(beforeResult))
                    {
						// The first element that getSteps returns is the manual itself, followed
						// by its steps. That is why it is cast to IxranexManual here and skipped
						// in the loop further down.
						IxranexStep[] beforeSteps = IxranexStep.getSteps(beforeResult.response, m, false, ImagePriority.None, ImagePriority.None, ImagePriority.None);
						beforeM = beforeSteps[0] as IxranexManual;

						// This is a conflict only when the server copy was edited after the local
						// copy. An equal or older server timestamp falls to the else branch and
						// the local data is uploaded without asking.
						if (m.Content_lastedit < beforeM.Content_lastedit)
						{
                            // ローカルよりサーバの方が新しい   
                            EnumConflictAction conflictAction = EnumConflictAction.NotYetSpecified;

							// This delegate runs on the BusyDialog worker, not the UI thread.
							// Dialogs must be created through the application dispatcher, and
							// Invoke blocks until the user closes the conflict dialog, so
							// conflictAction is set before it is read below.
							System.Windows.Application.Current.Dispatcher.Invoke(new Action(() =>
							{
								string msg = String.Format(Resources.ConflictManual, (String.IsNullOrEmpty(m.Title) ? Resources.WatermarkNoTitle : m.Title));
								ConflictDialog cdialog = new ConflictDialog(View, msg, false);
								cdialog.ShowDialog();
								View.GaSendScreenName();
								conflictAction = cdialog.ConflictAction;
							}));

							// To keep the local data, steps that exist on the server but not
							// locally are queued for deletion. Local steps the server does not
							// know get Id 0, so the sync sends them as new steps.
							if (conflictAction == EnumConflictAction.UseLocalData)
							{
								StepCollection sc = new StepCollection(beforeSteps);
								bool first = true;

								foreach (IxranexStep step in sc)
								{
									// Skip element 0 because it is the manual, not a step.
									if (first)
									{
										first = false;
										continue;
									}
									else if (m.Steps.Search(step.Id) == null)
									{
										step.delManualId = step.Manual.FamilyId;
										StepDeleted.Add(step);
									}
								}
								foreach (IxranexStep step in m.Steps)
								{
									if (sc.Search(step.Id) == null)
									{
										step.Id = 0;
										// Only set the flag once. Calling SetDirty for every reset
										// step would repeat the same change.
										if (!m.Steps.IsDirty)
										{
											m.Steps.SetDirty();
										}
									}
								}

								int cntImg1 = 0;
								int cntThum1 = 0;
								synOneManual(null, ref cntImg1, cntThum1, m, true);
							}
							else if (conflictAction == EnumConflictAction.UseServerData)
							{
								int cntImg2 = 0;
								int cntThum2 = 0;
								synOneManualDownload(null, ref cntImg2, cntThum2, m);
								m.isUseLocal = true;
								m.tmp_content_lastedit = beforeM.Content_lastedit;
							}
						}
						else
						{
							int cntImg = 0;
							int cntThum = 0;
							synOneManual(null, ref cntImg, cntThum, m, true);
							// There was no conflict, so the local copy was uploaded. The server
							// timestamp read before the upload is kept for later comparisons.
							m.isUseLocal = false;
							m.tmp_content_lastedit = beforeM.Content_lastedit;
						}
					}
                    else
                    {
                        // A clean 404 with no exception means the manual was deleted on the
                        // server. It is dropped locally instead of being reported as an error.
                        if (beforeResult != null && beforeResult.ex == null && beforeResult.statusCode == HttpStatusCode.NotFound)
                        {
                            System.Windows.Application.Current.Dispatcher.Invoke(new Action(() =>
                            {
                                string msg = String.Format(Resources.MessageManualDeleted, (String.IsNullOrEmpty(m.Title) ? Resources.WatermarkNoTitle : m.Title));
                                MessageDialog mdialog = new MessageDialog(View, msg, "W006");
                                mdialog.ShowDialog();
                            }));

                            _manuals.Remove(m);
                            Manuals.Remove(m);
                            handleRemovedVideos(m);
                        }
                        else
                        {
                            // 更新失敗
                            System.Windows.Application.Current.Dispatcher.Invoke(new Action(() =>
                            {
                                string msg;
                                if (beforeResult == null)
                                {
                                    msg = Resources.MessageNoNetwork;
                                }
                                else if (beforeResult.isNetErr())
                                {
                                    msg = Resources.MessageNetworkErr1 + "\n\n" + CommServiceResult.getExceptionMessage(beforeResult.ex);
                                }
                                else
                                {
                                    msg = Resources.MessageServerError1 + "\n\n" + String.Format(Resources.PublishPublishError, beforeResult.response);
                                }
                                MessageDialog mdialog = new MessageDialog(View, msg, "E010");
                                mdialog.ShowDialog();
                            }));
                        }
                        // When the fetch or create fails, publishing stops here, so a dirty manual
                        // is never published without being synced first.
                        return;
                    }
                }

                // ローカル更新情報無
                if (checkPublish(m))
                {
                    // A manual that is already published is unpublished first and then published
                    // again. If the unpublish fails, the publish is not attempted.
                    if (m.Publish_status != 0)
                    {
                        unpublishResult = CommService.getSvc().UnpublishContent(m);
                        if (!isResultOK(unpublishResult))
                        {
                            System.Windows.Application.Current.Dispatcher.Invoke(new Action(() =>
                            {
                                string msg;
                                if (unpublishResult == null)
                                {
                                    msg = Resources.MessageNoNetwork;
                                }
                                else if (unpublishResult.isNetErr())
                                {
                                    msg = Resources.MessageNetworkErr1 + "\n\n" + CommServiceResult.getExceptionMessage(unpublishResult.ex);
                                }
                                else
                                {
                                    msg = Resources.MessageServerError1 + "\n\n" + String.Format(Resources.PublishUnpublishError, unpublishResult.response);
                                }
                                MessageDialog mdialog = new MessageDialog(View, msg, "E011");
                                mdialog.ShowDialog();
                            }));
                            return;
                        }
                    }

                    publishResult = CommService.getSvc().PublishContent(m, false, false, false, null);
                    if (isResultOK(publishResult))
                    {
                        JObject jo = IxranexBaseModel.getJObject(publishResult.response);
						// Tracking is paused so that setting the publish fields from the server
						// reply does not mark the manual as locally edited.
						m.StopDirtyTraking();

						// If the reply lacks family, publish_status or limited_token, the
						// exception is swallowed. Fields assigned before the failure keep their
						// new values and the rest keep their old ones.
						try
						{
							m.Publish_status = (int)jo["family"]["publish_status"];
                            // 限定公開対応
                            m.Limited_token = (string)jo["family"]["limited_token"];
						}
						catch
						{
						}                        

						m.StartDirtyTracking();

						System.Windows.Application.Current.Dispatcher.Invoke(new Action(() =>
						{
							string msg = Resources.PublishOpenMessage;
							ConfirmDialog cdialog = new ConfirmDialog(View, msg);
							// The public page opens only if the user agrees. showUrl builds the
							// link from the status and token just stored.
							if (cdialog.ShowDialog() == true)
							{
								showUrl(m);
							}
						}));
					}
                    else
                    {
                        // 公開失敗
                        System.Windows.Application.Current.Dispatcher.Invoke(new Action(() =>
                        {
                            string msg;
                            if (publishResult == null)
                            {
                                msg = Resources.MessageNoNetwork;
                            }
                            else if (publishResult.isNetErr())
                            {
                                msg = Resources.MessageNetworkErr1 + "\n\n" + CommServiceResult.getExceptionMessage(publishResult.ex);
                            }
                            else
                            {
                                msg = Resources.MessageServerError1 + "\n\n" + String.Format(Resources.PublishPublishError, publishResult.response);
                            }

                            MessageDialog mdialog = new MessageDialog(View, msg, "E012");
                            mdialog.ShowDialog();
                        }));
                    }
                }
                else
                {
                    System.Windows.Application.Current.Dispatcher.Invoke(new Action(() =>
                    {
                        MessageDialog mdialog = new MessageDialog(View, Resources.PublishPublishChkError, "W007");
                        mdialog.ShowDialog();
                    }));
                }
            }, true);

            bd.ShowDialog();
        }

        /// <summary>
        /// A manual can be published only if it has a title, a real image and at least one step,
        /// and every loaded step also has a title and an image. Step_count is checked even when
        /// Steps is null.
        /// </summary>
        private bool checkPublish(IxranexManual m)
        {
            if (String.IsNullOrEmpty(m.Title))
            {
                return false;
            }

            if (m.Image == null || m.Image == IxranexImage.getNoImage())
            {
                return false;
            }

            if (m.Step_count == 0)
            {
                return false;
            }

            if (m.Steps != null)
            {
                foreach (IxranexStep s in m.Steps)
                {
                    if (String.IsNullOrEmpty(s.Title))
                    {
                        return false;
                    }

                    if (s.Image == null || s.Image == IxranexImage.getNoImage())
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Opens the settings dialog. The restart notice is shown only when the dialog was accepted
        /// and it reports that a restart is needed.
        /// </summary>
        private void settings()
        {
            SettingsDialog sdialog = new SettingsDialog();
            sdialog.Owner = View;
            bool? dialogResult = sdialog.ShowDialog();
            View.GaSendScreenName();
            if (dialogResult == true && sdialog.IsNeedToReboot == true)
            {
                String msg = Resources.SettingMessage;
                MessageDialog mdialog = new MessageDialog(View, msg, "W008", Resources.ConfirmTitle);
                mdialog.ShowDialog();
            }
        }
	}
}
