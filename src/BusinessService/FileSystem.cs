using System.IO;

namespace Utility.IO
{
    public class FileSystem
    {
        /// <summary>
        /// Deletes a folder with everything under it.
        /// </summary>
        public static void DeleteDirectory(string i_path)
        {
            Directory.Delete(i_path, true);
        }

        /// <summary>
        /// Copies a folder's files and subfolders into another, creating it where missing and
        /// overwriting files of the same name.
        /// </summary>
        public static void copyDirectory(string i_from, string i_to)
        {
            Directory.CreateDirectory(i_to);
            foreach (string file in Directory.GetFiles(i_from))
            {
                File.Copy(file, Path.Combine(i_to, Path.GetFileName(file)), true);
            }
            foreach (string directory in Directory.GetDirectories(i_from))
            {
                copyDirectory(directory, Path.Combine(i_to, Path.GetFileName(directory)));
            }
        }
    }
}
