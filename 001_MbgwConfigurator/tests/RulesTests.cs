/*
 * Checks rules that need no module. These are frame packing and parsing, DemoTransport keeping
 * linked settings in step, and the number types and errors the JavaScriptSerializer used by the
 * code produces.
 */
using System.Collections;
using System.Web.Script.Serialization;
using Xunit;

namespace MbgwConfigurator.Tests;

public class RulesTests
{
    /// <summary>
    /// Feeds the bytes one at a time and keeps the last frame Feed returned. Feed gives null until
    /// a whole valid frame has arrived.
    /// </summary>
    private static Frame? FeedAll(Protocol.Parser parser, IEnumerable<byte> bytes)
    {
        Frame? last = null;
        foreach (var b in bytes) last = parser.Feed(b) ?? last;
        return last;
    }

    [Fact]
    public void ProtocolPacksAndParsesPastGarbageAndBadCrc()
    {
        var frame = Protocol.Pack(3, 0x12345678, 384, new byte[] { 1, 2, 3 });
        // Three data bytes give 17 bytes, so a frame carries 14 bytes besides its data. The last
        // two hold the CRC over the first 15.
        Assert.Equal(17, frame.Length);
        Assert.Equal(Protocol.Crc(frame, 15), Protocol.U16(frame, 15));

        var broken = (byte[])frame.Clone();
        // Flipping byte 13 makes the CRC check fail, so the parser yields no frame.
        broken[13] ^= 0xFF;
        var parser = new Protocol.Parser();
        Assert.Null(FeedAll(parser, broken));
        // The same parser, after the rejected frame, skips three leading junk bytes and still
        // finds the intact frame.
        var parsed = FeedAll(parser, new byte[] { (byte)'M', 0, 7 }.Concat(frame));
        Assert.NotNull(parsed);
        Assert.Equal(3, parsed!.Command);
        Assert.Equal(0x12345678u, parsed.Transaction);
        Assert.Equal(384, parsed.Offset);
        Assert.Equal(new byte[] { 1, 2, 3 }, parsed.Data);
        // 193 data bytes are refused with ArgumentException.
        Assert.Throws<ArgumentException>(() => Protocol.Pack(3, 1, 0, new byte[193]));
    }

    [Fact]
    public void DemoTransportKeepsLinkedEntriesInStep()
    {
        var demo = new DemoTransport();
        var json = new JavaScriptSerializer();
        Dictionary<string, object> Get(string path) => json.Deserialize<Dictionary<string, object>>(demo.Request("GET", path, null));

        // Writing mbtcp/2 also sets tcp_port on serial/2, and its timeout shows up on mbtcp/4
        // while that entry keeps port 506. Writing serial/1 sets mbtcp/1's port the same way.
        demo.Request("POST", "/api/mbtcp/2", "{\"tcp_port\":1502,\"timeout\":3000}");
        Assert.Equal(1502, Get("/api/serial/2")["tcp_port"]);
        Assert.Equal(3000, Get("/api/mbtcp/4")["timeout"]);
        Assert.Equal(506, Get("/api/mbtcp/4")["tcp_port"]);
        demo.Request("POST", "/api/serial/1", "{\"tcp_port\":1501}");
        Assert.Equal(1501, Get("/api/mbtcp/1")["tcp_port"]);
        // poll_table_count follows the number of entries posted.
        demo.Request("POST", "/api/serial/3/poll-table", "{\"entries\":[{},{},{}]}");
        Assert.Equal(3, Get("/api/serial/3")["poll_table_count"]);
        demo.Request("POST", "/api/security", "{\"admin_user\":\"root\",\"admin_pass\":\"secret\"}");
        Assert.Equal("root", Get("/api/security")["admin_user"]);
        // The password is accepted on POST but is not returned by GET.
        Assert.False(Get("/api/security").ContainsKey("admin_pass"));
        // An unknown path answers with JSON containing "error", while an unsupported method
        // throws.
        Assert.Contains("\"error\"", demo.Request("POST", "/api/unknown", "{}"));
        Assert.Throws<ArgumentException>(() => demo.Request("PUT", "/api/network", "{}"));
    }

    [Fact]
    public void SerializerStandInGivesNumberTypesAndArgumentErrors()
    {
        var json = new JavaScriptSerializer();
        var data = json.Deserialize<Dictionary<string, object>>("{\"a\":5,\"b\":3000000000,\"c\":1.5,\"d\":[1,\"x\"],\"e\":{\"f\":null}}");
        // Numbers that fit in int come back as int and larger integers as long. Fractions become
        // double, arrays ArrayList and objects dictionaries.
        Assert.IsType<int>(data["a"]);
        Assert.IsType<long>(data["b"]);
        Assert.IsType<double>(data["c"]);
        Assert.IsType<ArrayList>(data["d"]);
        Assert.IsType<Dictionary<string, object>>(data["e"]);
        // A non-object root, broken text, a duplicate key, and text longer than MaxJsonLength each
        // throw ArgumentException.
        Assert.Throws<ArgumentException>(() => json.Deserialize<Dictionary<string, object>>("[1,2]"));
        Assert.Throws<ArgumentException>(() => json.Deserialize<Dictionary<string, object>>("{broken"));
        Assert.Throws<ArgumentException>(() => json.Deserialize<Dictionary<string, object>>("{\"a\":1,\"a\":2}"));
        Assert.Throws<ArgumentException>(() => new JavaScriptSerializer { MaxJsonLength = 4 }.Deserialize<object>("[1,2,3]"));
    }
}
