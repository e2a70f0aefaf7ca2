using System;
using System.Collections.Specialized;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Newtonsoft.Json.Linq;
using Stubs;
using WelnoRia.Model;
using WelnoRia.Oauth;

namespace WelnoRia.Tests
{
    /// <summary>
    /// Starts the stand-in server of stubs/ in the test process and does the browser's part.
    /// </summary>
    internal static class StandIn
    {
        /// <summary>
        /// Starts a stand-in on a free loopback port and returns a config pointed at it.
        /// </summary>
        internal static CaldelioConfig Start()
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            new SignServer().Start("http://127.0.0.1:" + port + "/");
            return new CaldelioConfig
            {
                TrustedxBaseUrl = "http://127.0.0.1:" + port,
                AuthAsShortId = "as1",
                ClientId = "client1",
                Scopes = "openid profile",
                AcrValues = "urn:acr:password",
                Locale = "es",
                Prompt = "login"
            };
        }

        /// <summary>
        /// Opens a page without following its redirect and returns where it points.
        /// </summary>
        internal static Uri Redirect(string url)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.AllowAutoRedirect = false;
            using (WebResponse response = request.GetResponse())
            {
                return new Uri(response.Headers["Location"]);
            }
        }

        /// <summary>
        /// Posts the code as CaldelioClient.ObtainAccessToken does and returns the access token.
        /// </summary>
        internal static string ObtainAccessToken(OAuthManager oauthManager, CaldelioConfig config, string code)
        {
            string auth = Convert.ToBase64String(Encoding.UTF8.GetBytes(config.ClientId + ":null"));
            WebClient client = new WebClient();
            client.Headers.Add("Authorization", "Basic " + auth);
            NameValueCollection data = new NameValueCollection()
            {
                ["redirect_uri"] = new Uri(config.RedirectUri).ToString(),
                ["code"] = code,
                ["grant_type"] = "authorization_code"
            };
            byte[] response = client.UploadValues(oauthManager.GetTxAuthUri().ToString() + "/token", data);
            return JObject.Parse(Encoding.UTF8.GetString(response))["access_token"].ToString();
        }
    }
}
