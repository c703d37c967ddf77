/*
 * Runs a deployment bootstrap: it reads a root URL and a file name from user settings, downloads a
 * JSON DeployConfig from that URL, fetches each file in its SetupDemoConfig.FileInfoList into a
 * local setup directory, then starts UpdateDemon.exe there. The DataContract classes map that
 * JSON, and JsonHelper converts it in both directions with DataContractJsonSerializer.
 * HttpDownloadFile first probes a URL's length, then streams its body to disk, and reports request
 * failures as false. Every step writes timestamped lines through the shared Program.log, a Logger
 * whose constructor prunes older log files. FileUtil also offers a copy that keeps a backup and
 * verifies the result by length.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows.Forms;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Net;
using System.Text;

namespace SetupDemon
{
    /// <summary>
    /// Root of the deployment JSON. EmitDefaultValue = false leaves null members out when
    /// serializing, and IsRequired = false lets either section be absent when reading, in which
    /// case it stays null.
    /// </summary>
    [System.Runtime.Serialization.DataContract]
    class DeployConfig
    {
        [System.Runtime.Serialization.DataMember(IsRequired = false, EmitDefaultValue = false)]
        public SetupDemonConfig SetupDemoConfig { get; set; }
        [System.Runtime.Serialization.DataMember(IsRequired = false, EmitDefaultValue = false)]
        public UpdateDemonConfig UpdateDemoConfig { get; set; }
    }
    /// <summary>
    /// Section that Main acts on: where files go and which files to fetch.
    /// </summary>
    [System.Runtime.Serialization.DataContract]
    class SetupDemonConfig
    {
        /// <summary>
        /// When this is null or empty, Main falls back to Application.UserAppDataPath.
        /// </summary>
        [System.Runtime.Serialization.DataMember(IsRequired = false, EmitDefaultValue = false)]
        public string LocalSetupDir { get; set; }
        /// <summary>
        /// Each FilePath is appended both to the root URL and to the setup directory, so it is a
        /// relative path such as UpdateDemon.exe.
        /// </summary>
        [System.Runtime.Serialization.DataMember(IsRequired = false, EmitDefaultValue = false)]
        public FileInfoItem[] FileInfoList { get; set; }
    }
    [System.Runtime.Serialization.DataContract]
    class UpdateDemonConfig
    {
        [System.Runtime.Serialization.DataMember(IsRequired = false, EmitDefaultValue = false)]
        public DeskShortcut DeskShortcut { get; set; }
        [System.Runtime.Serialization.DataMember(IsRequired = false, EmitDefaultValue = false)]
        public string UpdateVersion { get; set; }
        [System.Runtime.Serialization.DataMember(IsRequired = false, EmitDefaultValue = false)]
        public FileInfoItem[] FileInfoList { get; set; }
    }
    [System.Runtime.Serialization.DataContract]
    class DeskShortcut
    {
        [System.Runtime.Serialization.DataMember(IsRequired = false, EmitDefaultValue = false)]
        public string ShortcutCmd { get; set; }
        [System.Runtime.Serialization.DataMember(IsRequired = false, EmitDefaultValue = false)]
        public string ShortcutName { get; set; }
        [System.Runtime.Serialization.DataMember(IsRequired = false, EmitDefaultValue = false)]
        public string ShortcutIcon { get; set; }
    }
    [System.Runtime.Serialization.DataContract]
    class FileInfoItem
    {
        [System.Runtime.Serialization.DataMember(IsRequired = false, EmitDefaultValue = false)]
        public string FilePath { get; set; }
    }
    internal static class Program
    {
        /// <summary>
        /// Initialized before Main's body runs, so old logs are pruned at startup; the log file is
        /// the executable path plus a 17-digit timestamp, a 4-digit random number and .log.
        /// </summary>
        public static Logger log = LogUtil.FullNowStringRandom4IntLogger(Application.ExecutablePath);

        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Show is used rather than Application.Run, so no message loop runs: the form is
            // painted by the single DoEvents call and is not pumped again during the blocking
            // downloads below.
            new Form1().Show();
            Application.DoEvents();
            // The root is concatenated directly with file names, so it must end with a slash, as
            // its default value does.
            var ConfingJsonRootUrl = global::SetupDemon.Properties.Settings.Default.ConfingJsonRootUrl;
            var ConfingJsonFileName = global::SetupDemon.Properties.Settings.Default.ConfingJsonFileName;
            Console.WriteLine($"ConfingJsonRootUrl={ConfingJsonRootUrl}");
            Console.WriteLine($"ConfingJsonFileName={ConfingJsonFileName}");
            log.log($"ConfingJsonRootUrl={ConfingJsonRootUrl}");
            log.log($"ConfingJsonFileName={ConfingJsonFileName}");
            // Built-in sample of the expected configuration; it is only serialized to a template
            // file and logged, and the deployment itself uses the downloaded file.
            DeployConfig initConfig = new DeployConfig()
            {
                SetupDemoConfig = new SetupDemonConfig()
                {
                    LocalSetupDir = @"C:\Users\devuser\Desktop\cef",
                    FileInfoList = new FileInfoItem[]
                    {
                        new FileInfoItem(){FilePath="UpdateDemon.exe" },
                        new FileInfoItem(){FilePath="UpdateDemon.exe.config" },
                        new FileInfoItem(){FilePath="CopyRun.exe" },
                    }
                },
                UpdateDemoConfig = new UpdateDemonConfig()
                {
                    UpdateVersion = String.Empty,
                    DeskShortcut = new DeskShortcut()
                    {
                        ShortcutCmd = "cef.demo.exe",
                        ShortcutIcon = "AppIcon.ico",
                        ShortcutName = string.Empty
                    },
                    FileInfoList = new FileInfoItem[]
                    {
                        new FileInfoItem(){FilePath="cef.demo.exe" },
                        new FileInfoItem(){FilePath="UpdateDemon.exe.config" },
                        new FileInfoItem(){FilePath="CopyRun.exe" },
                        new FileInfoItem(){FilePath="AppIcon.ico" },
                    }
                }
            };
            // The DirectoryInfo wraps the executable's own path, so Parent is the folder that
            // contains the executable.
            var nowDirInfo = new DirectoryInfo(Application.ExecutablePath).Parent;
            var sep = Path.DirectorySeparatorChar;
            string initjson = JsonHelper.Serialize(initConfig);
            // The template is rewritten on every run. Empty strings such as UpdateVersion are
            // still emitted, because only null counts as the default here.
            File.WriteAllText($"{nowDirInfo.FullName}{sep}deploy_config_SetupDemon_tpl.json", initjson, Encoding.UTF8);

            // Any earlier copy is replaced, because Download deletes an existing local file before
            // fetching.
            FileInfo deployFile = new FileInfo($"{Application.UserAppDataPath}{sep}deploy_config.json");
            bool downLoadOk = HttpDownloadFile.Download(ConfingJsonRootUrl + ConfingJsonFileName, deployFile.FullName);
            if (!downLoadOk)
            {
                log.log("下载json文件失败。");
                return;
            }
            log.log($"下载json文件到{deployFile.FullName}。");
            log.log(initjson);

            // Read back from disk, since Download only writes the file and returns a flag.
            string json = File.ReadAllText(deployFile.FullName, Encoding.UTF8);
            DeployConfig deployConfig;
            try
            {
                // Malformed JSON makes the serializer throw; the message is logged and setup
                // stops.
                deployConfig = JsonHelper.Deserialize<DeployConfig>(json);
            }
            catch (Exception ex)
            {
                log.log(ex.Message);
                return;
            }
            // The null-conditional chain covers a missing root, section or list. An empty list
            // passes this check.
            if (deployConfig?.SetupDemoConfig?.FileInfoList == null)
            {
                log.log("json文件中没有SetupDemoConfig.FileInfoList。");
                return;
            }

            var localSetupDir = new DirectoryInfo(Application.UserAppDataPath ?? "");
            if(!string.IsNullOrEmpty(deployConfig.SetupDemoConfig.LocalSetupDir))
            {
                localSetupDir = new DirectoryInfo(deployConfig.SetupDemoConfig.LocalSetupDir);
            }

            // All stops at the first false, so files after a failed one are not fetched and
            // UpdateDemon.exe is not started. An empty list yields true and goes straight to
            // launching.
            bool downAndDelOk = deployConfig.SetupDemoConfig.FileInfoList.All(x =>
            {
                string localFile = $"{localSetupDir}{sep}{x.FilePath}";
                // An entry such as ..\x.exe resolves outside the setup directory and aborts the
                // run in the same way as a failed download.
                if (!IsInsideDir(localSetupDir, localFile))
                {
                    log.log($"下载{x.FilePath}文件失败。");
                    return false;
                }
                bool ok = HttpDownloadFile.Download(ConfingJsonRootUrl + x.FilePath, localFile);
                if (!ok)
                {
                    log.log($"下载{x.FilePath}文件失败。");
                }
                else
                {
                    log.log($"下载{x.FilePath}文件成功。");
                }
                return ok;
            });
            if (!downAndDelOk)
            {
                return;
            }
            // The launcher name is fixed, so the file list has to deliver UpdateDemon.exe into
            // this directory. Main does not wait for the started process.
            var exePath = $"{localSetupDir}{sep}UpdateDemon.exe";
            Process.Start(new ProcessStartInfo { FileName = exePath, WorkingDirectory = localSetupDir.FullName });
            log.log($"Process.Start(new ProcessStartInfo {{ FileName = {exePath},WorkingDirectory = {localSetupDir.FullName} }});");
        }

        /// <summary>
        /// Resolves path to an absolute path and checks that it lies under baseDir. Example: base
        /// C:\s and path C:\s\..\x.exe resolve to C:\x.exe, which does not start with C:\s\, so the
        /// result is false.
        /// </summary>
        private static bool IsInsideDir(DirectoryInfo baseDir, string path)
        {
            try
            {
                // The single trailing separator stops a sibling such as C:\s2\a from matching base
                // C:\s.
                string basePath = baseDir.FullName.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                // GetFullPath resolves . and .. segments, and the prefix comparison ignores case,
                // as Windows paths do.
                return Path.GetFullPath(path).StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception ex)
            {
                // An invalid path makes GetFullPath throw; that path is treated as outside the
                // directory.
                log.log(ex.Message);
                return false;
            }
        }
    }

    internal class HttpDownloadFile
    {
        /// <summary>
        /// 从指定的Url地址下载文件到本地的指定路径
        /// </summary>
        /// <param name="url">Url地址</param>
        /// <param name="localfile">本地文件</param>
        /// <returns></returns>
        public static bool Download(string url, string localfile)
        {
            bool flag = false;
            long startPosition = 0; // 上次下载的文件起始位置
            FileStream writeStream;
            // 取得下载文件长度
            long remoteFileLength = GetHttpLength(url);
            Console.WriteLine("remoteFileLength=" + remoteFileLength.ToString());
            Program.log.log(url);
            // Each file costs two GET requests, one for the length and one for the body. A length
            // of -1 (header absent), a length of 0 (empty file) and the 0 returned on any error
            // all stop here.
            if (remoteFileLength <= 0) // 远程获取到的长度小于零，远程文件不存在
            {
                Console.WriteLine("远程文件不存在.");
                return false;
            }

            // The existing file is removed before the request, so a failure later leaves either no
            // file or a partial one at this path.
            if (File.Exists(localfile))
            {
                File.Delete(localfile);
            }
            string pFilename = Path.GetFileName(localfile);
            // Strips the file name and keeps the trailing separator; for example, C:\d\x.exe gives
            // C:\d\.
            string outPath = localfile.Substring(0, (localfile.Length - pFilename.Length));
            if (!Directory.Exists(outPath))
            {
                Directory.CreateDirectory(outPath);
            }
            // FileMode.Create truncates any file at this path.
            writeStream = new FileStream(localfile, FileMode.Create);// 打开本地文件(如果文件不存在，则创建一个新文件)

            startPosition = 0;
            Stream readStream = null;

            try
            {
                HttpWebRequest myRequest = (HttpWebRequest)HttpWebRequest.Create(url); // 设置参数

                if (startPosition > 0)
                    myRequest.AddRange(startPosition); //设置Range值

                // A non-success HTTP status makes GetResponse throw a WebException, which the
                // catch below turns into false.
                readStream = myRequest.GetResponse().GetResponseStream();// 向服务器请求,获得服务器的回应数据流
                byte[] btArray = new byte[2048];// 定义一个字节数据,用来向readStream读取内容和向writeStream写入内容
                // Copies at most 2048 bytes per read until Read returns 0 at the end of the body.
                int contentSize = readStream.Read(btArray, 0, btArray.Length);// 向远程文件读第一次

                long currPostion = startPosition;
                while (contentSize > 0)// 如果读取长度大于零则继续读
                {
                    currPostion = currPostion + contentSize;

                    writeStream.Write(btArray, 0, contentSize);// 写入本地文件
                    contentSize = readStream.Read(btArray, 0, btArray.Length);// 继续向远程文件读取
                }

                //关闭流
                writeStream.Close();
                readStream.Close();
                flag = true; //返回true下载成功
            }
            catch (Exception)
            {
                // The partly written file stays on disk; readStream is null if the failure came
                // before the response.
                writeStream.Close();
                readStream?.Close();
                flag = false; //返回false下载失败
            }
            return flag;
        }

        /// <summary>
        /// 获取远程文件长度
        /// </summary>
        /// <param name="url"></param>
        /// <returns></returns>
        private static long GetHttpLength(string url)
        {
            // Returns ContentLength only for 200 OK. Any other status, or any exception, yields 0,
            // which Download treats as a missing file.
            long httpLength = 0;
            try
            {
                HttpWebRequest req = (HttpWebRequest)HttpWebRequest.Create(url);
                HttpWebResponse rsp = (HttpWebResponse)req.GetResponse();
                if (rsp.StatusCode == HttpStatusCode.OK)
                {
                    httpLength = rsp.ContentLength;
                }
                rsp.Close();
                return httpLength;
            }
            catch (Exception ex)
            {
                Program.log.log(ex.Message);
                return httpLength;
            }
        }
    }
    class JsonHelper
    {
        public static string Serialize<T>(T data)
        {
            // Uses the runtime type of data, so data must not be null.
            var js = new DataContractJsonSerializer(data.GetType());
            using (MemoryStream msObj = new MemoryStream())
            {
                js.WriteObject(msObj, data);
                // DataContractJsonSerializer writes UTF-8 by default, so the bytes are decoded
                // with the same encoding.
                return Encoding.UTF8.GetString(msObj.ToArray());
            }
        }

        public static T Deserialize<T>(string json)
        {
            using (MemoryStream ms = new MemoryStream(Encoding.UTF8.GetBytes(json)))
            {
                // Unlike Serialize, the target type comes from T. JSON members that have no
                // matching DataMember are ignored.
                DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(T));
                return (T)serializer.ReadObject(ms);
            }
        }
    }
    /// <summary>
    /// Static helpers: log appends a millisecond-timestamped line to any path, and the factories
    /// build Loggers whose file names carry different suffixes.
    /// </summary>
    public class LogUtil
    {
        public static void log(string path, string contents)
        {
            FileUtil.AppendAllTextLine(path, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + contents);
        }

        public static Logger FullNowStringLogger(string logFileName)
        {
            return new Logger(logFileName, Logger.LogFileIdx.FullNowString);
        }

        public static Logger FullNowStringGuidLogger(string logFileName)
        {
            return new Logger(logFileName, Logger.LogFileIdx.FullNowString, Logger.LogFileIdx.Guid);
        }

        public static Logger FullNowStringRandom4IntLogger(string logFileName)
        {
            return new Logger(logFileName, Logger.LogFileIdx.FullNowString, Logger.LogFileIdx.Random4Int);
        }
    }
    public class Logger
    {
        public enum LogFileIdx { None, Guid, FullNowString, Random4Int, Random6Int }
        private string innerlogFileName = string.Empty;
        /// <summary>
        /// Builds the log file name from the given base name and up to four suffixes, then deletes
        /// older logs of the same shape, keeping the newest maxLogCount - 1.
        /// </summary>
        public Logger(string logFileName, LogFileIdx LogFileIdx1 = LogFileIdx.None, LogFileIdx LogFileIdx2 = LogFileIdx.None, LogFileIdx LogFileIdx3 = LogFileIdx.None, LogFileIdx LogFileIdx4 = LogFileIdx.None, int maxLogCount = 5)
        {
            // Suffixes are concatenated with no separator. Program's logger gives the executable
            // path followed by 17 timestamp digits, 4 random digits and .log.
            innerlogFileName = logFileName + GetLogFileIdxText(LogFileIdx1) + GetLogFileIdxText(LogFileIdx2) + GetLogFileIdxText(LogFileIdx3) + GetLogFileIdxText(LogFileIdx4) + ".log";
            FileInfo logFile = new FileInfo(logFileName);
            FileInfo innerLogFile = new FileInfo(innerlogFileName);
            DirectoryInfo di = logFile.Directory;
            // The pattern is the base file name padded with ? wildcards and followed by .log, so
            // it matches earlier logs whose suffix has a similar length in the same directory.
            FileInfo[] fileInfos = di.GetFiles(logFile.Name.PadRight(innerLogFile.Name.Length - 3, '?') + ".log", SearchOption.TopDirectoryOnly);
            // Timestamp suffixes make a descending name sort newest-first. With 7 matches and
            // maxLogCount 5, Skip(4) deletes the 3 oldest. The new file is only created by the
            // first log call, so it is not among the matches.
            fileInfos.OrderByDescending(x => x.Name).Skip(maxLogCount - 1).ToList().ForEach(x => x.Delete());
        }
        private string GetLogFileIdxText(LogFileIdx lfi)
        {
            string rt = string.Empty;
            if (lfi == LogFileIdx.None) { rt = string.Empty; }
            if (lfi == LogFileIdx.Guid) { rt = Guid.NewGuid().ToString(); }
            // Next excludes its upper bound, giving 1000 to 9998; the 6-digit case gives 100000 to
            // 999998.
            if (lfi == LogFileIdx.Random4Int) { rt = new Random().Next(1000, 9999).ToString(); }
            if (lfi == LogFileIdx.Random6Int) { rt = new Random().Next(100000, 999999).ToString(); }
            // Fixed-width digits from year down to milliseconds, so file names sort in time order.
            if (lfi == LogFileIdx.FullNowString) { rt = DateTime.Now.ToString("yyyyMMddHHmmssfff"); }
            return rt;
        }
        public void log(string log)
        {
            // Each call opens, appends to and closes the file, creating it on the first call.
            FileUtil.AppendAllTextLine(innerlogFileName, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + log);
        }
    }
    public class FileUtil
    {
        public static void AppendAllTextLine(string path, string contents)
        {
            File.AppendAllText(path, contents + Environment.NewLine, Encoding.UTF8);
        }

        /// <summary>
        /// Backs up an existing destination, copies over it, then polls until the destination
        /// length equals the source length. With the defaults that means up to 10 checks 100 ms
        /// apart.
        /// </summary>
        public static bool FileCopy(string sourceFileName, string destFileName, int reTryCount = 10, int reTryWaitMilliseconds = 100)
        {
            var sourceFile = new FileInfo(sourceFileName);
            var destFile = new FileInfo(destFileName);
            // The backup sits beside the source, not the destination; its tick count and GUID keep
            // the name unique.
            var backupFile = new FileInfo($"{sourceFile.FullName}_bak_{DateTime.Now.Ticks}_{Guid.NewGuid()}");
            if (destFile.Exists) { File.Copy(destFile.FullName, backupFile.FullName, true); }
            File.Copy(sourceFile.FullName, destFile.FullName, true);
            for (int i = 0; i < reTryCount; i++)
            {
                // A new FileInfo is created for each check because a FileInfo keeps the length it
                // read earlier.
                destFile = new FileInfo(destFileName);
                if (destFile.Length == sourceFile.Length) { break; }
                Console.WriteLine($"文件大小不一致等待{reTryWaitMilliseconds}ms再试");
                System.Threading.Thread.Sleep(reTryWaitMilliseconds);
            }
            if (destFile.Length == sourceFile.Length)
            {
                Console.WriteLine("文件拷贝完成");
                // The backup is deleted only on success; a failed check leaves it in place for
                // recovery.
                File.Delete(backupFile.FullName);
                return true;
            }
            else
            {
                Console.WriteLine("文件拷贝失败");
                return false;
            }
        }
    }
}
