/*
 * Lets the user edit marks drawn over one image, either a still image owned by an IxranexStep or a
 * video frame held by a VideoMarking; the constructor chosen sets the mode. Each constructor turns
 * the source into a 96 dpi bitmap, applies any stored rotation and rebuilds canvas shapes from
 * JSON, shifting them by the trim origin. It then serializes the result once more as the baseline
 * for Cancel. Edits happen on myCanvas, while the clip panel changes the trim rectangle and the
 * shade panel burns mosaics into the background bitmap. The rotate buttons turn both the bitmap
 * and the trim rectangle. On OK the marks are written back in full-image coordinates and the
 * rendered canvas is stored. The trim fields, width, height, rotate and bmpOrigin are shared by
 * all of these steps and must stay consistent with each other.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.IO;
using System.Net;
using Newtonsoft.Json;
using QuadaNor.Properties;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Security;
using QuadaNorLib;
using ImageEditLib;
using QuadaNor.Model;
using QuadaNor.ViewModel;

namespace QuadaNor.Dialog
{
    /// <summary>
    /// ImageEditWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class ImageEditWindow : MyWindow
    {
        /// <summary>
        /// Icons for the shadow toggle, swapped by restoreShapeDefault and Shadow_Click to show
        /// whether the drop shadow is on.
        /// </summary>
        private BitmapSource activeImage;
        private BitmapSource inactiveImage;
        /// <summary>
        /// Stays false until the constructor has set Owner and the first fields. Handlers that can
        /// fire while the XAML loads check it and do nothing before then.
        /// </summary>
        private bool initialized = false;
        private IxranexStep step;
        /// <summary>
        /// Parsed still-image marking; it is only read during setup. ixranexMarking2 is the
        /// video-frame format, which has marks but no rotate or trim.
        /// </summary>
        private IxranexMarking ixranexMarking;
        private IxranexMarking2 ixranexMarking2;
        /// <summary>
        /// Trim rectangle in pixel coordinates of the rotated background. Shapes on myCanvas sit
        /// relative to (trim_x, trim_y), so every load subtracts the trim origin and every save
        /// adds it back.
        /// </summary>
        private double trim_x;
        private double trim_y;
        private double trim_w;
        private double trim_h;
        /// <summary>
        /// Pixel size of bmpOrigin after rotation. The two values are swapped on each quarter turn,
        /// and Clip_Click clamps the trim rectangle to them.
        /// </summary>
        private int width;
        private int height;
        /// <summary>
        /// Total rotation applied to bmpOrigin0, in degrees, kept in 0..359 by the rotate handlers.
        /// It is stored in the marking and undone on OK when a new origin image is saved.
        /// </summary>
        private int rotate;
        /// <summary>
        /// bmpOrigin0 is the unrotated 96 dpi source. bmpOrigin is what the canvases show: it is
        /// rotated and may also hold baked mosaics, and rotations and mosaics build on it.
        /// </summary>
        private BitmapSource bmpOrigin;
        private BitmapSource bmpOrigin0;
        /// <summary>
        /// Set once a mosaic has been burnt into bmpOrigin. After that Cancel always asks before
        /// discarding, and OK also stores a new origin image.
        /// </summary>
        private bool originUpdated = false;
        /// <summary>
        /// JSON made right after loading. Cancel compares a fresh serialization against it to
        /// decide whether anything changed.
        /// </summary>
        private string originMarking;
        /// <summary>
        /// Set by any press of the shadow toggle, even one that is later undone. The shadow setting
        /// is not part of the JSON compare, so this flag alone makes Cancel ask.
        /// </summary>
        private bool shadowClicked = false;
        private bool isVideoMarking = false;
        private VideoMarking videoMarking;
        /// <summary>
        /// Clip-panel rectangle. It is created on the first ClipPanel call and reused, then moved
        /// to the current trim each time the panel opens.
        /// </summary>
        private MyRectangle clipRect;
        /// <summary>
        /// Paste bookkeeping used by adjustPosition. The clipboard item last copied or cut here,
        /// the item last pasted and where it landed decide the offset of the next paste.
        /// </summary>
        private ImageEditElement lastCopyOrCutData;
        private ImageEditElement lastPastedData;
        private Point lastPastedPoint;
        private bool chkShadowIsChecked = true;
        private bool isFirstPaste = true;

        /// <summary>
        /// Still-image mode. The origin image is downloaded first if needed, and settings and
        /// position are restored before the marks are loaded.
        /// </summary>
        public ImageEditWindow(Window o, IxranexStep s)
        {
            InitializeComponent();
            activeImage = (BitmapSource)FindResource("Icon_dropshadow_off_active");
            inactiveImage = (BitmapSource)FindResource("Icon_dropshadow_off_inactive");
            // When the full-size origin is not at hand, a modal busy dialog fetches it.
            // OriginImage is read just below, so this must finish first.
            if (!s.Image.hitTestOriginImage())
            {
                BusyDialog downLoadBusy = new BusyDialog(o, String.Format(Properties.Resources.BusyLoading,
                    Properties.Resources.ImageEditOriginDowmload),
                    delegate (object ss, DoWorkEventArgs ea)
                    {
                        s.Image.getOriginImage();
                    }, true);
                downLoadBusy.ShowDialog();
            }
            // Owner is set before restorePosition, which reads the owner's presentation source for
            // its DPI scale.
            Owner = o;
            step = s;
            restorePosition();
            initialized = true;
            // Static event, so it is removed again in OK and Cancel; otherwise the handler would
            // stay attached after the window closes.
            MyTextPath.MyTextPathChanged += MyTextPath_MyTextPathChanged;
            width = step.Image.OriginImage.PixelWidth;
            height = step.Image.OriginImage.PixelHeight;
            // A source whose DPI differs from 96 is copied pixel by pixel into a new 96 dpi Bgra32
            // bitmap, so one image pixel equals one canvas unit. A 100x50 image gives stride 400
            // and a 20000-byte buffer.
            if (step.Image.OriginImage.DpiX != Const.DPI96)
            {
                double dpi = Const.DPI96;
                int stride = width * 4;
                byte[] pixels = new byte[stride * height];
                new FormatConvertedBitmap(step.Image.OriginImage, PixelFormats.Bgra32, null, 0).CopyPixels(pixels, stride, 0);
                bmpOrigin0 = bmpOrigin = BitmapSource.Create(width, height, dpi, dpi, PixelFormats.Bgra32, null, pixels, stride);
            }
            else
            {
                bmpOrigin0 = bmpOrigin = step.Image.OriginImage;
            }
            // Defaults and the shared shadow effect are set up before any marks are created,
            // because the create methods attach myCanvas.effect. The zoom setup comes after
            // setupMarking because it reads trim_w and trim_h.
            restoreShapeDefault();
            setupMarking(s.Marking);
            setupZoom();
            setupZoomClip();
            setupZoomShade();
        }

        /// <summary>
        /// Builds the canvas from a still-image marking string and records the baseline. A null
        /// marking means no edits so far: the full image, no marks, no rotation.
        /// </summary>
        private void setupMarking(string marking)
        {
            if (marking != null)
            {
                // 画像編集内容を表示する
                ixranexMarking = JsonConvert.DeserializeObject<IxranexMarking>(marking, new JsonShapeConverter());
                // The rotation is applied to the unrotated bmpOrigin0, and width and height are
                // read from the result. A 90 degree turn of an 800x600 image gives 600x800.
                if (ixranexMarking.rotate != 0)
                {
                    TransformedBitmap tfb = new TransformedBitmap();
                    tfb.BeginInit();
                    tfb.Source = bmpOrigin0;
                    tfb.Transform = new RotateTransform(ixranexMarking.rotate);
                    tfb.EndInit();
                    bmpOrigin = tfb;
                    rotate = ixranexMarking.rotate;
                    width = tfb.PixelWidth;
                    height = tfb.PixelHeight;
                }
                else
                {
                    rotate = 0;
                }
                myCanvas.BackgroundSource = bmpOrigin;
                // Trim is used only when it has exactly four entries. A width or height of 0 means
                // up to the right or bottom edge: trim [100, 50, 0, 0] on 800x600 gives w 700 and
                // h 550.
                if (ixranexMarking.trim != null && ixranexMarking.trim.Count == 4)
                {
                    trim_x = ixranexMarking.trim[0];
                    trim_y = ixranexMarking.trim[1];
                    trim_w = ixranexMarking.trim[2];
                    trim_h = ixranexMarking.trim[3];
                    if (trim_w == 0.0)
                    {
                        trim_w = width - trim_x;
                    }
                    if (trim_h == 0.0)
                    {
                        trim_h = height - trim_y;
                    }
                    myCanvas.TrimRect = new Rect(trim_x, trim_y, trim_w, trim_h);
                }
                else
                {
                    trim_x = 0.0;
                    trim_y = 0.0;
                    trim_w = width;
                    trim_h = height;
                }
                if (ixranexMarking.marks != null)
                {
                    // Each mark is built in its own try, so one that throws (empty text, NaN or
                    // infinite coordinates) is dropped and the rest still load. Types not listed
                    // here, such as mosaic and group, are skipped.
                    foreach (IxranexShape ti in ixranexMarking.marks)
                    {
                        try
                        {
                            if (ti is IxranexShapeText)
                            {
                                MyTextPath myText = createText(ti);
                                // Text with no content is never put on the canvas, and
                                // getIxranexShapeText also refuses to save it.
                                if (!String.IsNullOrEmpty(myText.Text))
                                {
                                    myCanvas.AddShape(myText);
                                }
                            }
                            else if (ti is IxranexShapeRect)
                            {
                                MyRectangle myRect = createRect(ti);
                                myCanvas.AddShape(myRect);
                            }
                            else if (ti is IxranexShapeRectfill)
                            {
                                MyRectangle myRect = createRectfill(ti);
                                myCanvas.AddShape(myRect);
                            }
                            else if (ti is IxranexShapeCircle)
                            {
                                MyEllipse myCircle = createCircle(ti);
                                myCanvas.AddShape(myCircle);
                            }
                            else if (ti is IxranexShapeCirclefill)
                            {
                                MyEllipse myCircle = createCirclefill(ti);
                                myCanvas.AddShape(myCircle);
                            }
                            else if (ti is IxranexShapeLine)
                            {
                                MyLine myLine = createLine(ti);
                                myCanvas.AddShape(myLine);
                            }
                            else if (ti is IxranexShapeArrow)
                            {
                                MyArrow myArrow = createArrow(ti);
                                myCanvas.AddShape(myArrow);
                            }
                            else if (ti is IxranexShapeSpotRect)
                            {
                                MyRectangle myRect = createSpotRect(ti);
                                myCanvas.AddShape(myRect);
                            }
                            else if (ti is IxranexShapeSpotCircle)
                            {
                                MyEllipse myCircle = createSpotCircle(ti);
                                myCanvas.AddShape(myCircle);
                            }
                        }
                        catch
                        { }
                    }
                }
            }
            else
            {
                trim_x = 0.0;
                trim_y = 0.0;
                trim_w = width;
                trim_h = height;
                myCanvas.BackgroundSource = bmpOrigin;
            }
            // The baseline is taken after loading, from the canvas as built. Marks dropped above
            // are therefore absent from both sides of the Cancel compare and do not count as an
            // edit.
            originMarking = createIxranexMarking();
        }

        /// <summary>
        /// Video-frame mode. Rotate, shade and clip are disabled, and the rotation comes from the
        /// VideoMarking and is applied here before the marks load.
        /// </summary>
        public ImageEditWindow(Window o, VideoMarking m)
        {
            InitializeComponent();
            chkRot.IsEnabled = false;
            chkShade.IsEnabled = false;
            chkClip.IsEnabled = false;
            activeImage = (BitmapSource)FindResource("Icon_dropshadow_off_active");
            inactiveImage = (BitmapSource)FindResource("Icon_dropshadow_off_inactive");
            videoMarking = m;
            isVideoMarking = true;
            Owner = o;
            restorePosition();
            initialized = true;
            MyTextPath.MyTextPathChanged += MyTextPath_MyTextPathChanged;
            width = m.OriginalImageSource.PixelWidth;
            height = m.OriginalImageSource.PixelHeight;
            if (m.OriginalImageSource.DpiX != Const.DPI96)
            {
                double dpi = Const.DPI96;
                int stride = width * 4;
                byte[] pixels = new byte[stride * height];
                new FormatConvertedBitmap(m.OriginalImageSource, PixelFormats.Bgra32, null, 0).CopyPixels(pixels, stride, 0);
                bmpOrigin0 = bmpOrigin = BitmapSource.Create(width, height, dpi, dpi, PixelFormats.Bgra32, null, pixels, stride);
            }
            else
            {
                bmpOrigin0 = bmpOrigin = m.OriginalImageSource;
            }
            restoreShapeDefault();
            // Same turn as in setupMarking, but done in the constructor, because the video marking
            // format carries no rotate field.
            if (m.Rotate != 0)
            {
                TransformedBitmap tfb = new TransformedBitmap();
                tfb.BeginInit();
                tfb.Source = bmpOrigin0;
                tfb.Transform = new RotateTransform(m.Rotate);
                tfb.EndInit();
                bmpOrigin = tfb;
                rotate = m.Rotate;
                width = tfb.PixelWidth;
                height = tfb.PixelHeight;
            }
            else
            {
                rotate = 0;
            }
            setupMarking2(m.Marking);
            setupZoom();
            setupZoomClip();
            setupZoomShade();
        }

        /// <summary>
        /// Loads a video-frame marking. The trim is always the full (rotated) image, because this
        /// format has no trim, so marks are placed in plain image coordinates.
        /// </summary>
        private void setupMarking2(string marking)
        {
            if (marking != null)
            {
                ixranexMarking2 = JsonConvert.DeserializeObject<IxranexMarking2>(marking, new JsonShapeConverter());
                myCanvas.BackgroundSource = bmpOrigin;
                trim_x = 0.0;
                trim_y = 0.0;
                trim_w = width;
                trim_h = height;
                if (ixranexMarking2.marks != null)
                {
                    // Mark loading follows the same rules as setupMarking: a failing mark is
                    // skipped and unlisted types are ignored.
                    foreach (IxranexShape ti in ixranexMarking2.marks)
                    {
                        try
                        {
                            if (ti is IxranexShapeText)
                            {
                                MyTextPath myText = createText(ti);
                                if (!String.IsNullOrEmpty(myText.Text))
                                {
                                    myCanvas.AddShape(myText);
                                }
                            }
                            else if (ti is IxranexShapeRect)
                            {
                                MyRectangle myRect = createRect(ti);
                                myCanvas.AddShape(myRect);
                            }
                            else if (ti is IxranexShapeRectfill)
                            {
                                MyRectangle myRect = createRectfill(ti);
                                myCanvas.AddShape(myRect);
                            }
                            else if (ti is IxranexShapeCircle)
                            {
                                MyEllipse myCircle = createCircle(ti);
                                myCanvas.AddShape(myCircle);
                            }
                            else if (ti is IxranexShapeCirclefill)
                            {
                                MyEllipse myCircle = createCirclefill(ti);
                                myCanvas.AddShape(myCircle);
                            }
                            else if (ti is IxranexShapeLine)
                            {
                                MyLine myLine = createLine(ti);
                                myCanvas.AddShape(myLine);
                            }
                            else if (ti is IxranexShapeArrow)
                            {
                                MyArrow myArrow = createArrow(ti);
                                myCanvas.AddShape(myArrow);
                            }
                            else if (ti is IxranexShapeSpotRect)
                            {
                                MyRectangle myRect = createSpotRect(ti);
                                myCanvas.AddShape(myRect);
                            }
                            else if (ti is IxranexShapeSpotCircle)
                            {
                                MyEllipse myCircle = createSpotCircle(ti);
                                myCanvas.AddShape(myCircle);
                            }
                        }
                        catch
                        { }
                    }
                }
            }
            else
            {
                trim_x = 0.0;
                trim_y = 0.0;
                trim_w = width;
                trim_h = height;
                myCanvas.BackgroundSource = bmpOrigin;
            }
            // This is the baseline for the Cancel comparison, in the IxranexMarking2 format.
            originMarking = createIxranexMarking2();
        }

        /// <summary>
        /// Copies the saved drawing defaults into the canvases. New shapes take their size, dash,
        /// color, corner radius and text settings from ShapeDefualt.
        /// </summary>
        private void restoreShapeDefault()
        {
            myCanvas.ShapeDefualt.MySize = Settings.Default.ImageEditDefMySize;
            myCanvas.ShapeDefualt.MyLineDashed = Settings.Default.ImageEditDefMyLineDashed;
            myCanvas.ShapeDefualt.MyEnumColor = Settings.Default.ImageEditDefMyEnumColor;
            myCanvas.ShapeDefualt.RadiusX = Settings.Default.ImageEditDefRadiusX;
            myCanvas.ShapeDefualt.RadiusY = Settings.Default.ImageEditDefRadiusX;
            myCanvas.ShapeDefualt.Text = Settings.Default.ImageEditDefMyText;
            myCanvas.ShapeDefualt._fontName = Settings.Default.ImageEditDefMyFontName;
            myCanvas.ShapeDefualt._fontSize = Settings.Default.ImageEditDefMyFontSize;
            myCanvas.ShapeDefualt._fontStrokeWidth = Settings.Default.ImageEditDefMyTextOutline;
            // The mosaic block size lives on the shade canvas's own defaults, apart from the
            // drawing size.
            myShadeCanvas.ShapeDefualt.MySize = Settings.Default.ImageEditDefMyMosaic;
            myCanvas.SpotOpacity = Settings.Default.ImageEditDefSpotOpacity;
            chkShadowIsChecked = Settings.Default.ImgaeEditDefShadow;
            // Every created shape is given the same myCanvas.effect, so changing its Opacity turns
            // the shadow on or off for all marks at once.
            if (chkShadowIsChecked)
            {
                imgShadow.Source = activeImage;
                myCanvas.effect.Opacity = 0.5;
            }
            else
            {
                imgShadow.Source = inactiveImage;
                myCanvas.effect.Opacity = 0.0;
            }
        }

        /// <summary>
        /// Saves the defaults back to settings. Only size, dash, color, radius, mosaic size and
        /// shadow are written; the text and spotlight opacity settings read in restoreShapeDefault
        /// are not.
        /// </summary>
        private void storeShapeDefault()
        {
            Settings.Default.ImageEditDefMySize = myCanvas.ShapeDefualt.MySize;
            Settings.Default.ImageEditDefMyLineDashed = myCanvas.ShapeDefualt.MyLineDashed;
            Settings.Default.ImageEditDefMyEnumColor = myCanvas.ShapeDefualt.MyEnumColor;
            Settings.Default.ImageEditDefRadiusX = myCanvas.ShapeDefualt.RadiusX;
            Settings.Default.ImageEditDefMyMosaic = myShadeCanvas.ShapeDefualt.MySize;
            Settings.Default.ImgaeEditDefShadow = chkShadowIsChecked;
            Settings.Default.Save();
        }

        /// <summary>
        /// A normal window saves its bounds; a maximized one saves only the flag, so the last
        /// normal bounds are kept. Any other state saves nothing.
        /// </summary>
        private void storePosition()
        {
            if (WindowState == WindowState.Normal)
            {
                Settings.Default.ImageEdit_Left = Left;
                Settings.Default.ImageEdit_Top = Top;
                Settings.Default.ImageEdit_Width = Width;
                Settings.Default.ImageEdit_Height = Height;
                Settings.Default.ImageEdit_Maximized = false;
                Settings.Default.Save();
            }
            else if (WindowState == WindowState.Maximized)
            {
                Settings.Default.ImageEdit_Maximized = true;
                Settings.Default.Save();
            }
        }

        /// <summary>
        /// A stored width of 0 means no bounds were ever saved, and the window is centered on its
        /// owner.
        /// </summary>
        private void restorePosition()
        {
            if (Settings.Default.ImageEdit_Maximized)
            {
                WindowState = WindowState.Maximized;
                WindowStartupLocation = WindowStartupLocation.CenterOwner;
                return;
            }
            if (Settings.Default.ImageEdit_Width != 0.0)
            {
                WindowStartupLocation = WindowStartupLocation.Manual;
                // The saved bounds are in device-independent units while Screen bounds are in
                // device pixels, so they are scaled by the owner's transform. At 150% scaling,
                // Left 100 becomes 150 px; with no presentation source the factor stays 1.
                PresentationSource source = PresentationSource.FromVisual(Owner);
                double dpiX = 1.0, dpiY = 1.0;
                if (source != null)
                {
                    dpiX = source.CompositionTarget.TransformToDevice.M11;
                    dpiY = source.CompositionTarget.TransformToDevice.M22;
                }

                System.Drawing.Rectangle myRect =
                    new System.Drawing.Rectangle(
                        (int)(Settings.Default.ImageEdit_Left * dpiX),
                        (int)(Settings.Default.ImageEdit_Top * dpiY),
                        (int)(Settings.Default.ImageEdit_Width * dpiX),
                        (int)(Settings.Default.ImageEdit_Height * dpiY));
                System.Windows.Forms.Screen[] screens = System.Windows.Forms.Screen.AllScreens;
                bool show = false;
                // The saved bounds are reused only if one single screen contains the whole
                // rectangle. A window that would straddle two monitors, or lie on one no longer
                // attached, is centered instead.
                foreach (System.Windows.Forms.Screen screen in screens)
                {
                    if (screen.Bounds.Contains(myRect))
                    {
                        show = true;
                        break;
                    }
                }
                if (show)
                {
                    Left = Settings.Default.ImageEdit_Left;
                    Top = Settings.Default.ImageEdit_Top;
                    Width = Settings.Default.ImageEdit_Width;
                    Height = Settings.Default.ImageEdit_Height;
                }
                else
                {
                    WindowStartupLocation = WindowStartupLocation.CenterOwner;
                }
                return;
            }
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }

        /// <summary>
        /// Picks the main zoom value z (scale z/10) by counting down from 20 to the first z where
        /// the trim size times (z/10) squared fits the window less fixed margins. The smaller of
        /// the width and height results is used.
        /// </summary>
        private void setupZoom()
        {
            double w = this.Width - 169;
            int z_w;
            // Worked case: window width 1000 leaves 831. With trim_w 600, z 12 gives 864, which
            // does not fit, and z 11 gives 726, which fits, so z_w is 11. If nothing fits, the
            // loop ends at 5.
            for (z_w = 20; z_w > 5; z_w--)
            {
                if ((double)(trim_w * (z_w / 10.0) * (z_w / 10.0)) < w)
                {
                    break;
                }
            }
            double h = this.Height - 177;
            int z_h;
            for (z_h = 20; z_h > 5; z_h--)
            {
                if ((double)(trim_h * (z_h / 10.0) * (z_h / 10.0)) < h)
                {
                    break;
                }
            }
            if (z_w < z_h)
            {
                sliderScale.Value = (double)z_w;
            }
            else
            {
                sliderScale.Value = (double)z_h;
            }
        }

        /// <summary>
        /// Same search as setupZoom, but for the clip panel. It measures the whole bmpOrigin,
        /// because the clip canvas shows the full image rather than the trimmed part.
        /// </summary>
        private void setupZoomClip()
        {
            double w = (this.Width - 62) - 20;
            int z_w;
            for (z_w = 20; z_w > 5; z_w--)
            {
                if ((double)(this.bmpOrigin.Width) * (z_w / 10.0) * (z_w / 10.0) < w)
                {
                    break;
                }
            }
            double h = this.Height - 168;
            int z_h;
            for (z_h = 20; z_h > 5; z_h--)
            {
                if ((double)((this.bmpOrigin.Height) * (z_h / 10.0) * (z_h / 10.0)) < h)
                {
                    break;
                }
            }
            if (z_w < z_h)
            {
                sliderClip.Value = (double)z_w;
            }
            else
            {
                sliderClip.Value = (double)z_h;
            }
        }

        /// <summary>
        /// Same search for the shade panel. It measures the trim size, because the shade canvas is
        /// given the same TrimRect as myCanvas.
        /// </summary>
        private void setupZoomShade()
        {
            double w = this.Width - 95 - 20;
            int z_w;
            for (z_w = 20; z_w > 5; z_w--)
            {
                if ((double)(trim_w * (z_w / 10.0) * (z_w / 10.0)) < w)
                {
                    break;
                }
            }
            double h = this.Height - 168;
            int z_h;
            for (z_h = 20; z_h > 5; z_h--)
            {
                if ((double)(trim_h * (z_h / 10.0) * (z_h / 10.0)) < h)
                {
                    break;
                }
            }
            if (z_w < z_h)
            {
                sliderShade.Value = (double)z_w;
            }
            else
            {
                sliderShade.Value = (double)z_h;
            }
        }

        /// <summary>
        /// Runs on every close, including the title-bar close and the OK and Cancel paths, so the
        /// window position is always saved.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            storePosition();
        }

        private void Window_Rendered(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Builds a text mark. It throws on empty text or bad coordinates so that callers drop the
        /// mark. Only the first two coordinates are used, as the top-left corner.
        /// </summary>
        private MyTextPath createText(IxranexShape v)
        {
            IxranexShapeText shape = v as IxranexShapeText;
            if (String.IsNullOrEmpty(shape._string))
                throw new Exception();
            if (checkNaN(shape.coords))
                throw new Exception();
            MyTextPath myText = new MyTextPath();
            myText.MyTool = ToolType.TEXT;
            myText.FontFamily = new FontFamily("Meiryo");
            myText.FontStretch = FontStretches.Expanded;
            // Stored coordinates are full-image coordinates. With coords (300, 200) and trim
            // origin (100, 50), the text lands at canvas (200, 150).
            Canvas.SetLeft(myText, shape.coords[0] - trim_x);
            Canvas.SetTop(myText, shape.coords[1] - trim_y);
            myText.MySize = shape.size;
            // The stored string is URL-encoded by getIxranexShapeText, so it is decoded here.
            myText.Text = WebUtility.UrlDecode(shape._string);
            myText.MyStrokewidth = shape.strokewidth;
            myText.MyLineDashed = shape.linedashed;
            myText.MyEnumColor = IxranexColors.getIxranexColor(shape.color1);
            myText.Cursor = Cursors.ScrollAll;
            myText.Effect = myCanvas.effect;
            return myText;
        }

        /// <summary>
        /// Builds an outline rectangle from two inclusive corners, which getXYWH turns into
        /// position and size, and places it relative to the trim origin.
        /// </summary>
        private MyRectangle createRect(IxranexShape v)
        {
            double[] xywh = new double[4];
            IxranexShapeRect shape = v as IxranexShapeRect;
            if (checkNaN(shape.coords))
                throw new Exception();
            MyRectangle myRect = new MyRectangle();
            myRect.MyTool = ToolType.RECT;
            getXYWH(shape.coords, xywh);
            Canvas.SetLeft(myRect, xywh[0] - trim_x);
            Canvas.SetTop(myRect, xywh[1] - trim_y);
            myRect.Width = xywh[2];
            myRect.Height = xywh[3];
            myRect.MySize = shape.size;
            myRect.MyLineDashed = shape.linedashed;
            myRect.MyEnumColor = IxranexColors.getIxranexColor(shape.color1);
            myRect.Cursor = Cursors.ScrollAll;
            myRect.Effect = myCanvas.effect;
            return myRect;
        }

        /// <summary>
        /// Same as createRect with the fill tool. The stored size and dash are applied even though
        /// getIxranexShapeRectfill saves them as 0 and false.
        /// </summary>
        private MyRectangle createRectfill(IxranexShape v)
        {
            double[] xywh = new double[4];
            IxranexShapeRectfill shape = v as IxranexShapeRectfill;
            if (checkNaN(shape.coords))
                throw new Exception();
            MyRectangle myRect = new MyRectangle();
            myRect.MyTool = ToolType.RECTFILL;
            getXYWH(shape.coords, xywh);
            Canvas.SetLeft(myRect, xywh[0] - trim_x);
            Canvas.SetTop(myRect, xywh[1] - trim_y);
            myRect.Width = xywh[2];
            myRect.Height = xywh[3];
            myRect.MySize = shape.size;
            myRect.MyLineDashed = shape.linedashed;
            myRect.MyEnumColor = IxranexColors.getIxranexColor(shape.color1);
            myRect.Cursor = Cursors.ScrollAll;
            myRect.Effect = myCanvas.effect;
            return myRect;
        }

        /// <summary>
        /// Ellipse counterpart of createRect: the corners give the bounding box, which is then
        /// shifted by the trim origin.
        /// </summary>
        private MyEllipse createCircle(IxranexShape v)
        {
            double[] xywh = new double[4];
            IxranexShapeCircle shape = v as IxranexShapeCircle;
            if (checkNaN(shape.coords))
                throw new Exception();
            MyEllipse myCircle = new MyEllipse();
            myCircle.MyTool = ToolType.CIRCLE;
            getXYWH(shape.coords, xywh);
            Canvas.SetLeft(myCircle, xywh[0] - trim_x);
            Canvas.SetTop(myCircle, xywh[1] - trim_y);
            myCircle.Width = xywh[2];
            myCircle.Height = xywh[3];
            myCircle.MySize = shape.size;
            myCircle.MyLineDashed = shape.linedashed;
            myCircle.MyEnumColor = IxranexColors.getIxranexColor(shape.color1);
            myCircle.Cursor = Cursors.ScrollAll;
            myCircle.Effect = myCanvas.effect;
            return myCircle;
        }

        private MyEllipse createCirclefill(IxranexShape v)
        {
            double[] xywh = new double[4];
            IxranexShapeCirclefill shape = v as IxranexShapeCirclefill;
            if (checkNaN(shape.coords))
                throw new Exception();
            MyEllipse myCircle = new MyEllipse();
            myCircle.MyTool = ToolType.CIRCLEFILL;
            getXYWH(shape.coords, xywh);
            Canvas.SetLeft(myCircle, xywh[0] - trim_x);
            Canvas.SetTop(myCircle, xywh[1] - trim_y);
            myCircle.Width = xywh[2];
            myCircle.Height = xywh[3];
            myCircle.MySize = shape.size;
            myCircle.MyLineDashed = shape.linedashed;
            myCircle.MyEnumColor = IxranexColors.getIxranexColor(shape.color1);
            myCircle.Cursor = Cursors.ScrollAll;
            myCircle.Effect = myCanvas.effect;
            return myCircle;
        }

        /// <summary>
        /// Builds a line whose element sits at the top-left of its two endpoints, with X1..Y2
        /// relative to that corner. Coords (50, 80) to (20, 10) with trim 0 give Left 20, Top 10,
        /// (30, 70) and (0, 0).
        /// </summary>
        private MyLine createLine(IxranexShape v)
        {
            IxranexShapeLine shape = v as IxranexShapeLine;
            if (checkNaN(shape.coords))
                throw new Exception();
            MyLine myLine = new MyLine();
            myLine.MyTool = ToolType.LINE;
            // Unlike rectangles there is no +1 here: endpoints are points, not inclusive pixel
            // ranges, and getIxranexShapeLine adds them back as they are.
            double x1 = shape.coords[0] - trim_x;
            double y1 = shape.coords[1] - trim_y;
            double x2 = shape.coords[2] - trim_x;
            double y2 = shape.coords[3] - trim_y;
            double left = Math.Min(x1, x2);
            double top = Math.Min(y1, y2);
            double ox = left;
            double oy = top;
            x1 -= ox;
            y1 -= oy;
            x2 -= ox;
            y2 -= oy;
            Canvas.SetLeft(myLine, ox);
            Canvas.SetTop(myLine, oy);
            myLine.MySize = shape.size;
            myLine.MyLineDashed = shape.linedashed;
            myLine.MyEnumColor = IxranexColors.getIxranexColor(shape.color1);
            myLine.X1 = x1;
            myLine.Y1 = y1;
            myLine.X2 = x2;
            myLine.Y2 = y2;
            myLine.Cursor = Cursors.ScrollAll;
            myLine.Effect = myCanvas.effect;
            return myLine;
        }

        /// <summary>
        /// Same layout as createLine, for the arrow tool. The endpoint order is kept, so the
        /// arrow's direction survives the shift.
        /// </summary>
        private MyArrow createArrow(IxranexShape v)
        {
            IxranexShapeArrow shape = v as IxranexShapeArrow;
            if (checkNaN(shape.coords))
                throw new Exception();
            MyArrow myLine = new MyArrow();
            myLine.MyTool = ToolType.ARROW;
            double x1 = shape.coords[0] - trim_x;
            double y1 = shape.coords[1] - trim_y;
            double x2 = shape.coords[2] - trim_x;
            double y2 = shape.coords[3] - trim_y;
            double left = Math.Min(x1, x2);
            double top = Math.Min(y1, y2);
            double ox = left;
            double oy = top;
            x1 -= ox;
            y1 -= oy;
            x2 -= ox;
            y2 -= oy;
            Canvas.SetLeft(myLine, ox);
            Canvas.SetTop(myLine, oy);
            myLine.MySize = shape.size;
            myLine.MyLineDashed = shape.linedashed;
            myLine.MyEnumColor = IxranexColors.getIxranexColor(shape.color1);
            myLine.X1 = x1;
            myLine.Y1 = y1;
            myLine.X2 = x2;
            myLine.Y2 = y2;
            myLine.Cursor = Cursors.ScrollAll;
            myLine.Effect = myCanvas.effect;
            return myLine;
        }

        /// <summary>
        /// Spotlight rectangle. The stored size becomes the corner radius and the stored alpha the
        /// opacity. It has no visible stroke or fill and does not get the shadow effect.
        /// </summary>
        private MyRectangle createSpotRect(IxranexShape v)
        {
            double[] xywh = new double[4];
            IxranexShapeSpotRect shape = v as IxranexShapeSpotRect;
            if (checkNaN(shape.coords))
                throw new Exception();
            MyRectangle myRect = new MyRectangle();
            myRect.MyTool = ToolType.SPOTRECT;
            myRect.RadiusX = shape.size;
            myRect.RadiusY = shape.size;
            getXYWH(shape.coords, xywh);
            Canvas.SetLeft(myRect, xywh[0] - trim_x);
            Canvas.SetTop(myRect, xywh[1] - trim_y);
            myRect.Width = xywh[2];
            myRect.Height = xywh[3];
            myRect.Stroke = Brushes.Transparent;
            myRect.StrokeThickness = 0.0;
            myRect.Fill = Brushes.Transparent;
            myRect.Cursor = Cursors.ScrollAll;
            myRect.Opacity = shape.alpha;
            return myRect;
        }

        /// <summary>
        /// Spotlight ellipse: same as createSpotRect but with no corner radius.
        /// </summary>
        private MyEllipse createSpotCircle(IxranexShape v)
        {
            double[] xywh = new double[4];
            IxranexShapeSpotCircle shape = v as IxranexShapeSpotCircle;
            if (checkNaN(shape.coords))
                throw new Exception();
            MyEllipse myCircle = new MyEllipse();
            myCircle.MyTool = ToolType.SPOTCIRCLE;
            getXYWH(shape.coords, xywh);
            Canvas.SetLeft(myCircle, xywh[0] - trim_x);
            Canvas.SetTop(myCircle, xywh[1] - trim_y);
            myCircle.Width = xywh[2];
            myCircle.Height = xywh[3];
            myCircle.Stroke = Brushes.Transparent;
            myCircle.StrokeThickness = 0.0;
            myCircle.Fill = Brushes.Transparent;
            myCircle.Cursor = Cursors.ScrollAll;
            myCircle.Opacity = shape.alpha;
            return myCircle;
        }

        /// <summary>
        /// The parameter named myCanvas hides the field, so the mosaic is tied to the canvas passed
        /// in; Paste_Shade_Click passes the shade canvas. There is no NaN check here.
        /// </summary>
        private MyMosaic createMosaic(IxranexShape v, EditCanvas myCanvas)
        {
            double[] xywh = new double[4];
            IxranexShapeMosaic shape = v as IxranexShapeMosaic;
            MyMosaic myMosaic = new MyMosaic(myCanvas);
            myMosaic.MyTool = ToolType.MOSAIC;
            getXYWH(shape.coords, xywh);
            Canvas.SetLeft(myMosaic, xywh[0] - trim_x);
            Canvas.SetTop(myMosaic, xywh[1] - trim_y);
            myMosaic.Width = xywh[2];
            myMosaic.Height = xywh[3];
            myMosaic.MySize = shape.size;
            return myMosaic;
        }

        /// <summary>
        /// Rebuilds a group by creating each member through createMyShape. Members that fail come
        /// back null and are left out, and a nested group goes through the same path.
        /// </summary>
        private MyGroup createGroup(IxranexShape v)
        {
            IxranexShapeGroup shape = v as IxranexShapeGroup;
            MyGroup myGroup = new MyGroup();
            myGroup.MyTool = ToolType.GROUP;
            myGroup.Cursor = Cursors.None;
            myGroup.Effect = myCanvas.effect;
            foreach (IxranexShape t in shape.members)
            {
                IMyShape s = this.createMyShape(t);
                if (s != null)
                {
                    myGroup.add(s as FrameworkElement);
                }
            }
            return myGroup;
        }

        /// <summary>
        /// Returns true as soon as any value is NaN or infinite, and false for an empty sequence. A
        /// null list throws in the foreach, which the loaders' catch treats like any other bad
        /// mark.
        /// </summary>
        private bool checkNaN(IEnumerable<double> a)
        {
            bool stat = false;
            foreach (double d in a)
            {
                if (double.IsInfinity(d) || double.IsNaN(d))
                {
                    stat = true;
                    break;
                }
            }
            return stat;
        }

        /// <summary>
        /// The stored corners are inclusive pixel coordinates, so the size is the difference plus
        /// 1. Corners (10,20) and (49,59) give x 10, y 20, w 40, h 40. The getIxranexShape* methods
        /// subtract 1 again (10+40-1=49), so a reload returns the same corners in either order.
        /// </summary>
        private void getXYWH(List<double> coords, double[] xywh)
        {
            double x1 = coords[0];
            double y1 = coords[1];
            double x2 = coords[2];
            double y2 = coords[3];
            xywh[0] = x1 < x2 ? x1 : x2;
            xywh[1] = y1 < y2 ? y1 : y2;
            xywh[2] = Math.Abs(x2 - x1) + 1;
            xywh[3] = Math.Abs(y2 - y1) + 1;
        }

        /// <summary>
        /// Lets the borderless window be dragged by pressing on the element wired to this handler.
        /// </summary>
        private void DragMove(object sender, MouseButtonEventArgs e)
        {
            DragMove();
        }

        /// <summary>
        /// Shows the pointer position in image pixels: the canvas position is divided by 96 over
        /// the bitmap's DPI. The background is 96 dpi here, so the factor is 1 and canvas units are
        /// shown as they are.
        /// </summary>
        private void myCanvas_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (initialized)
            {
                BitmapSource bmpSrc = myCanvas.BackgroundSource;
                if (bmpSrc != null)
                {
                    System.Windows.Point p = e.GetPosition(myCanvas);
                    double dx = p.X / (Const.DPI96 / bmpSrc.DpiX);
                    double dy = p.Y / (Const.DPI96 / bmpSrc.DpiY);
                    string s = String.Format("Mouse: {0:d} - {1:d}", (int)dx, (int)dy);
                    txtMousePos.Text = s;
                }
            }
        }

        /// <summary>
        /// Swaps the max/restore button's content to match the new window state.
        /// </summary>
        private void Window_StateChanged(object sender, EventArgs e)
        {
            if (WindowState == WindowState.Maximized)
            {
                btnMaxMin.Content = "2";
            }
            else
            {
                btnMaxMin.Content = "1";
            }
        }

        private void MaxMin_Click(object sender, RoutedEventArgs e)
        {
            if (WindowState == WindowState.Normal)
            {
                WindowState = WindowState.Maximized;
            }
            else
            {
                WindowState = WindowState.Normal;
            }
        }

        /// <summary>
        /// The six panel toggles act as one exclusive group: checking one unchecks the others.
        /// Checking hand, clip or shade also switches the tool or opens that panel.
        /// </summary>
        private void Checkbox_Checked(object sender, RoutedEventArgs e)
        {
            if (initialized)
            {
                if (chkAttr != sender)
                    chkAttr.IsChecked = false;
                if (chkClip != sender)
                    chkClip.IsChecked = false;
                if (chkDraw != sender)
                    chkDraw.IsChecked = false;
                if (chkHand != sender)
                    chkHand.IsChecked = false;
                if (chkRot != sender)
                    chkRot.IsChecked = false;
                if (chkShade != sender)
                    chkShade.IsChecked = false;
                if (sender == chkHand)
                {
                    myCanvas.Tool = ToolType.HAND;
                }
                if (sender == chkClip)
                {
                    ClipPanel();
                }
                if (sender == chkShade)
                {
                    ShadePanel();
                }
            }
        }

        private void RadioButton_Checked(object sender, RoutedEventArgs e)
        {
            // Choosing a tool leaves the hand tool. The buttons call this on Click, not Checked:
            // the canvas goes back to Pointer after each shape, so picking the checked tool again
            // must arm it again.
            chkHand.IsChecked = false;
            myCanvas.Tool = (ToolType)((RadioButton)sender).Tag;
        }

        private void ShadeTool_Click(object sender, RoutedEventArgs e)
        {
            // ShadePanel arms the mosaic tool once; after each mosaic it is picked here again.
            myShadeCanvas.Tool = (ToolType)((RadioButton)sender).Tag;
        }

        private void sldSize_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // The slider is bound to the canvas's default size for new marks, and a selected mark
            // takes the size too.
            EditCanvas c = (sender == sldShadeSize) ? myShadeCanvas : myCanvas;
            IMyShape shape = c.SelectedElement as IMyShape;
            if (shape != null)
            {
                shape.MySize = (int)e.NewValue;
            }
        }

        /// <summary>
        /// A panel's close button carries the Tag of the panel it closes and unchecks both toggles
        /// that show that panel.
        /// </summary>
        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Button b = sender as Button;
            if (b != null)
            {
                if ((String)b.Tag == "Sel")
                {
                    chkDraw.IsChecked = false;
                    chkDrawA.IsChecked = false;
                }
                else if ((String)b.Tag == "Attr")
                {
                    chkAttr.IsChecked = false;
                    chkAttrA.IsChecked = false;
                }
            }
        }

        /// <summary>
        /// Opens the clip panel on the whole rotated image, with the adjustable rectangle set to
        /// the current trim in full-image coordinates. There is no trim offset here, since this
        /// canvas is not trimmed.
        /// </summary>
        private void ClipPanel()
        {
            myClipCanvas.BackgroundSource = bmpOrigin;
            bool createNew = false;
            if (clipRect == null)
            {
                createNew = true;
                clipRect = new MyRectangle();
                clipRect.MyTool = ToolType.SPOTRECT;
                clipRect.RadiusX = 0;
                clipRect.RadiusY = 0;
                clipRect.Stroke = Brushes.Transparent;
                clipRect.StrokeThickness = 0;
                clipRect.Opacity = 0.5d;
                clipRect.Fill = Brushes.Transparent;
                clipRect.Cursor = Cursors.ScrollAll;
            }
            Canvas.SetLeft(clipRect, trim_x);
            Canvas.SetTop(clipRect, trim_y);
            clipRect.Height = trim_h;
            clipRect.Width = trim_w;
            if (createNew)
            {
                myClipCanvas.AddShape(clipRect);
            }
            setupZoomClip();
            gridClip.Visibility = Visibility.Visible;
            // Invoking an empty delegate at Background priority first lets the queued work at
            // higher priority run, such as layout of the newly visible grid. The adorner is then
            // attached to an element that has been laid out.
            Application.Current.Dispatcher.Invoke(delegate
            {
            }, System.Windows.Threading.DispatcherPriority.Background);
            myClipCanvas.SetAdorner(clipRect);
        }

        /// <summary>
        /// Takes the clip rectangle as the new trim. A negative left or top is cut off by shrinking
        /// the size: x -30 with w 200 gives x 0, w 170.
        /// </summary>
        private void Clip_Click(object sender, RoutedEventArgs e)
        {
            double x = Canvas.GetLeft(clipRect);
            double y = Canvas.GetTop(clipRect);
            double w = clipRect.Width;
            double h = clipRect.Height;
            if (x < 0)
            {
                w += x;
                x = 0;
            }
            if (y < 0)
            {
                h += y;
                y = 0;
            }
            // The change of trim origin is taken before the trim fields are overwritten. The marks
            // are then moved by it so each stays on the same image pixel.
            double ofx = x - trim_x;
            double ofy = y - trim_y;
            trim_x = x;
            trim_y = y;
            trim_w = w;
            trim_h = h;
            // The right and bottom edges are clamped to the image. For a 800 wide image, x 700
            // with w 200 gives w 100.
            if (trim_x + trim_w > width)
            {
                trim_w = width - trim_x;
            }
            if (trim_y + trim_h > height)
            {
                trim_h = height - trim_y;
            }
            myCanvas.TrimRect = new Rect(trim_x, trim_y, trim_w, trim_h);
            // Marks start at child index 2. Worked case: trim_x goes from 100 to 150, so ofx is 50
            // and a mark at canvas x 200 moves to 150; image x stays 300.
            for (int i = 2; i < myCanvas.Children.Count; i++)
            {
                FrameworkElement el = (FrameworkElement)myCanvas.Children[i];
                Canvas.SetLeft(el, Canvas.GetLeft(el) - ofx);
                Canvas.SetTop(el, Canvas.GetTop(el) - ofy);
            }
            chkClip.IsChecked = false;
            gridClip.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Closes the clip panel without touching the trim.
        /// </summary>
        private void Clip_Cancel(Object sender, RoutedEventArgs e)
        {
            chkClip.IsChecked = false;
            gridClip.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Opens the shade panel on the same background and trim as myCanvas, with the mosaic tool
        /// armed.
        /// </summary>
        private void ShadePanel()
        {
            myShadeCanvas.BackgroundSource = bmpOrigin;
            myShadeCanvas.TrimRect = myCanvas.TrimRect;
            myShadeCanvas.Tool = ToolType.MOSAIC;
            setupZoomShade();
            gridShade.Visibility = Visibility.Visible;
        }

        private void Shade_Click(object sender, RoutedEventArgs e)
        {
            // Children 0 and 1 are not marks, so a count above 2 means at least one mosaic is
            // present. Otherwise the image is left untouched.
            if (myShadeCanvas.Children.Count > 2)
            {
                DrawingVisual dv = new DrawingVisual();
                DrawingContext dc = dv.RenderOpen();
                using (dc)
                {
                    VisualBrush backgroundBrush = new VisualBrush(myShadeCanvas.BackgroundImage);
                    // The background is drawn at full pixel size. Each mosaic is then drawn at its
                    // canvas position plus the trim origin, which puts it at its full-image
                    // location even though the shade canvas shows only the trimmed part.
                    dc.DrawRectangle(backgroundBrush, null,
                        new Rect(new System.Windows.Point(0, 0),
                            new System.Windows.Point(bmpOrigin.PixelWidth,
                                                     bmpOrigin.PixelHeight)));
                    for (int i = 2; i < myShadeCanvas.Children.Count; i++)
                    {
                        MyMosaic m = myShadeCanvas.Children[i] as MyMosaic;
                        VisualBrush vb = new VisualBrush(m);
                        dc.DrawRectangle(vb, null,
                            new Rect(Canvas.GetLeft(m) + trim_x, Canvas.GetTop(m) + trim_y, m.Width, m.Height));
                    }
                }
                // The result has bmpOrigin's pixel size at 96 dpi, so it replaces bmpOrigin
                // without changing width, height or the trim. Later rotations and clips work on
                // this baked image.
                var rtb = new RenderTargetBitmap(bmpOrigin.PixelWidth, bmpOrigin.PixelHeight, 96.0f, 96.0f, System.Windows.Media.PixelFormats.Default);
                rtb.Render(dv);
                myCanvas.BackgroundSource = bmpOrigin = rtb;
                // TrimRect is assigned again after the background is replaced, with the same
                // values.
                myCanvas.TrimRect = new Rect(trim_x, trim_y, trim_w, trim_h);
                originUpdated = true;
            }
            myShadeCanvas.ClearAdorner();
            myShadeCanvas.SelectedElement = null;
            // Removing from the end down to index 2 clears the mosaics but keeps the two non-mark
            // children. Once a mosaic is baked in, it can no longer be edited as a shape.
            for (int i = myShadeCanvas.Children.Count - 1; i >= 2; i--)
            {
                myShadeCanvas.Children.RemoveAt(i);
            }
            chkShade.IsChecked = false;
            gridShade.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Throws away the unbaked mosaics and closes the panel; bmpOrigin is left unchanged.
        /// </summary>
        private void Shade_Cancel(Object sender, RoutedEventArgs e)
        {
            myShadeCanvas.ClearAdorner();
            myShadeCanvas.SelectedElement = null;
            for (int i = myShadeCanvas.Children.Count - 1; i >= 2; i--)
            {
                myShadeCanvas.Children.RemoveAt(i);
            }
            chkShade.IsChecked = false;
            gridShade.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Asks before closing only when there is something to lose. A baked mosaic or a shadow
        /// toggle always counts; otherwise the current JSON is compared with the baseline, using
        /// the format that fits the mode.
        /// </summary>
        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            bool discard = false;
            if (!(originUpdated || shadowClicked))
            {
                if (!isVideoMarking)
                {
                    discard = (createIxranexMarking() != originMarking);
                }
                else
                {
                    discard = (createIxranexMarking2() != originMarking);
                }
            }
            else
            {
                discard = true;
            }
            // A dialog result of null or false keeps the window open with the edits untouched.
            if (discard == true)
            {
                ConfirmDialog d = new ConfirmDialog(this, QuadaNor.Properties.Resources.ImageEditDiscardEdittedData);
                bool? res = d.ShowDialog();
                if(res == null || res == false)
                {
                    return;
                }
            }
            textInputPalette.Visibility = Visibility.Hidden;
            spotlightPallete.Visibility = Visibility.Hidden;
            MyTextPath.MyTextPathChanged -= MyTextPath_MyTextPathChanged;
            GaSendEvent(ScreenName, "Cancel");
            Close();
        }

        /// <summary>
        /// Dispatches to the still-image or video-frame save by the mode fixed in the constructor.
        /// </summary>
        private void OK_Click(object sender, RoutedEventArgs e)
        {
            if (!isVideoMarking)
            {
                OK_forStillImageEdit();
            }
            else
            {
                OK_forVideoImageEdit();
            }
        }

        /// <summary>
        /// Saves the marking JSON and a flattened picture of the canvas into a new IxranexImage
        /// built from the step's image, then replaces step.Image with it.
        /// </summary>
        private void OK_forStillImageEdit()
        {
            string marking = createIxranexMarking();
            step.Marking = marking;
            var source = myCanvas;
            // The canvas is drawn through a VisualBrush into a DrawingVisual and rendered at its
            // actual size at 96 dpi. The picture holds what the canvas shows: the trimmed
            // background, marks, spotlights and shadows.
            var renderTarget = new RenderTargetBitmap(
                (int)myCanvas.ActualWidth, (int)myCanvas.ActualHeight,
                96.0f,
                96.0f,
                PixelFormats.Default);
            var sourceBrush = new VisualBrush(source);
            var visual = new DrawingVisual();
            var drawingContext = visual.RenderOpen();
            using (drawingContext)
            {
                drawingContext.DrawRectangle(sourceBrush, null,
                    new Rect(new System.Windows.Point(0, 0),
                             new System.Windows.Point(source.RenderSize.Width,
                                                      source.RenderSize.Height)));
            }
            renderTarget.Render(visual);
            IxranexImage ixranexImage = new IxranexImage(step.Image);
            // A positive Id is replaced by -3; zero and negative ids are kept as they are.
            if (ixranexImage.Id > 0)
            {
                ixranexImage.Id = -3;
            }
            ixranexImage.sourceType = IxranexImageSource.Bitmap;
            ixranexImage.UrlImage = renderTarget;
            ixranexImage.Url = null;
            ixranexImage.urlData = ixranexImage.getBitmapImageData(renderTarget, null, true);
            // A thumbnail whose data reports an error is generated again, here after the new image
            // has been set.
            if (ixranexImage.thumbnailData != null && ixranexImage.thumbnailData.Data.err)
            {
                ixranexImage.GenerateThumbnail();
            }
            // The origin image is replaced only when mosaics were baked in. It is turned back by
            // -rotate so the stored origin stays unrotated; setupMarking turns it forward again by
            // the stored rotate on the next open.
            if (originUpdated)
            {
                if (rotate != 0)
                {
                    TransformedBitmap tfb = new TransformedBitmap();
                    tfb.BeginInit();
                    tfb.Source = myCanvas.BackgroundSource;
                    tfb.Transform = new RotateTransform(-rotate);
                    tfb.EndInit();
                    ixranexImage.OriginImage = tfb;
                    ixranexImage.Url_origin = null;
                    ixranexImage.originData = ixranexImage.getBitmapImageData(tfb, null, true);
                }
                else
                {
                    ixranexImage.OriginImage = bmpOrigin;
                    ixranexImage.Url_origin = null;
                    ixranexImage.originData = ixranexImage.getBitmapImageData(bmpOrigin, null, true);
                }
            }
            // On a disk-full or other I/O error, a message is shown and the method returns with
            // the window open. step.Image is not replaced then.
            if (ixranexImage.IsError())
            {
                MainViewModel mainViewMode = Application.Current.FindResource("myMainViewModel") as MainViewModel;
                if (ixranexImage.IsDiskFullError())
                {
                    mainViewMode.showDiskFullMessage("E088", this);
                    return;
                }
                else
                {
                    mainViewMode.showDiskIoErrMessage("E089", this);
                    return;
                }
            }
            step.Image = ixranexImage;
            textInputPalette.Visibility = Visibility.Hidden;
            spotlightPallete.Visibility = Visibility.Hidden;
            MyTextPath.MyTextPathChanged -= MyTextPath_MyTextPathChanged;
            GaSendEvent(ScreenName, "OK");
            if (Settings.Default.ImageEditDefSave)
            {
                storeShapeDefault();
            }
            DialogResult = true;
            Close();
        }

        /// <summary>
        /// Video-frame save: the canvas is flattened as in the still-image case, the JSON goes to
        /// videoMarking.Marking, and the picture is kept and written to a JPEG file.
        /// </summary>
        private void OK_forVideoImageEdit()
        {
            string marking = createIxranexMarking2();
            videoMarking.Marking = marking;
            var source = myCanvas;
            var renderTarget = new RenderTargetBitmap(
                (int)myCanvas.ActualWidth, (int)myCanvas.ActualHeight,
                96.0f,
                96.0f,
                PixelFormats.Default);
            var sourceBrush = new VisualBrush(source);
            var visual = new DrawingVisual();
            var drawingContext = visual.RenderOpen();
            using (drawingContext)
            {
                drawingContext.DrawRectangle(sourceBrush, null,
                    new Rect(new System.Windows.Point(0, 0),
                             new System.Windows.Point(source.RenderSize.Width,
                                                      source.RenderSize.Height)));
            }
            renderTarget.Render(visual);
            // EdittedImageSource is turned back by -Rotate to the frame's own orientation. The
            // file written below gets the render as shown, still rotated.
            if (videoMarking.Rotate != 0)
            {
                TransformedBitmap tfb = new TransformedBitmap();
                tfb.BeginInit();
                tfb.Source = renderTarget;
                tfb.Transform = new RotateTransform(-videoMarking.Rotate);
                tfb.EndInit();
                videoMarking.EdittedImageSource = tfb;
            }
            else
            {
                videoMarking.EdittedImageSource = renderTarget;
            }
            try
            {
                // FileMode.Create replaces any existing file at that name.
                using (FileStream str = new FileStream(videoMarking.RotatedEdittedFileName, FileMode.Create))
                {
                    JpegBitmapEncoder encoder = new JpegBitmapEncoder();
                    encoder.Frames.Add(BitmapFrame.Create(renderTarget));
                    encoder.Save(str);
                    str.Close();
                }
            }
            catch (Exception ex)
            {
                string msgid;
                // The order of the checks decides the message. Access errors come first, then a
                // path that is too long, then disk full (as judged by Win32.IsDiskFull), then
                // InvalidOperationException, and anything else gets the general message.
                if (ex is SecurityException || ex is UnauthorizedAccessException)
                {
                    msgid = Properties.Resources.MessageVideoMarkingError1;
                }
                else if (ex is PathTooLongException)
                {
                    msgid = Properties.Resources.MessageVideoMarkingError2;
                }
                else if (Win32.IsDiskFull(ex))
                {
                    msgid = Properties.Resources.MessageVideoMarkingError3;
                }
                else if (ex is InvalidOperationException)
                {
                    msgid = Properties.Resources.MessageVideoMarkingError4;
                }
                else
                {
                    msgid = Properties.Resources.MessageVideoMarkingError;
                }
                MessageDialog d = new MessageDialog(this, msgid, "E111");
                d.ShowDialog();
                // After an error the window stays open so the user can retry. The marking and
                // EdittedImageSource assigned above are left in place.
                return;
            }
            textInputPalette.Visibility = Visibility.Hidden;
            spotlightPallete.Visibility = Visibility.Hidden;
            MyTextPath.MyTextPathChanged -= MyTextPath_MyTextPathChanged;
            GaSendEvent(ScreenName, "OK");
            if (Settings.Default.ImageEditDefSave)
            {
                storeShapeDefault();
            }
            DialogResult = true;
            Close();
        }

        /// <summary>
        /// Serializes the still-image state: rotate, a four-entry trim and one entry per mark from
        /// child index 2 on, in full-image coordinates.
        /// </summary>
        private string createIxranexMarking()
        {
            IxranexMarking marking = new IxranexMarking();
            marking.rotate = rotate;
            marking.trim = new List<double>(4);
            marking.trim.Add(trim_x);
            marking.trim.Add(trim_y);
            marking.trim.Add(trim_w);
            marking.trim.Add(trim_h);
            marking.marks = new List<IxranexShape>();
            for (int i = 2; i < myCanvas.Children.Count; i++)
            {
                IMyShape s = myCanvas.Children[i] as IMyShape;
                if (s != null)
                {
                    // A mark whose converter throws, such as text that is now empty, is left out.
                    // MOSAIC and GROUP have no case here, so such children are not saved.
                    try
                    {
                        switch (s.MyTool)
                        {
                            case ToolType.TEXT:
                                marking.marks.Add(getIxranexShapeText(s as MyTextPath));
                                break;
                            case ToolType.RECT:
                                marking.marks.Add(getIxranexShapeRect(s as MyRectangle));
                                break;
                            case ToolType.RECTFILL:
                                marking.marks.Add(getIxranexShapeRectfill(s as MyRectangle));
                                break;
                            case ToolType.CIRCLE:
                                marking.marks.Add(getIxranexShapeCircle(s as MyEllipse));
                                break;
                            case ToolType.CIRCLEFILL:
                                marking.marks.Add(getIxranexShapeCirclefill(s as MyEllipse));
                                break;
                            case ToolType.LINE:
                                marking.marks.Add(getIxranexShapeLine(s as MyLine));
                                break;
                            case ToolType.ARROW:
                                marking.marks.Add(getIxranexShapeArrow(s as MyArrow));
                                break;
                            case ToolType.SPOTRECT:
                                marking.marks.Add(getIxranexShapeSpotrect(s as MyRectangle));
                                break;
                            case ToolType.SPOTCIRCLE:
                                marking.marks.Add(getIxranexShapeSpotcircle(s as MyEllipse));
                                break;
                        }
                    }
                    catch
                    {
                    }
                }
            }
            return JsonConvert.SerializeObject(marking);
        }

        /// <summary>
        /// Same serialization as createIxranexMarking, but without rotate or trim.
        /// </summary>
        private string createIxranexMarking2()
        {
            // Marks are walked in the same child order and with the same skip rules as
            // createIxranexMarking.
            IxranexMarking2 marking = new IxranexMarking2();
            marking.marks = new List<IxranexShape>();
            for (int i = 2; i < myCanvas.Children.Count; i++)
            {
                IMyShape s = myCanvas.Children[i] as IMyShape;
                if (s != null)
                {
                    try
                    {
                        switch (s.MyTool)
                        {
                            case ToolType.TEXT:
                                marking.marks.Add(getIxranexShapeText(s as MyTextPath));
                                break;
                            case ToolType.RECT:
                                marking.marks.Add(getIxranexShapeRect(s as MyRectangle));
                                break;
                            case ToolType.RECTFILL:
                                marking.marks.Add(getIxranexShapeRectfill(s as MyRectangle));
                                break;
                            case ToolType.CIRCLE:
                                marking.marks.Add(getIxranexShapeCircle(s as MyEllipse));
                                break;
                            case ToolType.CIRCLEFILL:
                                marking.marks.Add(getIxranexShapeCirclefill(s as MyEllipse));
                                break;
                            case ToolType.LINE:
                                marking.marks.Add(getIxranexShapeLine(s as MyLine));
                                break;
                            case ToolType.ARROW:
                                marking.marks.Add(getIxranexShapeArrow(s as MyArrow));
                                break;
                            case ToolType.SPOTRECT:
                                marking.marks.Add(getIxranexShapeSpotrect(s as MyRectangle));
                                break;
                            case ToolType.SPOTCIRCLE:
                                marking.marks.Add(getIxranexShapeSpotcircle(s as MyEllipse));
                                break;
                        }
                    }
                    catch
                    {
                    }
                }
            }
            return JsonConvert.SerializeObject(marking);
        }


        /// <summary>
        /// Builds one canvas shape from a deserialized mark for paste and group rebuilding. Returns
        /// null when creation throws, when the text is empty, or for a type without a branch, such
        /// as mosaic.
        /// </summary>
        private IMyShape createMyShape(IxranexShape ixranexShape)
        {
            IMyShape shape = null;
            try
            {
                if (ixranexShape is IxranexShapeText)
                {
                    MyTextPath myText = createText(ixranexShape);
                    if (!String.IsNullOrEmpty(myText.Text))
                    {
                        shape = myText;
                    }
                }
                else if (ixranexShape is IxranexShapeRect)
                {
                    shape = createRect(ixranexShape);
                }
                else if (ixranexShape is IxranexShapeRectfill)
                {
                    shape = createRectfill(ixranexShape);
                }
                else if (ixranexShape is IxranexShapeCircle)
                {
                    shape = createCircle(ixranexShape);
                }
                else if (ixranexShape is IxranexShapeCirclefill)
                {
                    shape = createCirclefill(ixranexShape);
                }
                else if (ixranexShape is IxranexShapeLine)
                {
                    shape = createLine(ixranexShape);
                }
                else if (ixranexShape is IxranexShapeArrow)
                {
                    shape = createArrow(ixranexShape);
                }
                else if (ixranexShape is IxranexShapeSpotRect)
                {
                    shape = createSpotRect(ixranexShape);
                }
                else if (ixranexShape is IxranexShapeSpotCircle)
                {
                    shape = createSpotCircle(ixranexShape);
                }
                else if (ixranexShape is IxranexShapeGroup)
                {
                    shape = createGroup(ixranexShape);
                }
            }
            catch
            {
            }
            return shape;
        }

        /// <summary>
        /// Unlike createIxranexMarking, this also handles MOSAIC and GROUP. It is used for
        /// clipboard data.
        /// </summary>
        private String createIxranexShape(IMyShape myShape)
        {
            // An unlisted tool leaves shape null, and null is then what gets serialized.
            IxranexShape shape = null;
            switch (myShape.MyTool)
            {
                case ToolType.TEXT:
                    shape = getIxranexShapeText(myShape as MyTextPath);
                    break;
                case ToolType.RECT:
                    shape = getIxranexShapeRect(myShape as MyRectangle);
                    break;
                case ToolType.RECTFILL:
                    shape = getIxranexShapeRectfill(myShape as MyRectangle);
                    break;
                case ToolType.CIRCLE:
                    shape = getIxranexShapeCircle(myShape as MyEllipse);
                    break;
                case ToolType.CIRCLEFILL:
                    shape = getIxranexShapeCirclefill(myShape as MyEllipse);
                    break;
                case ToolType.LINE:
                    shape = getIxranexShapeLine(myShape as MyLine);
                    break;
                case ToolType.ARROW:
                    shape = getIxranexShapeArrow(myShape as MyArrow);
                    break;
                case ToolType.SPOTRECT:
                    shape = getIxranexShapeSpotrect(myShape as MyRectangle);
                    break;
                case ToolType.SPOTCIRCLE:
                    shape = getIxranexShapeSpotcircle(myShape as MyEllipse);
                    break;
                case ToolType.MOSAIC:
                    shape = getIxranexShapeMosaic(myShape as MyMosaic);
                    break;
                case ToolType.GROUP:
                    shape = getIxranexShapeGroup(myShape as MyGroup);
                    break;
            }
            return JsonConvert.SerializeObject(shape);
        }

        /// <summary>
        /// Stores the top-left corner in full-image coordinates and the URL-encoded text. Empty
        /// text throws, so createIxranexMarking leaves the mark out.
        /// </summary>
        private IxranexShapeText getIxranexShapeText(MyTextPath myText)
        {
            if (String.IsNullOrEmpty(myText.Text))
                throw new Exception();
            IxranexShapeText shape = new IxranexShapeText();
            shape.type = "text";
            shape.coords = new List<double>(2);
            shape.coords.Add(Canvas.GetLeft(myText) + trim_x);
            shape.coords.Add(Canvas.GetTop(myText) + trim_y);
            shape.size = myText.MySize;
            shape._string = WebUtility.UrlEncode(myText.Text);
            shape.strokewidth = myText.MyStrokewidth;
            shape.linedashed = myText.MyLineDashed;
            shape.fontfamily = "Meiryo";
            // The color is stored as the color pair found at the index of the mark's color enum
            // value in IxranexColors.Array.
            IxranexColor tc = IxranexColors.Array[(int)myText.MyEnumColor];
            shape.color1 = tc.Color1;
            shape.color2 = tc.Color2;
            return shape;
        }

        /// <summary>
        /// Stores two inclusive corners. A 40x40 rectangle at canvas (20, 30) with trim origin
        /// (100, 50) gives 120, 80, 159, 119, which getXYWH turns back into the same box.
        /// </summary>
        private IxranexShapeRect getIxranexShapeRect(MyRectangle myRect)
        {
            IxranexShapeRect shape = new IxranexShapeRect();
            shape.type = "rect";
            shape.coords = new List<double>(4);
            shape.coords.Add(Canvas.GetLeft(myRect) + trim_x);
            shape.coords.Add(Canvas.GetTop(myRect) + trim_y);
            shape.coords.Add((Canvas.GetLeft(myRect) + myRect.Width - 1) + trim_x);
            shape.coords.Add((Canvas.GetTop(myRect) + myRect.Height - 1) + trim_y);
            shape.size = myRect.MySize;
            shape.linedashed = myRect.MyLineDashed;
            IxranexColor tc = IxranexColors.Array[(int)myRect.MyEnumColor];
            shape.color1 = tc.Color1;
            shape.color2 = tc.Color2;
            return shape;
        }

        /// <summary>
        /// A filled rectangle is stored with size 0 and no dash whatever the shape's own values
        /// are.
        /// </summary>
        private IxranexShapeRectfill getIxranexShapeRectfill(MyRectangle myRect)
        {
            IxranexShapeRectfill shape = new IxranexShapeRectfill();
            shape.type = "rectfill";
            shape.coords = new List<double>(4);
            shape.coords.Add(Canvas.GetLeft(myRect) + trim_x);
            shape.coords.Add(Canvas.GetTop(myRect) + trim_y);
            shape.coords.Add((Canvas.GetLeft(myRect) + myRect.Width - 1) + trim_x);
            shape.coords.Add((Canvas.GetTop(myRect) + myRect.Height - 1) + trim_y);
            shape.size = 0;
            shape.linedashed = false;
            IxranexColor tc = IxranexColors.Array[(int)myRect.MyEnumColor];
            shape.color1 = tc.Color1;
            shape.color2 = tc.Color2;
            return shape;
        }

        /// <summary>
        /// Same inclusive-corner scheme as getIxranexShapeRect, for an outline ellipse.
        /// </summary>
        private IxranexShapeCircle getIxranexShapeCircle(MyEllipse myCircle)
        {
            IxranexShapeCircle shape = new IxranexShapeCircle();
            shape.type = "circle";
            shape.coords = new List<double>(4);
            shape.coords.Add(Canvas.GetLeft(myCircle) + trim_x);
            shape.coords.Add(Canvas.GetTop(myCircle) + trim_y);
            shape.coords.Add((Canvas.GetLeft(myCircle) + myCircle.Width - 1) + trim_x);
            shape.coords.Add((Canvas.GetTop(myCircle) + myCircle.Height - 1) + trim_y);
            shape.size = myCircle.MySize;
            shape.linedashed = myCircle.MyLineDashed;
            IxranexColor tc = IxranexColors.Array[(int)myCircle.MyEnumColor];
            shape.color1 = tc.Color1;
            shape.color2 = tc.Color2;
            return shape;
        }

        /// <summary>
        /// A filled ellipse is stored with size 0 and no dash, as with the filled rectangle.
        /// </summary>
        private IxranexShapeCirclefill getIxranexShapeCirclefill(MyEllipse myCircle)
        {
            IxranexShapeCirclefill shape = new IxranexShapeCirclefill();
            shape.type = "circlefill";
            shape.coords = new List<double>(4);
            shape.coords.Add(Canvas.GetLeft(myCircle) + trim_x);
            shape.coords.Add(Canvas.GetTop(myCircle) + trim_y);
            shape.coords.Add((Canvas.GetLeft(myCircle) + myCircle.Width - 1) + trim_x);
            shape.coords.Add((Canvas.GetTop(myCircle) + myCircle.Height - 1) + trim_y);
            shape.size = 0;
            shape.linedashed = false;
            IxranexColor tc = IxranexColors.Array[(int)myCircle.MyEnumColor];
            shape.color1 = tc.Color1;
            shape.color2 = tc.Color2;
            return shape;
        }

        /// <summary>
        /// Each endpoint is the element's position plus its relative point plus the trim origin,
        /// which undoes createLine's shift exactly.
        /// </summary>
        private IxranexShapeLine getIxranexShapeLine(MyLine myLine)
        {
            IxranexShapeLine shape = new IxranexShapeLine();
            shape.type = "line";
            shape.coords = new List<double>(4);
            shape.coords.Add(Canvas.GetLeft(myLine) + myLine.X1 + trim_x);
            shape.coords.Add(Canvas.GetTop(myLine) + myLine.Y1 + trim_y);
            shape.coords.Add(Canvas.GetLeft(myLine) + myLine.X2 + trim_x);
            shape.coords.Add(Canvas.GetTop(myLine) + myLine.Y2 + trim_y);
            shape.size = myLine.MySize;
            shape.linedashed = myLine.MyLineDashed;
            IxranexColor tc = IxranexColors.Array[(int)myLine.MyEnumColor];
            shape.color1 = tc.Color1;
            shape.color2 = tc.Color2;
            return shape;
        }

        /// <summary>
        /// Same as getIxranexShapeLine; the endpoint order sets the arrow's direction.
        /// </summary>
        private IxranexShapeArrow getIxranexShapeArrow(MyArrow myLine)
        {
            IxranexShapeArrow shape = new IxranexShapeArrow();
            shape.type = "arrow";
            shape.coords = new List<double>(4);
            shape.coords.Add(Canvas.GetLeft(myLine) + myLine.X1 + trim_x);
            shape.coords.Add(Canvas.GetTop(myLine) + myLine.Y1 + trim_y);
            shape.coords.Add(Canvas.GetLeft(myLine) + myLine.X2 + trim_x);
            shape.coords.Add(Canvas.GetTop(myLine) + myLine.Y2 + trim_y);
            shape.size = myLine.MySize;
            shape.linedashed = myLine.MyLineDashed;
            IxranexColor tc = IxranexColors.Array[(int)myLine.MyEnumColor];
            shape.color1 = tc.Color1;
            shape.color2 = tc.Color2;
            return shape;
        }

        /// <summary>
        /// The alpha saved is the canvas-wide SpotOpacity, not the ellipse's own Opacity, so all
        /// spotlights share one value.
        /// </summary>
        private IxranexShape getIxranexShapeSpotcircle(MyEllipse myEllipse)
        {
            IxranexShapeSpotCircle shape = new IxranexShapeSpotCircle();
            shape.type = "spotlight_circle";
            shape.coords = new List<double>(4);
            shape.coords.Add(Canvas.GetLeft(myEllipse) + trim_x);
            shape.coords.Add(Canvas.GetTop(myEllipse) + trim_y);
            shape.coords.Add((Canvas.GetLeft(myEllipse) + myEllipse.Width - 1) + trim_x);
            shape.coords.Add((Canvas.GetTop(myEllipse) + myEllipse.Height - 1) + trim_y);
            shape.alpha = myCanvas.SpotOpacity;
            return shape;
        }

        /// <summary>
        /// Saves the corner radius, truncated to an integer, as size, and the canvas-wide
        /// SpotOpacity as alpha.
        /// </summary>
        private IxranexShape getIxranexShapeSpotrect(MyRectangle myRect)
        {
            IxranexShapeSpotRect shape = new IxranexShapeSpotRect();
            shape.type = "spotlight_rect";
            shape.coords = new List<double>(4);
            shape.coords.Add(Canvas.GetLeft(myRect) + trim_x);
            shape.coords.Add(Canvas.GetTop(myRect) + trim_y);
            shape.coords.Add((Canvas.GetLeft(myRect) + myRect.Width - 1) + trim_x);
            shape.coords.Add((Canvas.GetTop(myRect) + myRect.Height - 1) + trim_y);
            shape.alpha = myCanvas.SpotOpacity;
            shape.size = (int)myRect.RadiusX;
            return shape;
        }

        /// <summary>
        /// The type "_shade_" marks clipboard mosaics. The paste handlers use it to send them only
        /// to the shade canvas.
        /// </summary>
        private IxranexShape getIxranexShapeMosaic(MyMosaic myMosaic)
        {
            IxranexShapeMosaic shape = new IxranexShapeMosaic();
            shape.type = "_shade_";
            shape.coords = new List<double>(4);
            shape.coords.Add(Canvas.GetLeft(myMosaic) + trim_x);
            shape.coords.Add(Canvas.GetTop(myMosaic) + trim_y);
            shape.coords.Add((Canvas.GetLeft(myMosaic) + myMosaic.Width - 1) + trim_x);
            shape.coords.Add((Canvas.GetTop(myMosaic) + myMosaic.Height - 1) + trim_y);
            shape.size = myMosaic.MySize;
            return shape;
        }

        /// <summary>
        /// The group's own coords are fixed at (0, 0); each member stores its own position.
        /// </summary>
        private IxranexShape getIxranexShapeGroup(MyGroup myGroup)
        {
            IxranexShapeGroup shape = new IxranexShapeGroup();
            shape.type = "_group_";
            shape.coords = new List<double>(2);
            shape.coords.Add(0);
            shape.coords.Add(0);
            shape.members = new List<IxranexShape>();
            List<IMyShape> campus = new List<IMyShape>();
            // Members are gathered by walking myCanvas.Children, so they come out in canvas
            // stacking order, and a member not on myCanvas is left out.
            foreach (var x in myCanvas.Children)
            {
                foreach (FrameworkElement y in myGroup.members)
                {
                    if (x == y)
                    {
                        campus.Add(y as IMyShape);
                        break;
                    }
                }
            }
            foreach (IMyShape myShape in campus)
            {
                IxranexShape t = null;
                // Mosaic and nested group members have no case here and are left out of the group.
                switch (myShape.MyTool)
                {
                    case ToolType.TEXT:
                        t = getIxranexShapeText(myShape as MyTextPath);
                        break;
                    case ToolType.RECT:
                        t = getIxranexShapeRect(myShape as MyRectangle);
                        break;
                    case ToolType.RECTFILL:
                        t = getIxranexShapeRectfill(myShape as MyRectangle);
                        break;
                    case ToolType.CIRCLE:
                        t = getIxranexShapeCircle(myShape as MyEllipse);
                        break;
                    case ToolType.CIRCLEFILL:
                        t = getIxranexShapeCirclefill(myShape as MyEllipse);
                        break;
                    case ToolType.LINE:
                        t = getIxranexShapeLine(myShape as MyLine);
                        break;
                    case ToolType.ARROW:
                        t = getIxranexShapeArrow(myShape as MyArrow);
                        break;
                    case ToolType.SPOTRECT:
                        t = getIxranexShapeSpotrect(myShape as MyRectangle);
                        break;
                    case ToolType.SPOTCIRCLE:
                        t = getIxranexShapeSpotcircle(myShape as MyEllipse);
                        break;
                }
                if (t != null)
                {
                    shape.members.Add(t);
                }
            }
            return shape;
        }

        /// <summary>
        /// Turns the shared shadow on (opacity 0.5) or off for all marks and swaps the icon.
        /// shadowClicked is set either way.
        /// </summary>
        private void Shadow_Click(object sender, RoutedEventArgs e)
        {
            shadowClicked = true;
            if (chkShadowIsChecked == true)
            {
                imgShadow.Source = inactiveImage;
                chkShadowIsChecked = false;
                myCanvas.effect.Opacity = 0;
            }
            else
            {
                imgShadow.Source = activeImage;
                chkShadowIsChecked = true;
                myCanvas.effect.Opacity = 0.5;
            }
        }

        /// <summary>
        /// Turns the current background, baked mosaics included, a quarter turn clockwise. rotate
        /// grows by 90 and wraps: 270 + 90 becomes 0.
        /// </summary>
        private void Rotate90_Click(object sender, RoutedEventArgs e)
        {
            TransformedBitmap tfb = new TransformedBitmap();
            rotate += 90;
            if (rotate >= 360)
            {
                rotate -= 360;
            }
            tfb.BeginInit();
            tfb.Source = bmpOrigin;
            tfb.Transform = new RotateTransform(90.0);
            tfb.EndInit();
            myCanvas.BackgroundSource = bmpOrigin = tfb;
            // A clockwise quarter turn of a W x H image maps the trim to x = H - y - h and y = x,
            // swapping w and h. Trim (100, 50, 200, 100) on 800x600 becomes (450, 100, 100, 200)
            // on 600x800. Marks keep their positions relative to the trim origin and are not
            // turned.
            double new_trim_x = height - trim_y - trim_h;
            double new_trim_y = trim_x;
            int ti = width;
            width = height;
            height = ti;
            double x = trim_w;
            trim_w = trim_h;
            trim_h = x;
            trim_x = new_trim_x;
            trim_y = new_trim_y;
            myCanvas.TrimRect = new Rect(trim_x, trim_y, trim_w, trim_h);
        }

        /// <summary>
        /// Three quarter turns clockwise, that is one counter-clockwise. rotate grows by 270 and
        /// wraps: 270 + 270 becomes 180.
        /// </summary>
        private void Rotate270_Click(object sender, RoutedEventArgs e)
        {
            TransformedBitmap tfb = new TransformedBitmap();
            rotate += 270;
            if (rotate >= 360)
            {
                rotate -= 360;
            }
            tfb.BeginInit();
            tfb.Source = bmpOrigin;
            tfb.Transform = new RotateTransform(270.0);
            tfb.EndInit();
            myCanvas.BackgroundSource = bmpOrigin = tfb;
            // Here the trim maps to x = y and y = W - x - w. Trim (100, 50, 200, 100) on 800x600
            // becomes (50, 500, 100, 200) on 600x800.
            double new_trim_x = trim_y;
            double new_trim_y = width - trim_x - trim_w;
            int ti = width;
            width = height;
            height = ti;
            double x = trim_w;
            trim_w = trim_h;
            trim_h = x;
            trim_x = new_trim_x;
            trim_y = new_trim_y;
            myCanvas.TrimRect = new Rect(trim_x, trim_y, trim_w, trim_h);
        }

        /// <summary>
        /// The selection is cleared before the element is removed, so the canvas no longer points
        /// at a removed element.
        /// </summary>
        private void Delete_Click(object sender, RoutedEventArgs e)
        {
            if (myCanvas.SelectedElement != null)
            {
                FrameworkElement element = myCanvas.SelectedElement;
                myCanvas.SelectedElement = null;
                myCanvas.DeleteShape(element);
            }
        }

        private void Delete_Shade_Click(object sender, RoutedEventArgs e)
        {
            if (myShadeCanvas.SelectedElement != null)
            {
                FrameworkElement element = myShadeCanvas.SelectedElement;
                myShadeCanvas.SelectedElement = null;
                myShadeCanvas.DeleteShape(element);
            }
        }

        /// <summary>
        /// Puts the selected mark on the clipboard as JSON in a custom format and remembers the
        /// item, so the next paste can tell a copy made here from a cut.
        /// </summary>
        private void Copy_Click(object sender, RoutedEventArgs e)
        {
            if (myCanvas.SelectedElement != null)
            {
                ImageEditElement code = new ImageEditElement(createIxranexShape(myCanvas.SelectedElement as IMyShape), ImageEditElement.CopyOrCut.Copy);
                System.Windows.Clipboard.SetData("QuadaNor.ImageEditElement", code);
                lastCopyOrCutData = code;
            }
        }

        private void Copy_Shade_Click(object sender, RoutedEventArgs e)
        {
            if (myShadeCanvas.SelectedElement != null)
            {
                ImageEditElement code = new ImageEditElement(createIxranexShape(myShadeCanvas.SelectedElement as IMyShape), ImageEditElement.CopyOrCut.Copy);
                System.Windows.Clipboard.SetData("QuadaNor.ImageEditElement", code);
                lastCopyOrCutData = code;
            }
        }

        /// <summary>
        /// Copies the mark the same way, then deletes it. A cut is marked Cut so its first paste
        /// goes back to the original spot.
        /// </summary>
        private void Cut_Click(object sender, RoutedEventArgs e)
        {
            if (myCanvas.SelectedElement != null)
            {
                ImageEditElement code = new ImageEditElement(createIxranexShape(myCanvas.SelectedElement as IMyShape), ImageEditElement.CopyOrCut.Cut);
                System.Windows.Clipboard.SetData("QuadaNor.ImageEditElement", code);
                lastCopyOrCutData = code;
                Delete_Click(null, null);
            }
        }

        private void Cut_Shade_Click(object sender, RoutedEventArgs e)
        {
            if (myShadeCanvas.SelectedElement != null)
            {
                ImageEditElement code = new ImageEditElement(createIxranexShape(myShadeCanvas.SelectedElement as IMyShape), ImageEditElement.CopyOrCut.Cut);
                System.Windows.Clipboard.SetData("QuadaNor.ImageEditElement", code);
                lastCopyOrCutData = code;
                Delete_Shade_Click(null, null);
            }
        }

        /// <summary>
        /// Pastes a clipboard mark onto myCanvas; mosaic data is refused here. A paste of the same
        /// item again (same OpTime) counts as a repeat, and adjustPosition moves it further along.
        /// </summary>
        private void Paste_Click(object sender, RoutedEventArgs e)
        {
            if (System.Windows.Clipboard.ContainsData("QuadaNor.ImageEditElement"))
            {
                ImageEditElement code = System.Windows.Clipboard.GetData("QuadaNor.ImageEditElement") as ImageEditElement;
                IxranexShape ixranexShape = JsonConvert.DeserializeObject<IxranexShape>(code.JsonData, new JsonShapeConverter());
                if (ixranexShape.type == "_shade_")
                {
                    return;
                }
                if (lastPastedData == null || lastPastedData.OpTime != code.OpTime)
                {
                    lastPastedData = code;
                    isFirstPaste = true;
                }
                else
                {
                    isFirstPaste = false;
                }
                IMyShape shape = createMyShape(ixranexShape);
                // A group is not added as one element. Each member is added and adorned by itself,
                // after any current selection is cleared, so they end up selected together.
                if (shape.MyTool == ToolType.GROUP)
                {
                    adjustPosition(shape);
                    IMyShape group = shape as MyGroup;
                    if (myCanvas.SelectedElement != null)
                    {
                        myCanvas.ClearAdorner();
                    }
                    foreach (FrameworkElement f in (group as MyGroup).members)
                    {
                        myCanvas.AddShape(f);
                        myCanvas.AddAdorner(f);
                    }
                }
                else
                {
                    adjustPosition(shape);
                    myCanvas.AddShape(shape as FrameworkElement);
                    myCanvas.SetAdorner(shape as FrameworkElement);
                }
            }
        }

        /// <summary>
        /// Pastes only mosaic data, onto the shade canvas, with the same repeat tracking as
        /// Paste_Click.
        /// </summary>
        private void Paste_Shade_Click(object sender, RoutedEventArgs e)
        {
            if (System.Windows.Clipboard.ContainsData("QuadaNor.ImageEditElement"))
            {
                ImageEditElement code = System.Windows.Clipboard.GetData("QuadaNor.ImageEditElement") as ImageEditElement;
                IxranexShape ixranexShape = JsonConvert.DeserializeObject<IxranexShape>(code.JsonData, new JsonShapeConverter());
                if (ixranexShape.type != "_shade_")
                {
                    return;
                }
                if (lastPastedData == null || lastPastedData.OpTime != code.OpTime)
                {
                    lastPastedData = code;
                    isFirstPaste = true;
                }
                else
                {
                    isFirstPaste = false;
                }
                MyMosaic shape = createMosaic(ixranexShape, myShadeCanvas);
                adjustPosition(shape);
                myShadeCanvas.AddShape(shape);
                myShadeCanvas.SetAdorner(shape);
            }
        }

        /// <summary>
        /// Places a pasted shape. The first paste of an item goes where it was saved, or 24 right
        /// and down when it was copied in this window, so it does not cover the source. Each repeat
        /// goes 24 past the previous paste, and a shape that would run past the canvas goes to (24,
        /// 24).
        /// </summary>
        private void adjustPosition(IMyShape iMyShape)
        {
            double left, top;
            FrameworkElement f = iMyShape as FrameworkElement;
            if (isFirstPaste)
            {
                if (f is MyGroup)
                {
                    Rect r = (f as MyGroup).GetBounds();
                    lastPastedPoint.X = r.X;
                    lastPastedPoint.Y = r.Y;
                }
                else
                {
                    lastPastedPoint.X = Canvas.GetLeft(f);
                    lastPastedPoint.Y = Canvas.GetTop(f);
                }
                // Worked case: a rectangle copied at (100, 100) pastes at (124, 124), then (148,
                // 148), then (172, 172). The same item cut pastes first at (100, 100).
                if (lastCopyOrCutData != null && lastCopyOrCutData.OpTime == lastPastedData.OpTime
                    && lastPastedData.OpType == ImageEditElement.CopyOrCut.Copy)
                {
                    left = lastPastedPoint.X + 24;
                    top = lastPastedPoint.Y + 24;
                }
                else
                {
                    left = lastPastedPoint.X;
                    top = lastPastedPoint.Y;
                }
            }
            else
            {
                left = lastPastedPoint.X + 24;
                top = lastPastedPoint.Y + 24;
            }
            if (f is MyTextPath)
            {
                Rect r = (f as MyTextPath).GetBounds();
                if((left + r.Width) <= myCanvas.Width && (top + r.Height) <= myCanvas.Height)
                {
                    Canvas.SetLeft(f, left);
                    Canvas.SetTop(f, top);
                    lastPastedPoint.X = left;
                    lastPastedPoint.Y = top;
                }
                else
                {
                    left = top = 24;
                    Canvas.SetLeft(f, left);
                    Canvas.SetTop(f, top);
                    lastPastedPoint.X = left;
                    lastPastedPoint.Y = top;
                }
            }
            else if (f is MyGroup)
            {
                // A group is measured by its bounds. Each member is moved so the bounds' top-left
                // lands on the new point, keeping the members' offsets from each other.
                MyGroup myGroup = f as MyGroup;
                Rect r = myGroup.GetBounds();
                if ((left + r.Width) <= myCanvas.Width && (top + r.Height) <= myCanvas.Height)
                {
                    lastPastedPoint.X = left;
                    lastPastedPoint.Y = top;
                }
                else
                {
                    left = top = 24;
                    lastPastedPoint.X = left;
                    lastPastedPoint.Y = top;
                }
                foreach (FrameworkElement f2 in myGroup.members)
                {
                    double x = Canvas.GetLeft(f2);
                    double y = Canvas.GetTop(f2);
                    Canvas.SetLeft(f2, left + (x - r.X));
                    Canvas.SetTop(f2, top + (y - r.Y));
                }
            }
            else
            {
                if ((left + f.Width) <= myCanvas.Width && (top + f.Height) <= myCanvas.Height)
                {
                    Canvas.SetLeft(f, left);
                    Canvas.SetTop(f, top);
                    lastPastedPoint.X = left;
                    lastPastedPoint.Y = top;
                }
                else
                {
                    left = top = 24;
                    Canvas.SetLeft(f, left);
                    Canvas.SetTop(f, top);
                    lastPastedPoint.X = left;
                    lastPastedPoint.Y = top;
                }
            }
        }

        /// <summary>
        /// Keyboard delete goes to the main canvas when no panel is open, or to the shade canvas
        /// when the shade panel is open. It does nothing while the clip panel is shown.
        /// </summary>
        private void Key_Delete()
        {
            if (gridClip.Visibility != Visibility.Visible && gridShade.Visibility != Visibility.Visible)
            {
                Delete_Click(null, null);
            }
            else if (gridClip.Visibility != Visibility.Visible && gridShade.Visibility == Visibility.Visible)
            {
                Delete_Shade_Click(null, null);
            }
        }

        ICommand deleteCommand;
        /// <summary>
        /// The RelayCommand is made on first access and then reused.
        /// </summary>
        public ICommand DeleteCommand
        {
            get
            {
                return deleteCommand ?? (deleteCommand = new RelayCommand(() => Key_Delete()));
            }
        }

        /// <summary>
        /// Routes copy in the same way as Key_Delete.
        /// </summary>
        private void Key_Copy()
        {
            if (gridClip.Visibility != Visibility.Visible && gridShade.Visibility != Visibility.Visible)
            {
                Copy_Click(null, null);
            }
            else if (gridClip.Visibility != Visibility.Visible && gridShade.Visibility == Visibility.Visible)
            {
                Copy_Shade_Click(null, null);
            }
        }

        ICommand copyCommand;
        public ICommand CopyCommand
        {
            get
            {
                return copyCommand ?? (copyCommand = new RelayCommand(() => Key_Copy()));
            }
        }

        /// <summary>
        /// Routes cut in the same way as Key_Delete.
        /// </summary>
        private void Key_Cut()
        {
            if (gridClip.Visibility != Visibility.Visible && gridShade.Visibility != Visibility.Visible)
            {
                Cut_Click(null, null);
            }
            else if (gridClip.Visibility != Visibility.Visible && gridShade.Visibility == Visibility.Visible)
            {
                Cut_Shade_Click(null, null);
            }
        }

        ICommand cutCommand;
        public ICommand CutCommand
        {
            get
            {
                return cutCommand ?? (cutCommand = new RelayCommand(() => Key_Cut()));
            }
        }

        /// <summary>
        /// Routes paste in the same way. The paste handlers also reject data of the wrong kind for
        /// the chosen canvas.
        /// </summary>
        private void Key_Paste()
        {
            if (gridClip.Visibility != Visibility.Visible && gridShade.Visibility != Visibility.Visible)
            {
                Paste_Click(null, null);
            }
            else if (gridClip.Visibility != Visibility.Visible && gridShade.Visibility == Visibility.Visible)
            {
                Paste_Shade_Click(null, null);
            }
        }

        ICommand pasteCommand;
        public ICommand PasteCommand
        {
            get
            {
                return pasteCommand ?? (pasteCommand = new RelayCommand(() => Key_Paste()));
            }
        }

        /// <summary>
        /// Keeps the two floating panels inside the canvas after a resize. A panel at left 400, 200
        /// wide, in a 500 wide canvas moves to 300, and one wider than the canvas goes to 0.
        /// </summary>
        private void Canvas_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            Canvas c = sender as Canvas;
            if (c != null)
            {
                double cw = c.ActualWidth;
                double ch = c.ActualHeight;
                double all = Canvas.GetLeft(borderSelect) + borderSelect.ActualWidth;
                if (all > cw)
                {
                    all = cw - borderSelect.ActualWidth;
                    all = all < 0 ? 0 : all;
                    Canvas.SetLeft(borderSelect, all);
                }
                double top = Canvas.GetTop(borderSelect) + borderSelect.ActualHeight;
                if (top > ch)
                {
                    top = ch - borderSelect.ActualHeight;
                    top = top < 0 ? 0 : top;
                    Canvas.SetTop(borderSelect, top);
                }
                all = Canvas.GetLeft(borderAttr) + borderAttr.ActualWidth;
                if (all > cw)
                {
                    all = cw - borderAttr.ActualWidth;
                    all = all < 0 ? 0 : all;
                    Canvas.SetLeft(borderAttr, all);
                }
                top = Canvas.GetTop(borderAttr) + borderAttr.ActualHeight;
                if (top > ch)
                {
                    top = ch - borderAttr.ActualHeight;
                    top = top < 0 ? 0 : top;
                    Canvas.SetTop(borderAttr, top);
                }
            }
        }

        /// <summary>
        /// The dash buttons carry Tag "f" or "t" and set the dash on SelectedElementA; anything
        /// else is ignored.
        /// </summary>
        private void RadioButton_Clicked(object sender, RoutedEventArgs e)
        {
            RadioButton r = sender as RadioButton;
            if (r != null)
            {
                String s = r.Tag as String;
                if (s == "f")
                {
                    IMyShape shape = myCanvas.SelectedElementA as IMyShape;
                    if (shape != null)
                    {
                        shape.MyLineDashed = false;
                    }
                }
                else if (s == "t")
                {
                    IMyShape shape = myCanvas.SelectedElementA as IMyShape;
                    if (shape != null)
                    {
                        shape.MyLineDashed = true;
                    }
                }
            }
        }

        /// <summary>
        /// Places a visible palette just below the selected element. The element's bottom-left
        /// corner is taken through screen coordinates into the palette canvas, so canvas zoom is
        /// allowed for, then clamped to stay inside the palette canvas.
        /// </summary>
        private void resize_pallette(FrameworkElement element)
        {
            if (element.Visibility == Visibility.Visible)
            {
                double y = Canvas.GetTop(myCanvas.SelectedElement);
                double x = Canvas.GetLeft(myCanvas.SelectedElement);
                double h = myCanvas.SelectedElement.ActualHeight;
                System.Windows.Point pElement = new System.Windows.Point(x, y + h);
                System.Windows.Point pScreen = myCanvas.PointToScreen(pElement);
                System.Windows.Point pOverlay = paletteCanvas.PointFromScreen(pScreen);
                y = pOverlay.Y;
                if (paletteCanvas.ActualHeight < (y + element.ActualHeight))
                {
                    y = (paletteCanvas.ActualHeight - element.ActualHeight);
                }
                if (y < 0)
                    y = 0;
                x = pOverlay.X;
                if (paletteCanvas.ActualWidth < (x + element.ActualWidth))
                {
                    x = (paletteCanvas.ActualWidth - element.ActualWidth);
                }
                if (x < 0)
                    x = 0;
                Canvas.SetTop(element, y);
                Canvas.SetLeft(element, x);
            }
        }

        /// <summary>
        /// The event is static and fires for any text path, but only the selected one moves the
        /// visible text palette.
        /// </summary>
        private void MyTextPath_MyTextPathChanged(object sender, RoutedEventArgs e)
        {
            if (initialized)
            {
                DependencyObject d = sender as DependencyObject;

                if (myCanvas.SelectedElement == d)
                {
                    if (textInputPalette.Visibility == Visibility.Visible)
                    {
                        resize_pallette(textInputPalette);
                    }
                }
            }
        }

        private void textInputPalette_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (textInputPalette.Visibility == Visibility.Visible)
            {
                resize_pallette(textInputPalette);
            }
        }

        private void textInputPalette_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            resize_pallette(textInputPalette);
        }

        /// <summary>
        /// A text just made with the tool gets focus with its words selected, for typing right
        /// away. The flag is then cleared so a later selection of it does not do the same.
        /// Otherwise focus goes to the hand toggle.
        /// </summary>
        private void txtInput_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (txtInput.Visibility == Visibility.Visible)
            {
                MyTextPath myText = myCanvas.SelectedElement as MyTextPath;
                if (myText != null && myText.createdByTools)
                {
                    // ツールバーからテキスト挿入
                    txtInput.SelectAll();
                    txtInput.Focus();
                    myText.createdByTools = false;
                }
                else
                {
                    // テキスト編集
                    if (myCanvas.SelectedElement != null)
                    {
                        chkHand.Focus();
                    }
                }
            }
        }

        private void spotlightPallete_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            resize_pallette(spotlightPallete);
        }

        /// <summary>
        /// Any selection also checks the attribute toggle, which opens that panel.
        /// </summary>
        private void myCanvas_SelectedElementChanged(object sender, PropertyChangedEventArgs e)
        {
            if (myCanvas.SelectedElement != null)
            {
                chkAttr.IsChecked = true;
            }
            // A selected text mark gets the input box, whose Text is bound to the mark's Text. The
            // data context is set first, so the box holds the words when it is shown.
            MyTextPath myText = myCanvas.SelectedElement as MyTextPath;
            textInputPalette.DataContext = myText;
            textInputPalette.Visibility = (myText != null) ? Visibility.Visible : Visibility.Hidden;
        }

        Point startPoint;
        Point originalPoint;
        FrameworkElement border;
        FrameworkElement canvas;
        bool isDown = false;

        /// <summary>
        /// The sender sits two levels below the floating panel, whose parent is the canvas it moves
        /// in. The grab point and the panel's start position are recorded, and the mouse is
        /// captured so moves outside the sender still arrive.
        /// </summary>
        private void Border_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            FrameworkElement b = sender as FrameworkElement;
            FrameworkElement g = b.Parent as FrameworkElement;
            border = g.Parent as FrameworkElement;
            canvas = border.Parent as FrameworkElement;
            isDown = true;
            startPoint = e.GetPosition((border.Parent as FrameworkElement));
            originalPoint.X = Canvas.GetLeft(border);
            originalPoint.Y = Canvas.GetTop(border);
            b.CaptureMouse();
        }

        /// <summary>
        /// The panel keeps the pointer's offset from where it was grabbed and is clamped inside its
        /// canvas. With start (150, 40), origin (100, 20) and pointer (300, 60), it moves to (250,
        /// 40).
        /// </summary>
        private void Border_MouseMove(object sender, MouseEventArgs e)
        {
            if (isDown)
            {
                Point p = e.GetPosition((border.Parent as FrameworkElement));
                double oy = p.Y - (startPoint.Y - originalPoint.Y);
                double ox = p.X - (startPoint.X - originalPoint.X);
                double w = canvas.ActualWidth;
                double h = canvas.ActualHeight;
                if (ox + border.ActualWidth > w)
                {
                    ox = w - border.ActualWidth;
                }
                ox = ox < 0 ? 0 : ox;
                if (oy + border.ActualHeight > h)
                {
                    oy = h - border.ActualHeight;
                }
                oy = oy < 0 ? 0 : oy;
                Canvas.SetTop(border, oy);
                Canvas.SetLeft(border, ox);
            }
        }

        private void Border_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            (sender as FrameworkElement).ReleaseMouseCapture();
            isDown = false;
        }
    }

    /// <summary>
    /// Turns a zoom slider's value z into the scale z/10 of its canvas's ScaleTransform.
    /// </summary>
    public class ZoomScaleConverter : IValueConverter
    {
        /// <summary>
        /// A slider value of 15 gives a scale of 1.5; the zoom setup keeps values between 5 and 20,
        /// giving 0.5 to 2.0.
        /// </summary>
        public object Convert(object value, Type targetType,
            object parameter, System.Globalization.CultureInfo culture)
        {
            return (double)value / 10.0;
        }

        public object ConvertBack(object value, Type targetType,
            object parameter, System.Globalization.CultureInfo culture)
        {
            throw new Exception("The method or operation is not implemented.");
        }
    }
}
