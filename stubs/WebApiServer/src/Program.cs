// Stand-in for the remote web APIs the program calls (Entra sign-in, Microsoft Graph, and those that
// later parts add), for tries on this machine: an HTTPS server on 127.0.0.1:443 that answers each
// request from the files of a data folder and records there the writes it receives. It computes
// nothing: each answer is a file that the try put in its data folder.
//
// A request maps to the file <data>/<host>/<path>[?<query>][.<METHOD>].json, where
//   - <path> and <query> are URL-decoded, and a "/" in the query is written "%2F";
//   - GET has no method part; any other method has it (token.POST.json);
//   - the file named with the query is looked for first, then the one without it.
// A GET of a found file with the parameters response_type and redirect_uri is a sign-in at an
// authorize endpoint (see SignIn): the file names the identity that signs in.
// A found file is answered with 200 and its text. Without one, a write (POST, PUT, PATCH, DELETE)
// is answered with 204 and anything else with 404. Each write is recorded as
// <data>/received/<number>-<METHOD>.http: its method and full address, its headers, a blank line
// and its body (uncompressed when the client sent it gzip-compressed).
//
// Usage: mono WebApiServer.exe <data folder> <server certificate .pfx without a password>
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace WebApiServer
{
    internal static class Program
    {
        private static readonly object _recordLock = new object();
        private static string _dataFolder;
        private static X509Certificate2 _certificate;

        private static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("Usage: mono WebApiServer.exe <data folder> <server certificate .pfx>");
                return 2;
            }
            _dataFolder = Path.GetFullPath(args[0]);
            _certificate = new X509Certificate2(args[1], string.Empty);
            var listener = new TcpListener(IPAddress.Loopback, 443);
            listener.Start();
            Console.WriteLine("Listening on https://127.0.0.1:443/, answering from " + _dataFolder);
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }

        /// <summary>
        /// Answers the requests of one connection until the client closes it or asks to.
        /// </summary>
        private static void Serve(TcpClient client)
        {
            try
            {
                using (client)
                using (var ssl = new SslStream(client.GetStream()))
                {
                    client.ReceiveTimeout = 100000;
                    ssl.AuthenticateAsServer(_certificate, false, SslProtocols.Tls12, false);
                    while (Answer(ssl))
                    {
                    }
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("Connection ended: " + e.Message);
            }
        }

        /// <summary>
        /// Reads one request and answers it; returns whether the connection stays open.
        /// </summary>
        private static bool Answer(Stream stream)
        {
            string head = ReadHead(stream);
            if (head == null)
                return false;
            string[] lines = head.Split(new[] { "\r\n" }, StringSplitOptions.None);
            string[] requestLine = lines[0].Split(' ');
            if (requestLine.Length != 3)
            {
                Respond(stream, 400, "Bad Request", null);
                return false;
            }
            string method = requestLine[0];
            string target = requestLine[1];
            var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string line in lines.Skip(1))
            {
                int colon = line.IndexOf(':');
                if (colon > 0)
                    headers[line.Substring(0, colon).Trim()] = line.Substring(colon + 1).Trim();
            }
            if (headers.TryGetValue("Expect", out string expect) && expect.Equals("100-continue", StringComparison.OrdinalIgnoreCase))
                WriteText(stream, "HTTP/1.1 100 Continue\r\n\r\n");
            byte[] body = ReadBody(stream, headers.TryGetValue("Content-Length", out string length) ? int.Parse(length) : 0);

            string host = headers.TryGetValue("Host", out string hostHeader) ? hostHeader.Split(':')[0].ToLowerInvariant() : string.Empty;
            string address = "https://" + host + target;
            int mark = target.IndexOf('?');
            string path = Uri.UnescapeDataString(mark < 0 ? target : target.Substring(0, mark)).Trim('/');
            string query = mark < 0 ? string.Empty : Uri.UnescapeDataString(target.Substring(mark + 1)).Replace("/", "%2F");
            bool write = method == "POST" || method == "PUT" || method == "PATCH" || method == "DELETE";
            if (headers.TryGetValue("Content-Encoding", out string encoding) && encoding.Equals("gzip", StringComparison.OrdinalIgnoreCase))
                body = Gunzip(body);
            if (write)
                Record(method, method + " " + address + "\r\n" + string.Join("\r\n", lines.Skip(1)) + "\r\n\r\n", body);

            string file = FindFile(host, path, query, method);
            Dictionary<string, string> parameters = Parameters(mark < 0 ? string.Empty : target.Substring(mark + 1));
            if (file != null && method == "GET" && parameters.ContainsKey("response_type") && parameters.ContainsKey("redirect_uri"))
                SignIn(stream, host, path, file, parameters);
            else if (file != null)
                Respond(stream, 200, "OK", File.ReadAllBytes(file));
            else if (write)
                Respond(stream, 204, "No Content", null);
            else
                Respond(stream, 404, "Not Found", Encoding.UTF8.GetBytes("{\"error\":{\"code\":\"NotFound\",\"message\":\"No file of the data folder answers this request.\"}}"));
            Console.WriteLine(method + " " + address + " -> " + (file?.Substring(_dataFolder.Length + 1) ?? (write ? "204" : "404")));
            return !(headers.TryGetValue("Connection", out string connection) && connection.Equals("close", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// The file that answers the request, or null: the one named with the query first, then the
        /// one without it.
        /// </summary>
        private static string FindFile(string host, string path, string query, string method)
        {
            if (host.Length == 0 || host.Contains("..") || path.Split('/').Contains(".."))
                return null;
            string name = Path.Combine(_dataFolder, host, path);
            string suffix = (method == "GET" ? string.Empty : "." + method) + ".json";
            var names = new List<string>();
            if (query.Length > 0)
                names.Add(name + "?" + query + suffix);
            names.Add(name + suffix);
            return names.FirstOrDefault(File.Exists);
        }

        /// <summary>
        /// The query's parameters, URL-decoded.
        /// </summary>
        private static Dictionary<string, string> Parameters(string query)
        {
            var parameters = new Dictionary<string, string>();
            foreach (string pair in query.Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] nameValue = pair.Split(new[] { '=' }, 2);
                parameters[Uri.UnescapeDataString(nameValue[0].Replace('+', ' '))] = nameValue.Length < 2 ? string.Empty : Uri.UnescapeDataString(nameValue[1].Replace('+', ' '));
            }
            return parameters;
        }

        /// <summary>
        /// Answers an authorize request as the sign-in service does once its user has signed in; the
        /// file holds the claims of the identity that signs in (a JSON object). For response_type code
        /// the browser is sent back to redirect_uri with a new code and the state. For id_token a page
        /// posts the id_token and the state to redirect_uri (response_mode form_post): the file's claims
        /// with aud (the client_id), iss (https://host/tenant/v2.0 unless the file gives one), the
        /// nonce, iat, nbf and exp (an hour), unsigned.
        /// </summary>
        private static void SignIn(Stream stream, string host, string path, string file, Dictionary<string, string> parameters)
        {
            string redirect = parameters["redirect_uri"];
            string state = parameters.TryGetValue("state", out string value) ? value : string.Empty;
            if (parameters["response_type"].Split(' ').Contains("code"))
            {
                string location = redirect + (redirect.Contains("?") ? "&" : "?") + "code=" + Guid.NewGuid().ToString("N") + "&state=" + Uri.EscapeDataString(state);
                WriteText(stream, "HTTP/1.1 302 Found\r\nLocation: " + location + "\r\nContent-Length: 0\r\n\r\n");
                return;
            }
            var serializer = new JavaScriptSerializer();
            var claims = serializer.Deserialize<Dictionary<string, object>>(File.ReadAllText(file));
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            claims["aud"] = parameters.TryGetValue("client_id", out value) ? value : string.Empty;
            if (!claims.ContainsKey("iss"))
                claims["iss"] = "https://" + host + "/" + path.Split('/')[0] + "/v2.0";
            if (parameters.TryGetValue("nonce", out value))
                claims["nonce"] = value;
            claims["iat"] = claims["nbf"] = now;
            claims["exp"] = now + 3600;
            string idToken = Base64Url("{\"alg\":\"none\",\"typ\":\"JWT\"}") + "." + Base64Url(serializer.Serialize(claims)) + ".";
            string page = "<html><body onload=\"document.forms[0].submit()\"><form method=\"post\" action=\"" + WebUtility.HtmlEncode(redirect) + "\">" +
                "<input type=\"hidden\" name=\"id_token\" value=\"" + idToken + "\"/><input type=\"hidden\" name=\"state\" value=\"" + WebUtility.HtmlEncode(state) + "\"/>" +
                "</form></body></html>";
            Respond(stream, 200, "OK", Encoding.UTF8.GetBytes(page), "text/html");
        }

        private static string Base64Url(string text)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(text)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        private static void Record(string method, string text, byte[] body)
        {
            lock (_recordLock)
            {
                string folder = Path.Combine(_dataFolder, "received");
                Directory.CreateDirectory(folder);
                string file = Path.Combine(folder, (Directory.GetFiles(folder).Length + 1).ToString("D4") + "-" + method + ".http");
                using (FileStream output = File.Create(file))
                {
                    byte[] head = Encoding.UTF8.GetBytes(text);
                    output.Write(head, 0, head.Length);
                    output.Write(body, 0, body.Length);
                }
            }
        }

        /// <summary>
        /// The request line and headers, up to the blank line that ends them; null when the
        /// connection closes first.
        /// </summary>
        private static string ReadHead(Stream stream)
        {
            var head = new MemoryStream();
            while (true)
            {
                int next = stream.ReadByte();
                if (next < 0)
                    return null;
                head.WriteByte((byte)next);
                byte[] bytes = head.GetBuffer();
                long count = head.Length;
                if (count >= 4 && bytes[count - 4] == '\r' && bytes[count - 3] == '\n' && bytes[count - 2] == '\r' && bytes[count - 1] == '\n')
                    return Encoding.UTF8.GetString(bytes, 0, (int)count - 4);
            }
        }

        private static byte[] ReadBody(Stream stream, int length)
        {
            var body = new byte[length];
            int read = 0;
            while (read < length)
            {
                int count = stream.Read(body, read, length - read);
                if (count <= 0)
                    throw new EndOfStreamException("The connection closed inside a request's body.");
                read += count;
            }
            return body;
        }

        /// <summary>
        /// A body the client compressed (Google's client libraries do), as it was before.
        /// </summary>
        private static byte[] Gunzip(byte[] body)
        {
            using (var unzipped = new MemoryStream())
            {
                using (var gzip = new GZipStream(new MemoryStream(body), CompressionMode.Decompress))
                    gzip.CopyTo(unzipped);
                return unzipped.ToArray();
            }
        }

        private static void Respond(Stream stream, int status, string reason, byte[] body, string contentType = "application/json")
        {
            body = body ?? new byte[0];
            var head = new StringBuilder("HTTP/1.1 " + status + " " + reason + "\r\n");
            if (body.Length > 0)
                head.Append("Content-Type: " + contentType + "; charset=utf-8\r\n");
            if (status != 204)
                head.Append("Content-Length: " + body.Length + "\r\n");
            WriteText(stream, head.Append("\r\n").ToString());
            stream.Write(body, 0, body.Length);
            stream.Flush();
        }

        private static void WriteText(Stream stream, string text)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(text);
            stream.Write(bytes, 0, bytes.Length);
            stream.Flush();
        }
    }
}
