namespace SOLLEVO.MarkProtocol
{
    /// <summary>
    /// A protocol 716.
    /// </summary>
    public interface IT716MessageBody : IMarkMessage
    {
        /// <summary>
        /// Numbered type code written on the wire, matching a T716Constant value.
        /// </summary>
        ushort MessageType { get; }
    }
}
