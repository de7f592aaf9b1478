/*
 * Prints whether authorization is granted, opens a serial channel, then calls Tick every 100 ms.
 * It prints each status change until the status is CONNECT or 60 seconds pass.
 */
using System;
using System.Diagnostics;
using System.Threading;
using IS.CTR.Telbeno;

Console.WriteLine($"IsAuthorized: {SerialChannel.IsAuthorized()}");
using SerialChannel channel = new SerialChannel();
Console.WriteLine($"Open: {channel.Open()}, ID: {channel.GetID()}, IsCTRDll: {channel.IsCTRDll()}");
SerialChannel.Status status = channel.GetStatus();
Console.WriteLine($"Status: {status}");
Stopwatch clock = Stopwatch.StartNew();
while (status != SerialChannel.Status.CONNECT && clock.Elapsed < TimeSpan.FromSeconds(60))
{
    Thread.Sleep(100);
    channel.Tick();
    // GetStatus is read again after Tick, so a line is printed only when the status changes.
    if (channel.GetStatus() != status)
    {
        status = channel.GetStatus();
        Console.WriteLine($"Status: {status}");
    }
}
