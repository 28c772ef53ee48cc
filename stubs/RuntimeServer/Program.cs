// Starts the runtime server stand-in over a folder of runtime components until the process ends:
//   dotnet run --project stubs/RuntimeServer -- <folder> [port]
if (args.Length is < 1 or > 2 || !Directory.Exists(args[0]))
{
    Console.Error.WriteLine("usage: RuntimeServer <folder with one subfolder per runtime component> [port]");
    return 2;
}
using var server = new Rendarex.Stubs.RuntimeServer(args[0], args.Length == 2 ? int.Parse(args[1]) : 0);
Console.WriteLine($"Serving the runtimes in {Path.GetFullPath(args[0])}; catalogue at {server.CatalogueUrl}");
await Task.Delay(Timeout.Infinite);
return 0;
