/*
 * Reads a text file that another process may still hold open for writing, either in full or only
 * its last bufferSize bytes.
 */
using System.IO;
using System.Threading.Tasks;

namespace Agent.Main.App
{
    public static class LockedFileReader
    {
        public static async Task<string> ReadFileAsync(string path, int? bufferSize)
        {
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            // A null bufferSize makes this comparison false, so the whole file is read; 1000 on a
            // 5000-byte file starts reading at byte 4000.
            if (bufferSize < stream.Length)
            {
                stream.Seek(-bufferSize.Value, SeekOrigin.End);
            }
            using var reader = new StreamReader(stream);
            return await reader.ReadToEndAsync();
        }
    }
}
