// Stand-in for the nClam package, which no registry serves: a small client of the ClamAV daemon
// (clamd) that sends bytes with its INSTREAM command over TCP. Only what this library calls is here.
using System.Buffers.Binary;
using System.Net.Sockets;
using System.Text;

namespace nClam;

public class ClamClient
{
    private const int ChunkSize = 64 * 1024;

    private readonly string _server;
    private readonly int _port;

    public ClamClient(string server, int port)
    {
        _server = server;
        _port = port;
    }

    /// <summary>
    /// Streams the bytes to clamd in length-prefixed chunks, ends with a zero-length chunk and
    /// returns the daemon's reply, for example "stream: OK" or "stream: Eicar-Signature FOUND".
    /// </summary>
    public async Task<ClamScanResult> SendAndScanFileAsync(byte[] fileData)
    {
        using var client = new TcpClient();
        await client.ConnectAsync(_server, _port);
        await using var stream = client.GetStream();

        await stream.WriteAsync(Encoding.ASCII.GetBytes("zINSTREAM\0"));
        var length = new byte[4];
        for (var offset = 0; offset < fileData.Length; offset += ChunkSize)
        {
            var count = Math.Min(ChunkSize, fileData.Length - offset);
            BinaryPrimitives.WriteInt32BigEndian(length, count);
            await stream.WriteAsync(length);
            await stream.WriteAsync(fileData.AsMemory(offset, count));
        }
        BinaryPrimitives.WriteInt32BigEndian(length, 0);
        await stream.WriteAsync(length);

        // clamd ends its reply with a NUL byte and closes the connection.
        using var reply = new MemoryStream();
        await stream.CopyToAsync(reply);
        return new ClamScanResult(Encoding.ASCII.GetString(reply.ToArray()).TrimEnd('\0', '\n'));
    }
}

public class ClamScanResult
{
    public ClamScanResult(string rawResult)
    {
        RawResult = rawResult;
    }

    public string RawResult { get; }
}
