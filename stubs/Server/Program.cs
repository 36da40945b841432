// The server's start: dotnet run --project stubs/Server -- PORT (5080 when none is given).
using System;
using System.Threading;
using TelroRel.Server;

var portal = new Portal(args.Length > 0 ? Convert.ToInt32(args[0]) : 5080);
portal.Start();
Console.WriteLine("Vereinsportal auf " + portal.Url);
Thread.Sleep(Timeout.Infinite);
