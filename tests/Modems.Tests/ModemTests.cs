using System;
using System.Diagnostics;
using System.IO;
using Modems;
using Xunit;

namespace Modems.Tests
{
    /// <summary>
    /// Reads through the modem stand-in on 127.0.0.1, as the example does. One class, so that
    /// port 23 and the stand-in's password serve one test at a time.
    /// </summary>
    public class ModemTests
    {
        /// <summary>
        /// The port must match the last argument given to Start; the Fritzbox takes this whole URL
        /// as its host.
        /// </summary>
        private const string Web = "http://127.0.0.1:18080";

        /// <summary>
        /// Start binds ports 23 and 18080 and returns at once. A static constructor runs it a
        /// single time, before the first test, so no later test tries to bind those ports again.
        /// </summary>
        static ModemTests()
        {
            string folder = Directory.CreateTempSubdirectory("modem").FullName;
            string pstatex = "VDSL status\r\n"
                + "Bearer1 Downstream payload rate: 16500 kbps\r\n"
                + "Bearer1 Upstream payload rate: 2000 kbps\r\n"
                + "Downstream attainable payload rate: 30000 kbps\r\n"
                + "VDSL Estimated Loop Length: 1000 ft\r\n"
                + "G.Hs Estimated Near End Loop Length: 1100 ft\r\n"
                + "G.Hs Estimated Far End Loop Length: 1200 ft\r\n"
                + "Downstream Training Margin: 65 dB\r\n"
                + "Bandplan Type: 1\r\n";
            File.WriteAllText(Path.Combine(folder, "pstatex"), pstatex);
            // The adsl file differs from pstatex only in Bandplan Type, which is 0 here instead of
            // 1.
            File.WriteAllText(Path.Combine(folder, "adsl"), pstatex.Replace("Bandplan Type: 1", "Bandplan Type: 0"));
            File.WriteAllText(Path.Combine(folder, "getsnr"), "SNR status\r\nAttenuation: 135 dB\r\n");
            // The Sagem test sets neither user nor password, so its logins succeed only because
            // these two values match the modem's defaults.
            ModemStandIn.Program.Start(new[] { folder, "OLOVDSL2", "admin", "18080" });
        }

        /// <summary>
        /// Connect must succeed even when the web login fails, because the wrong-password Fritzbox
        /// test also goes through here.
        /// </summary>
        private static ModemData Read(IModem modem)
        {
            Assert.True(modem.Connect());
            return modem.Read();
        }

        [Fact]
        public void SagemReadsEveryFigure()
        {
            Sagem modem = new Sagem();
            modem.SetHost("127.0.0.1");

            ModemData data = Read(modem);

            Assert.Equal(16500, data.downstream);
            Assert.Equal(2000, data.upstream);
            Assert.Equal(30000, data.modemmaxdownstream);
            Assert.Equal(24631, data.calcmaxdownstream);
            Assert.Equal(5160, data.calcmaxupstream);
            // The expected 335 matches the mean of the three loop lengths in the file, converted
            // to metres: (1000 + 1100 + 1200) / 3 = 1100 ft, and 1100 × 0.3048 = 335.28.
            Assert.Equal(335, data.distanceAVG);
            Assert.Equal(6.5, data.training);
            Assert.Equal(13.5, data.att);
            Assert.Equal("8d", data.profile);
        }

        [Fact]
        public void Bbox2LogsInWithItsOwnDefaultPassword()
        {
            // The Bbox2 gets no SetPass, so it logs in only if its own default is this password.
            // The finally block restores the password that the other tests expect.
            ModemStandIn.Program.Password = "BGCVDSL2";
            try
            {
                Bbox2 modem = new Bbox2();
                modem.SetHost("127.0.0.1");
                Assert.Equal(16500, Read(modem).downstream);
            }
            finally
            {
                ModemStandIn.Program.Password = "OLOVDSL2";
            }
        }

        [Fact]
        public void FritzboxReadsEveryFigureAfterItsWebLogin()
        {
            Fritzbox modem = new Fritzbox();
            modem.SetHost(Web);
            modem.SetPass("OLOVDSL2");

            ModemData data = Read(modem);

            Assert.Equal(16500, data.downstream);
            Assert.Equal(2000, data.upstream);
            Assert.Equal(23128, data.calcmaxdownstream);
            Assert.Equal(4845, data.calcmaxupstream);
            Assert.Equal(335, data.distanceAVG);
            Assert.Equal(6.5, data.training);
            Assert.Equal(0, data.att);
            Assert.Equal("17a", data.profile);
        }

        [Fact]
        public void FritzboxWithWrongPasswordReadsNoFigures()
        {
            Fritzbox modem = new Fritzbox();
            modem.SetHost(Web);
            modem.SetPass("wrong");

            ModemData data = Read(modem);

            Assert.Equal(0, data.downstream);
            Assert.Null(data.profile);
        }

        /// <summary>
        /// The example reads Sagem from a folder without TelnetExpect.dll: Modems' module
        /// initializer has attached Costura.AssemblyLoader, which loads it from Modems' resources.
        /// </summary>
        [Fact]
        public void ExampleReadsSagemWithTelnetExpectOnlyEmbeddedInModems()
        {
            string folder = Directory.CreateTempSubdirectory("example").FullName;
            // TelnetExpect.dll is not among the copied files, so the child process can load it
            // only from Modems' resources.
            foreach (string file in new[] { "ReadModem.dll", "ReadModem.runtimeconfig.json", "Modems.dll", "Newtonsoft.Json.dll" })
            {
                File.Copy(Path.Combine(AppContext.BaseDirectory, file), Path.Combine(folder, file));
            }
            ProcessStartInfo start = new ProcessStartInfo("dotnet", "ReadModem.dll Sagem 127.0.0.1")
            {
                WorkingDirectory = folder,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };

            using Process example = Process.Start(start);
            // Appending standard error puts any exception from the child process into the output
            // that the Contains assertion reports.
            string output = example.StandardOutput.ReadToEnd() + example.StandardError.ReadToEnd();
            example.WaitForExit();

            Assert.Contains("\"downstream\":16500", output);
            Assert.Equal(0, example.ExitCode);
        }

        [Theory]
        [InlineData("127.0.0.1", "wrong")]
        [InlineData("127.0.0.2", "OLOVDSL2")]
        public void SagemConnectFailsOnWrongPasswordOrNoListener(string host, string pass)
        {
            Sagem modem = new Sagem();
            modem.SetHost(host);
            modem.SetPass(pass);

            Assert.False(modem.Connect());
        }
    }
}
