/*
 * Transport contract: open, close, byte writes, input discarding, and an event delivering received
 * chunks.
 */
namespace ZALRIVO.LibDK3964
{
    internal interface IPort
    {
		event DataReceivedHandler DataReceived;
		int OutBufferFreeCount { get; }
        bool IsOpen { get; }
        void Open();
        void Close();
        void WriteByte( byte data );
    	void Write( byte[] data, int index, int count );
		void DiscardInBuffer();
    }
}
