/*
 * Remote IP versions of the link and the client. The client reports the RemoteIp type, so it
 * uploads the images the board requests, and it forwards slide-show state to NotifySlideState.
 */
using SOLLEVO.MarkProtocol;
using System;
using System.Net.Sockets;
using System.Net;
using System.Runtime.InteropServices;

namespace MultipleMarkPowerPointAddIn
{
    /// <summary>
    /// 以IP方式建立连接的远程批注
    /// </summary>
    class RemoteIpClientLink : IpClientLink
    {
        public RemoteIpClientLink(string dongleID, Guid dongleGuid, Socket socket, bool isT716) : base(dongleID, dongleGuid, socket, isT716)
        {
        }
    }

    class RemoteIpMarkClient : IpMarkClient
    {
        public RemoteIpMarkClient(IPAddress ip, int port, bool isT716, string dongleID, string baseDir)
            : base(ip, port, isT716, dongleID, baseDir)
        {
        }
        protected override MarkClientType ClientType { get; } = MarkClientType.RemoteIp;
        protected override void NotifySlideShowState(SlideShowStateEventArgs args) => OnNotifySlideState(args);
    }
}
