/*
 * Handler that takes raw message bytes and raises MessageReceived for listeners.
 */
namespace SOLLEVO.MarkProtocol
{
    public interface IMarkMessageHandler : IMarkMessageReceived
    {
        void HandleMessage(byte[] bytes);
    }
}
