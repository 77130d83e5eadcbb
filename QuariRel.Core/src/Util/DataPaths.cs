/*
 * Returns the QuariRel folder under the machine-wide application data folder, creating it on every
 * read of Directory.
 */
using System;
using System.IO;

namespace QuariRel.Core.Util
{
    public static class DataPaths
    {
        public static string Directory
        {
            get
            {
                string dir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    "QuariRel");
                System.IO.Directory.CreateDirectory(dir);
                return dir;
            }
        }
    }
}
