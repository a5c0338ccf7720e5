namespace SOLLEVO.MarkProtocol
{
    /// <summary>
    /// 客户端类型。
    /// Sender platform type.
    /// </summary>
    public enum SenderPlatform
    {
        /// <summary>
        /// 未知。
        /// Unknown.
        /// </summary>
        Unknown = 0,

        /// <summary>
        /// Windows。
        /// Windows.
        /// </summary>
        Windows = 1,

        /// <summary>
        /// macOS。
        /// macOS.
        /// </summary>
        MacOS = 2,

        /// <summary>
        /// Android。
        /// Android.
        /// </summary>
        Android = 3
    }
}
