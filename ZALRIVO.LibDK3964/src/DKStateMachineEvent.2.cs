/*
 * Mutable record holding a data byte, a last-byte flag and a timeout flag.
 */
namespace ZALRIVO.LibDK3964
{
    internal class DKStateMachineEvent
    {
        public byte DataByte;
        public bool IsLastByte;
        public bool Timeout;

    }
}
