// SQL Server stand-in for IMS_Srv: SQL Server cannot be had on these machines, so this small server
// takes its place on loopback. It speaks TDS to System.Data.SqlClient and hands the statements on
// to SQLite, one file per database in the data folder.
//   SqlServer.exe <port> <data folder>                          serves until stopped
//   SqlServer.exe run <data folder> <database> <script.sql>     runs a T-SQL script in a database
using System;
using System.IO;
using System.Threading;

namespace SqlServerStandIn
{
    static class Program
    {
        static void Main(string[] args)
        {
            if (args[0] == "run")
            {
                new TdsServer(0, args[1]).RunScript(args[2], File.ReadAllText(args[3]));
                return;
            }
            new TdsServer(int.Parse(args[0]), args[1]).Start();
            Console.WriteLine("SQL Server stand-in on 127.0.0.1,{0}, data in {1}", args[0], args[1]);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
