// Stand-in for the debugger's host-IO library (CCTRHostIO, CISCTRDLL) and the device and game behind it.
// Channel c is a TCP listener on 127.0.0.1, port CTR_HOSTIO_PORT + c (24000 when unset); its ID is that
// port, and any TCP client that connects to it plays the game side.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;

internal enum DLLType : int
{
    NONE = 0,
    ISCTRDLL = 1,
}

internal struct HINSTANCE__
{
}

internal struct CISCTRDLL
{
}

internal struct CCTRHostIO
{
    public IntPtr _channels;
    public CISCTRDLL _iscdll;
}

internal static unsafe partial class Module1
{
    private sealed class HostIoChannel
    {
        public TcpListener Listener;
        public Socket Game;
    }

    private static Dictionary<int, HostIoChannel> Channels(CCTRHostIO* hostIo)
    {
        return (Dictionary<int, HostIoChannel>)GCHandle.FromIntPtr(hostIo->_channels).Target;
    }

    internal static CCTRHostIO* NewHostIo()
    {
        CCTRHostIO* hostIo = (CCTRHostIO*)NativeMemory.AllocZeroed((nuint)sizeof(CCTRHostIO));
        hostIo->_channels = GCHandle.ToIntPtr(GCHandle.Alloc(new Dictionary<int, HostIoChannel>()));
        return hostIo;
    }

    internal static void DeleteHostIo(CCTRHostIO* hostIo)
    {
        GCHandle.FromIntPtr(hostIo->_channels).Free();
        NativeMemory.Free(hostIo);
    }

    /// <summary>Opens channel c and answers its ID, or -1 when the channel is taken.</summary>
    internal static int OpenChannel(CCTRHostIO* hostIo, int channel)
    {
        int port = int.Parse(Environment.GetEnvironmentVariable("CTR_HOSTIO_PORT") ?? "24000") + channel;
        TcpListener listener = new TcpListener(IPAddress.Loopback, port);
        try
        {
            listener.Start();
        }
        catch (SocketException)
        {
            return -1;
        }
        Channels(hostIo)[channel] = new HostIoChannel { Listener = listener };
        return port;
    }

    internal static void CloseChannel(CCTRHostIO* hostIo, int channel)
    {
        Channels(hostIo).Remove(channel, out HostIoChannel open);
        open.Game?.Dispose();
        open.Listener.Stop();
    }

    /// <summary>1 while the game side is connected, 0 while none has connected, -1 once it has gone.</summary>
    internal static int vf(CCTRHostIO* hostIo, int channel, int timeoutMs)
    {
        HostIoChannel open = Channels(hostIo)[channel];
        if (open.Game == null)
        {
            if (!open.Listener.Server.Poll(timeoutMs * 1000, SelectMode.SelectRead))
            {
                return 0;
            }
            open.Game = open.Listener.AcceptSocket();
        }
        // A socket that is readable with nothing to read has been closed by the game side.
        return open.Game.Poll(0, SelectMode.SelectRead) && open.Game.Available == 0 ? -1 : 1;
    }

    internal static DLLType vj(CCTRHostIO* hostIo)
    {
        return hostIo == null ? DLLType.NONE : DLLType.ISCTRDLL;
    }

    internal static CISCTRDLL* vk(CCTRHostIO* hostIo)
    {
        return &hostIo->_iscdll;
    }

    /// <summary>Non-zero: the library behind this host IO is the CTR one.</summary>
    internal static int uv(CISCTRDLL* iscdll)
    {
        return 1;
    }
}
