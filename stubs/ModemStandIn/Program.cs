// Stand-in for the modem, a device that is not here. On 127.0.0.1 only, it plays the telnet
// login and shell of a Sagem or Bbox2 on port 23 and the web login of a Fritzbox on <port>,
// answering each command or page from the file of that name in <folder>.
// Usage: ModemStandIn <folder> <password> [user] [port]
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace ModemStandIn
{
    public static class Program
    {
        public static string Folder, Password, User = "admin";

        public static void Main(string[] args)
        {
            Start(args);
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>Starts both sides on background threads and returns.</summary>
        public static void Start(string[] args)
        {
            Folder = args[0];
            Password = args[1];
            if (args.Length > 2 && args[2].Length > 0) User = args[2];
            int port = args.Length > 3 ? int.Parse(args[3]) : 8080;

            TcpListener telnet = new TcpListener(IPAddress.Loopback, 23);
            telnet.Start();
            HttpListener web = new HttpListener();
            web.Prefixes.Add("http://127.0.0.1:" + port + "/");
            web.Start();
            new Thread(() => ServeTelnet(telnet)) { IsBackground = true }.Start();
            new Thread(() => ServeWeb(web)) { IsBackground = true }.Start();
        }

        private static void ServeTelnet(TcpListener listener)
        {
            while (true)
            {
                using (TcpClient client = listener.AcceptTcpClient())
                {
                    // A client that stops talking ends its session, so that the next one is served.
                    client.ReceiveTimeout = 4000;
                    try
                    {
                        Session(client.GetStream());
                    }
                    catch (IOException)
                    {
                    }
                }
            }
        }

        private static void Session(Stream net)
        {
            bool echo = true;
            Send(net, "\xff\xfb\x01login: ");
            while (true)
            {
                string user = ReadLine(net, ref echo);
                Send(net, "Password: ");
                string pass = ReadLine(net, ref echo);
                if (user == null || pass == null) return;
                if (user == User && pass == Password) break;
                Send(net, "\r\nLogin incorrect\r\nlogin: ");
            }

            string prompt = "[" + User + " @ home]$ ";
            Send(net, prompt);
            string line;
            while ((line = ReadLine(net, ref echo)) != null && line != "exit")
            {
                string text = line.StartsWith("vdsl ") ? FileText(line.Substring(5).Trim()) : null;
                string answer;
                if (line == "shell")
                {
                    prompt = "# ";
                    answer = "";
                }
                else if (text != null)
                {
                    answer = text + "\r\n";
                }
                else
                {
                    answer = line + ": not found\r\n";
                }
                Send(net, answer + prompt);
            }
        }

        /// <summary>
        /// Reads one line, taking telnet commands out; echoes it until the client sends IAC DONT
        /// ECHO. Null at end of stream.
        /// </summary>
        private static string ReadLine(Stream net, ref bool echo)
        {
            StringBuilder line = new StringBuilder();
            int b;
            while ((b = net.ReadByte()) >= 0)
            {
                if (b == 255)
                {
                    int verb = net.ReadByte();
                    int option = verb >= 251 && verb <= 254 ? net.ReadByte() : -1;
                    if (verb == 254 && option == 1) echo = false;
                    continue;
                }
                if (echo) net.WriteByte((byte)b);
                if (b == '\n') return line.ToString().Trim('\r', '\0');
                line.Append((char)b);
            }
            return null;
        }

        private static void Send(Stream net, string text)
        {
            byte[] bytes = Encoding.Latin1.GetBytes(text);
            net.Write(bytes, 0, bytes.Length);
        }

        private static void ServeWeb(HttpListener web)
        {
            string challenge = "";
            while (true)
            {
                HttpListenerContext context = web.GetContext();
                string page = null;
                if (context.Request.HttpMethod == "POST")
                {
                    string body = new StreamReader(context.Request.InputStream).ReadToEnd();
                    string[][] form = body.Split('&').Select(f => f.Split('=', 2)).Where(f => f.Length == 2).ToArray();
                    string response = form.LastOrDefault(f => f[0] == "login:command/response")?[1];
                    string name = form.LastOrDefault(f => f[0] == "var:pagenam")?[1];
                    if (response == challenge + "-" + Md5(challenge + "-" + Password) && name != null)
                    {
                        page = FileText(name);
                    }
                }
                if (page == null)
                {
                    challenge = Convert.ToHexString(RandomNumberGenerator.GetBytes(4)).ToLowerInvariant();
                    page = "<html><head><script>\nvar challenge = \"" + challenge + "\";\n</script></head><body>Login</body></html>\n";
                }
                byte[] bytes = Encoding.UTF8.GetBytes(page);
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        /// <summary>The text of the file of that name in the folder, or null when there is none.</summary>
        private static string FileText(string name)
        {
            string file = Path.Combine(Folder, name);
            return File.Exists(file) ? File.ReadAllText(file) : null;
        }

        private static string Md5(string text)
        {
            return Convert.ToHexString(MD5.HashData(Encoding.Unicode.GetBytes(text))).ToLowerInvariant();
        }
    }
}
