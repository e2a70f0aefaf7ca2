using System;
using System.Collections.Specialized;
using System.Security.Cryptography;
using System.Web;

namespace WelnoRia.Oauth
{
    /// <summary>
    /// Controla la autentciacion OAuth
    /// </summary>
    public class OAuthManager : IOAuthManager
    {
        private string txOauthUri;
        private string clientId;
        private string redirectUri;
        private string state;
        /// <summary>
        /// Constructor de la clase OAuthManager
        /// </summary>
        /// <param name="txOauthUri">Url de la autenticacion de Oauth</param>
        /// <param name="clientId">Id de la instancia de Oauth</param>
        /// <param name="redirectUri">Url de redireccion, una vez que la authenticacion ha finalizado</param>
        public OAuthManager(string txOauthUri, string clientId, string redirectUri)
        {
            this.txOauthUri = txOauthUri;
            this.clientId = clientId;
            this.redirectUri = redirectUri;
        }

        /// <summary>
        /// Vefifica si el estado recibido es el mismo que se envio
        /// </summary>
        /// <param name="state">Estado recibido en la redireccion</param>
        public bool CheckState(string state)
        {
            // Returns false until GetStartUri has made a state.
            if (this.state == null) return false;
            else return this.state.Equals(state);
        }

        /// <summary>
        /// Devuelve la url de inicio de autenticacion de Oauth
        /// </summary>
        /// <param name="acrValues">Seleccion del metodo de autenticacion</param>
        /// <param name="scopes">Seleccion de los campos que se pueden obtener del usuarios</param>
        /// <param name="locale">Idioma de la autenticacion</param>
        /// <param name="prompt">Comportamiento de la autenticacion si el usuario ya ha sido authenticado</param>
        public string GetStartUri(string acrValues, string scopes, string locale, string prompt)
        {
            // Each call makes a new state, so only the latest start URL can pass CheckState.
            state = GenerateRandom();

            UriBuilder u = new UriBuilder(txOauthUri);
            // Keeps any query already in the base URL and sets or overwrites these keys.
            NameValueCollection qscoll = HttpUtility.ParseQueryString(u.Query);
            qscoll["state"] = state;
            qscoll["redirect_uri"] = redirectUri;
            qscoll["client_id"] = clientId;
            qscoll["response_type"] = "code";
            qscoll["scope"] = scopes;
            qscoll["acr_values"] = acrValues;
            qscoll["ui_locales"] = locale;
            qscoll["prompt"] = prompt;

            // Null values are left out of the query.
            u.Query = qscoll.ToString();

            return u.Uri.AbsoluteUri;

        }

        /// <summary>
        /// Devuelve la Url de autenticacion
        /// </summary>
        public Uri GetTxAuthUri()
        {
            return new Uri(txOauthUri);
        }

        /// <summary>
        /// Devuelve la url de los recursos de autenticacion
        /// </summary>
        public Uri GetTxResourcesUri()
        {
            // The path begins with "/", so it keeps only the scheme, host and port of the OAuth URL.
            return new Uri(new Uri(txOauthUri), "/trustedx-resources");
        }

        private string GenerateRandom()
        {
            // 16 random bytes give a 24-character base64 state, with "==" at the end.
            byte[] randomNum = new byte[16];
            using (RandomNumberGenerator random = RandomNumberGenerator.Create())
            {
                random.GetBytes(randomNum);
            }
            return Convert.ToBase64String(randomNum);
        }

    }
}
