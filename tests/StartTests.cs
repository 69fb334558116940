using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Threading;
using Contracts.Exceptions;
using Contracts.Services;
using Xunit;

namespace Server.Tests
{
    /// <summary>
    /// Starts Server.exe as the README does, on a new database in a copy of the build, and calls it
    /// over remoting as the client does.
    /// </summary>
    public class StartTests
    {
        [Fact]
        public void ServerStartsOnANewDatabaseAndAClientLogsInOverRemoting()
        {
            string root = Path.Combine(Path.GetTempPath(), "server-" + Guid.NewGuid().ToString("N"));
            string exeDir = Path.Combine(root, "a", "b");
            Directory.CreateDirectory(exeDir);
            foreach (string file in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory))
                File.Copy(file, Path.Combine(exeDir, Path.GetFileName(file)));
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            string config = Path.Combine(exeDir, "Server.exe.config");
            File.WriteAllText(config, File.ReadAllText(config).Replace("port=\"8085\"", "port=\"" + port + "\""));

            var start = new ProcessStartInfo("mono", "\"" + Path.Combine(exeDir, "Server.exe") + "\"") { UseShellExecute = false };
            Process process = Process.Start(start);
            try
            {
                string url = "tcp://localhost:" + port + "/";
                if (ChannelServices.GetChannel("tcp") == null)
                    ChannelServices.RegisterChannel(new TcpChannel(0), false);
                var ping = (IPingService)Activator.GetObject(typeof(IPingService), url + "PingService");
                WaitFor(ping.Ping);
                var logon = (ILogonService)Activator.GetObject(typeof(ILogonService), url + "LogonService");
                WaitFor(() => Assert.Null(logon.Login("admin", "wrong")));
                var context = (IContextService)Activator.GetObject(typeof(IContextService), url + "ContextService");
                var audit = (IAuditService)Activator.GetObject(typeof(IAuditService), url + "AuditService");
                var years = (IStudyYearService)Activator.GetObject(typeof(IStudyYearService), url + "StudyYearService");

                Assert.Throws<InsufficientPrivilegeException>(() => audit.GetLog());
                Assert.Equal("admin", logon.Login("admin", "admin").Name);
                Assert.Equal("admin", context.CurrentUser.Name);
                Assert.Equal(ApplicationServerType.Central, context.ServerType);
                Assert.NotEmpty(audit.GetLog());
                Assert.Empty(years.GetAll());
                logon.Logout();
                Assert.Null(context.CurrentUser);
                Assert.True(File.Exists(Path.Combine(root, "data", "converted.fbd")));
            }
            finally
            {
                Process.Start("kill", "-TERM " + process.Id).WaitForExit();
                Assert.True(process.WaitForExit(20000));
                Directory.Delete(root, true);
            }
        }

        private static void WaitFor(Action call)
        {
            for (int i = 0; ; i++)
            {
                try
                {
                    call();
                    return;
                }
                catch (Exception)
                {
                    if (i == 60)
                        throw;
                    Thread.Sleep(500);
                }
            }
        }
    }
}
