/*
 * Runs an external converter executable as a child process to re-encode a video, probe a file's
 * stream details, grab one frame as an image, or rewrite a file with a second tool. Each operation
 * builds a command line from the public properties, starts the child with stderr redirected, and
 * blocks until it exits. Stderr lines go through Output, which feeds the Log event and the
 * AllMessage list and also carries out cancellation when IsCancel is set. The PID property links a
 * running conversion to KillProcess and to the cancel path. The probe text is handed to
 * VideoInfo.Transform for parsing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;
using System.Globalization;
using System.Windows.Forms;

namespace PELVIVIO.VideoControl
{
    /// <summary>
    /// One instance holds one job's settings; set SourceFile, TargetFile and the size, rate and
    /// quality properties before calling a method, because every method reads them at call time.
    /// </summary>
    public class FFmpegConvert
    {
        /// <summary>
        /// Only the Convert and GetInfo overloads store their child here; GetImage and QT_Faststart
        /// use a local process instead.
        /// </summary>
        private Process p;
        /// <summary>
        /// 转换工具
        /// </summary>
        private string ConvertTool
        {
            // When the app domain has a relative search path, the tool is looked up there;
            // otherwise it is taken from the application's startup folder.
            get
            {
                if (AppDomain.CurrentDomain != null && AppDomain.CurrentDomain.RelativeSearchPath != null)
                {
                    return AppDomain.CurrentDomain.RelativeSearchPath + "\\PELVIVIO.Video.dll";
                }
                return Application.StartupPath + "\\PELVIVIO.Video.dll";
            }

        }
        /// <summary>
        /// QT快速启动工具
        /// </summary>
        private string QTTool
        {
            // Resolves the second tool's path with the same rule as ConvertTool.
            get
            {
                if (AppDomain.CurrentDomain != null && AppDomain.CurrentDomain.RelativeSearchPath != null)
                {
                    return AppDomain.CurrentDomain.RelativeSearchPath + "\\PELVIVIO.Faststart.dll";
                }
                return Application.StartupPath+"\\PELVIVIO.Faststart.dll";
            }

        }
        /// <summary>
        /// Receives each cleaned stderr line while a conversion or frame grab runs, plus an empty
        /// string after a conversion ends or is cancelled.
        /// </summary>
        public event Action<string> Log;
        /// <summary>
        /// 获取信息后事件
        /// </summary> 
        public event Action<string> VideoInfoComplete;
        /// <summary>
        /// Raised only by the parameterless Convert, after the child has exited; Convert(bool) does
        /// not raise it.
        /// </summary>
        public event Action<FFmpegConvert> ConvertComplete;
        /// <summary>
        /// 是否取消
        /// </summary>
        private bool _isCancel;
        /// <summary>
        /// 是否取消
        /// </summary>
        public bool IsCancel
        {
            // Read only inside Output, so a cancel request takes effect when the child writes its
            // next stderr line, not at the moment it is set.
            get { return _isCancel; }
            set { _isCancel = value; }
        }
        public FFmpegConvert()
        {
        }
        /// <summary>
        /// Convert replaces values of zero or below with 30 and rounds the rest to whole numbers,
        /// so the property changes as a side effect of converting.
        /// </summary>
        private double _fps;
        /// <summary>
        /// 转换FPS
        /// </summary>
        public double FPS
        {
            get { return _fps; }
            set { _fps = value; }
        }
        private string _sourceFile;
        /// <summary>
        /// 源文件
        /// </summary>
        public string SourceFile
        {
            get { return _sourceFile; }
            set { _sourceFile = value; }
        }
        private string _targetFile;
        /// <summary>
        /// 目标视频文件
        /// </summary>
        public string TargetFile
        {
            get { return _targetFile; }
            set { _targetFile = value; }
        }
        /// <summary>
        /// Inserted verbatim between the rate and size options, so it must hold complete
        /// command-line options; null or empty leaves an empty slot.
        /// </summary>
        private string _qscale;
        /// <summary>
        /// 清晰度
        /// </summary>
        public string QScale
        {
            get { return _qscale; }
            set { _qscale = value; }
        }
        /// <summary>
        /// Used with Height as the -s value for both conversion and frame grabs, so 640 and 360
        /// give "640x360".
        /// </summary>
        private int _width;
        /// <summary>
        /// 输出宽度
        /// </summary>
        public int Width
        {
            get { return _width; }
            set { _width = value; }
        }
        private int _height;
        /// <summary>
        /// 输出高度
        /// </summary>
        public int Height
        {
            get { return _height; }
            set { _height = value; }
        }
        /// <summary>
        /// No method in this class assigns it; GetInfo(bool) returns its result instead of storing
        /// it here.
        /// </summary>
        private VideoInfo _videoInfo;
        /// <summary>
        /// 视频信息
        /// </summary>
        public VideoInfo VideoInfo
        {
            get { return _videoInfo; }
            set { _videoInfo = value; }
        }
        /// <summary>
        /// Seek position in seconds for GetImage.
        /// </summary>
        private double _second;
        /// <summary>
        /// 截图时间
        /// </summary>
        public double Second
        {
            get { return _second; }
            set { _second = value; }
        }
        /// <summary>
        /// GetInfo and GetImage replace it with a new list before starting; the Convert overloads
        /// do not, so their lines append to whatever list is already there, or are skipped when it
        /// is null.
        /// </summary>
        private List<string> _allMessage;
        /// <summary>
        /// 日志
        /// </summary>
        public List<string> AllMessage
        {
            get { return _allMessage; }
            set { _allMessage = value; }
        }
        #region 方法
        /// <summary>
        /// 转换
        /// </summary>
        public void Convert()
        {
            try
            {
                string arg;
                // Example: 29.97 rounds to 30, and 0 or -5 becomes 30; a whole number keeps the
                // text form of the rate and the keyframe values free of a culture decimal
                // separator.
                if (FPS <= 0)
                    FPS = 30;
                else
                    FPS = Math.Round(FPS, 0);
                // An empty source returns with no child started and no events raised, but only
                // after FPS has already been normalised.
                if (string.IsNullOrEmpty(SourceFile)) return;
                // With FPS 30 the keyframe interval -g and -keyint_min are both 60, i.e. one
                // keyframe at least every two seconds; -y overwrites TargetFile and -f mp4 fixes
                // the container.
                arg = "-i \"" + SourceFile + "\" -r " + this.FPS + " " + this.QScale + " -s " + Width.ToString() + "x" + this.Height + " -y -g " + (this.FPS * 2) + " -keyint_min " + (this.FPS * 2) + " -f mp4 \"" + TargetFile + "\"";
                p = new Process();
                p.StartInfo.FileName = this.ConvertTool;
                p.StartInfo.Arguments = arg;
                p.StartInfo.UseShellExecute = false;
                p.StartInfo.RedirectStandardError = true;
                p.StartInfo.CreateNoWindow = true;
                // Stderr is the only stream read, since that is where the tool's progress and
                // details are collected.
                p.ErrorDataReceived += new DataReceivedEventHandler(Output);
                p.Start();
                // PID is recorded so Output and KillProcess can find this child by id while it
                // runs; it is cleared once the child has exited.
                PID = p.Id;
                p.BeginErrorReadLine();
                // Blocks the calling thread for the whole conversion, so a UI caller freezes
                // unless it runs this on a worker thread.
                p.WaitForExit();
                PID = 0;
                p.Close();
                p.Dispose();
                if (Log != null)
                {
                    Log("");
                }
                if (ConvertComplete != null)
                {
                    ConvertComplete(this);
                }
            }
            catch (Exception er)
            {
                throw er;
            }
        }
        /// <summary>
        /// 转换
        /// </summary>
        public void Convert(bool temp)
        {
            // Same encode as the parameterless overload, but the encoded file is then passed
            // through QT_Faststart and the intermediate file is removed; ConvertComplete is not
            // raised.
            try
            {
                string arg;
                if (FPS <= 0)
                    FPS = 30;
                else
                    FPS = Math.Round(FPS, 0);
                if (string.IsNullOrEmpty(SourceFile)) return;
                arg = "-i \"" + SourceFile + "\" -r " + this.FPS + " " + this.QScale + " -s " + Width.ToString() + "x" + this.Height + " -y -g " + (this.FPS * 2) + " -keyint_min " + (this.FPS * 2) + " -f mp4 \"" + TargetFile + "\"";
                p = new Process();
                p.StartInfo.FileName = this.ConvertTool;
                p.StartInfo.Arguments = arg;
                p.StartInfo.UseShellExecute = false;
                p.StartInfo.RedirectStandardError = true;
                p.StartInfo.CreateNoWindow = true;
                p.ErrorDataReceived += new DataReceivedEventHandler(Output);
                p.Start();
                PID = p.Id;
                p.BeginErrorReadLine();
                p.WaitForExit();
                PID = 0;
                p.Close();
                p.Dispose();
                if (Log != null)
                {
                    Log("");
                }
                // Both properties are rewritten, so after this call SourceFile and TargetFile no
                // longer hold the values the caller set.
                SourceFile = TargetFile;
                // Every "NOTTQ" is removed from the path, so "clipNOTTQ.mp4" yields the final name
                // "clip.mp4"; a path without it gives the same name for input and output.
                TargetFile = SourceFile.Replace("NOTTQ", "");
                // A conversion that failed or was cancelled leaves no encoded file, which surfaces
                // here as an exception.
                if (!System.IO.File.Exists(SourceFile))
                {
                    throw new Exception("要进行QT_Faststart的文件不存在：" + SourceFile);
                }
                // Reads the just-encoded SourceFile and writes TargetFile.
                QT_Faststart();
                // Deletes the intermediate file, unless the names are equal and it is the only output.
                if (SourceFile != TargetFile)
                    File.Delete(SourceFile);
            }
            catch (Exception er)
            {
                throw er;
            }
        }
        /// <summary>
        /// 进程PID
        /// </summary>
        private int PID { get; set; }
        /// <summary>
        /// Called on a thread-pool thread for each stderr line, so the Log handlers and AllMessage
        /// are touched off the caller's thread.
        /// </summary>
        private void Output(object sendProcess, DataReceivedEventArgs output)
        {

            // Cancellation runs here rather than in IsCancel's setter, and it runs on every later
            // line until the child is gone.
            if (this.IsCancel)
            {
                try
                {
                    System.Diagnostics.Process[] processes = Process.GetProcesses();
                    for (int i = 0; i < processes.Length; i++)
                    {
                        System.Diagnostics.Process process = processes[i];
                        // The child is matched by the id recorded in Convert, so only this
                        // instance's conversion is killed.
                        if (this.PID == process.Id)
                        {
                            process.Kill();
                            if (Log != null)
                            {
                                Log("");
                            }
                            // Removes the partly written output so no truncated file remains.
                            if (System.IO.File.Exists(this.TargetFile))
                                System.IO.File.Delete(this.TargetFile);
                            break;
                        }
                    }
                    // Any failure while killing or deleting is swallowed, and the line that
                    // triggered the cancel is neither logged nor stored.
                    return;
                }
                catch (Exception er)
                {
                    return;
                }
            }


            // Null data marks the end of the stream, and empty lines are skipped, so neither
            // reaches Log or AllMessage.
            if (!string.IsNullOrEmpty(output.Data))
            {
                string data = output.Data;
                if (!string.IsNullOrEmpty(data))
                {
                    // Tool names in the text are replaced before the line is shown or stored, so
                    // AllMessage and the parsed probe text carry the replacements.
                    data = data.Replace("ffmpeg", "PELVIVIO.Video");
                    data = data.Replace("FFmpeg", "PELVIVIO");
                    Console.WriteLine(data);
                    if (Log != null)
                    {
                        Log(data);
                    }
                    // AllMessage is the only collector GetInfo reads, which is why it still
                    // receives lines while Log is cleared.
                    if (AllMessage != null)
                    {
                        AllMessage.Add(data);
                    }
                }
            }
        }
        /// <summary>
        /// 取消
        /// </summary>
        public void KillProcess()
        {
            // Zero means no conversion is running on this instance; GetInfo, GetImage and
            // QT_Faststart never set PID.
            if (PID == 0)
                return;
            // Scans every process on the machine for the recorded id, so the cost grows with the
            // number of running processes.
            System.Diagnostics.Process[] processes = Process.GetProcesses();
            for (int i = 0; i < processes.Length; i++)
            {
                System.Diagnostics.Process process = processes[i];
                if (this.PID == process.Id)
                {
                    process.Kill();
                    // A delete failure, such as the file still being locked right after the kill,
                    // is ignored.
                    if (System.IO.File.Exists(this.TargetFile))
                    {
                        try
                        {
                            System.IO.File.Delete(this.TargetFile);
                        }
                        catch
                        {
                        }
                    }
                    break;
                }
            }
        }
        /// <summary>
        /// Kills any process with either tool name, including ones started by other instances or
        /// other programs, and deletes no files.
        /// </summary>
        public void KillProcessAll()
        {
            System.Diagnostics.Process[] processes = Process.GetProcesses();
            for (int i = 0; i < processes.Length; i++)
            {
                System.Diagnostics.Process process = processes[i];
                // Names are upper-cased so the comparison ignores case.
                if (process.ProcessName.ToUpper() == "PELVIVIO.VIDEO.DLL" || process.ProcessName.ToUpper() == "PELVIVIO.FASTSTART.DLL")
                {
                    process.Kill();
                }
            }
        }
        /// <summary>
        /// 检测 FFMPEG 是否正常
        /// </summary>
        /// <returns></returns>
        public bool CheckedFFMPEG()
        {
            // True when at least one process with either tool name is running anywhere on the
            // machine.
            System.Diagnostics.Process[] processes = Process.GetProcesses();
            for (int i = 0; i < processes.Length; i++)
            {
                System.Diagnostics.Process process = processes[i];
                if (process.ProcessName.ToUpper() == "PELVIVIO.VIDEO.DLL" || process.ProcessName.ToUpper() == "PELVIVIO.FASTSTART.DLL")
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// 获取信息
        /// </summary>
        /// <returns></returns>
        public void GetInfo()
        {
            // The current subscribers are saved so the finally block can restore them even when a
            // check below throws.
            var log = Log;
            try
            {
                // Clears the Log subscribers while probing so probe output does not reach the
                // progress log; they are restored afterwards.
                Log = null;
                if (string.IsNullOrEmpty(SourceFile))
                {
                    throw new Exception("无视频文件信息");
                }
                if (!System.IO.File.Exists(SourceFile))
                {
                    throw new Exception("视频文件不存在");
                }
                // Only the input is passed, so the method relies on what the tool writes to stderr
                // about the file.
                var arg = "-i \"" + SourceFile + "\"";
                p = new Process();
                p.StartInfo.FileName = this.ConvertTool;
                p.StartInfo.Arguments = arg;
                p.StartInfo.UseShellExecute = false;
                p.StartInfo.RedirectStandardError = true;
                p.StartInfo.CreateNoWindow = true;
                p.ErrorDataReceived += new DataReceivedEventHandler(Output);
                // A fresh list is set before Start, so only this probe's lines are collected.
                AllMessage = new List<string>();
                p.Start();
                p.BeginErrorReadLine();
                // The parameterless WaitForExit also waits for the asynchronous stderr reads to
                // finish, so AllMessage is complete before it is joined below.
                p.WaitForExit();
                p.Close();
                p.Dispose();
                // Lines are joined with CRLF into one block of text for the event handler.
                string msg = "";
                //转换信息
                foreach (var item in AllMessage)
                {
                    msg += item + "\r\n";
                }
                // Without subscribers the probe text is discarded.
                if (VideoInfoComplete != null)
                {
                    VideoInfoComplete(msg);
                }
            }
            catch (Exception er)
            {
                throw er;
            }
            finally
            {
                // Restores the subscribers on both success and failure.
                Log = log;
            }
        }
        /// <summary>
        /// 获取信息
        /// </summary>
        /// <returns></returns>
        public VideoInfo GetInfo(bool temp)
        {
            // Same probe as GetInfo(), but the text is parsed and returned instead of being raised
            // through VideoInfoComplete.
            var log = Log;
            try
            {
                Log = null;
                if (string.IsNullOrEmpty(SourceFile))
                {
                    throw new Exception("无视频文件信息");
                }
                if (!System.IO.File.Exists(SourceFile))
                {
                    throw new Exception("视频文件不存在");
                }
                var arg = "-i \"" + SourceFile + "\"";
                p = new Process();
                p.StartInfo.FileName = this.ConvertTool;
                p.StartInfo.Arguments = arg;
                p.StartInfo.UseShellExecute = false;
                p.StartInfo.RedirectStandardError = true;
                p.StartInfo.CreateNoWindow = true;
                p.ErrorDataReceived += new DataReceivedEventHandler(Output);
                AllMessage = new List<string>();
                p.Start();
                p.BeginErrorReadLine();
                p.WaitForExit();
                p.Close();
                p.Dispose();
                string msg = "";
                //转换信息
                foreach (var item in AllMessage)
                {
                    msg += item + "\r\n";
                }
                // Transform throws when size or bitrate cannot be found, and that exception passes
                // to the caller.
                return VideoControl.VideoInfo.Transform(msg);
            }
            catch (Exception er)
            {
                throw er;
            }
            finally
            {
                Log = log;
            }
        }
        /// <summary>
        /// 获取一帧图片
        /// </summary>
        /// <returns></returns>
        public void GetImage()
        {
            // These checks run before any process is started.
            if (string.IsNullOrEmpty(SourceFile))
            {
                throw new Exception("请输入视频文件");
            }
            if (!File.Exists(SourceFile))
            {
                throw new Exception("视频文件不存在，无法获取缩略图片");
            }
            try
            {
                // Second uses the invariant culture, so 1.5 is written as "1.5" and never as "1,5"
                // under cultures that use a decimal comma.
                string arg;
                // -ss seeks to Second and -vframes 1 takes one frame there; image2 writes the frame
                // to TargetFile, which -y overwrites.
                arg = "-i \"" + this.SourceFile + "\" -y -f image2 -ss " + Second.ToString(CultureInfo.InvariantCulture) + " -vframes 1 -s " + Width.ToString() + "x" + Height.ToString() + " \"" + this.TargetFile + "\"";
                // A local process is used, so p still points at any earlier conversion.
                Process p = new Process();
                p.StartInfo.FileName = this.ConvertTool;
                p.StartInfo.Arguments = arg;
                p.StartInfo.UseShellExecute = false;
                p.StartInfo.RedirectStandardError = true;
                p.StartInfo.CreateNoWindow = true;
                p.ErrorDataReceived += new DataReceivedEventHandler(Output);
                AllMessage = new List<string>();
                p.Start();
                p.BeginErrorReadLine();
                // Waits at most 10000 ms; Close and Dispose then run whether or not the child has
                // finished.
                p.WaitForExit(10000);
                p.Close();
                p.Dispose();
            }
            catch (Exception er)
            {
                throw er;
            }
        }
        /// <summary>
        /// QT快速启动
        /// </summary>
        public void QT_Faststart()
        {
            try
            {
                // An empty source returns silently, while an empty TargetFile is still passed on.
                if (string.IsNullOrEmpty(SourceFile)) return;
                // The tool takes two quoted paths, input first and output second.
                var arg = "\"" + this.SourceFile + "\" \"" + TargetFile + "\"";
                Process p = new Process();
                p.StartInfo.FileName = this.QTTool;
                p.StartInfo.Arguments = arg;
                p.StartInfo.UseShellExecute = false;
                p.StartInfo.RedirectStandardError = true;
                p.StartInfo.CreateNoWindow = true;
                p.Start();
                // Stderr is redirected and read, but no handler is attached, so its lines are
                // discarded and cannot trigger cancellation.
                p.BeginErrorReadLine();
                p.WaitForExit();
                p.Close();
                p.Dispose();
            }
            catch (Exception er)
            {
                throw er;
            }

        }
        #endregion
    }
}
