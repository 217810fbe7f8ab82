using System;
using System.Data.SqlClient;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using VerbaPadServiceConfig;

namespace VerbaPadServiceConfig.Tests
{
    // The ERP database for a test: a new database on the SQL Server that the setting VERBAPAD_SQLSERVER
    // names (127.0.0.1,14330 by default); the SQL Server stand-in is started there when nothing listens yet.
    internal static class Database
    {
        public static readonly string Server = Environment.GetEnvironmentVariable("VERBAPAD_SQLSERVER") ?? "127.0.0.1,14330";

        private static readonly string Port = Server.Contains(",") ? Server.Split(',')[1] : "1433";

        static Database()
        {
            string host = Server.Split(',')[0];
            if (!Listening(host, Port))
            {
                new Thread(() => SqlServerStandIn.Program.Main(new[] { Port })) { IsBackground = true }.Start();
                for (int i = 0; i < 100 && !Listening(host, Port); i++)
                {
                    Thread.Sleep(100);
                }
            }
        }

        private static bool Listening(string host, string port)
        {
            try
            {
                new TcpClient(host, int.Parse(port)).Close();
                return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }

        // The connections that this process holds open to the server, those waiting in the pool included.
        public static int Connections()
        {
            return IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpConnections().Count(c => c.State == TcpState.Established && c.RemoteEndPoint.Port.ToString() == Port);
        }

        public static string NewName()
        {
            return "Verba" + Guid.NewGuid().ToString("N");
        }

        public static SqlConnection Open(string name)
        {
            SqlConnection conn = new SqlConnection(MainMod.ConnStrManual(Server, name, "verba", "verba"));
            conn.Open();
            return conn;
        }

        public static SqlConnection Open()
        {
            return Open(NewName());
        }

        // Runs statements on the connection, with @p0, @p1, ... standing for the values.
        public static void Execute(SqlConnection conn, string sql, params object[] values)
        {
            using (SqlCommand command = new SqlCommand(sql, conn))
            {
                for (int i = 0; i < values.Length; i++)
                {
                    command.Parameters.AddWithValue("@p" + i, values[i]);
                }
                command.ExecuteNonQuery();
            }
        }
    }
}
