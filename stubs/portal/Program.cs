// Stand-in for IXDALIX's portal (the real one enrols devices): a TLS server for portal.example that answers
// a POST to each path MelveVo.Transport allows with the request's JSON object and the path added.
// Usage: mono Portal.exe ADDRESS CERTIFICATE.pfx (start.sh makes the certificate and starts it).
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace Portal
{
    internal static class Program
    {
        private static readonly string[] Paths = { "/installer/begin", "/installer/approve", "/installer/receipt",
            "/installer/renew", "/installer/certificate", "/installer/user-certificate" };

        private static void Main(string[] args)
        {
            var certificate = new X509Certificate2(args[1], "");
            var listener = new TcpListener(IPAddress.Parse(args[0]), 443);
            listener.Start();
            Console.WriteLine("portal listening on " + args[0] + ":443");
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                Task.Run(() => Serve(client, certificate));
            }
        }

        private static void Serve(TcpClient client, X509Certificate2 certificate)
        {
            try
            {
                using (client)
                using (var tls = new SslStream(client.GetStream(), false))
                {
                    client.ReceiveTimeout = 5000;
                    tls.AuthenticateAsServer(certificate, false, System.Security.Authentication.SslProtocols.Tls12, false);
                    string head = ReadHead(tls);
                    if (head == null) return;
                    string[] lines = head.Split(new[] { "\r\n" }, StringSplitOptions.None);
                    string[] request = lines[0].Split(' ');
                    int length = 0;
                    foreach (string line in lines)
                        if (line.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase)) length = int.Parse(line.Substring(15).Trim());
                    byte[] body = new byte[Math.Min(length, 65536)];
                    for (int read = 0, n; read < body.Length; read += n)
                        if ((n = tls.Read(body, read, body.Length - read)) == 0) return;
                    tls.Write(Answer(request.Length == 3 ? request[0] : "", request.Length == 3 ? request[1] : "", body));
                }
            }
            catch (Exception error) when (error is IOException || error is SocketException || error is System.Security.Authentication.AuthenticationException) { }
        }

        private static string ReadHead(Stream stream)
        {
            var head = new StringBuilder();
            for (int b; head.Length < 8192 && (b = stream.ReadByte()) >= 0;)
            {
                head.Append((char)b);
                if (head.Length >= 4 && head.ToString(head.Length - 4, 4) == "\r\n\r\n") return head.ToString(0, head.Length - 4);
            }
            return null;
        }

        private static byte[] Answer(string method, string path, byte[] body)
        {
            string status = "404 Not Found";
            byte[] reply = new byte[0];
            if (method == "POST" && Array.IndexOf(Paths, path) >= 0)
            {
                var values = new JavaScriptSerializer().DeserializeObject(Encoding.UTF8.GetString(body)) as Dictionary<string, object>;
                if (values != null)
                {
                    values["path"] = path;
                    status = "200 OK";
                    reply = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(values));
                }
            }
            byte[] head = Encoding.ASCII.GetBytes("HTTP/1.1 " + status + "\r\nContent-Type: application/json\r\nContent-Length: " + reply.Length + "\r\nConnection: close\r\n\r\n");
            var all = new byte[head.Length + reply.Length];
            head.CopyTo(all, 0);
            reply.CopyTo(all, head.Length);
            return all;
        }
    }
}
