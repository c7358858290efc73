using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using QuadaNor.Model;
using QuadaNor.Dialog;
using Microsoft.Win32;
using System.Windows.Media.Imaging;
using System.IO;
using System.Threading;
using System.Windows.Threading;
using Newtonsoft.Json.Linq;
using QuadaNor.Properties;
using Resources = QuadaNor.Properties.Resources;
using System.Runtime.CompilerServices;
using ImageEditLib;

namespace QuadaNor.ViewModel {
	public partial class MainViewModel : ViewModelBase {
		/// <summary>
		/// Shows the disk-full dialog modally, owned by the given window or the main view when none
		/// is given. The shown flag is set before the dialog opens, so a second caller arriving
		/// while it is still open is already suppressed by showDiskFullMessageOnce.
		/// </summary>
		public void showDiskFullMessage(string errNo, Window owner = null) {
			if (owner == null) {
				owner = View;
			}
			this.diskFullDialogShown = true;
			// ShowDialog must run on the UI thread; from a worker thread the call is marshalled
			// with Invoke, which blocks the caller until the user closes the dialog.
			if (View.Dispatcher.CheckAccess()) {
				MessageDialog diskFullDialog = new MessageDialog(owner, Resources.MessageDiskFull, errNo);
				diskFullDialog.ShowDialog();
			} else {
				View.Dispatcher.Invoke(() => {
					MessageDialog diskFullDialog = new MessageDialog(owner, Resources.MessageDiskFull, errNo);
					diskFullDialog.ShowDialog();
				});
			}
		}

		/// <summary>
		/// Returns true only when this call opened the dialog. Once diskFullDialogShown is set,
		/// later disk-full errors stay silent because nothing here clears the flag.
		/// </summary>
		public bool showDiskFullMessageOnce(string errNo) {
			bool msgShown = false;
			if (!this.diskFullDialogShown) {
				showDiskFullMessage(errNo);
				msgShown = true;
			}
			return msgShown;
		}

		public void showDiskIoErrMessage(string errNo, Window owner=null) {
			if (owner == null) {
				owner = View;
			}
			this.diskIoErrorDialogShown = true;
			if (View.Dispatcher.CheckAccess()) {
				MessageDialog diskIoErrorDialog = new MessageDialog(owner, Resources.MessageDiskIoError, errNo);
				diskIoErrorDialog.ShowDialog();
			} else {
				View.Dispatcher.Invoke(() => {
					MessageDialog diskIoErrorDialog = new MessageDialog(owner, Resources.MessageDiskIoError, errNo);
					diskIoErrorDialog.ShowDialog();
				});
			}
		}

		/// <summary>
		/// Same once-only rule as the disk-full message, tracked by its own flag, so one disk-full
		/// dialog and one I/O-error dialog can each appear once.
		/// </summary>
		public void showDiskIoErrorOnce(string errNo) {
			if (!this.diskIoErrorDialogShown) {
				showDiskIoErrMessage(errNo);
			}
		}


		/// <summary>
		/// Capture-time variants carry no shown flag and always open a dialog, owned by the main
		/// view.
		/// </summary>
		public void showCapturedDiskFullMessage(string errNo) {
			if (View.Dispatcher.CheckAccess()) {
				MessageDialog diskFullDialog = new MessageDialog(View, Resources.MessageCaptureDiskFull, errNo);
				diskFullDialog.ShowDialog();
			} else {
				View.Dispatcher.Invoke(() => {
					MessageDialog diskFullDialog = new MessageDialog(View, Resources.MessageCaptureDiskFull, errNo);
					diskFullDialog.ShowDialog();
				});
			}
		}

		public void showCapturedDiskIoErrMessage(string errNo) {
			if (View.Dispatcher.CheckAccess()) {
				MessageDialog diskIoErrorDialog = new MessageDialog(View, Resources.MessageCaptureDiskIoError, errNo);
				diskIoErrorDialog.ShowDialog();
			} else {
				View.Dispatcher.Invoke(() => {
					MessageDialog diskIoErrorDialog = new MessageDialog(View, Resources.MessageCaptureDiskIoError, errNo);
					diskIoErrorDialog.ShowDialog();
				});
			}
		}



		/// <summary>
		/// Returns true when any manual, step or clip still refers to the video, either directly or
		/// through its Base_video. Each holder is matched four ways: same object, same uploaded
		/// content (Id &gt; 0 and equal Url_mp4_transcoded), same intermediate file name, or a
		/// Base_video matching in one of those ways. Deleting a file while any of these match would
		/// break a manual, step or clip that still plays it.
		/// </summary>
		public bool searchVideoUsed(IxranexVideo video) {
			bool isUsed = false;
			foreach (IxranexManual man in this._manuals) {
				if (man.Video != null) {
					// check object reference equality
					if (man.Video == video) {
						return true;
					}
					// check Id of video as uploaded content, because newly read manual.Video has different object on the same uploaded content
					if (man.Video.Id > 0 && man.Video.Url_mp4_transcoded == video.Url_mp4_transcoded) {
						return true;
					}
					// check filename of video as intermidate content, because newly added content should have different object on intermidiate file already generated
					if (man.Video.File_name == video.File_name) {
						return true;
					}
					// check base_video,  Base_video presented(not equal nil) means the video have permorfemed editing
					if (man.Video.Base_video != null) {
						// check link to base_video
						if (man.Video.Base_video == video) {
							return true;
						}
						// check Id of base_video as uploaded base_video content
						if (man.Video.Base_video.Id > 0 && man.Video.Base_video.Url_mp4_transcoded == video.Url_mp4_transcoded) {
							return true;
						}
						// check Filename of base_video as intermidiate base_video content
						if (man.Video.Base_video.File_name == video.File_name) {
							return true;
						}
					}
				}
				// check steps
				if (man.Steps != null) {
					foreach (IxranexStep step in man.Steps) {
						if (step.Video != null) {
							if (step.Video == video) {
								return true;
							}
							if (step.Video.Id > 0 && step.Video.Url_mp4_transcoded == video.Url_mp4_transcoded) {
								return true;
							}
							if (step.Video.File_name == video.File_name) {
								return true;
							}
							if (step.Video.Base_video != null) {
								if (step.Video.Base_video == video) {
									return true;
								}
								if (step.Video.Base_video.Id > 0 && step.Video.Base_video.Url_mp4_transcoded == video.Url_mp4_transcoded) {
									return true;
								}
								if (step.Video.Base_video.File_name == video.File_name) {
									return true;
								}
							}
						}
					}
				}
			}
			foreach (IxranexClip clip in this.clipboards) {
				if (clip.Video != null) {
					if (clip.Video == video) {
						return true;
					}
					if (clip.Video.Id > 0 && clip.Video.Url_mp4_transcoded == video.Url_mp4_transcoded) {
						return true;
					}
					if (clip.Video.File_name == video.File_name) {
						return true;
					}
					if (clip.Video.Base_video != null) {
						if (clip.Video.Base_video == video) {
							return true;
						}
						if (clip.Video.Base_video.Id > 0 && clip.Video.Base_video.Url_mp4_transcoded == video.Url_mp4_transcoded) {
							return true;
						}
						if (clip.Video.Base_video.File_name == video.File_name) {
							return true;
						}
					}
				}
			}
			return isUsed;
		}


		/// <summary>
		/// Deletes the video's local file only when no manual, step or clip still uses it. Delete
		/// failures are swallowed so cleanup never interrupts the caller.
		/// </summary>
		public void handleRemovedVideo(IxranexVideo video) {
			if (video == null) {
				return;
			}

			// Uploaded content with no local file has nothing to delete, so the usage search is
			// skipped.
			if (video.Id > 0 && String.IsNullOrEmpty(video.File_name)) {
				// uploaded content which does not have intermidiate content, like mp4 on server, but not downloaded
				return;
			}

			if (!searchVideoUsed(video)) {
				if (video.Id > 0) {
					if (File.Exists(video.File_name)) {
						try {
							File.Delete(video.File_name);
						} catch {
						}
					}
				} else {
					// Local-only videos are deleted only when isDtaGen is set; other local files
					// are left alone.
					if (video.isDtaGen && File.Exists(video.File_name)) {
						try {
							File.Delete(video.File_name);
						} catch {
						}
					}
				}
			}
		}

		/// <summary>
		/// Base_video is handled before the edited video, so both are checked against current
		/// usage. A null set is ignored.
		/// </summary>
		public void handleRemovedVideos(HashSet<IxranexVideo> unusedVideo) {
			if (unusedVideo != null) {
				foreach (IxranexVideo video in unusedVideo) {
					if (video.Base_video != null) {
						handleRemovedVideo(video.Base_video);
					}
					handleRemovedVideo(video);
				}
			}
		}

		// check whether step.Video is used on other object
		// if not, delete mp4 file generated when clip is captured
		public void handleRemovedVideos(IxranexStep step) {
			if (step != null && step.Video != null) {
				handleRemovedVideo(step.Video);			// Base_Videoが空白のステップについて削除
				// There are cases where Base_video and video are both exist in step.video
				if (step.Video.Base_video != null) {
					handleRemovedVideo(step.Video.Base_video);		// ステップの元データだったVideoクリップを編集しているのでそちらも削除
				}
			}
		}

		// check whether man.Video and steps.Video are used on other object
		// if not, delete mp4 file generated when clip is captured
		public void handleRemovedVideos(IxranexManual man) {
			if (man != null) {
				// The manual is passed as a step so its own Video and Base_video are handled the
				// same way as a step's.
				handleRemovedVideos((IxranexStep)man);		// check man.Video
				if (man.Steps != null) {
					foreach (IxranexStep step in man.Steps) {
						handleRemovedVideos(step);
					}
				}
			}
		}

		// delete mp4 file generated when clip is captured
		public void removeVideo(IxranexVideo video) {
			if (video == null) {
				return;
			}
			if (video.Id > 0 && String.IsNullOrEmpty(video.File_name)) {
				// uploaded content which does not have intermidiate content, like mp4 on server, but not downloaded
				return;
			}

			if (video.Id > 0) {
				if (File.Exists(video.File_name)) {
					try {
						File.Delete(video.File_name);
					} catch {
					}
				}
			} else {
				if (video.isDtaGen  && File.Exists(video.File_name)) {
					try {
						File.Delete(video.File_name);
					} catch {
					}
				}
			}
		}

		// delete mp4 file generated when clip is captured
		public void removeVideo(IxranexStep step) {
			if (step != null && step.Video != null) {
				removeVideo(step.Video);			// Base_Videoが空白のステップについて削除
				// There are cases where Base_video and video are both exist in step.video
				if (step.Video.Base_video != null) {
					removeVideo(step.Video.Base_video);		// ステップの元データだったVideoクリップを編集しているのでそちらも削除
				}
			}
		}
		public void removeVideos(IxranexManual man) {
			if (man != null) {
				removeVideo(man);
				if (man.Steps != null) {
					foreach (IxranexStep step in man.Steps) {
						removeVideo(step);
					}
				}
			}
		}
		/// <summary>
		/// Deletes files for every manual, step and clip without usage checks; each clip is passed
		/// in as a step.
		/// </summary>
		public void removeAllVideos() {
			if (this._manuals != null) {
				foreach (IxranexManual man in this._manuals) {
					removeVideos(man);
				}
			}
			if (this.Clipboards != null) {
				foreach (IxranexClip clip in this.Clipboards) {
					removeVideo(clip);
				}
			}
		}



		/// <summary>
		/// All commands below are created on first access and then cached in their backing fields.
		/// </summary>
		public ICommand TestCommand {
			get {
				if (testCommand != null)
					return testCommand;
				else
					return testCommand = new RelayCommand<object>(arg => {
						// Re-runs sorting and filtering of the manual list view without changing
						// the collection.
						System.Windows.Data.CollectionViewSource.GetDefaultView(this.Manuals).Refresh();
					}
					);
			}
		}

		public ICommand ReloadImageUser {
			get {
				if (reloadImageUser != null)
					return reloadImageUser;
				else
					return reloadImageUser = new RelayCommand(() => { reloadThumnail(this.User.Image); });
			}
		}

		public ICommand ReloadImageRooms {
			get {
				if (reloadImageRooms != null)
					return reloadImageRooms;
				else
					return reloadImageRooms = new RelayCommand(() => { reloadRoomImages(); });
			}
		}

		private void reloadRoomImages() {
			foreach (Model.IxranexRoom room in this.Rooms) {
				// Rooms with Status -1 are skipped here and in CrashImageData, so the reload and
				// crash tests cover the same set.
				if (room.Status != -1) {
					reloadThumnail(room.Image);
				}
			}
		}

		public ICommand ReloadImageManualList {
			get {
				if (reloadImageManualList != null)
					return reloadImageManualList;
				else
					return reloadImageManualList = new RelayCommand(() => { reloadManualListImages(); });
			}
		}

		private void reloadManualListImages() {
			foreach (Model.IxranexManual man in this.Manuals) {
				// aManual is skipped here and in CrashImageData.
				if (man != aManual) {
					reloadThumnail(man.Image);
				}
			}
		}

		public ICommand ReloadImageManual {
			get {
				if (reloadImageManual != null)
					return reloadImageManual;
				else
					return reloadImageManual = new RelayCommand(() => { reloadManualImages(); });
			}
		}

		/// <summary>
		/// The selected manual and its steps hold full URL images, so reloadUrl is used instead of
		/// the thumbnail reload.
		/// </summary>
		private void reloadManualImages() {
			if (this.SelectedManual != null) {
				reloadUrl(this.SelectedManual.Image);
				if (this.Steps != null) {
					foreach (Model.IxranexStep step in this.Steps) {
						reloadUrl(step.Image);
					}
				}
			}
		}

		public ICommand ReloadImageClips {
			get {
				if (reloadImageClips != null)
					return reloadImageClips;
				else
					return reloadImageClips = new RelayCommand(() => { reloadClipImages(); });
			}
		}

		private void reloadClipImages() {
			foreach (Model.IxranexClip clip in this.Clipboards) {
				reloadUrl(clip.Image);
			}
		}

		public ICommand ReloadImageAll {
			get {
				if (reloadImageAll != null)
					return reloadImageAll;
				else
					return reloadImageAll = new RelayCommand(() => { reloadAllImages(); });
			}
		}

		/// <summary>
		/// Covers the same images, in the same order, that CrashImageData replaces, so it can
		/// restore them after a crash test.
		/// </summary>
		private void reloadAllImages() {
			reloadThumnail(User.Image);
			reloadRoomImages();
			reloadManualListImages();
			reloadManualImages();
			reloadClipImages();
		}

		/// <summary>
		/// Destroy thumnailImage and regenerate again.
		/// </summary>
		/// <param name="ixranexImage"></param>
		private void reloadThumnail(IxranexImage ixranexImage) {
			if (ixranexImage != null && ixranexImage.sourceType == IxranexImage.SourceType.Url) {	// effective only on Image
				if (!IxranexImage.IsNullImage(ixranexImage.ThumbnailImage)
				    && ixranexImage.thumbnailData != null
					) {
					IxranexImageData ixranexImageData = ixranexImage.thumbnailData.Data;
					lock (ixranexImageData.lockObj) {
						ixranexImageData.RegenerateImage();
						ixranexImage.ThumbnailImage = ixranexImageData.bitmapSource;
					}
				}
			}
		}
		private void reloadUrl(IxranexImage ixranexImage) {
			if (ixranexImage != null && ixranexImage.sourceType == IxranexImage.SourceType.Url) {    // effective only on Image
				if (!IxranexImage.IsNullImage(ixranexImage.UrlImage)
					&& ixranexImage.urlData != null
				    ) {
					IxranexImageData ixranexImageData = ixranexImage.urlData.Data;
					lock (ixranexImageData.lockObj) {
						ixranexImageData.RegenerateImage();
						ixranexImage.UrlImage = ixranexImageData.bitmapSource;
					}
				}
			}
		}
		private void reloadUrlOrigin(IxranexImage ixranexImage) {
			if (ixranexImage != null && ixranexImage.sourceType == IxranexImage.SourceType.Url) {    // effective only on Image
				if (!IxranexImage.IsNullImage(ixranexImage.OriginImage)
					&& ixranexImage.originData != null
				    ) {
					IxranexImageData ixranexImageData = ixranexImage.originData.Data;
					lock (ixranexImageData.lockObj) {
						ixranexImageData.RegenerateImage();
						ixranexImage.OriginImage = ixranexImageData.bitmapSource;
					}
				}
			}
		}




		public ICommand CrashImages {
			get {
				if (crashImages != null)
					return crashImages;
				else
					return crashImages = new RelayCommand(() => { CrashImageData(); });
			}
		}


		/// <summary>
		/// Developer test that swaps displayed images for the IconFailure resource, to check that
		/// reloading restores them.
		/// </summary>
		private void CrashImageData() {
			BitmapSource bitmapFailure=(BitmapSource)View.FindResource("IconFailure");
			CrashThumbnailImage(User.Image, bitmapFailure);
			foreach (Model.IxranexRoom room in this.Rooms) {
				if (room.Status != -1) {
					CrashThumbnailImage(room.Image, bitmapFailure);
				}
			}
			foreach (Model.IxranexManual man in this.Manuals) {
				if (man != aManual) {
					CrashThumbnailImage(man.Image, bitmapFailure);
				}
			}
			if (this.SelectedManual != null) {
				CrashUrlImage(this.SelectedManual.Image, bitmapFailure);
				if (this.Steps != null) {
					foreach (Model.IxranexStep step in this.Steps) {
						CrashUrlImage(step.Image, bitmapFailure);
					}
				}
			}
			foreach (Model.IxranexClip clip in this.Clipboards) {
				CrashUrlImage(clip.Image, bitmapFailure);
			}
		}

		/// <summary>
		/// Images still showing the null image are left unchanged, matching the check in
		/// reloadThumnail, so only replaced images are restored.
		/// </summary>
		private void CrashThumbnailImage(IxranexImage ixranexImage, BitmapSource bitmapSource) {
			if (ixranexImage != null && ixranexImage.sourceType == IxranexImage.SourceType.Url) {	// effective only on Image
				if (!IxranexImage.IsNullImage(ixranexImage.ThumbnailImage)) {
					ixranexImage.ThumbnailImage = bitmapSource;
				}
			}
		}
		private void CrashUrlImage(IxranexImage ixranexImage, BitmapSource bitmapSource) {
			if (ixranexImage != null && ixranexImage.sourceType == IxranexImage.SourceType.Url) {    // effective only on Image
				if (!IxranexImage.IsNullImage(ixranexImage.UrlImage)) {
					ixranexImage.UrlImage = bitmapSource;
				}
			}
		}



		public ICommand CrashCommand {
			get {
				if (crashCommand != null)
					return crashCommand;
				else
					return crashCommand = new RelayCommand<object>(arg => {
						crash(arg);
					}
					);
			}
		}


		/// <summary>
		/// Developer commands selected by a string argument: 1 and 2 recurse into crashes, 3 and 4
		/// show version checks, 5 opens the news window, 6 and 7 open the import dialogs. The cast
		/// throws when arg is not a string; any other value does nothing.
		/// </summary>
		private void crash(object arg) {
			string val = (string)arg;
			if (val == "1") {
				crash1();
				return;
			} else if (val == "2") {
				crash2();
				return;
			} else if (val == "3") {
				VersionCheck v = new VersionCheck("1.5.99");
				v.Owner = View;
				v.ShowDialog();
				View.GaSendScreenName();
				return;
			} else if (val == "4") {
				VersionCheck v = new VersionCheck("1.0.6");
				v.Owner = View;
				v.ShowDialog();
				View.GaSendScreenName();
				return;
			} else if (val == "5") {
				NwswWindow nw = new NwswWindow();
				nw.Owner = View;
				nw.Show();
				return;
			} else if (val == "6") {
				ImportImageItems items = new ImportImageItems();
				DirectoryInfo di = new DirectoryInfo(@"C:\z_work\temp");
				foreach (FileInfo fi in di.EnumerateFiles("*.jpeg")) {
					ImportImageItem item = new ImportImageItem();
					item.IsSelected = true;
					item.FileName = fi.FullName;
					item.ImageData = new BitmapImage(new Uri(fi.FullName, UriKind.Absolute));
					items.Add(item);
				}
				ImportDialog importDialog = new ImportDialog(View, items);
				importDialog.ShowDialog();
				return;
			} else if (val == "7") {
				ImportSelect importSelect = new ImportSelect(View);
				importSelect.ShowDialog();
			}
		}
		/// <summary>
		/// crash1 and crash2 call each other and raise the level each time, so each entry point
		/// builds a few stack frames before the end is reached. From level 1, crash1 ends in crash1
		/// at level 5 and crash2 ends in crash2 at level 5.
		/// </summary>
		private void crash1(int level = 1) {
			if (level >= 5) {
				// The exception is thrown on a separate thread after a 500 ms delay, so it escapes
				// the UI thread's handlers and tests the unhandled-exception path.
				Thread th = new Thread(() => {
					Thread.Sleep(500); throw (new Exception());
				});
				th.IsBackground = true;	// set thread flag as non UI Thread
				th.Name = "Crash Test 1";
				th.Start();
			} else {
				crash2(level + 1);
			}
		}
		private void crash2(int level = 1) {
			if (level >= 5) {
				crashW.ShowDialog();

			} else {
				crash1(level + 1);
			}
		}
	}
}
