/*
 * Moves data between zip archives and the disk, or the game's packed file store, using SharpZipLib
 * streams. The path-taking CompressDir and DecompressToDir open the file and hand the stream to
 * the stream-based overload of the same name. The GameFileSys routes call Open and back up the
 * index before any entry is read, then save the index, drop the backup and Close after the loop.
 * Encrypted archives use the password from CryptoUtils.GetPkgBytesString. The extraction loops
 * stop between entries once FileAccessMgr.isCancelDecompress is true, report progress through
 * HandlerProgress, and skip entries whose resolved path escapes the target directory, as judged by
 * IsInsideDir.
 */
using System;
using System.Collections.Generic;
using System.IO;
using ICSharpCode.SharpZipLib.Zip;

namespace GameLoader.FileSystem.Utils
{
    public static class PkgFileUtils
    {
        /// <summary>
        /// Creates or truncates outputFilePath and streams a zip of sourcePath into it. With
        /// password true, the default, the archive is encrypted with the package password. A
        /// zipLevel of 0 stores entries without compression.
        /// </summary>
        public static void CompressDir(
            string sourcePath,
            string outputFilePath,
            int zipLevel = 0,
            bool password = true)
        {
            // This stream is not disposed here. The stream overload wraps it in a ZipOutputStream,
            // and under SharpZipLib's default stream ownership that wrapper's using block closes
            // it too.
            FileStream fileStream = new FileStream(outputFilePath, FileMode.Create);
            CompressDir(fileStream, sourcePath, zipLevel, password);
        }

        /// <summary>
        /// Extracts the archive at zipFilePath into targetPath. A missing archive is only logged,
        /// so the caller gets no exception and no progress calls.
        /// </summary>
        public static void DecompressToDir(
            string targetPath,
            string zipFilePath,
            Action<long, long> progress,
            bool isOverride = true)
        {
            if (File.Exists(zipFilePath))
            {
                FileStream fileStream = File.OpenRead(zipFilePath);
                DecompressToDir(fileStream, targetPath, progress, isOverride);
            }
            else
                GameLog.instance.Error("Zip不存在: " + zipFilePath);
        }

        /// <summary>
        /// Extracts every file entry of the encrypted archive into GameFileSys rather than onto
        /// disk, and reports no progress.
        /// </summary>
        public static void DecompressToFile(string zipFilePath)
        {
            if (File.Exists(zipFilePath))
            {
                FileStream baseInputStream = File.OpenRead(zipFilePath);
                // Open and the index backup must come before any BeginSaveFile. The matching
                // SaveIndexInfo, CleanBackUpIndex and Close run after the loop, so the backup is
                // cleaned only once the new index has been saved.
                GameFileSys.Instance.Open();
                GameFileSys.Instance.GetAndBackUpIndexInfo();

                using (ZipInputStream zipInputStream = new ZipInputStream(baseInputStream))
                {
                    // The password must be set before the first GetNextEntry so that encrypted
                    // entries can be read.
                    zipInputStream.Password = CryptoUtils.GetPkgBytesString();
                    ZipEntry nextEntry;
                    // Cancellation is checked once per entry, so an entry already being copied
                    // finishes. After a cancel the loop exits and the index is still saved for the
                    // entries written so far.
                    while ((nextEntry = zipInputStream.GetNextEntry()) != null && !FileAccessMgr.isCancelDecompress)
                    {
                        if (!nextEntry.IsDirectory)
                        {
                            string name = nextEntry.Name;
                            if (!string.IsNullOrEmpty(name))
                            {
                                // The entry's uncompressed size is declared up front. Then
                                // 2048-byte chunks are appended until Read returns 0 at the end of
                                // the entry, and EndSaveFile completes it.
                                IndexInfo indexInfo = GameFileSys.Instance.BeginSaveFile(name, nextEntry.Size);
                                byte[] buffer = new byte[2048];

                                int count;
                                while ((count = zipInputStream.Read(buffer, 0, buffer.Length)) > 0)
                                {
                                    GameFileSys.Instance.WriteFile(indexInfo, buffer, 0, count);
                                }

                                GameFileSys.Instance.EndSaveFile(indexInfo);
                            }
                        }
                    }
                }

                GameFileSys.Instance.SaveIndexInfo();
                GameFileSys.Instance.CleanBackUpIndex();
                GameFileSys.Instance.Close();
            }
            else
                GameLog.instance.Error("Zip file not exist: " + zipFilePath);
        }

        /// <summary>
        /// Extracts the archive with a split by extension. Entries ending in .u, .bin or .ogv
        /// become real files under targetPath, and every other file entry goes into GameFileSys as
        /// in DecompressToFile.
        /// </summary>
        public static void DecompressToFileAndDir(
            string targetPath,
            string zipFilePath,
            Action<long, long> progress,
            bool isOverride = true)
        {
            if (File.Exists(zipFilePath))
            {
                FileStream fileStream = File.OpenRead(zipFilePath);
                GameFileSys.Instance.Open();
                GameFileSys.Instance.GetAndBackUpIndexInfo();

                using (ZipInputStream zipInputStream = new ZipInputStream(fileStream))
                {
                    // The progress total is the compressed archive's byte length, later compared
                    // with the zip stream's Position. The ratio therefore tracks bytes consumed
                    // from the archive, not bytes written.
                    long length = fileStream.Length;
                    zipInputStream.Password = CryptoUtils.GetPkgBytesString();
                    ZipEntry nextEntry;
                    while ((nextEntry = zipInputStream.GetNextEntry()) != null && !FileAccessMgr.isCancelDecompress)
                    {
                        if (!nextEntry.IsDirectory)
                        {
                            string name = nextEntry.Name;
                            if (!string.IsNullOrEmpty(name))
                            {
                                byte[] buffer = new byte[2048];
                                int count = 0;

                                // The extension test is case-sensitive and runs on the full entry
                                // name, so an entry named data/a.BIN goes to GameFileSys.
                                if (name.EndsWith(".u") || name.EndsWith(".bin") || name.EndsWith(".ogv"))
                                {
                                    string path = Path.Combine(targetPath, name);
                                    // Rejected entries are skipped with continue, which also skips
                                    // their progress call.
                                    if (!IsInsideDir(targetPath, path))
                                    {
                                        GameLog.instance.Error("Zip entry outside target dir: " + name);
                                        continue;
                                    }

                                    if (name.EndsWith(".ogv"))
                                    {
                                        GameLog.instance.Info(string.Format("===== {0},isOverride={1}", name,
                                            isOverride));
                                    }

                                    // Without override, an existing file is kept and the entry's
                                    // data is left unread; the next GetNextEntry moves past it.
                                    if (!isOverride)
                                    {
                                        if (File.Exists(path))
                                            continue;

                                        string directoryName = Path.GetDirectoryName(path);
                                        if (!string.IsNullOrEmpty(directoryName) && !Directory.Exists(directoryName))
                                            Directory.CreateDirectory(directoryName);

                                        // Data goes first to a _tempfile sibling, which is renamed
                                        // only once fully written. An interrupted run therefore
                                        // never leaves a partial file under the final name, where
                                        // the File.Exists check above would keep it on every later
                                        // run. Any stale temp file from an earlier run is deleted
                                        // first.
                                        var tempPath = path + "_tempfile";
                                        if (File.Exists(tempPath))
                                            File.Delete(tempPath);

                                        using (FileStream destination = File.Create(tempPath))
                                        {
                                            while ((count = zipInputStream.Read(buffer, 0, buffer.Length)) > 0)
                                            {
                                                destination.Write(buffer, 0, count);
                                            }
                                        }

                                        File.Move(tempPath, path);
                                    }
                                    else
                                    {
                                        // In override mode the file is written in place, and
                                        // File.Create truncates any existing content.
                                        string directoryName = Path.GetDirectoryName(path);
                                        if (!string.IsNullOrEmpty(directoryName) && !Directory.Exists(directoryName))
                                            Directory.CreateDirectory(directoryName);

                                        using (FileStream destination = File.Create(path))
                                        {
                                            while ((count = zipInputStream.Read(buffer, 0, buffer.Length)) > 0)
                                            {
                                                destination.Write(buffer, 0, count);
                                            }
                                        }

                                        if (name.EndsWith(".ogv"))
                                        {
                                            GameLog.instance.Info(string.Format("===== {0},outputPath={1} has output!!!",
                                                name, path));
                                        }
                                    }
                                }
                                else
                                {
                                    IndexInfo indexInfo = GameFileSys.Instance.BeginSaveFile(name, nextEntry.Size);

                                    while ((count = zipInputStream.Read(buffer, 0, buffer.Length)) > 0)
                                    {
                                        GameFileSys.Instance.WriteFile(indexInfo, buffer, 0, count);
                                    }

                                    GameFileSys.Instance.EndSaveFile(indexInfo);
                                }

                                // Reached by both branches of a file entry, but not by rejected or
                                // kept-existing entries, nor by directory entries.
                                HandlerProgress(progress, zipInputStream.Position, length);
                            }
                        }
                    }
                }

                GameFileSys.Instance.SaveIndexInfo();
                GameFileSys.Instance.CleanBackUpIndex();
                GameFileSys.Instance.Close();
            }
            else
                GameLog.instance.Error(string.Format("Zip file not exist:{0}", zipFilePath));
        }

        /// <summary>
        /// Zips every subdirectory and file under sourcePath into target, directories first. Entry
        /// names are relative to sourcePath and use '/' separators.
        /// </summary>
        public static void CompressDir(
            this Stream target,
            string sourcePath,
            int zipLevel,
            bool password = true)
        {
            // The full path gives a stable prefix whose length is cut from each collected path to
            // form relative names.
            sourcePath = Path.GetFullPath(sourcePath);
            int length = string.IsNullOrEmpty(sourcePath)
                ? Path.GetPathRoot(sourcePath).Length
                : sourcePath.Length;
            List<string> fileNameList = new List<string>();
            string[] directories = Directory.GetDirectories(sourcePath, "*", SearchOption.AllDirectories);
            if (directories != null)
            {
                // A trailing backslash marks directory paths so the loop below can tell them from
                // files after both lists are merged. It ends up as the trailing '/' of a directory
                // entry name.
                for (int index = 0; index < directories.Length; ++index)
                    directories[index] = directories[index] + "\\";

                fileNameList.AddRange(directories);
            }

            fileNameList.AddRange(Directory.GetFiles(sourcePath, "*", SearchOption.AllDirectories));
            using (ZipOutputStream zipOutputStream = new ZipOutputStream(target))
            {
                zipOutputStream.SetLevel(zipLevel);
                if (password)
                    zipOutputStream.Password = CryptoUtils.GetPkgBytesString();

                foreach (string fileName in fileNameList)
                {
                    // Example: sourcePath C:\src and file C:\src\a\b.txt give \a\b.txt, then
                    // a\b.txt, then a/b.txt. The directory C:\src\a\ becomes a/.
                    string s = fileName.Substring(length);
                    string name = s.StartsWith("\\") ? GameLoader.Utils.StringUtils.ReplaceFirst(s, "\\", "") : s;
                    name = name.Replace("\\", "/");
                    // Removes a leading separator that was '/' rather than a backslash, as on
                    // platforms whose paths use '/'.
                    if (name.StartsWith("/"))
                    {
                        name = name.Substring(1);
                    }
                    // Directory entries are written with no data; only file entries are followed
                    // by their contents.
                    zipOutputStream.PutNextEntry(new ZipEntry(name));
                    if (!fileName.EndsWith("\\"))
                    {
                        byte[] buffer = new byte[2048];
                        using (FileStream fileStream = File.OpenRead(fileName))
                        {
                            int count;
                            while ((count = fileStream.Read(buffer, 0, buffer.Length)) > 0)
                                zipOutputStream.Write(buffer, 0, count);
                        }
                    }
                }

                // Finish writes the archive's central directory; without it the output is not a
                // readable zip.
                zipOutputStream.Finish();
            }
        }

        /// <summary>
        /// Extracts every entry of source into targetPath, creating parent folders as needed. With
        /// isOverride false, existing files are kept and new ones are written through a temporary
        /// file. The method reads source.Length, so source must be seekable.
        /// </summary>
        public static void DecompressToDir(
            this Stream source,
            string targetPath,
            Action<long, long> progress,
            bool isOverride = true)
        {
            targetPath = Path.GetFullPath(targetPath);
            using (ZipInputStream zipInputStream = new ZipInputStream(source))
            {
                zipInputStream.Password = CryptoUtils.GetPkgBytesString();
                ZipEntry nextEntry;
                long length = source.Length;
                while ((nextEntry = zipInputStream.GetNextEntry()) != null &&
                       !FileAccessMgr.isCancelDecompress)
                {
                    string name = nextEntry.Name;
                    // Only directory entries have a leading backslash removed before the name is
                    // combined with targetPath.
                    if (nextEntry.IsDirectory && nextEntry.Name.StartsWith("\\"))
                        name = GameLoader.Utils.StringUtils.ReplaceFirst(nextEntry.Name, "\\", "");
                    string path = Path.Combine(targetPath, name);
                    // Example: targetPath /data/out and entry ../x resolve to /data/x, which lacks
                    // the /data/out/ prefix, so the entry is skipped.
                    if (!IsInsideDir(targetPath, path))
                    {
                        GameLog.instance.Error("Zip entry outside target dir: " + name);
                        continue;
                    }
                    if (!isOverride)
                    {
                        if (File.Exists(path))
                            continue;

                        // For a directory entry such as a/, path ends in a separator, so
                        // GetDirectoryName returns the directory itself. This call creates it
                        // before the continue below.
                        string directoryName = Path.GetDirectoryName(path);
                        if (!string.IsNullOrEmpty(directoryName) && !Directory.Exists(directoryName))
                            Directory.CreateDirectory(directoryName);

                        if (nextEntry.IsDirectory)
                            continue;

                        var buffer = new byte[2048];
                        var tempPath = path + "_tempfile";
                        if (File.Exists(tempPath))
                            File.Delete(tempPath);

                        using (var fileStream = File.Create(tempPath))
                        {
                            var count = 0;
                            while ((count = zipInputStream.Read(buffer, 0, buffer.Length)) > 0)
                            {
                                fileStream.Write(buffer, 0, count);
                            }
                        }

                        File.Move(tempPath, path);
                    }
                    else
                    {
                        string directoryName = Path.GetDirectoryName(path);
                        if (!string.IsNullOrEmpty(directoryName) && !Directory.Exists(directoryName))
                            Directory.CreateDirectory(directoryName);

                        if (nextEntry.IsDirectory)
                            continue;

                        var buffer = new byte[2048];
                        using (var fileStream = File.Create(path))
                        {
                            var count = 0;
                            while ((count = zipInputStream.Read(buffer, 0, buffer.Length)) > 0)
                            {
                                fileStream.Write(buffer, 0, count);
                            }
                        }
                    }

                    // Only entries that actually wrote a file reach this progress call.
                    HandlerProgress(progress, zipInputStream.Position, length);
                }
            }
        }

        /// <summary>
        /// Zips the files directly inside directory whose names match fileFilter into filename,
        /// without a password; subfolders are not searched because recurse is false. Any failure is
        /// logged and swallowed, and the method returns normally.
        /// </summary>
        public static void PackFiles(string filename, string directory, string fileFilter)
        {
            try
            {
                FastZip fastZip = new FastZip();
                fastZip.CreateEmptyDirectories = true;
                fastZip.CreateZip(filename, directory, false, fileFilter);
            }
            catch (Exception ex)
            {
                GameLog.instance.Except(ex);
            }
        }

        /// <summary>
        /// Returns the contents of every file entry of a zip held in memory, concatenated in
        /// archive order, with no password set. Directory entries have an empty file name and add
        /// nothing. Example: entries of 3 and 5 bytes yield an 8-byte array.
        /// </summary>
        public static byte[] UnpackMemory(byte[] zipMemory)
        {
            MemoryStream memoryStream = new MemoryStream(zipMemory);
            memoryStream.Seek(0L, SeekOrigin.Begin);
            ZipInputStream zipInputStream = new ZipInputStream(memoryStream);
            ZipEntry nextEntry;
            List<byte> byteList = new List<byte>();
            while ((nextEntry = zipInputStream.GetNextEntry()) != null)
            {
                string fileName = Path.GetFileName(nextEntry.Name);
                if (fileName != string.Empty)
                {
                    int count = 2048;
                    byte[] buffer = new byte[2048];
                    while (true)
                    {
                        count = zipInputStream.Read(buffer, 0, buffer.Length);
                        if (count > 0)
                        {
                            // Copies only the count bytes actually read, since the last chunk of
                            // an entry is usually shorter than the buffer.
                            byte[] destinationArray = new byte[count];
                            Array.Copy(buffer, destinationArray, count);
                            byteList.AddRange(destinationArray);
                        }
                        else
                            break;
                    }
                }
            }

            zipInputStream.Close();
            memoryStream.Close();
            return byteList.ToArray();
        }

        /// <summary>
        /// Extracts a zip file into dir without a password, returning true when all entries were
        /// processed and false after logging any exception. Paths are formed by plain
        /// concatenation, so dir should end with a separator: out/ plus a/b.txt gives out/a/b.txt.
        /// </summary>
        public static bool UnpackFiles(string file, string dir)
        {
            ZipInputStream zipInputStream = null;
            FileStream fileStream = null;
            try
            {
                if (!Directory.Exists(dir))
                    Directory.CreateDirectory(dir);

                zipInputStream = new ZipInputStream(File.OpenRead(file));
                ZipEntry nextEntry;
                while ((nextEntry = zipInputStream.GetNextEntry()) != null)
                {
                    // The check uses the same concatenation as the writes below, so it tests the
                    // exact path that will be created.
                    if (!IsInsideDir(dir, dir + nextEntry.Name))
                    {
                        GameLog.instance.Error("Zip entry outside target dir: " + nextEntry.Name);
                        continue;
                    }

                    string directoryName = Path.GetDirectoryName(nextEntry.Name);
                    string fileName = Path.GetFileName(nextEntry.Name);
                    // Creates the entry's folder chain before the file; CreateDirectory does
                    // nothing when the folder already exists.
                    if (directoryName != string.Empty)
                        Directory.CreateDirectory(dir + directoryName);
                    if (fileName != string.Empty)
                    {
                        fileStream = File.Create(dir + nextEntry.Name);
                        int count = 2048;
                        byte[] buffer = new byte[2048];
                        while (true)
                        {
                            count = zipInputStream.Read(buffer, 0, buffer.Length);
                            if (count > 0)
                                fileStream.Write(buffer, 0, count);
                            else
                                break;
                        }

                        fileStream.Close();
                    }
                }

                zipInputStream.Close();
                return true;
            }
            catch (Exception ex)
            {
                // Closes whatever was opened before the failure. The null checks cover an
                // exception thrown before either stream existed.
                fileStream?.Close();
                zipInputStream?.Close();
                GameLog.instance.Except(ex);
                return false;
            }
        }

        /// <summary>
        /// Resolves both paths to full form and checks for an ordinal prefix match against baseDir
        /// plus one trailing separator. The added separator stops a sibling such as /data/outside
        /// from matching the base /data/out. An empty baseDir means the current directory.
        /// </summary>
        private static bool IsInsideDir(string baseDir, string path)
        {
            string fullBase = Path.GetFullPath(string.IsNullOrEmpty(baseDir) ? "." : baseDir)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return Path.GetFullPath(path).StartsWith(fullBase, StringComparison.Ordinal);
        }

        /// <summary>
        /// Invokes the optional progress callback with bytes consumed and the total. A null
        /// callback is ignored, and an exception from it is logged, so a failing callback never
        /// aborts extraction.
        /// </summary>
        private static void HandlerProgress(Action<long, long> progress, long hasNum, long totalNum)
        {
            try
            {
                if (progress != null)
                {
                    progress.Invoke(hasNum, totalNum);
                }
            }
            catch (Exception e)
            {
                GameLog.instance.Error(string.Format("[HandlerProgress] message={0} [Error]", e.Message));
            }
        }
    }
}
