// CloudStub: a small working stand-in, for local runs and tests only, for the cloud services that
// MelvaTo's services library calls: Firebase Auth (identitytoolkit, securetoken), Firestore (REST
// and the Listen stream), the project's backend functions (functions.example, accounts.example),
// the OAuth providers and the Google / Microsoft calendar APIs. It is not any of those services.
// State lives in memory and is gone when it stops. With "emulatorHost" in firebase-config.json the
// services library sends https://<host>/<path> here as http://<emulatorHost>/<host>/<path>; the
// Listen stream (gRPC, HTTP/2 cleartext) comes on its own port, "listenEmulatorHost".
//
// Start: dotnet run --project stubs/CloudStub [-- <host:port> <listen host:port>]
using System.Net;
using CloudStub;
using Microsoft.AspNetCore.Server.Kestrel.Core;

var app = CloudStubHost.Create(
    args.Length > 0 ? args[0] : "127.0.0.1:18765",
    args.Length > 1 ? args[1] : "127.0.0.1:18766",
    new CloudState());
app.Run();

namespace CloudStub
{
    public static class CloudStubHost
    {
        /// <summary>
        /// Builds the stand-in on two loopback endpoints: REST over HTTP/1.1 and the Listen stream
        /// over HTTP/2 cleartext. Tests start it in-process with their own state.
        /// </summary>
        public static WebApplication Create(string httpHost, string listenHost, CloudState state)
        {
            var builder = WebApplication.CreateBuilder();
            builder.Logging.SetMinimumLevel(LogLevel.Warning);
            builder.WebHost.ConfigureKestrel(kestrel =>
            {
                kestrel.Listen(IPEndPoint.Parse(httpHost), o => o.Protocols = HttpProtocols.Http1);
                kestrel.Listen(IPEndPoint.Parse(listenHost), o => o.Protocols = HttpProtocols.Http2);
            });
            builder.Services.AddSingleton(state);
            builder.Services.AddGrpc();

            var app = builder.Build();
            AuthEndpoints.Map(app, state);
            FirestoreEndpoints.Map(app, state);
            CalendarEndpoints.Map(app, state);
            StatusSyncEndpoints.Map(app, state);
            app.MapGrpcService<ListenService>();
            return app;
        }
    }
}
