/*
 * Tests FFmpegConvert against real ffmpeg runs on generated clips, and VideoInfo against fixed
 * description text. A class fixture makes a 3-second 320x240 clip and a 60-second 640x480 clip
 * once in a fresh temp folder, shares them with every FFmpegConvert test, and deletes the folder
 * at the end. Outputs are checked by probing them again with GetInfo. Stop and cancel tests run a
 * slow conversion and act from inside its first progress log line.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Globalization;
using System.Threading;
using PELVIVIO.VideoControl;
using Xunit;

// KillProcessAll and CheckedFFMPEG see every tool process on the machine.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PELVIVIO.VideoControl.Tests
{
    /// <summary>Makes the sample videos once and points the test domain at the copied tools.</summary>
    public class Samples : IDisposable
    {
        /// <summary>
        /// Each fixture gets its own folder, named with a GUID in N form (32 hex digits, no
        /// hyphens), so separate runs share no files.
        /// </summary>
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "pelvivio-tests-" + Guid.NewGuid().ToString("N"));
        public string Short { get { return Path.Combine(Folder, "sample.avi"); } }
        public string Long { get { return Path.Combine(Folder, "long.avi"); } }

        public Samples()
        {
#pragma warning disable 618
            AppDomain.CurrentDomain.AppendPrivatePath(AppDomain.CurrentDomain.BaseDirectory);
#pragma warning restore 618
            Directory.CreateDirectory(Folder);
            Make(Short, 3, "320x240");
            Make(Long, 60, "640x480");
        }

        private static void Make(string file, int seconds, string size)
        {
            // Builds the clip from lavfi's testsrc picture and sine tone at 25 fps. -shortest ends
            // output with the shorter input, and -y overwrites. The tests expect mpeg4 video and
            // mp3 audio at 44100 Hz from the .avi target.
            var p = Process.Start(new ProcessStartInfo("ffmpeg", "-v error -y -f lavfi -i testsrc=duration=" + seconds + ":size=" + size
                + ":rate=25 -f lavfi -i sine=duration=" + seconds + " -shortest \"" + file + "\"") { UseShellExecute = false });
            p.WaitForExit();
            // A nonzero exit fails fixture construction, so the class's tests fail instead of
            // running on a missing clip.
            Assert.Equal(0, p.ExitCode);
        }

        public void Dispose()
        {
            Directory.Delete(Folder, true);
        }
    }

    public class FFmpegConvertTests : IClassFixture<Samples>
    {
        private readonly Samples samples;

        public FFmpegConvertTests(Samples samples)
        {
            this.samples = samples;
        }

        private string Target(string name)
        {
            return Path.Combine(samples.Folder, name);
        }

        private static VideoInfo InfoOf(string file)
        {
            return new FFmpegConvert { SourceFile = file }.GetInfo(true);
        }

        private static string DescriptionOf(string file)
        {
            string description = null;
            var convert = new FFmpegConvert { SourceFile = file };
            // Without true, GetInfo reports through VideoInfoComplete. The handler captures the
            // raw text, which stays null if the event never fires.
            convert.VideoInfoComplete += text => description = text;
            convert.GetInfo();
            return description;
        }

        private static bool MoovBeforeMdat(string file)
        {
            // Decodes the whole file as ASCII and compares the first offsets of the two atom
            // names. A missing moov, or a missing mdat (IndexOf gives -1), yields false.
            string atoms = Encoding.ASCII.GetString(File.ReadAllBytes(file));
            int moov = atoms.IndexOf("moov");
            return moov >= 0 && moov < atoms.IndexOf("mdat");
        }

        /// <summary>Runs action under a culture whose decimal separator is a comma.</summary>
        internal static void InCommaCulture(Action action)
        {
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            // de-DE writes 1.5 as 1,5, so any decimal parsed or printed with the current culture
            // behaves differently inside action.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                action();
            }
            finally
            {
                // Restored in finally, so a failing assertion inside action doesn't leave the
                // comma culture on this thread for later tests.
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }

        /// <summary>
        /// Converts the long sample (about ten seconds at this preset), calls onProgress once at the first
        /// progress line, and checks that the child was stopped there: Convert returns within three seconds
        /// and no tool process is left running.
        /// </summary>
        private FFmpegConvert ConvertLong(string target, Action<FFmpegConvert> onProgress)
        {
            // The veryslow preset makes the 60-second clip slow enough that stopping at the first
            // progress line is measurable.
            var convert = new FFmpegConvert { SourceFile = samples.Long, TargetFile = Target(target), FPS = 25, QScale = "-preset veryslow", Width = 640, Height = 480 };
            Stopwatch sinceProgress = null;
            convert.Log += line =>
            {
                // Progress lines start with frame=. The null check limits onProgress to the first
                // of them.
                if (sinceProgress == null && line.StartsWith("frame="))
                {
                    sinceProgress = Stopwatch.StartNew();
                    onProgress(convert);
                }
            };
            // Convert blocks until the child ends, so the elapsed time measures how soon the stop
            // took effect.
            convert.Convert();
            Assert.InRange(sinceProgress.ElapsedMilliseconds, 0, 3000);
            // False here means no tool process remains anywhere after the stop.
            Assert.False(convert.CheckedFFMPEG());
            return convert;
        }

        [Fact]
        public void GetInfo_RaisesTheStreamDescription()
        {
            string description = DescriptionOf(samples.Short);
            Assert.Contains("Duration: 00:00:03", description);
            Assert.Contains("Video: mpeg4", description);
            Assert.Contains("Audio: mp3", description);
        }

        [Fact]
        public void GetInfoTrue_ParsesTheSample()
        {
            VideoInfo info = InfoOf(samples.Short);
            Assert.Equal(320, info.Width);
            Assert.Equal(240, info.Height);
            Assert.StartsWith("mpeg4", info.VCodec);
            Assert.Equal("25 fps", info.FPS);
            // A range allows the reported duration to differ slightly from the 3 seconds
            // requested.
            Assert.InRange(info.Duration, 2.9f, 3.2f);
            Assert.Equal("44100", info.Asamplerate);
        }

        [Fact]
        public void MissingSource_GetInfoAndGetImageThrow()
        {
            string missing = Target("missing.avi");
            // Each case pins an exact message, for both GetInfo and GetImage. An unset source
            // gives one message, and a source path that doesn't exist gives another.
            Assert.Equal("无视频文件信息", Assert.Throws<Exception>(() => new FFmpegConvert().GetInfo()).Message);
            Assert.Equal("视频文件不存在", Assert.Throws<Exception>(() => new FFmpegConvert { SourceFile = missing }.GetInfo(true)).Message);
            Assert.Equal("请输入视频文件", Assert.Throws<Exception>(() => new FFmpegConvert().GetImage()).Message);
            Assert.Equal("视频文件不存在，无法获取缩略图片", Assert.Throws<Exception>(() => new FFmpegConvert { SourceFile = missing }.GetImage()).Message);
        }

        /// <summary>
        /// Both FPS 0 and 29.97 must produce an output reported as 30 fps, from a 25 fps source.
        /// </summary>
        [Theory]
        [InlineData(0)]
        [InlineData(29.97)]
        public void Convert_WritesMp4OfSizeAndRate_LogsAndCompletes(double fps)
        {
            var lines = new List<string>();
            bool completed = false;
            var convert = new FFmpegConvert { SourceFile = samples.Short, TargetFile = Target("convert" + fps + ".mp4"), FPS = fps, Width = 160, Height = 120 };
            convert.Log += lines.Add;
            convert.ConvertComplete += c => completed = c == convert;
            // Probing with GetInfo on the same instance first must not change what Convert writes.
            convert.GetInfo();
            convert.Convert();
            VideoInfo info = InfoOf(convert.TargetFile);
            Assert.StartsWith("h264", info.VCodec);
            Assert.Equal(160, info.Width);
            Assert.Equal(120, info.Height);
            Assert.Equal("30 fps", info.FPS);
            Assert.Contains(lines, line => line.StartsWith("frame="));
            // The last Log line must be empty, and ConvertComplete must pass back this same
            // instance.
            Assert.Equal("", lines[lines.Count - 1]);
            Assert.True(completed);
        }

        [Fact]
        public void Convert_PassesOnAnError()
        {
            var convert = new FFmpegConvert { SourceFile = samples.Short, TargetFile = Target("error.mp4"), Width = 32, Height = 24 };
            // The handler's exception must reach the caller of Convert as the same type, not
            // wrapped.
            convert.ConvertComplete += c => { throw new InvalidOperationException("handler"); };
            Assert.Equal("handler", Assert.Throws<InvalidOperationException>(() => convert.Convert()).Message);
        }

        [Fact]
        public void Convert_WithoutSource_RunsNothing()
        {
            bool raised = false;
            var convert = new FFmpegConvert { TargetFile = Target("nothing.mp4") };
            convert.Log += line => raised = true;
            convert.ConvertComplete += c => raised = true;
            // Without a source, Convert returns quietly. No event fires and no target file
            // appears.
            convert.Convert();
            Assert.False(raised);
            Assert.False(File.Exists(convert.TargetFile));
        }

        [Fact]
        public void ConvertTrue_WritesFaststartFileWithoutNottq()
        {
            var convert = new FFmpegConvert { SourceFile = samples.Short, TargetFile = Target("streamNOTTQ.mp4"), FPS = 25, Width = 320, Height = 240 };
            // Convert(true) removes NOTTQ from the target name and writes a faststart file there.
            // It leaves no file under the marked name, while an unmarked name is kept as given.
            convert.Convert(true);
            Assert.Equal(Target("stream.mp4"), convert.TargetFile);
            Assert.True(MoovBeforeMdat(Target("stream.mp4")));
            Assert.False(File.Exists(Target("streamNOTTQ.mp4")));

            convert = new FFmpegConvert { SourceFile = samples.Short, TargetFile = Target("unmarked.mp4"), FPS = 25, Width = 320, Height = 240 };
            convert.Convert(true);
            Assert.True(File.Exists(Target("unmarked.mp4")));
        }

        [Fact]
        public void QT_Faststart_MovesMoovBeforeMdat()
        {
            var convert = new FFmpegConvert { SourceFile = samples.Short, TargetFile = Target("plain.mp4"), FPS = 25, Width = 320, Height = 240 };
            convert.Convert();
            // A plain Convert leaves moov after mdat. QT_Faststart reads SourceFile and writes
            // TargetFile with moov first, so the previous output becomes the new source.
            Assert.False(MoovBeforeMdat(convert.TargetFile));
            convert.SourceFile = convert.TargetFile;
            convert.TargetFile = Target("fast.mp4");
            convert.QT_Faststart();
            Assert.True(MoovBeforeMdat(convert.TargetFile));
        }

        [Fact]
        public void GetImage_WritesThumbnailOfSize()
        {
            var convert = new FFmpegConvert { SourceFile = samples.Short, TargetFile = Target("thumb.jpg"), Second = 1, Width = 64, Height = 48 };
            convert.GetImage();
            // The JPEG is probed like a video: it must be mjpeg at the requested 64x48.
            string description = DescriptionOf(convert.TargetFile);
            Assert.Contains("Video: mjpeg", description);
            Assert.Contains(", 64x48", description);

            var first = new FFmpegConvert { SourceFile = samples.Short, TargetFile = Target("first.jpg"), Width = 64, Height = 48 };
            first.GetImage();
            Assert.True(File.Exists(first.TargetFile));
            var half = new FFmpegConvert { SourceFile = samples.Short, TargetFile = Target("half.jpg"), Second = 0.5, Width = 64, Height = 48 };
            // With Second left unset, a frame is still written. A fractional second under a comma
            // culture must also still produce a file.
            FFmpegConvertTests.InCommaCulture(half.GetImage);
            Assert.True(File.Exists(half.TargetFile));
        }

        [Fact]
        public void IsCancel_KillsTheChildAndDeletesTarget()
        {
            // Setting IsCancel from the progress callback must stop the child within ConvertLong's
            // limits and delete the partial target.
            var convert = ConvertLong("cancel.mp4", c => c.IsCancel = true);
            Assert.False(File.Exists(convert.TargetFile));
        }

        [Fact]
        public void KillProcess_KillsTheChildAndDeletesTarget_AndDoesNothingBeforeAConversion()
        {
            File.WriteAllText(Target("kept.mp4"), "kept");
            // Before any conversion, KillProcess has no child to stop and must leave an existing
            // file at TargetFile alone.
            new FFmpegConvert { TargetFile = Target("kept.mp4") }.KillProcess();
            Assert.True(File.Exists(Target("kept.mp4")));

            var convert = ConvertLong("killed.mp4", c => c.KillProcess());
            Assert.False(File.Exists(convert.TargetFile));
        }

        [Fact]
        public void KillProcessAll_StopsEveryToolProcess()
        {
            // A separate instance with no conversion of its own must stop the running child, which
            // ConvertLong then confirms.
            ConvertLong("all.mp4", c => new FFmpegConvert().KillProcessAll());
        }

        [Fact]
        public void CheckedFFMPEG_TrueOnlyWhileAToolRuns()
        {
            bool running = false;
            ConvertLong("checked.mp4", c =>
            {
                // Read while the child still runs, then cancelled so the test ends quickly.
                running = c.CheckedFFMPEG();
                c.IsCancel = true;
            });
            Assert.True(running);
        }
    }

    public class VideoInfoTests
    {
        /// <summary>
        /// Mimics ffmpeg's stderr with CRLF line ends: one Duration line, then one video and one
        /// audio stream line.
        /// </summary>
        private const string Description =
            "  Duration: 00:01:30.50, start: 0.000000, bitrate: 430 kb/s\r\n"
            + "  Stream #0:0: Video: h264 (High) (avc1 / 0x31637661), yuv420p(progressive), 1280x720 [SAR 1:1 DAR 16:9], 332 kb/s, 25 fps, 25 tbr, 12800 tbn\r\n"
            + "  Stream #0:1: Audio: aac (LC) (mp4a / 0x6134706D), 44100 Hz, mono, fltp, 69 kb/s\r\n";

        [Fact]
        public void Transform_ReadsEveryField()
        {
            var info = new VideoInfo();
            // The two-argument form fills and returns the instance it was given.
            Assert.Same(info, VideoInfo.Transform(info, Description));
            // 00:01:30.50 is 60 + 30.5 = 90.5 seconds.
            Assert.Equal(90.5f, info.Duration);
            Assert.Equal(0f, info.Start);
            // BitrateAll keeps only the number, while Bitrate keeps its kb/s unit. Asamplerate
            // likewise drops Hz.
            Assert.Equal("430", info.BitrateAll);
            Assert.Equal("h264 (High) (avc1 / 0x31637661)", info.VCodec);
            Assert.Equal("yuv420p(progressive)", info.VFormat);
            Assert.Equal(1280, info.Width);
            Assert.Equal(720, info.Height);
            Assert.Equal("332 kb/s", info.Bitrate);
            Assert.Equal("25 fps", info.FPS);
            Assert.Equal("aac (LC) (mp4a / 0x6134706D)", info.Acodec);
            Assert.Equal("44100", info.Asamplerate);
            // 01:02:05.25 is 3600 + 120 + 5.25 = 3725.25 seconds.
            Assert.Equal(3600f + 120f + 5.25f, VideoInfo.FormatDuration("01:02:05.25"));
        }

        [Fact]
        public void Transform_ReadsCommaPixelFormat_AndDecimalsUnderACommaCulture()
        {
            // The pixel format now holds a comma inside parentheses. The fields after it must
            // still line up: size 1280x720 and bitrate 332 kb/s.
            string description = Description.Replace("start: 0.000000", "start: 1.500000").Replace("yuv420p(progressive)", "yuvj420p(pc, bt470bg/unknown/unknown)");
            VideoInfo info = null;
            // Under the comma culture, 90.50 and 1.500000 must still parse with a point as the
            // separator.
            FFmpegConvertTests.InCommaCulture(() => info = VideoInfo.Transform(description));
            Assert.Equal(90.5f, info.Duration);
            Assert.Equal(1.5f, info.Start);
            Assert.Equal("yuvj420p(pc, bt470bg/unknown/unknown)", info.VFormat);
            Assert.Equal(1280, info.Width);
            Assert.Equal(720, info.Height);
            Assert.Equal("332 kb/s", info.Bitrate);
        }

        [Fact]
        public void Transform_WithoutVideoLine_Throws()
        {
            // The replacement leaves no video stream line, and Transform must then throw.
            string audioOnly = Description.Replace("Video: h264", "Data: none");
            Assert.Throws<Exception>(() => VideoInfo.Transform(audioOnly));
        }
    }
}
