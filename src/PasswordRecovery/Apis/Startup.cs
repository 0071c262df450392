/*
 * Sets up a standalone host for password recovery. It binds the authentication settings and
 * registers the identity data context on SQLite along with the identity services. It also runs
 * Hangfire with in-memory storage and maps the attribute-routed controllers. On start it creates
 * the database if it is absent, before routing is enabled.
 */
using GALREVAN.Framework.ApiUtils.Authentication.AuthConfigs;
using GALREVAN.Framework.ApiUtils.Utils;
using GALREVAN.Identity.Business;
using GALREVAN.Identity.Common;
using GALREVAN.Identity.DB;
using Hangfire;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace GALREVAN.Authentication.PasswordRecovery.Apis
{
    public class Startup
    {
        public Startup(IConfiguration configuration)
        {
            Configuration = configuration;
        }

        public IConfiguration Configuration { get; }

        public void ConfigureServices(IServiceCollection services) 
        {
            // Bound once from the Authentication section and shared as a singleton, and the
            // controller reads Jwt.Key from it.
            services.AddSingleton(Configuration.GetSection("Authentication").Get<AuthenticationSettings>());
            services.AddDbContext<IdentityDataContext>(options => options.UseSqlite(Configuration.GetConnectionString("IdentityDb")));
            services.AddScoped<IApplicationService, ApplicationService>();
            services.AddScoped<IUserService, UserService>();
            services.AddScoped<IIdentityEmail, IdentityEmail>();
            services.AddSingleton<IHttpRequestHelper, HttpRequestHelper>();
            // In-memory storage keeps queued jobs only in process memory, so jobs that have not
            // yet run are lost on restart. The server registered next runs these jobs, including
            // the email jobs that the obsolete forgot-password route enqueues.
            services.AddHangfire(configuration => configuration.UseInMemoryStorage());
            services.AddHangfireServer();
            services.AddApiVersioning();
            services.AddControllers();
            services.AddIdentityPasswordRecoveryServices(Configuration);
        }

        public void Configure(IApplicationBuilder app, IWebHostEnvironment env)
        {
            if (env.IsDevelopment())
            {
                app.UseDeveloperExceptionPage();
            }

            // A scope is needed because the data context is registered as scoped. EnsureCreated
            // creates the database and its tables when they are absent, and it does not apply
            // migrations.
            using (IServiceScope scope = app.ApplicationServices.CreateScope())
            {
                scope.ServiceProvider.GetRequiredService<IdentityDataContext>().Database.EnsureCreated();
            }

            app.UseRouting();

            app.UseEndpoints(endpoints =>
            {
                endpoints.MapGet("/", async context =>
                {
                    await context.Response.WriteAsync("Hello World!");
                });
                // Maps the attribute routes, such as the account routes.
                endpoints.MapControllers();
            });
        }
    }
}
