// Stand-in for the ESI server's service start: settings from the environment (ESI_DATA_DIR, ESI_CA_DIR, ESI_PORT,
// ESI_CRL_PORT, ESI_POLICIES); "--export-ca" only makes the CA and prints the path of its certificate.
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace EsiServer
{
    static class Program
    {
        static string setting(string name, string fallback) => Environment.GetEnvironmentVariable(name) is string s && s.Length > 0 ? s : fallback;

        static async Task Main(string[] args)
        {
            var data = Path.GetFullPath(setting("ESI_DATA_DIR", "esi-data"));
            var caFolder = Path.GetFullPath(setting("ESI_CA_DIR", data));
            if (args.Contains("--export-ca"))
            {
                Certificates.LoadOrCreateCa(caFolder);
                Console.WriteLine(Path.Combine(caFolder, Certificates.CaFileName));
                return;
            }
            var port = int.Parse(setting("ESI_PORT", "8443"));
            var crlPort = int.Parse(setting("ESI_CRL_PORT", (port + 1).ToString()));
            var policies = setting("ESI_POLICIES", Path.Combine(AppContext.BaseDirectory, "policies.xml"));
            await using (var host = await EsiHost.StartAsync(data, caFolder, port, crlPort, policies, Console.Out))
            {
                Console.WriteLine($"ESI server at {host.Url} (revocation list on http://localhost:{crlPort}, data in {data})");
                await host.WaitForShutdownAsync();
            }
        }
    }
}
