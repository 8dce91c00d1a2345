/*
 * Holds one nerdctl run's outcome: success flag, exit code, captured output and error text (empty
 * rather than null by default), and elapsed time.
 */
namespace WslContainerd.Net.Internal
{
    /// <summary>
    /// nerdctl 执行结果
    /// </summary>
    public class NerdctlResult
    {
        public bool Success { get; set; }
        public int ExitCode { get; set; }
        public string Output { get; set; } = string.Empty;
        public string Error { get; set; } = string.Empty;
        public TimeSpan ExecutionTime { get; set; }
    }
}
