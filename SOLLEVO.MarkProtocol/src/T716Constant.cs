namespace SOLLEVO.MarkProtocol
{
    /// <summary>
    /// Message type definition in
    /// 《SOLLEVO 协议_通用道具_20170728.pdf》
    /// </summary>
    public static class T716Constant
    {
        /// <summary>
        /// Client send, start slide, 0x0101 (257) 
        /// Server send, start slide, 0x0101 (257) 
        /// </summary>
        public const ushort ClientSlideShow = 0x0101;

        /// <summary>
        /// Client send, next & previous slide, 0x0110 (272) 
        /// </summary>
        public const ushort ClientSlideNext = 0x0110;

        /// <summary>
        /// Client send, end slide, 0x0100 (256) 
        /// </summary>
        public const ushort ClientSlideQuit = 0x0100;

        /// <summary>
        /// Client heartbeat, 0x0001 (1) 
        /// </summary>
        public const ushort ClientHeartbeat = 0x0001;

        /// <summary>
        /// Login information from client, 0x0002 (2) 
        /// </summary>
        public const ushort ClientAuthenticate = 0x0002;

        /// <summary>
        /// Client send, mobile playing, 0x0200 (512) 
        /// </summary>
        public const ushort ClientUploadImage = 0x0200;

        /// <summary>
        /// Server Request up slide, 0x8111 (33041) 
        /// </summary>
        public const ushort ServerSlidePrevious = 0x8111;

        /// <summary>
        /// Server Request down slide, 0x8112 (33042) 
        /// </summary>
        public const ushort ServerSlideNext = 0x8112;

        /// <summary>
        /// Server Request quit slide, 0x8100 (33024) 
        /// </summary>
        public const ushort ServerSlideQuit = 0x8100;

        /// <summary>
        /// The server slideshow picture, 0x8200 (33280) 
        /// </summary>
        public const ushort ServerRequestImage = 0x8200;

        /// <summary>
        /// Sever activate a window by hwnd (SOLLEVO 2017)
        /// </summary>
        public const ushort ServerSlideActivate = 0x8113;
    }
}
