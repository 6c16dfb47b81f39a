using System;
using System.IO;
using System.Reflection;
using Xunit;

namespace Modems.Tests
{
    public class WindowTests
    {
        /// <summary>
        /// VDSL2Tool.exe stands alone: its output folder holds no .dll, and the exe carries each
        /// reference as the resource that its Costura.AssemblyLoader looks up.
        /// </summary>
        [Fact]
        public void WindowCarriesItsReferencesInsteadOfCopyingThem()
        {
            string configuration = new DirectoryInfo(AppContext.BaseDirectory).Parent.Name;
            string output = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory,
                "../../../../../src/VDSL2Tool/bin", configuration, "net48"));

            Assert.Empty(Directory.GetFiles(output, "*.dll"));
            string[] resources = Assembly.LoadFile(Path.Combine(output, "VDSL2Tool.exe")).GetManifestResourceNames();
            foreach (string name in new[] { "modems", "telnetexpect", "newtonsoft.json", "mahapps.metro" })
            {
                Assert.Contains("costura." + name + ".dll", resources);
            }
        }
    }
}
