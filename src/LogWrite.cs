/*
 * Formats each log line with level, timestamp and caller, prints it to the Unity console and, when
 * file output is on, appends it to a per-day file under a platform-dependent RunResource/Log
 * folder. The constructor picks the folder and calls open, which creates the writer through create
 * only when file output is selected and no writer exists. File writes, open and close share one
 * static lock, so file access from any thread or any instance is serialized.
 */
using System;
using System.IO;
using System.Text;
using UnityEngine;

namespace GameLoader
{
    internal class LogWrite
    {
        private const int fileMaxSize = 5242880;
        /// <summary>
        /// Day stamp in yyyyMMdd form used in the log file name; it is refreshed only when create
        /// opens a file.
        /// </summary>
        private string curDay;
        private static readonly object locker = new object();
        private string saveLogDir;
        private FileStream fileStream;
        private StreamWriter streamWriter;
        public LogOutputWay outputWay = LogOutputWay.CONSLE;
        private int fileNo = 1;
        private string persistentDataPath;

        public LogWrite(LogOutputWay outputWay, string persistentDataPath)
        {
            this.outputWay = outputWay;
            this.persistentDataPath = persistentDataPath;
            this.curDay = DateTime.Now.ToString("yyyyMMdd");
            // Windows players log inside the folder that holds StreamingAssets. The editor builds
            // a per-project folder under persistentDataPath, and other platforms use
            // persistentDataPath directly.
            if (Application.platform == RuntimePlatform.WindowsPlayer)
                this.saveLogDir = Application.streamingAssetsPath.Replace("StreamingAssets", "") + "/RunResource/Log/";
            else if (Application.isEditor) 
            {
                // Example: D:/Work/Proj/Assets/StreamingAssets becomes D:/Work/Proj, giving
                // directoryName /Proj and folderName /Work. Logs then go to persistentDataPath +
                // /Work//Proj/RunResource/Log/, since both names keep their leading slash.
                string path = Application.streamingAssetsPath.Replace("\\", "/").Replace("/Assets/StreamingAssets", "");
                int index = path.LastIndexOf("/");
                string directoryName = path.Substring(index);
                path = path.Substring(0, index);
                index = path.LastIndexOf("/");
                string folderName = "Default";
                if (index > -1)
                {
                    folderName = path.Substring(index);
                }
                this.saveLogDir = persistentDataPath + folderName + "/" + directoryName + "/RunResource/Log/";
            }
            else
                this.saveLogDir = persistentDataPath + "/RunResource/Log/";
            this.open();
        }

        public void write(string name, string level, string log)
        {
            // Null or empty messages produce no output at all.
            if (string.IsNullOrEmpty(log))
                return;
            StringBuilder stringBuilder = new StringBuilder();
            stringBuilder.Append("[" + level + "]");
            stringBuilder.Append("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "]");
            stringBuilder.Append("[" + name + "]");
            stringBuilder.Append(" " + log);
            // Console output happens outside the lock. ERROR and EXCEPT go to LogError, WARNING to
            // LogWarning, and anything else to Log.
            if (this.outputWay == LogOutputWay.CONSLE || this.outputWay == LogOutputWay.ALL)
            {
                if (level.Equals(GameLog.STR_ERROR) || level.Equals(GameLog.STR_EXCEPT))
                    Debug.LogError(stringBuilder);
                else if (level.Equals(GameLog.STR_WARIN))
                    Debug.LogWarning(stringBuilder);
                else
                    Debug.Log(stringBuilder);
            }

            lock (LogWrite.locker)
            {
                // Skips the file when the output way excludes it or the writer failed to open.
                // Each line is flushed at once so it reaches the file immediately.
                if (this.outputWay != LogOutputWay.FILE && this.outputWay != LogOutputWay.ALL || this.streamWriter == null)
                    return;
                this.streamWriter.WriteLine(stringBuilder);
                this.streamWriter.Flush();
            }
        }

        public void open()
        {
            lock (LogWrite.locker)
            {
                if ((this.outputWay == LogOutputWay.FILE || this.outputWay == LogOutputWay.ALL) && this.streamWriter == null)
                    this.create(this.curDay, this.fileNo);
            }
        }

        public void close()
        {
            lock (LogWrite.locker)
            {
                if (this.streamWriter != null)
                {
                    this.streamWriter.Close();
                    this.streamWriter.Dispose();
                }

                if (this.fileStream != null)
                {
                    this.fileStream.Close();
                    this.fileStream.Dispose();
                }

                // Both references are cleared so a later open can create a fresh writer.
                this.fileStream = null;
                this.streamWriter = null;
            }
        }

        private void create(string curDate, int no)
        {
            string path = null;
            try
            {
                this.saveLogDir = this.saveLogDir.Replace("\\", "/");
                Debug.Log("[LogWrite-create()] Application.persistentDataPath=" + Application.persistentDataPath);
                Debug.Log("[LogWrite-create()] localPersistentDataPath=" + this.persistentDataPath);
                Debug.Log("[LogWrite-create()] saveLogDir=" + this.saveLogDir);
                // Because saveLogDir ends in '/', GetDirectoryName returns the folder itself
                // without the trailing slash.
                string directoryName = Path.GetDirectoryName(this.saveLogDir);
                Debug.Log("[LogWrite-create()] logDir=" + directoryName);
                if (!Directory.Exists(directoryName))
                    Directory.CreateDirectory(directoryName);
                string str = DateTime.Now.ToString("yyyyMMdd");
                // A changed date switches curDay and resets fileNo. The date is checked only here,
                // when a file is opened.
                if (!str.Equals(curDate))
                {
                    this.curDay = str;
                    this.fileNo = 1;
                }

                path = this.saveLogDir + "log_" + this.curDay + ".log";
                Debug.Log("[LogWrite-create()] logFilePath=" + path);
                // Append keeps earlier lines from the same day, and FileShare.ReadWrite lets other
                // processes open the file while it is being written.
                this.fileStream = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
                this.streamWriter = new StreamWriter(this.fileStream);
            }
            catch (Exception ex)
            {
                // On failure the writer stays null, so write falls back to console-only output.
                Debug.LogError(string.Format("[LogWrite-create()] logFilePath={0},message:{1},reason:{2}",
                    path, ex.Message, ex.StackTrace));
            }
        }

        private int getMaxFileNo(string date)
        {
            if (!Directory.Exists(this.saveLogDir))
                return 1;
            int dotIndex = -1;
            string fileName = null;
            foreach (string file in Directory.GetFiles(this.saveLogDir))
            {
                fileName = Path.GetFileName(file);
                dotIndex = fileName.LastIndexOf(".");
                if (dotIndex != 1)
                {
                    fileName = fileName.Substring(0, dotIndex);
                    string[] strArray = fileName.Split('_');
                    if (strArray != null && strArray.Length == 3 && strArray[1].Equals(date) &&
                        int.Parse(strArray[2]) > this.fileNo)
                        this.fileNo = int.Parse(strArray[2]);
                }
            }

            return this.fileNo;
        }
    }
}
