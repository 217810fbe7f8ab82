// Stand-in for Microsoft SQL Server, which cannot be had on these machines.
// A small TDS server on 127.0.0.1 that accepts any login, speaks TDS 7.4 to System.Data.SqlClient
// without encryption, and hands each statement to SQLite (Mono.Data.Sqlite) after rewriting the
// T-SQL forms that MainMod uses. Each Initial Catalog is a database of its own, made from the ERP
// schema (VerbaERP.sql) on its first use.
// Usage: mono SqlServer.exe <port> [schema.sql]
namespace SqlServerStandIn
{
    using System;
    using System.IO;
    using System.Net;
    using System.Net.Sockets;
    using System.Threading;

    public static class Program
    {
        public static void Main(string[] args)
        {
            int port = int.Parse(args[0]);
            string schema = args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "VerbaERP.sql");
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Databases databases = new Databases(Path.Combine(Path.GetTempPath(), "verba-sqlserver-" + port), File.ReadAllText(schema));
            Console.WriteLine("SQL Server stand-in listening on 127.0.0.1,{0}", port);
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(new TdsSession(client, databases).Run) { IsBackground = true }.Start();
            }
        }
    }
}
