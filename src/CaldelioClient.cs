/*
 * Runs an OAuth authorization-code login and batch document signing through a WPF browser window,
 * reporting results through two events. The constructor builds an OAuthManager and the login start
 * URL. Authentication opens that URL, and CaldelioWebBrowserLoaded waits for the redirect path,
 * checks state and code, exchanges the code for a token, fetches user info and raises
 * AuthenticationDone. SignBatch works only after a token has been stored: it uploads the files,
 * starts a signing process and opens its first pending task. CaldelioWebBrowserSignLoaded then
 * downloads the signed files, deletes the server-side documents and process, and raises SignDone.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Text;
using WelnoRia.Model;
using WelnoRia.Signature;
using WelnoRia.Oauth;
using System.Net;
using Newtonsoft.Json.Linq;
using System.Web;
using System.Windows.Controls;
using System.Windows.Navigation;

namespace WelnoRia
{
    public class CaldelioClient
    {
        /// <summary>
        /// Built once in the constructor, so the state generated then is reused by every
        /// Authentication call on this instance.
        /// </summary>
        private string startUri;
        /// <summary>
        /// Only its AbsolutePath is used to spot the end of both browser flows; its string form is
        /// also resent as redirect_uri in the token request.
        /// </summary>
        private Uri redirectUri;
        private OAuthManager oauthManager;
        private CaldelioBrowser caldelioBrowser;
        private CaldelioAuthoritationResponse caldelioAuthorizationResponse;
        private InicioProcesoFirmaResponse inicioProcesoFirmaResponse;
        private string clientID;
        private string resourcesBaseUrl;
        /// <summary>
        /// Null until a token exchange succeeds; SignBatch throws before then, and downloads and
        /// deletions reuse it as the bearer token.
        /// </summary>
        private string accessToken;

        /// <summary>
        /// Constructor de la clase CaldelioClient
        /// </summary>
        /// <param name="caldelioConfig">Configuracion del SDK de Caldelio</param>
        public CaldelioClient(CaldelioConfig caldelioConfig)
        {
            redirectUri = new Uri(caldelioConfig.RedirectUri);
            clientID = caldelioConfig.ClientId;
            oauthManager = new OAuthManager(caldelioConfig.OAuthBaseUrl, caldelioConfig.ClientId, caldelioConfig.RedirectUri);
            // GetStartUri also creates and stores the random state that CheckState later compares
            // against.
            startUri = oauthManager.GetStartUri(caldelioConfig.AcrValues, caldelioConfig.Scopes, caldelioConfig.Locale, caldelioConfig.Prompt);
            resourcesBaseUrl = caldelioConfig.ResourcesBaseUrl;
            
        }

        /// <summary>
        /// Inicia la autenticacion con Caldelio
        /// </summary>
        public void Authentication()
        {
            // Each call creates a new window and attaches the login handler to it.
            caldelioBrowser = new CaldelioBrowser();
            caldelioBrowser.CaldelioWebBrowser.LoadCompleted += CaldelioWebBrowserLoaded;
            caldelioBrowser.CaldelioWebBrowser.Navigate(startUri);
            caldelioBrowser.Show();
        }
        /// <summary>
        /// Inicia la firma en batch de los ficheros PDF que contiene la lista filesToSign, y que se configuran con el json de entrada
        /// </summary>
        /// <param name="filesToSign">Lista de los ficheros a firmar</param>
        /// <param name="jsonInput">Json con la configuracion de la firma PAdES</param>
        public void SignPdfBatch(List<UploadFile> filesToSign, string jsonInput)
        {
            SignBatch(filesToSign, jsonInput, "application/pdf");
        }

        /// <summary>
        /// Inicia la firma en batch de los ficheros XML que contiene la lista filesToSign, y que se configuran con el json de entrada
        /// </summary>
        /// <param name="filesToSign">Lista de los ficheros a firmar</param>
        /// <param name="jsonInput">Json con la configuracion de la firma XAdES</param>
        public void SignXadesBatch(List<UploadFile> filesToSign, string jsonInput)
        {
            SignBatch(filesToSign, jsonInput, "application/xml");
        }

        /// <summary>
        /// Steps run in a fixed order: upload each file, put the returned IDs into the JSON's
        /// documents array, set finish_callback_url, start the process, parse it, then open the
        /// browser at the first pending task URL. An exception in any step leaves no browser open.
        /// </summary>
        private void SignBatch(List<UploadFile> filesToSign, string jsonInput, string mimeType)
        {
            if(accessToken == null)
            {
                throw new Exception("No se ha encontrado el token de acceso. Por favor autentiquese antes");
            }
            // SignManager keeps only the scheme, host and port of this URL and builds its own
            // endpoint paths from them.
            SignManager signManager = new SignManager(new Uri(resourcesBaseUrl));
            List<string> iDs = signManager.UploadFilesToSign(filesToSign, mimeType, accessToken);
            jsonInput = signManager.ActualizarDocumentos(iDs, jsonInput);
            jsonInput = signManager.ActualizarRedirectUri(jsonInput);
            string jsonFirma = signManager.IniciarProcesoFirma(jsonInput, accessToken);
            inicioProcesoFirmaResponse = signManager.ObtenerUrlsFirma(jsonFirma);
            caldelioBrowser = new CaldelioBrowser();
            // The signing handler reacts when the service sends the browser to
            // finish_callback_url, which SignManager sets to the same redirect path.
            caldelioBrowser.CaldelioWebBrowser.LoadCompleted += CaldelioWebBrowserSignLoaded;
            caldelioBrowser.CaldelioWebBrowser.Navigate(inicioProcesoFirmaResponse.UrlUserRedirectAuthorization);
            caldelioBrowser.Show();

        }

        /// <summary>
        /// Fires on every page load; pages before the redirect fail the path check and are ignored.
        /// </summary>
        private void CaldelioWebBrowserLoaded(object sender, NavigationEventArgs e)
        {
            WebBrowser browser = (WebBrowser)sender;
            if (browser.Source.AbsolutePath == redirectUri.AbsolutePath)
            {
                // Missing parameters come back as null from the parsed collection.
                NameValueCollection query = HttpUtility.ParseQueryString(browser.Source.Query);
                caldelioAuthorizationResponse = new CaldelioAuthoritationResponse()
                { 
                    Error = query["error"],
                    ErrorDescripton = query["error_description"],
                    Code = query["code"],
                    State = query["state"]
                };
                // Both the returned state must match the stored one and a code must be present;
                // otherwise the error and error_description from the query are reported, which are
                // null if the server sent none.
                if (oauthManager.CheckState(query["state"]) && query["code"] != null)
                {
                    DevolverInformacionUsuario();      
                }
                else
                {
                    DevolverError();
                }
                // The window closes after the event has been raised, in both branches.
                caldelioBrowser.Close();
            }
        }

        private void CaldelioWebBrowserSignLoaded(object sender, NavigationEventArgs e)
        {
            WebBrowser browser = (WebBrowser)sender;
            if (browser.Source.AbsolutePath == redirectUri.AbsolutePath)
            {
                DevolverArchivosFirmados();
                caldelioBrowser.Close();
            }
        }

        private void DevolverInformacionUsuario()
        {
            // The client secret passed is the literal text "null"; on failure ObtainAccessToken
            // has already raised the error event, so this just stops.
            if (!ObtainAccessToken(caldelioAuthorizationResponse.Code, "null"))
            {
                return;
            }

            string userInfo = ObtainUserInfo(accessToken);
            if (userInfo == null)
            {
                return;
            }
            AuthenticationDoneArgs args = new AuthenticationDoneArgs()
            {
                UserInfo = userInfo,
                Token = accessToken
            };
            OnAuthenticationDone(args);
        }

        /// <summary>
        /// Signed files are downloaded in the order of the process's documents, so FicherosFirmados
        /// lines up with that list. Only after all downloads are the documents and then the process
        /// deleted; a failed download throws before any deletion and before SignDone.
        /// </summary>
        private void DevolverArchivosFirmados()
        {
            SignDoneArgs args = new SignDoneArgs();
            args.FicherosFirmados = new List<byte[]>();
            SignManager signManager = new SignManager(new Uri(resourcesBaseUrl));
            foreach(string doc in inicioProcesoFirmaResponse.DocumentsContent)
            {
                args.FicherosFirmados.Add(ObtenerFicheroFirmado(doc));
            }
            foreach (string url in inicioProcesoFirmaResponse.DocumentsUrl)
            {
                signManager.DeleteMethod(accessToken, url);
            }
            // DeleteMethod's returned status code is not checked here.
            signManager.DeleteMethod(accessToken, inicioProcesoFirmaResponse.UrlSignatureProcess);
            OnSignDone(args);
        }

        /// <summary>
        /// Downloads one document's content with the stored bearer token and returns the raw bytes.
        /// </summary>
        private Byte[] ObtenerFicheroFirmado(string url)
        {
            WebClient client = new WebClient();
            client.Headers.Add(HttpRequestHeader.Authorization, "Bearer " + accessToken);
            return client.DownloadData(url);
        }

        /// <summary>
        /// Copies the redirect's error fields into the event; Token and UserInfo stay null.
        /// </summary>
        private void DevolverError()
        {
            AuthenticationDoneArgs args = new AuthenticationDoneArgs()
            {
                Error = caldelioAuthorizationResponse.Error,
                ErrorDescription = caldelioAuthorizationResponse.ErrorDescripton
            };
            OnAuthenticationDone(args);
        }

        /// <summary>
        /// Sends the code to the token endpoint with HTTP Basic credentials. Example: clientID
        /// "app" with secret "null" gives "app:null", encoded as "YXBwOm51bGw=". Returns true only
        /// after access_token has been stored.
        /// </summary>
        private bool ObtainAccessToken(string code, string clientSecret)
        {
            string auth = clientID + ":" + clientSecret;
            auth = Convert.ToBase64String(Encoding.UTF8.GetBytes(auth));
            WebClient client = new WebClient
            {
                Encoding = Encoding.UTF8
            };
            client.Headers.Add("Authorization", "Basic " + auth);
            NameValueCollection data = new NameValueCollection()
            {
                ["redirect_uri"] = redirectUri.ToString(),
                ["code"] = code,
                ["grant_type"] = "authorization_code"
            };
            byte[] response;
            string responseInString = "";
            try
            {
                // The endpoint is the OAuth base URL plus "/token", that is
                // {TrustedxBaseUrl}/trustedx-authserver/oauth/{AuthAsShortId}/token.
                response = client.UploadValues(oauthManager.GetTxAuthUri()?.ToString() + "/token", data);
                responseInString = Encoding.UTF8.GetString(response);
            }
            catch (WebException ex)
            {
                // Network or HTTP errors are reported through AuthenticationDone instead of being
                // thrown; the caller then stops without raising a second event.
                AuthenticationDoneArgs args = new AuthenticationDoneArgs()
                {
                    Error = ex.Message,
                    ErrorDescription = ex.InnerException?.Message
                };
                OnAuthenticationDone(args);
                return false;
            }
            var json = JObject.Parse(responseInString);
            accessToken = json["access_token"].ToString();
            return true;
        }

        /// <summary>
        /// Evento que nos indica que la autenticacion ha finalizado. 
        /// Si ha sido correcta devolvara un AuthenticationDoneArgs con, el Token y el UserInfo utilizables, sino tendra el error y la descripcion del error.
        /// </summary>
        public event EventHandler<AuthenticationDoneArgs> AuthenticationDone;

        /// <summary>
        /// Raising with no subscribers does nothing because of the null-conditional call.
        /// </summary>
        protected virtual void OnAuthenticationDone(AuthenticationDoneArgs e)
        {
            AuthenticationDone?.Invoke(this, e);
        }

        /// <summary>
        /// Evento que nos informa de que la firma ha finalizado. Tendremos una lista con todos los ficheros firmados
        /// </summary>
        public event EventHandler<SignDoneArgs> SignDone;

        protected virtual void OnSignDone(SignDoneArgs e)
        {
            SignDone?.Invoke(this, e);
        }

        private string ObtainUserInfo(string token)
        {
            WebClient request = new WebClient();
            request.Encoding = Encoding.UTF8;
            request.Headers.Set("Authorization", "Bearer " + token);
            string response = "";
            try
            {
                // Full address is {TrustedxBaseUrl}/trustedx-resources/openid/v1/users/me; the raw
                // JSON text is passed on unparsed.
                response = request.DownloadString(resourcesBaseUrl + "/openid/v1/users/me");
            }
            catch (WebException ex)
            {
                AuthenticationDoneArgs args = new AuthenticationDoneArgs()
                {
                    Error = ex.Message,
                    ErrorDescription = ex.InnerException?.Message
                };
                OnAuthenticationDone(args);
                // Returns null when the request threw, after raising the error.
                return null;
            }
            return response;
        }

        private static string Base64urlencode(byte[] arg)
        {
            string s = Convert.ToBase64String(arg);
            s = s.Split('=')[0];
            s = s.Replace('+', '-');
            s = s.Replace('/', '_');
            return s;
        }
        private static byte[] Base64urldecode(string arg)
        {
            string s = arg;
            s = s.Replace('-', '+');
            s = s.Replace('_', '/');
            switch (s.Length % 4) // Pad with trailing '='s
            {
                case 0:
                    break; // No pad chars in this case
                case 2:
                    s += "==";
                    break; // Two pad chars
                case 3:
                    s += "=";
                    break; // One pad char
                default:
                    throw new Exception("Illegal base64url string!");
            }
            return Convert.FromBase64String(s);
        }
    }
}
