/*
 * Exposes the WslContainerd.Ollama service through the app's own IOllamaService contract. Nearly
 * every method awaits the matching library call and returns its result unchanged. Model lookups
 * are copied into the app's OllamaModel type, and the status call keeps only the message.
 * Port-mapping repair is the one method that branches: when a connectivity guard was passed to the
 * constructor it handles the repair, otherwise the library's own fix runs. Both dependencies are
 * set once in the constructor and never reassigned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using WslContainerd.Ollama;
using Sydario.App.Services;
using Sydario.App.Services.HostConnectivity;

namespace Sydario.App.Infrastructure.Adapters
{
    /// <summary>
    /// 适配器：将 WslContainerd.Ollama 的功能适配到 Sydario
    /// </summary>
    public class OllamaAdapter : Sydario.App.Services.IOllamaService
    {
        /// <summary>
        /// The wrapped library service. Every member delegates to it, except FixPortMappingAsync
        /// when a guard is present.
        /// </summary>
        private readonly WslContainerd.Ollama.IOllamaService _ollamaService;
        // 修复走统一的"修复链"。
        // 可空以兼容旧调用点位（历史构造传单参）。
        private readonly IHostConnectivityGuard? _hostConnectivityGuard;

        /// <summary>
        /// The guard defaults to null, so a single-argument construction makes FixPortMappingAsync
        /// fall back to the library's own repair.
        /// </summary>
        public OllamaAdapter(
            WslContainerd.Ollama.IOllamaService ollamaService,
            IHostConnectivityGuard? hostConnectivityGuard = null)
        {
            _ollamaService = ollamaService;
            _hostConnectivityGuard = hostConnectivityGuard;
        }

        public async Task<bool> IsOllamaRunningAsync()
        {
            return await _ollamaService.IsRunningAsync();
        }

        public async Task<string?> GetOllamaVersionAsync()
        {
            return await _ollamaService.GetVersionAsync();
        }

        public async Task<bool> StartOllamaAsync(Action<string>? logCallback = null)
        {
            return await _ollamaService.StartAsync(logCallback);
        }

        public async Task<bool> StopOllamaAsync()
        {
            return await _ollamaService.StopAsync();
        }

        /// <summary>
        /// Returns the library status object's Message property as it is, which may be null if the
        /// library leaves it empty.
        /// </summary>
        public async Task<string?> GetOllamaStatusAsync()
        {
            var status = await _ollamaService.GetStatusAsync();
            // Only the message is returned; callers can't read the state from this string.
            return status.Message;
        }

        public async Task<bool> TestConnectionAsync()
        {
            return await _ollamaService.TestConnectionAsync();
        }

        public async Task<string?> GetServiceInfoAsync()
        {
            return await _ollamaService.GetServiceInfoAsync();
        }

        public async Task<string?> ListModelsAsync()
        {
            return await _ollamaService.ListModelsAsync();
        }

        /// <summary>
        /// Materialised with ToList so the caller gets a list it owns, not a deferred query over
        /// the library result.
        /// </summary>
        public async Task<List<Sydario.App.Services.OllamaModel>> GetDownloadedModelsAsync()
        {
            var models = await _ollamaService.GetDownloadedModelsAsync();
            // Copies each field into the app's own model type so callers don't depend on the
            // library's type.
            return models.Select(m => new Sydario.App.Services.OllamaModel
            {
                Name = m.Name,
                Size = m.Size,
                ModifiedAt = m.ModifiedAt,
                Digest = m.Digest,
                IsDownloaded = m.IsDownloaded,
                Status = m.Status
            }).ToList();
        }

        public async Task<bool> IsModelDownloadedAsync(string modelName)
        {
            return await _ollamaService.IsModelDownloadedAsync(modelName);
        }

        /// <summary>
        /// Unlike the model queries, this passes the library's DownloadProgressInfo type straight
        /// through to the caller, so callers of this method do depend on the library type.
        /// </summary>
        public async Task<bool> DownloadModelAsync(string modelName, Action<WslContainerd.Ollama.DownloadProgressInfo>? progressCallback = null)
        {
            return await _ollamaService.DownloadModelAsync(modelName, progressCallback);
        }

        public async Task<bool> DeleteModelAsync(string modelName)
        {
            return await _ollamaService.DeleteModelAsync(modelName);
        }

        public async Task<Sydario.App.Services.OllamaModel?> GetModelInfoAsync(string modelName)
        {
            var model = await _ollamaService.GetModelInfoAsync(modelName);
            // A missing model stays null instead of becoming an empty model.
            if (model == null) return null;

            // Uses the same field-by-field copy as GetDownloadedModelsAsync; a field added to one
            // mapping has to be added to the other, or the two methods will return differently
            // filled models.
            return new Sydario.App.Services.OllamaModel
            {
                Name = model.Name,
                Size = model.Size,
                ModifiedAt = model.ModifiedAt,
                Digest = model.Digest,
                IsDownloaded = model.IsDownloaded,
                Status = model.Status
            };
        }

        /// <summary>
        /// The temperature is forwarded as given, with 0.7f used when the caller omits it; the
        /// adapter does no range checking.
        /// </summary>
        public async Task<string?> GenerateSimpleTextAsync(string model, string prompt, float temperature = 0.7f)
        {
            return await _ollamaService.GenerateSimpleTextAsync(model, prompt, temperature);
        }

        public async Task<string?> ChatSimpleAsync(string model, string message, float temperature = 0.7f)
        {
            return await _ollamaService.ChatSimpleAsync(model, message, temperature);
        }

        /// <summary>
        /// This method returns no text itself. Chat output reaches the caller only through
        /// progressCallback, and the task finishes when the library call does.
        /// </summary>
        public async Task StreamChatAsync(string model, string message, Action<string> progressCallback, float temperature = 0.7f)
        {
            await _ollamaService.StreamChatAsync(model, message, progressCallback, temperature);
        }

        public async Task<bool> CheckGpuSupportAsync()
        {
            return await _ollamaService.CheckGpuSupportAsync();
        }

        public async Task<string?> GetGpuInfoAsync()
        {
            return await _ollamaService.GetGpuInfoAsync();
        }

        /// <summary>
        /// This always asks the library, even when a guard handles repair, so a check made after a
        /// guarded repair reflects the library's own view of the mapping.
        /// </summary>
        public async Task<bool> CheckPortMappingAsync()
        {
            return await _ollamaService.CheckPortMappingAsync();
        }

        /// <summary>
        /// As an example, a guard result with CanLaunch false and Outcome Repaired still returns
        /// true. A result with CanLaunch false and any other outcome returns false.
        /// </summary>
        public async Task<bool> FixPortMappingAsync()
        {
            // 优先走统一的"修复链"入口；未注入时回退到服务自身的端口修复。
            if (_hostConnectivityGuard is not null)
            {
                // Once a guard is injected, repair goes through it alone and the service's own
                // port fix is never called.
                var result = await _hostConnectivityGuard.RequestRepairAsync("Ollama FixPortMapping", null, true, true);
                // Success means the app can launch, the repair worked, or nothing needed repair;
                // any other outcome with CanLaunch false counts as failure.
                return result.CanLaunch
                    || result.Outcome == HostConnectivityOutcome.Repaired
                    || result.Outcome == HostConnectivityOutcome.Healthy;
            }

            // This is reached only when no guard was injected. The library's boolean is returned
            // unchanged.
            return await _ollamaService.FixPortMappingAsync();
        }

        /// <summary>
        /// Diagnostics always come from the library directly, whether or not a guard was injected.
        /// </summary>
        public async Task<string?> GetConnectionDiagnosticsAsync()
        {
            return await _ollamaService.GetConnectionDiagnosticsAsync();
        }
    }
}
