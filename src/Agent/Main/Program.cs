/*
 * Starts the agent as an ASP.NET Core web host that serves the MVC controllers and also runs the
 * agent's background work as a hosted service. BuildWebHost runs ConfigurationMigrator first, so
 * the location-specific configuration it then reads for ListenOnUrls already includes any migrated
 * file. Startup.ConfigureServices configures log4net, builds the application once through
 * Bootstrapper, registers it as an IHostedService and exposes its parts to controllers through
 * dependency injection, then sets up cookie authentication. Configure places authentication ahead
 * of MVC in the request pipeline.
 */
using System;
using System.IO;
using log4net;
using log4net.Config;
using log4net.Repository;
using Microsoft.AspNetCore;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using AgentCore.Data.Remote;
using AgentCore.SnmpService;
using AgentCore.SnmpService.FeatureFlagging;
using AgentCore.SnmpService.Manager;
using LocationSpecificConfiguration = AgentCore.SnmpService.Manager.LocationSpecificConfiguration;
using AgentCore.AutoUpdater;

namespace Agent.Main
{
    public class Program
    {
        public static void Main(string[] args)
        {
            BuildWebHost(args).Run();
        }

        public static IWebHost BuildWebHost(string[] args)
        {
            // Must run before LocationSpecificConfiguration opens the configuration file below.
            ConfigurationMigrator.MigrateConfiguration();

            var locationSpecificConfiguration = new LocationSpecificConfiguration(SystemSettings.ConfigurationFilePath);

            // Without ListenOnUrls, the host listens on every interface on port 5000. Split does
            // not trim, so a space after a comma stays part of the next URL.
            var urls = locationSpecificConfiguration
                .Get("ListenOnUrls", "http://0.0.0.0:5000")
                .Split(',');

            return WebHost.CreateDefaultBuilder(args)
                .UseStartup<Startup>()
                .UseUrls(urls)
                .Build();
        }
    }

    public class Startup
    {
        public Startup(IConfiguration configuration)
        {
            Configuration = configuration;
        }

        public IConfiguration Configuration { get; }

        // This method gets called by the runtime. Use this method to add services to the container.
        public void ConfigureServices(IServiceCollection services)
        {
            // Read back by ApiController's log endpoints to find the log files.
            GlobalContext.Properties["DataDir"] = SystemSettings.DataDirectory;
            ILoggerRepository repository = LogManager.GetRepository(System.Reflection.Assembly.GetEntryAssembly());
            // The relative path resolves against the process's current directory.
            XmlConfigurator.Configure(repository, new FileInfo("log4net.config"));

            // Built once at service configuration, and the same instance backs every registration
            // below.
            var application = new Bootstrapper(new CompositeFeatureProfile()).BuildApplication(SystemSettings.DataDirectory);

            // As a hosted service, the application is started and stopped together with the web
            // host.
            services.AddSingleton<Microsoft.Extensions.Hosting.IHostedService>(application);

            // Endpoint routing is off so that the UseMvc route table in Configure takes effect.
            services.AddMvc(opts => { opts.EnableEndpointRouting = false; });
            services.AddAuthentication("Cookies")
                .AddCookie("Cookies", options =>
                {
                    options.LoginPath = new PathString("/Auth/Login/");
                    options.AccessDeniedPath = new PathString("/Auth/Forbidden/");
                    options.Events.OnRedirectToLogin = context =>
                    {
                        // Only api/ requests whose status is still 200 get a bare 401 instead of a
                        // login page; every other path is redirected.
                        if (context.Request.Path.StartsWithSegments("/api") && context.Response.StatusCode == 200)
                        {
                            context.Response.Clear();
                            context.Response.StatusCode = 401;
                            return System.Threading.Tasks.Task.FromResult<object>(null);
                        }
                        context.Response.Redirect(context.RedirectUri);
                        return System.Threading.Tasks.Task.FromResult<object>(null);
                    };
                });

            services.AddSingleton<IEnvironmentSettings>(provider => application.EnvironmentSettings);
            // Singleton and transient registrations all hand out the application's properties; the
            // transient ones read the property again on every resolution.
            services.AddTransient<IReportsSender>(provider => application.ReportsSender);
            services.AddTransient<IDiscoveriesStorage>(provider => application.DiscoveriesStorage);
            services.AddSingleton<IConfigManager>(provider => application.ConfigManager);
            services.AddSingleton<RestartDiscoveryWhenLocationsSettingsChanges>(provider => application.DiscoveryScheduler);
            services.AddSingleton<RestartPollingWhenLocationsSettingsChanges>(provider => application.PollingScheduler);
        }

        //This method gets called by the runtime. Use this method to configure the HTTP request pipeline.
        public void Configure(IApplicationBuilder app, IWebHostEnvironment env)
        {
            // Placed before UseMvc so the cookie identity exists when Authorize is checked on
            // controllers.
            app.UseAuthentication();

            if (env.IsDevelopment())
            {
                app.UseDeveloperExceptionPage();
            }
            else
            {
                // Outside development, unhandled exceptions are re-executed on /Home/Error.
                app.UseExceptionHandler("/Home/Error");
            }

            app.UseStaticFiles();
            app.UseMvc(routes =>
            {
                // "/" maps to HomeController.Index; the api/ actions use their own Route
                // attributes instead.
                routes.MapRoute(
                    name: "default",
                    template: "{controller=Home}/{action=Index}/{id?}");
            });
        }
    }
}
