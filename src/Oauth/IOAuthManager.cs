namespace WelnoRia.Oauth
{
    /// <summary>
    /// Interfaz de la clase OAuthManager
    /// </summary>
    public interface IOAuthManager
    {
        /// <summary>
        /// Metodo que obtiene la url de Caldelio
        /// </summary>
        /// <param name="acrValues">Seleccion del metodo de autenticacion</param>
        /// <param name="scopes">Seleccion de los campos que se pueden obtener del usuarios</param>
        /// <param name="locale">Idioma de la autenticacion</param>
        /// <param name="prompt">Comportamiento de la autenticacion si el usuario ya ha sido authenticado</param>
        string GetStartUri(string acrValues, string scopes, string locale, string prompt);
        /// <summary>
        /// Metodo que verifica que el estado recibido es el mismo que el enviado
        /// </summary>
        bool CheckState(string state);
    }
}
