/*
 * Keeps the state of one drag at a time in static fields: the dragged data, its index and source
 * ItemsControl, the start point, the pointer offset and two adorners. It also decides which drags
 * to accept. Callers test the pointer travel with MovedEnoughForDrag, create target adorners while
 * the drag moves, and reset everything with CleanUpData. The drop checks accept a DragEventArgs
 * when it carries model clips, steps or manuals, or files whose extensions are in the lists below.
 * The file also flattens PNG transparency onto white and measures or trims text where a character
 * counts as a full or half unit.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.IO;

namespace QuadaNor
{
    public class DragDropData
    {
        #region drag&drop
        /// <summary>
        /// The payload of the drag in progress, reset to null by CleanUpData.
        /// </summary>
        public static object _draggedData = null;
        /// <summary>
        /// Index of the dragged item in its source list, or null when no item drag is recorded.
        /// </summary>
        public static int? _draggedItemIndex = null;
        /// <summary>
        /// The list the drag started from, cleared together with the index by CleanUpData.
        /// </summary>
        public static ItemsControl _draggedItemsControl = null;
        /// <summary>
        /// Pointer position where the drag began; CleanUpData sets it to null.
        /// </summary>
        public static Point? _initialPosition = null;
        /// <summary>
        /// Offset from the dragged item to the pointer. CleanUpData does not reset it.
        /// </summary>
        public static Point _mouseOffsetFromItem = new Point();

        /// <summary>
        /// Adorner that shows the dragged content. CleanUpData detaches it before dropping the
        /// reference, so it leaves the adorner layer.
        /// </summary>
        public static DragContentAdorner _dragContentAdorner = null;
        /// <summary>
        /// The one drop-target marker (an insertion line or an over-frame). Each Create method
        /// writes here and replaces the previous reference without detaching it.
        /// </summary>
        public static ControlHostAdornerBase _dragTargetAdorner = null;

        /// <summary>
        /// True once the pointer has moved more than the system drag threshold on either axis. The
        /// test is strictly greater, so a move equal to the threshold does not start a drag.
        /// </summary>
        public static bool MovedEnoughForDrag(Vector delta)
        {
            return Math.Abs(delta.X) > SystemParameters.MinimumHorizontalDragDistance ||
                    Math.Abs(delta.Y) > SystemParameters.MinimumVerticalDragDistance;
        }
        /// <summary>
        /// Ends a drag. Both adorners are detached before their references are nulled, because a
        /// nulled adorner could no longer be taken off the screen.
        /// </summary>
        public static void CleanUpData()
        {
            _initialPosition = null;
            _draggedData = null;
            if (_dragTargetAdorner != null) _dragTargetAdorner.Detach();
            if (_dragContentAdorner != null) _dragContentAdorner.Detach();
            _dragTargetAdorner = null;
            _dragContentAdorner = null;
            _draggedItemIndex = null;
            _draggedItemsControl = null;
        }

        /// <summary>
        /// Shows a left or right insertion line for lists laid out horizontally. If draggedItem has
        /// no container, the line goes on the right side of the last container, meaning "append at
        /// the end". If the list has no containers at all, no adorner is made and
        /// _dragTargetAdorner keeps its value.
        /// </summary>
        public static void CreateInsertionAdornerH(DependencyObject draggedItem, ItemsControl itemsControl)
        {
            var itemContainer = itemsControl.GetItemContainer(draggedItem);
            bool showRightSide = false;
            if (itemContainer == null)
            {
                itemContainer = itemsControl.GetLastContainer();
                showRightSide = true;
            }
            if (itemContainer != null)
            {
                _dragTargetAdorner = new InsertionAdornerH(itemContainer, showRightSide);
            }
        }

        /// <summary>
        /// Vertical counterpart of CreateInsertionAdornerH. It marks the top edge of the item's
        /// container, or the bottom edge of the last container when the item has no container.
        /// </summary>
        public static void CreateInsertionAdornerV(DependencyObject draggedItem, ItemsControl itemsControl)
        {
            var itemContainer = itemsControl.GetItemContainer(draggedItem);
            bool showLowerSide = false;
            if (itemContainer == null)
            {
                itemContainer = itemsControl.GetLastContainer();
                showLowerSide = true;
            }
            if (itemContainer != null)
            {
                _dragTargetAdorner = new InsertionAdornerV(itemContainer, showLowerSide);
            }
        }

        /// <summary>
        /// Frames the item container under the pointer. When b is true, the frame is always shown.
        /// When b is false, OverAdorner draws it red, and it is shown only if ShowRedDandD is set;
        /// otherwise no adorner is created.
        /// </summary>
        public static void CreateOverAdorner(DependencyObject draggedItem, ItemsControl itemsControl, bool b)
        {
            var itemContainer = itemsControl.GetItemContainer(draggedItem);
            if (itemContainer != null)
            {
                if (b || MyAppSettings.ShowRedDandD)
                {
                    _dragTargetAdorner = new OverAdorner(itemContainer, b);
                }
            }
        }

        /// <summary>
        /// Same rule as the overload above, applied to a given element instead of an item
        /// container. A null target creates nothing.
        /// </summary>
        public static void CreateOverAdorner(DependencyObject draggedItem, FrameworkElement target, bool b)
        {
            if (target != null)
            {
                if (b || MyAppSettings.ShowRedDandD)
                {
                    _dragTargetAdorner = new OverAdorner(target, b);
                }
            }
        }

        /// <summary>
        /// Removes only the target marker; the content adorner stays. The field must be non-null
        /// here, since Detach is called without a check.
        /// </summary>
        public static void CleanUpTargetAdorner()
        {
            _dragTargetAdorner.Detach();
            _dragTargetAdorner = null;
        }

        #endregion
        #region BitmapSource

        /// <summary>
        /// Each list holds lowercase extensions with a leading dot, the form that
        /// FileInfo.Extension gives after ToLower.
        /// </summary>
        public static string[] pict_ext = new string[] { ".bmp", ".jpg", ".jpeg", ".png"};
        public static string[] video_ext = new string[] { ".avi", ".m4v", ".mp4", ".mov", ".qt" }; 
        /// <summary>
        /// The audio files the program makes steps and clips of: .mp3 (selectPictureAndVideo names
        /// the audio of a chosen file mp3) and .wav (TestWindow uploads voice1.wav with CreateAudio).
        /// </summary>
        public static string[] audio_ext = new string[] { ".mp3", ".wav" };

        /// <summary>
        /// Holds the same entries as pdf_ext, word_ext and ppt_ext together;
        /// CheckDragDropDataForOffice tests those three lists instead.
        /// </summary>
        public static string[] office_ext = new string[] { ".doc", ".docx", ".ppt", ".pptx",  ".pdf"};

        public static string[] pdf_ext = new string[] { ".pdf"};

        public static string[] ppt_ext = new string[] { ".ppt", ".pptx" };

        public static string[] word_ext = new string[] { ".doc", ".docx" };

        /// <summary>
        /// Gate for the office, PDF, Word and PowerPoint checks. While it is false, all of them
        /// return false.
        /// </summary>
        private static bool bWin10 = true;

        /// <summary>
        /// The Is* methods lowercase only the argument, so ".JPG" matches. A null argument throws
        /// at ToLower.
        /// </summary>
        public static bool IsImageFileExtension(string ext)
        {
            var ext1 = ext.ToLower();
            return pict_ext.Contains(ext1);
        }
        public static bool IsVideoFileExtension(string ext)
        {
            var ext1 = ext.ToLower();
            return video_ext.Contains(ext1);
        }

        /// <summary>
        /// Tests against a copy of video_ext plus one extra entry, leaving video_ext unchanged.
        /// Only the target is lowercased; the extra extension is compared exactly as given.
        /// </summary>
        public static bool IsVideoFileExtension(string targetExtension, string additionalExtension)
        {
            var ext1 = targetExtension.ToLower();
            var assesible = video_ext.ToList();
            assesible.Add(additionalExtension);
            return assesible.Contains(ext1);
        }

        public static bool IsAudioFileExtension(string ext)
        {
            var ext1 = ext.ToLower();
            return audio_ext.Contains(ext1);
        }

        /// <summary>
        /// True for Word, PowerPoint or PDF extensions, but only while bWin10 is set.
        /// </summary>
        public static bool IsOfficeFileExtension(string ext)
        {
            if (bWin10)
            {
                var ext1 = ext.ToLower();
                return office_ext.Contains(ext1);
            }
            return false;
        }

        public static bool IsPdfFileExtension(string ext)
        {
            if (bWin10)
            {
                var ext1 = ext.ToLower();
                return pdf_ext.Contains(ext1);
            }
            return false;
        }

        public static bool IsWordFileExtension(string ext)
        {
            if (bWin10)
            {
                var ext1 = ext.ToLower();
                return word_ext.Contains(ext1);
            }
            return false;
        }

        public static bool IsPptFileExtension(string ext)
        {
            if (bWin10)
            {
                var ext1 = ext.ToLower();
                return ppt_ext.Contains(ext1);
            }
            return false;
        }

        /// <summary>
        /// Accepts, in this order, a model clip, a model step, a manual when includeManual is true,
        /// or files that are all pictures, audio or video. It returns at the first match.
        /// </summary>
        public static bool CheckDragDropDataForStepClip(DragEventArgs e, bool includeManual = false)
        {
            bool ret = false;
            if (e.Data.GetDataPresent(typeof(QuadaNor.Model.IxranexClip)))
            {
                return true;
            }
            if (e.Data.GetDataPresent(typeof(QuadaNor.Model.IxranexStep)))
            {
                return true;
            }

            if (includeManual && e.Data.GetDataPresent(typeof(QuadaNor.Model.IxranexManual)))
            {
                return true;
            }

            if (CheckDragDropDataForFiles(e))
            {
                return true;
            }

            return ret;
        }

        /// <summary>
        /// Like the step-and-clip check, but it never accepts a manual, and it also accepts one
        /// office document through CheckDragDropDataForOffice.
        /// </summary>
        public static bool CheckDragDropDataManualList(DragEventArgs e)
        {
            bool ret = false;
            if (e.Data.GetDataPresent(typeof(QuadaNor.Model.IxranexClip)))
            {
                return true;
            }
            if (e.Data.GetDataPresent(typeof(QuadaNor.Model.IxranexStep)))
            {
                return true;
            }

            if (CheckDragDropDataForFiles(e))
            {
                return true;
            }
            if (CheckDragDropDataForOffice(e))
            {
                return true;
            }

            return ret;
        }

        /// <summary>
        /// Accepts a clip, a step or one office document. Plain media files are not accepted here.
        /// </summary>
        public static bool CheckDragDropDataForManualCover(DragEventArgs e)
        {
            bool ret = false;
            if (e.Data.GetDataPresent(typeof(QuadaNor.Model.IxranexClip)))
            {
                return true;
            }
            if (e.Data.GetDataPresent(typeof(QuadaNor.Model.IxranexStep)))
            {
                return true;
            }

            if (CheckDragDropDataForOffice(e))
            {
                return true;
            }

            return ret;
        }

        /// <summary>
        /// Accepts any number of dropped files as long as each is a picture, audio or video file; a
        /// single other file rejects the whole drop. An empty file list passes, because the loop
        /// never runs. Non-file drags return false.
        /// </summary>
        public static bool CheckDragDropDataForFiles(DragEventArgs e)
        {
            bool ret = false;
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                // GetData can return something other than a string array; "as" then gives null,
                // which is rejected below.
                string[] filenames = e.Data.GetData(DataFormats.FileDrop) as string[];

                if (filenames != null)
                {
                    foreach (string filename in filenames)
                    {
                        FileInfo f1 = new FileInfo(filename);
                        string ext1 = f1.Extension.ToLower();
                        if (!(pict_ext.Contains(ext1) || audio_ext.Contains(ext1) || video_ext.Contains(ext1)))

                        {
                            return false;
                        }
                    }
                }
                else
                {
                    return false;
                }
                return true;
            }
            return ret;
        }

        /// <summary>
        /// Unlike the files check, this one requires exactly one dropped file; two pictures fail.
        /// The audio, video, office, PDF, Word and PowerPoint checks below follow the same
        /// single-file pattern.
        /// </summary>
        public static bool CheckDragDropDataForImage(DragEventArgs e)
        {
            bool ret = false;
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                string[] filenames = e.Data.GetData(DataFormats.FileDrop) as string[];

                if (filenames != null && filenames.Length == 1)
                {
                    foreach (string filename in filenames)
                    {
                        FileInfo f1 = new FileInfo(filename);
                        string ext1 = f1.Extension.ToLower();
                        if (!pict_ext.Contains(ext1))
                        {
                            return false;
                        }
                    }
                }
                else
                {
                    return false;
                }
                return true;
            }
            return ret;
        }

        public static bool CheckDragDropDataForAudio(DragEventArgs e)
        {
            bool ret = false;
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                string[] filenames = e.Data.GetData(DataFormats.FileDrop) as string[];

                if (filenames != null && filenames.Length == 1)
                {
                    foreach (string filename in filenames)
                    {
                        FileInfo f1 = new FileInfo(filename);
                        string ext1 = f1.Extension.ToLower();
                        if (!audio_ext.Contains(ext1))
                        {
                            return false;
                        }
                    }
                }
                else
                {
                    return false;
                }
                return true;
            }
            return ret;
        }

        public static bool CheckDragDropDataForVideo(DragEventArgs e)
        {
            bool ret = false;
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                string[] filenames = e.Data.GetData(DataFormats.FileDrop) as string[];

                if (filenames != null && filenames.Length == 1)
                {
                    foreach (string filename in filenames)
                    {
                        FileInfo f1 = new FileInfo(filename);
                        string ext1 = f1.Extension.ToLower();
                        if (!video_ext.Contains(ext1))
                        {
                            return false;
                        }
                    }
                }
                else
                {
                    return false;
                }
                return true;
            }
            return ret;
        }

        public static bool CheckDragDropDataForOffice(DragEventArgs e)
        {
            bool ret = false;
            // With bWin10 false, this returns false before the data is even read.
            if (bWin10 && e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                string[] filenames = e.Data.GetData(DataFormats.FileDrop) as string[];

                if (filenames != null && filenames.Length == 1)
                {
                    foreach (string filename in filenames)
                    {
                        FileInfo f1 = new FileInfo(filename);
                        string ext1 = f1.Extension.ToLower();
                        // Uses the three specific lists instead of office_ext; together they hold
                        // the same five extensions.
                        if (!(pdf_ext.Contains(ext1) || word_ext.Contains(ext1) || ppt_ext.Contains(ext1)))
                        {
                            return false;
                        }
                    }
                }
                else
                {
                    return false;
                }
                return true;
            }
            return ret;
        }

        public static bool CheckDragDropDataForPdf(DragEventArgs e)
        {
            bool ret = false;
            if (bWin10 && e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                string[] filenames = e.Data.GetData(DataFormats.FileDrop) as string[];

                if (filenames != null && filenames.Length == 1)
                {
                    foreach (string filename in filenames)
                    {
                        FileInfo f1 = new FileInfo(filename);
                        string ext1 = f1.Extension.ToLower();
                        if (!pdf_ext.Contains(ext1))
                        {
                            return false;
                        }
                    }
                }
                else
                {
                    return false;
                }
                return true;
            }
            return ret;
        }

        public static bool CheckDragDropDataForWord(DragEventArgs e)
        {
            bool ret = false;
            if (bWin10 && e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                string[] filenames = e.Data.GetData(DataFormats.FileDrop) as string[];

                if (filenames != null && filenames.Length == 1)
                {
                    foreach (string filename in filenames)
                    {
                        FileInfo f1 = new FileInfo(filename);
                        string ext1 = f1.Extension.ToLower();
                        if (!word_ext.Contains(ext1))
                        {
                            return false;
                        }
                    }
                }
                else
                {
                    return false;
                }
                return true;
            }
            return ret;
        }

        public static bool CheckDragDropDataForPpt(DragEventArgs e)
        {
            bool ret = false;
            if (bWin10 && e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                string[] filenames = e.Data.GetData(DataFormats.FileDrop) as string[];

                if (filenames != null && filenames.Length == 1)
                {
                    foreach (string filename in filenames)
                    {
                        FileInfo f1 = new FileInfo(filename);
                        string ext1 = f1.Extension.ToLower();
                        if (!ppt_ext.Contains(ext1))
                        {
                            return false;
                        }
                    }
                }
                else
                {
                    return false;
                }
                return true;
            }
            return ret;
        }

        /// <summary>
        /// Paints the bitmap over a solid rectangle of the given color, so transparent pixels take
        /// that color. The bounds use pixel sizes and the target is 96 DPI, so one drawing unit is
        /// one pixel. For example, a 200×100 source gives a 200×100 result.
        /// </summary>
        public  static BitmapSource ReplaceTransparency(BitmapSource bitmap, Color color)
        {
            Rect bounds = new Rect(0, 0, bitmap.PixelWidth, bitmap.PixelHeight);
            var visual    = new DrawingVisual();
            var context   = visual.RenderOpen();
            context.DrawRectangle(new SolidColorBrush(color), null, bounds);
            context.DrawImage(bitmap, bounds);
            context.Close();

            // The result is a new bitmap. The source is only drawn, never changed.
            var result = new RenderTargetBitmap(bitmap.PixelWidth, bitmap.PixelHeight, 96, 96, PixelFormats.Pbgra32);
            result.Render(visual);

            return result;
        }

        /// <summary>
        /// Loads the file and, for .png only, flattens it onto white. Other formats are returned as
        /// loaded.
        /// </summary>
        public static BitmapSource GetNoTransparentImage(string filename)
        {
            BitmapSource bitmap = new BitmapImage(new Uri(filename, UriKind.RelativeOrAbsolute));
            FileInfo f1 = new FileInfo(filename);
            if (f1.Extension.ToLower() == ".png")
            {
                bitmap = ReplaceTransparency(bitmap, Colors.White);
            }

            return bitmap;

        }

        /// <summary>
        /// Width in half units: a character above code 255 counts 1, any other counts 0.5. For
        /// example, "ab中" gives 0.5 + 0.5 + 1 = 2. Null or empty gives 0.
        /// </summary>
        public static double GetTextLength(string s)
        {
            if (string.IsNullOrEmpty(s)) return 0;
            double ret = 0;
            foreach (char ss in s)
            {
                if (Convert.ToUInt16(ss) > 255)
                {
                    ret+=1;
                }
                else
                {
                    ret += 0.5;
                }

            }

            return ret;
        }

        /// <summary>
        /// Cuts s to fit a budget of maxLength units (doubled when isLong is true), using the
        /// weights of GetTextLength. Each character is subtracted from the budget, and the loop
        /// stops at the first character that would take it below zero. For example, maxLength 2 and
        /// "abc中d": the budget goes 2 → 1.5 → 1 → 0.5, then 中 brings it to -0.5, so idx is 3 and
        /// "abc" is returned.
        /// </summary>
        public static string AdjustText(string s, int maxLength, bool isLong)
        {
            double length = maxLength * (isLong ? 2 : 1);
            int idx = 0;
            foreach (char ss in s)
            {
                if (Convert.ToUInt16(ss) > 255)
                {
                    length -= 1;
                    if (length < 0)
                    {
                        break;
                    }
                    idx++;
                }
                else
                {
                    length -= 0.5;
                    if (length < 0)
                    {
                        break;
                    }
                    idx++;
                }

            }

            // A budget that ends at exactly zero means the text fit, so s is returned whole. For
            // example, "abcd" with maxLength 2 ends at 0 and is not cut.
            if (length < 0)
            {
                s = s.Substring(0, idx);
            }

            return s;
        }

        #endregion
    }
}
