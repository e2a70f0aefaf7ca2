/*
 * Result of a login: token and user info on success, otherwise the error fields.
 */
using System;

namespace WelnoRia
{
    public class AuthenticationDoneArgs : EventArgs
    {
        public string Token { get; set; }
        public string UserInfo { get; set; }
        public string Error { get; set; }
        public string ErrorDescription { get; set; }
    }
}
