using Microsoft.Extensions.DependencyInjection.Extensions;
using RSATMigrationFusion.Services;
using RSATMigrationFusion.Studio;
using RSATMigrationFusion.Studio.Services;

var builder = WebApplication.CreateBuilder(args);
// Serves the framework script and the stylesheet from the build in every environment, not only in
// Development.
builder.WebHost.UseStaticWebAssets();
builder.Services.AddRazorComponents().AddInteractiveServerComponents();
builder.Services.AddStudioServices(builder.Configuration);

var app = builder.Build();
app.UseAntiforgery();
app.MapStaticAssets();
app.MapRazorComponents<App>().AddInteractiveServerRenderMode();
app.Run();

namespace RSATMigrationFusion.Studio
{
    public static class StudioServices
    {
        /// <summary>
        /// The core service, one workbench per browser circuit, the feature options and the file
        /// dialogs, all from configuration (appsettings.json, command line, environment).
        /// </summary>
        public static IServiceCollection AddStudioServices(this IServiceCollection services, IConfiguration configuration)
        {
            services.TryAddSingleton(configuration);
            services.AddSingleton<MigrationService>();
            services.AddScoped<MigrationWorkbenchService>();
            services.AddSingleton(configuration.GetSection("StudioFeatures").Get<StudioFeatureOptions>() ?? new StudioFeatureOptions());
            services.AddSingleton<IFileDialogService>(new StandInFileDialogService(configuration["Studio:DialogFolder"]));
            return services;
        }
    }
}
