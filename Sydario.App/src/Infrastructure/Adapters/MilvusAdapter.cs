/*
 * Implements the app's Milvus service interface by forwarding each call to a WslContainerd.Milvus
 * service passed to the constructor. Each method awaits the inner call and returns its result
 * unchanged, except the status method, which reduces the inner status object to its message text.
 * The adapter keeps no state beyond the wrapped service reference.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using WslContainerd.Milvus;
using Sydario.App.Services;

namespace Sydario.App.Infrastructure.Adapters
{
    /// <summary>
    /// 适配器：将 WslContainerd.Milvus 的功能适配到 Sydario
    /// </summary>
    public class MilvusAdapter : Sydario.App.Services.IMilvusService
    {
        private readonly WslContainerd.Milvus.IMilvusService _milvusService;

        public MilvusAdapter(WslContainerd.Milvus.IMilvusService milvusService)
        {
            _milvusService = milvusService;
        }

        public async Task<bool> IsMilvusRunningAsync()
        {
            return await _milvusService.IsRunningAsync();
        }

        public async Task<string?> GetMilvusVersionAsync()
        {
            return await _milvusService.GetVersionAsync();
        }

        public async Task<bool> StartMilvusAsync(Action<string>? logCallback = null)
        {
            return await _milvusService.StartAsync(logCallback);
        }

        public async Task<bool> StopMilvusAsync()
        {
            return await _milvusService.StopAsync();
        }

        public async Task<string?> GetMilvusStatusAsync()
        {
            // Only the Message of the inner status is passed on, so callers lose the state value
            // it carries.
            var status = await _milvusService.GetStatusAsync();
            return status.Message;
        }

        public async Task<bool> TestConnectionAsync()
        {
            return await _milvusService.TestConnectionAsync();
        }

        public async Task<string?> GetDatabaseInfoAsync()
        {
            // The database info comes from the inner service's general service-info call.
            return await _milvusService.GetServiceInfoAsync();
        }
    }
}
