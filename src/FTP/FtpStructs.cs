/*
 * Plain data types: a listing-style enum (Unix, Windows, Unknown) and a struct of per-entry
 * fields.
 */
namespace EVMETOR.Common.FTP
{
    public enum FileListStyle
    {
        UnixStyle,
        WindowsStyle,
        Unknown
    }

    public struct FileStruct
    {
        public string Flags;
        public string Owner;
        public bool IsDirectory;
        public string CreateTime;
        public string Name;
        public int FileSize;
        public string FileType;
    }
}
