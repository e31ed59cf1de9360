namespace Zenrilin.DataProviders
{
    /// <summary>
    /// The user name and password a provider signs in to its database with, kept apart from the
    /// connection string.
    /// </summary>
    public class Credentials
    {
        public Credentials(string userName, string password)
        {
            this.UserName = userName;
            this.Password = password;
        }

        public string UserName { get; set; }
        public string Password { get; set; }
    }
}
