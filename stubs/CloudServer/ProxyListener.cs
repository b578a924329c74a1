// Stand-in cloud server: the HTTP proxy front. CONNECT host:443 is answered with a TLS tunnel
// whose inside goes to the local web app; plain requests with absolute URLs go there directly.
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;

namespace CloudServer;

public sealed class ProxyListener
{
    private readonly TcpListener _listener;
    private readonly int _innerPort;
    private readonly CertificateAuthority _ca;

    public ProxyListener(int port, int innerPort, CertificateAuthority ca)
    {
        _listener = new TcpListener(IPAddress.Loopback, port);
        _innerPort = innerPort;
        _ca = ca;
    }

    public async Task RunAsync(CancellationToken token)
    {
        _listener.Start();
        try
        {
            while (!token.IsCancellationRequested)
            {
                var client = await _listener.AcceptTcpClientAsync(token);
                _ = Task.Run(() => HandleAsync(client), token);
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    private async Task HandleAsync(TcpClient client)
    {
        using (client)
        {
            try
            {
                var stream = client.GetStream();
                var head = await ReadHeadAsync(stream);
                if (head == null)
                {
                    return;
                }
                var requestLine = head.Substring(0, head.IndexOf("\r\n", StringComparison.Ordinal));
                var parts = requestLine.Split(' ');
                if (parts.Length == 3 && parts[0] == "CONNECT")
                {
                    var host = parts[1].Split(':')[0];
                    await stream.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 200 Connection established\r\n\r\n"));
                    using var tls = new SslStream(stream);
                    await tls.AuthenticateAsServerAsync(_ca.ForHost(host));
                    await PipeToInnerAsync(tls, Array.Empty<byte>());
                }
                else
                {
                    await PipeToInnerAsync(stream, Encoding.Latin1.GetBytes(head));
                }
            }
            catch (Exception ex) when (ex is IOException or SocketException or System.Security.Authentication.AuthenticationException or ObjectDisposedException)
            {
            }
        }
    }

    /// <summary>Reads up to the blank line that ends the request head, byte by byte so nothing after it is taken.</summary>
    private static async Task<string?> ReadHeadAsync(Stream stream)
    {
        var bytes = new List<byte>();
        var one = new byte[1];
        while (bytes.Count < 65536)
        {
            if (await stream.ReadAsync(one) == 0)
            {
                return null;
            }
            bytes.Add(one[0]);
            var n = bytes.Count;
            if (n >= 4 && bytes[n - 4] == '\r' && bytes[n - 3] == '\n' && bytes[n - 2] == '\r' && bytes[n - 1] == '\n')
            {
                return Encoding.Latin1.GetString(bytes.ToArray());
            }
        }
        return null;
    }

    private async Task PipeToInnerAsync(Stream outer, byte[] alreadyRead)
    {
        using var inner = new TcpClient();
        await inner.ConnectAsync(IPAddress.Loopback, _innerPort);
        var innerStream = inner.GetStream();
        if (alreadyRead.Length > 0)
        {
            await innerStream.WriteAsync(alreadyRead);
        }
        var up = outer.CopyToAsync(innerStream);
        var down = innerStream.CopyToAsync(outer);
        await Task.WhenAny(up, down);
    }
}
