// Stand-in for SQL Server, which can't be had here: starts the TDS server of TdsServer.cs.
// Usage: SqlServer --port N --data DIR [--run DATABASE FILE...]...
namespace SqlServer;

public static class Program
{
    public static int Main(string[] args)
    {
        int port = 1433;
        string data = ".";
        var runs = new List<(string Database, List<string> Files)>();
        for (int i = 0; i < args.Length; i++)
        {
            if (args[i] == "--port")
                port = int.Parse(args[++i]);
            else if (args[i] == "--data")
                data = args[++i];
            else if (args[i] == "--run")
            {
                runs.Add((args[++i], new List<string>()));
                while (i + 1 < args.Length && !args[i + 1].StartsWith("--"))
                    runs[^1].Files.Add(args[++i]);
            }
            else
            {
                Console.Error.WriteLine("usage: SqlServer --port N --data DIR [--run DATABASE FILE...]...");
                return 2;
            }
        }

        Directory.CreateDirectory(data);
        foreach (var (database, files) in runs)
            foreach (string file in files)
                TdsServer.RunScript(data, database, File.ReadAllText(file));

        using var server = new TdsServer(data, port);
        server.Start();
        Console.WriteLine("listening on 127.0.0.1:{0}, databases in {1}", server.Port, Path.GetFullPath(data));
        Thread.Sleep(Timeout.Infinite);
        return 0;
    }
}
