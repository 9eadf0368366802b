using System.IO;
using System.Text;

namespace BraleMex
{
    /// <summary>
    /// Replaces a text file so that a crash leaves either the old or the new contents in place.
    /// </summary>
    public static class AtomicTextFile
    {
        /// <summary>
        /// Writes path.tmp, flushes it to disk and swaps it into path. With backupCurrent the old
        /// file becomes path.bak; without it an existing .bak is left untouched. A null encoding
        /// means UTF-8 without a byte-order mark.
        /// </summary>
        public static void Write(string path, string contents, bool backupCurrent, Encoding encoding = null)
        {
            string tmp = path + ".tmp";
            using (var stream = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
            using (var writer = new StreamWriter(stream, encoding ?? new UTF8Encoding(false)))
            {
                writer.Write(contents);
                writer.Flush();
                stream.Flush(true);
            }
            if (File.Exists(path) && backupCurrent) File.Replace(tmp, path, path + ".bak");
            else File.Move(tmp, path, true);
        }
    }
}
