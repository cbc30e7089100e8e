// Stand-in for the ESI server's host: Kestrel on localhost, HTTPS for the SOAP calls (with a certificate from the
// server's own CA) and plain http for the CA's revocation list that the client's certificate checks fetch.
using System;
using System.IO;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace EsiServer
{
    public sealed class EsiHost : IAsyncDisposable
    {
        readonly WebApplication _app;

        EsiHost(WebApplication app, int port)
        {
            _app = app;
            Url = "https://localhost:" + port + "/cp/";
        }

        /// <summary>The whole address that the app takes as its ESI server.</summary>
        public string Url { get; }

        public static async Task<EsiHost> StartAsync(string dataFolder, string caFolder, int port, int crlPort, string policiesFile, TextWriter log)
        {
            log = TextWriter.Synchronized(log);
            var ca = Certificates.LoadOrCreateCa(caFolder);
            var certificate = Certificates.CreateServerCertificate(ca, crlPort);
            var crl = Certificates.BuildCrl(ca);
            var endpoint = new SoapEndpoint(new EsiService(dataFolder, policiesFile, log), log);

            var builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions { ContentRootPath = AppContext.BaseDirectory });
            builder.Logging.ClearProviders();
            builder.WebHost.ConfigureKestrel(k =>
            {
                k.ListenLocalhost(port, l => l.UseHttps(certificate));
                k.ListenLocalhost(crlPort);
            });
            var app = builder.Build();
            app.Run(context => endpoint.Handle(context, crl, Certificates.CrlPath(ca)));
            await app.StartAsync();
            return new EsiHost(app, port);
        }

        public Task WaitForShutdownAsync() => _app.WaitForShutdownAsync();

        public async ValueTask DisposeAsync()
        {
            await _app.StopAsync();
            await _app.DisposeAsync();
        }
    }
}
