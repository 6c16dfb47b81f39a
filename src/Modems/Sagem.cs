/*
 * Reads VDSL line statistics from a modem over telnet on port 23. Connect opens the socket, wraps
 * it in a TelnetStream and an Expector, and logs in by waiting for the login prompt, the password
 * prompt and then the shell prompt. Read must follow a successful Connect. It enters the shell and
 * sends a status command and the SNR command twice, collecting raw output until a '#' appears
 * after each one. It then closes the connection and parses the collected text line by line into a
 * ModemData.
 */
using System;
using System.Linq;
using System.Text;

using System.Net.Sockets;
using System.IO;

using TelnetExpect;

using System.Text.RegularExpressions;

namespace Modems
{
    public class Sagem : IModem
    {
        public static string MODEM_NAME = "Sagem";
        
        /// <summary>
        /// Defaults used by Connect, replaceable through the setters beforehand; subclasses change
        /// them in their constructors.
        /// </summary>
        protected string User = "admin";
        protected string Pass = "OLOVDSL2";
        protected string Host = "192.168.1.1";

        /// <summary>
        /// Created by Connect and released by Close; Read uses both the expector and the raw telnet
        /// stream.
        /// </summary>
        private TelnetStream telnet;
        private Expector exp;
        private TcpClient cli;
        private Stream peer;
        
        public void SetUser(string user)
        {
            this.User = user;
        }

        public void SetPass(string pass)
        {
            this.Pass = pass;
        }

        public void SetHost(string host)
        {
            this.Host = host;
        }

        /// <summary>
        /// Requires a successful Connect, since every field is dereferenced without a null check.
        /// </summary>
        public void Close()
        {
            exp.Dispose();
            telnet.Close();
            telnet.Dispose();
            peer.Close();
            peer.Dispose();
            cli.Close();
        }

        public bool Connect()
        {
            try
            {
                cli = new System.Net.Sockets.TcpClient(Host, 23);
                peer = cli.GetStream();
                telnet = new TelnetStream(peer);
                telnet.SetRemoteMode(TelnetOption.Echo, false);
                exp = new Expector(telnet);
                exp.ExpectTimeout = new TimeSpan(0, 0, 0, 3);

                exp.Expect("login:");
                exp.SendLine(User);

                exp.Expect("Password:");
                exp.SendLine(Pass);

                // Waiting for the shell prompt confirms the login was accepted before success is
                // reported.
                exp.Expect("[admin @ home]$");

                return true;
            }
            catch (Exception e)
            {
                // Any failure while connecting or logging in is printed, the socket is closed and
                // false is returned.
                Console.WriteLine(e.Message);
                cli?.Close();
            }

            return false;
        }

        public ModemData Read()
        {
            StringBuilder b = new StringBuilder();

            // The inner shell's prompt contains '#', which the read loops below use as the
            // end-of-output marker.
            exp.SendLine("shell");
            exp.Expect("#");
            exp.SendLine("vdsl pstatex");

            bool endFound = false;
            byte[] bytes = new byte[1024];
            int n;
            string text;
            while (endFound == false)
            {
                // Reads straight from the telnet stream rather than through the expector; a
                // zero-byte read means the stream ended.
                n = telnet.Read(bytes, 0, bytes.Length);

                if (n == 0)
                {
                    endFound = true;
                }
                text = Encoding.ASCII.GetString(bytes, 0, n);
                b.Append(text);

                // Only the current chunk is checked for '#', and that chunk is kept in the
                // collected text.
                if (text.Contains("#"))
                {
                    endFound = true;
                }
            }
            endFound = false;

            exp.SendLine("vdsl getsnr");

            while (endFound == false)
            {
                n = telnet.Read(bytes, 0, bytes.Length);
                if (n == 0)
                {
                    endFound = true;
                }
                text = Encoding.ASCII.GetString(bytes, 0, n);
                b.Append(text);

                if (text.Contains("#"))
                {
                    endFound = true;
                }
            }

            exp.SendLine("vdsl getsnr");

            while (true) {
                n = telnet.Read(bytes, 0, bytes.Length);
                if (n == 0)
                {
                    Close();
                    return processData(b);
                }
                text = Encoding.ASCII.GetString(bytes, 0, n);
                b.Append(text);

                if (text.Contains("#"))
                {
                    break;
                }
            }

            // Read closes the connection itself, so another Read needs a new Connect first.
            Close();
            return processData(b);
        }

        /// <summary>
        /// Takes the text after the first colon and, when end is given, the part before the first
        /// match of end. For example, "Bearer1 Downstream payload rate: 50000 kbps" with "kbps"
        /// gives " 50000 ". Regex.Split treats end as a pattern, and a line without a colon throws
        /// an index error.
        /// </summary>
        private string GetDataString(string value, string end)
        {
            if (string.IsNullOrEmpty(end))
            {
                return Regex.Split(value, ":")[1];
            }
            else
            {
                return Regex.Split(Regex.Split(value, ":")[1], end)[0];
            }
        }
        private double GetDataFloat(string value, string end)
        {
            return Convert.ToDouble(GetDataString(value, end));
        }
        private int GetDataInt(string value, string end)
        {
            return Convert.ToInt32(GetDataString(value, end));
        }

        /// <summary>
        /// The value is trimmed first, so leading spaces and a trailing carriage return do not
        /// affect the check.
        /// </summary>
        private string GetProfile(string value)
        {
            if (value.Trim().StartsWith("0"))
            {
                return "17a";
            }
            return "8d";
        }

        private ModemData processData(StringBuilder sb)
        {
            ModemData data = new ModemData();
            data.modem = MODEM_NAME;

            string s = sb.ToString()   ;

            // Splitting on line feed alone can leave a carriage return on each line; the unit cut
            // or the trim in GetProfile removes it.
            string[] lines = s.Split('\n');

            // Lines are matched by prefix, and a later matching line overwrites an earlier value.
            foreach (string line in lines)
            {
                if (line.StartsWith("Bearer1 Downstream payload rate: "))  {
                    data.downstream = GetDataInt(line, "kbps");
                }
                else if(line.StartsWith("Bearer1 Upstream payload rate: "))  {
                    data.upstream = GetDataInt(line, "kbps");
                }
                else if(line.StartsWith("Downstream attainable payload rate: "))  {
                    data.modemmaxdownstream = GetDataInt(line, "kbps");
                }
                else if(line.StartsWith("VDSL Estimated Loop Length"))  {
                    // Converts feet to metres, e.g. 1000 ft gives 304.8.
                    data.distanceA = GetDataInt(line, "ft") * 0.3048;
                }
                else if(line.StartsWith("G.Hs Estimated Near End Loop Length"))  {
                    data.distanceB = GetDataInt(line, "ft") * 0.3048;
                }
                else if(line.StartsWith("G.Hs Estimated Far End Loop Length"))  {
                    data.distanceC = GetDataInt(line, "ft") * 0.3048;
                }
                else if(line.StartsWith("Downstream Training Margin"))  {
                    // Divides the reported figure by ten, e.g. "65 dB" gives 6.5.
                    data.training = GetDataFloat(line, "dB") / 10.0d;
                }
                else if(line.StartsWith("Bandplan Type"))  {
                    data.profile = GetProfile(GetDataString(line, ""));
                }
                else if (line.StartsWith("Attenuation"))
                {
                    data.att = GetDataFloat(line, "dB") / 10.0d;
                }
            }

            // Both maxima are derived from the attainable downstream rate with fixed divisors,
            // e.g. 100000 gives 82105 down and then 17202 up.
            data.calcmaxdownstream = (int)(data.modemmaxdownstream / 1.21794871794871796);
            data.calcmaxupstream = (int)(data.calcmaxdownstream / 4.772786742259049);
            return data;
        }
    }
}
