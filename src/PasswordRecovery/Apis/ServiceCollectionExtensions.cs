/*
 * Registers the password-recovery service and its token provider as scoped, so each request shares
 * one instance of each; Startup calls this last in ConfigureServices.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using GALREVAN.Authentication.PasswordRecovery.Apis.Services;

namespace GALREVAN.Authentication.PasswordRecovery.Apis
{
    public static class ServiceCollectionExtensions
    {
        public static IServiceCollection AddIdentityPasswordRecoveryServices(this IServiceCollection services, IConfiguration configuration)
        {
            services.AddScoped<IPasswordRecoveryManagerService, PasswordRecoveryManagerService>();
            services.AddScoped<IPasswordRecoveryTokenProvider, PasswordRecoveryTokenProvider>();

            return services;
        }
    }
}
