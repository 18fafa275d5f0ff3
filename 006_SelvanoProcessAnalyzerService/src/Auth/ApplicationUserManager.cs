/*
 * Builds the Identity user manager for User objects backed by UserStore, with lockout off for new
 * accounts and a data-protection token provider attached only when the OWIN factory options supply
 * a provider; CreateClaim later fetches this manager from the OWIN context.
 */
using Microsoft.AspNet.Identity;
using Microsoft.AspNet.Identity.Owin;
using Microsoft.Owin;

using Selvano.ProcessAnalyzer.Common.CoreObject;

namespace Selvano.ProcessAnalyzer.Service.Auth
{
    // Configure the application user manager which is used in this application.
    public class ApplicationUserManager : UserManager<User>
    {
        public ApplicationUserManager(IUserStore<User> store)
            : base(store)
        {
        }

        public static ApplicationUserManager Create(IdentityFactoryOptions<ApplicationUserManager> options, IOwinContext context)
        {
            var manager = new ApplicationUserManager(new UserStore());
            manager.UserLockoutEnabledByDefault = false;
            var dataProtectionProvider = options.DataProtectionProvider;
            // Without a data protection provider no UserTokenProvider is set, so token generation
            // such as password reset tokens is not available on this manager.
            if (dataProtectionProvider != null)
                manager.UserTokenProvider = new DataProtectorTokenProvider<User>(
                    dataProtectionProvider.Create("ASP.NET Identity"));
            return manager;
        }
    }
}
