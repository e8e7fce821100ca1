/*
 * Covers NAT detection at three levels. It makes a full detection run from the optimize page
 * against a local STUN server, classifies sets of mapped endpoints, and parses a hand-built STUN
 * response.
 */
using Avalonia.Headless.XUnit;
using MinecraftConnectTool.Services;
using MinecraftConnectTool.ViewModels.Pages;
using MinecraftConnectTool.Views.Pages;
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;
using Xunit;

namespace MinecraftConnectTool.Tests;

/// <summary>These tests need coturn on loopback, as .ci/run starts it.</summary>
public class NatDetectionTests
{
    [AvaloniaFact]
    public async Task DetectionAgainstCoturnOnLoopbackFindsNoNat()
    {
        // Both servers are loopback addresses, so the mapped address reported back is a local one
        // and the run should come out as no NAT.
        TestEnvironment.ResetSettings(("StunPrimary", "127.0.0.1:3478"), ("StunBackups", new[] { "127.0.0.2:3478" }));
        var page = (OptimizePageViewModel)new OptimizePage().DataContext!;

        await page.DetectNatTypeCommand.ExecuteAsync(null);

        Assert.Equal("127.0.0.1", page.PublicIp);
        Assert.Equal("无NAT (公网)", page.NatTypeText);
        Assert.True(page.P2pSuggestionSuccess);
        Assert.False(page.P2pSuggestionError);
        Assert.Equal("", page.StatusMessage);
        Assert.Contains("127.0.0.2:3478 -> 127.0.0.1:" + page.PublicPort, page.DetailedLog);
    }

    [Fact]
    public void ClassificationTellsConeSymmetricOneAnswerAndNone()
    {
        var local = new HashSet<IPAddress> { IPAddress.Parse("192.168.1.5") };
        var first = new IPEndPoint(IPAddress.Parse("203.0.113.7"), 40000);

        // The same address and port from both answers gives Cone, and a changed port or a changed
        // address gives Symmetric. One answer gives Undetermined and none gives Blocked.
        Assert.Equal(NatType.Cone, NatDetector.Classify(new[] { first, new IPEndPoint(first.Address, 40000) }, local));
        Assert.Equal(NatType.Symmetric, NatDetector.Classify(new[] { first, new IPEndPoint(first.Address, 40001) }, local));
        Assert.Equal(NatType.Symmetric, NatDetector.Classify(new[] { first, new IPEndPoint(IPAddress.Parse("203.0.113.8"), 40000) }, local));
        Assert.Equal(NatType.Undetermined, NatDetector.Classify(new[] { first }, local));
        Assert.Equal(NatType.Blocked, NatDetector.Classify(new IPEndPoint[0], local));
        // The first mapping equals a local address, so Open wins even though the second mapping
        // differs.
        Assert.Equal(NatType.Open, NatDetector.Classify(new[] { new IPEndPoint(IPAddress.Parse("192.168.1.5"), 40000), first }, local));
    }

    [Fact]
    public void ResponseWithoutXorAddressFallsBackToMappedAddressOfItsOwnTransaction()
    {
        var transaction = new byte[12];
        transaction[0] = 7;
        // Binding success, one MAPPED-ADDRESS attribute: 198.51.100.9:5000.
        var message = new byte[32];
        // The 20-byte header holds the type, then a length of 12 that counts only the attribute
        // bytes, then the STUN magic cookie, then the 12-byte transaction ID at offset 8.
        BinaryPrimitives.WriteUInt16BigEndian(message, 0x0101);
        BinaryPrimitives.WriteUInt16BigEndian(message.AsSpan(2), 12);
        BinaryPrimitives.WriteUInt32BigEndian(message.AsSpan(4), 0x2112A442);
        transaction.CopyTo(message, 8);
        // The attribute at offset 20 holds the type, a value length of 8, a reserved byte, the
        // family byte at 25, the port, and then the four address bytes.
        BinaryPrimitives.WriteUInt16BigEndian(message.AsSpan(20), 0x0001);
        BinaryPrimitives.WriteUInt16BigEndian(message.AsSpan(22), 8);
        message[25] = 0x01;
        BinaryPrimitives.WriteUInt16BigEndian(message.AsSpan(26), 5000);
        new byte[] { 198, 51, 100, 9 }.CopyTo(message, 28);

        Assert.Equal(new IPEndPoint(IPAddress.Parse("198.51.100.9"), 5000), StunClient.ParseResponse(message, transaction));
        // A transaction ID that differs from the message's at the first byte makes parsing yield
        // null.
        Assert.Null(StunClient.ParseResponse(message, new byte[12]));
    }
}
