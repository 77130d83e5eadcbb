using System.IO;

namespace QuariRel.Core.Util
{
    public static class AtomicFile
    {
        /// <summary>
        /// Writes beside the target first and then swaps it in, so no half-written file is left.
        /// File.Replace needs an existing target, so the very first write uses Move instead. A
        /// stray .tmp left by a crash is overwritten by the next write.
        /// </summary>
        public static void WriteAllText(string path, string text)
        {
            string tmp = path + ".tmp";
            File.WriteAllText(tmp, text);
            if (File.Exists(path))
            {
                File.Replace(tmp, path, null);
            }
            else
            {
                File.Move(tmp, path);
            }
        }
    }
}
