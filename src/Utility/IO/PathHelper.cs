/*
 * Path helpers for walking directories, as CodeBehindResolver does from a document up to its
 * project root.
 */
using System;
using System.IO;

namespace Microsoft.VisualStudio.DesignTools.Utility.IO
{
    public class PathHelperBase
    {
        public static bool IsDirectory(string path)
        {
            return Directory.Exists(path);
        }

        /// <summary>
        /// Compares the full paths without regard to case or a trailing separator.
        /// </summary>
        public static bool ArePathsEquivalent(string path, string otherPath)
        {
            return String.Equals(Path.TrimEndingDirectorySeparator(Path.GetFullPath(path)),
                Path.TrimEndingDirectorySeparator(Path.GetFullPath(otherPath)), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Gives the folder above, or null above the root.
        /// </summary>
        public static string GetParentDirectory(string path)
        {
            return Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(path));
        }
    }

    public class PathHelper : PathHelperBase
    {
        public static string GetDirectoryNameOrRoot(string path)
        {
            return Path.GetDirectoryName(path) ?? Path.GetPathRoot(path);
        }
    }
}
