using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Remoting;
using System.ServiceProcess;
using DB.Database.Firebird;
using Mono.Unix;
using Mono.Unix.Native;

namespace Server.IxmenexServer
{
    /// <summary>
    /// Запуск сервера. Без аргументов - работа до остановки процесса (Ctrl+C, SIGTERM);
    /// "extract КОД... [cycle]" - выгрузка МУО; "extractall [КОД...]" - выгрузка школ МУО.
    /// Как служба сервер запускает mono-service через IxmenexWindowsService.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            RemotingConfiguration.Configure(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile, false);
            var server = new IxmenexServer();
            // mono-service запускает сервер в своём домене приложения: службу ведёт ServiceBase.Run.
            if (!AppDomain.CurrentDomain.IsDefaultAppDomain())
            {
                ServiceBase.Run(new IxmenexWindowsService(server));
                return 0;
            }
            string command = args.Length > 0 ? args[0].ToLowerInvariant() : "";
            var codes = args.Skip(1).ToList();
            switch (command)
            {
                case "":
                    var signals = new[] { new UnixSignal(Signum.SIGINT), new UnixSignal(Signum.SIGTERM) };
                    server.Start();
                    UnixSignal.WaitAny(signals);
                    server.Stop();
                    // The embedded Firebird engine shuts itself down on these signals as well; the
                    // process ends at once instead of waiting on it (committed work is on disk).
                    Stdlib._Exit(0);
                    return 0;
                case "extract":
                    bool cycle = codes.Count > 0 && codes[codes.Count - 1].ToLowerInvariant() == "cycle";
                    server.Extract(cycle ? codes.Take(codes.Count - 1).ToList() : codes, cycle);
                    return 0;
                case "extractall":
                    server.ExtractAllFromMuo(codes);
                    return 0;
                default:
                    Console.WriteLine("Usage: Server.exe [extract CODE... [cycle] | extractall [CODE...]]");
                    return 1;
            }
        }
    }

    /// <summary>
    /// Служба, запускающая и останавливающая сервер.
    /// </summary>
    public class IxmenexWindowsService : ServiceBase
    {
        private readonly IxmenexServer server;

        public IxmenexWindowsService()
            : this(new IxmenexServer())
        {
        }

        public IxmenexWindowsService(IxmenexServer server)
        {
            this.server = server;
            ServiceName = "IxmenexServer";
        }

        protected override void OnStart(string[] args)
        {
            server.Start();
        }

        protected override void OnStop()
        {
            server.Stop();
            FirebirdDatabase.CloseAllConnections();
        }
    }
}
