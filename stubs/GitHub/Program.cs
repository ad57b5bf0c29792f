// Console start of the cloud stand-in:
//   dotnet run --project stubs/GitHub -- FOLDER [--port N]
// It serves FOLDER (laid out as owner/repo/branch/path) and prints the API address to set as the
// program's cloud API address (AppSetting.CloudApiAddress); Enter stops it.
using System;
using GitHubStandIn;

if (args.Length < 1) { Console.Error.WriteLine("Usage: GitHubStandIn FOLDER [--port N]"); return 2; }
int port = args.Length >= 3 && args[1] == "--port" ? int.Parse(args[2]) : 0;
using var cloud = new CloudStandIn(args[0], port);
Console.WriteLine($"Serving {args[0]} at {cloud.Address}");
Console.ReadLine();
return 0;
