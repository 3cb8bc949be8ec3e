// Stand-in for the hosts this machine lacks, on 127.0.0.1 only: the IPTV provider (an Xtream panel, a Stalker
// portal, their XMLTV guide, an M3U list and the stream files, from catalogue.json and media/) and the cloud
// project (sign-in, the sync row, the tvpal-admin function), whose state it keeps in memory.
//
//   dotnet run --project stubs/StandIn -- [--port 5599] [--admins a@example.com,b@example.com]

namespace StandIn;

public static class Host
{
    public static WebApplication Build(string[] args)
    {
        int port = 5599;
        var admins = new List<string>();
        for (int i = 0; i < args.Length - 1; i++)
        {
            if (args[i] == "--port") port = int.Parse(args[i + 1]);
            if (args[i] == "--admins") admins.AddRange(args[i + 1].Split(',', StringSplitOptions.RemoveEmptyEntries));
        }
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
        var app = builder.Build();
        Provider.Map(app);
        Cloud.Map(app, new CloudState(admins));
        return app;
    }

    public static void Main(string[] args)
    {
        var app = Build(args);
        app.Start();
        Console.WriteLine("Stand-in listening on " + app.Urls.First());
        app.WaitForShutdown();
    }
}
