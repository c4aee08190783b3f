/*
 * Runs the CAD host program as a separate mono process against a subassembly DLL, then checks the
 * proxy DLL that appears beside the subassembly and the output of each call. Each test instance
 * gets fresh temp folders: the constructor fills them, Dispose deletes them. RunHost checks the
 * exit code and returns the combined output. ChangeTemplate dates the template relative to the
 * existing proxy, so a test must run the host once before calling it.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Subassembly.Tests
{
    // The static constructor runs once a process, so each run of the CAD program's stand-in is a
    // process of its own, started from a folder of its own, with the subassembly in another.
    public class SubassemblyTests : IDisposable
    {
        /// <summary>
        /// Text that each subassembly method prints after its own name; the expected output is
        /// built from it.
        /// </summary>
        private const string Values = "Bordstein_rechteckig from 6f745c51c5724d14bf9d5e347c440dcd.xaml, version 10.5.604.0";
        /// <summary>
        /// Separate GUID-named folders keep the host and its template apart from the subassembly
        /// and its proxy.
        /// </summary>
        private readonly string _hostFolder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
        private readonly string _subassemblyFolder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;

        public SubassemblyTests()
        {
            string bin = AppDomain.CurrentDomain.BaseDirectory;
            File.Copy(Path.Combine(bin, "CadHost.exe"), Path.Combine(_hostFolder, "CadHost.exe"));
            File.Copy(Path.Combine(bin, "ProxyDllTemplate.tpl"), Template);
            File.Copy(Path.Combine(bin, "Bordstein_rechteckig.dll"), Path.Combine(_subassemblyFolder, "Bordstein_rechteckig.dll"));
        }

        public void Dispose()
        {
            Directory.Delete(_hostFolder, true);
            Directory.Delete(_subassemblyFolder, true);
        }

        private string Template => Path.Combine(_hostFolder, "ProxyDllTemplate.tpl");

        private string Proxy => Path.Combine(_subassemblyFolder, "6f745c51c5724d14bf9d5e347c440dcd_Proxy.dll");

        private string RunHost(int expectedExitCode = 0)
        {
            // The working directory is the host folder; the arguments are the DLL path and the
            // type name.
            ProcessStartInfo start = new ProcessStartInfo("mono", "CadHost.exe \"" + Path.Combine(_subassemblyFolder, "Bordstein_rechteckig.dll") + "\" Subassembly.Bordstein_rechteckig")
            {
                WorkingDirectory = _hostFolder,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            using (Process host = Process.Start(start))
            {
                // Reading stderr asynchronously while stdout is read avoids a deadlock if either
                // pipe buffer fills.
                var error = host.StandardError.ReadToEndAsync();
                string output = host.StandardOutput.ReadToEnd() + error.Result;
                host.WaitForExit();
                // The captured output becomes the failure message.
                Assert.True(expectedExitCode == host.ExitCode, output);
                return output;
            }
        }

        private void ChangeTemplate(string text, double minutesAfterProxy)
        {
            File.WriteAllText(Template, text);
            // Positive minutes make the template newer than the proxy and negative ones older; a
            // missing proxy would give a meaningless base time.
            File.SetLastWriteTime(Template, File.GetLastWriteTime(Proxy).AddMinutes(minutesAfterProxy));
        }

        [Fact]
        public void FirstUseBuildsProxyBesideSubassemblyAndHandsOnEachCall()
        {
            string output = RunHost();

            Assert.True(File.Exists(Proxy));
            // The proxy must not land in the host's working folder.
            Assert.False(File.Exists(Path.Combine(_hostFolder, Path.GetFileName(Proxy))));
            // The four calls print their results in the host's call order.
            Assert.Equal("GetLogicalNames: " + Values + "\nGetInputParameters: " + Values + "\nGetOutputParameters: " + Values + "\nDraw: " + Values + "\n", output);
        }

        [Fact]
        public void NewerTemplateRebuildsProxyAndOlderOrMissingTemplateKeepsIt()
        {
            string template = File.ReadAllText(Template);
            RunHost();

            ChangeTemplate(template.Replace("version", "newer version"), 1);
            Assert.Contains("Draw: Bordstein_rechteckig from 6f745c51c5724d14bf9d5e347c440dcd.xaml, newer version", RunHost());

            // An older template, at one minute before the proxy, leaves the rebuilt proxy in
            // place.
            ChangeTemplate(template, -1);
            Assert.Contains("newer version", RunHost());

            File.Delete(Template);
            Assert.Contains("newer version", RunHost());
        }

        [Fact]
        public void TemplateThatDoesNotCompileIsReportedAndLeavesNoProxy()
        {
            RunHost();

            ChangeTemplate("not C#", 1);

            Assert.Contains("Failed to compile assembly from source!", RunHost(1));
            // The failed build removes the proxy that the first run created.
            Assert.False(File.Exists(Proxy));
        }
    }
}
