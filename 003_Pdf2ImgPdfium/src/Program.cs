/*
 * Converts the pages of a PDF file into JPEG images with PdfiumViewer, or with -pdfinfo prints the
 * page count and page sizes instead. The constructor reads the command-line arguments, resolves
 * the input path, creates the output folder and records the first problem it meets as a code in
 * rc. process runs the conversion only while rc is still zero, then prints a message and returns
 * rc as the exit code. Codes below 100 come from argument handling and codes from 100 up come from
 * loading and rendering. Each rendered page is shrunk by setSize to fit the maximum size before it
 * is saved.
 */
using PdfiumViewer;
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace Pdf2ImgPdfium
{
  class Program
  {
    static int Main(string[] args)
    {
      MyPdf2Img mpi = new MyPdf2Img(args);
      return mpi.process();
    }
  }
  public class MyPdf2Img
  {
    /// <summary>
    /// Indexed directly by rc for codes 0 to 22, so the order of entries must match the numbers
    /// assigned in the constructor.
    /// </summary>
    string[] p_error = {
      "no error",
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
      "bad parameter"
    };
    /// <summary>
    /// Indexed by rc minus 100; entries 0 to 8 belong to codes 100 to 108.
    /// </summary>
    string[] e_error = {
      "inputFile PdfDocument.Load PdfException",
      "inputFile PdfDocument.Load Exception",
      "inputFile PdfDocument.Load error(WrongPassword)",
      "parameter error",
      "parameter error",
      "parameter error",
      "pdfDocument.PageSizes[pageIndex] Exception",
      "pdfDocument.Render Exception",
      "pdfDocument is null",
      "",
      "",
      "",
      "",
      "",
      "",
      ""
    };
    /// <summary>
    /// Starts at 0; the first failure sets it, and later steps stop or are skipped.
    /// </summary>
    int rc;
    string[] args;
    string inputFile;
    string outputFolder;
    /// <summary>
    /// Composite format whose single argument is the 1-based page number, so page 7 becomes
    /// "007.jpeg".
    /// </summary>
    string outputName = "{0:d3}.jpeg";
    int max_width = 960;
    int max_height = 960;
    /// <summary>
    /// A value of -1 means no option was given; processAsync replaces it with 1, or with the page
    /// count for stopPage, after the document loads.
    /// </summary>
    int startPage = -1;
    int stopPage = -1;
    bool pdfInfo;
    string password;
    int max_num_pages = 100;
    /// <summary>
    /// Keeps the caught exception of a failing step; process reports only the table message and the
    /// code.
    /// </summary>
    Exception exception;

    public MyPdf2Img(string[] _args)
    {
      args = _args;
      // With fewer than two arguments nothing else is read and every field keeps its default.
      if (args.Length < 2)
      {
        rc = 1;
      }
      else
      {
        inputFile = args[0];
        if (!File.Exists(inputFile))
        {
          rc = 2;
        }
        else
        {
          // C:\AppDemo\Pdf2ImgPdfium\Pdf2ImgPdfium\bin\Debug\a.txt -> C:\AppDemo\Pdf2ImgPdfium\Pdf2ImgPdfium\bin\Debug\a.txt
          // C:\AppDemo\Pdf2ImgPdfium\Pdf2ImgPdfium\bin\Debug\..\..\aaa.txt -> C:\AppDemo\Pdf2ImgPdfium\Pdf2ImgPdfium\aaa.txt
          FileInfo f1 = new FileInfo(inputFile);
          // FullName resolves relative paths and ".." segments against the current directory.
          inputFile = f1.FullName;

          outputFolder = args[1];
          DirectoryInfo di;
          try
          {
            // C:\AppDemo\Pdf2ImgPdfium\Pdf2ImgPdfium\bin\Debug\.\output -> C:\AppDemo\Pdf2ImgPdfium\Pdf2ImgPdfium\bin\Debug\output
            // C:\AppDemo\Pdf2ImgPdfium\Pdf2ImgPdfium\bin\Debug\..\O -> C:\AppDemo\Pdf2ImgPdfium\Pdf2ImgPdfium\O
            di = Directory.CreateDirectory(outputFolder);
            outputFolder = di.FullName;
          }
          catch (UnauthorizedAccessException e)
          {
            exception = e;
            rc = 3;
            return;
          }
          catch (ArgumentNullException e)
          {
            exception = e;
            rc = 4;
            return;
          }
          catch (ArgumentException e)
          {
            exception = e;
            rc = 5;
            return;
          }
          catch (PathTooLongException e)
          {
            exception = e;
            rc = 6;
            return;
          }
          catch (DirectoryNotFoundException e)
          {
            exception = e;
            rc = 7;
            return;
          }
          catch (IOException e)
          {
            exception = e;
            rc = 8;
            return;
          }
          catch (NotSupportedException e)
          {
            exception = e;
            rc = 9;
            return;
          }
          catch (Exception e)
          {
            exception = e;
            rc = 10;
            return;
          }
          // The loop header does not advance i; each option moves it past itself and the values it
          // takes, and any error breaks out, so only the first bad option is reported.
          for (int i = 2; i < args.Length;)
          {
            // optional
            if (args[i].ToLower() == "-maxsize")
            {
              if (i + 2 < args.Length)
              {
                var w = args[i + 1];
                var h = args[i + 2];
                // A failed TryParse leaves 0 in max_width, but rc is then nonzero, so no page is
                // rendered.
                if (!int.TryParse(w, out max_width))
                {
                  rc = 11;
                  break;
                }
                if (!int.TryParse(h, out max_height))
                {
                  rc = 12;
                  break;
                }
              }
              else
              {
                rc = 13;
                break;
              }
              i += 3;
            }
            else if (args[i].ToLower() == "-name")
            {
              if (i + 1 < args.Length)
              {
                var s = args[i + 1];
                // The value becomes the format string; without a {0} placeholder every page
                // targets the same file and overwrites the previous one, and a malformed format
                // throws during rendering, giving code 107.
                outputName = s;
              }
              else
              {
                rc = 14;
                break;
              }
              i += 2;
            }
            else if (args[i].ToLower() == "-from")
            {
              if (i + 1 < args.Length)
              {
                var s = args[i + 1];
                if (!int.TryParse(s, out startPage))
                {
                  rc = 15;
                  break;
                }

              }
              else
              {
                rc = 16;
                break;
              }
              i += 2;
            }
            else if (args[i].ToLower() == "-to")
            {
              if (i + 1 < args.Length)
              {
                var s = args[i + 1];
                if (!int.TryParse(s, out stopPage))
                {
                  rc = 17;
                  break;
                }

              }
              else
              {
                rc = 18;
                break;
              }
              i += 2;
            }
            else if (args[i].ToLower() == "-pdfinfo")
            {
              // This flag takes no value, so only one token is skipped.
              pdfInfo = true;
              i++;
            }
            else if (args[i].ToLower() == "-password")
            {
              if (i + 1 < args.Length)
              {
                password = args[i + 1];
              }
              else
              {
                rc = 19;
                break;
              }
              i += 2;
            }
            else if (args[i].ToLower() == "-maxnumpages")
            {
              if (i + 1 < args.Length)
              {
                var s = args[i + 1];
                if (!int.TryParse(s, out max_num_pages))
                {
                  rc = 20;
                  break;
                }

              }
              else
              {
                rc = 21;
                break;
              }
              i += 2;
            }
            else
            {
              rc = 22;
              break;
            }
          }
        }
      }
    }

    public int process()
    {
      if (rc == 0)
      {
        // Runs to completion before rc is checked again below.
        processAsync();
      }

      if (rc != 0)
      {
        // The code value selects the table: argument errors below 100, document errors from 100
        // up.
        if (rc < 100)
        {
          Console.WriteLine(string.Format(p_error[rc]));
        }
        else
        {
          Console.WriteLine(string.Format(e_error[rc - 100]));
        }
      }

      Console.WriteLine(rc == 0 ? "Success" : string.Format("Failure({0})", rc));
      return rc;
    }

    void processAsync()
    {
      PdfDocument pdfDocument = null;
      try
      {
        // A null or empty password loads the file without one.
        if (string.IsNullOrEmpty(password))
        {
          pdfDocument = PdfDocument.Load(inputFile);
        }
        else
        {
          pdfDocument = PdfDocument.Load(inputFile, password);
        }
      }
      catch (PdfException e)
      {
        PdfError error = e.Error;
        // A wrong password is reported as 102; every other Pdfium error becomes 100.
        if (error == PdfError.WrongPassword)
        {
          exception = e;
          rc = 102;
          return;
        }
        exception = e;
        rc = 100;
        return;
      }
      catch (Exception e)
      {
        exception = e;
        rc = 101;
        return;
      }
      if (pdfDocument != null)
      {
        if (startPage < 0)
        {
          startPage = 1;
        }
        if (stopPage < 0)
        {
          stopPage = pdfDocument.PageCount;
        }
        // The order of these checks decides the code: with -from 5 on a 3-page document and no
        // -to, stopPage becomes 3, so 103 is reported rather than 104.
        if (startPage > stopPage)
        {
          rc = 103;
          return;
        }
        if (startPage > pdfDocument.PageCount)
        {
          rc = 104;
          return;
        }
        if (stopPage > pdfDocument.PageCount)
        {
          rc = 105;
          return;
        }
        if (pdfInfo)
        {
          Console.WriteLine(string.Format("PDF-Info: TotalPagesCount: {0}", pdfDocument.PageCount));
        }
        // n caps the number of pages handled; with the default of 100, a 250-page document yields
        // pages 1 to 100, and a cap of 0 or less renders nothing and still reports success.
        for (int i = startPage, n = 0; i <= stopPage && n < max_num_pages; i++, n++)
        {
          if (pdfInfo)
          {
            // PageSizes and Render use zero-based indexes, while i counts pages from 1.
            var pageIndex = i - 1;
            try
            {
              Console.WriteLine(string.Format("PDF-Info: Page {0} {1} {2}", i, pdfDocument.PageSizes[pageIndex].Width, pdfDocument.PageSizes[pageIndex].Height));
            }
            catch (Exception e)
            {
              exception = e;
              rc = 106;
              return;
            }
          }
          else
          {
            var pageIndex = i - 1;
            try
            {
              string target_file = Path.Combine(outputFolder, string.Format(outputName, i));
              // Renders at 96 dpi on both axes, so the bitmap size in pixels follows the page size
              // at that resolution.
              Image img = pdfDocument.Render(pageIndex, 96F, 96F, false);
              int neww, newh;
              if (setSize(img, max_width, max_height, out neww, out newh))
              {
                // This Bitmap constructor draws the rendered image scaled to the new width and
                // height.
                Bitmap new_image = new Bitmap(img, neww, newh);
                new_image.SetResolution(96, 96);

                new_image.Save(target_file, ImageFormat.Jpeg);
                new_image.Dispose();
                img.Dispose();
              }
              else
              {
                img.Save(target_file, ImageFormat.Jpeg);
                img.Dispose();
              }
            }
            catch (Exception e)
            {
              exception = e;
              rc = 107;
              return;
            }
            // Progress is relative to the requested range, with integer division: for pages 3 to
            // 6, page 3 prints 25 and page 6 prints 100. When the cap ends the loop early, the
            // last value stays below 100.
            Console.WriteLine(string.Format("Creating jpeg... Progress: {0:d} %", ((i + 1 - startPage) * 100 / (stopPage - startPage + 1))));
          }
        }
      }
      else
      {
        rc = 108;
        return;
      }
    }
    /// <summary>
    /// Fits the image inside maxw by maxh while keeping its aspect ratio, dividing both sides by
    /// the larger of the two overflow ratios, and returns true only when it scaled. For 1224 by
    /// 1584 in 960 by 960 the ratios are 1.275 and 1.65, so the result is 741 by 960.
    /// </summary>
    bool setSize(Image image, int maxw, int maxh, out int rw, out int rh)
    {
      bool rc = false;

      double w = image.Width;
      double h = image.Height;
      // An image that already fits keeps its size, and the result false makes the caller save it
      // unchanged.
      if (w > maxw || h > maxh)
      {
        // A maximum of 0 makes a ratio infinite, so both sides become 0 and the Bitmap constructor
        // throws, which the caller reports as 107.
        double rw2 = (double)w / maxw;
        double rh2 = (double)h / maxh;
        if (rw2 > rh2)
        {
          w = w / rw2;
          h = h / rw2;
        }
        else
        {
          w = w / rh2;
          h = h / rh2;
        }
        rc = true;
      }
      // The cast truncates toward zero, so a result can fall up to one pixel short of the box.
      rw = (int)w;
      rh = (int)h;
      return rc;
    }

  }
}
