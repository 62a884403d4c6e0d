namespace ConnectorDeltek
{
    /// <summary>
    /// Sign-in details read from the connector configuration and sent with each token request.
    /// Culture is optional; the server picks one when it is empty.
    /// </summary>
    public class AuthDetails
    {
        public string Username { get; set; }
        public string Password { get; set; }
        public string Database { get; set; }
        public string ClientId { get; set; }
        public string ClientSecret { get; set; }
        public string Culture { get; set; }
    }
}
