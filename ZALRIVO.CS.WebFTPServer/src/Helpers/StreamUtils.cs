/*
 * Moves bytes between binary readers, memory streams and files: a reader is drained into a
 * MemoryStream in fixed-size chunks, and a MemoryStream is copied into a newly created file.
 */
using System.IO;

namespace ZALRIVO.CS.WebFTPServer.Helpers
{
    public class StreamUtils
    {
        private const int BUFFER_SIZE = 32768;

        public static MemoryStream ReadUntilTheEnd(BinaryReader iBinaryReader)
        {
            MemoryStream retStream = new MemoryStream();

            byte[] buffer;
            do
            {
                // ReadBytes returns an empty array once the stream is drained, which ends the
                // loop; the returned stream is left positioned at its end, so callers seek back
                // before reading it.
                buffer = iBinaryReader.ReadBytes(BUFFER_SIZE);
                if (buffer.Length > 0)
                {
                    retStream.Write(buffer, 0, buffer.Length);
                }
            } while (buffer.Length != 0);

            return retStream;
        }

        public static void WriteToFile(MemoryStream iData, FileInfo iOutputFile)
        {
            // Rewinds first so the whole stream is written wherever the caller left its position;
            // File.Create replaces an existing file.
            iData.Seek(0, SeekOrigin.Begin);
            using (Stream outputStream = File.Create(iOutputFile.FullName))
            {
                for (int character = iData.ReadByte(); character != -1; character = iData.ReadByte())
                {
                    outputStream.WriteByte((byte)character);
                }
            }
        }
    }
}
