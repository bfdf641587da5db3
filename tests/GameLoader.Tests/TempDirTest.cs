/*
 * Gives each test a fresh folder under the temp path as persistentDataPath and resets the shared
 * statics before it runs: platform, editor flag, the cancel flag and a GameLog that logs every
 * level to a file. Dispose closes that log, clears the cancel flag and deletes the folder.
 */
using System;
using System.IO;
using GameLoader.FileSystem;
using UnityEngine;
using Xunit;

// The tests share Application, GameLog.instance, GameFileSys.Instance and FileAccessMgr.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GameLoader.Tests
{
    // A fresh folder as persistentDataPath, with GameLog.instance logging every level to a file there.
    public abstract class TempDirTest : IDisposable
    {
        /// <summary>
        /// A new GUID for each instance keeps folders apart, and xUnit builds one instance for each
        /// test.
        /// </summary>
        protected readonly string dir = Path.Combine(Path.GetTempPath(), "gl-" + Guid.NewGuid().ToString("N"));

        protected TempDirTest()
        {
            Directory.CreateDirectory(dir);
            Application.platform = RuntimePlatform.LinuxPlayer;
            Application.isEditor = false;
            Application.persistentDataPath = dir;
            FileAccessMgr.isCancelDecompress = false;
            GameLog.instance = new GameLog(LogOutputWay.FILE, dir);
            GameLog.instance.AddLevel(LogLevel.ALL);
        }

        protected static string LogFile(string logDir)
        {
            // The file is named by today's date in the form log_yyyyMMdd.log.
            return Path.Combine(logDir, "log_" + DateTime.Now.ToString("yyyyMMdd") + ".log");
        }

        protected string ReadLog()
        {
            // Closing first puts every line written so far into the file before it is read.
            GameLog.instance.close();
            return File.ReadAllText(LogFile(dir + "/RunResource/Log/"));
        }

        protected void MakeFile(string relative, string text)
        {
            string path = Path.Combine(dir, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
        }

        public void Dispose()
        {
            // The log writes to a file inside dir, so it is closed before the folder is deleted.
            GameLog.instance.close();
            FileAccessMgr.isCancelDecompress = false;
            Directory.Delete(dir, true);
        }
    }
}
