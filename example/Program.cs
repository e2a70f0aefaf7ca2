using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using WelnoRia;
using WelnoRia.Model;

namespace Example
{
    /// <summary>
    /// Signs in, signs the files given and writes each signed file beside its source.
    /// Usage: Example.exe serverBaseUrl authServerShortId clientId file...
    /// </summary>
    public static class Program
    {
        [STAThread]
        public static void Main(string[] args)
        {
            Application app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
            CaldelioConfig config = new CaldelioConfig { TrustedxBaseUrl = args[0], AuthAsShortId = args[1], ClientId = args[2], Scopes = "openid" };
            string[] files = args.Skip(3).ToArray();
            CaldelioClient client = new CaldelioClient(config);
            client.AuthenticationDone += (sender, e) =>
            {
                if (e.Token == null)
                {
                    Console.WriteLine(e.Error + ": " + e.ErrorDescription);
                    app.Shutdown();
                    return;
                }
                List<UploadFile> filesToSign = files.Select(f => new UploadFile(Path.GetFileName(f), File.ReadAllBytes(f))).ToList();
                // The PAdES or XAdES settings of the signature go in this json.
                if (Path.GetExtension(files[0]).Equals(".xml", StringComparison.OrdinalIgnoreCase))
                    client.SignXadesBatch(filesToSign, "{}");
                else
                    client.SignPdfBatch(filesToSign, "{}");
            };
            client.SignDone += (sender, e) =>
            {
                for (int i = 0; i < files.Length; i++)
                    File.WriteAllBytes(Path.ChangeExtension(files[i], ".signed" + Path.GetExtension(files[i])), e.FicherosFirmados[i]);
                app.Shutdown();
            };
            app.Startup += (sender, e) => client.Authentication();
            app.Run();
        }
    }
}
