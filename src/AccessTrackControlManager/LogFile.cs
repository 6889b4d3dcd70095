/*
 * Appends one line to the file at the static PathWriteLog path, and skips the write when that path
 * is null or empty.
 */
using System.IO;
using System.Windows.Forms;

namespace AccessTrackControlManager
{
    public class LogFile
    {
        public static string PathWriteLog;

        public static void AddToFile(string contents)
        {
            if (!(PathWriteLog == "" || PathWriteLog == null))
            {
                FileStream fp = new FileStream(PathWriteLog, FileMode.OpenOrCreate, FileAccess.Write);
                StreamWriter w = new StreamWriter(fp);
                // OpenOrCreate starts at offset zero, so seeking to the end keeps earlier lines
                // from being overwritten.
                w.BaseStream.Seek(0, SeekOrigin.End);
                w.WriteLine(contents);
                w.Flush();
                w.Close();
            }
        }
    }
}
