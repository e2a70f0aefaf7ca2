/*
 * Plain holder for the fields of an OAuth token response, all as strings.
 */
namespace WelnoRia.Model
{
    public class CaldelioTokenResponse
    {
        public string AccessToken { get; set; }

        public string Scope { get; set; }

        public string TokenType { get; set; }

        public string ExpiresIn { get; set; }
    }
}
