/*
 * One stored file's name, start offset and byte length in the data file.
 */
namespace GameLoader.FileSystem
{
    public class IndexInfo
    {
        public string name;
        public long offset;
        public long length;
    }
}
