// A stand-in for CalvaVo's licence server, for runs on this machine only: it listens on 127.0.0.1
// and answers the routes LicenseService calls, and it refuses every one of them. Activation and the
// free week are refused with a message, there are no prices and no regional discount, and a
// reminder, a seat release or a portal link are refused too. It never issues a key or a signature,
// so nothing it says can pass the licence checks.
//
//   dotnet run --project stubs/licence-server [-- http://127.0.0.1:5180]
//   new LicenseService("http://127.0.0.1:5180/v1")

using CalvaVo.Stubs;

var app = LicenceServerStub.Build(args.FirstOrDefault() ?? LicenceServerStub.DefaultUrl);
app.Lifetime.ApplicationStarted.Register(() =>
    Console.WriteLine($"Stand-in licence server (refuses everything): {app.Urls.First()}/v1 — Ctrl+C to stop"));
app.Run();

namespace CalvaVo.Stubs
{
    public static class LicenceServerStub
    {
        public const string DefaultUrl = "http://127.0.0.1:5180";

        /// <summary>The refusing server on <paramref name="url"/> (port 0 picks a free one), not yet started.</summary>
        public static WebApplication Build(string url)
        {
            var builder = WebApplication.CreateBuilder();
            builder.Logging.SetMinimumLevel(LogLevel.Warning);
            builder.WebHost.UseUrls(url);
            var app = builder.Build();

            // The shapes LicenseService reads: status and message for activate, remind and release;
            // key and message for trial; regional and percent for region; url and message for portal.
            static IResult Refuse(string message, int status = StatusCodes.Status403Forbidden) =>
                Results.Json(new { status = "refused", message }, statusCode: status);

            var v1 = app.MapGroup("/v1");
            v1.MapPost("/activate", () => Refuse("This is a stand-in licence server: it activates no key."));
            v1.MapPost("/trial", () => Refuse("The free week could not be started: this is a stand-in licence server."));
            v1.MapGet("/region", () => Results.Json(new { regional = false, percent = 0 }));
            v1.MapGet("/plans", () => Refuse("This stand-in has no prices.", StatusCodes.Status404NotFound));
            v1.MapPost("/remind", () => Refuse("This stand-in sends no reminders."));
            v1.MapPost("/release", () => Refuse("This stand-in releases no seat."));
            v1.MapPost("/portal", () => Refuse("This stand-in has no subscriptions.", StatusCodes.Status404NotFound));
            return app;
        }
    }
}
