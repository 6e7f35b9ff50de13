// Starts the SQL Server stand-in: dotnet run --project stubs/SqlServer -- PORT SCHEMA
using System;
using System.IO;
using System.Threading;

var server = new SqlServer.TdsServer(File.ReadAllText(args[1]));
Console.WriteLine("SQL Server stand-in listening on 127.0.0.1," + server.Start(int.Parse(args[0])));
Thread.Sleep(Timeout.Infinite);
