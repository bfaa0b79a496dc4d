/*
 * Checks that StringStream reads a length-prefixed UTF-16 string whole when its bytes cross a
 * named pipe in two writes, then reads the next string in order.
 */
using System.IO.Pipes;
using System.Text;
using FenvaTia.NET.Utils;

namespace FenvaTia.NET.Tests;

public class StringStreamTests
{
    [Fact]
    public async Task StringsArriveWholeOverAPipeThatDeliversThemInParts()
    {
        string name = Guid.NewGuid().ToString("N");
        using NamedPipeServerStream server = new(name, PipeDirection.InOut, 1);
        using NamedPipeClientStream client = new(".", name, PipeDirection.InOut);
        await Task.WhenAll(server.WaitForConnectionAsync(), client.ConnectAsync());

        byte[] url = Encoding.Unicode.GetBytes("oAuth");
        // The two-byte prefix is high byte first and gives the byte count: 10 bytes for the five
        // UTF-16 characters of "oAuth".
        client.Write([0, (byte)url.Length]);
        client.Write(url, 0, 4);
        client.Flush();
        StringStream reader = new(server);
        Task<string> first = Task.Run(reader.ReadString);
        // The reader now blocks, holding only 4 of the 10 string bytes.
        await Task.Delay(200);
        client.Write(url, 4, url.Length - 4);
        // 14 is the two-byte prefix plus 12 bytes for six UTF-16 characters.
        Assert.Equal(14, new StringStream(client).WriteString("code=1"));

        Assert.Equal("oAuth", await first.WaitAsync(TimeSpan.FromSeconds(5)));
        Assert.Equal("code=1", reader.ReadString());
    }
}
