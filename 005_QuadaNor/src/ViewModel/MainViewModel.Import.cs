using H.NotifyIcon;
using ImageEditLib;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.PowerPoint;
using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.IO;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using QuadaNor.Dialog;
using QuadaNor.Model;
using Microsoft.Office.Interop.Word;
using System.Threading;
using System.Linq;
using System.Web;
using QuadaNorLib;
using PowerPoint = Microsoft.Office.Interop.PowerPoint;

namespace QuadaNor.ViewModel
{
    public partial class MainViewModel : ViewModelBase
    {
        /// <summary>
        /// 写真を選択
        /// </summary>
        private void selectPictures()
        {
            Microsoft.Win32.OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog();
            dlg.Filter = Properties.Resources.FileSelectionFilter;
            dlg.Multiselect = true;
            dlg.Title = Properties.Resources.SelectPictures;
            View.Tracker.Send(View.Tracker.ApplyPreset(new GoogleAnalyticsScreenView(null, "selectPictures")));
            bool? result = dlg.ShowDialog(View);
            View.GaSendScreenName();
            if (result == true)
            {
                View.GaSendEvent(View.ScreenName, "SelectFiles", null);
                var files = dlg.FileNames;

                // Check Extension
                bool isMMExt = true;
                bool isImportExt = false;
                if (files != null)
                {
                    // With several files, only multimedia extensions are accepted. An Office or
                    // PDF file can be imported only when it is the only file chosen.
                    if (files.Length > 1)
                    {
                        foreach (var file in files)
                        {
                            FileInfo fi = new FileInfo(file);
                            var ext = fi.Extension.ToLower();
                            bool isThis = DragDropData.IsImageFileExtension(ext) || DragDropData.IsAudioFileExtension(ext) || DragDropData.IsVideoFileExtension(ext);
                            isMMExt &= isThis;
                        }
                    }
                    else
                    {
                        FileInfo fi = new FileInfo(files[0]);
                        var ext = fi.Extension.ToLower();
                        bool isThis = DragDropData.IsImageFileExtension(ext) || DragDropData.IsAudioFileExtension(ext) || DragDropData.IsVideoFileExtension(ext);
                        isMMExt &= isThis;
                        isImportExt = DragDropData.IsOfficeFileExtension(ext);
                    }
                }
                // E120 is raised when any file in a multi-selection is not image, audio or video,
                // or when a single file is none of those and not an importable Office or PDF file.
                if (!isMMExt && !isImportExt)
                {
                    MessageDialog dialog = new MessageDialog(View, Properties.Resources.SelectFileError, "E120", Properties.Resources.SelectFileErrorTitle);
                    dialog.ShowDialog();
                    return;
                }
                if (isImportExt)
                {
                    // Only one file can reach this point, so dlg.FileName is the same as files[0].
                    var ext = Path.GetExtension(dlg.FileName);
                    createStepsFromImportedFile(dlg.FileName, ext);
                    return;
                }

                selectPictureAndVideo(dlg.FileNames);
            }
        }

        /// <summary>
        /// OfficeファイルをPDFに変換(ダイアログ付き)
        /// </summary>
        /// <param name="fileName"></param>
        /// <param name="ext"></param>
        /// <returns></returns>
        private string convertOfficeToPdfWithDialog(string fileName, string ext)
        {
            string pdfFile = null;
            string msg = "";
            string no = "";

            // Create import directory
            if (!ImportDialog.createDirectories(ref msg))
            {
                MessageDialog dialog = new MessageDialog(View, msg, "E115");
                dialog.ShowDialog();
                return null;
            }

            // Reset folder
            ImportDialog.deleteFiles(Properties.Settings.Default.SettingImportTemp);

            // Convert Office to PDF
            BusyDialog busyDialog = new BusyDialog(View, Properties.Resources.ImportConvertOfficeToPdf, (lss, ldd) => { pdfFile = convertOfficeToPdf(fileName, ext, ref msg, ref no); });
            busyDialog.ShowDialog();

            // Show error
            if (string.IsNullOrEmpty(pdfFile))
            {
                MessageDialog dialog = new MessageDialog(View, msg, no);
                dialog.ShowDialog();
            }

            return pdfFile;
        }

        /// <summary>
        /// OfficeファイルをPDFに変換
        /// </summary>
        /// <param name="fileName"></param>
        /// <param name="ext"></param>
        /// <param name="msg"></param>
        /// <param name="no"></param>
        /// <returns></returns>
        private string convertOfficeToPdf(string fileName, string ext, ref string msg, ref string no)
        {
            string pdfFile = null;

            // Check PowerPoint
            bool isPowerPoint = DragDropData.IsPptFileExtension(ext);

            // Check Word
            bool isWord = DragDropData.IsWordFileExtension(ext);

            var nakedName = Path.GetFileNameWithoutExtension(fileName);
            var onlyName = Path.GetFileName(fileName);
            // The PDF goes to the import temp folder under the source file's base name, replacing
            // the Office extension with .pdf. For example, "a.docx" becomes "<temp>\a.pdf".
            var toName = Path.Combine(Properties.Settings.Default.SettingImportTemp, nakedName + ".pdf");

            // Convert PowerPoint to PDF
            if (isPowerPoint)
            {
                PowerPoint.Application pptApl = null;
                PowerPoint.Presentations pptPress = null;
                PowerPoint.Presentation pptPres = null;

                try
                {
                    try
                    {
                        // Check same filename
                        bool isFileAlreadyOpen = false;
                        // A new Application object can attach to a PowerPoint instance that is
                        // already running. That is why open presentations are listed, and why Quit
                        // in the finally block runs only when nothing else is open.
                        pptApl = new PowerPoint.Application();

                        try
                        {
                            Trace.TraceInformation(string.Format("MS PowerPoint Presentations.Count={0}", pptApl.Presentations.Count));
                        }
                        catch { }

                        foreach (Presentation p in pptApl.Presentations)
                        {
                            try
                            {
                                Trace.TraceInformation(string.Format("MS PowerPoint Fullname='{0}'  Name='{1}'",
                                    p.FullName, p.Name));
                            }
                            catch { }

                            // Only the file name is compared, not the full path. A different file
                            // with the same name that is already open in PowerPoint is also
                            // refused with E122.
                            if (onlyName == p.Name)
                            {
                                isFileAlreadyOpen = true;
                            }
                        }
                        // Here the application object is released without Quit, so a PowerPoint
                        // instance the user already had open stays open.
                        if (isFileAlreadyOpen)
                        {
                            Marshal.ReleaseComObject(pptApl);
                            pptApl = null;

                            try
                            {
                                Trace.TraceInformation("MS PowerPoint NG file is already open");
                            }
                            catch { }

                            msg = Properties.Resources.ConvertOfficeSameFileOpenError;
                            no = "E122";
                            return null;
                        }

                        try
                        {
                            Trace.TraceInformation("MS PowerPoint OK new PowerPoint.Application()");
                        }
                        catch { }
                    }
                    catch (Exception err)
                    {
                        try
                        {
                            Trace.TraceError("Error new PowerPoint.Application()\n" + err.ToString());
                        }
                        catch { }

                        msg = Properties.Resources.ConvertOfficePwoerPointError;
                        no = "E123";
                        return null;
                    }

                    pptPress = pptApl.Presentations;
                    try
                    {
                        // Arguments are ReadOnly = true, Untitled = false and WithWindow = false,
                        // so the deck opens read-only with no window.
                        pptPres = pptPress.Open(fileName, MsoTriState.msoTrue, MsoTriState.msoFalse, MsoTriState.msoFalse);

                        try
                        {
                            Trace.TraceInformation(string.Format("PowerPoint opened Fullname='{0}'  Name='{1}'\n", pptPres.FullName, pptPres.Name));
                        }
                        catch { }
                    }
                    catch (Exception err)
                    {
                        try
                        {
                            Trace.TraceError("Error PowerPoint.Open\n" + err.ToString());
                        }
                        catch { }

                        msg = Properties.Resources.ConvertOfficeOpenError;
                        no = "E124";
                        return null;
                    }

                    try
                    {
                        if (pptPres != null)
                        {
                            // A presentation with no slides is rejected before SaveAs. It reports
                            // E125, the same number as a save failure, but with its own message.
                            if (pptPres.Slides.Count == 0)
                            {
                                try
                                {
                                    Trace.TraceError("PowerPoint has no slides.");
                                }
                                catch { }

                                msg = Properties.Resources.ConvertNoSlidesPowerPointError;
                                no = "E125";
                                return null;
                            }
                            pptPres.SaveAs(toName, PpSaveAsFileType.ppSaveAsPDF, MsoTriState.msoTrue);
                            pdfFile = toName;
                            try
                            {
                                Trace.TraceInformation("OK PowerPoint.SaveAs");
                            }
                            catch { }
                        }
                    }
                    catch (Exception err)
                    {
                        try
                        {
                            Trace.TraceError("Error PowerPoint.SaveAs\n" + err.ToString());
                        }
                        catch { }

                        msg = Properties.Resources.ConvertOfficeSaveError;
                        no = "E125";
                        return null;
                    }
                }
                finally
                {
                    if (pptPres != null)
                    {
                        pptPres.Close();
                        Marshal.ReleaseComObject(pptPres);
                        pptPres = null;
                    }

                    if (pptApl != null)
                    {
                        // Quit runs only when no presentations are left, so a user's other open
                        // decks are not closed. The COM reference is released either way.
                        if (pptApl.Presentations.Count == 0)
                        {
                            pptApl.Quit();
                        }
                        Marshal.ReleaseComObject(pptApl);
                        pptApl = null;
                        pptPress = null;
                    }
                }
            }

            // Convert Word to PDF
            if (isWord)
            {
                Microsoft.Office.Interop.Word.Application wrdApl = null;
                Microsoft.Office.Interop.Word.Documents wrdDocs = null;
                Microsoft.Office.Interop.Word.Document wrdDoc = null;

                try
                {
                    try
                    {
                        // Check same filename
                        bool isFileAlreadyOpen = false;
                        // As with PowerPoint, this may attach to a running Word instance. The
                        // open-document check and the Count == 0 test before Quit protect the
                        // user's documents.
                        wrdApl = new Microsoft.Office.Interop.Word.Application();

                        try
                        {
                            Trace.TraceInformation(string.Format("MS WORD Documents.Count={0}", wrdApl.Documents.Count));
                        }
                        catch { }

                        foreach (Document p in wrdApl.Documents)
                        {
                            try
                            {
                                Trace.TraceInformation(string.Format("MS WORD Fullname='{0}'  Name='{1}'",
                                    p.FullName, p.Name));
                            }
                            catch { }

                            // The match is on file name only, so a same-named document from
                            // another folder also blocks the import with E126.
                            if (onlyName == p.Name)
                            {
                                isFileAlreadyOpen = true;
                            }
                        }
                        if (isFileAlreadyOpen)
                        {
                            Marshal.ReleaseComObject(wrdApl);
                            wrdApl = null;
                            try
                            {
                                Trace.TraceInformation("MS WORD NG file is already open");
                            }
                            catch { }

                            msg = Properties.Resources.ConvertOfficeSameFileOpenError;
                            no = "E126";
                            return null;
                        }

                        try
                        {
                            Trace.TraceInformation("MS WORD OK new MsWord.Application()");
                        }
                        catch { }
                    }
                    catch (Exception err)
                    {
                        try
                        {
                            Trace.TraceError("Error new MsWord.Application()\n" + err.ToString());
                        }
                        catch { }

                        msg = Properties.Resources.ConvertOfficeWordError;
                        no = "E127";
                        return null;
                    }

                    wrdDocs = wrdApl.Documents;
                    try
                    {
                        object fn = fileName;
                        object ConfirmConversions = false;
                        object ReadOnly = true;
                        object AddToRecentFiles = false;
                        object Visible = false;

                        object Nothing = System.Type.Missing;
                        object Password = Nothing;
                        object WritePasswordDocument = Nothing;
                        object WritePasswordTemplate = Nothing;
                        object Revert = Nothing;
                        object Format = Nothing;
                        object Encoding = Nothing;
                        object NoEncodingDialog = Nothing;

                        // The file opens read-only and hidden, is not added to recent files and
                        // skips the conversion prompt. Type.Missing leaves every other parameter
                        // at Word's default.
                        wrdDoc = wrdDocs.Open(ref fn,
                            ref ConfirmConversions,
                            ref ReadOnly,
                            ref AddToRecentFiles,
                            ref Password,
                            ref Nothing,
                            ref Revert,
                            ref WritePasswordDocument,
                            ref WritePasswordTemplate,
                            ref Format,
                            ref Encoding,
                            ref Visible,
                            ref Nothing,
                            ref Nothing,
                            ref NoEncodingDialog,
                            ref Nothing);

                        try
                        {
                            Trace.TraceInformation(string.Format("Document opened Fullname='{0}'  Name='{1}'\n", wrdDoc.FullName, wrdDoc.Name));
                        }
                        catch { }
                    }
                    catch (Exception err)
                    {
                        try
                        {
                            Trace.TraceError("Error wrdDocs.Open\n" + err.ToString());
                        }
                        catch { }

                        msg = Properties.Resources.ConvertOfficeOpenError;
                        no = "E128";
                        return null;
                    }

                    try
                    {
                        if (wrdDoc != null)
                        {
                            object Nothing = System.Type.Missing;
                            object FileName = toName;
                            object FileFormat = Microsoft.Office.Interop.Word.WdSaveFormat.wdFormatPDF;
                            object LockComments = Nothing;
                            object Password = Nothing;
                            object AddToRecentFiles = Nothing;
                            object WritePassword = Nothing;
                            object ReadOnlyRecommended = Nothing;
                            object EmbedTrueTypeFonts = Nothing;
                            object SaveNativePictureFormat = Nothing;
                            object SaveFormsData = Nothing;
                            object SaveAsAOCELetter = Nothing;
                            object Encoding = Nothing;
                            object InsertLineBreaks = Nothing;
                            object AllowSubstitutions = Nothing;
                            object LineEnding = Nothing;
                            object AddBiDiMarks = Nothing;
                            object CompatibilityMode = Nothing;
                            wrdDoc.SaveAs2(ref FileName,
                                ref FileFormat, ref LockComments, ref Password,
                                ref AddToRecentFiles, ref WritePassword, ref ReadOnlyRecommended,
                                ref EmbedTrueTypeFonts, ref SaveNativePictureFormat, ref SaveFormsData,
                                ref SaveAsAOCELetter, ref Encoding, ref InsertLineBreaks,
                                ref AllowSubstitutions, ref LineEnding, ref AddBiDiMarks, ref CompatibilityMode);

                            pdfFile = toName;

                            try
                            {
                                Trace.TraceInformation("OK wrdDoc.SaveAs");
                            }
                            catch { }
                        }
                    }
                    catch (Exception err)
                    {
                        try
                        {
                            Trace.TraceError("Error wrdDoc.SaveAs\n" + err.ToString());
                        }
                        catch { }

                        msg = Properties.Resources.ConvertOfficeSaveError;
                        no = "E129";
                        return null;
                    }
                }
                finally
                {
                    if (wrdDoc != null)
                    {
                        object Nothing = System.Type.Missing;
                        wrdDoc.Close(ref Nothing, ref Nothing, ref Nothing);
                        Marshal.ReleaseComObject(wrdDoc);
                        wrdDoc = null;
                    }

                    if (wrdApl != null)
                    {
                        // Word is quit only when no documents are left open, so documents the user
                        // had open stay open.
                        if (wrdApl.Documents.Count == 0)
                        {
                            object Nothing = System.Type.Missing;
                            wrdApl.Quit(ref Nothing, ref Nothing, ref Nothing);
                        }
                        Marshal.ReleaseComObject(wrdApl);
                        wrdApl = null;
                        wrdDocs = null;
                    }
                }
            }
            return pdfFile;
        }

        /// <summary>
        /// PDFを画像に変換
        /// </summary>
        /// <param name="fileName"></param>
        /// <returns></returns>
        private IxranexImage[] convertPdfToImage(string fileName)
        {
            string msg = "";
            string log1 = "";
            string log2 = "";
            int exitCode = 0;
            int numPages = 0;
            string password = null;

            // Create import directory

            if (!ImportDialog.createDirectories(ref msg))
            {
                MessageDialog dialog = new MessageDialog(View, msg, "E116");
                dialog.ShowDialog();
                return null;
            }
            // Check PDF
            BusyDialog busyDialog = new BusyDialog(View, Properties.Resources.ImportConvertPdfCheck, (lss, ldd) => {
                BackgroundWorker worker = lss as BackgroundWorker;
                var param = "\"" + fileName + "\"" +
                " \"" + Properties.Settings.Default.SettingImportTemp + "\"" +
                " -pdfinfo";

                // Windows versions below 10 use the W7 converter, and 10 or later use the UWP one.
                // Both take the same argument string and report the same exit codes and log.
                if (System.Environment.OSVersion.Version.Major < 10)
                {
                    exitCode = doConvertByW7(worker, param, out log1);
                }
                else
                {
                    exitCode = doConvertByUwp(worker, param, out log1);
                }
            });
            busyDialog.ShowDialog();

            // Exit code 102 from the -pdfinfo check is treated as "password required". Only that
            // code starts the password prompt, and any other nonzero code falls through to E117.
            if (exitCode == 102)
            {
                // The user gets up to three password tries. Cancelling any prompt aborts the
                // import with no message, and three wrong tries end in E121.
                for(int cnt=0; cnt<3; cnt++)
                {
                    // Input PDF password
                    PasswordDialog dlg = new PasswordDialog(View);
                    if(dlg.ShowDialog()==true)
                    {
                        password = dlg.Password;
                        // Backslashes count on the command line only before a quote, so only runs
                        // before a quote or the closing quote (the end) are doubled, first; then
                        // each quote is escaped. Doubling every backslash changes the password.
                        password = System.Text.RegularExpressions.Regex.Replace(password, @"(\\+)(?=""|\z)", "$1$1");
                        password = password.Replace("\"", "\\\"");

                        busyDialog = new BusyDialog(View, Properties.Resources.ImportConvertPdfCheck, (lss, ldd) => {
                            BackgroundWorker worker = lss as BackgroundWorker;
                            var param = "\"" + fileName + "\"" +
                            " \"" + Properties.Settings.Default.SettingImportTemp + "\"" +
                            " -password \"" + password + "\"" +
                            " -pdfinfo";

                            if (System.Environment.OSVersion.Version.Major < 10)
                            {
                                exitCode = doConvertByW7(worker, param, out log1);
                            }
                            else
                            {
                                exitCode = doConvertByUwp(worker, param, out log1);
                            }
                        });
                        busyDialog.ShowDialog();
                        if (exitCode == 0)
                        {
                            break;
                        }
                        continue;
                    }
                    else
                    {
                        return null;
                    }
                }

                if (exitCode != 0)
                {
                    MessageDialog dialog1 = new MessageDialog(View, Properties.Resources.ImportConvertPdfPasswordError, "E121");
                    dialog1.ShowDialog();
                    return null;
                }
            }

            if (exitCode != 0)
            {
                MessageDialog dialog = new MessageDialog(View, Properties.Resources.ImportConvertPdfCheckError, "E117");
                dialog.ShowDialog();
                return null;
            }

            // Get page count
            string[] lines = log1.Split('\n');
            numPages = -1;
            foreach (string line in lines)
            {
                if (line.StartsWith("PDF-Info: TotalPagesCount:"))
                {
                    if (!int.TryParse(line.Substring("PDF-Info: TotalPagesCount:".Length), out numPages))
                    {
                        return null;
                    }
                }
            }
            if (numPages < 0)
            {
                return null;
            }

            if (numPages > Const.MaxImportPages)
            {
                MessageDialog messageDialog = new MessageDialog(View, string.Format(Properties.Resources.ImportTooManyPages, Const.MaxImportPages.ToString()), "W018", Properties.Resources.MessageWarning);
                messageDialog.ShowDialog();
            }

            // Convert PDF to images
            busyDialog = new BusyDialog(View, Properties.Resources.ImportComvertPdfToImage, (lss, ldd) => {
                BackgroundWorker worker = lss as BackgroundWorker;
                string param;
                if (string.IsNullOrEmpty(password))
                {
                    param = "\"" + fileName + "\"" +
                    " \"" + Properties.Settings.Default.SettingImportTemp + "\"";
                }
                else
                {
                    param = "\"" + fileName + "\"" +
                    " \"" + Properties.Settings.Default.SettingImportTemp + "\"" +
                    " -password \"" + password + "\"";
                }

                if (System.Environment.OSVersion.Version.Major < 10)
                {
                    exitCode = doConvertByW7(worker, param, out log2);
                }
                else
                {
                    exitCode = doConvertByUwp(worker, param, out log2);
                }
            },false);
            busyDialog.ShowDialog();

            if (exitCode != 0)
            {
                MessageDialog dialog = new MessageDialog(View, Properties.Resources.ImportComvertPdfToImageError, "E118");
                dialog.ShowDialog();
                return null;
            }

            // Read all images
            bool err = false;
            Exception ex = null;
            IxranexImage[] items = null;
            busyDialog = new BusyDialog(View, Properties.Resources.ImportConvertReadingImage, (lss, ldd) => {
                BackgroundWorker worker = lss as BackgroundWorker;
                worker.ReportProgress(0);
                try
                {
                    // The array is capped at Const.MaxImportPages, so extra pages are dropped
                    // without comment. The W018 warning shown earlier is the user's only notice of
                    // this.
                    items = new IxranexImage[numPages > Const.MaxImportPages ? Const.MaxImportPages : numPages];
                    for (var cnt = 0; cnt < numPages && cnt < Const.MaxImportPages; cnt++)
                    {
                        // Page images are read as 001.jpeg, 002.jpeg and so on, with the page
                        // number starting at 1 and padded to three digits. This is the naming the
                        // converter output in the import temp folder must follow. A missing file
                        // throws, and the catch below turns that into E118 for the whole import.
                        Stream stream = new MemoryStream(File.ReadAllBytes(Path.Combine(Properties.Settings.Default.SettingImportTemp, string.Format("{0:d3}.jpeg", cnt + 1))));
                        var bitmapSrc = new BitmapImage();
                        bitmapSrc.BeginInit();
                        // OnLoad decodes the whole image during EndInit. That lets the stream be
                        // closed right after, and Freeze lets the bitmap be used from the UI
                        // thread even though it was built on the worker thread.
                        bitmapSrc.CacheOption = BitmapCacheOption.OnLoad;
                        bitmapSrc.StreamSource = stream;
                        bitmapSrc.EndInit();
                        bitmapSrc.Freeze();
                        stream.Close();
                        items[cnt] = new IxranexImage(bitmapSrc);
                        // Progress is scaled by the full page count, not the capped one. With a
                        // cap of 50 and 200 pages, the bar stops near 25% and then jumps to 100 at
                        // the end.
                        worker.ReportProgress(100 * (cnt + 1) / numPages);
                    }
                }
                catch (Exception e)
                {
                    err = true;
                    ex = e;
                }
                worker.ReportProgress(100);

            },false);
            busyDialog.ShowDialog();
            if (err)
            {
                try
                {
                    Trace.TraceError("Error ImportConvertReadingImage\n" + ex.ToString());
                }
                catch { }
                MessageDialog dialog = new MessageDialog(View, Properties.Resources.ImportComvertPdfToImageError, "E118");
                dialog.ShowDialog();
                return null;
            }

            return items;
        }

        /// <summary>
        /// UWPでPDF→JPEG変換
        /// </summary>
        /// <param name="worker"></param>
        /// <param name="param"></param>
        /// <param name="log"></param>
        /// <returns></returns>
        private int doConvertByUwp(BackgroundWorker worker, string param, out string log)
        {
            worker.ReportProgress(0);
            bool done = false;
            Pdf2ImgUwpPgm pdf2ImgUwpPgm = new Pdf2ImgUwpPgm();
            pdf2ImgUwpPgm.PropertyChanged += (sender, e) =>
            {
                var ff = sender as Pdf2ImgUwpPgm;

                if (e.PropertyName == "Finished")
                {
                    if (ff.Finished)
                        done = true;
                }
                else if (e.PropertyName == "Progress")
                {
                    // Converter progress is passed straight on to the worker, so it must stay
                    // within the 0 to 100 range that ReportProgress expects.
                    worker.ReportProgress(pdf2ImgUwpPgm.Progress);
                }
            };
            pdf2ImgUwpPgm.Execute(param);
            // This blocks the BusyDialog worker thread by polling every 200 ms until the converter
            // raises Finished. If Finished never becomes true, the loop never ends.
            while (!done)
            {
                Thread.Sleep(200);
            }
            worker.ReportProgress(100);
            if (pdf2ImgUwpPgm.ExitCode != 0)
            {
                try
                {
                    Trace.TraceError(string.Format("UWP ERROR Exit Code:{0}\n{1}", pdf2ImgUwpPgm.ExitCode, pdf2ImgUwpPgm.Log));
                }
                catch { }
            }
            log = pdf2ImgUwpPgm.Log;
            return pdf2ImgUwpPgm.ExitCode;
        }

        /// <summary>
        /// W7でPDF→JPEG変換
        /// </summary>
        /// <param name="worker"></param>
        /// <param name="param"></param>
        /// <param name="log"></param>
        /// <returns></returns>
        private int doConvertByW7(BackgroundWorker worker, string param, out string log)
        {
            worker.ReportProgress(0);
            bool done = false;
            var pdf2ImgW7Pgm = new Pdf2ImgW7Pgm();
            pdf2ImgW7Pgm.PropertyChanged += (sender, e) =>
            {
                var ff = sender as Pdf2ImgW7Pgm;

                if (e.PropertyName == "Finished")
                {
                    if (ff.Finished)
                        done = true;
                }
                else if (e.PropertyName == "Progress")
                {
                    // Converter progress is passed straight on to the worker, so it must stay
                    // within the 0 to 100 range that ReportProgress expects.
                    worker.ReportProgress(pdf2ImgW7Pgm.Progress);
                }
            };
            pdf2ImgW7Pgm.Execute(param);
            // This blocks the worker thread, polling every 200 ms until Finished is raised. It has
            // no timeout.
            while (!done)
            {
                Thread.Sleep(200);
            }
            worker.ReportProgress(100);
            if (pdf2ImgW7Pgm.ExitCode != 0)
            {
                try
                {
                    Trace.TraceError(string.Format("W7 ERROR Exit Code:{0}\n{1}", pdf2ImgW7Pgm.ExitCode, pdf2ImgW7Pgm.Log));
                }
                catch { }
            }
            log = pdf2ImgW7Pgm.Log;
            return pdf2ImgW7Pgm.ExitCode;
        }
       
        /// <summary>
        /// インポート
        /// </summary>
        /// <param name="manual"></param>
        /// <param name="fileName"></param>
        public void importOffice(IxranexManual manual, string fileName)
        {
            var ext = Path.GetExtension(fileName);
            IxranexImage[] ixranexImages = null;
            
            if (DragDropData.IsPdfFileExtension(ext))
            {
                ixranexImages = convertPdfToImage(fileName);
            }
            else
            {
                var pdfFile = convertOfficeToPdfWithDialog(fileName, ext);
                if (!string.IsNullOrEmpty(pdfFile))
                {
                    ixranexImages = convertPdfToImage(pdfFile);
                }
            }
            // Step titles are plain numbers starting at 1. For a new manual, the first page
            // becomes the cover image and title, so page 2 is titled "1".
            int no = 1;
            if (ixranexImages != null && manual != null)
            {
                // aNewManual stands for the "create new" entry. A fresh IxranexManual replaces it,
                // and the passed object is never filled in.
                if (manual is aNewManual)
                {
                    // 新規
                    manual = newManual();
                    bool first = true;
                    foreach (var image in ixranexImages)
                    {
                        if (first)
                        {
                            manual.Image = image;
                            first = false;
                            manual.Title = Path.GetFileNameWithoutExtension(fileName);
                        }
                        else
                        {
                            var step = new IxranexStep(manual);
                            step.Image = image;
                            step.Title = no.ToString();
                            no++;
                            manual.Steps.Add(step);
                        }
                    }
                    addNewManual(manual);
                }
                else if (manual.Steps != null)
                {
                    foreach (var image in ixranexImages)
                    {
                        var step = new IxranexStep(manual);
                        step.Image = image;
                        step.Title = no.ToString();
                        no++;
                        manual.Steps.Add(step);
                    }
                }
            }
            // The temp folder is cleared on every path, including failures, so page images don't
            // carry over into the next import.
            ImportDialog.deleteFiles(Properties.Settings.Default.SettingImportTemp);
        }

        /// <summary>
        /// A new manual of the selected room, with no steps yet and in none of the lists
        /// (importOffice and createManual).
        /// </summary>
        private IxranexManual newManual()
        {
            var manual = new IxranexManual();
            manual.RoomId = SelectedRoom.Id;
            if (CultureInfo.CurrentUICulture.Name.StartsWith("ja"))
                manual.Language = "ja";
            else
                manual.Language = "en";
            manual.Steps = new StepCollection();
            manual.Content_lastedit = manual.Org_content_lastedit = DateTime.UtcNow;
            manual.Owner_id = User.Id;
            manual.Editors_size = 1;
            return manual;
        }

        private void addNewManual(IxranexManual manual)
        {
            // The new manual goes at index 1 of Manuals, after the entry at 0, but at
            // index 0 of _manuals. The two lists are offset by one.
            Manuals.Insert(1, manual);
            _manuals.Insert(0, manual);
            setRoomCount(manual, 1);
        }

        private void selectPictureAndVideo(string[] fileNames)
        {
            IxranexStep[] aNewSteps = new IxranexStep[fileNames.Length];
            for (int i = 0; i < fileNames.Length; ++i)
            {
                var fileName = fileNames[i];
                var fi = new System.IO.FileInfo(fileName);
                var filename = fi.Name;
                var ext = fi.Extension;

                bool fExt = false;
                bool fExtNoMediaPlayer = false;
                bool ok = false;

                if (DragDropData.IsImageFileExtension(ext))
                {
                    // 画像ファイル
                    System.Windows.Media.Imaging.BitmapSource img = null;
                    try
                    {
                        img = DragDropData.GetNoTransparentImage(fileName);
                        ok = true;
                    }
                    catch
                    {
                    }
                    if (ok)
                    {
                        aNewSteps[i] = new IxranexStep(SelectedManual);
                        aNewSteps[i].Image = new IxranexImage(img);
                        // Each file yields at most one step. Steps are added in selection order,
                        // and files that fail leave a null entry in aNewSteps.
                        Steps.Add(aNewSteps[i]);
                    }
                }
                // These are separate ifs, not else-ifs. An extension in more than one category
                // could make a second step for the same file.
                if(DragDropData.IsAudioFileExtension(ext))
                {
                    // 音楽ファイル
                    IxranexAudio mp3 = null;
                    try
                    {
                        mp3 = new IxranexAudio(fileName);
                        ok = true;
                    }
                    catch
                    {
                    }
                    if (ok)
                    {
                        aNewSteps[i] = new IxranexStep(SelectedManual);
                        aNewSteps[i].Audio = mp3;
                        Steps.Add(aNewSteps[i]);
                    }
                }
                if (DragDropData.IsVideoFileExtension(ext))
                {
                    // ビデオファイル
                    IxranexVideo img = null;
                    BitmapSource imgSrc = null;

                    var cs = View.Cursor;
                    View.Cursor = Cursors.Wait;

                    try
                    {
                        var mmfc = new MultiMediaFileChecker(fileName);
                        // A missing media player takes priority over other checks and gets its own
                        // message, FileSelectionError7.
                        if (mmfc.NoMediaPlayer)
                        {
                            fExtNoMediaPlayer = mmfc.NoMediaPlayer;
                        }
                        else if (!mmfc.IsTooShort && !mmfc.IsOpenErr && mmfc.HasVideo)
                        {
                            if (CheckVideoFile(mmfc))
                            {
                                img = new IxranexVideo(fileName, mmfc);
                                imgSrc = mmfc.ImageData;
                                ok = true;
                            }
                            else
                            {
                                // A video that opens but fails CheckVideoFile gets an error
                                // message that depends on whether the group has the movie option.
                                fExt = true;
                            }
                        }
                    }
                    catch
                    {
                    }
                    // The cursor is restored after the try/catch, so it comes back even when the
                    // video check throws.
                    View.Cursor = cs;
                    if (ok)
                    {
                        aNewSteps[i] = new IxranexStep(SelectedManual);
                        aNewSteps[i].Video = img;
                        Steps.Add(aNewSteps[i]);
                        if (imgSrc != null)
                        {
                            aNewSteps[i].Image = new IxranexImage(imgSrc);
                            aNewSteps[i].Image.GenerateThumbnail();
                        }
                    }
                }
                if (!ok)
                {
                    // 3種類以外の画像ファイル
                    String errMsg = "";
                    // The error checks run from most specific to least. Image failures come first,
                    // then no media player, then a rejected video, then generic video and audio
                    // failures, and finally any other extension.
                    if (DragDropData.IsImageFileExtension(ext))
                    {
                        errMsg = String.Format(Properties.Resources.FileSelectionError1, filename);
                    }
                    else if (fExtNoMediaPlayer)
                    {
                        errMsg = Properties.Resources.FileSelectionError7;
                    }
                    else if (fExt)
                    {
                        if (Group.Has_movie_option)
                            errMsg = String.Format(Properties.Resources.FileSelectionError5, filename);
                        else
                            errMsg = String.Format(Properties.Resources.FileSelectionError6, filename);
                    }
                    else if (DragDropData.IsVideoFileExtension(ext))
                    {
                        errMsg = String.Format(Properties.Resources.FileSelectionError2, filename);
                    }
                    else if (DragDropData.IsAudioFileExtension(ext))
                    {
                        errMsg = String.Format(Properties.Resources.FileSelectionError3, filename);
                    }
                    else
                    {
                        errMsg = String.Format(Properties.Resources.FileSelectionError4, filename);
                    }
                    MessageDialog dialog = new MessageDialog(View, errMsg, "E030");
                    dialog.ShowDialog();
                }
            }
        }
    }
}
