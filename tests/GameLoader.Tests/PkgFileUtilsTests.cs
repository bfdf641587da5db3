/*
 * Checks PkgFileUtils against real ZIP files in each test's own folder: round trips, passwords,
 * keeping existing files, entries that lead outside the target, missing packages, unpacking into
 * the GameFileSys store, splitting entries between folder and store, cancelling through
 * FileAccessMgr, and the plain helpers PackFiles, UnpackFiles and UnpackMemory. MakePackage writes
 * entries by hand so that a test can choose names such as ../evil.txt, and Store reads the store
 * back through its index.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using GameLoader.FileSystem;
using GameLoader.FileSystem.Utils;
using ICSharpCode.SharpZipLib.Zip;
using Xunit;

namespace GameLoader.Tests
{
    public class PkgFileUtilsTests : TempDirTest
    {
        /// <summary>
        /// Three files at three depths plus an empty folder, so a round trip must also keep empty
        /// folders.
        /// </summary>
        private string MakeSource()
        {
            MakeFile("src/a.txt", "alpha");
            MakeFile("src/sub/b.txt", "beta");
            MakeFile("src/sub/deep/c.bin", "gamma");
            Directory.CreateDirectory(Path.Combine(dir, "src/empty"));
            return Path.Combine(dir, "src");
        }

        /// <summary>
        /// Maps each path relative to root to its text, or &lt;dir&gt; for a folder, so two trees
        /// compare on both files and folders.
        /// </summary>
        private static Dictionary<string, string> Tree(string root)
        {
            return Directory.GetFileSystemEntries(root, "*", SearchOption.AllDirectories).ToDictionary(
                p => Path.GetRelativePath(root, p),
                p => File.Exists(p) ? File.ReadAllText(p) : "<dir>");
        }

        // A package with the game's password, written entry by entry.
        private string MakePackage(string name, params (string entry, string text)[] files)
        {
            string path = Path.Combine(dir, name);
            using (var zip = new ZipOutputStream(File.Create(path)))
            {
                // The password is set before the first entry so that every entry is encrypted with
                // it.
                zip.Password = CryptoUtils.GetPkgBytesString();
                foreach (var (entry, text) in files)
                {
                    // The name goes in unchanged, even one that climbs with ../.
                    zip.PutNextEntry(new ZipEntry(entry));
                    byte[] bytes = Encoding.UTF8.GetBytes(text);
                    zip.Write(bytes, 0, bytes.Length);
                }
            }
            return path;
        }

        // The store's files, read through its index.
        private Dictionary<string, string> Store()
        {
            byte[] data = File.ReadAllBytes(Path.Combine(dir, "GameFileSys.dat"));
            // Each index line's offset and length cut a slice of the data file, so a wrong offset
            // shows up as wrong text.
            return File.ReadAllLines(Path.Combine(dir, "GameFileSys.idx")).Select(l => l.Split('\t')).ToDictionary(
                p => p[0], p => Encoding.UTF8.GetString(data, int.Parse(p[1]), int.Parse(p[2])));
        }

        [Fact]
        public void PackThenUnpackGivesTheSameTree()
        {
            string source = MakeSource();
            string package = Path.Combine(dir, "game.pkg");
            var reports = new List<long>();
            // A 100000-byte file already at the package path must be replaced, or the tree and
            // count checks fail.
            MakeFile("game.pkg", new string('x', 100000));

            PkgFileUtils.CompressDir(source, package);
            PkgFileUtils.DecompressToDir(Path.Combine(dir, "out"), package, (done, total) => reports.Add(total));

            Assert.Equal(Tree(source), Tree(Path.Combine(dir, "out")));
            // 6 entries: the three files and the folders sub, sub/deep and empty.
            using (var zip = new ZipFile(package))
                Assert.Equal(6, zip.Count);
            // Three progress reports for the six entries, one for each file.
            Assert.Equal(3, reports.Count);
        }

        [Fact]
        public void PackageWithPasswordOpensOnlyWithIt()
        {
            string package = Path.Combine(dir, "game.pkg");
            PkgFileUtils.CompressDir(MakeSource(), package, 5, true);

            // The password-protected package is expected to fail in UnpackFiles with an [EXCEPT]
            // log entry and no exception.
            Assert.False(PkgFileUtils.UnpackFiles(package, Path.Combine(dir, "out") + "/"));
            Assert.Contains("[EXCEPT]", ReadLog());
        }

        [Fact]
        public void UnpackWithoutOverrideKeepsExistingFiles()
        {
            string package = MakePackage("game.pkg", ("keep.txt", "new"), ("add.txt", "added"));
            MakeFile("out/keep.txt", "old");

            // With override false the existing keep.txt keeps "old" and only add.txt is written.
            PkgFileUtils.DecompressToDir(Path.Combine(dir, "out"), package, null, false);

            Assert.Equal("old", File.ReadAllText(Path.Combine(dir, "out/keep.txt")));
            Assert.Equal("added", File.ReadAllText(Path.Combine(dir, "out/add.txt")));
        }

        [Fact]
        public void EntryLeadingOutsideTargetIsSkipped()
        {
            // ../evil.txt would land beside out; it is expected to be skipped with an [ERROR] log
            // entry while ok.txt still unpacks.
            string package = MakePackage("game.pkg", ("../evil.txt", "evil"), ("ok.txt", "ok"));

            PkgFileUtils.DecompressToDir(Path.Combine(dir, "out"), package, null);

            Assert.False(File.Exists(Path.Combine(dir, "evil.txt")));
            Assert.True(File.Exists(Path.Combine(dir, "out/ok.txt")));
            Assert.Contains("[ERROR]", ReadLog());
        }

        [Fact]
        public void MissingPackageLogsAnError()
        {
            string missing = Path.Combine(dir, "none.pkg");
            PkgFileUtils.DecompressToDir(Path.Combine(dir, "out"), missing, null);
            PkgFileUtils.DecompressToFile(missing);
            PkgFileUtils.DecompressToFileAndDir(Path.Combine(dir, "out"), missing, null);

            // Each of the three unpack methods is expected to log one [ERROR] for the missing
            // package instead of throwing.
            Assert.Equal(3, ReadLog().Split("[ERROR]").Length - 1);
        }

        [Fact]
        public void UnpackToStoreKeepsEarlierEntries()
        {
            // The second package's a.txt replaces the first one's in the index while dir/b.txt
            // stays, as in GameFileSys's append-and-repoint saving.
            PkgFileUtils.DecompressToFile(MakePackage("one.pkg", ("a.txt", "one-a"), ("dir/b.txt", "one-b")));
            PkgFileUtils.DecompressToFile(MakePackage("two.pkg", ("a.txt", "two-a"), ("c.txt", "two-c")));

            var expected = new Dictionary<string, string>
                { { "a.txt", "two-a" }, { "dir/b.txt", "one-b" }, { "c.txt", "two-c" } };
            Assert.Equal(expected, Store());
            // A finished unpack leaves no .bak copy of the index.
            Assert.False(File.Exists(Path.Combine(dir, "GameFileSys.idx.bak")));
        }

        [Fact]
        public void UnpackSplitsFolderFilesFromStoreFiles()
        {
            // Expected split: ui/main.u, lv.bin and intro.ogv go to the folder, conf.json to the
            // store.
            string package = MakePackage("game.pkg",
                ("ui/main.u", "new-u"), ("lv.bin", "bin"), ("intro.ogv", "ogv"), ("conf.json", "json"));
            MakeFile("out/ui/main.u", "old-u");
            int reports = 0;

            // override false keeps old-u in out/ui/main.u; three progress reports are expected for
            // the four entries.
            PkgFileUtils.DecompressToFileAndDir(Path.Combine(dir, "out"), package, (done, total) => reports++, false);

            Assert.Equal(new Dictionary<string, string>
                { { "ui", "<dir>" }, { "ui/main.u", "old-u" }, { "lv.bin", "bin" }, { "intro.ogv", "ogv" } },
                Tree(Path.Combine(dir, "out")));
            Assert.Equal(new Dictionary<string, string> { { "conf.json", "json" } }, Store());
            Assert.Equal(3, reports);
        }

        [Fact]
        public void CancelStopsUnpackBeforeTheNextEntry()
        {
            string package = MakePackage("game.pkg", ("a.txt", "a"), ("b.txt", "b"));

            // The callback sets the cancel flag after the first entry, so b.txt is not unpacked.
            PkgFileUtils.DecompressToDir(Path.Combine(dir, "out"), package,
                (done, total) => FileAccessMgr.isCancelDecompress = true);
            // The flag is still set, so this unpack is expected to leave the store with no
            // entries.
            PkgFileUtils.DecompressToFile(package);

            Assert.Equal(new[] { "a.txt" }, Tree(Path.Combine(dir, "out")).Keys);
            Assert.Empty(Store());
        }

        [Fact]
        public void PackFilesZipsOnlyMatchingFiles()
        {
            MakeFile("src/a.txt", "a");
            MakeFile("src/b.log", "b");
            string zip = Path.Combine(dir, "files.zip");

            // Only names matching the pattern are packed, here a.txt; a null pattern packs every
            // file, as the last test shows.
            PkgFileUtils.PackFiles(zip, Path.Combine(dir, "src"), @"\.txt$");
            // A zip path in a folder that does not exist is expected to log [EXCEPT] rather than
            // throw.
            PkgFileUtils.PackFiles(Path.Combine(dir, "missing/x.zip"), Path.Combine(dir, "src"), null);

            using (var file = new ZipFile(zip))
                Assert.Equal(new[] { "a.txt" }, file.Cast<ZipEntry>().Select(e => e.Name));
            Assert.Contains("[EXCEPT]", ReadLog());
        }

        [Fact]
        public void UnpackFilesWritesAPlainZip()
        {
            string source = MakeSource();
            string zip = Path.Combine(dir, "plain.zip");
            // false makes a zip with no password, which UnpackFiles opens; the target is passed
            // with a trailing slash.
            PkgFileUtils.CompressDir(source, zip, 5, false);

            Assert.True(PkgFileUtils.UnpackFiles(zip, Path.Combine(dir, "out") + "/"));
            Assert.Equal(Tree(source), Tree(Path.Combine(dir, "out")));
        }

        [Fact]
        public void UnpackMemoryJoinsTheFilesBytes()
        {
            MakeFile("src/a.txt", "first");
            MakeFile("src/b.txt", "second");
            string zip = Path.Combine(dir, "files.zip");
            PkgFileUtils.PackFiles(zip, Path.Combine(dir, "src"), null);

            // UnpackMemory joins the bytes of all entries; the test accepts either order.
            string joined = Encoding.UTF8.GetString(PkgFileUtils.UnpackMemory(File.ReadAllBytes(zip)));
            Assert.Contains(joined, new[] { "firstsecond", "secondfirst" });
        }
    }
}
