// Stand-in for the launcher's remote server, which cannot be had here: a static HTTPS file
// server on localhost that serves one folder (launcher_config.json, the client package). Its
// certificate is the self-signed localhost.pem/localhost.key beside this file.
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Hosting;

namespace VallaVik.Stubs
{
    public static class UpdateServer
    {
        public static void Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("Uso: dotnet run --project stubs/UpdateServer -- <pasta> <porta>");
                Environment.Exit(2);
            }

            using (WebApplication app = Start(args[0], int.Parse(args[1])))
            {
                Console.WriteLine("Servindo " + Path.GetFullPath(args[0]) + " em https://localhost:" + args[1] + "/");
                app.WaitForShutdown();
            }
        }

        public static WebApplication Start(string folder, int port)
        {
            string certificateFolder = Path.GetDirectoryName(typeof(UpdateServer).Assembly.Location);
            X509Certificate2 pemCertificate = X509Certificate2.CreateFromPemFile(
                Path.Combine(certificateFolder, "localhost.pem"),
                Path.Combine(certificateFolder, "localhost.key"));
            // Windows' TLS needs the key in a PKCS#12 form rather than the ephemeral one from PEM.
            X509Certificate2 certificate = X509CertificateLoader.LoadPkcs12(pemCertificate.Export(X509ContentType.Pkcs12), null);

            WebApplicationBuilder builder = WebApplication.CreateBuilder(new WebApplicationOptions { WebRootPath = Path.GetFullPath(folder) });
            builder.WebHost.ConfigureKestrel(options => options.ListenLocalhost(port, listen => listen.UseHttps(certificate)));

            WebApplication app = builder.Build();
            app.UseStaticFiles();
            app.Start();
            return app;
        }
    }
}
