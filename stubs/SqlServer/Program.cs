// Stand-in for SQL Server, so that ScriptApplier can run and be tested where no SQL Server runs:
// a console program that speaks enough TDS for System.Data.SqlClient on 127.0.0.1 and keeps each
// database in an SQLite file of its data folder. It is not SQL Server: it runs the T-SQL subset
// that the embedded scripts use and hands the rest to SQLite.
// Start: dotnet run --project stubs/SqlServer -- <port> <data folder> <user> <password>
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace SqlServer
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var listener = Start(int.Parse(args[0]), args[1], args[2], args[3]);
            Console.WriteLine("SQL Server stand-in listening on 127.0.0.1,{0}", ((IPEndPoint)listener.LocalEndpoint).Port);
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>
        /// Listens on 127.0.0.1 at port (0 takes a free one) and serves each client on its own
        /// thread until the listener is stopped.
        /// </summary>
        public static TcpListener Start(int port, string dataFolder, string user, string password)
        {
            var databases = new Databases(dataFolder);
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        var client = listener.AcceptTcpClient();
                        new Thread(() => new Session(databases, user, password, client).Run()) { IsBackground = true }.Start();
                    }
                }
                catch (Exception ex) when (ex is SocketException || ex is InvalidOperationException)
                {
                    // The listener was stopped.
                }
            }) { IsBackground = true }.Start();
            return listener;
        }
    }
}
