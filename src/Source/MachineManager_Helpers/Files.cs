using System;
using System.IO;

namespace MachineManager.Helpers
{
    public static class Files
    {
        public static string GetUniquePath(string directory, string filename)
        {
            string name = Path.GetFileNameWithoutExtension(filename);
            string extension = Path.GetExtension(filename);
            string path = filename.Length == 0 ? null : Path.Combine(directory, filename);

            // Count up to the first free " (n)"; an empty filename names no file of its own
            for (int n = 1; path == null || File.Exists(path) || Directory.Exists(path); n++)
            {
                // If "file.bin" is taken this gives "file (1).bin". An empty filename gives "(1)",
                // since TrimStart drops the leading space.
                path = Path.Combine(directory, String.Format("{0} ({1}){2}", name, n, extension).TrimStart());
            }

            return path;
        }
    }
}
