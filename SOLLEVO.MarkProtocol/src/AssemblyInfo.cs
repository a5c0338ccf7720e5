using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("SOLLEVO.MarkProtocol.Tests")]
[assembly: InternalsVisibleTo("RemoteCast.Protocol.Tests")]
