/*
 * Runs one video through FFmpegConvert from the command line, reusing a single instance. It reads
 * the stream info, then writes a JPEG frame from second one at the source's full size into the
 * output folder. Finally it converts the video to a 25 fps MP4 for streaming, echoing each log
 * line.
 */
using System;
using System.IO;
using PELVIVIO.VideoControl;

namespace PELVIVIO.VideoControl.Example
{
    /// <summary>
    /// Does a host program's part: prints a video's info, writes a thumbnail, converts it for streaming.
    /// Usage: PELVIVIO.VideoControl.Example.exe VIDEO OUTPUT_FOLDER
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            string name = Path.GetFileNameWithoutExtension(args[0]);
            Directory.CreateDirectory(args[1]);
            var convert = new FFmpegConvert();
            convert.SourceFile = args[0];
            VideoInfo info = convert.GetInfo(true);
            Console.WriteLine("Duration {0}s, {1} {2} {3}x{4}, {5}, audio {6} {7} Hz",
                info.Duration, info.VCodec, info.VFormat, info.Width, info.Height, info.FPS, info.Acodec, info.Asamplerate);

            convert.Second = 1;
            convert.Width = info.Width;
            convert.Height = info.Height;
            convert.TargetFile = Path.Combine(args[1], name + ".jpg");
            convert.GetImage();
            Console.WriteLine("Thumbnail: " + convert.TargetFile);

            convert.FPS = 25;
            // Convert(true) drops NOTTQ from this name, so TargetFile afterwards names the final
            // file printed below.
            convert.TargetFile = Path.Combine(args[1], name + "NOTTQ.mp4");
            convert.Log += line => Console.WriteLine("Log: " + line);
            convert.Convert(true);
            Console.WriteLine("MP4: " + convert.TargetFile);
        }
    }
}
