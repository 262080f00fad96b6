/*
 * Writes files so a destination path only receives a complete copy: the data goes to a ".temp"
 * sibling first and is then moved over the target.
 */
using System.IO;

namespace DalbeMex.Cli
{
    internal static class FileHelpers
    {
        public static void MoveWithOverwrite(string sourceFileName, string destFileName)
        {
            // File.Move with two arguments throws when the target already exists, so any old file
            // is deleted first.
            if (File.Exists(destFileName))
            {
                File.Delete(destFileName);
            }

            File.Move(sourceFileName, destFileName);
        }

        public static void CopyWithTemporaryFile(string source, string dest)
        {
            // For "a.txt" this yields "a.txt.temp"; for "a", which has no extension, it yields
            // "a.temp".
            string temporaryFileName = Path.ChangeExtension(dest, Path.GetExtension(dest) + ".temp");
            File.Copy(source, temporaryFileName, true);
            MoveWithOverwrite(temporaryFileName, dest);
        }
    }
}
