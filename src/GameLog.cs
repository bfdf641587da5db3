/*
 * Filters log messages by level and passes them to a LogWrite, which sends them to the Unity
 * console, a log file, or both. Only levels added through AddLevel are written; Write drops
 * everything else. Each message is tagged with the calling class and method, taken from a stack
 * frame at a fixed depth. Unity's own errors and exceptions are fed back in through a threaded log
 * callback, and the static instance field holds the logger that other code calls.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using UnityEngine;

namespace GameLoader
{
    public class GameLog
    {
        private const string STR_INFO = "INFO";
        private const string STR_DEBUG = "DEBUG";
        internal const string STR_WARIN = "WARNING";
        internal const string STR_ERROR = "ERROR";
        internal const string STR_EXCEPT = "EXCEPT";
        private LogWrite logWrite;
        private List<LogLevel> levelList;
        /// <summary>
        /// When true, Unity errors and exceptions arriving through the log callback are ignored.
        /// </summary>
        public bool isCloseReport;

        public GameLog(LogOutputWay outputWay, string persistentDataPath)
        {
            this.levelList = new List<LogLevel>();
            this.logWrite = new LogWrite(outputWay, persistentDataPath);
            // The threaded callback can be invoked from any thread, so ProcessExceptionReport may
            // run off the main thread.
            Application.RegisterLogCallbackThreaded(new Application.LogCallback(this.ProcessExceptionReport));
        }

        public void AddLevel(LogLevel level)
        {
            // ALL expands to every enum value from DEBUG up to but not including ALL, each added
            // through Add.
            if (level == LogLevel.ALL)
            {
                for (int index = (int)LogLevel.DEBUG; index < (int)LogLevel.ALL; ++index)
                    this.Add((LogLevel)index);
            }
            else
                this.Add(level);
        }

        private void Add(LogLevel level)
        {
            // Ignores NONE and anything below it, and drops duplicates, so the list holds each
            // level at most once.
            if (level > LogLevel.NONE && this.levelList.IndexOf(level) == -1)
                this.levelList.Add(level);
        }

        /// <summary>
        /// Maps the exact upper-case names INFO, DEBUG, WARNING, ERROR and EXCEPT to levels. Any
        /// other string, including ALL, is ignored.
        /// </summary>
        public void AddLevel(string strLevel)
        {
            if (string.IsNullOrEmpty(strLevel))
                return;
            switch (strLevel)
            {
                case STR_INFO:
                    this.AddLevel(LogLevel.INFO);
                    break;
                case STR_DEBUG:
                    this.AddLevel(LogLevel.DEBUG);
                    break;
                case STR_WARIN:
                    this.AddLevel(LogLevel.WARIN);
                    break;
                case STR_ERROR:
                    this.AddLevel(LogLevel.ERROR);
                    break;
                case STR_EXCEPT:
                    this.AddLevel(LogLevel.EXCEPT);
                    break;
            }
        }

        public void Clear()
        {
            this.levelList.Clear();
        }

        public void Debug(string log)
        {
            // Frame 0 is GetStackInfo and frame 1 is this method, so frame 2 names the code that
            // called Debug.
            string stackInfo = this.GetStackInfo(2, false);
            this.Write(LogLevel.DEBUG, STR_DEBUG, log, stackInfo);
        }

        public void Info(string log)
        {
            string stackInfo = this.GetStackInfo(2, false);
            this.Write(LogLevel.INFO, STR_INFO, log, stackInfo);
        }

        public void Warin(string log)
        {
            string stackInfo = this.GetStackInfo(2, false);
            this.Write(LogLevel.WARIN, STR_WARIN, log, stackInfo);
        }

        public void Error(string log)
        {
            string stackInfo = this.GetStackInfo(2, false);
            this.Write(LogLevel.ERROR, STR_ERROR, log, stackInfo);
        }

        public void Except(Exception ex)
        {
            string stackInfo = this.GetStackInfo(2, false);
            this.Write(LogLevel.EXCEPT, STR_EXCEPT, "message:" + ex.Message + "\nreason:" + ex.StackTrace, stackInfo);
        }

        /// <summary>
        /// Entry point for callers that pass the level as an int. An unmapped value leaves the
        /// level string empty, but the message is still written if that level is enabled. Stack
        /// frame 4 names the method two calls above this method's direct caller.
        /// </summary>
        public void Write(int logLevel, string log, Exception ex)
        {
            LogLevel level = (LogLevel)logLevel;
            string strLevel = string.Empty;
            switch (level)
            {
                case LogLevel.DEBUG:
                    strLevel = STR_DEBUG;
                    break;
                case LogLevel.INFO:
                    strLevel = STR_INFO;
                    break;
                case LogLevel.WARIN:
                    strLevel = STR_WARIN;
                    break;
                case LogLevel.ERROR:
                    strLevel = STR_ERROR;
                    break;
                case LogLevel.EXCEPT:
                    strLevel = STR_EXCEPT;
                    break;
            }

            if (ex != null)
                log = log + "\nmessage:" + ex.Message + "\nreason:" + ex.StackTrace;
            this.Write(level, strLevel, log, this.GetStackInfo(4, true));
        }

        private void Write(LogLevel level, string strLevel, string log, string stackInfo)
        {
            // The level filter applies to every path, including errors reported by Unity.
            if (!this.levelList.Contains(level))
                return;
            this.logWrite.write(stackInfo, strLevel, log);
        }

        private void SysLogWrite(LogLevel level, string strLevel, string log)
        {
            string stackInfo = this.GetStackInfo(2, false);
            this.Write(level, strLevel, log, stackInfo);
        }

        private string GetStackInfo(int index = 2, bool isPrint = false)
        {
            StackTrace stackTrace = new StackTrace();
            StackFrame frame = stackTrace.GetFrame(index);
            if (frame == null)
                return string.Empty;
            MethodBase method = frame.GetMethod();
            // Produces a prefix such as GameLoader.Loader-Start(): from the frame's reflected type
            // and method name.
            return string.Format("{0}-{1}(): ", method.ReflectedType.FullName, method.Name);
        }

        private void ProcessExceptionReport(string message, string stackTrace, LogType type)
        {
            // Messages containing the splat-texture pixel text are dropped before any level
            // mapping.
            if (this.isCloseReport || message.IndexOf("Failed to get pixels of splat texture") != -1)
                return;
            
            LogLevel level = LogLevel.DEBUG;
            switch (type)
            {
                case LogType.Error:
                    level = LogLevel.ERROR;
                    break;
                case LogType.Exception:
                    level = LogLevel.EXCEPT;
                    break;
            }

            // Only Unity errors and exceptions are forwarded; logs, warnings and asserts stop
            // here.
            if (level != LogLevel.ERROR && level != LogLevel.EXCEPT)
                return;
            // The string becomes SYS_ERROR or SYS_EXCEPT. LogWrite does not match these against
            // its error names, so such lines reach the console through Debug.Log.
            string strLevel = "SYS_" + level;
            string log = "message:" + message + "\nreason:" + stackTrace;
            this.SysLogWrite(level, strLevel, log);
        }

        public void close()
        {
            if (this.logWrite == null)
                return;
            this.logWrite.close();
        }

        public LogOutputWay outputWay
        {
            // Without a LogWrite, the getter reports console output and the setter does nothing.
            // Setting reopens the file writer when the new way includes file output and no writer
            // is open.
            get { return this.logWrite == null ? LogOutputWay.CONSLE : this.logWrite.outputWay; }
            set
            {
                if (this.logWrite == null)
                    return;
                this.logWrite.outputWay = value;
                this.logWrite.open();
            }
        }

        public static GameLog instance;
    }
}
