namespace GameLoader.FileSystem
{
    public static class FileAccessMgr
    {
        // Set by the caller to stop an unpack before its next entry.
        public static bool isCancelDecompress;
    }
}
