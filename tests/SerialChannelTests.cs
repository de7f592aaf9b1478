/*
 * Exercises SerialChannel against local TCP listeners. Each channel's ID is its listening port,
 * counted up from the CTR_HOSTIO_PORT base, and a TcpClient that connects to that port acts as the
 * game. The tests cover port assignment, the OPEN, CONNECT and CLOSE cycle with reopening, failure
 * when every port is taken, disposal, refused authorization, string marshalling and swaps.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using IS.CTR.Telbeno;
using msclr.interop;
using Standard;
using Xunit;

// One class, so that the tests that open channels never run at the same time.
public unsafe class SerialChannelTests
{
    /// <summary>
    /// With the variable unset this is 24000, the port and ID of the first free channel.
    /// </summary>
    private static readonly uint FirstPort = uint.Parse(Environment.GetEnvironmentVariable("CTR_HOSTIO_PORT") ?? "24000");

    [Fact]
    public void ConnectWaitsForTheGameAndReopensWhenItGoes()
    {
        using SerialChannel channel = new SerialChannel();
        Assert.False(channel.IsCTRDll());
        Assert.True(channel.Open());
        Assert.True(channel.IsCTRDll());
        Assert.Equal(SerialChannel.Status.OPEN, channel.GetStatus());
        Assert.Equal(FirstPort, channel.GetID());
        // With no client connected yet, Tick keeps the channel OPEN.
        channel.Tick();
        Assert.Equal(SerialChannel.Status.OPEN, channel.GetStatus());
        using (SerialChannel second = new SerialChannel())
        {
            Assert.True(second.Open());
            // The first channel still holds FirstPort, so the second one gets the next port.
            Assert.Equal(FirstPort + 1, second.GetID());
        }

        using (TcpClient game = new TcpClient())
        {
            // After this connection, the next Tick finds the game side and moves the channel to
            // CONNECT.
            game.Connect(IPAddress.Loopback, (int)channel.GetID());
            channel.Tick();
            Assert.Equal(SerialChannel.Status.CONNECT, channel.GetStatus());
        }
        // Tick leaves a connected channel alone: Wait notices that the game has gone and closes it.
        Assert.True(SpinWait.SpinUntil(() => !channel.Wait(), 5000));
        Assert.Equal(SerialChannel.Status.CLOSE, channel.GetStatus());
        // Channel 0's port is free again, so reopening gives the ID FirstPort once more.
        channel.Tick();
        Assert.Equal(SerialChannel.Status.OPEN, channel.GetStatus());
        Assert.Equal(FirstPort, channel.GetID());
    }

    [Fact]
    public void OpenFailsWhenEveryChannelIsTaken()
    {
        // Holding ports FirstPort to FirstPort+15 makes every channel that Open tries find its
        // port taken.
        TcpListener[] taken = new TcpListener[16];
        try
        {
            for (int i = 0; i < taken.Length; i++)
            {
                taken[i] = new TcpListener(IPAddress.Loopback, (int)FirstPort + i);
                taken[i].Start();
            }
            using SerialChannel channel = new SerialChannel();
            Assert.False(channel.Open());
            Assert.Equal(SerialChannel.Status.CLOSE, channel.GetStatus());
        }
        finally
        {
            // If a Start throws partway, the later entries are still null, hence the null check.
            Array.ForEach(taken, listener => listener?.Stop());
        }
    }

    [Fact]
    public void DisposeFreesTheChannelAndStopsTick()
    {
        SerialChannel first = new SerialChannel();
        Assert.True(first.Open());
        first.Dispose();
        // Tick after Dispose must not throw, and Dispose must free the port, since the next Open
        // reuses it.
        first.Tick();
        using SerialChannel next = new SerialChannel();
        Assert.True(next.Open());
        Assert.Equal(first.GetID(), next.GetID());
    }

    [Fact]
    public void IsAuthorizedRefuses()
    {
        Assert.False(SerialChannel.IsAuthorized());
    }

    [Fact]
    public void MarshalContextCopiesStrings()
    {
        string text = "Telbeno";
        string none = null;
        using (marshal_context context = new marshal_context())
        {
            Assert.Equal(text, Marshal.PtrToStringAnsi((IntPtr)context.MarshalAnsi(&text)));
            Assert.Equal(text, new string(context.MarshalUnicode(&text)));
            // A null string gives a null pointer from both methods.
            Assert.True(context.MarshalAnsi(&none) == null);
            Assert.True(context.MarshalUnicode(&none) == null);
        }
    }

    [Fact]
    public void SwapsExchangeValues()
    {
        byte a = 1, b = 2;
        // Each Swap exchanges the two pointed-to bytes, so the second call undoes the first.
        FdSet.Swap((FdSet*)&a, (FdSet*)&b);
        Assert.Equal((2, 1), (a, b));
        SwapHelper.Swap((SwapHelper*)&a, (SwapHelper*)&b);
        Assert.Equal((1, 2), (a, b));
    }
}
