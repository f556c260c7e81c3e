// Stand-in for the Veltevio relay server (see README): the relay WebSocket /ws, the Team Vault
// store under /team-vault and the update feed under /updates, in one ASP.NET Core app.
namespace Veltevio.Relay;

public static class Program
{
    /// <summary>
    /// Builds the app from command-line arguments: --urls (default http://127.0.0.1:4896) and
    /// --update-feed FOLDER (optional, see <see cref="UpdateFeed"/>).
    /// </summary>
    public static WebApplication Create(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        if (string.IsNullOrWhiteSpace(builder.Configuration["urls"]))
        {
            builder.WebHost.UseUrls("http://127.0.0.1:4896");
        }

        builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
        builder.Services.AddSingleton<RelayHub>();
        builder.Services.AddSingleton<TeamVaultStore>();

        var app = builder.Build();
        app.UseWebSockets();
        app.Map("/ws", async (HttpContext context, RelayHub hub) =>
        {
            if (!context.WebSockets.IsWebSocketRequest)
            {
                context.Response.StatusCode = StatusCodes.Status400BadRequest;
                return;
            }

            using var socket = await context.WebSockets.AcceptWebSocketAsync();
            await hub.RunConnectionAsync(socket, context.RequestAborted);
        });

        TeamVaultStore.Map(app);
        UpdateFeed.Map(app, builder.Configuration["update-feed"]);
        return app;
    }

    public static Task Main(string[] args) => Create(args).RunAsync();
}
