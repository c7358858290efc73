/*
 * A WPF user control that lists the steps of the selected manual in a ListBox and edits them by
 * drag and drop: it reorders or copies steps, turns dropped clips or Office files into steps, and
 * turns dropped media files into new steps or into a step's image, audio or video. Mouse-down
 * stores the drag origin in the static DragDropData, mouse-move starts DoDragDrop, and the Preview
 * drag handlers show adorners, choose the effect and insert the items. A 100 ms timer reads
 * isDragDrop and lastMousePos, which the drag handlers set, and scrolls the list faster the longer
 * the pointer stays near its top or bottom edge. userControl_Loaded must run before any drag or
 * double-click, because it sets vm and scrollviewer.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using QuadaNor.Model;
using QuadaNor.ViewModel;
using System.Windows.Threading;
using QuadaNor.Dialog;
using System.Media;
using QuadaNorLib;
using System.Windows.Media.Effects;
using Microsoft.Win32;
using System.IO;
using System.Windows.Automation.Peers;

namespace QuadaNor.View
{
    /// <summary>
    /// ManualView3.xaml の相互作用ロジック
    /// </summary>
    public partial class ManualView3 : UserControl, IResetItemSelecttion
    {

        /// <summary>
        /// View model taken from DataContext in userControl_Loaded; it stays null until then, and
        /// the drop and double-click paths read it without a null check.
        /// </summary>
        MainViewModel vm;

        /// <summary>
        /// Auto-scroll timer. The constructor overload used below starts it at once, so its
        /// callback runs every 100 ms for as long as the dispatcher runs, not only during a drag.
        /// </summary>
        DispatcherTimer DandDtimer;
        /// <summary>
        /// First ScrollViewer found inside listbox's visual tree; the timer scrolls it, and an
        /// empty list places its insertion adorner on it.
        /// </summary>
        ScrollViewer scrollviewer;
        /// <summary>
        /// True only while a drag is over the control and the list content is taller than its
        /// viewport (set in Manual_PreviewDragEnter); cleared on drag leave and on drop, and polled
        /// by the timer.
        /// </summary>
        bool isDragDrop = false;
        /// <summary>
        /// Backing field of IsTimerDragDrop; true while the timer is in auto-scroll mode.
        /// </summary>
        bool isTimerDragDrop = false;

        // 大きなデータの場合のスクロールのオプションを追加・・・
        int scrollInitSkip = 8;
        /// <summary>
        /// Direction the timer is currently scrolling; at most one of these two flags is true, and
        /// both are cleared whenever the pointer leaves the edge zones.
        /// </summary>
        bool isUpScroll = false;
        /// <summary>
        /// Set together with scrollSkip and skipCount on the first tick the pointer is inside the
        /// bottom zone.
        /// </summary>
        bool isDownScroll = false;
        /// <summary>
        /// Number of timer ticks to wait between two 96-unit scroll steps; it starts at
        /// scrollInitSkip and drops by 2 after each step, down to 2.
        /// </summary>
        int scrollSkip = 0;
        /// <summary>
        /// Ticks counted since the last scroll step; a step fires once it reaches scrollSkip.
        /// </summary>
        int skipCount = 0;
        /// <summary>
        /// Pointer position relative to this control, updated on drag enter and drag over; the
        /// timer compares its Y against the edge zones.
        /// </summary>
        Point lastMousePos;
        /// <summary>
        /// Set by a double-click that passed the element checks; the next
        /// Manual_MouseLeftButtonDown clears it and returns without recording drag data, so the
        /// double-click does not start a drag.
        /// </summary>
        bool doubleClick;

        public ManualView3()
        {
            this.InitializeComponent();
            // 100 ms interval at Input priority on the application dispatcher; every auto-scroll
            // timing below counts ticks of this interval.
            DandDtimer = new DispatcherTimer(new TimeSpan(0, 0, 0, 0, 100), DispatcherPriority.Input, new EventHandler(timerDandD_Callback), Application.Current.Dispatcher);
        }



        private void userControl_Loaded(object sender, RoutedEventArgs e)
        {
            // The cast throws if DataContext is not a MainViewModel.
            vm = (MainViewModel)DataContext;
            // The list's ScrollViewer exists only after the template is applied, which is why it
            // is looked up here rather than in the constructor.
            scrollviewer = (ScrollViewer)FindChild(listbox, typeof(ScrollViewer));
        }
       


        /// <summary>
        /// Depth-first search that returns the first descendant whose runtime type equals childType
        /// exactly, so subclasses do not match. It goes through each child's whole subtree before
        /// moving on to the next sibling, and returns null when o is null or nothing matches.
        /// </summary>
        public DependencyObject FindChild(DependencyObject o, Type childType)
        {
            DependencyObject result = null;
            if (o != null)
            {
                int count = VisualTreeHelper.GetChildrenCount(o);
                for (int i = 0; i < count; i++)
                {
                    DependencyObject child = VisualTreeHelper.GetChild(o, i);
                    // Only an exact type match stops the search; any other child is searched
                    // recursively.
                    if (child.GetType() != childType)
                    {
                        result = FindChild(child, childType);
                        // Stop at the first hit inside this subtree, so the later siblings are
                        // never visited.
                        if (result != null) break;
                    }
                    else
                    {
                        result = child;
                        break;
                    }
                }
            }
            return result;
        }


        public bool IsTimerDragDrop
        {
            set
            {
                // Ignores assignments that do not change the value, so gridScroll's Visibility is
                // set only on real transitions.
                if (isTimerDragDrop == value) return;
                isTimerDragDrop = value;
                // gridScroll is shown only while the timer is in drag mode; Hidden keeps its
                // layout space when it is not shown.
                this.gridScroll.Visibility = isTimerDragDrop ? Visibility.Visible : Visibility.Hidden;
            }
            get { return isTimerDragDrop; }
        }

        /// <summary>
        /// Small state machine driven by the timer. When a drag stops, the first tick leaves drag
        /// mode. When a drag starts, the first tick only enters drag mode and does not scroll.
        /// After that, each tick checks the edge zones and scrolls with the countdown described at
        /// skipCount.
        /// </summary>
        private void timerDandD_Callback(object sender, EventArgs e)
        {
            // No drag is over the list: leave drag mode and reset both directions, but only if
            // drag mode was on.
            if (!isDragDrop)
            {
                if (IsTimerDragDrop)
                {
                    IsTimerDragDrop = false;
                    isUpScroll = false;
                    isDownScroll = false;
                    return;
                }
            }
            else
            {
                if (IsTimerDragDrop)
                {
                    // スクロールの処理

                    double visibleHeight = borderUp.ActualHeight;
                    // The top zone is as tall as borderUp. The bottom zone uses that same height,
                    // measured up from the control's bottom edge.
                    bool isUp = lastMousePos.Y < visibleHeight;
                    // Up is tested first, so if the control is shorter than twice borderUp's
                    // height and the zones overlap, up wins.
                    bool isDown = lastMousePos.Y > this.ActualHeight - visibleHeight;

                    // On the first tick inside a zone, the else branch only arms the direction and
                    // the countdown; scrolling starts on later ticks.
                    if (isUp)
                    {
                        // UPスクロール処理
                        if (isUpScroll)
                        {
                            // Countdown trace: on entry scrollSkip is 8, so the first step fires 8
                            // ticks later (800 ms). Then scrollSkip becomes 6, 4 and 2 and stays
                            // at 2, so the gaps run 800, 600, 400, 200, 200 ms.
                            skipCount++;
                            if (skipCount >= scrollSkip)
                            {
                                // Does nothing at the top, but still resets the countdown and
                                // speeds it up.
                                if (scrollviewer.VerticalOffset > 0d)
                                {
                                    double step = 96d;
                                    // Clamp so the offset never goes below zero; for example, an
                                    // offset of 50 gives a step of 50 and lands on 0.
                                    if (step > scrollviewer.VerticalOffset)
                                    {
                                        step = scrollviewer.VerticalOffset;
                                    }

                                    scrollviewer.ScrollToVerticalOffset(scrollviewer.VerticalOffset - step);

                                }
                                skipCount = 0;
                                // A gap of 2 ticks is the shortest one; the subtraction stops once
                                // scrollSkip is 2 or less.
                                if (scrollSkip > 2)
                                {
                                    scrollSkip = scrollSkip - 2;
                                }
                            }
                        }
                        else
                        {
                            // Switching from down to up, or entering fresh, restarts at the slow
                            // initial rate.
                            isUpScroll = true;
                            isDownScroll = false;
                            scrollSkip = scrollInitSkip;
                            skipCount = 0;
                        }
                    }
                    else if (isDown)
                    {
                        // DOWNスクロール処理
                        if (isDownScroll)
                        {
                            skipCount++;
                            if (skipCount >= scrollSkip)
                            {
                                // Largest valid offset; for example, an extent of 1000 and a
                                // viewport of 400 give 600.
                                double offsethiegt = scrollviewer.ExtentHeight - scrollviewer.ViewportHeight;
                                if (scrollviewer.VerticalOffset < offsethiegt)
                                {
                                    double offset = scrollviewer.VerticalOffset + 96d;
                                    // Clamp the 96-unit step to the bottom; for example, 550 + 96
                                    // = 646 becomes 600.
                                    if (offset > offsethiegt)
                                    {
                                        offset = offsethiegt;
                                    }

                                    scrollviewer.ScrollToVerticalOffset(offset);
                                }
                                skipCount = 0;
                                if (scrollSkip > 2)
                                {
                                    scrollSkip = scrollSkip - 2;
                                }
                            }
                        }
                        else
                        {
                            // Entering the bottom zone, or turning around from up, restarts the
                            // countdown at scrollInitSkip.
                            isUpScroll = false;
                            isDownScroll = true;
                            scrollSkip = scrollInitSkip;
                            skipCount = 0;
                        }
                    }
                    else
                    {
                        // The pointer is between the zones: clear both directions so that entering
                        // a zone again starts slow.
                        isUpScroll = false;
                        isDownScroll = false;
                    }
                }
                else
                {
                    // First tick of a drag: show gridScroll without scrolling; scrolling is
                    // decided from the next tick.
                    IsTimerDragDrop = true;
                    isUpScroll = false;
                    isDownScroll = false;
                }
            }
        } 

        #region DRAG&DROPの処理
        /// <summary>
        /// マウスの左ボタンが押されたら行う
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Manual_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // ダブルクリック編集が発生した後の対応・・・
            if (doubleClick)
            {
                // Consumes the flag set by Manual_MouseDoubleClick, so this button press records
                // no drag origin.
                doubleClick = false;
                return;
            }

            // TextBoxViewやIxranexTextBox、支援操作ボタン、チェックボタンの場所でマウス操作をした場合はドラッグ＆ドロップしない
            FrameworkElement fe = e.OriginalSource as FrameworkElement;
            // Walk up from the element under the pointer until reaching the handler's source or a
            // ListBoxItem. Any element tagged "skip", a TextBoxView or an IxranexTextBox on the
            // way cancels the drag. Types are compared by their full name string, so the names
            // must match exactly. The walk also ends when a parent is not a FrameworkElement.
            while (fe != null)
            {
                if (fe == e.Source || fe.GetType().ToString() == "System.Windows.Controls.ListBoxItem") break;
                if (fe.Tag is String && (String)fe.Tag == "skip")
                {
                    return;
                }
                if (fe.GetType().ToString() == "System.Windows.Controls.TextBoxView")  // System.Windows.Controls.TextBoxがだめ
                {
                    return;
                }
                if (fe.GetType().ToString() == "QuadaNorLib.IxranexTextBox")
                {
                    return;
                }
                fe = VisualTreeHelper.GetParent(fe) as FrameworkElement;
            }

            // ドラッグ＆ドロップのドラッグ元になる処理
            ItemsControl itemsControl = sender as ItemsControl;
            // The drag origin is recorded only when the sender is an ItemsControl and the pointer
            // is over an item whose data can be resolved.
            if (itemsControl == null) return;

            FrameworkElement fe1 = e.OriginalSource as FrameworkElement;
            if (fe1 == null) return;

            // ドラッグドロップのドラッグ元のデータと情報を取得する
            DragDropData._draggedData = itemsControl.GetItemData(fe1);
            // Clicking outside any item leaves _draggedData null, and Manual_MouseMove then never
            // starts a drag.
            if (DragDropData._draggedData == null) return;
            DragDropData._draggedItemsControl = itemsControl;
            // Stored in screen coordinates, so Manual_MouseMove can compare it with later screen
            // positions.
            DragDropData._initialPosition = this.PointToScreen(e.GetPosition(this));

            // ドラッグ時にマウスがドラッグアイテムの何処にあるかを示します
            Point mouseItemPos = itemsControl.PointToItem(fe1, DragDropData._initialPosition.Value);
            // The pointer's offset inside the item is halved on both axes and X is capped at 160;
            // for example, an offset of (400, 60) becomes (200, 30) and then (160, 30).
            // DragContentAdorner receives this offset.
            mouseItemPos.X = mouseItemPos.X * 0.5;
            mouseItemPos.Y = mouseItemPos.Y * 0.5;

            if (mouseItemPos.X > 160) mouseItemPos.X = 160;
            DragDropData._mouseOffsetFromItem = mouseItemPos;
            // Index before the drag starts; a Move drop in Manual_PreviewDrop uses it to correct
            // the insert position after the item is removed.
            DragDropData._draggedItemIndex = itemsControl.GetItemIndex(DragDropData._draggedData);
        }


        /// <summary>
        /// Handler for PreviewMouseMove event of the items so that drag drop operations can start
        /// when items are dragged with mouse
        /// </summary>
        /// <param name="sender">The event source.</param>
        /// <param name="e">Event arguments</param>
        void Manual_MouseMove(object sender, MouseEventArgs e)
        {
            ItemsControl itemsControl = sender as ItemsControl;
            // Only acts after a mouse-down on an item has stored both the dragged data and the
            // start position.
            if (DragDropData._draggedData == null || DragDropData._initialPosition.HasValue == false || itemsControl == null)
                return;

            Point position = this.PointToScreen(e.GetPosition(this));
            // you can do any check here for not letting the drag drop operation based on the application logic
            if (DragDropData.MovedEnoughForDrag(DragDropData._initialPosition.Value - position))
            {
                // The drag preview uses the application-level DataTemplate "stepDataTemplate3";
                // the cast throws if that resource is missing or of another type.
                DataTemplate dataTemplate = (DataTemplate)Application.Current.Resources["stepDataTemplate3"];
                DragDropData._dragContentAdorner = new DragContentAdorner(itemsControl, DragDropData._draggedData, dataTemplate, DragDropData._mouseOffsetFromItem);
                DragDropData._dragContentAdorner.SetScreenPosition(position);

                DragDropEffects allowedEffects = DragDropEffects.Move;
                // you can do any check here for keys being pressed(based on the application logic) and allow copy to happen, 
                // ctrl + drag drop is copy
                if ((Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
                    allowedEffects = DragDropEffects.Copy;

                // DoDragDrop blocks until the drop or cancel completes, so the PreviewDrop
                // handling has already run when CleanUpData executes on the next line.
                DragDrop.DoDragDrop(itemsControl, DragDropData._draggedData, allowedEffects);
                DragDropData.CleanUpData();
                e.Handled = true;
            }
        }


        /// <summary>
        /// Handler for PreviewMouseLeftButtonUp event for cleanup of any drag drop operation data
        /// </summary>
        /// <param name="sender">The event source.</param>
        /// <param name="e">Event arguments</param>
        void Manual_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // A click released without dragging far enough must not leave a pending drag origin
            // for the next mouse move.
            DragDropData.CleanUpData();
        }

        /// <summary>
        /// Handler for PreviewMouseDoubleClick event for cleanup of any drag drop operation data
        /// </summary>
        /// <param name="sender">The event source.</param>
        /// <param name="e">Event arguments</param>
        void Manual_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Reacts only to double-clicks made with the left button.
            if (e.LeftButton != MouseButtonState.Pressed) return;

            // TextBoxViewやIxranexTextBox、支援操作ボタン、チェックボタンの場所でマウス操作をした場合はドラッグ＆ドロップしない
            FrameworkElement fe = e.OriginalSource as FrameworkElement;
            // Same ancestor walk as in Manual_MouseLeftButtonDown: double-clicks on text boxes,
            // "skip"-tagged elements or IxranexTextBox are left to those controls and neither open
            // the dialog nor set doubleClick.
            while (fe != null)
            {
                if (fe == e.Source || fe.GetType().ToString() == "System.Windows.Controls.ListBoxItem") break;
                if (fe.Tag is String && (String)fe.Tag == "skip") 
                {
                    return;
                } 
                if (fe.GetType().ToString() == "System.Windows.Controls.TextBoxView")  // System.Windows.Controls.TextBoxがだめ
                {
                    return;
                }
                if (fe.GetType().ToString() == "QuadaNorLib.IxranexTextBox")
                {
                    return;
                }
                fe = VisualTreeHelper.GetParent(fe) as FrameworkElement;
            }

            DragDropData.CleanUpData();
            // Makes the next left-button-down return early.
            doubleClick = true;

            ItemsControl itemsControl = sender as ItemsControl;
            FrameworkElement fe1 = e.OriginalSource as FrameworkElement;
            if (itemsControl == null || fe1 == null) return;

            object item = itemsControl.GetItemData(fe1);
            if (item == null) return;
            // Only IxranexStep items open the modal detail dialog, positioned at the step's index
            // in vm.Steps; any other item is ignored.
            if (item is IxranexStep)
            {
                StepDetailDialog dlg = new StepDetailDialog(vm.View, vm.SelectedManual, vm.Steps.IndexOf((IxranexStep)item));
                dlg.ShowDialog();
                // After the modal dialog closes, the screen name is reported again through the
                // view.
                vm.View.GaSendScreenName();
                return;
            }
        }
        
        void Manual_PreviewDragEnter(object sender, DragEventArgs e)
        {
            ItemsControl itemsControl = sender as ItemsControl;
            if (itemsControl == null) return;


            // An empty list has no item to place the insertion cursor against, so for clip or
            // Office data the cursor is put on the ScrollViewer, aligned to the top and stretched.
            // This early return leaves isDragDrop and lastMousePos unchanged.
            if (listbox.Items.Count == 0)
            {
                if (DragDropData.CheckDragDropDataForStepClip(e) || (DragDropData.CheckDragDropDataForOffice(e)))
                {
                    InsertionAdornerV adorner2 = new InsertionAdornerV(scrollviewer, false);
                    adorner2._insertionCursor.SetValue(VerticalAlignmentProperty, VerticalAlignment.Top);
                    adorner2._insertionCursor.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Stretch);
                    DragDropData._dragTargetAdorner = adorner2;
                    return;
                }
            }

            // Auto-scroll is enabled only when the content overflows the viewport; otherwise the
            // timer stays idle during the drag.
            if (scrollviewer.ExtentHeight > scrollviewer.ViewportHeight)
            {
                isDragDrop = true;
            }


            lastMousePos = e.GetPosition(this);

            // 画像にドラッグしたのかどうか
            FrameworkElement fe = e.OriginalSource as FrameworkElement;
            bool isImage = false;
            // Looks for an ancestor tagged "imageTarget" below the handler's source. After the
            // loop, fe is that element when isImage is true, and otherwise e.Source or null.
            while (fe != null)
            {
                if (fe == e.Source)
                {
                    break;
                }
                if (fe.Tag is String && (String)fe.Tag == "imageTarget")
                {
                    isImage = true;
                    break;
                }
                fe = VisualTreeHelper.GetParent(fe) as FrameworkElement;
            }
            


            // Image, audio or video data over a step's image area highlights that area. Clip or
            // Office data gets an insertion marker between items. Anything else highlights the
            // whole list.
            if (isImage && ( DragDropData.CheckDragDropDataForImage(e) || DragDropData.CheckDragDropDataForAudio(e) || DragDropData.CheckDragDropDataForVideo(e)))
            {
                DragDropData.CreateOverAdorner(e.OriginalSource as DependencyObject, fe, true);
            }
            else if (DragDropData.CheckDragDropDataForStepClip(e) || (DragDropData.CheckDragDropDataForOffice(e)) )
            {
                DragDropData.CreateInsertionAdornerV(e.OriginalSource as DependencyObject, itemsControl);
            }
            else
            {
                DragDropData.CreateOverAdorner(e.OriginalSource as DependencyObject, itemsControl, false);
            }
            return;
        }

        void Manual_PreviewDragLeave(object sender, DragEventArgs e)
        {
            // Clearing this makes the timer leave drag mode and hide gridScroll on its next tick.
            isDragDrop = false;
            if (DragDropData._dragTargetAdorner != null)
            {
                DragDropData.CleanUpTargetAdorner();
            }
        }


        /// <summary>
        /// Handler for PreviewDragOver event to set the positioning of the DragcontentAdorner
        /// and also determine the targetadorners and show insertion arrow in case user is doing 
        /// reorder with mouse
        /// </summary>
        /// <param name="sender">The event source.</param>
        /// <param name="e">Event arguments</param>
        void Manual_PreviewDragOver(object sender, DragEventArgs e)
        {
            // Kept current so the timer can scroll while the pointer stays over the list.
            lastMousePos = e.GetPosition(this);
            // Any data that passes neither the clip check nor the Office check is given no effect
            // and marked handled.
            if (!(DragDropData.CheckDragDropDataForStepClip(e) || DragDropData.CheckDragDropDataForOffice(e)))
            {
                e.Effects = DragDropEffects.None;
                e.Handled = true;
            }

            // With no steps loaded there is nothing to drop into, so the drop is refused.
            if (vm.Steps == null)
            {
                e.Effects = DragDropEffects.None;
                e.Handled = true;
            }

            Point position = this.PointToScreen(e.GetPosition(this));
            // Moves the drag preview with the pointer; it exists only for drags that started in
            // this control.
            if (DragDropData._dragContentAdorner != null)
            {
                DragDropData._dragContentAdorner.SetScreenPosition(position);
            }
        }

        /// <summary>
        /// Handler for PreviewDrop event to get the reordering complete
        /// </summary>
        /// <param name="sender">The event source.</param>
        /// <param name="e">Event arguments</param>
        void Manual_PreviewDrop(object sender, DragEventArgs e)
        {
            // Cleared first, so auto-scroll stops even when the method returns early.
            isDragDrop = false;
            ItemsControl itemsControl = sender as ItemsControl;
            if (itemsControl == null) return;

            // Data of the item under the drop point, or null when the drop lands outside any item;
            // it decides where new steps are inserted.
            object targetData = itemsControl.GetItemData(e.OriginalSource as DependencyObject);

            // Office file drop: imported into the selected manual, whose skill mode and similar
            // settings are left unchanged.
            if (DragDropData.CheckDragDropDataForOffice(e))
            {
                IxranexManual manual = vm.SelectedManual;
                // A manual whose Id is -1 is skipped: nothing is imported, and only the drag data
                // is cleaned up.
                if (manual.Id != -1)
                {

                    // Steps not loaded yet are fetched first; a load error cancels the import.
                    if (manual.Steps == null)
                    {
                        bool isErr = false;
                        vm.getStepsWithDialog(manual, out isErr, false);
                        if (isErr)
                        {
                            DragDropData.CleanUpData();
                            return;
                        }
                    }
                    // ここでは、マニュアルのスキルモード等は変更しない
                    if (manual.Steps != null)
                    {
                        // Only the first path of the dropped file list is imported.
                        string path = (e.Data.GetData(DataFormats.FileDrop) as string[])[0];


                        vm.View.GaSendEvent("Drag&Drop", "DropOfficeToSteps");
                        vm.importOffice(manual, path);
                    }
                }
                DragDropData.CleanUpData();
                return;
            }
            else
            {
                // A dropped clip becomes a new step: Tag, Links and OrgLinks are cleared, Id 0
                // marks it as new, and it is attached to the selected manual.
                IxranexClip clip = (IxranexClip)e.Data.GetData(typeof(IxranexClip));
                if (clip != null)
                {
                    vm.View.GaSendEvent("Drag&Drop", "DropClipToSteps");
                    IxranexStep step = new IxranexStep(clip);
                    step.Tag = null;
                    step.Links = null;
                    step.OrgLinks = null;
                    step.Id = 0;
                    step.setManual(vm.SelectedManual);
                    // An image with a positive Id is copied and given Id -2 with a Bitmap source
                    // type. One with a negative Id is only copied. An Id of exactly 0 keeps the
                    // image object the step constructor produced.
                    if (step.Image.Id > 0)
                    {
                        step.Image = new IxranexImage(step.Image);
                        step.Image.Id = -2;
                        step.Image.sourceType = IxranexImageSource.Bitmap;

                    }
                    else if (step.Image.Id < 0)
                    {
                        step.Image = new IxranexImage(step.Image);
                    }

                    // 貼り付ける場所と、編集で選択状態にするステップを示す
                    int? index = itemsControl.GetItemIndex(targetData);


                    // Inserted before the target item, or appended when the drop was not on an
                    // item.
                    if (index != null)
                    {
                        itemsControl.InsertItemAt(index.Value, step);
                    }
                    else
                    {
                        itemsControl.AddItem(step);
                    }

                    DragDropData.CleanUpData();
                    return;
                }


                // A step dragged within the list is either moved or copied, depending on the
                // effect carried by the drag.
                IxranexStep step1 = (IxranexStep)e.Data.GetData(typeof(IxranexStep));
                if (step1 != null)
                {
                    int? index0 = itemsControl.GetItemIndex(targetData);

                    // 移動
                    if (e.Effects == DragDropEffects.Move)
                    {
                        vm.View.GaSendEvent("Drag&Drop", "DropStepToStepsWithMove");

                        // Target index, or the end of the list when the drop was not on an item.
                        int index5 = (index0 == null ? vm.Steps.Count : index0.Value);

                        itemsControl.RemoveItem(DragDropData._draggedData);

                        // Removing the dragged item shifts later items up by one. For example,
                        // dragging index 2 onto index 5 inserts at 4, while dragging index 4 onto
                        // index 1 inserts at 1.
                        index5 = index5 - (index5 > DragDropData._draggedItemIndex ? 1 : 0);
                        itemsControl.InsertItemAt(index5, step1);
                    }

                    // コピー 
                    else if (e.Effects == DragDropEffects.Copy)
                    {
                        vm.View.GaSendEvent("Drag&Drop", "DropStepToStepsWithCopy");

                        // The copy follows the same clearing and image rules as a dropped clip,
                        // but keeps the source step's manual.
                        IxranexStep step = new IxranexStep(step1);
                        step.Tag = null;
                        step.Links = null;
                        step.OrgLinks = null;
                        step.setManual(step1.Manual);
                        step.Id = 0;
                        if (step.Image.Id > 0)
                        {
                            step.Image = new IxranexImage(step.Image);
                            step.Image.Id = -2;
                            step.Image.sourceType = IxranexImageSource.Bitmap;
                            
                        }
                        else if (step.Image.Id < 0)
                        {
                            step.Image = new IxranexImage(step.Image);
                        }

                        // 貼り付ける場所と、編集で選択状態にするステップを示す
                        if (index0 != null)
                        {
                            itemsControl.InsertItemAt(index0.Value, step);
                        }
                        else
                        {
                            itemsControl.AddItem(step);

                        }
                    }

                    DragDropData.CleanUpData();
                    return;
                }
                else
                {

                    // Same "imageTarget" ancestor search as in drag enter: it decides whether the
                    // files replace the media of one step or become new steps.
                    FrameworkElement fe = e.OriginalSource as FrameworkElement;
                    bool isImage = false;

                    while (fe != null)
                    {
                        if (fe == e.Source)
                        {
                            break;
                        }
                        if (fe.Tag is String && (String)fe.Tag == "imageTarget")
                        {
                            isImage = true;
                            break;
                        }
                        fe = VisualTreeHelper.GetParent(fe) as FrameworkElement;
                    }

                    string[] dropfiles = e.Data.GetData(DataFormats.FileDrop) as string[];
                    if (dropfiles != null)
                    {
                        // One file dropped on a step's image area replaces that step's image,
                        // audio or video. If the target item is not a step, nothing happens and no
                        // message is shown.
                        if (dropfiles.Length == 1 && isImage)
                        {
                            IxranexStep step = targetData as IxranexStep;

                            string file = dropfiles[0];
                            FileInfo fileInfo = new FileInfo(file);
                            string fileName = fileInfo.Name;
                            string fileExt = fileInfo.Extension;

                            // The file type is decided by extension alone; each flag below is
                            // handled by its own block.
                            bool isImageFile = DragDropData.IsImageFileExtension(fileExt);
                            bool isVideoFile = DragDropData.IsVideoFileExtension(fileExt);
                            bool isAudioFile = DragDropData.IsAudioFileExtension(fileExt);

                            bool isInvalidMovie = false;
                            bool isNoMediaPlayer = false;

                            

                            bool isSucceed = false;
                            
                            if (step != null)
                            {

                                vm.View.GaSendEvent("Drag&Drop", "DropFileToStepImage");
                                if (isImageFile)
                                {
                                    BitmapSource bitmap = null;
                                    try
                                    {
                                        // Any exception while loading leaves isSucceed false,
                                        // which leads to the FileSelectionError1 message below.
                                        bitmap = DragDropData.GetNoTransparentImage(file);
                                        isSucceed = true;
                                    }
                                    catch { }
                                    if (isSucceed)
                                    {
                                        IxranexImage ixranexImage = new IxranexImage(bitmap);
                                        // A storage error shows its own disk-full or I/O message;
                                        // isSucceed stays true, so the generic E037 message is not
                                        // shown as well.
                                        if (ixranexImage.IsError())
                                        {
                                            if (ixranexImage.IsDiskFullError())
                                            {
                                                vm.showDiskFullMessage("E072");
                                            }
                                            else
                                            {
                                                vm.showDiskIoErrMessage("E073");
                                            }
                                        }
                                        else
                                        {
                                            step.Image = ixranexImage;
                                            // A new image clears the step's Marking.
                                            step.Marking = null;
                                        } 
                                    }
                                    
                                }
                                if (isAudioFile)
                                {
                                    // Steps with data version 1.0 cannot take audio. The dialog
                                    // explains this, and isSucceed is set so the generic error is
                                    // skipped.
                                    if (step.DtaVersion == Const.DtaVersion_1_0)
                                    {
                                        MessageDialog msgDlg = new MessageDialog(vm.View, Properties.Resources.MessageOldTypeData, "E044");
                                        msgDlg.ShowDialog();
                                        isSucceed = true;

                                    }
                                    else
                                    {
                                        IxranexAudio audio = null;
                                        try
                                        {
                                            // A failed audio load leaves isSucceed false and the
                                            // step's audio unchanged.
                                            audio = new IxranexAudio(file);
                                            isSucceed = true;
                                        }
                                        catch { }
                                        if (isSucceed)
                                        {
                                            step.Audio = audio;
                                        }
                                    }
                                }
                                if (isVideoFile)
                                {
                                    // Steps with data version 1.0 cannot take video either; this
                                    // is handled the same way as audio.
                                    if (step.DtaVersion == Const.DtaVersion_1_0)
                                    {
                                        MessageDialog msgDlg = new MessageDialog(vm.View, Properties.Resources.MessageOldTypeData, "E044");
                                        msgDlg.ShowDialog();
                                        isSucceed = true;
                                    }
                                    else
                                    {
                                        IxranexVideo video = null;
                                        BitmapSource bitmap = null;

                                        Cursor tempCursor = this.Cursor;
                                        this.Cursor = Cursors.Wait;
                                        try
                                        {
                                            // The wait cursor covers the media check. A video is
                                            // accepted only if a media player is available, the
                                            // clip is not too short, it opens without error, it
                                            // has a video track and CheckVideoFile approves it; a
                                            // CheckVideoFile rejection is recorded as an invalid
                                            // movie.
                                            MultiMediaFileChecker mediaChecker = new MultiMediaFileChecker(file);
                                            if (mediaChecker.NoMediaPlayer)
                                            {
                                                isNoMediaPlayer = mediaChecker.NoMediaPlayer;
                                            }
                                            else
                                                if (!mediaChecker.IsTooShort && !mediaChecker.IsOpenErr && mediaChecker.HasVideo)
                                                {
                                                    if (vm.CheckVideoFile(mediaChecker))
                                                    {
                                                        video = new IxranexVideo(file, mediaChecker);
                                                        bitmap = mediaChecker.ImageData;
                                                        isSucceed = true;
                                                    }
                                                    else 
                                                    {
                                                        isInvalidMovie = true;
                                                    }
                                                }
                                        }
                                        catch { }
                                        this.Cursor = tempCursor;   // カーソルを戻しておかないと、取り込みきれない場合の警告メッセージで、カーソルがアニメーションのカーソルのままになっている 13/4/12

                                        // Besides storing the video, a successful check replaces
                                        // the step image with the checker's frame, clears Marking
                                        // and builds a thumbnail.
                                        if (isSucceed)
                                        {
                                            step.Video = video;
                                            if (bitmap != null)
                                            {
                                                step.Image = new IxranexImage(bitmap);
                                                step.Marking = null;
                                                step.Image.GenerateThumbnail();
                                            }
                                        }
                                    }
                                }

                                // Message priority: image load failure, then missing media player,
                                // then a rejected movie (wording depends on Has_movie_option),
                                // then other video or audio failures, and finally an extension
                                // that matched no supported type.
                                if (!isSucceed)
                                {

                                    string msg = "";
                                    if (isImageFile)
                                    {
                                        msg = String.Format(Properties.Resources.FileSelectionError1, fileName);
                                    }
                                    else if (isNoMediaPlayer)
                                    {
                                        msg = Properties.Resources.FileSelectionError7;
                                    }
                                    else if (isInvalidMovie)
                                    {
                                        if (vm.Group.Has_movie_option)
                                        {
                                            msg = String.Format(Properties.Resources.FileSelectionError5, fileName);
                                        }
                                        else
                                        {
                                            msg = String.Format(Properties.Resources.FileSelectionError6, fileName);
                                        }
                                    }
                                    else if (isVideoFile)
                                    {
                                        msg = String.Format(Properties.Resources.FileSelectionError2, fileName);
                                    }
                                    else if (isAudioFile)
                                    {
                                        msg = String.Format(Properties.Resources.FileSelectionError3, fileName);
                                    }
                                    else
                                    {
                                        msg = String.Format(Properties.Resources.FileSelectionError4, fileName);
                                    }
                                    MessageDialog msgDlg = new MessageDialog(vm.View, msg, "E037");
                                    msgDlg.ShowDialog();
                                }
                            }

                        }
                        else
                        {
                            // Several files, or files dropped outside an image area: each
                            // supported file becomes a new step in the selected manual.
                            vm.View.GaSendEvent("Drag&Drop", "DropFilesToSteps");

                            // After the first image storage error, later image files are skipped
                            // without adding steps or showing messages, so the disk message
                            // appears only once per drop.
                            bool isErrImage = false;
                            // index1 moves forward after each insertion, so the files keep their
                            // drop order; for example, target index 3 with files a, b and c puts
                            // them at 3, 4 and 5. With no target item they are appended in order.
                            int? index1 = itemsControl.GetItemIndex(targetData);
                            foreach (string file in dropfiles)
                            {
                                FileInfo fileInfo = new FileInfo(file);
                                string fileName = fileInfo.Name;
                                string fileExt = fileInfo.Extension;
                                bool isImageFile = DragDropData.IsImageFileExtension(fileExt);
                                bool isVideoFile = DragDropData.IsVideoFileExtension(fileExt);
                                bool isAudioFile = DragDropData.IsAudioFileExtension(fileExt);
                                bool isInvalidMovie = false;
                                bool isNoMediaPlayer = false;
                                bool isSucceed = false;


                                if (isImageFile)
                                {
                                    BitmapSource bitmapSource = null;
                                    try
                                    {
                                        bitmapSource = DragDropData.GetNoTransparentImage(file);
                                        isSucceed = true;
                                    }
                                    catch { }
                                    // isSucceed stays true when the image hits a storage error or
                                    // is skipped because of an earlier one, so no E038 message is
                                    // shown for it.
                                    if (isSucceed && !isErrImage)
                                    {
                                        IxranexStep ixranexStep = new IxranexStep(vm.SelectedManual);
                                        IxranexImage ixranexImage = new IxranexImage(bitmapSource);
                                        if (ixranexImage.IsError())
                                        {
                                            if (ixranexImage.IsDiskFullError())
                                            {
                                                if (!isErrImage)
                                                {
                                                    vm.showDiskFullMessage("E074");
                                                }
                                            }
                                            else 
                                            {
                                                if (!isErrImage)
                                                {
                                                    vm.showDiskIoErrMessage("E075");
                                                }
                                            }
                                            isErrImage = true;
                                        }
                                        else
                                        {
                                            ixranexStep.Image = ixranexImage;
                                            if (index1 != null)
                                            {
                                                itemsControl.InsertItemAt((index1++).Value, ixranexStep);
                                            }
                                            else
                                            {
                                                itemsControl.AddItem(ixranexStep);
                                            }
                                        }
                                    }
                                }
                                if (isAudioFile)
                                {
                                    IxranexAudio ixranexAudio = null;
                                    try
                                    {
                                        ixranexAudio = new IxranexAudio(file);
                                        isSucceed = true;
                                    }
                                    catch { }
                                    // Each audio file that loads becomes a step that holds only
                                    // that audio.
                                    if (isSucceed)
                                    {
                                        IxranexStep ixranexStep = new IxranexStep(vm.SelectedManual);
                                        ixranexStep.Audio = ixranexAudio;
                                        if (index1 != null)
                                        {
                                            itemsControl.InsertItemAt((index1++).Value, ixranexStep);
                                        }
                                        else
                                        {
                                            itemsControl.AddItem(ixranexStep);
                                        }
                                    }
                                }
                                if (isVideoFile)
                                {
                                    IxranexVideo ixranexVideo = null;
                                    BitmapSource bitmapSource = null;

                                    // The same media checks as in the single-file case, with the
                                    // wait cursor restored before any message dialog.
                                    Cursor tempCursor = this.Cursor;
                                    this.Cursor = Cursors.Wait;
                                    try
                                    {
                                        MultiMediaFileChecker mediaChecker = new MultiMediaFileChecker(file);
                                        if (mediaChecker.NoMediaPlayer)
                                        {
                                            isNoMediaPlayer = mediaChecker.NoMediaPlayer;
                                        }
                                        else
                                            if (!mediaChecker.IsTooShort && !mediaChecker.IsOpenErr && mediaChecker.HasVideo)
                                            {
                                                if (vm.CheckVideoFile(mediaChecker))
                                                {
                                                    ixranexVideo = new IxranexVideo(file, mediaChecker);
                                                    bitmapSource = mediaChecker.ImageData;
                                                    isSucceed = true;
                                                }
                                                else 
                                                {
                                                    isInvalidMovie = true;
                                                }
                                            }
                                    }
                                    catch { }
                                    this.Cursor = tempCursor;   // カーソルを戻しておかないと、取り込みきれない場合の警告メッセージで、カーソルがアニメーションのカーソルのままになっている 13/4/12

                                    // A valid video becomes a new step whose image is the
                                    // checker's frame, when one is present.
                                    if (isSucceed)
                                    {
                                        IxranexStep ixranexStep = new IxranexStep(vm.SelectedManual);
                                        ixranexStep.Video = ixranexVideo;
                                        if (bitmapSource != null)
                                        {
                                            ixranexStep.Image = new IxranexImage(bitmapSource);
                                            ixranexStep.Marking = null;
                                            ixranexStep.Image.GenerateThumbnail();
                                        }
                                        if (index1 != null)
                                        {
                                            itemsControl.InsertItemAt((index1++).Value, ixranexStep);
                                        }
                                        else
                                        {
                                            itemsControl.AddItem(ixranexStep);
                                        }
                                    }
                                }
                                // The same message priority as in the single-file case, with code
                                // E038; one dialog is shown for each failed file.
                                if (!isSucceed)
                                {
                                    string msg = "";
                                    if (isImageFile)
                                    {
                                        msg = String.Format(Properties.Resources.FileSelectionError1, fileName);
                                    }
                                    else if (isNoMediaPlayer)
                                    {
                                        msg = Properties.Resources.FileSelectionError7;
                                    }
                                    else if (isInvalidMovie)
                                    {
                                        if (vm.Group.Has_movie_option)
                                        {
                                            msg = String.Format(Properties.Resources.FileSelectionError5, fileName);
                                        }
                                        else
                                        {
                                            msg = String.Format(Properties.Resources.FileSelectionError6, fileName);
                                        }
                                    }
                                    else if (isVideoFile)
                                    {
                                        msg = String.Format(Properties.Resources.FileSelectionError2, fileName);
                                    }
                                    else if (isAudioFile)
                                    {
                                        msg = String.Format(Properties.Resources.FileSelectionError3, fileName);
                                    }
                                    else
                                    {
                                        msg = String.Format(Properties.Resources.FileSelectionError4, fileName);
                                    }

                                    MessageDialog msgDlg = new MessageDialog(vm.View, msg, "E038");
                                    msgDlg.ShowDialog();
                                }
                            }

                        }
                        DragDropData.CleanUpData();
                        return;
                    }
                }
            }
            // Reached by data of no handled kind and by drops with no file list; it clears the
            // drag state only.
            DragDropData.CleanUpData();
            return;
        }
      
        #endregion



        #region IResetItemSelecttion メンバ

        /// <summary>
        /// Clears the list selection and, when the list has items, scrolls the first one into view.
        /// </summary>
        public void ResetSelectedItem()
        {
            listbox.SelectedIndex = -1;
            if (listbox.Items.Count > 0)
            {
                listbox.ScrollIntoView(listbox.Items[0]);
            }
        }

        #endregion


    }
}
