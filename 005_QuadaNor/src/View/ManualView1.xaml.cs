/*
 * Hosts a list of steps and lets the user drag items within it, drop clips, steps, Office files or
 * media files onto it, and open a step's detail dialog by double-clicking. Drag state is shared
 * through the static DragDropData fields: mouse-down fills them, mouse-move starts DoDragDrop from
 * them, and the drop, button-up and double-click handlers clear them. PreviewDragEnter and
 * PreviewDragOver choose the insertion index kept in lastItemNo and draw an insertion adorner, and
 * PreviewDrop reads that index to insert or append. A 100 ms DispatcherTimer reads isDragDrop and
 * lastMousePos to scroll the list while a drag hovers near its top or bottom edge. The handlers
 * use vm and scrollviewer, which are only set once the control has loaded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using QuadaNor.ViewModel;
using QuadaNor.Model;
using System.Windows.Threading;
using System.IO;
using QuadaNor.Dialog;
using QuadaNor.Properties;
using QuadaNorLib;

namespace QuadaNor.View {
	public partial class ManualView1 : UserControl, IResetItemSelecttion {
		MainViewModel vm;
		/// <summary>
		/// Ticks every 100 ms at input priority and runs timerDandD_Callback, which does the edge
		/// auto-scroll during a drag.
		/// </summary>
		DispatcherTimer DandDtimer;
		ScrollViewer scrollviewer;
		/// <summary>
		/// Set by PreviewDragEnter only when the content is taller than the viewport, and cleared
		/// on drag leave and drop; the timer scrolls only while it is true.
		/// </summary>
		bool isDragDrop;
		bool isTimerDragDrop;
		/// <summary>
		/// Direction flags. The first tick inside an edge band only arms the flag, so the actual
		/// scrolling starts on later ticks.
		/// </summary>
		bool isUpScroll;
		bool isDownScroll;
		/// <summary>
		/// scrollSkip is the number of ticks to wait between scroll steps, and skipCount counts
		/// ticks since the last step. Starting from scrollInitSkip = 8, the gaps run 8, 6, 4, 2, 2…
		/// ticks, which is 800, 600, 400 and then 200 ms, so the scrolling speeds up the longer the
		/// pointer stays in the band.
		/// </summary>
		int scrollSkip;
		int skipCount;
		/// <summary>
		/// Pointer position relative to this control, updated on drag enter and drag over; the
		/// timer compares its Y with the edge bands.
		/// </summary>
		Point lastMousePos;
		/// <summary>
		/// True when the drag entered outside any ListBoxItem. In that case PreviewDragOver
		/// recomputes the target index from the grid geometry on every move.
		/// </summary>
		bool isNoItemArea;
		/// <summary>
		/// Set after a double-click is handled so that the next left-button press is ignored once
		/// instead of being taken as a drag start.
		/// </summary>
		bool doubleClick;
		int scrollInitSkip = 8;
		/// <summary>
		/// Insertion index for drops; -1 means append at the end of the list.
		/// </summary>
		int lastItemNo = -1;

		public ManualView1() {
			InitializeComponent();
			// This DispatcherTimer constructor overload starts the timer immediately, so it ticks
			// for the control's whole lifetime; the callback does nothing while no drag is active.
			DandDtimer = new DispatcherTimer(new TimeSpan(0, 0, 0, 0, 100), DispatcherPriority.Input, timerDandD_Callback, Application.Current.Dispatcher);
		}

		private void userControl_Loaded(object sender, RoutedEventArgs e) {
			// The ScrollViewer is part of the listbox template, so it can only be found after the
			// template has been applied, which is why the lookup runs on Loaded.
			vm = (MainViewModel)DataContext;
			scrollviewer = (ScrollViewer)FindChild(listbox, typeof(ScrollViewer));
		}

		/// <summary>
		/// Depth-first search in visual-child order that returns the first element whose runtime
		/// type equals childType exactly, so subclasses do not match. It returns null when o is
		/// null or no match exists.
		/// </summary>
		public DependencyObject FindChild(DependencyObject o, Type childType) {
			DependencyObject foundChild = null;
			if (o != null) {
				int count = System.Windows.Media.VisualTreeHelper.GetChildrenCount(o);
				for (int i = 0; i < count; i++) {
					var child = System.Windows.Media.VisualTreeHelper.GetChild(o, i);
					if (child.GetType() != childType) {
						foundChild = FindChild(child, childType);
						if (foundChild != null) break;
					} else {
						foundChild = child;
						break;
					}
				}
			}
			return foundChild;
		}

		public bool IsTimerDragDrop {
			get { return isTimerDragDrop; }
			// Only an actual change of value touches gridScroll, which stays visible only while a
			// timer-driven drag is under way.
			set {
				if (isTimerDragDrop != value) {
					isTimerDragDrop = value;
					gridScroll.Visibility = isTimerDragDrop ? Visibility.Visible : Visibility.Hidden;
				}
			}
		}

		/// <summary>
		/// The first tick after isDragDrop turns on only switches IsTimerDragDrop on and resets the
		/// direction flags. Later ticks test whether the pointer is in the top or bottom band, each
		/// as high as borderUp, and scroll in steps of 96.
		/// </summary>
		void timerDandD_Callback(object sender, EventArgs e) {
			if (isDragDrop) {
				if (IsTimerDragDrop) {
					double boderHeight = borderUp.ActualHeight;
					bool isUpArea = lastMousePos.Y < boderHeight;
					bool isDownArea = lastMousePos.Y > ActualHeight - boderHeight;
					if (isUpArea) {
						if (isUpScroll) {
							skipCount++;
							if (skipCount >= scrollSkip) {
								if (scrollviewer.VerticalOffset > 0) {
									// The step is clamped to the current offset so the offset
									// never goes below zero; for example, offset 50 gives upHeight
									// 50, which scrolls to 0.
									double upHeight = 96;
									if (upHeight > scrollviewer.VerticalOffset) {
										upHeight = scrollviewer.VerticalOffset;
									}
									scrollviewer.ScrollToVerticalOffset(scrollviewer.VerticalOffset - upHeight);
								}
								skipCount = 0;
								if (scrollSkip > 2) {
									scrollSkip -= 2;
								}
							}
						} else {
							isUpScroll = true;
							isDownScroll = false;
							scrollSkip = scrollInitSkip;
							skipCount = 0;
						}
					} else {
						if (isDownArea) {
							if (isDownScroll) {
								skipCount++;
								if (skipCount >= scrollSkip) {
									// Largest valid offset. For example, extent 1000, viewport 400
									// and offset 550 give 646, which is clamped to 600.
									double maxHeight = scrollviewer.ExtentHeight - scrollviewer.ViewportHeight;
									if (scrollviewer.VerticalOffset < maxHeight) {
										double downHeight = scrollviewer.VerticalOffset + 96;
										if (downHeight > maxHeight) {
											downHeight = maxHeight;
										}
										scrollviewer.ScrollToVerticalOffset(downHeight);
									}
									skipCount = 0;
									if (scrollSkip > 2) {
										scrollSkip -= 2;
									}
								}
							} else {
								isUpScroll = false;
								isDownScroll = true;
								scrollSkip = scrollInitSkip;
								skipCount = 0;
							}
						} else {
							// Leaving both bands disarms both directions, so re-entering a band
							// starts again at the slow initial rate.
							isUpScroll = false;
							isDownScroll = false;
						}
					}
				} else {
					IsTimerDragDrop = true;
					isUpScroll = false;
					isDownScroll = false;
				}
			} else {
				// Once the drag has ended, the next tick hides gridScroll and clears the direction
				// flags.
				if (IsTimerDragDrop) {
					IsTimerDragDrop = false;
					isUpScroll = false;
					isDownScroll = false;
				}
			}
		}

		private void Manual_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
			if (doubleClick) {
				doubleClick = false;
				return;
			}
			FrameworkElement element;
			// Walks up from the hit element to the ListBoxItem or the sender. A press anywhere on
			// that path inside an element tagged "skip", a TextBoxView or an IxranexTextBox
			// returns early, so text editing never starts a drag.
			for (element = e.OriginalSource as FrameworkElement;
				element != null && element != e.Source && element.GetType().ToString() != "System.Windows.Controls.ListBoxItem";
				element = VisualTreeHelper.GetParent(element) as FrameworkElement) {
				if (element.Tag is string && (string)element.Tag == "skip") return;
				if (element.GetType().ToString() == "System.Windows.Controls.TextBoxView") return;
				if (element.GetType().ToString() == "QuadaNorLib.IxranexTextBox") return;
			}
			var itemsControl = sender as ItemsControl;
			var templatedParent = e.OriginalSource as FrameworkElement;
			if (itemsControl != null && templatedParent != null) {
				// 対象となるデータを取得しておく
				DragDropData._draggedData = itemsControl.GetItemData(templatedParent);
				if (DragDropData._draggedData == null)
					return;
				// ドラッグされたコントロールおよびマウスの開始位置を取得しておく
				DragDropData._draggedItemsControl = itemsControl;
				DragDropData._initialPosition = PointToScreen(e.GetPosition(this));
				Point pt = itemsControl.PointToItem(templatedParent, DragDropData._initialPosition.Value);
				// The press point inside the item is halved before it is stored as the adorner's
				// mouse offset; a press at (40, 60) in the item stores (20, 30).
				pt.X = pt.X * 0.5;
				pt.Y = pt.Y * 0.5;
				DragDropData._mouseOffsetFromItem = pt;
				// Stored so that a move-drop can adjust its target index after the item has been
				// removed from the list.
				DragDropData._draggedItemIndex = itemsControl.GetItemIndex(DragDropData._draggedData);
			}
		}

		private void Manual_MouseMove(object sender, MouseEventArgs e) {
			var itemsControl = sender as ItemsControl;
			// Only continues after a mouse-down has recorded both the dragged data and the start
			// position.
			if (DragDropData._draggedData == null || !(DragDropData._initialPosition.HasValue) || itemsControl == null) return;
			// マウスのスクリーン座標を取得する
			Point position = PointToScreen(e.GetPosition(this));
			// マウスの移動量がドラッグ開始に十分か判定する
			if (!DragDropData.MovedEnoughForDrag(DragDropData._initialPosition.Value - position)) return;
			// ドラッグ用のアドーナを作成し、表示したいデータテンプレートを渡す
			var dataTemplate = (DataTemplate)Application.Current.Resources["stepDataTemplate1"];
			DragDropData._dragContentAdorner = new DragContentAdorner(itemsControl, DragDropData._draggedData, dataTemplate, DragDropData._mouseOffsetFromItem);
			DragDropData._dragContentAdorner.SetScreenPosition(position);

			// ドラッグ操作の種類を修飾キーから決める
			DragDropEffects allowedEffects = DragDropEffects.Move;
			// Holding Ctrl offers Copy; otherwise the drag is a Move.
			if ((Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
				allowedEffects = DragDropEffects.Copy;
			// ドラッグ操作を開始する
			DragDrop.DoDragDrop(itemsControl, DragDropData._draggedData, allowedEffects);

			// ドラッグ情報を初期化する
			DragDropData.CleanUpData();
			// DoDragDrop blocks until the drag finishes, so the cleanup above runs after the drop
			// has been handled.
			e.Handled = true;
		}

		private void Manual_MouseLeftButtonUp(object sender, MouseButtonEventArgs e) {
			// A button release without a drag clears the recorded data, so later mouse moves
			// cannot start a drag from a stale press.
			DragDropData.CleanUpData();
		}

		private void Manual_MouseDoubleClick(object sender, MouseButtonEventArgs e) {
			// Uses the same upward walk as mouse-down to ignore double-clicks in text boxes and
			// "skip" elements. For a step, it opens StepDetailDialog modally at the step's index
			// in vm.Steps, then sends the screen name once the dialog closes.
			if (e.LeftButton == MouseButtonState.Pressed) {
				FrameworkElement element;
				for (element = e.OriginalSource as FrameworkElement;
					element != null && element != e.Source && element.GetType().ToString() != "System.Windows.Controls.ListBoxItem";
					element = VisualTreeHelper.GetParent(element) as FrameworkElement) {
					if (element.Tag is string && (string)element.Tag == "skip") return;
					if (element.GetType().ToString() == "System.Windows.Controls.TextBoxView") return;
					if (element.GetType().ToString() == "QuadaNorLib.IxranexTextBox") return;
				}
				DragDropData.CleanUpData();
				doubleClick = true;
				var itemsControl = sender as ItemsControl;
				var templatedParent = e.OriginalSource as FrameworkElement;
				if (itemsControl != null && templatedParent != null) {
					// 対象となるデータを取得しておく
					object draggedData = itemsControl.GetItemData(templatedParent);
					if (draggedData == null)
						return;
					if (draggedData is IxranexStep) {
						StepDetailDialog dialog = new StepDetailDialog(vm.View, vm.SelectedManual, vm.Steps.IndexOf((IxranexStep)draggedData));
						dialog.ShowDialog();
						vm.View.GaSendScreenName();
					}
				}
			}
		}

		// 以下は、ListBox コントロール専用 (ItemsControl 用ではなく ListBox 用の処理である)
		private void Manual_PreviewDragEnter(object sender, DragEventArgs e) {
			// Chooses the drop target when a drag enters: an image area for media files, an
			// insertion point for steps, clips and Office files, and otherwise a plain
			// over-adorner.
			ItemsControl itemsControl = sender as ItemsControl;
			if (itemsControl == null)
				return;
			// On an empty list, an insertion cursor one item high is placed at the top-left of the
			// scroll viewer, and lastItemNo = -1 makes the drop append. Returning here leaves
			// auto-scroll off, since there is nothing to scroll.
			if (listbox.Items.Count == 0) {
				if (DragDropData.CheckDragDropDataForStepClip(e, false) || DragDropData.CheckDragDropDataForOffice(e)) {
					InsertionAdornerH adorner = new InsertionAdornerH(scrollviewer, false);
					adorner._insertionCursor.Height = 189.24;
					adorner._insertionCursor.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Top);
					adorner._insertionCursor.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Left);
					DragDropData._dragTargetAdorner = adorner;
					lastItemNo = -1;
					return;
				}
			}
			if (scrollviewer.ExtentHeight > scrollviewer.ViewportHeight) {
				isDragDrop = true;
			}
			lastMousePos = e.GetPosition(this);
			FrameworkElement templatedParent = e.OriginalSource as FrameworkElement;
			bool hasImageFile = DragDropData.CheckDragDropDataForImage(e) || DragDropData.CheckDragDropDataForAudio(e) || DragDropData.CheckDragDropDataForVideo(e);
			bool hasImageTag = false;
			bool hasListBoxItem = false;
			// Stops at the first element tagged "imageTarget", but only when media files are being
			// dragged, or else at the first ListBoxItem.
			while (templatedParent != null && templatedParent != e.Source) {
				if (templatedParent.Tag is string && (string)templatedParent.Tag == "imageTarget" && hasImageFile) {
					hasImageTag = true;
					break;
				} else if (templatedParent is ListBoxItem) {
					hasListBoxItem = true;
					break;
				} else {
					templatedParent = VisualTreeHelper.GetParent(templatedParent) as FrameworkElement;
				}
			}
			isNoItemArea = false;
			// Media dropped over an image area gets an over-adorner on that area instead of an
			// insertion cursor.
			if (hasImageTag) {
				if (DragDropData.CheckDragDropDataForImage(e) || DragDropData.CheckDragDropDataForAudio(e) || DragDropData.CheckDragDropDataForVideo(e)) {
					DragDropData.CreateOverAdorner(e.OriginalSource as DependencyObject, templatedParent, true);
					return;
				}
			}
			if (DragDropData.CheckDragDropDataForStepClip(e, false) || DragDropData.CheckDragDropDataForOffice(e)) {
				if (hasListBoxItem) {
					// Over an item, the insertion point is placed before that item.
					lastItemNo = itemsControl.ItemContainerGenerator.IndexFromContainer(templatedParent);
					DragDropData._dragTargetAdorner = new InsertionAdornerH(templatedParent, false);
				} else {
					isNoItemArea = true;
					Point pointRaw = e.GetPosition(scrollviewer);
					Point point = new Point(pointRaw.X, pointRaw.Y + scrollviewer.VerticalOffset); ;
					// A point over the vertical scrollbar is clamped so that it counts as the last
					// column.
					if (point.X > scrollviewer.ActualWidth - SystemParameters.VerticalScrollBarWidth) {
						point.X = scrollviewer.ActualWidth - SystemParameters.VerticalScrollBarWidth;
					}
					double top = 6;
					double left = 6;
					double width = 148;
					double height = 189.24;
					// Items are treated as 148×189.24 cells starting at (6, 6), with numL columns
					// fitting beside the scrollbar. For example, width 620 with a 17 px scrollbar
					// gives 597/148, which is 4 columns. A point at (320, 400) is in row 2 and
					// column 2, so n = 2*4+2 = 10.
					int numL = (int)((scrollviewer.ActualWidth - left - SystemParameters.VerticalScrollBarWidth) / width);
					int n = (int)((point.Y - top) / height) * numL + (int)((point.X - left) / width);
					// If n is past the last item, the cursor goes after the last item and the drop
					// appends. If n is 0, the cursor goes before the first item. Otherwise the
					// cursor goes after item n-1 and the drop inserts at n.
					if (n >= listbox.Items.Count) {
						DragDropData._dragTargetAdorner = new InsertionAdornerH(itemsControl.ItemContainerGenerator.ContainerFromIndex(listbox.Items.Count - 1) as FrameworkElement, true);
						lastItemNo = -1;
					} else if (n == 0) {
						DragDropData._dragTargetAdorner = new InsertionAdornerH(itemsControl.ItemContainerGenerator.ContainerFromIndex(n) as FrameworkElement, false);
						lastItemNo = n;
					} else {
						DragDropData._dragTargetAdorner = new InsertionAdornerH(itemsControl.ItemContainerGenerator.ContainerFromIndex(n - 1) as FrameworkElement, true);
						lastItemNo = n;
					}
				}
			} else {
				// Any other data only gets an over-adorner on the list, and lastItemNo keeps its
				// current value.
				DragDropData.CreateOverAdorner(e.OriginalSource as DependencyObject, itemsControl, false);
			}
		}

		private void Manual_PreviewDragLeave(object sender, DragEventArgs e) {
			// Stops auto-scroll and removes the insertion cursor; lastItemNo is kept.
			isDragDrop = false;
			isNoItemArea = false;
			if (DragDropData._dragTargetAdorner != null) {
				DragDropData.CleanUpTargetAdorner();
			}
		}

		private void Manual_PreviewDragOver(object sender, DragEventArgs e) {
			lastMousePos = e.GetPosition(this);
			// Refuses the drop when the data is neither a step or clip nor an Office file, or when
			// no steps are loaded. Accepted data keeps its default effects.
			if (!DragDropData.CheckDragDropDataForStepClip(e, false) &&
				!DragDropData.CheckDragDropDataForOffice(e)) {
				e.Effects = DragDropEffects.None;
				e.Handled = true;
			}
			if (vm.Steps == null) {
				e.Effects = DragDropEffects.None;
				e.Handled = true;
			}
			// 移動しているドラッグアドーナの位置を更新する
			Point position = this.PointToScreen(e.GetPosition(this));
			if (DragDropData._dragContentAdorner != null)
				DragDropData._dragContentAdorner.SetScreenPosition(position);
			// Recomputes the grid cell exactly as on drag enter, but maps a cell past the end to
			// -1, meaning append. The adorner is rebuilt only when the index changes, not on every
			// mouse move.
			if (isNoItemArea) {
				var itemsControl = sender as ItemsControl;
				if (itemsControl == null)
					return;
				Point pointRaw = e.GetPosition(scrollviewer);
				Point point = new Point(pointRaw.X, pointRaw.Y + scrollviewer.VerticalOffset); ;
				if (point.X > scrollviewer.ActualWidth - SystemParameters.VerticalScrollBarWidth) {
					point.X = scrollviewer.ActualWidth - SystemParameters.VerticalScrollBarWidth;
				}
				double top = 6;
				double left = 6;
				double width = 148;
				double height = 189.24;
				int numL = (int)((scrollviewer.ActualWidth - left - SystemParameters.VerticalScrollBarWidth) / width);
				int n = (int)((point.Y - top) / height) * numL + (int)((point.X - left) / width);
				if (n >= listbox.Items.Count) {
					n = -1;
				}
				if (lastItemNo != n) {
					if (DragDropData._dragTargetAdorner != null) {
						DragDropData.CleanUpTargetAdorner();
					}
					if (n < 0) {
						DragDropData._dragTargetAdorner = new InsertionAdornerH(itemsControl.ItemContainerGenerator.ContainerFromIndex(listbox.Items.Count - 1) as FrameworkElement, true);
					} else if (n == 0) {
						DragDropData._dragTargetAdorner = new InsertionAdornerH(itemsControl.ItemContainerGenerator.ContainerFromIndex(n) as FrameworkElement, false);
					} else {
						DragDropData._dragTargetAdorner = new InsertionAdornerH(itemsControl.ItemContainerGenerator.ContainerFromIndex(n - 1) as FrameworkElement, true);
					}
					lastItemNo = n;
				}
			}
		}

		private void Manual_PreviewDrop(object sender, DragEventArgs e) {
			isDragDrop = false;
			ItemsControl itemsControl = sender as ItemsControl;
			if (itemsControl == null)
				return;

			object data = itemsControl.GetItemData(e.OriginalSource as DependencyObject);

			// An Office file is imported into the selected manual. If the manual's steps are not
			// loaded yet, they are fetched through a dialog first, and cancelling that dialog
			// aborts the drop.
			if (DragDropData.CheckDragDropDataForOffice(e)) {
				IxranexManual manual = vm.SelectedManual;
				if (manual.Id != -1) {
					if (manual.Steps == null) {
						bool isCancel;
						vm.getStepsWithDialog(manual, out isCancel, false);
						if (isCancel) {
							DragDropData.CleanUpData();
							return;
						}
					}
					if (manual.Steps != null) {
						// Only the first dropped path is imported.
						var path = ((string[])(e.Data.GetData(DataFormats.FileDrop)))[0];
						vm.View.GaSendEvent("Drag&Drop", "DropOfficeToSteps");
						vm.importOffice(manual, path);
					}
				}
				isNoItemArea = false;
			} else {
				IxranexClip clip = (IxranexClip)(e.Data.GetData(typeof(IxranexClip)));
				if (clip != null) {
					// クリップからのドロップ
					vm.View.GaSendEvent("Drag&Drop", "DropClipToSteps");
					// The new step gets no tag or links and Id 0. An image with a positive Id is
					// copied and marked with Id -2 and a Bitmap source, an image with a negative
					// Id is copied as is, and an image with Id 0 is kept.
					IxranexStep step = new IxranexStep(clip);
					step.Tag = null;
					step.Links = null;
					step.OrgLinks = null;
					step.Id = 0;
					step.setManual(vm.SelectedManual);
					if (step.Image.Id > 0) {
						step.Image = new IxranexImage(step.Image);
						step.Image.Id = -2;
						step.Image.sourceType = IxranexImageSource.Bitmap;
					} else if (step.Image.Id < 0) {
						step.Image = new IxranexImage(step.Image);
					}
					if (lastItemNo >= 0) {
						// 途中へのドロップ
						itemsControl.InsertItemAt(lastItemNo, step);
					} else {
						// 最後尾へのドロップ
						itemsControl.AddItem(step);
					}
					isNoItemArea = false;
				} else {
					IxranexStep droppedStep = (IxranexStep)(e.Data.GetData(typeof(IxranexStep)));
					if (droppedStep != null) {
						// ステップリストからのドロップ
						if (e.Effects == DragDropEffects.Move) {
							vm.View.GaSendEvent("Drag&Drop", "DropStepToStepsWithMove");
							// 移動の場合
							int n = (lastItemNo < 0 ? vm.Steps.Count : lastItemNo);
							itemsControl.RemoveItem(DragDropData._draggedData);
							n -= ((n > DragDropData._draggedItemIndex) ? 1 : 0);
							itemsControl.InsertItemAt(n, droppedStep);
						} else if (e.Effects == DragDropEffects.Copy) {
							vm.View.GaSendEvent("Drag&Drop", "DropStepToStepsWithCopy");
							// コピーされた場合
							IxranexStep step = new IxranexStep(droppedStep);
							step.Tag = null;
							step.Links = null;
							step.OrgLinks = null;
							step.setManual(droppedStep.Manual);
							step.Id = 0;
							if (step.Image.Id > 0) {
								step.Image = new IxranexImage(step.Image);
								step.Image.Id = -2;
								step.Image.sourceType = IxranexImageSource.Bitmap;
							} else if (step.Image.Id < 0) {
								step.Image = new IxranexImage(step.Image);
							}
							if (lastItemNo >= 0) {
								itemsControl.InsertItemAt(lastItemNo, step);
							} else {
								itemsControl.AddItem(step);
							}
						}
						isNoItemArea = false;
					} else {
						FrameworkElement templatedParent = e.OriginalSource as FrameworkElement;
						bool hasImageTag = false;
						// Looks for an "imageTarget" element between the hit point and the list. A
						// single file dropped there replaces media in the step under the pointer;
						// any other file drop creates one new step per file.
						while (templatedParent != null && templatedParent != e.Source) {
							if (templatedParent.Tag is string && (string)templatedParent.Tag == "imageTarget") {
								hasImageTag = true;
								break;
							} else {
								templatedParent = VisualTreeHelper.GetParent(templatedParent) as FrameworkElement;
							}
						}
						String[] paths = e.Data.GetData(DataFormats.FileDrop) as String[];
						if (paths != null) {
							if (paths.Length == 1 & hasImageTag) {
								// 中ドロップ
								IxranexStep step = data as IxranexStep;
								String path = paths[0];
								FileInfo fi = new FileInfo(path);
								String fileName = fi.Name;
								String fileExtension = fi.Extension;
								bool isImage = DragDropData.IsImageFileExtension(fileExtension);
								bool isVideo = DragDropData.IsVideoFileExtension(fileExtension);
								bool isAudio = DragDropData.IsAudioFileExtension(fileExtension);
								bool noVideoTrack = false;
								bool isNoMediaPlayer = false;
								bool isLoadDone = false;
								// Nothing happens if no step lies under the pointer.
								if (step != null) {
									vm.View.GaSendEvent("Drag&Drop", "DropFileToStepImage");
									if (isImage) {
										BitmapSource bmp = null;
										try {
											bmp = DragDropData.GetNoTransparentImage(path);
											isLoadDone = true;
										} catch {
										}
										if (isLoadDone) {
											IxranexImage image = new IxranexImage(bmp);
											if (image.IsError()) {
												if (image.IsDiskFullError()) {
													vm.showDiskFullMessage("E068");
												} else {
													vm.showDiskIoErrMessage("E069");
												}
											} else {
												step.Image = image;
												step.Marking = null;
											}
										}
									}
									if (isAudio) {
										// Steps with the old data version refuse audio with their
										// own message. isLoadDone is set so that the generic error
										// message below is not shown as well.
										if (step.DtaVersion == Const.DtaVersion_1_0) {
											MessageDialog dialog = new MessageDialog(vm.View, Properties.Resources.MessageOldTypeData, "E043");
											dialog.ShowDialog();
											isLoadDone = true;
										} else {
											IxranexAudio audio = null;
											try {
												audio = new IxranexAudio(path);
												isLoadDone = true;
											} catch {
											}
											if (isLoadDone) {
												step.Audio = audio;
											}
										}
									}
									if (isVideo) {
										if (step.DtaVersion == Const.DtaVersion_1_0) {
											MessageDialog dialog = new MessageDialog(vm.View, Properties.Resources.MessageOldTypeData, "E043");
											dialog.ShowDialog();
											isLoadDone = true;
										} else {
											IxranexVideo video = null;
											BitmapSource imageVideo = null;
											Cursor oldCursor = this.Cursor;
											// The wait cursor is restored after the try, so it is
											// also restored when a checker exception is swallowed.
											this.Cursor = Cursors.Wait;
											try {
												MultiMediaFileChecker checker = new MultiMediaFileChecker(path);
												if (checker.NoMediaPlayer) {
													isNoMediaPlayer = checker.NoMediaPlayer;
												} else if (!checker.IsTooShort && !checker.IsOpenErr && checker.HasVideo) {
													if (vm.CheckVideoFile(checker)) {
														video = new IxranexVideo(path, checker);
														imageVideo = checker.ImageData;
														isLoadDone = true;
													} else {
														noVideoTrack = true;
													}
												}
											} catch {
											}
											this.Cursor = oldCursor;
											if (isLoadDone) {
												step.Video = video;
												if (imageVideo != null) {
													step.Image = new IxranexImage(imageVideo);
													step.Marking = null;
													step.Image.GenerateThumbnail();
												}
											}
										}
									}
									// Message priority: image load failure, then a missing media
									// player, then a rejected video, then other video or audio
									// failures. A file whose extension matches none of the three
									// media types falls through to message 4.
									if (!isLoadDone) {
										String message = "";
										if (isImage) {
											message = String.Format(Properties.Resources.FileSelectionError1, fileName);
										} else if (isNoMediaPlayer) {
											message = Properties.Resources.FileSelectionError7;
										} else if (noVideoTrack) {
											if (vm.Group.Has_movie_option) {
												message = String.Format(Properties.Resources.FileSelectionError5, fileName);
											} else {
												message = String.Format(Properties.Resources.FileSelectionError6, fileName);
											}
										} else if (isVideo) {
											message = String.Format(Properties.Resources.FileSelectionError2, fileName);
										} else if (isAudio) {
											message = String.Format(Properties.Resources.FileSelectionError3, fileName);
										} else {
											message = String.Format(Properties.Resources.FileSelectionError4, fileName);
										}
										MessageDialog dialog = new MessageDialog(vm.View, message, "E035");
										dialog.ShowDialog();
									}
								}
							} else {
								vm.View.GaSendEvent("Drag&Drop", "DropFilesToSteps");
								// After the first image disk error, later images in the same drop
								// are neither added nor reported, while audio and video files are
								// still processed.
								bool errNoDialog = false;
								foreach (String path in paths) {
									FileInfo fi = new FileInfo(path);
									String fileName = fi.Name;
									String fileExtension = fi.Extension;
									bool isImage = DragDropData.IsImageFileExtension(fileExtension);
									bool isVideo = DragDropData.IsVideoFileExtension(fileExtension);
									bool isAudio = DragDropData.IsAudioFileExtension(fileExtension);
									bool noVideoTrack = false;
									bool isNoMediaPlayer = false;
									bool isLoadDone = false;
									if (isImage) {
										BitmapSource bmp = null;
										try {
											bmp = DragDropData.GetNoTransparentImage(path);
											isLoadDone = true;
										} catch {
										}
										if (isLoadDone && !errNoDialog) {
											IxranexStep step = new IxranexStep(vm.SelectedManual);
											IxranexImage image = new IxranexImage(bmp);
											if (image.IsError()) {
												if (image.IsDiskFullError()) {
													if (!errNoDialog) {
														vm.showDiskFullMessage("E070");
													}
												} else {
													if (!errNoDialog) {
														vm.showDiskIoErrMessage("E071");
													}
												}
												errNoDialog = true;
											} else {
												step.Image = image;
												if (lastItemNo >= 0) {
													// Post-incrementing the field keeps the dropped
													// files in order: with lastItemNo 3, files A and B
													// go to 3 and 4.
													itemsControl.InsertItemAt(lastItemNo++, step);
												} else {
													itemsControl.AddItem(step);
												}
											}
										}
									}
									if (isAudio) {
										IxranexAudio audio = null;
										try {
											audio = new IxranexAudio(path);
											isLoadDone = true;
										} catch {
										}
										if (isLoadDone) {
											IxranexStep step = new IxranexStep(vm.SelectedManual);
											step.Audio = audio;
											if (lastItemNo >= 0) {
												itemsControl.InsertItemAt(lastItemNo++, step);
											} else {
												itemsControl.AddItem(step);
											}
										}
									}
									if (isVideo) {
										IxranexVideo video = null;
										BitmapSource imageVideo = null;
										Cursor oldCursor = this.Cursor;
										this.Cursor = Cursors.Wait;
										try {
											MultiMediaFileChecker checker = new MultiMediaFileChecker(path);
											if (checker.NoMediaPlayer) {
												isNoMediaPlayer = checker.NoMediaPlayer;
											} else if (!checker.IsTooShort && !checker.IsOpenErr && checker.HasVideo) {
												if (vm.CheckVideoFile(checker)) {
													video = new IxranexVideo(path, checker);
													imageVideo = checker.ImageData;
													isLoadDone = true;
												} else {
													noVideoTrack = true;
												}
											}
										} catch {
										}
										this.Cursor = oldCursor;
										if (isLoadDone) {
											IxranexStep step = new IxranexStep(vm.SelectedManual);
											step.Video = video;
											if (imageVideo != null) {
												step.Image = new IxranexImage(imageVideo);
												step.Marking = null;
												step.Image.GenerateThumbnail();
											}
											if (lastItemNo >= 0) {
												itemsControl.InsertItemAt(lastItemNo++, step);
											} else {
												itemsControl.AddItem(step);
											}
										}
									}
									if (!isLoadDone) {
										String message = "";
										if (isImage) {
											message = String.Format(Properties.Resources.FileSelectionError1, fileName);
										} else if (isNoMediaPlayer) {
											message = Properties.Resources.FileSelectionError7;
										} else if (noVideoTrack) {
											if (vm.Group.Has_movie_option) {
												message = String.Format(Properties.Resources.FileSelectionError5, fileName);
											} else {
												message = String.Format(Properties.Resources.FileSelectionError6, fileName);
											}
										} else if (isVideo) {
											message = String.Format(Properties.Resources.FileSelectionError2, fileName);
										} else if (isAudio) {
											message = String.Format(Properties.Resources.FileSelectionError3, fileName);
										} else {
											message = String.Format(Properties.Resources.FileSelectionError4, fileName);
										}
										MessageDialog dialog = new MessageDialog(vm.View, message, "E036");
										dialog.ShowDialog();
									}
								}
							}
						}
						isNoItemArea = false;
					}
				}
			}
			// ドラッグ情報を初期化する
			DragDropData.CleanUpData();
		}

		public void ResetSelectedItem() {
			// Clears the selection and scrolls the first item into view, if the list has any
			// items.
			listbox.SelectedIndex = -1;
			if (listbox.Items.Count > 0) {
				listbox.ScrollIntoView(listbox.Items[0]);
			}
		}

		internal List<Rect> posittions() {
			// Returns, in order: the listbox size at the origin, the full scroll extent, the
			// viewport at the current scroll offsets, and then each item's bounds in listbox
			// coordinates, in item order.
			List<Rect> list = new List<Rect>();
			var commandBar = new Rect(0, 0, listbox.ActualWidth, listbox.ActualHeight);
			list.Add(commandBar);
			var incremental = new Rect(0, 0, scrollviewer.ExtentWidth, scrollviewer.ExtentHeight);
			list.Add(incremental);
			var viewportRect = new Rect(scrollviewer.HorizontalOffset, scrollviewer.VerticalOffset, scrollviewer.ViewportWidth, scrollviewer.ViewportHeight);
			list.Add(viewportRect);
			foreach (var content in listbox.Items) {
				var contentPresenter = listbox.ItemContainerGenerator.ContainerFromItem(content) as ListBoxItem;
				var tbv = contentPresenter.TransformToAncestor(listbox).TransformBounds(new Rect(0, 0, contentPresenter.ActualWidth, contentPresenter.ActualHeight));
				list.Add(tbv);
			}
			return list;
		}
	}
}
