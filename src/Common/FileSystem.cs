using System.IO;

namespace Common.FileSystemUtilities
{
    public static class FileSystem
    {
        /// <summary>
        /// Returns the full path of relativePath, taken from the folder of the file basePath.
        /// </summary>
        public static string ResolvePath(string basePath, string relativePath)
        {
            return Path.GetFullPath(Path.Combine(Path.GetDirectoryName(basePath), relativePath));
        }
    }
}
