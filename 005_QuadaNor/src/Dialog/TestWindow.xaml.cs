/*
 * A diagnostic window whose buttons run numbered routines against the shared main view model. Most
 * routines serialise a model object to JSON in txtResult, parse that text back into a new object
 * and serialise it again into txtResult2, so comparing the two boxes shows whether ToJObject and
 * the parsing side agree. Others call the communication service, change the selected manual's
 * publishing fields or the user's limit, or print view state. The view model must be the window's
 * DataContext when it is constructed, since every routine reads it through vm.
 */
using System.Collections.Generic;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using QuadaNor.Model;
using QuadaNor.View;
using QuadaNor.ViewModel;
using QuadaNorLib;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Microsoft.Win32;

namespace QuadaNor.Dialog
{
    /// <summary>
    /// TestWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class TestWindow : Window
    {
        private MainViewModel vm;

        public TestWindow()
        {
            InitializeComponent();
            // This is a direct cast, so a DataContext of another type throws here; a null
            // DataContext leaves vm null.
            vm = (MainViewModel)this.DataContext;
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // Only buttons are handled; each one's Tag string picks the routine.
            if(!(sender is Button))
            {
                return;
            }
            string btn = (sender as Button).Tag as string;
            // A Tag with no matching case, or a Tag that is not a string and so becomes null, does
            // nothing.
            switch (btn)
            {
                case "1":
                    test1();
                    break;
                case "2":
                    test2();
                    break;
                case "3":
                    test3();
                    break;
                case "4":
                    test4();
                    break;
                case "5":
                    test5();
                    break;
                case "6":
                    test6();
                    break;
                case "7":
                    test7();
                    break;
                case "8":
                    test8();
                    break;
                case "9":
                    test9();
                    break;
                case "10":
                    test10();
                    break;
                case "11":
                    test11();
                    break;
                case "12":
                    test12();
                    break;
                case "13":
                    test13();
                    break;
                case "14":
                    test14();
                    break;
                case "15":
                    test15();
                    break;
                case "16":
                    test16();
                    break;
                case "17":
                    test17();
                    break;
                case "18":
                    test18();
                    break;
                case "19":
                    test19();
                    break;
                case "20":
                    test20();
                    break;
                case "21":
                    test21();
                    break;
                case "22":
                    test22();
                    break;
                case "23":
                    test23();
                    break;
                case "24":
                    test24();
                    break;
                case "25":
                    test25();
                    break;
                case "26":
                    test26();
                    break;
                case "27":
                    test27();
                    break;
            }
        }

        private void test1()
        {
            JObject json = new JObject();
            JObject tObj = new JObject();
            vm.User.ToJObject(tObj);
            json["User"] = tObj;
            string st;
            st = json.ToString();
            this.txtResult.Text = st;

            // Parsing txtResult's exact text back, not reusing tObj, makes the round trip go
            // through the serialised form.
            IxranexUser user = new IxranexUser(JObject.Parse(st)["User"]);
            json = new JObject();
            tObj = new JObject();
            user.ToJObject(tObj);
            json["User"] = tObj;
            st = json.ToString();
            this.txtResult2.Text = st;
        }

        private void test2()
        {
            JObject json = new JObject();
            JObject tObj = new JObject();
            // Same round trip as test1, applied to the current group.
            vm.Group.ToJObject(tObj);
            json["Group"] = tObj;
            string st;
            st = json.ToString();
            this.txtResult.Text = st;

            IxranexGroup group = new IxranexGroup(JObject.Parse(st)["Group"]);
            json = new JObject();
            tObj = new JObject();
            group.ToJObject(tObj);
            json["Group"] = tObj;
            st = json.ToString();
            this.txtResult2.Text = st;
        }

        private void test3()
        {
            JObject json = new JObject();
            JArray jaRooms = new JArray();
            // Each room is serialised into one array under "Rooms", and the array is rebuilt into
            // objects by IxranexRoom.getRooms.
            foreach (IxranexRoom room in vm._rooms)
            {
                JObject tObj = new JObject();
                room.ToJObject(tObj);
                jaRooms.Add(tObj);
            }
            json["Rooms"] = jaRooms;
            string st;
            st = json.ToString();
            this.txtResult.Text = st;

            IxranexRoom[] rooms = IxranexRoom.getRooms(JObject.Parse(st)["Rooms"] as JArray);
            json = new JObject();
            jaRooms = new JArray();
            foreach (IxranexRoom room in rooms)
            {
                JObject tObj = new JObject();
                room.ToJObject(tObj);
                jaRooms.Add(tObj);
            }
            json["Rooms"] = jaRooms;
            st = json.ToString();
            this.txtResult2.Text = st;
        }

        private void test4()
        {
            JObject json = new JObject();
            JArray tArray = new JArray();
            foreach (IxranexClip user in vm.Clipboards)
            {
                JObject tObj = new JObject();
                user.ToJObject(tObj);
                tArray.Add(tObj);
            }
            json["clips"] = tArray;
            string st;
            st = json.ToString();
            this.txtResult.Text = st;

            // getClipboards receives the whole JSON text, with the "clips" wrapper, and
            // ImagePriority.None for all three priority arguments.
            IxranexClip[] clips = IxranexClip.getClipboards(st, ImagePriority.None, ImagePriority.None, ImagePriority.None);
            json = new JObject();
            tArray = new JArray();
            foreach (IxranexClip user in clips)
            {
                JObject tObj = new JObject();
                user.ToJObject(tObj);
                tArray.Add(tObj);
            }
            json["clips"] = tArray;
            st = json.ToString();
            this.txtResult2.Text = st;
        }

        private void test5()
        {
            if (vm.SelectedManual == null)
            {
                return;
            }

            JObject json = new JObject();
            JObject tManual = new JObject();
            vm.SelectedManual.ToJObject(tManual);
            // AllCached is added only to the first output, so the second box shows it only if
            // ToJObject writes it itself.
            tManual["AllCached"] = vm.SelectedManual.AllCached;
            json["Manual"] = tManual;
            string st;
            st = json.ToString();
            this.txtResult.Text = st;

            IxranexManual manual = new IxranexManual(JObject.Parse(st)["Manual"]);
            json = new JObject();
            tManual = new JObject();
            manual.ToJObject(tManual);
            json["Manual"] = tManual;
            st = json.ToString();
            this.txtResult2.Text = st;
        }

        private void test6()
        {
            JObject json = new JObject();
            JObject tCacheMgr = new JObject();
            // The cache manager is used statically, so this dumps its shared state rather than
            // anything owned by the view model.
            IxranexCacheMgr.ToJObject(tCacheMgr);
            json["CacheMgr"] = tCacheMgr;
            string st;
            st = json.ToString();
            this.txtResult.Text = st;

            Dictionary<string, IxranexImageData> result = IxranexCacheMgr.FromJObjectTest(JObject.Parse(st)["CacheMgr"]);
            json = new JObject();
            tCacheMgr = new JObject();
            JArray updateNeeded = new JArray();
            JArray unchanged = new JArray();
            // The rebuilt dictionary is locked while it is enumerated.
            lock (result)
            {
                foreach (KeyValuePair<string, IxranexImageData> kv in result)
                {
                    string key = kv.Key;
                    IxranexImageData tImageData = kv.Value;
                    // Entries whose key differs from their hash go under "urls" as key and sha256
                    // pairs, and entries keyed by their own hash go under "sha256s" as bare
                    // strings; for example key "abc" with sha256 "abc" lands in "sha256s".
                    if (key != tImageData.sha256)
                    {
                        JObject tObj = new JObject();
                        tObj["key"] = key;
                        tObj["sha256"] = tImageData.sha256;
                        updateNeeded.Add(tObj);
                    }
                    else
                    {
                        unchanged.Add(tImageData.sha256);
                    }
                }
            }
            // Const.DtaVersion is written alongside the two arrays.
            tCacheMgr["DtaVersion"] = Const.DtaVersion;
            tCacheMgr["urls"] = updateNeeded;
            tCacheMgr["sha256s"] = unchanged;
            json["CacheMgr"] = tCacheMgr;
            st = json.ToString();
            this.txtResult2.Text = st;
        }

        private void test7()
        {
            // One-way dump only: every manual, with AllCached added, goes into a top-level array
            // with no wrapper key and no parse-back.
            JArray tArray = new JArray();
            tArray = new JArray();
            foreach (IxranexManual user in vm._manuals)
            {
                JObject tObj = new JObject();
                user.ToJObject(tObj);
                tObj["AllCached"] = user.AllCached;
                tArray.Add(tObj);
            }

            string st;
            st = tArray.ToString();
            this.txtResult.Text = st;
        }

        private void test8()
        {
            // The three service routines print the numeric status code on the first line and the
            // raw response text below it.
            CommServiceResult result = CommService.getSvc().CheckSession();
            string st = result.statusCode.ToString() + "\n" + result.response;
            this.txtResult.Text = st;
        }

        private void test9()
        {
            CommServiceResult result = CommService.getSvc().DeleteSession();
            string st = result.statusCode.ToString() + "\n" + result.response;
            this.txtResult.Text = st;
        }

        private void test10()
        {
            CommServiceResult result = CommService.getSvc().GetRoomList();
            string st = result.statusCode.ToString() + "\n" + result.response;
            this.txtResult.Text = st;
        }

        private void test11()
        {
            // 期間限定を解除する
            if (vm.SelectedManual == null )
            {
                return;
            }
            // Both this routine and test12 set Publish_status to 1; they differ only in whether
            // Limited_token is null or a non-null string.
            vm.SelectedManual.Publish_status = 1;
            vm.SelectedManual.Limited_token = null;
        }

        private void test12()
        {
            // 期間限定にする
            if (vm.SelectedManual == null )
            {
                return;
            }
            vm.SelectedManual.Publish_status = 1;
            vm.SelectedManual.Limited_token = "abc";
        }

        private void test13()
        {
            // Forces the signed-in user's limited-content allowance to 1.
            vm.User.Limit_limited_content_count = 1;
        }

        private void test14()
        {
            // Counts the windows owned by the main view.
            this.txtResult.Text = vm.View.OwnedWindows.Count.ToString();
        }

        private void test15()
        {
           // Lists the image download flag, the download count and the visibility of the loading
           // border, so the flag and the indicator can be compared.
           this.txtResult.Text = "ImageDownloading: " + vm.ImageDownloading.ToString()
                               + "\nImageDownloadings: " + vm.ImageDownloadings.ToString()
                               + "\nbdrLoadings.Visibility: " + vm.View.bdrLoadings.Visibility.ToString();
        }

        private void test16()
        {
            // Reads the rectangles reported by the manual view currently shown and prints one per
            // line.
            List<Rect> positions = ((vm.View.manualView.Content as ManualView1).posittions());
            StringBuilder sb = new StringBuilder();
            foreach (Rect position in positions)
            {
                sb.AppendLine(position.ToString());
            }
            this.txtResult.Text = sb.ToString();
        }

        private void test17()
        {
            // Writes the default analytics tracker's stored data to a fixed local zip path.
            GoogleAnalyticsTracker.getDefaultTracker().StoreData(@"d:\temp\dump.zip");
        }

        private void test18()
        {
        }

        private void test19()
        {
        }

        private void test20()
        {
        }

        private void test21()
        {
        }

        private void test22()
        {
            // Builds a video from a fixed local file and hands it to the service; the second
            // argument is passed as null.
            IxranexVideo tVideo = new IxranexVideo(@"d:\landezo\a001.mp4");
            CommService.getSvc().CreateVideo(tVideo, null);
        }

        private void test23()
        {
            // Same as test22 for an audio file.
            IxranexAudio tVoice = new IxranexAudio(@"d:\temp\voice1.wav");
            CommService.getSvc().CreateAudio(tVoice, null);
        }

        private void test24()
        {
            CommServiceResult ret = CommService.getSvc().GetVideoCount();
            // Shows whatever the result's ToString produces, not the status and response split
            // used by test8 to test10.
            txtResult.Text = ret.ToString();
        }

        private void test25()
        {
            CommServiceResult ret = CommService.getSvc().GetAudioCount();
            txtResult.Text = ret.ToString();
        }

        private void test26()
        {
            OpenFileDialog dialog = new OpenFileDialog();
            // One existing file only, with the filter and title taken from the application's
            // resources.
            dialog.CheckFileExists = true;
            dialog.Filter = QuadaNor.Properties.Resources.FileSelectionFilter;
            dialog.Multiselect = false;
            dialog.Title = QuadaNor.Properties.Resources.SelectPictures;

            // ShowDialog returns a nullable bool, so comparing with true skips both cancel and a
            // null result.
            if (dialog.ShowDialog(this) == true)
            {
                MultiMediaFileChecker videoChecker = new MultiMediaFileChecker(dialog.FileName);
                // The chosen file is wrapped in a checker and passed to the view model's video
                // check.
                vm.CheckVideoFile(videoChecker);
            }
        } 

        private void test27()
        {
        }
        
        private void test28()
        {
        }
        
        private void test29()
        {
        }
    }
}
