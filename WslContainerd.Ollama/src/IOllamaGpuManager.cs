namespace WslContainerd.Ollama;

/// <summary>宿主 GPU 探测（经 nvidia-smi）。</summary>
public interface IOllamaGpuManager
{
    Task<bool> CheckGpuSupportAsync();

    Task<string> GetGpuInfoAsync();
}
