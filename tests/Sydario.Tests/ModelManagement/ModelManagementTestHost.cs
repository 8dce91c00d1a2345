using Microsoft.Extensions.DependencyInjection;
using Sydario.ModelManagement.Interfaces;
using Sydario.ModelManagement.Services;
using Sydario.Tests.Ollama;
using WslContainerd.Logging.Abstractions;
using WslContainerd.Ollama;

namespace Sydario.Tests.ModelManagement;

/// <summary>
/// Registers the model-management services the way 006's AddApplicationServices does, with
/// ConfigDir/model-management under a temp folder, over the Ollama stand-in on 127.0.0.1:11434.
/// </summary>
internal sealed class ModelManagementTestHost : IDisposable
{
    private readonly bool _ownsRoot;
    public string Root { get; }
    public string ConfigPath => Path.Combine(Root, "config", "model-management");
    public ServiceProvider Services { get; }

    /// <param name="root">An earlier host's folder, to read back what it saved; null for a new temp folder.</param>
    public ModelManagementTestHost(string? root = null)
    {
        _ownsRoot = root == null;
        Root = root ?? Directory.CreateTempSubdirectory("sydario-mm-").FullName;
        var services = new ServiceCollection();
        services.AddSingleton<IWslContainerdLogger>(new TestLogger());
        // IOllamaService as 006 composes it; these jobs use only its HTTP side, not the container runtime.
        services.AddSingleton(new OllamaTestHost().Service);
        services.AddSingleton<IModelConfigurationService>(p =>
            new ModelConfigurationService(p.GetRequiredService<IWslContainerdLogger>(), ConfigPath));
        services.AddSingleton<IModelIntegrityService, ModelIntegrityService>();
        services.AddSingleton<IModelRecommendationService, ModelRecommendationService>();
        services.AddSingleton<IUserPreferencesService>(p =>
            new UserPreferencesService(p.GetRequiredService<IWslContainerdLogger>(), ConfigPath));
        services.AddSingleton<IDownloadHistoryService>(p =>
            new DownloadHistoryService(p.GetRequiredService<IWslContainerdLogger>(), ConfigPath));
        services.AddSingleton<IModelManagementService>(p => new ModelManagementService(
            p.GetRequiredService<IModelConfigurationService>(),
            p.GetRequiredService<IModelIntegrityService>(),
            p.GetRequiredService<IOllamaService>(),
            p.GetRequiredService<IUserPreferencesService>(),
            p.GetRequiredService<IWslContainerdLogger>()));
        services.AddSingleton<ICustomModelImportService>(p => new CustomModelImportService(
            p.GetRequiredService<IModelConfigurationService>(),
            p.GetRequiredService<IOllamaService>(),
            p.GetRequiredService<IWslContainerdLogger>()));
        Services = services.BuildServiceProvider();
    }

    public T Get<T>() where T : notnull => Services.GetRequiredService<T>();

    public void Dispose()
    {
        Services.Dispose();
        if (_ownsRoot)
        {
            try { Directory.Delete(Root, recursive: true); } catch (IOException) { }
        }
    }
}
