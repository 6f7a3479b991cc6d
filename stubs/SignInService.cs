// Stand-in for the sign-in service (Azure AD / ADFS): an HTTPS token endpoint on localhost at the port of the
// configured authority, answering POST <authority path>/oauth2/token (client credentials) with a fresh bearer
// token that expires in an hour. It serves the committed self-signed localhost certificate (localhost.crt/.key),
// which .NET trusts when SSL_CERT_DIR names this folder. Not a real identity provider.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Prinerio.Storefront.Stubs
{
    public static class SignInService
    {
        private static readonly HashSet<int> Ports = new HashSet<int>();

        public static void Start(string authority)
        {
            var authorityUri = new Uri(authority);
            lock (Ports)
            {
                if (!Ports.Add(authorityUri.Port))
                    return;
            }

            var certificate = X509Certificate2.CreateFromPemFile(
                Path.Combine(AppContext.BaseDirectory, "localhost.crt"),
                Path.Combine(AppContext.BaseDirectory, "localhost.key"));
            var listener = new TcpListener(IPAddress.Loopback, authorityUri.Port);
            listener.Start();
            Task.Run(async () =>
            {
                while (true)
                {
                    var client = await listener.AcceptTcpClientAsync();
                    _ = Task.Run(() => Answer(client, certificate, authorityUri.AbsolutePath.TrimEnd('/') + "/oauth2/token"));
                }
            });
        }

        private static async Task Answer(TcpClient client, X509Certificate2 certificate, string tokenPath)
        {
            using (client)
            using (var stream = new SslStream(client.GetStream()))
            {
                await stream.AuthenticateAsServerAsync(certificate);
                var request = await ReadRequest(stream);
                // Any client id and secret are accepted, and any other request gets an empty 400;
                // a real identity provider checks the client's credentials and answers an error
                // with a JSON body.
                var body = request.StartsWith($"POST {tokenPath} ") && request.Contains("grant_type=client_credentials")
                    ? $"{{\"token_type\":\"Bearer\",\"access_token\":\"{Guid.NewGuid():N}\",\"expires_in\":3600}}"
                    : null;
                var response = body == null
                    ? "HTTP/1.1 400 Bad Request\r\nContent-Length: 0\r\nConnection: close\r\n\r\n"
                    : $"HTTP/1.1 200 OK\r\nContent-Type: application/json\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n{body}";
                await stream.WriteAsync(Encoding.ASCII.GetBytes(response));
            }
        }

        private static async Task<string> ReadRequest(Stream stream)
        {
            var request = "";
            var buffer = new byte[4096];
            int read;
            while (!IsComplete(request) && (read = await stream.ReadAsync(buffer)) > 0)
                request += Encoding.ASCII.GetString(buffer, 0, read);
            return request;
        }

        private static bool IsComplete(string request)
        {
            var headerEnd = request.IndexOf("\r\n\r\n", StringComparison.Ordinal);
            if (headerEnd < 0)
                return false;
            var contentLength = Regex.Match(request.Substring(0, headerEnd), @"Content-Length:\s*(\d+)", RegexOptions.IgnoreCase);
            return request.Length >= headerEnd + 4 + (contentLength.Success ? int.Parse(contentLength.Groups[1].Value) : 0);
        }
    }
}
