/*
 * Holds the error, error_description, code and state query parameters read from the redirect URL;
 * each stays null when absent.
 */
namespace WelnoRia.Model
{
    public class CaldelioAuthoritationResponse
    {
        private string error;
        private string errorDescription;
        private string code;
        private string state;

        public string Error { get => error; set => error = value; }
        public string ErrorDescripton { get => errorDescription; set => errorDescription = value; }
        public string Code { get => code; set => code = value; }
        public string State { get => state; set => state = value; }
    }
}
