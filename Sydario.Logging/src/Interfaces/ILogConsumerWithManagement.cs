using System.Collections.Generic;
using Sydario.Logging.Models;

namespace Sydario.Logging.Interfaces
{
    /// <summary>
    /// å…·æœ‰ç®¡ç†åŠŸèƒ½çš„æ—¥å¿—æ¶ˆè´¹è€…æŽ¥å£ - ç”¨äºŽè°ƒè¯•çª—å£ç­‰ç®¡ç†åœºæ™¯
    /// </summary>
    public interface ILogConsumerWithManagement : ILogConsumer
    {
        /// <summary>
        /// æ¸…ç©ºæ—¥å¿—
        /// </summary>
        void ClearLogs();

        /// <summary>
        /// å¯¼å‡ºæ—¥å¿—
        /// </summary>
        /// <param name="filePath">å¯¼å‡ºæ–‡ä»¶è·¯å¾„</param>
        /// <param name="format">å¯¼å‡ºæ ¼å¼ (json, text, csv)</param>
        void ExportLogs(string filePath, string format = "json");

        /// <summary>
        /// èŽ·å–æ¶ˆè´¹è€…ç»Ÿè®¡ä¿¡æ¯
        /// </summary>
        /// <returns>ç»Ÿè®¡ä¿¡æ¯</returns>
        LogStatistics GetStatistics();

        /// <summary>
        /// èŽ·å–æœ€è¿‘çš„æ—¥å¿—å†å²
        /// </summary>
        /// <param name="maxCount">æœ€å¤§æ•°é‡</param>
        /// <returns>æ—¥å¿—å†å²</returns>
        IEnumerable<LogEntry> GetLogHistory(int maxCount = 1000);
    }
}
