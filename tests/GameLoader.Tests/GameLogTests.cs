/*
 * Checks GameLog through the file log that TempDirTest sets up: which levels reach the file and in
 * what line form, whether lines from several threads all arrive, which folder the log lands in for
 * each platform and editor setting, and which engine messages passed on by UnityEngine.Debug are
 * kept. Each test reads the result with ReadLog, which closes the log first.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using UnityEngine;
using Xunit;

namespace GameLoader.Tests
{
    public class GameLogTests : TempDirTest
    {
        [Fact]
        public void OnlyAddedLevelsReachTheFile()
        {
            GameLog.instance.close();
            GameLog log = GameLog.instance = new GameLog(LogOutputWay.CONSLE, dir);
            // The log is built for CONSLE and then switched to FILE, and the lines are expected in
            // the file, so the field set afterwards decides where lines go.
            log.outputWay = LogOutputWay.FILE;
            // Clear before AddLevel starts from no levels, so only INFO, WARNING and ERROR are
            // enabled; Warin's line is expected under the tag [WARNING].
            log.Clear();
            log.AddLevel(LogLevel.INFO);
            log.AddLevel("WARNING");
            log.AddLevel("ERROR");

            log.Debug("debug-text");
            log.Info("info-text");
            log.Warin("warn-text");
            log.Write((int)LogLevel.ERROR, "write-text", new InvalidOperationException("cause"));
            // An empty message is expected to write nothing: the last check counts exactly one
            // [INFO] line.
            log.Info("");
            // Clear after writing turns every level off, so after-clear must not appear.
            log.Clear();
            log.Info("after-clear");

            string[] lines = ReadLog().Split('\n');
            // Expected form: level tag, time with milliseconds after a colon, the caller as
            // class-method, then the message.
            Assert.Matches(@"^\[INFO\]\[\d{4}-\d\d-\d\d \d\d:\d\d:\d\d:\d{3}\]\[GameLoader.Tests.GameLogTests-OnlyAddedLevelsReachTheFile\(\): \] info-text$", lines[0].TrimEnd('\r'));
            Assert.StartsWith("[WARNING]", lines[1]);
            Assert.StartsWith("[ERROR]", lines[2]);
            Assert.EndsWith("write-text", lines[2].TrimEnd('\r'));
            // Write with an exception adds a line message:<exception message> below the entry.
            Assert.Equal("message:cause", lines[3]);
            string text = string.Join("\n", lines);
            Assert.DoesNotContain("debug-text", text);
            Assert.DoesNotContain("after-clear", text);
            Assert.Equal(2, text.Split("[INFO]").Length);
        }

        [Fact]
        public void LinesFromSeveralThreadsAllReachTheFile()
        {
            // Four threads write 1000 lines each into the one shared log; counting 4000 shows that
            // no line is lost.
            Parallel.For(0, 4, t =>
            {
                for (int i = 0; i < 1000; i++)
                    GameLog.instance.Info("thread-line");
            });

            Assert.Equal(4000, ReadLog().Split("thread-line").Length - 1);
        }

        [Fact]
        public void LogFolderDependsOnPlatform()
        {
            // On WindowsPlayer the folder is expected beside StreamingAssets, in
            // Game_Data/RunResource/Log.
            Application.platform = RuntimePlatform.WindowsPlayer;
            Application.streamingAssetsPath = dir + "/Game_Data/StreamingAssets";
            new GameLog(LogOutputWay.FILE, dir).close();
            Assert.True(File.Exists(LogFile(dir + "/Game_Data/RunResource/Log/")));

            Application.platform = RuntimePlatform.LinuxPlayer;
            Application.isEditor = true;
            Application.streamingAssetsPath = "/home/dev/Projects/MyGame/Assets/StreamingAssets";
            new GameLog(LogOutputWay.FILE, dir).close();
            Assert.True(File.Exists(LogFile(dir + "/Projects/MyGame/RunResource/Log/")));

            Application.isEditor = false;
            GameLog.instance.close();
            // The fixture's log has already made dir/RunResource; deleting it after closing that
            // log shows that the last GameLog creates the folder itself.
            Directory.Delete(dir + "/RunResource", true);
            new GameLog(LogOutputWay.FILE, dir).close();
            Assert.True(File.Exists(LogFile(dir + "/RunResource/Log/")));
        }

        [Fact]
        public void EngineErrorsAreCaptured()
        {
            // Debug passes each message to the callback; only errors are expected in the log,
            // tagged [SYS_ERROR].
            UnityEngine.Debug.Log("plain-log");
            UnityEngine.Debug.LogError("engine-error");
            // An error with this text is expected to be dropped.
            UnityEngine.Debug.LogError("Failed to get pixels of splat texture");
            // With isCloseReport set, later engine errors are expected not to be logged.
            GameLog.instance.isCloseReport = true;
            UnityEngine.Debug.LogError("closed-error");

            string text = ReadLog();
            Assert.Contains("[SYS_ERROR]", text);
            Assert.Contains("message:engine-error", text);
            Assert.DoesNotContain("plain-log", text);
            Assert.DoesNotContain("splat", text);
            Assert.DoesNotContain("closed-error", text);
        }
    }
}
