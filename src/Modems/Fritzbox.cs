/*
 * Logs in to the modem's web interface with a challenge-response handshake and turns the page
 * returned after login into a ModemData record. Connect fetches the start page, pulls out the
 * challenge, and posts an MD5-based response to /cgi-bin/webcm along with page-selection fields.
 * Connect leaves that reply open in the shared response and reader fields. Read must follow a
 * successful Connect: it drains the reader, calls Close, and passes the text to processData.
 * processData matches labelled lines and derives the calculated maximum rates. The setters must
 * run before Connect for their values to take effect.
 */
using System;
using System.Text;

using System.Net.Sockets;
using System.IO;

using TelnetExpect;
using System.Net;

using System.Text.RegularExpressions;
using System.Security.Cryptography;

namespace Modems
{
    public class Fritzbox : IModem
    {
        public static string MODEM_NAME = "Fritzbox";

        protected string User = "";
        protected string Pass = "";
        /// <summary>
        /// Connect passes Host straight to WebRequest.Create and appends "/cgi-bin/webcm" for the
        /// login post, so Host must be an absolute URI that includes the scheme.
        /// </summary>
        protected string Host = "http://192.168.178.1";

        /// <summary>
        /// After Connect, response and reader hold the login POST reply, and Read consumes it.
        /// </summary>
        private WebResponse response;
        private StreamReader reader;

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
        /// Builds "challenge-md5hex". The hash covers "challenge-password" encoded as UTF-16LE, and
        /// the digest is written as lowercase hex without separators.
        /// </summary>
        private static String getResponse(string pass, string challenge)
        {
            // Example: challenge "abc" and password "pw" give "abc-pw" before encoding.
            string src = challenge + "-" + makeDots(pass);

            MD5 md5 = new MD5CryptoServiceProvider();
            // Encoding.Unicode yields two bytes per character, so "abc-pw" hashes as 12 bytes.
            byte[] data = System.Text.Encoding.Unicode.GetBytes(src);
            data = md5.ComputeHash(data);

            // BitConverter.ToString gives dash-separated pairs such as "AB-CD". Removing the
            // dashes leaves 32 hex characters for the 16-byte digest.
            return challenge + "-" + BitConverter.ToString(data).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// Characters above code point 255 are replaced by '.' before hashing, and all others are
        /// kept. An empty password yields an empty string.
        /// </summary>
        private static string makeDots(String pass)
        {
            string result = "";
            for (int i = 0; i < pass.Length; i++)
            {
                // Example: "pä€" becomes "pä.", because 'ä' is 228 and '€' is above 255.
                if (pass[i] > 255)
                {
                    result = result + ".";
                }
                else
                {
                    result = result + pass[i];
                }
            }
            return result;
        }

        /// <summary>
        /// Needs both fields set by a successful Connect, otherwise it throws
        /// NullReferenceException.
        /// </summary>
        public void Close()
        {
            response.Close();
            reader.Close();
        }

        public bool Connect()
        {
            try
            {
                HttpWebRequest httpWebRequest;

                httpWebRequest = (HttpWebRequest)WebRequest.Create(Host);
                httpWebRequest.Method = "GET";

                // This first response is only the login page. Its body is read in full below, and
                // it is closed before the field is reused.
                response = httpWebRequest.GetResponse();
                reader = new StreamReader(response.GetResponseStream(), System.Text.Encoding.UTF8);

                string body = reader.ReadToEnd();
                string challenge = "";

                // The challenge is the text between the first pair of double quotes on a line
                // starting with "var challenge". With no such line it stays empty, and a matching
                // line without a quote throws.
                foreach (String l in body.Split('\n'))
                {
                    if (l.StartsWith("var challenge"))
                    {
                        // Example: the line var challenge = "1234abcd"; yields 1234abcd at index
                        // 1. If several lines match, the last one wins.
                        challenge = l.Split('"')[1].Split('"')[0];
                    }
                }

                // The fields are joined without URL encoding. getResponse output contains only hex
                // digits and a hyphen.
                string post = "login:command/response=" + getResponse(Pass, challenge);
                post += "&getpage=../html/de/menus/menu2.html";
                post += "&var:menu=internet";
                post += "&var:pagenam=adsl";

                // The form's getpage path is relative to /cgi-bin/.
                response.Close();
                httpWebRequest = (HttpWebRequest)WebRequest.Create(Host + "/cgi-bin/webcm");
                httpWebRequest.Method = "POST";
                httpWebRequest.ContentType = "application/x-www-form-urlencoded";
                // Disposing the writer closes the request stream, so the body is complete before
                // GetResponse is called.
                using (StreamWriter writer = new StreamWriter(httpWebRequest.GetRequestStream()))
                {
                    writer.Write(post);
                }

                // Connect reports success once both HTTP exchanges complete. The body of this
                // reply is read later by Read.
                response = httpWebRequest.GetResponse();
                reader = new StreamReader(response.GetResponseStream(), System.Text.Encoding.UTF8);
                return true;
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                // The null-conditional calls release whichever objects exist when an exception is
                // thrown, including one thrown before anything was assigned.
                reader?.Close();
                response?.Close();
                return false;
            }
        }

        public ModemData Read()
        {
            StringBuilder b = new StringBuilder();
            // The reader is drained fully before Close, so the connection is not held open during
            // parsing.
            b.Append(reader.ReadToEnd());
            Close();

            return processData(b);
        }

        private string GetDataString(string value, string end)
        {
            if (string.IsNullOrEmpty(end))
            {
                // Example: "Bearer1 Downstream payload rate: 50000 kbps" splits on ':' to " 50000
                // kbps", then on "kbps" to " 50000 ". Convert.ToInt32 accepts the surrounding
                // spaces. The end argument is treated as a regex pattern.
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
        /// After trimming, a value starting with "0" maps to "17a". Anything else, including an
        /// empty value, maps to "8d".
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

            string s = sb.ToString();

            // Splitting on '\n' leaves any '\r' at the end of a line. The end marker cuts it off,
            // and for Bandplan the Trim in GetProfile removes it.
            string[] lines = s.Split('\n');

            // Same labels as the Sagem parser, without the attenuation line, so att is always 0
            // here.
            foreach (string line in lines)
            {
                if (line.StartsWith("Bearer1 Downstream payload rate: "))
                {
                    data.downstream = GetDataInt(line, "kbps");
                }
                else if (line.StartsWith("Bearer1 Upstream payload rate: "))
                {
                    data.upstream = GetDataInt(line, "kbps");
                }
                else if (line.StartsWith("Downstream attainable payload rate: "))
                {
                    data.modemmaxdownstream = GetDataInt(line, "kbps");
                }
                else if (line.StartsWith("VDSL Estimated Loop Length"))
                {
                    // Feet to metres: 1000 ft becomes 304.8 m.
                    data.distanceA = GetDataInt(line, "ft") * 0.3048;
                }
                else if (line.StartsWith("G.Hs Estimated Near End Loop Length"))
                {
                    data.distanceB = GetDataInt(line, "ft") * 0.3048;
                }
                else if (line.StartsWith("G.Hs Estimated Far End Loop Length"))
                {
                    data.distanceC = GetDataInt(line, "ft") * 0.3048;
                }
                else if (line.StartsWith("Downstream Training Margin"))
                {
                    // The raw figure is in tenths of a dB, so 65 becomes 6.5 dB.
                    data.training = GetDataFloat(line, "dB") / 10.0d;
                }
                else if (line.StartsWith("Bandplan Type"))
                {
                    data.profile = GetProfile(GetDataString(line, ""));
                }
            }

            // Example: 10000 kbps attainable / 1.2971 = 7709 kbps, then / 4.7728 = 1615 kbps
            // upstream.
            data.calcmaxdownstream = (int)(data.modemmaxdownstream / 1.29710144927536209);
            // The casts truncate toward zero. Without an attainable-rate line, both calculated
            // values stay 0.
            data.calcmaxupstream = (int)(data.calcmaxdownstream / 4.772786742259049);
            return data;
        }
    }
}
