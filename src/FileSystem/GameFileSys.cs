/*
 * Appends each saved file to the end of one data stream and records its name, offset and length in
 * a dictionary that SaveIndexInfo writes out as the index. Open must come before BeginSaveFile and
 * WriteFile, because they use the stream it opens. GetAndBackUpIndexInfo loads the existing index,
 * so that entries saved earlier stay in the next index, and keeps a .bak copy until
 * CleanBackUpIndex deletes it. The data file only grows: saving a name again appends new bytes and
 * points the index at them.
 */
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace GameLoader.FileSystem
{
    // The game's own file store under Application.persistentDataPath: one data file holding the saved
    // files' bytes one after another, and a plain-text index with a line "name<TAB>offset<TAB>length" a file.
    public class GameFileSys
    {
        private const string DataFileName = "GameFileSys.dat";
        private const string IndexFileName = "GameFileSys.idx";
        private const string BackUpExt = ".bak";

        public static readonly GameFileSys Instance = new GameFileSys();

        private readonly Dictionary<string, IndexInfo> indexInfos = new Dictionary<string, IndexInfo>();
        private FileStream dataStream;

        private static string IndexPath
        {
            get { return Path.Combine(Application.persistentDataPath, IndexFileName); }
        }

        public void Open()
        {
            // A second Open keeps the stream that is already open.
            if (dataStream != null)
                return;
            Directory.CreateDirectory(Application.persistentDataPath);
            dataStream = new FileStream(Path.Combine(Application.persistentDataPath, DataFileName),
                FileMode.OpenOrCreate, FileAccess.ReadWrite);
        }

        public void GetAndBackUpIndexInfo()
        {
            indexInfos.Clear();
            if (!File.Exists(IndexPath))
                return;
            foreach (string line in File.ReadAllLines(IndexPath))
            {
                string[] parts = line.Split('\t');
                // Lines that don't split into exactly three fields are skipped, and a later line
                // with the same name replaces an earlier one; long.Parse throws on a non-numeric
                // offset or length.
                if (parts.Length == 3)
                    indexInfos[parts[0]] = new IndexInfo
                        { name = parts[0], offset = long.Parse(parts[1]), length = long.Parse(parts[2]) };
            }

            // The copy is made only after the index has been read, and only when an index file
            // exists.
            File.Copy(IndexPath, IndexPath + BackUpExt, true);
        }

        // size is the entry's declared size; the index records the bytes that WriteFile appends.
        public IndexInfo BeginSaveFile(string name, long size)
        {
            // Each file starts at the current end, so bytes of earlier files are not overwritten.
            dataStream.Seek(0, SeekOrigin.End);
            return new IndexInfo { name = name, offset = dataStream.Position };
        }

        public void WriteFile(IndexInfo info, byte[] buffer, int offset, int count)
        {
            dataStream.Write(buffer, offset, count);
            // length is the sum of all writes, e.g. writes of 4096 and 100 bytes give 4196.
            info.length += count;
        }

        public void EndSaveFile(IndexInfo info)
        {
            // A file enters the index only here; a file that is begun but not ended leaves its
            // bytes in the data file with no entry.
            indexInfos[info.name] = info;
        }

        public void SaveIndexInfo()
        {
            // The data is flushed before the index is rewritten, so every offset the index names
            // is already written to the file.
            dataStream.Flush();
            List<string> lines = new List<string>();
            foreach (IndexInfo info in indexInfos.Values)
                lines.Add(info.name + "\t" + info.offset + "\t" + info.length);
            // The whole index is rewritten from the dictionary: entries loaded by
            // GetAndBackUpIndexInfo plus files ended since.
            File.WriteAllLines(IndexPath, lines.ToArray());
        }

        public void CleanBackUpIndex()
        {
            File.Delete(IndexPath + BackUpExt);
        }

        public void Close()
        {
            if (dataStream == null)
                return;
            dataStream.Close();
            dataStream = null;
        }
    }
}
