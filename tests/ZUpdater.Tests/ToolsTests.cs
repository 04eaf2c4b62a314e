/*
 * Tests the static Tools helpers against real side effects: version conversion, ZIP extraction,
 * HTTP downloads from a local HttpListener, and starting external programs written as shell
 * scripts. Each test works in its own temp folder from NeuerOrdner. The process tests call /bin/sh
 * and chmod, so they need a Unix-like host.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using ICSharpCode.SharpZipLib.Zip;
using Xunit;

namespace ZUpdater.Tests
{
    public class ToolsTests
    {
        private static string NeuerOrdner()
        {
            string dir = Path.Combine(Path.GetTempPath(), "ZUpdaterTest_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        [Fact]
        public void Versionen()
        {
            // The expected value fits 6·1000000 + 5·10000 + 3·100 + 1, so each part after the
            // first takes two decimal digits.
            Assert.Equal(6050301, Tools.CreateVersionInt("6.5.3.1"));
            Assert.Equal("6.5.3.1", Tools.CreateVersionString(6050301));
            // Passes only if the test assembly's own file version is 6.5.3.1.
            Assert.Equal(6050301, Tools.ReadFileVersion(typeof(ToolsTests).Assembly.Location));
        }

        [Fact]
        public void UnpackZip_EntpacktUndListetLetzteDateiZuerst()
        {
            string dir = NeuerOrdner();
            string archiv = Path.Combine(dir, "paket.zip");
            // Disposing the ZipOutputStream completes the archive before UnpackZip reads it.
            using (ZipOutputStream zip = new ZipOutputStream(File.Create(archiv)))
            {
                foreach (string name in new[] { "a.txt", "b.txt" })
                {
                    zip.PutNextEntry(new ZipEntry(name));
                    byte[] inhalt = Encoding.ASCII.GetBytes("Inhalt " + name);
                    zip.Write(inhalt, 0, inhalt.Length);
                }
            }
            // The target folder is not created here, so UnpackZip has to create it.
            string ziel = Path.Combine(dir, "ziel");

            List<string> dateien = Tools.UnpackZip(archiv, ziel);

            // Entries are expected in reverse archive order, joined with a literal backslash
            // rather than Path.Combine.
            Assert.Equal(new[] { ziel + "\\b.txt", ziel + "\\a.txt" }, dateien);
            Assert.Equal("Inhalt a.txt", File.ReadAllText(Path.Combine(ziel, "a.txt")));
            Assert.Equal("Inhalt b.txt", File.ReadAllText(Path.Combine(ziel, "b.txt")));
        }

        [Fact]
        public void Download_LiefertDateiUndMeldetStart_FehlendeDateiWirft()
        {
            byte[] paket = Encoding.ASCII.GetBytes("Paketinhalt");
            // Port 0 lets the OS pick a free loopback port; the probe stops at once so
            // HttpListener can bind it.
            var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            string url = "http://127.0.0.1:" + port + "/";
            HttpListener server = new HttpListener();
            server.Prefixes.Add(url);
            server.Start();
            Thread bediener = new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        // GetContext blocks until a request arrives; once server.Close runs it
                        // throws, and the empty catch ends the loop.
                        HttpListenerContext ctx = server.GetContext();
                        if (ctx.Request.Url.AbsolutePath == "/paket.zip")
                        {
                            ctx.Response.ContentLength64 = paket.Length;
                            ctx.Response.OutputStream.Write(paket, 0, paket.Length);
                        }
                        else
                        {
                            // Any other path gets 404, which the test expects to surface as
                            // WebException.
                            ctx.Response.StatusCode = 404;
                        }
                        ctx.Response.Close();
                    }
                }
                catch (Exception) { }
            });
            // As a background thread the endless loop cannot keep the test process alive.
            bediener.IsBackground = true;
            bediener.Start();

            int gestartet = 0;
            // OnDownloadStarted is static, so the finally block must unsubscribe to keep this
            // counter out of other tests.
            Tools.DownloadEventHandler handler = (s, e) => gestartet++;
            Tools.OnDownloadStarted += handler;
            try
            {
                string dir = NeuerOrdner();
                Tools.DownloadFile(url + "paket.zip", Path.Combine(dir, "0.zip"));
                Assert.Equal(paket, File.ReadAllBytes(Path.Combine(dir, "0.zip")));
                Assert.Equal(1, gestartet);

                Tools.DownloadFileStartup(url + "paket.zip", Path.Combine(dir, "Quellen.xml"));
                Assert.Equal(paket, File.ReadAllBytes(Path.Combine(dir, "Quellen.xml")));

                Assert.Throws<WebException>(() => Tools.DownloadFile(url + "fehlt.zip", Path.Combine(dir, "1.zip")));
                Assert.Throws<WebException>(() => Tools.DownloadFileStartup(url + "fehlt.zip", Path.Combine(dir, "2.zip")));
            }
            finally
            {
                Tools.OnDownloadStarted -= handler;
                server.Close();
            }
        }

        // Ein Shell-Skript als Stand-in für das aufgerufene Programm; es schreibt seine Argumente
        // zeilenweise in args.txt und endet mit dem gegebenen Code.
        private static string SchreibeProgramm(string dir, string name, int exitCode)
        {
            string pfad = Path.Combine(dir, name);
            File.WriteAllText(pfad, "#!/bin/sh\nprintf '%s\\n' \"$@\" > \"$(dirname \"$0\")/args.txt\"\nexit " + exitCode + "\n");
            // Waiting for chmod ensures the script is executable before it is started.
            Process.Start("chmod", "+x \"" + pfad + "\"").WaitForExit();
            return pfad;
        }

        [Fact]
        public void ExecuteZADAndWait_UebergibtDateiUndStumm_ErgebnisNachExitCode()
        {
            string zusiDir = NeuerOrdner();
            // The space in the name checks that the path reaches the program as a single argument.
            string zad = Path.Combine(zusiDir, "mein paket.zad");

            SchreibeProgramm(zusiDir, "ZusiVerwaltung.exe", 0);
            Assert.True(Tools.ExecuteZADAndWait(zad, zusiDir, true));
            // Passing true adds /s after the package path, and exit code 0 yields true.
            Assert.Equal(new[] { zad, "/s" }, File.ReadAllLines(Path.Combine(zusiDir, "args.txt")));

            // Rewriting the script with exit 3 checks that a nonzero code gives false and that
            // without the flag only the path is passed.
            SchreibeProgramm(zusiDir, "ZusiVerwaltung.exe", 3);
            Assert.False(Tools.ExecuteZADAndWait(zad, zusiDir, false));
            Assert.Equal(new[] { zad }, File.ReadAllLines(Path.Combine(zusiDir, "args.txt")));
        }

        [Fact]
        public void ExecuteFileAndWait_ErgebnisNachExitCode()
        {
            string dir = NeuerOrdner();
            // The scripts are run directly; exit 0 maps to true and exit 1 to false.
            Assert.True(Tools.ExecuteFileAndWait(SchreibeProgramm(dir, "gut.upd", 0)));
            Assert.False(Tools.ExecuteFileAndWait(SchreibeProgramm(dir, "schlecht.upd", 1)));
        }
    }
}
