/*
 * Command-line video editor built on the Windows media APIs, which cuts segments from one input
 * video, joins them with still images, and writes an MP4. MyMediaEdit parses the arguments in its
 * constructor and records the first problem as a numeric code in rc. process() then runs the
 * asynchronous pipeline synchronously: open the input, build an encoding profile, create the
 * output file, assemble a MediaComposition, and either render it or transcode it. Each failing
 * stage stores its exception and a code from 100 upward, and that code becomes the program's exit
 * code.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Windows.Media.Editing;
using Windows.Media.MediaProperties;
using Windows.Media.Transcoding;
using Windows.Storage;

namespace MediaEditUwp
{
    class Program
    {
        /// <summary>
        /// Exit code is 0 on success, 1 to 14 for argument errors and 100 to 109 for media stage
        /// errors.
        /// </summary>
        static int Main(string[] args)
        {
            MyMediaEdit ed = new MyMediaEdit(args);

            return ed.process();
        }
    }

    /// <summary>
    /// Base entry in the edit list; the constructor sets InputVideoFile to the main input file for
    /// every entry.
    /// </summary>
    public class MyMediaClip
    {
        public string InputVideoFile { get; set; }
    }

    /// <summary>
    /// Segment of the input video between StartTime and StopTime, both measured from the beginning
    /// of the source.
    /// </summary>
    public class MyMediaClipVideo : MyMediaClip
    {
        public TimeSpan StartTime { get; set; }
        public TimeSpan StopTime { get; set; }
    }

    /// <summary>
    /// Still image shown for Duration, placed in sequence with the video segments.
    /// </summary>
    public class MyMediaClipImage : MyMediaClip
    {
        public TimeSpan Duration { get; set; }
        public String ImageFileName { get; set; }
    }

    public class MyMediaEdit
    {
        /// <summary>
        /// Status code. Zero means no error. Codes 1 to 14 index p_error and codes 100 and above
        /// index e_error at rc - 100, so each code must keep its matching position in those arrays.
        /// </summary>
        private int rc = 0;
        private string[] args;
        private string inputFile;
        private string outputFile;
        private string outputFolder;
        private string outputName;
        private bool mute = false;
        private bool resize = false;
        /// <summary>
        /// Used only when resize is true; width and height may be swapped by process() when a
        /// quarter-turn rotation is given.
        /// </summary>
        private int width;
        private int height;
        private int rotate;
        private bool rotateFlag = false;

        private Exception exception = null;
        private List<MyMediaClip> myClipList = new List<MyMediaClip>();
        /// <summary>
        /// Messages for argument codes, indexed directly by rc, so entry 0 stands for success.
        /// </summary>
        private string[] p_error = {
            "no error",
            "number of parameters is less than 2.",
            "secified input file does not exist.",
            "clip starttime is wrong.",
            "clip stoptime is wrong.",
            "clip parameter is bad.",
            "specified image file does not exist.",
            "image duration is wrong.",
            "image parameter is bad.",
            "resize width is bad.",
            "resize height is bad",
            "resize parameter is bad.",
            "rotate angle is bad.",
            "rotate parameter is bad.",
            "bad parameter",
            ""
        };

        private string[] e_error = {
            "inputfile StorageFile.GetFileFromPathAsync error",
            "inputVideo MediaEncodingProfile.CreateFromFileAsync error",
            "outputFile StorageFolder.GetFolderFromPathAsync/CreateFileAsync error",
            "MediaComposition error",
            "masterClip MediaClip.CreateFromFileAsync error",
            "MediaClip error",
            "MediaClip.CreateFromImageFileAsync error",
            "bad internal myClipList",
            "composition.RenderToFileAsync error",
            "MediaTranscoder error",
            ""
        };

        /// <summary>
        /// Expects "input output [options]". Options are matched case-insensitively: -clip start
        /// stop, -image file duration, -mute, -resize width height, -rotate angle. Clip and image
        /// entries keep their command-line order, which becomes their order in the output.
        /// </summary>
        public MyMediaEdit(string[] _args)
        {
            args = _args;

            if (args.Length < 2)
            {
                rc = 1; //number of parameters is less than 2;
                return;
            }

            inputFile = args[0];

            // A missing input sets code 2 without returning, so parsing goes on, and a later
            // argument error replaces this code.
            if (!File.Exists(inputFile)) 
                {
                rc = 2; // inputfile does not exist
                }

            outputFile = args[1];
            // The output path is split into folder and name because StorageFolder.CreateFileAsync
            // needs them separately later.
            FileInfo fileInfo = new FileInfo(outputFile);
            outputFolder = fileInfo.DirectoryName;
            outputName = fileInfo.Name;

            int i = 2;
            while (i < args.Length)
            {
                // Each branch advances i by the number of tokens it consumed, so a token that
                // starts no known option ends parsing with code 14.
                if (args[i].ToLower() == "-clip")
                {
                    // Both following tokens must exist; for example "-clip 0:00:10" at the end of
                    // the list gives code 5.
                    if (i + 2 < args.Length)
                    {
                        string start = args[i + 1];
                        string stop = args[i + 2];
                        MyMediaClipVideo clip = new MyMediaClipVideo();
                        clip.InputVideoFile = inputFile;

                        TimeSpan t1;
                        // TimeSpan.TryParse accepts forms such as "0:00:10" (ten seconds) or
                        // "1:30:00"; a bare number such as "10" is read as days.
                        if (TimeSpan.TryParse(start, out t1))
                        {
                            clip.StartTime = t1;
                        }
                        else
                        {
                            rc = 3;
                            return;
                        }

                        TimeSpan t2;
                        if (TimeSpan.TryParse(stop, out t2))
                        {
                            clip.StopTime = t2;
                        }
                        else
                        {
                            rc = 4;
                            return;
                        }

                        myClipList.Add(clip);
                    }
                    else
                    {
                        rc = 5;
                        return;
                    }
                    i += 3;
                }
                else if (args[i].ToLower() == "-image")
                {
                    if (i + 2 < args.Length)
                    {
                        string file = args[i + 1];
                        string duration = args[i + 2];
                        MyMediaClipImage clip = new MyMediaClipImage();
                        clip.InputVideoFile = inputFile;

                        // Existence is checked now, but the image is opened only during
                        // composition, where a failure gives code 106.
                        if (File.Exists(file))
                        {
                            clip.ImageFileName = file;
                        }
                        else
                        {
                            rc = 6;
                            return;
                        }

                        TimeSpan t;
                        if (TimeSpan.TryParse(duration, out t))
                        {
                            clip.Duration = t;
                        }
                        else
                        {
                            rc = 7;
                            return;
                        }

                        myClipList.Add(clip);
                    }
                    else
                    {
                        rc = 8;
                        return;
                    }
                    i += 3;
                }
                else if (args[i].ToLower() == "-mute")
                {
                    mute = true;
                    i += 1;
                }
                else if (args[i].ToLower() == "-resize")
                {
                    if (i + 2 < args.Length)
                    {
                        string w = args[i + 1];
                        string h = args[i + 2];

                        // TryParse writes straight into the width and height fields, so a failed
                        // height parse leaves width already set; rc is non-zero then, so neither
                        // value is used.
                        if (!int.TryParse(w, out width))
                        {
                            rc = 9;
                            return;
                        }

                        if (!int.TryParse(h, out height))
                        {
                            rc = 10;
                            return;
                        }

                        resize = true;
                    }
                    else
                    {
                        rc = 11;
                        return;
                    }

                    i += 3;

                }
                else if (args[i].ToLower() == "-rotate")
                {
                    if (i + 1 < args.Length)
                    {
                        string angle = args[i + 1];

                        if (!int.TryParse(angle, out rotate))
                        {
                            rc = 12;
                            return;
                        }

                        rotateFlag = true;
                    }
                    else
                    {
                        rc = 13;
                        return;
                    }

                    i += 2;
                }
                else
                {
                    rc = 14;
                    return;
                }
            }

        }
    
        /// <summary>
        /// Returns the constructor's code at once if parsing failed, and in that case no message is
        /// printed. Otherwise it blocks on processAsync and prints the message for any media stage
        /// error.
        /// </summary>
        public int process()
        {
            if (rc != 0)
            {
                return rc;
            }

            if (rotateFlag)
            {
                // Quarter-turn angles swap the target width and height. For example, "-resize 1920
                // 1080 -rotate 90" produces width 1080 and height 1920. Other angles leave them as
                // given.
                if (rotate == 90 || rotate == 270 || rotate == -90 || rotate == -270)
                {
                    int tt = width;
                    width = height;
                    height = tt;
                }
            }
            // GetAwaiter().GetResult() blocks the console thread until the whole pipeline
            // finishes, because Main cannot await.
            processAsync().GetAwaiter().GetResult();

            if (rc != 0)
            {
                if (rc < 100)
                {
                    // Codes below 100 come from argument parsing and the rest from processAsync,
                    // which subtracts 100 to index e_error.
                    Console.WriteLine(string.Format(p_error[rc]));
                }
                else
                {
                    Console.WriteLine(string.Format(e_error[rc-100]));
                }

                Console.WriteLine(string.Format("Failure"));
            }
            return rc;
        }

        /// <summary>
        /// Runs the stages in order and returns at the first failure after setting rc and
        /// exception. Later stages rely on the StorageFile, profile and output file made by earlier
        /// ones.
        /// </summary>
        private async Task processAsync()
        {
            StorageFile inputVideo;

            try
            {
                inputVideo = await StorageFile.GetFileFromPathAsync(inputFile);
            }
            catch (Exception e)
            {
                exception = e;
                rc = 100;
                return;

            }

            MediaEncodingProfile profile = null;

            try
            {
                FileInfo info = new FileInfo(inputFile);

                // An .mp4 input reuses its own encoding profile. Any other extension gets an MP4
                // 1080p profile, keeping the source frame size.
                if (info.Extension.ToLower() == ".mp4")
                {
                    profile = await MediaEncodingProfile.CreateFromFileAsync(inputVideo);
                }
                else
                {
                    var preferredContainer = await MediaEncodingProfile.CreateFromFileAsync(inputVideo);
                    profile = MediaEncodingProfile.CreateMp4(VideoEncodingQuality.HD1080p);

                    profile.Video.Width = preferredContainer.Video.Width;
                    profile.Video.Height = preferredContainer.Video.Height;
                }

                // vp refers to the profile's video properties object, so setting its size changes
                // the profile used for output.
                VideoEncodingProperties vp = profile.Video;

                if (resize)
                {
                    vp.Width = (uint)width;
                    vp.Height = (uint)height;
                }

                if (mute)
                {
                    // A null audio profile makes the render or transcode produce video only.
                    profile.Audio = null;
                }
            }
            catch (Exception e)
            {
                exception = e;
                rc = 101;
                return;

            }

            StorageFolder storageFolder;
            StorageFile outputFile;

            try
            {
                storageFolder = await StorageFolder.GetFolderFromPathAsync(outputFolder);
                // ReplaceExisting overwrites any file already at the output path, even if later
                // stages fail.
                outputFile = await storageFolder.CreateFileAsync(outputName, CreationCollisionOption.ReplaceExisting);
            }
            catch (Exception e)
            {
                exception = e;
                rc = 102;
                return;

            }

            MediaComposition composition;
            try
            {
                composition = new MediaComposition();

            }
            catch (Exception e)
            {
                exception = e;
                rc = 103;
                return;

            }

            // A composition is built in every case except "resize with no clips", which later
            // transcodes the input file directly.
            if (resize == false || myClipList.Count != 0)
            {
                try
                {
                    MediaClip masterClip = await MediaClip.CreateFromFileAsync(inputVideo);

                    // With no clip or image options, the output is the whole input as a single
                    // clip.
                    if (myClipList.Count == 0)
                    {
                        composition.Clips.Add(masterClip);
                    }

                    foreach (MyMediaClip clip in myClipList)
                    {
                        if (clip is MyMediaClipVideo)
                        {
                            try
                            {
                                MyMediaClipVideo myclip = clip as MyMediaClipVideo;
                                // Each segment is cut from its own clone of the master clip. End
                                // trim is the time after StopTime. For example, a 60 s source with
                                // -clip 0:00:10 0:00:20 trims 10 s from the start and 40 s from
                                // the end, leaving 10 s.
                                MediaClip tClip = masterClip.Clone();
                                tClip.TrimTimeFromStart = myclip.StartTime;
                                TimeSpan tt = tClip.OriginalDuration - myclip.StopTime;
                                tClip.TrimTimeFromEnd = tt;
                                composition.Clips.Add(tClip);
                            }
                            catch (Exception e)
                            {
                                exception = e;
                                rc = 105;
                                return;
                            }
                        }
                        else if (clip is MyMediaClipImage)
                        {
                            try
                            {
                                MyMediaClipImage myclip = clip as MyMediaClipImage;
                                StorageFile imageFile = await StorageFile.GetFileFromPathAsync(myclip.ImageFileName);
                                MediaClip tClip = await MediaClip.CreateFromImageFileAsync(imageFile, myclip.Duration);
                                composition.Clips.Add(tClip);
                                myclip = null;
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
                            // Code 107 covers an edit-list entry that is neither a video nor an
                            // image clip.
                            rc = 107;
                            return;
                        }
                    }
                }
                catch (Exception e)
                {
                    // Reached mainly when MediaClip.CreateFromFileAsync fails; the inner handlers
                    // return with their own codes first.
                    exception = e;
                    rc = 104;
                    return;

                }
            }

            if (resize == false)
            {
                try
                {
                    var finished = false;
                    // Precise trimming cuts at the exact requested times rather than the nearest
                    // keyframe. The profile sets container, frame size and audio.
                    var renderFileOperation = composition.RenderToFileAsync(outputFile, MediaTrimmingPreference.Precise, profile);

                    finished = false;
                    renderFileOperation.Progress = async (info, progress) =>
                    {
                        await Task.Run(() =>
                        {
                            Console.WriteLine(string.Format("Creating file... Progress: {0:F0} %", progress));
                        });
                    };

                    // The Completed handler sets finished on a thread-pool thread, which releases
                    // the polling loop below.
                    renderFileOperation.Completed = async (info, status) =>
                    {
                        await Task.Run(() =>
                        {
                            Console.WriteLine(string.Format("Trimmed Completed"));
                            finished = true;

                        });
                    };

                    // Polls every 200 ms until rendering reports completion; the following await
                    // then raises any error from the render as code 108.
                    while (finished == false)
                        Thread.Sleep(200);

                    await renderFileOperation;
                }
                catch (Exception e)
                {
                    exception = e;
                    rc = 108;
                    return;
                }
            }
            else
            {
                try
                {
                    MediaTranscoder transcoder = new MediaTranscoder();
                    transcoder.VideoProcessingAlgorithm = MediaVideoProcessingAlgorithm.Default;

                    // Resizing with clips cannot render the composition straight to a file. Its
                    // stream source is transcoded into a transacted write stream instead, and the
                    // file is only finalized when CommitAsync runs after success.
                    if (myClipList.Count != 0)
                    {
                        StorageStreamTransaction stream = await outputFile.OpenTransactedWriteAsync();
                        PrepareTranscodeResult transcode = await transcoder.PrepareMediaStreamSourceTranscodeAsync(composition.GenerateMediaStreamSource(), stream.Stream, profile);

                        // CanTranscode false sets code 109 without throwing; the method ends here
                        // either way.
                        if (transcode.CanTranscode)
                        {
                            var progress = new Progress<double>(TranscodeProgress);
                            await transcode.TranscodeAsync().AsTask(progress);

                            await stream.CommitAsync();
                            Console.WriteLine("Transcode Completed.");
                        }
                        else
                        {
                            Console.WriteLine("Transcode Failure.");
                            rc = 109;
                        }
                        stream = null;
                    }
                    else
                    {
                        // Resize with no clips converts the input file directly to the output
                        // using the resized profile.
                        PrepareTranscodeResult transcode = await transcoder.PrepareFileTranscodeAsync(inputVideo, outputFile, profile);

                        if (transcode.CanTranscode)
                        {
                            var progress = new Progress<double>(TranscodeProgress);
                            await transcode.TranscodeAsync().AsTask(progress);
                            Console.WriteLine("Transcode Completed.");
                        }
                        else
                        {
                            Console.WriteLine("Transcode Failure.");
                            rc = 109;
                        }
                    }
                }
                catch (Exception e)
                {
                    exception = e;
                    rc = 109;
                    return;
                }
            }
        }

        /// <summary>
        /// Progress callback for the transcodes. It prints the reported value with no decimal
        /// places, in the same format as the render progress handler.
        /// </summary>
        private void TranscodeProgress(double percent)
        {
            Console.WriteLine(string.Format("Creating file... Progress: {0:F0} %", percent));
        }
    }
}
