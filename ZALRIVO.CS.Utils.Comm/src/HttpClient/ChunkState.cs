/*
 * Where HttpResponse stands inside a chunked body: the size line, the chunk data, the line end
 * after the data, or the footers after the last chunk.
 */
namespace ZALRIVO.CS.Utils.Comm.HttpClient
{
    public enum ChunkState
    {
        SizeLine,
        ChunkData,
        EndOfDataLine,
        Footer,
    }
}
