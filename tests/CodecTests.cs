/*
 * Tests the codec pieces without a network. Header bytes are checked against a hand-encoded
 * protobuf form, a reply header goes through a round trip that skips an unknown field,
 * NetworkUtils' int conversion is checked, and gzip data is decompressed.
 */
using System.IO;
using System.Linq;
using System.Text;
using com.torvinex.network;
using com.torvinex.network.proto;
using ICSharpCode.SharpZipLib.GZip;
using Xunit;

public class CodecTests
{
    [Fact]
    public void HeadersRoundTripInTheWireFormatAndUtilsConvert()
    {
        var externalizer = new ProtobufExternalizer(new DalneTecSerializer());

        var call = new ClientServerMessageHeader { service = "s", tokenid = "t", supportsCompression = true };
        byte[] callBytes = externalizer.GetBytes(call);
        // Each tag is field number times 8 plus the wire type: 0x0A is field 1 with
        // length-delimited data and 0x12 is field 2, each followed by length 1 and one character.
        // 0x18 is field 3 as a varint, followed by the value 1 for true.
        Assert.Equal(new byte[] { 0x0A, 1, (byte)'s', 0x12, 1, (byte)'t', 0x18, 1 }, callBytes);
        var callBack = externalizer.Parse<ClientServerMessageHeader>(callBytes);
        Assert.Equal(("s", "t", true), (callBack.service, callBack.tokenid, callBack.supportsCompression));

        var reply = new ServerClientMessageHeader
        {
            tokenid = "tok", timestamp = 1765000000000, status = GatewayStatus.GW_REDIRECT,
            redirectHost = "host", redirectPort = 4433, compressed = true,
        };
        // an unknown field 9 (varint) before the known ones is skipped
        byte[] replyBytes = new byte[] { 0x48, 7 }.Concat(externalizer.GetBytes(reply)).ToArray();
        var replyBack = externalizer.Parse<ServerClientMessageHeader>(replyBytes);
        Assert.Equal(("tok", 1765000000000L, GatewayStatus.GW_REDIRECT, "host", 4433, true),
            (replyBack.tokenid, replyBack.timestamp, replyBack.status, replyBack.redirectHost, replyBack.redirectPort, replyBack.compressed));

        // The int is written most significant byte first.
        Assert.Equal(new byte[] { 0x01, 0x02, 0x03, 0x04 }, NetworkUtils.intToByteArray(0x01020304));
        // 300000 needs three bytes, so the round trip carries more than the lowest byte.
        Assert.Equal(300000, NetworkUtils.byteArrayToInt(NetworkUtils.intToByteArray(300000)));

        var gzip = new MemoryStream();
        using (var zip = new GZipOutputStream(gzip))
        {
            zip.Write(Encoding.UTF8.GetBytes("apples"), 0, 6);
        }
        // Decompress must undo GZipOutputStream, the same class Echo uses to compress replies.
        Assert.Equal("apples", Encoding.UTF8.GetString(NetworkUtils.Decompress(gzip.ToArray())));
    }
}
