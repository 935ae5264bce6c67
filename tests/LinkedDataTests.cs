using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;
using static cmarcedit.tests.TaskTests;

namespace cmarcedit.tests
{
    // Runs linkeddata against the stand-in in stubs/linkeddata, started on a free port of this machine.
    public class LinkedDataTests : IDisposable
    {
        readonly Process server;

        public LinkedDataTests()
        {
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            string stub = Path.Combine(AppContext.BaseDirectory, "linkeddata") + Path.DirectorySeparatorChar;
            File.WriteAllText(helpers.ConfigDataPath() + "linked_data_profile.xml", File.ReadAllText(stub + "linked_data_profile.xml").Replace("8099", port.ToString()));
            ProcessStartInfo start = new ProcessStartInfo("python3", stub + "server.py " + port);
            start.RedirectStandardError = true;
            server = Process.Start(start);
            server.BeginErrorReadLine();
            for (int i = 0; i < 100; i++)
            {
                try { new TcpClient("localhost", port).Close(); break; }
                catch (SocketException) { Thread.Sleep(100); }
            }
        }

        public void Dispose()
        {
            server.Kill();
            File.Delete(helpers.ConfigDataPath() + "linked_data_profile.xml");
        }

        [Fact]
        public void LinkedDataAddsTheUrisThatTheServicesAnswer()
        {
            string mrk = "=LDR  00000nam  2200000 a 4500\n=001  ocm12345\n=100  1\\$aTwain, Mark,$d1835-1910.\n=336  \\\\$atext\n=337  \\\\$aunmediated\n=338  \\\\$avolume\n=650  \\0$aCats$xHistory.\n\n";
            string result = Run(mrk, "linkeddata\t1\t1\t1\t1\t001\t1");
            Assert.Equal("=LDR  00000nam  2200000 a 4500\n=001  ocm12345\n=100  1\\$aTwain, Mark,$d1835-1910.$0http://id.loc.gov/authorities/names/n79021164$0http://viaf.org/viaf/50566653\n"
                + "=336  \\\\$atext$0http://id.loc.gov/vocabulary/contentTypes/txt\n=337  \\\\$aunmediated$0http://id.loc.gov/vocabulary/mediaTypes/n\n=338  \\\\$avolume$0http://id.loc.gov/vocabulary/carriers/nc\n"
                + "=650  \\0$aCats$xHistory.$0http://id.loc.gov/authorities/subjects/sh85021262\n=758  \\\\$1http://worldcat.org/entity/work/id/1000001\n\n", result);
        }

        [Fact]
        public void LinkedDataLeavesAFieldThatTheServiceDoesNotKnow()
        {
            string mrk = "=LDR  00000nam  2200000 a 4500\n=035  \\\\$a(OCoLC)999\n=700  1\\$aNobody, Known.\n=651  \\0$aNowhere.\n\n";
            Assert.Equal(mrk, Run(mrk, "linkeddata\t1\t1\t1\t1\t035\t1"));
        }
    }
}
