using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Web;
using WelnoRia.Model;
using WelnoRia.Oauth;
using WelnoRia.Signature;
using Xunit;

namespace WelnoRia.Tests
{
    public class SignTests
    {
        [Fact]
        public void SignBatchGivesTheFilesBackInOrderAndDeletesThem()
        {
            CaldelioConfig config = StandIn.Start();
            OAuthManager oauthManager = new OAuthManager(config.OAuthBaseUrl, config.ClientId, config.RedirectUri);
            Uri back = StandIn.Redirect(oauthManager.GetStartUri(config.AcrValues, config.Scopes, config.Locale, config.Prompt));
            string accessToken = StandIn.ObtainAccessToken(oauthManager, config, HttpUtility.ParseQueryString(back.Query)["code"]);
            byte[] first = Encoding.UTF8.GetBytes("%PDF-1.4 first");
            byte[] second = Encoding.UTF8.GetBytes("%PDF-1.4 second");

            // The order of CaldelioClient.SignBatch; the json's own document would be refused.
            SignManager signManager = new SignManager(new Uri(config.ResourcesBaseUrl));
            List<string> iDs = signManager.UploadFilesToSign(new List<UploadFile> { new UploadFile("a.pdf", first), new UploadFile("b.pdf", second) }, "application/pdf", accessToken);
            string jsonInput = signManager.ActualizarDocumentos(iDs, "{\"documents\":[{\"id\":\"old\"}],\"signers\":[]}");
            jsonInput = signManager.ActualizarRedirectUri(jsonInput);
            InicioProcesoFirmaResponse process = signManager.ObtenerUrlsFirma(signManager.IniciarProcesoFirma(jsonInput, accessToken));

            // The signing page ends where CaldelioWebBrowserSignLoaded waits for it.
            using (WebResponse page = WebRequest.Create(process.UrlUserRedirectAuthorization).GetResponse())
            {
                Assert.Equal(new Uri(config.RedirectUri).AbsolutePath, page.ResponseUri.AbsolutePath);
            }

            // The order of CaldelioClient.DevolverArchivosFirmados.
            WebClient client = new WebClient();
            client.Headers.Add(HttpRequestHeader.Authorization, "Bearer " + accessToken);
            Assert.Equal(new List<byte[]> { first, second }, process.DocumentsContent.ConvertAll(client.DownloadData));
            foreach (string url in process.DocumentsUrl)
            {
                Assert.Equal(HttpStatusCode.NoContent, signManager.DeleteMethod(accessToken, url));
            }
            Assert.Equal(HttpStatusCode.NoContent, signManager.DeleteMethod(accessToken, process.UrlSignatureProcess));
        }
    }
}
