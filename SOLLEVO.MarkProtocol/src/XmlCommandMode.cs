namespace SOLLEVO.MarkProtocol
{
    /// <summary>
    /// Values are explicit only in part: FileSendCompleted is 0x10, so SlideShowBegin through
    /// ScreenShareBegin run 17 to 23 by counting on from it.
    /// </summary>
    public enum XmlCommandMode
    {
        Unknown = -1,
        /// <summary>
        /// DR-70
        /// </summary>
        FileSendBegin = 0x01,

        /// <summary>
        /// DR-76
        /// </summary>
        FileSendCompleted = 0x10,

        /// <summary>
        /// DR-17
        /// </summary>
        SlideShowBegin,

        /// <summary>
        /// DR-18
        /// </summary>
        SlideShowEnd,

        /// <summary>
        /// DR-19
        /// </summary>
        SlidePageDown,

        /// <summary>
        /// DR-20
        /// </summary>
        SlidePageUp,

        /// <summary>
        /// DR-21
        /// </summary>
        SlidePrepareQuit,

        /// <summary>
        /// DR-22
        /// </summary>
        SlideImages,

        /// <summary>
        /// DR-23
        /// </summary>
        ScreenShareBegin,

        /// <summary>
        /// DR-25
        /// </summary>
        ScreenShareEnd = 25,

        /// <summary>
        /// DR-26
        /// </summary>
        SlideActivate = 26,

        /// <summary>
        /// DK-4004-002-01
        /// </summary>
        Heartbeat = 24
    }
}
