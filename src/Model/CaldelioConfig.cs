/*
 * Holds connection settings and derives the service URLs from TrustedxBaseUrl. The constructor
 * also logs runtime and protocol details to the console and changes the process-wide
 * ServicePointManager.SecurityProtocol. It adds TLS 1.2 when the runtime's enum has it but it is
 * not enabled, and removes SSL 3 when it is enabled. These changes affect every later connection
 * in the process, not just this SDK's, and run again on each new instance.
 */
using System;
using System.Diagnostics;
using System.Net;

namespace WelnoRia.Model
{
    public class CaldelioConfig
    {
        /// <summary>
        /// Url base de acceso a Caldelio
        /// </summary>
        public string TrustedxBaseUrl { get; set; }

        /// <summary>
        /// Id del servidor de autenticaciones
        /// </summary>
        public string AuthAsShortId { get; set; }

        /// <summary>
        /// ClientID
        /// </summary>
        public string ClientId { get; set; }

        /// <summary>
        /// Example: with TrustedxBaseUrl "B" and AuthAsShortId "x", RedirectUri is
        /// "B/trustedx-authserver/oauth/authz/ended", OAuthBaseUrl is
        /// "B/trustedx-authserver/oauth/x" and ResourcesBaseUrl is "B/trustedx-resources". A
        /// trailing slash on B would produce a double slash.
        /// </summary>
        internal string RedirectUri
        {
            get { return string.Format("{0}/trustedx-authserver/oauth/authz/ended", TrustedxBaseUrl); }
        }

        internal string OAuthBaseUrl
        {
            get { return string.Format("{0}/trustedx-authserver/oauth/{1}", TrustedxBaseUrl, AuthAsShortId); }
        }

        internal string ResourcesBaseUrl
        {
            get { return string.Format("{0}/trustedx-resources", TrustedxBaseUrl); }
        }


        public string Scopes { get; set; }
        public string AcrValues { get; set; }
        public string Locale { get; set; }
        public string Prompt { get; set; }

        public CaldelioConfig()
        {
            // Logging only; nothing here affects the protocol settings.
            Console.WriteLine("Runtime: " + FileVersionInfo.GetVersionInfo(typeof(int).Assembly.Location).ProductVersion);
            Console.WriteLine("Enabled protocols:   " + ServicePointManager.SecurityProtocol.ToString());
            Console.WriteLine("Available protocols: ");
            bool supportsTls = false;

            // TLS 1.2 is treated as supported only if this runtime's enum has a member with the
            // value of Tls12.
            foreach (var val in Enum.GetValues(typeof(SecurityProtocolType)))
            {

                // Boxed enum values hash to their underlying integer, so this prints each
                // protocol's numeric value.
                Console.WriteLine(val.GetHashCode());
                if (val.GetHashCode() == (int)SecurityProtocolType.Tls12)
                {
                    supportsTls = true;
                }
            }

            Console.WriteLine("Is Tls12 enabled: " +
              ServicePointManager.SecurityProtocol.HasFlag(SecurityProtocolType.Tls12));
            Console.WriteLine("Is Tls12 supported: " + supportsTls.ToString());
            if (!ServicePointManager.SecurityProtocol.HasFlag(SecurityProtocolType.Tls12))
            {
                if (supportsTls)
                {
                    Console.WriteLine("Platform supports Tls12, but it is not enabled. Enabling it now.");
                    // OR-ing adds TLS 1.2 while keeping any protocols already enabled.
                    ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                }
                else
                {
                    Console.WriteLine("Platform does not supports Tls12.");
                }
            }
            // Disable SSL 3, because it is vulnerable
            if (ServicePointManager.SecurityProtocol.HasFlag(SecurityProtocolType.Ssl3))
            {
                Console.WriteLine("Ssl3SSL3 is enabled. Disabling it now.");
                // Clears only the SSL 3 bit, leaving the other enabled protocols as they were.
                ServicePointManager.SecurityProtocol &= ~SecurityProtocolType.Ssl3;
            }


            Console.WriteLine("Enabled protocols:   " + ServicePointManager.SecurityProtocol.ToString());
        }
    }
}
