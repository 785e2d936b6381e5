/*
 * Holds details of a video file parsed from the converter's probe text and turns that text into
 * values. Transform runs three regular expressions over the text, one for the overall duration,
 * start and bitrate, one for the first video stream and one for the first audio stream. Each
 * matched part fills its fields, using FormatDuration for the clock-style duration. If width,
 * height or either bitrate is still unset afterwards, Transform throws instead of returning
 * partial data.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace PELVIVIO.VideoControl
{
    /// <summary>
    /// Most values are kept as the text found in the probe output, units included, and only
    /// duration, start and size are converted to numbers.
    /// </summary>
    public class VideoInfo
    {
        /// <summary>
        /// Length in seconds, converted from the h:m:s text by FormatDuration.
        /// </summary>
        private float _duration;
        public float Duration
        {
            get { return _duration; }
            set { _duration = value; }
        }
        private float _start;
        public float Start
        {
            get { return _start; }
            set { _start = value; }
        }
        /// <summary>
        /// Text of the video stream's bitrate field, unit included, such as "2000 kb/s".
        /// </summary>
        private string _bitrate;
        /// <summary>
        /// 视频波特率kb/ｓ
        /// </summary>
        public string Bitrate
        {
            get { return _bitrate; }
            set { _bitrate = value; }
        }
        /// <summary>
        /// Digits only, taken from the overall bitrate on the Duration line, such as "1205".
        /// </summary>
        private string _bitrateall;
        public string BitrateAll
        {
            get { return _bitrateall; }
            set { _bitrateall = value; }
        }
        private string _fps;
        public string FPS
        {
            get { return _fps; }
            set { _fps = value; }
        }
        private string _vcodec;
        public string VCodec
        {
            get { return _vcodec; }
            set { _vcodec = value; }
        }
        private string _vformat;
        public string VFormat
        {
            get { return _vformat; }
            set { _vformat = value; }
        }
        private int _width;
        /// <summary>
        /// 视频宽度
        /// </summary>
        public int Width
        {
            get { return _width; }
            set { _width = value; }
        }
        private int _height;
        /// <summary>
        /// 视频高度
        /// </summary>
        public int Height
        {
            get { return _height; }
            set { _height = value; }
        }
        private string _acodec;
        public string Acodec
        {
            get { return _acodec; }
            set { _acodec = value; }
        }
        private string _asamplerate;
        public string Asamplerate
        {
            get { return _asamplerate; }
            set { _asamplerate = value; }
        }
        /// <summary>
        /// Transform never sets it, so it stays 0 unless a caller assigns it.
        /// </summary>
        private long _fileSize;
        /// <summary>
        /// 大小
        /// </summary>
        public long FileSize
        {
            get { return _fileSize; }
            set { _fileSize = value; }
        }
        /// <summary>
        /// Splits on ':' and sums hours, minutes and seconds: "00:01:30.50" gives 0*3600 + 1*60 +
        /// 30.5 = 90.5; null gives 0, and text with fewer than three parts throws.
        /// </summary>
        public static float FormatDuration(string duration)
        {
            float sec = 0;
            if (duration != null)
            {
                string[] durationlist = duration.Split(':');
                sec = Convert.ToSingle(durationlist[0], CultureInfo.InvariantCulture) * 3600 + Convert.ToSingle(durationlist[1], CultureInfo.InvariantCulture) * 60 + Convert.ToSingle(durationlist[2], CultureInfo.InvariantCulture);
            }
            return sec;
        }
        /// <summary>
        /// 解析视频信息
        /// </summary>
        /// <param name="videoInfo"></param>
        /// <param name="input"></param>
        /// <returns></returns>
        public static VideoInfo Transform(VideoInfo videoInfo, string input)
        {
            // A passed-in object keeps any field that the patterns below do not match, so earlier
            // values can survive and satisfy the final check.
            if (videoInfo == null)
            {
                videoInfo = new VideoInfo();
            }
            #region 匹配时长，开始，总波特率
            // Example line "Duration: 00:01:30.50, start: 0.000000, bitrate: 1205 kb/s" gives
            // "00:01:30.50", "0.000000" and "1205"; a bitrate written without digits fails the
            // match, leaving BitrateAll unset.
            string pattern = @"Duration: (.*?), start: (.*?), bitrate: (\d*) kb\/s";
            // Group 2, the pixel format, may hold commas inside parentheses, e.g. "yuvj420p(pc, bt470bg)".
            // Group 3 is the resolution field; text such as a sample aspect ratio can follow the
            // WxH numbers and is cut off below.
            string pattern1 = @"Video: (.*?), ((?:[^,(]|\([^)]*\))*), (.*?), (.*?), (.*?),[,\s]";
            // Example "Audio: aac (LC), 44100 Hz" gives codec "aac (LC)" and rate "44100"; the
            // codec stops at its first comma.
            string pattern2 = @"Audio: ([^,]*), (\d*) Hz";
            Regex regex = new Regex(pattern, RegexOptions.IgnoreCase);
            MatchCollection m = regex.Matches(input);
            // Only the first match is used.
            if (m.Count > 0)
            {
                Match mc = m[0];
                string duration = mc.Groups[1].Value;
                string start = mc.Groups[2].Value;
                string allbitrate = mc.Groups[3].Value;
                videoInfo.Duration = FormatDuration(duration);
                // The invariant culture reads "0.000000" with a dot regardless of the machine's
                // culture.
                videoInfo.Start = Convert.ToSingle(start, CultureInfo.InvariantCulture);
                videoInfo.BitrateAll = allbitrate;
            }
            #endregion
            #region 匹配视频部分。编码格式，视频格式，分辨率，视频波特率，FPS
            Regex regex1 = new Regex(pattern1, RegexOptions.IgnoreCase);
            MatchCollection m1 = regex1.Matches(input);
            if (m1.Count > 0)
            {
                // Only the first video stream in the text is read; fields are taken by position,
                // so the bitrate must come fourth and the frame rate fifth.
                Match mc1 = m1[0];
                string videoCodec = mc1.Groups[1].Value;
                string videoFormat = mc1.Groups[2].Value;
                string resolution = mc1.Groups[3].Value;
                // Example: "1280x720 [SAR 1:1 DAR 16:9]" splits into "1280" and "720 [SAR 1:1 DAR
                // 16:9]", and the second part is cut at its first space to "720".
                string[] resolutionParts = resolution.Split('x');
                if (resolutionParts[1].IndexOf(" ") != -1)
                {
                    resolutionParts[1] = resolutionParts[1].Substring(0, resolutionParts[1].IndexOf(" "));
                }
                string width = resolutionParts[0];
                string height = resolutionParts[1];
                string bitrate = mc1.Groups[4].Value;
                string fps = mc1.Groups[5].Value;
                videoInfo.VCodec = videoCodec;
                videoInfo.VFormat = videoFormat;
                videoInfo.Width = Convert.ToInt32(width);
                videoInfo.Height = Convert.ToInt32(height);
                videoInfo.Bitrate = bitrate;
                videoInfo.FPS = fps;
            }
            #endregion
            #region 匹配音频部分。音频编码格式，声道，取样频率，音频波特率
            Regex regex2 = new Regex(pattern2, RegexOptions.IgnoreCase);
            MatchCollection m2 = regex2.Matches(input);
            if (m2.Count > 0)
            {
                // Only the first audio stream is read; a file without audio leaves both audio
                // fields null, which the final check allows.
                Match mc2 = m2[0];
                string audioCodec = mc2.Groups[1].Value;
                string audioSamplerate = mc2.Groups[2].Value;
                videoInfo.Acodec = audioCodec;
                videoInfo.Asamplerate = audioSamplerate;
            }
            #endregion
            // Width, height and both bitrates are required, so a probe without a video stream or
            // an overall bitrate is rejected.
            if (videoInfo.Height == 0 || videoInfo.Width == 0 || videoInfo.Bitrate == null || videoInfo.BitrateAll == null)
            {
                throw new Exception("未能取得当前视频信息或不支持当前格式视频!");
            }
            return videoInfo;
        }
        /// <summary>
        /// Always parses into a new object, so no earlier values can carry over.
        /// </summary>
        public static VideoInfo Transform(string input)
        {
            VideoInfo videoInfo = new VideoInfo();
            return Transform(videoInfo, input);
        }
    }
}
