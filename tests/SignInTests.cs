using System;
using System.Collections.Specialized;
using System.Web;
using WelnoRia.Model;
using WelnoRia.Oauth;
using Xunit;

namespace WelnoRia.Tests
{
    public class SignInTests
    {
        [Fact]
        public void StartUriCarriesTheRequestAndOnlyItsLatestStatePasses()
        {
            CaldelioConfig config = new CaldelioConfig { TrustedxBaseUrl = "http://127.0.0.1:5080", AuthAsShortId = "as1", ClientId = "client1" };
            OAuthManager oauthManager = new OAuthManager(config.OAuthBaseUrl, config.ClientId, config.RedirectUri);
            Assert.False(oauthManager.CheckState("any"));

            Uri start = new Uri(oauthManager.GetStartUri("urn:acr:password", "openid profile", "es", "login"));
            NameValueCollection query = HttpUtility.ParseQueryString(start.Query);
            Assert.Equal(config.OAuthBaseUrl, start.GetLeftPart(UriPartial.Path));
            Assert.Equal(config.ResourcesBaseUrl, oauthManager.GetTxResourcesUri().ToString());
            Assert.Equal("client1", query["client_id"]);
            Assert.Equal(config.RedirectUri, query["redirect_uri"]);
            Assert.Equal("code", query["response_type"]);
            Assert.Equal("openid profile", query["scope"]);
            Assert.Equal("urn:acr:password", query["acr_values"]);
            Assert.Equal("es", query["ui_locales"]);
            Assert.Equal("login", query["prompt"]);
            Assert.True(oauthManager.CheckState(query["state"]));
            Assert.False(oauthManager.CheckState("other"));

            oauthManager.GetStartUri("urn:acr:password", "openid profile", "es", "login");
            Assert.False(oauthManager.CheckState(query["state"]));
        }

        [Fact]
        public void SignInAtTheServerComesBackOnTheRedirectPathWithCodeAndState()
        {
            CaldelioConfig config = StandIn.Start();
            OAuthManager oauthManager = new OAuthManager(config.OAuthBaseUrl, config.ClientId, config.RedirectUri);

            Uri back = StandIn.Redirect(oauthManager.GetStartUri(config.AcrValues, config.Scopes, config.Locale, config.Prompt));
            NameValueCollection query = HttpUtility.ParseQueryString(back.Query);
            Assert.Equal(new Uri(config.RedirectUri).AbsolutePath, back.AbsolutePath);
            Assert.NotNull(query["code"]);
            Assert.True(oauthManager.CheckState(query["state"]));
        }
    }
}
