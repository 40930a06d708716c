using DasMulli.Win32.ServiceUtils;

namespace TORDEVAN
{
    /// <summary>
    /// Immutable. Username and password are only used when credential is ServiceCredential.User.
    /// </summary>
    public class ServiceInstallerCredential
    {
        private readonly string _username;
        private readonly string _password;
        private readonly ServiceCredential _credential;

        /// <summary>
        /// Intializes a new instance of the <see cref="ServiceInstallerCredential"/> class.
        /// </summary>
        /// <param name="credential">Allows to set the credentials to LOCALSYSTEM</param>
        public ServiceInstallerCredential(ServiceCredential credential)
        {
            _username = string.Empty;
            _password = string.Empty;
            _credential = credential;
        }

        /// <summary>
        /// Intializes a new instance of the <see cref="ServiceInstallerCredential"/> class.
        /// </summary>
        /// <param name="username">Specifies the username.</param>
        /// <param name="password">Specifies the password.</param>
        public ServiceInstallerCredential(string username, string password)
        {
            _username = username;
            _password = password;
            _credential = ServiceCredential.User;
        }


        /// <summary>
        /// Gets the username.
        /// </summary>
        /// <value>The username.</value>
        public string username => _username;

        /// <summary>
        /// Gets the password.
        /// </summary>
        /// <value>The password.</value>
        public string password => _password;

        /// <summary>
        /// Gets the credential.
        /// </summary>
        /// <value>The credential.</value>
        public ServiceCredential credential => _credential;
    }
}
