/*
 * Converts a range of PDF pages into JPEG files in an output folder, run as a command-line
 * program. The constructor parses and checks the arguments, creates the output folder, and records
 * the first problem as a numeric result code. process runs the asynchronous conversion only while
 * that code is still zero, then prints the message that matches the final code. processAsync opens
 * the file and folder through Windows storage, loads the PdfDocument and resolves the page range.
 * It renders each page, scales it with setSize to fit the maximum size and writes it as JPEG, and
 * the shared rc field carries any failure out to Main as the exit code.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.IO;
using Windows.Data.Pdf;
using Windows.Storage;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;

namespace Pdf2ImgUwp
{
    class Program
    {
        /// <summary>
        /// Returns the result code from process as the exit code, so 0 means no step failed.
        /// </summary>
        static int Main(string[] args)
        {
            MyPdf2Img mpdfi = new MyPdf2Img(args);
            return mpdfi.process();
        }
    }

    public class MyPdf2Img
    {
        /// <summary>
        /// Result code written by the constructor and processAsync and read by process: 0 means no
        /// failure, 1 to 22 index p_error, and 100 or more index e_error after subtracting 100, so
        /// 111 prints e_error[11].
        /// </summary>
        private int rc = 0;
        private string[] args;
        private string inputFile;
        private string outputFolder;
        private bool pdfInfo=false;
        private string password=null;
        private Exception exception=null;

        /// <summary>
        /// Composite format string applied to the 1-based page number; with this default, page 7 is
        /// written as 007.jpeg.
        /// </summary>
        private string outputName="{0:d3}.jpeg";
        /// <summary>
        /// Default bounding box in pixels; setSize shrinks a rendered page to fit it while keeping
        /// the aspect ratio, and never enlarges one.
        /// </summary>
        private int max_width=960;
        private int max_height=960;
        /// <summary>
        /// -1 marks a bound not given on the command line; processAsync replaces it with 1 or the
        /// page count.
        /// </summary>
        private int startPage=-1;
        private int stopPage = -1;
        /// <summary>
        /// Caps how many pages one run visits, counted from startPage even when stopPage lies
        /// further on.
        /// </summary>
        private int max_num_pages = 100;

        /// <summary>
        /// Compared with the HResult thrown by PdfDocument.LoadFromFileAsync to tell a password
        /// failure from a generic failure.
        /// </summary>
        const int WrongPassword = unchecked((int)0x8007052B);
        const int GenericFail = unchecked((int)0x80004005);

        /// <summary>
        /// Messages for constructor codes, indexed directly by rc; several codes share the same
        /// text.
        /// </summary>
        private string[] p_error = { "no error",
            "number of parameters is less than 2.",
            "secified input file does not exist.",
            "can not access to output folder.",
            "output folder is wrong.",
            "output folder is wrong.",
            "output folder path is too long.",
            "output folder is not found.",
            "output folder io error.",
            "output folder is wrong.",
            "output folder error.",
            "maxsize parameter is bad.",
            "maxsize parameter is bad.",
            "maxsize parameter is bad.",
            "name parameter is bad.",
            "from parameter is bad.",
            "from parameter is bad.",
            "to parameter is bad.",
            "to parameter is bad.",
            "password parameter is bad.",
            "maxnumpages parameter is bad.",
            "maxnumpages parameter is bad.",
            "bad parameter",
        };
        /// <summary>
        /// Messages for processAsync codes, indexed by rc minus 100.
        /// </summary>
        private string[] e_error = { "inputPdf StorageFile.GetFileFromPathAsync error",
            "outputFolder StorageFolder.GetFolderFromPathAsyn",
            "inputPdf PdfDocument.LoadFromFileAsync error(WrongPassword)",
            "inputPdf PdfDocument.LoadFromFileAsync error(GenericFail)",
            "inputPdf PdfDocument.LoadFromFileAsync error(Exception)",
            "parameter error",
            "parameter error",
            "parameter error",
            "encoder.FlushAsync() error",
            "encoder.FlushAsync() error2",
            "exception in process",
            "inputPdf is null",
            "exception in pdfInfo",
            "",
            "",
            "",
        };

        /// <summary>
        /// Reads args as input PDF, output folder, then options; it stops at the first problem,
        /// leaving its code in rc and any fields not yet reached at their defaults.
        /// </summary>
        public MyPdf2Img(string[] _args)
        {
            args = _args;

            if (args.Length < 2) { rc = 1; return; }
            inputFile = args[0];
            // The input must exist before anything else is checked; its path is then made
            // absolute, and processAsync opens the file by this full name.
            if (!File.Exists(inputFile)) { rc = 2; return; }
            FileInfo fi = new FileInfo(inputFile);
            inputFile = fi.FullName;
            outputFolder = args[1];

            // The catch clauses list derived exceptions before their bases (ArgumentNullException
            // before ArgumentException, PathTooLongException and DirectoryNotFoundException before
            // IOException) so each gets its own code; moving a base type higher would hide the
            // derived ones.
            try
            {
                // CreateDirectory also succeeds for a folder that already exists, so an existing
                // output folder is reused.
                DirectoryInfo di = Directory.CreateDirectory(outputFolder);
                outputFolder = di.FullName;
            }
            catch (UnauthorizedAccessException e) { exception = e; rc = 3; return; }
            catch (ArgumentNullException e) { exception = e; rc = 4; return; }
            catch (ArgumentException e) { exception = e; rc = 5; return; }
            catch (PathTooLongException e) { exception = e; rc = 6; return; }
            catch (DirectoryNotFoundException e) { exception = e; rc = 7; return; }
            catch (IOException e) { exception = e; rc = 8; return; }
            catch (NotSupportedException e) { exception = e; rc = 9; return; }
            catch (Exception e) { exception = e; rc = 10; return; }

            // Options start at index 2 and are matched case-insensitively; each handler advances i
            // past the values it consumes, and an unrecognised word stops parsing with code 22.
            for (int i = 2; i < args.Length; ++i)
            {
                if (args[i].ToLower() == "-maxsize")
                {
                    // -maxsize needs two following values, width then height; for example -maxsize
                    // 800 600 sets a box 800 wide and 600 high.
                    if(i+2<args.Length)
                    {
                        string max_widths = args[i + 1];
                        string max_heights = args[i + 2];
                        if (!int.TryParse(max_widths, out max_width)) { rc = 11; return; }
                        if (!int.TryParse(max_heights, out max_height)) { rc = 12; return; }
                    }
                    else { rc = 13; return; }
                    i = i + 2;
                }
                else if (args[i].ToLower() == "-name")
                {
                    if (i + 1 < args.Length)
                    {
                        // The value is taken as is; a name with no {0} placeholder makes every
                        // page write the same file, each replacing the last.
                        string outputNames = args[i + 1];
                        outputName = outputNames;
                    }
                    else { rc = 14; return; }
                    i = i + 1;
                }else if(args[i].ToLower() == "-from")
                {
                    if(i+1 < args.Length)
                    {
                        // The page number is only checked for being an integer here; range checks
                        // against the page count wait until processAsync has loaded the document.
                        if (!int.TryParse(args[i + 1], out startPage)) { rc = 15; return; }
                    }
                    else { rc = 16; return; }
                    i = i + 1;
                }
                else if(args[i].ToLower() == "-to")
                {
                    if(i+1 < args.Length)
                    {
                        if (!int.TryParse(args[i + 1], out stopPage)) { rc = 17; return; }
                    }
                    else { rc = 18; return; }
                    i = i + 1;
                }
                else if(args[i].ToLower() == "-pdfinfo")
                {
                    // -pdfinfo takes no value, so i is not advanced.
                    pdfInfo = true;
                }else if(args[i].ToLower() == "-password")
                {
                    if (i + 1 < args.Length)
                    {
                        password = args[i + 1];
                    }
                    else { rc = 19; return; }
                    i = i + 1;
                }
                else if (args[i].ToLower()== "-maxnumpages")
                {
                    if(i+1 < args.Length)
                    {
                        if (!int.TryParse(args[i + 1], out max_num_pages)) { rc = 20; return; }
                    }
                    else { rc = 21; return; }
                    i = i + 1;
                }
                else { rc = 22; return; }
            }
        }

        /// <summary>
        /// Runs the conversion only if parsing left rc at 0, blocking on processAsync because Main
        /// is synchronous; processAsync catches its own failures into rc, so afterwards one code
        /// selects both the message and the return value.
        /// </summary>
        public int process()
        {

            if (rc == 0)
            {
                processAsync().GetAwaiter().GetResult();
            }

            if (rc != 0)
            {
                // Codes below 100 come from the constructor and index p_error; the rest index
                // e_error offset by 100.
                if (rc < 100) { Console.WriteLine(string.Format(p_error[rc])); }
                else { Console.WriteLine(string.Format(e_error[rc - 100])); }
            }
            Console.WriteLine(rc == 0 ? "Success" : string.Format("Failure({0})", rc));
            return rc;
        }


        /// <summary>
        /// Opens the input and output through Windows storage, loads the document and renders each
        /// page in the resolved range; any failure sets rc and returns at once, so pages already
        /// written stay on disk.
        /// </summary>
        private async Task processAsync()
        {
            StorageFile pdffile;
            PdfDocument doc;
            StorageFolder folder;

            try { pdffile = await StorageFile.GetFileFromPathAsync(inputFile); }
            catch (Exception e) { exception = e; rc = 100; return; }

            try { folder = await StorageFolder.GetFolderFromPathAsync(outputFolder); }
            catch (Exception e) { exception = e; rc = 101; return; }

            try {
		// An empty or missing password uses the overload without one.
		if (string.IsNullOrEmpty(password)) { doc = await PdfDocument.LoadFromFileAsync(pdffile); }
		else { doc = await PdfDocument.LoadFromFileAsync(pdffile, password); }
	    }
            catch (Exception e)
            {
                // The HResult decides the code: WrongPassword gives 102, GenericFail 103, anything
                // else 104.
                switch (e.HResult)
                {
                    case GenericFail: exception = e; rc = 103; break;
                    case WrongPassword: exception = e; rc = 102; break;
                    default: exception = e; rc = 104; break;
                }
                return;
            }
            if (doc == null) { rc = 111; return; }

            // Unset bounds widen to the whole document; with 10 pages and only -from 4 given,
            // pages 4 to 10 are processed.
            if (startPage < 0) { startPage = 1; }
            if (stopPage < 0) { stopPage = (int)doc.PageCount; }
            if (startPage > stopPage) { rc = 105; return; }
            if (startPage > (int)doc.PageCount) { rc = 106; return; }
            if (stopPage > (int)doc.PageCount) { rc = 107; return; }

            if (pdfInfo) { Console.WriteLine(string.Format("PDF-Info: TotalPagesCount: {0}", (int)doc.PageCount)); }

            int i = startPage;

            // Stops at stopPage or after max_num_pages pages, whichever comes first; with -from 1
            // -to 250 and the default cap, pages 1 to 100 are rendered.
            for (int num_pages=0; i <= stopPage && num_pages < max_num_pages; ++i, ++num_pages)
            {
                // In -pdfinfo mode each page's size is only printed and no image is written;
                // continue skips the progress line, though the page still counts toward
                // max_num_pages.
                if (pdfInfo)
                {
                    // Page numbers are 1-based, while GetPage takes a zero-based index.
                    uint j = (uint)(i - 1);
                    try
                    {
                        using (var page = doc.GetPage(j))
                        {
                            Console.WriteLine(string.Format("PDF-Info: Page {0} {1} {2}", i, page.Size.Width, page.Size.Height));
                        }
                    }
                    catch (Exception e) { exception = e; rc = 112; return; }
                    continue;
                }
                var pageIndex = (uint)(i - 1);

                try
                {

                    using (var page = doc.GetPage(pageIndex))
                    {
                        // This first render lets BitmapDecoder read the page's pixel size and DPI,
                        // which choose between the two output paths below.
                        var stream = new InMemoryRandomAccessStream();
                        await page.RenderToStreamAsync(stream);
                        // Page 12 with the default name becomes 012.jpeg; an existing file of that
                        // name is replaced.
                        string outputName1 = string.Format(outputName, i);
                        var file = await folder.CreateFileAsync(outputName1, CreationCollisionOption.ReplaceExisting);

                        var decoder = await BitmapDecoder.CreateAsync(stream);
                        uint rw;
                        uint rh;

                        // A page that needs no scaling and is already at 96 DPI is rendered again as
                        // JPEG and copied byte for byte, skipping the decode and re-encode; any
                        // other page goes through the transform and encoder below.
                        if (!setSize(decoder, max_width, max_height, out rw, out rh) && decoder.DpiX == 96 && decoder.DpiY == 96)
                        {
                            // The copy path renders a second time into a fresh stream, this time
                            // asking for JPEG output, so the bytes can go straight to the file.
                            stream = new InMemoryRandomAccessStream();
                            await page.RenderToStreamAsync(stream, new PdfPageRenderOptions { BitmapEncoderId = BitmapEncoder.JpegEncoderId });
                            var s2 = await file.OpenAsync(FileAccessMode.ReadWrite);
                            using (var x2 = s2)
                            {
                                var b2 = new Windows.Storage.Streams.Buffer((uint)stream.Size);
                                // Seeks to 0 so the read starts at the beginning of the rendered
                                // image, whose full length sized the buffer.
                                stream.Seek(0);

                                await stream.ReadAsync(b2, (uint)stream.Size, InputStreamOptions.None);
                                await x2.WriteAsync(b2);
                                b2 = null;
                            }
                            s2 = null;
                        }
                        else
                        {
                            var s2 = await file.OpenAsync(FileAccessMode.ReadWrite);
                            using (var x2 = s2)
                            {
                                // Scales to the size computed by setSize with cubic interpolation
                                // and converts colours to sRGB while reading pixels, keeping the
                                // decoder's pixel format and alpha mode for the encoder.
                                var t = new BitmapTransform();
                                t.ScaledWidth = rw;
                                t.ScaledHeight = rh;
                                t.InterpolationMode = BitmapInterpolationMode.Cubic;
                                var oldpix = await decoder.GetPixelDataAsync(decoder.BitmapPixelFormat,
                                    decoder.BitmapAlphaMode, t, ExifOrientationMode.RespectExifOrientation, ColorManagementMode.ColorManageToSRgb);

                                var encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.JpegEncoderId, x2);
                                // The output is tagged 96 DPI whatever the rendered DPI was.
                                encoder.SetPixelData(decoder.BitmapPixelFormat,
                                    decoder.BitmapAlphaMode, rw, rh, 96, 96, oldpix.DetachPixelData());
                                encoder.IsThumbnailGenerated = true;

                                try
                                {
                                    await encoder.FlushAsync();
                                }
                                catch (Exception e)
                                {
                                    // On this one HResult the thumbnail is dropped and the second
                                    // flush below writes the image without it; any other
                                    // first-flush failure ends with 108, and a failing retry with
                                    // 109.
                                    if (e.HResult == unchecked((int)0x88982F81)) { encoder.IsThumbnailGenerated = false; }
                                    else { exception = e; rc = 108; return; }
                                }

                                if (!encoder.IsThumbnailGenerated)
                                {
                                    try
                                    {
                                        await encoder.FlushAsync();
                                    }
                                    catch (Exception e)
                                    {
                                        exception = e; rc = 109; return;
                                    }
                                }
                                oldpix = null;
                                encoder = null;
                            }
                            s2 = null;

                        }

                        stream = null;
                        decoder = null;
                    }
                }
                catch (Exception e) { exception = e; rc = 110; return; }
                // Percent of the range done after this page, using integer division; for pages 3
                // to 7, page 3 prints 20 % and page 7 prints 100 %.
                Console.WriteLine(string.Format("Creating jpeg... Progress: {0:d} %", ((i + 1 - startPage) * 100 / (stopPage - startPage+1))));
            }
        }

        /// <summary>
        /// Fits the decoder's pixel size inside maxw by maxh by dividing both sides by the larger
        /// of the two overshoot ratios, so the aspect ratio stays; it returns true only when
        /// scaling was needed, otherwise rw and rh are the original size.
        /// </summary>
        private bool setSize(BitmapDecoder decoder, int maxw, int maxh, out uint rw, out uint rh)
        {
            bool ret=false;

            double width = decoder.PixelWidth;
            double height = decoder.PixelHeight;

            if(width>maxw || height> maxh)
            {
                double rito_w = width / maxw;
                double rito_h = height / maxh;
                // Example: 1224 by 1584 in a 960 box gives ratios 1.275 and 1.65; dividing both
                // sides by 1.65 yields 741.8 by 960.
                if(rito_w > rito_h)
                {
                    width = width / rito_w;
                    height = height / rito_w;
                }
                else
                {
                    width = width / rito_h;
                    height = height / rito_h;
                }
                ret = true;
            }
            // Casting to uint truncates, so 741.8 becomes 741.
            rw=(uint)width;
            rh=(uint)height;
            return ret;
        }
    }
}
