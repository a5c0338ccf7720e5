/*
 * Contract for a message that loads from and writes to raw bytes.
 */
namespace SOLLEVO.MarkProtocol
{
    public interface IMarkMessage
    {
        void ReadFromBytes(byte[] buffer);
        byte[] WriteToBytes();
    }
}
