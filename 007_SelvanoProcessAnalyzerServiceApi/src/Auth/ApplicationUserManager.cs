using Selvano.ProcessAnalyzer.Common;
using Selvano.ProcessAnalyzer.Common.CoreObject;
using Microsoft.AspNet.Identity;
using Microsoft.AspNet.Identity.Owin;
using Microsoft.Owin;
using Owin;

namespace Selvano.ProcessAnalyzer.Service.Api.Auth
{
    // Configure the application user manager used in this application. UserManager is defined in ASP.NET Identity and is used by the application.
    /// <summary>
    /// Authentication application user manager.
    /// </summary>
    public class ApplicationUserManager : UserManager<User>
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="store">UserStore</param>
        public ApplicationUserManager(IUserStore<User> store) : base(store)
        {
        }

        /// <summary>
        /// Create the user manager.
        /// </summary>
        /// <param name="options">User manager options</param>
        /// <param name="context">Owin context</param>
        /// <returns>ApplicationUserManager</returns>
        public static ApplicationUserManager Create(
                IdentityFactoryOptions<ApplicationUserManager> options, IOwinContext context)
        {
            // Create User Manager
            var manager = new ApplicationUserManager(new UserStore());

            // Disable default account lockout functionality based on failed login attempts
            manager.UserLockoutEnabledByDefault = false;

            // Without a data protection provider in the options, no token provider is assigned and
            // the manager has nothing to generate or validate user tokens with.
            var dataProtectionProvider = options.DataProtectionProvider;
            if (dataProtectionProvider != null)
            {
                // The purpose string scopes the protector, so tokens can be read back only by a
                // protector created with the same "ASP.NET Identity" purpose.
                manager.UserTokenProvider =
                    new DataProtectorTokenProvider<User>(
                        dataProtectionProvider.Create("ASP.NET Identity"));
            }

            return manager;
        }
    }
}
