using Landenia.Common.DTO;
using System.Configuration;

namespace Landenia.Common.Managers
{
    public class SanityCheckerManager
    {
        /// <summary>
        /// Gets the sanity checker's API user from the appSettings ApiUser and SharedSecret.
        /// </summary>
        /// <param name="throwIfMissing">Throw ConfigurationErrorsException when either setting is missing or empty.</param>
        public AuthenticationObject GetUser(bool throwIfMissing)
        {
            AuthenticationObject user = new AuthenticationObject();
            user.ApiUser = ConfigurationManager.AppSettings["ApiUser"];
            user.SharedSecret = ConfigurationManager.AppSettings["SharedSecret"];

            if (throwIfMissing && (string.IsNullOrEmpty(user.ApiUser) || string.IsNullOrEmpty(user.SharedSecret)))
            {
                throw new ConfigurationErrorsException("appSettings ApiUser and SharedSecret are required");
            }
            return user;
        }
    }
}
