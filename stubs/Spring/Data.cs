// Stand-in for Spring.NET's ADO.NET provider abstraction, over the Firebird connection configured
// in App.config. A relative database path resolves against the current directory, with '\' read
// as the folder separator, since the native Firebird client does not see MONO_IOMAP.
using System;
using System.Configuration;
using System.Data;
using System.IO;
using FirebirdSql.Data.FirebirdClient;

namespace Spring.Data.Common
{
    public interface IDbMetadata
    {
        Type ConnectionType { get; }
        string ParameterNamePrefix { get; }
    }

    public interface IDbProvider
    {
        IDbMetadata DbMetadata { get; }
        string ConnectionString { get; }
        IDbConnection CreateConnection();
        IDbCommand CreateCommand();
        IDbDataAdapter CreateDataAdapter();
        /// <summary>Имя параметра, как оно пишется в тексте команды.</summary>
        string CreateParameterName(string name);
        /// <summary>Имя параметра в коллекции параметров команды.</summary>
        string CreateParameterNameForCollection(string name);
    }

    public class FirebirdDbProvider : IDbProvider, IDbMetadata
    {
        private string connectionString;

        /// <summary>Name of the connection string in App.config.</summary>
        public string ConnectionStringName
        {
            set { connectionString = ResolvePath(ConfigurationManager.ConnectionStrings[value].ConnectionString); }
        }

        public static string ResolvePath(string connectionString)
        {
            var builder = new FbConnectionStringBuilder(connectionString);
            builder.Database = Path.GetFullPath(builder.Database.Replace('\\', Path.DirectorySeparatorChar));
            return builder.ToString();
        }

        public IDbMetadata DbMetadata
        {
            get { return this; }
        }

        public Type ConnectionType
        {
            get { return typeof(FbConnection); }
        }

        public string ParameterNamePrefix
        {
            get { return "@"; }
        }

        public string ConnectionString
        {
            get { return connectionString; }
        }

        public IDbConnection CreateConnection()
        {
            return new FbConnection(connectionString);
        }

        public IDbCommand CreateCommand()
        {
            return new FbCommand();
        }

        public IDbDataAdapter CreateDataAdapter()
        {
            return new FbDataAdapter();
        }

        public string CreateParameterName(string name)
        {
            return ParameterNamePrefix + name;
        }

        public string CreateParameterNameForCollection(string name)
        {
            return ParameterNamePrefix + name;
        }
    }
}

namespace Spring.Remoting
{
    /// <summary>
    /// Exports the target object (a MarshalByRefObject, e.g. an auto-proxy) over .NET Remoting under
    /// ServiceName, on the channels that App.config registers, for as long as the program runs: its
    /// lease is always renewed.
    /// </summary>
    public class SaoExporter : Objects.Factory.IInitializingObject
    {
        public object TargetObject { get; set; }
        public string ServiceName { get; set; }

        public void AfterPropertiesSet()
        {
            var target = (MarshalByRefObject)TargetObject;
            System.Runtime.Remoting.RemotingServices.Marshal(target, ServiceName);
            var lease = target.GetLifetimeService() as System.Runtime.Remoting.Lifetime.ILease;
            if (lease != null)
                lease.Register(new Sponsor());
        }

        private class Sponsor : MarshalByRefObject, System.Runtime.Remoting.Lifetime.ISponsor
        {
            public TimeSpan Renewal(System.Runtime.Remoting.Lifetime.ILease lease)
            {
                return lease.InitialLeaseTime;
            }

            public override object InitializeLifetimeService()
            {
                return null;
            }
        }
    }
}
