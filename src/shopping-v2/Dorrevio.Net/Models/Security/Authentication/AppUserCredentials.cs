/*
 * Holds the username and password that AuthenticationManager.Authenticate signs in with.
 */
namespace Dorrevio.Net.Models.Security.Authentication
{
    public class AppUserCredentials
    {
        public String Username {get; set;}
        public String Password {get; set;}
    }
}
