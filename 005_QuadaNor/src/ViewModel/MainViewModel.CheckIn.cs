using System;
using QuadaNor.Properties;
using System.Windows;
using System.ComponentModel;
using System.Net;
using System.Collections.Generic;
using QuadaNor.Dialog;
using QuadaNor.Model;
using Newtonsoft.Json.Linq;
using static System.Diagnostics.Debug;
using System.Threading;
using QuadaNorLib;

namespace QuadaNor.ViewModel
{
    public partial class MainViewModel : ViewModelBase
    {
        /// <summary>
        /// Returns null when no server version is known yet, true when the server version is newer
        /// than this build, and false otherwise.
        /// </summary>
        internal Boolean? UpdatedDtaAvailable()
        {
            var newDta = false;

            if (string.IsNullOrEmpty(WebDtaVersion))
            {
                return null;
            }

            int maj = Version.Major;
            int min = Version.Minor;
            int rev = Version.Revision;

            // Only the first three dot-separated parts are compared, as major, minor and revision.
            // A part that is not a number counts as 0, so "3.x.2" compares as 3.0.2.
            string[] webVers = WebDtaVersion.Split('.');

            int[] webVer = { 0, 0, 0 };
            int j = 0;
            foreach (string sw in webVers)
            {
                int iTmp;
                if (j < webVer.Length && int.TryParse(sw, out iTmp))
                {
                    webVer[j] = iTmp;
                }
                j++;
            }

            // The comparison is lexicographic, so the first differing part decides. For example,
            // server "2.4.1" against local 2.3.9 gives true because 4 > 3, and "2.3.9" against
            // 2.3.9 gives false.
            if (webVer[0] > maj ||
                (webVer[0] == maj && webVer[1] > min) ||
                (webVer[0] == maj && webVer[1] == min && webVer[2] > rev))
            {
                newDta = true;
            }

            return newDta;
        }

        /// <summary>
        /// Expects an object[] of { bool dtaUpdate, int userId, int groupId } in that order, since
        /// the casts below depend on it. This runs on a worker thread, so every UI or
        /// bound-property change goes through the dispatcher.
        /// </summary>
        internal void DtaUserGroupUpdate(object data)
        {
            CommServiceResult reasonResult;
            var param = (object[])data;

            var dtaUpdate = (bool)param[0];
            var userId = (int)param[1];
            var groupId = (int)param[2];

            if (dtaUpdate)
            {
                CommServiceResult dtaVersionResult = null;

                // When offline, the last stored web version is kept and compared instead.
                if (isNetworkAvailable)
                {
                    dtaVersionResult = CommService.getSvc().GetDtaVersion();
                    if (isResultOK(dtaVersionResult))
                    {
                        var jDtaVersion = JObject.Parse(dtaVersionResult.response);
                        if (jDtaVersion["dta_version"] != null)
                        {
                            var tmp = (string)jDtaVersion["dta_version"];
                            if (tmp != null)
                            {
                                webDtaVersion = tmp;
                            }
                        }
                    }
                }

                Boolean? newDta = UpdatedDtaAvailable();

                if (newDta == true)
                {
                    // The prompt is suppressed only when "do not show" is set and the skipped
                    // version equals the one now offered. A newer server version shows the prompt
                    // again.
                    if (!Settings.Default.VersionDoNotShowUpdate || !(Settings.Default.VersionSkipNo == WebDtaVersion))
                    {
                        // Waits until the main window owns no other windows, so the update prompt
                        // never stacks on an open dialog. The window count is read once a minute
                        // and only on the UI thread.
                        int openWindow = 1;
                        while (openWindow != 0)
                        {
                            Application.Current.Dispatcher.Invoke(() =>
                            {
                                openWindow = View.OwnedWindows.Count;
                            }, System.Windows.Threading.DispatcherPriority.Normal);
                            if (openWindow == 0)
                            {
                                Application.Current.Dispatcher.Invoke(() =>
                                {
                                    updateCheck();
                                }, System.Windows.Threading.DispatcherPriority.Normal);
                                break;
                            }
                            Thread.Sleep(60000);
                        }
                    }
                }
            }

            IxranexUser userTmp = null;
            IxranexGroup groupTmp = null;

            // A zero id means the user should not be refreshed.
            if (userId != 0)
            {
                CommServiceResult user = CommService.getSvc().GetUser(userId);

                // The refreshed user replaces the current one only if the ids still match. This
                // keeps a result that arrives after a sign-out or account switch from overwriting
                // the newer account.
                if (User != null && isResultOK(user))
                {
                    JObject jUser = IxranexBaseModel.getJObject(user.response);

                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        userTmp = new IxranexUser(jUser);
                        if (User != null && User.Id == userTmp.Id)
                        {
                            User = userTmp;
                        }
                    }, System.Windows.Threading.DispatcherPriority.Normal);

                    // userTmp is assigned inside the synchronous Invoke above, so it is set here.
                    // An account now marked as guest or premium_guest is signed out, and its
                    // stored token and cookie are cleared before the user is told.
                    if (userTmp.Authority_to_group == "guest" || userTmp.Authority_to_group == "premium_guest")
                    {
                        reasonResult = new CommServiceResult("TMP:guestUser");
                        reasonResult.statusCode = HttpStatusCode.Forbidden;
                        reasonResult.response = Resources.GuestUserError;
                        CommService.getSvc().CheckOut();
                        CommService.getSvc().checked_in = false;
                        CommService.getSvc().setSession(null, null, null);
                        Settings.Default.authenticityToken = null;
                        Settings.Default.CheckInCookie = null;

                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            MessageDialog dlg = new MessageDialog(View, reasonResult.response, "E039");
                            dlg.ShowDialog();
                            View.GaSendEvent(View.ScreenName, "CheckOut");
                            ((App)Application.Current).tracker.UserID = null;
                            resetData();

                            // After a guest sign-out the user is offered a new sign-in, and the
                            // window closes if they decline. The method returns so the group is
                            // not refreshed for an account that is gone.
                            if (!View.CheckIn())
                            {
                                View.Close();
                            }
                        }, System.Windows.Threading.DispatcherPriority.Normal);
                        return;
                    }
                }
            }
            // A zero id means the group should not be refreshed. As with the user, the new group
            // is applied only when its id matches the current group.
            if (groupId != 0)
            {
                CommServiceResult group = CommService.getSvc().GetGroup(groupId);

                if (Group != null && isResultOK(group))
                {
                    JObject jGroup = IxranexBaseModel.getJObject(group.response);

                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        groupTmp = new IxranexGroup(jGroup["group"]);
                        if (Group != null && Group.Id == groupTmp.Id)
                        {
                            Group = groupTmp;
                        }
                    }, System.Windows.Threading.DispatcherPriority.Normal);
                }
            }
        }

        /// <summary>
        /// Signs in with a group name, user id and password, then loads rooms, all manual pages and
        /// the clipboard behind a busy dialog. Returns true only when every call succeeded and the
        /// user is not a guest. reasonResult then holds null on success, or the first failing step
        /// on failure.
        /// </summary>
        internal bool CheckIn3(string groupName, string userId, string password, ref CommServiceResult reasonResult)
        {
            CommServiceResult checkin = null;
            CommServiceResult manuallist = null;
            CommServiceResult clipboard = null;
            CommServiceResult roomlist = null;
            CommServiceResult dtaVersion = null;

            // Starts as true so that any exit before the guest check counts as not cleared. The
            // error chain below checks checkin first, so an early sign-in failure is still
            // reported as such.
            var guestUser = true;

            IxranexUser userTmp = null;
            IxranexGroup groupTmp = null;
            ManualCollection manualsTmp = null;

            BusyDialog busy = new BusyDialog(this.View, Resources.BusyCheckIn, (s, ea) =>
            {
                var backgroundWorker = s as BackgroundWorker;

                checkin = CommService.getSvc().CheckIn(groupName, userId, password, Settings.Default.GUID, Settings.Default.GUID2);
                backgroundWorker.ReportProgress(25);
                if (!isResultOK(checkin))
                {
                    return;
                }

                // A failed version lookup is ignored and does not stop sign-in.
                dtaVersion = CommService.getSvc().GetDtaVersion();
                if (isResultOK(dtaVersion))
                {
                    // dtaの最新バージョンを格納する
                    JObject jDtaVersion = JObject.Parse(dtaVersion.response);
                    if (jDtaVersion["dta_version"] != null)
                    {
                        var tmp = (string)jDtaVersion["dta_version"];
                        if (tmp != null)
                        {
                            webDtaVersion = tmp;
                        }
                    }
                }

                JObject jResult = IxranexBaseModel.getJObject(checkin.response);

                userTmp = new IxranexUser(jResult["owner"]["user"]);
                // Guest accounts are checked out on the server at once. The dialog still closes
                // normally and the guestUser flag produces the Forbidden result.
                if (userTmp.Authority_to_group == "guest" || userTmp.Authority_to_group == "premium_guest")
                {
                    CommService.getSvc().CheckOut();
                    return;
                }
                guestUser = false;

                groupTmp = new IxranexGroup(jResult["group"]);
                roomlist = CommService.getSvc().GetRoomList();
                backgroundWorker.ReportProgress(50);
                if (!isResultOK(roomlist))
                {
                    return;
                }

                int p = 1;
                manuallist = CommService.getSvc().GetManualListN(userTmp.Id.ToString(), p);
                if (!isResultOK(manuallist))
                {
                    return;
                }

                // An empty body or "[]" means the user has no manuals. contents_size is read only
                // when there is content.
                if (string.IsNullOrEmpty(manuallist.response) || manuallist.response == "[]")
                {
                    manualsTmp = new ManualCollection();
                }
                else
                {
                    // contents_size is the server's total count of manuals across pages. Progress
                    // fills 50 to 75 in proportion, so 40 of 160 manuals gives 50 + 25*40/160 =
                    // 56.
                    int total = (int)(IxranexBaseModel.getJObject(manuallist.response)["contents_size"]);
                    int count = 0;

                    manualsTmp = new ManualCollection(IxranexManual.getManuals(manuallist.response, true, ImagePriority.Low, ImagePriority.None, ImagePriority.None));
                    count += manualsTmp.Count;

                    backgroundWorker.ReportProgress(50 + (25 * count / total));

                    // total is read again from each page because the count on the server may
                    // change while paging. An empty page ends the loop, so it cannot spin forever
                    // when count never reaches total.
                    while (count < total)
                    {
                        p++;
                        manuallist = CommService.getSvc().GetManualListN(userTmp.Id.ToString(), p);
                        if (!isResultOK(manuallist))
                        {
                            return;
                        }

                        total = (int)(IxranexBaseModel.getJObject(manuallist.response)["contents_size"]);

                        IxranexManual[] manuals = IxranexManual.getManuals(manuallist.response, true, ImagePriority.Low, ImagePriority.None, ImagePriority.None);
                        count += manuals.Length;
                        foreach (IxranexManual manual in manuals)
                        {
                            manualsTmp.Add(manual);
                        }
                        backgroundWorker.ReportProgress(50 + (25 * count / total));
                        if (manuals.Length == 0)
                        {
                            break;
                        }
                    }
                }

                clipboard = CommService.getSvc().GetClipboardList();
                backgroundWorker.ReportProgress(100);
                // Gives the dialog a moment to show 100% before it closes.
                Thread.Sleep(100);
            }, false);
            busy.ShowDialog();

            // Shared state is replaced only after every fetch succeeded, so a failed sign-in
            // leaves the previous user, group, manuals and rooms untouched. setRooms must run
            // before setRoomCount, because the counts are added onto Rooms.
            if (isResultOK(checkin) && !guestUser && isResultOK(roomlist) && isResultOK(manuallist) && isResultOK(clipboard))
            {
                User = userTmp;
                Group = groupTmp;
                _manuals = manualsTmp;
                setRooms(roomlist);
                _manuals.ClearDirty();
                setRoomCount();
                setClipboard(clipboard);
                reasonResult = null;
                return true;
            }

            // エラー
            if (!isResultOK(checkin))
            {
                resultError(checkin);
                reasonResult = checkin;
            }
            else if (guestUser)
            {
                reasonResult = new CommServiceResult(null);
                reasonResult.serviceName = "TMP:guestUser";
                reasonResult.statusCode = HttpStatusCode.Forbidden;
                reasonResult.response = Resources.GuestUserError;
            }
            else if (!isResultOK(roomlist))
            {
                resultError(roomlist);
                reasonResult = roomlist;
            }
            else if (!isResultOK(manuallist))
            {
                resultError(manuallist);
                reasonResult = manuallist;
            }
            else if (!isResultOK(clipboard))
            {
                resultError(clipboard);
                reasonResult = clipboard;
            }

            // Any failure leaves the client without a session.
            CommService.getSvc().checked_in = false;
            CommService.getSvc().setSession(null, null, null);

            return false;
        }

        /// <summary>
        /// Resumes a saved session from token and cookie values instead of a password. Returns
        /// false at once, without calling the server, when the ids are zero, the token is empty or
        /// cv is null. On that early return reasonResult is left unchanged.
        /// </summary>
        internal bool CheckInCont(int user, int group, string token, string cv, string cd, ref CommServiceResult reasonResult)
        {
            if (user == 0 || group == 0 || string.IsNullOrEmpty(token) || cv == null)
            {
                return false;
            }
            CommServiceResult session = null;
            CommServiceResult userInfo = null;
            CommServiceResult groupInfo = null;
            CommServiceResult manuallist = null;
            CommServiceResult clipboard = null;
            CommServiceResult roomlist = null;

            CommServiceResult dtaVersion = null;

            var guestUser = true;

            IxranexUser userTmp = null;
            IxranexGroup groupTmp = null;
            ManualCollection manualsTmp = null;

            BusyDialog busy = new BusyDialog(this.View, Resources.BusyConnecting, (s, ea) =>
            {
                var backgroundWorker = s as BackgroundWorker;

                // The session must be installed and marked as checked in before CheckSession,
                // because that call runs on the restored credentials.
                CommService.getSvc().setSession(token, cv, cd);
                CommService.getSvc().checked_in = true;

                session = CommService.getSvc().CheckSession(null);
                if (!postSessionResult1(session, user))
                {
                    return;
                }

                dtaVersion = CommService.getSvc().GetDtaVersion();
                if (isResultOK(dtaVersion))
                {
                    // dtaの最新バージョンを格納する
                    JObject jDtaVersion = JObject.Parse(dtaVersion.response);
                    if (jDtaVersion["dta_version"] != null)
                    {
                        var tmp = (string)jDtaVersion["dta_version"];
                        if (tmp != null)
                        {
                            webDtaVersion = tmp;
                        }
                    }
                }

                userInfo = CommService.getSvc().GetUser(user);
                backgroundWorker.ReportProgress(20);

                if (!isResultOK(userInfo))
                {
                    return;
                }

                JObject jGuser = IxranexBaseModel.getJObject(userInfo.response);
                userTmp = new IxranexUser(jGuser);
                if (userTmp.Authority_to_group == "guest" || userTmp.Authority_to_group == "premium_guest")
                {
                    CommService.getSvc().CheckOut();
                    return;
                }
                guestUser = false;

                groupInfo = CommService.getSvc().GetGroup(group);

                if (!isResultOK(groupInfo))
                {
                    return;
                }

                JObject jGroup = IxranexBaseModel.getJObject(groupInfo.response);
                groupTmp = new IxranexGroup(jGroup["group"]);

                backgroundWorker.ReportProgress(40);
                roomlist = CommService.getSvc().GetRoomList();
                backgroundWorker.ReportProgress(60);
                if (!isResultOK(roomlist))
                {
                    return;
                }

                int p = 1;
                manuallist = CommService.getSvc().GetManualListN(userTmp.Id.ToString(), p);
                if (!isResultOK(manuallist))
                {
                    return;
                }

                if (string.IsNullOrEmpty(manuallist.response) || manuallist.response == "[]")
                {
                    manualsTmp = new ManualCollection();
                }
                else
                {
                    int total = (int)(IxranexBaseModel.getJObject(manuallist.response)["contents_size"]);
                    int count = 0;

                    manualsTmp = new ManualCollection(IxranexManual.getManuals(manuallist.response, true, ImagePriority.Low, ImagePriority.None, ImagePriority.None));
                    count += manualsTmp.Count;

                    // Manual loading fills 60 to 80 here. For example, 30 of 120 manuals gives 60
                    // + 20*30/120 = 65.
                    backgroundWorker.ReportProgress(60 + (20 * count / total));

                    while (count < total)
                    {
                        p++;
                        manuallist = CommService.getSvc().GetManualListN(userTmp.Id.ToString(), p);
                        if (!isResultOK(manuallist))
                        {
                            return;
                        }

                        total = (int)(IxranexBaseModel.getJObject(manuallist.response)["contents_size"]);

                        IxranexManual[] manuals = IxranexManual.getManuals(manuallist.response, true, ImagePriority.Low, ImagePriority.None, ImagePriority.None);
                        count += manuals.Length;
                        foreach (IxranexManual manual in manuals)
                        {
                            manualsTmp.Add(manual);
                        }
                        backgroundWorker.ReportProgress(60 + (20 * count / total));
                        if (manuals.Length == 0)
                        {
                            break;
                        }
                    }
                }

                clipboard = CommService.getSvc().GetClipboardList();
                backgroundWorker.ReportProgress(100);
                Thread.Sleep(100);
            }, false);
            busy.ShowDialog();

            // A successful resume does not reset reasonResult, unlike CheckIn3.
            if (isResultOK(session) && isResultOK(userInfo) && !guestUser && isResultOK(groupInfo) && isResultOK(roomlist) && isResultOK(manuallist) && isResultOK(clipboard))
            {
                User = userTmp;
                Group = groupTmp;
                _manuals = manualsTmp;
                setRooms(roomlist);
                _manuals.ClearDirty();
                setRoomCount();
                setClipboard(clipboard);
                return true;
            }

            // エラー
            if (!isResultOK(session))
            {
                resultError(session);
                reasonResult = session;
            }
            else if (!isResultOK(userInfo))
            {
                resultError(userInfo);
                reasonResult = userInfo;
            }
            else if (guestUser)
            {
                reasonResult = new CommServiceResult(null);
                reasonResult.serviceName = "TMP:guestUser";
                reasonResult.statusCode = HttpStatusCode.Forbidden;
                reasonResult.response = Resources.GuestUserError;
            }
            else if (!isResultOK(groupInfo))
            {
                resultError(groupInfo);
                reasonResult = groupInfo;
            }
            else if (!isResultOK(roomlist))
            {
                resultError(roomlist);
                reasonResult = roomlist;
            }
            else if (!isResultOK(manuallist))
            {
                resultError(manuallist);
                reasonResult = manuallist;
            }
            else if (!isResultOK(clipboard))
            {
                resultError(clipboard);
                reasonResult = clipboard;
            }

            // Unlike CheckIn3, a failed resume also clears the saved token and cookie, so the next
            // start does not try them again.
            CommService.getSvc().checked_in = false;
            CommService.getSvc().setSession(null, null, null);
            Settings.Default.authenticityToken = null;
            Settings.Default.CheckInCookie = null;

            return false;
        }

        /// <summary>
        /// Reloads group, user, rooms, manuals and clipboard for the current account into the ref
        /// outputs. Returns true on success. It returns false with err set only when the session
        /// failed with E025, null for any other session failure, and false for a later fetch
        /// failure. The ref outputs are assigned only on success.
        /// </summary>
        public Boolean? getServerData(ref IxranexGroup tmGroup, ref IxranexUser tmUser, ref RoomCollection tmRooms, ref ManualCollection tmManuals, ref ClipCollection tmClips, ref CommServiceResult reasonResult, ref List<CommServiceResult> manualLists, out bool err, Window view = null)
        {
            if (view == null)
            {
                view = View;
            }
            CommServiceResult session = null;
            CommServiceResult userResult = null;
            CommServiceResult groupResult = null;
            CommServiceResult manuallist = null;
            CommServiceResult clipboard = null;
            CommServiceResult roomlist = null;

            err = false;

            ManualCollection manualsTmp = null;
            ClipCollection clipboardsTmp = null;
            RoomCollection roomsTmp = null;
            IxranexGroup groupTmp = null;
            IxranexUser userTmp = null;
            List<CommServiceResult> manualResults = null;

            int svcStepsCnt = 0;
            // These are the progress steps: session, group, user, rooms, manuals, clipboard, and
            // the per-manual download when needToUpgrade is set.
            int svcSteps = needToUpgrade ? 6 : 7;

            SyncDialog2 sync = new SyncDialog2(view, null, (s, ea) =>
            {
                var backgroundWorker = s as BackgroundWorker;

                session = CommService.getSvc().CheckSession(null);
                backgroundWorker.ReportProgress((++svcStepsCnt) * 100 / svcSteps);
                if (!isResultOK(session))
                {
                    // A failed session check is passed to postSessionResult1, and loading
                    // continues only if it accepts it. The later result check still tests the
                    // original session result.
                    if (!postSessionResult1(session, User.Id))
                    {
                        return;
                    }
                }

                groupResult = CommService.getSvc().GetGroup(Group.Id);
                backgroundWorker.ReportProgress((++svcStepsCnt) * 100 / svcSteps);
                if (!isResultOK(groupResult))
                {
                    return;
                }

                userResult = CommService.getSvc().GetUser(User.Id);
                backgroundWorker.ReportProgress((++svcStepsCnt) * 100 / svcSteps);
                if (!isResultOK(userResult))
                {
                    return;
                }

                roomlist = CommService.getSvc().GetRoomList();
                backgroundWorker.ReportProgress((++svcStepsCnt) * 100 / svcSteps);
                if (!isResultOK(roomlist))
                {
                    return;
                }

                int p = 1;
                manuallist = CommService.getSvc().GetManualListN(User.Id.ToString(), p);
                if (!isResultOK(manuallist))
                {
                    return;
                }
                if (string.IsNullOrEmpty(manuallist.response) || manuallist.response == "[]")
                {
                    manualsTmp = new ManualCollection();
                }
                else
                {
                    int total = (int)(IxranexBaseModel.getJObject(manuallist.response)["contents_size"]);
                    int count = 0;
                    manualsTmp = new ManualCollection(IxranexManual.getManuals(manuallist.response, true, ImagePriority.Low, ImagePriority.None, ImagePriority.None));
                    count += manualsTmp.Count;

                    // The manual share adds to the four finished steps. With 7 steps and 50 of 100
                    // manuals this is 4*100/7 + (100/7)*50/100 = 57 + 14*50/100 = 64, using
                    // integer division at each stage.
                    backgroundWorker.ReportProgress((svcStepsCnt * 100 / svcSteps) + (100 / svcSteps * count / total));

                    while (count < total)
                    {
                        p++;
                        manuallist = CommService.getSvc().GetManualListN(User.Id.ToString(), p);
                        if (!isResultOK(manuallist))
                        {
                            return;
                        }

                        total = (int)(IxranexBaseModel.getJObject(manuallist.response)["contents_size"]);

                        IxranexManual[] manuals = IxranexManual.getManuals(manuallist.response, true, ImagePriority.Low, ImagePriority.None, ImagePriority.None);
                        count += manuals.Length;
                        foreach (IxranexManual manual in manuals)
                        {
                            manualsTmp.Add(manual);
                        }
                        backgroundWorker.ReportProgress((svcStepsCnt * 100 / svcSteps) + (100 / svcSteps * count / total));
                        if (manuals.Length == 0)
                        {
                            break;
                        }
                    }
                }

                // Counts the manual step here, so the clipboard report lands on step 6.
                ++svcStepsCnt;
                clipboard = CommService.getSvc().GetClipboardList();
                backgroundWorker.ReportProgress((++svcStepsCnt) * 100 / svcSteps);

                if (needToUpgrade)
                {
                    var success = false;
                    manualResults = new List<CommServiceResult>();
                    // This iterates the manuals already held, not the freshly loaded ones. Only
                    // saved manuals (Id > 0) with loaded steps are fetched, and the first failure
                    // stops the loop. If no manual qualifies, success stays false.
                    foreach (var manual in _manuals)
                    {
                        if (manual.Id > 0 && manual.Steps != null)
                        {
                            CommServiceResult manualRes = CommService.getSvc().GetManual(manual.FamilyId.ToString(), "edit");

                            success = isResultOK(manualRes);

                            if (!success)
                            {
                                break;
                            }
                            else
                            {
                                manualResults.Add(manualRes);
                            }
                        }
                    }
                    gotServerData = success;
                }
                Thread.Sleep(100);
            }, Resources.SyncDialog2TitleForRetrieving, true, false);

            sync.ShowDialog();

            // The upgrade downloads do not affect the result. manualLists gets whatever was
            // collected, which is null when no upgrade ran.
            if (isResultOK(session) && isResultOK(groupResult) && isResultOK(userResult) && isResultOK(roomlist) && isResultOK(manuallist) && isResultOK(clipboard))
            {
                groupTmp = new IxranexGroup(IxranexBaseModel.getJObject(groupResult.response)["group"]);
                groupTmp.ClearDirty();

                userTmp = new IxranexUser(IxranexBaseModel.getJObject(userResult.response));
                userTmp.ClearDirty();

                roomsTmp = new RoomCollection(IxranexRoom.getRooms(roomlist.response));
                manualsTmp.ClearDirty();
                clipboardsTmp = new ClipCollection(IxranexClip.getClipboards(clipboard.response, ImagePriority.None, ImagePriority.None, ImagePriority.None));
                clipboardsTmp.ClearDirty();

                tmGroup = groupTmp;
                tmUser = userTmp;
                tmRooms = roomsTmp;
                tmManuals = manualsTmp;
                tmClips = clipboardsTmp;
                manualLists = manualResults;
                return true;
            }

            if (!isResultOK(session))
            {
                // E025：認証トークンの期限切れのみ
                if (postSessionResult2(session, "E025"))
                {
                    resultError(session);
                    reasonResult = session;
                    err = true;
                    return false;
                }
                else
                {
                    resultError(session);
                    reasonResult = session;
                    return null;
                }
            }

            if (!isResultOK(groupResult))
            {
                resultError(groupResult);
                reasonResult = groupResult;
            }
            else if (!isResultOK(userResult))
            {
                resultError(userResult);
                reasonResult = userResult;
            }
            else if (!isResultOK(roomlist))
            {
                resultError(roomlist);
                reasonResult = roomlist;
            }
            else if (!isResultOK(manuallist))
            {
                resultError(manuallist);
                reasonResult = manuallist;
            }
            else if (!isResultOK(clipboard))
            {
                resultError(clipboard);
                reasonResult = clipboard;
            }

            return false;
        }

        // クリップボードが出来たら取得
        private void setClipboard(CommServiceResult result)
        {
            foreach (IxranexClip c in IxranexClip.getClipboards(result.response, ImagePriority.None, ImagePriority.Medium, ImagePriority.Medium))
            {
                Clipboards.Add(c);
            }
            Clipboards.ClearDirty();
        }

        /// <summary>
        /// Adds diff to the room holding the manual and to every room with a negative Status, which
        /// is the all-rooms entry. That entry therefore counts every manual.
        /// </summary>
        internal void setRoomCount(IxranexManual manual, int diff)
        {
            foreach (IxranexRoom room in Rooms)
            {
                if (room.Status < 0)
                {
                    room.Count += diff;
                }
                if (room.Id == manual.RoomId)
                {
                    room.Count += diff;
                }
            }
        }

        internal void setRoomCount()
        {
            // Counts are added, not set, so Rooms must be freshly built before this runs, or every
            // manual is counted twice.
            foreach (IxranexManual manual in _manuals)
            {
                setRoomCount(manual, 1);
            }
        }

        // マニュアル一覧の取得
        private void setManuals(CommServiceResult result)
        {
            _manuals = new ManualCollection(IxranexManual.getManuals(result.response, true, ImagePriority.Low, ImagePriority.None, ImagePriority.None));
            _manuals.ClearDirty();
            setRoomCount();
        }

        // ルーム一覧の取得
        private void setRooms(CommServiceResult result)
        {
            _rooms = IxranexRoom.getRooms(result.response);
            setRooms();
        }

        /// <summary>
        /// Appends to Rooms: first the all-rooms entry (Status -1), then the server rooms, then a
        /// placeholder for each category that has no room. Rooms must be empty beforehand.
        /// </summary>
        internal void setRooms()
        {
            var allRoomDummy = new IxranexRoom();
            allRoomDummy.Display_name = Resources.AllRooms;
            allRoomDummy.Status = -1;
            allRoomDummy.S0to2 = -1;
            allRoomDummy.Image = new IxranexImage("pack://application:,,,/Images/Star.png", IxranexImageSource.Resource);
            allRoomDummy.Image.Id = 0;

            Rooms.Add(allRoomDummy);

            // Indexed by S0to2, so every server room must have S0to2 between 0 and 2.
            bool[] roomExists = new bool[3] { false, false, false };

            // When no room list is loaded, only the all-rooms entry is added and no placeholders.
            if (_rooms != null)
            {
                foreach (IxranexRoom room in _rooms)
                {
                    roomExists[room.S0to2] = true;
                    Rooms.Add(room);
                }
                // それぞれにNo Roomダミーを追加（共有データ、パブリックデータ、個人データの順）
                for (int i = 0; i < roomExists.Length; i++)
                {
                    if (!roomExists[i])
                    {
                        var noRoom = new NoRoom();
                        string s = "";
                        switch (i)
                        {
                            case 0:
                                s = Resources.GroupRoomShare;
                                break;
                            case 1:
                                s = Resources.GroupRoomPublic;
                                break;
                            case 2:
                                s = Resources.GroupRoomUserManual;
                                break;
                        }
                        noRoom.Display_name = string.Format(Resources.NoRoomTitle, s);
                        noRoom.Status = i;
                        noRoom.S0to2 = i;
                        Rooms.Add(noRoom);
                    }
                }
            }
        }

        // マニュアル取得
        // マニュアル一覧を受け取っている時点でルームリストも取得しているはず
        internal void getManuals()
        {
            // In a specific room, aManual goes first, ahead of that room's manuals. The all-rooms
            // view lists every manual without it.
            if (SelectedRoom.Status != -1)
            {
                Manuals.Add(aManual);
            }

            foreach (IxranexManual manual in _manuals)
            {
                if (SelectedRoom.Status == -1)
                {
                    Manuals.Add(manual);
                }
                else if (SelectedRoom.Id == manual.RoomId)
                {
                    Manuals.Add(manual);
                }
            }
        }
    }
}
