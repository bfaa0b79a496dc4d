/*
 * Checks that VARToken.RequestTokenAsync posts email and password as a form to /auth/login under
 * the given base address and returns the jwt nested under token in the JSON reply, with a local
 * HttpListener as the server.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using FenvaTia.NET.Models.VAR;

namespace FenvaTia.NET.Tests;

public class VARTokenTests
{
    [Fact]
    public async Task LoginPostsTheCredentialsAndReturnsTheToken()
    {
        // Binding to port 0 makes the system pick a free port; the probe is stopped so
        // HttpListener can take that port.
        TcpListener probe = new(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();

        using HttpListener server = new();
        server.Prefixes.Add($"http://127.0.0.1:{port}/");
        server.Start();
        Task<(string Path, string Form)> login = Task.Run(async () =>
        {
            HttpListenerContext context = await server.GetContextAsync();
            string form = await new StreamReader(context.Request.InputStream).ReadToEndAsync();
            context.Response.OutputStream.Write(Encoding.UTF8.GetBytes("""{"token":{"jwt":"abc"}}"""));
            context.Response.Close();
            return (context.Request.Url!.AbsolutePath, form);
        });

        string token = await new VARToken().RequestTokenAsync("pilot@example.org", "secret", $"http://127.0.0.1:{port}");

        Assert.Equal("abc", token);
        (string path, string form) = await login;
        Assert.Equal("/auth/login", path);
        // The @ arrives as %40, so the body is URL-encoded.
        Assert.Equal("email=pilot%40example.org&password=secret", form);
    }
}
