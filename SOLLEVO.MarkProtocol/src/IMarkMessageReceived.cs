/*
 * Exposes the MessageReceived event, inherited by IMarkMessageHandler.
 */
using System;

namespace SOLLEVO.MarkProtocol
{
    public interface IMarkMessageReceived
    {
        event EventHandler<MessageReceivedEventArgs> MessageReceived;
    }
}
