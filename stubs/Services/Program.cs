// The local replacement servers (the cloud services the app calls can't be had here): one
// ASP.NET Core program serving, over HTTPS on this machine, each outside service's endpoints from
// a data folder given on the command line.
//   dotnet run --project stubs/Services -- <data folder> [--urls https://localhost:5443]
// The certificate is the one stubs/Services/setup-cert.sh makes and adds to the machine's
// trusted certificates.
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Services
{
    public static class Program
    {
        public const string DefaultUrls = "https://localhost:5443";

        public static int Main(string[] rgArgs)
        {
            string sDataDir = rgArgs.FirstOrDefault(a => !a.StartsWith("--"));
            int nUrls = Array.IndexOf(rgArgs, "--urls");
            string sUrls = nUrls >= 0 && nUrls + 1 < rgArgs.Length ? rgArgs[nUrls + 1] : DefaultUrls;
            if (sDataDir == null || sDataDir == sUrls || !Directory.Exists(sDataDir))
            {
                Console.Error.WriteLine("usage: Services <data folder> [--urls " + DefaultUrls + "]");
                return 2;
            }
            WebApplication oApp = Build(sDataDir, sUrls);
            oApp.Start();
            Console.WriteLine("Serving " + Path.GetFullPath(sDataDir) + " on " + string.Join(", ", Addresses(oApp)));
            oApp.WaitForShutdown();
            return 0;
        }

        /// <summary>The servers over sDataDir, listening on sUrls (";"-separated) once started.</summary>
        public static WebApplication Build(string sDataDir, string sUrls)
        {
            WebApplicationBuilder oBuilder = WebApplication.CreateBuilder(new WebApplicationOptions { ContentRootPath = AppContext.BaseDirectory });
            oBuilder.Logging.SetMinimumLevel(LogLevel.Warning);
            oBuilder.WebHost.UseUrls(sUrls);
            if (sUrls.Contains("https:"))
            {
                X509Certificate2 oCertificate = LoadCertificate();
                oBuilder.WebHost.ConfigureKestrel(oKestrel => oKestrel.ConfigureHttpsDefaults(oHttps => oHttps.ServerCertificate = oCertificate));
            }
            WebApplication oApp = oBuilder.Build();

            SignInApi.Map(oApp, sDataDir);
            ConnectApi.Map(oApp, sDataDir);
            RemoteRoomsApi.Map(oApp, sDataDir);
            ModelStoreApi.Map(oApp, sDataDir);
            WarehouseApi.Map(oApp, sDataDir);
            // Each other service adds its endpoint group here, in a file of its own.

            return oApp;
        }

        /// <summary>Where a started server listens (with the port it was given for port 0).</summary>
        public static string[] Addresses(WebApplication oApp)
        {
            return oApp.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>().Addresses.ToArray();
        }

        /// <summary>
        /// The certificate setup-cert.sh made: localhost.crt and .key in bruno-services/ under the
        /// user's data folder (~/.local/share).
        /// </summary>
        public static X509Certificate2 LoadCertificate()
        {
            string sFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "bruno-services");
            if (!File.Exists(Path.Combine(sFolder, "localhost.crt")))
            {
                throw new FileNotFoundException("No HTTPS certificate in " + sFolder + ": run stubs/Services/setup-cert.sh first.");
            }
            return X509Certificate2.CreateFromPemFile(Path.Combine(sFolder, "localhost.crt"), Path.Combine(sFolder, "localhost.key"));
        }
    }
}
