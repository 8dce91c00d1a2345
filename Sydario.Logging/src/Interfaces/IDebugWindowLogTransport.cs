using Sydario.Logging.Models;

namespace Sydario.Logging.Interfaces
{
    /// <summary>
    /// è°ƒè¯•çª—å£æ—¥å¿—ä¼ è¾“æŽ¥å£ - æ”¯æŒGUIç®¡ç†
    /// </summary>
    public interface IDebugWindowLogTransport : ILogTransport
    {
        /// <summary>
        /// è®¾ç½®è°ƒè¯•çª—å£å®žä¾‹
        /// </summary>
        /// <param name="debugWindow">è°ƒè¯•çª—å£å®žä¾‹</param>
        void SetDebugWindow(object debugWindow);

        /// <summary>
        /// èŽ·å–æ˜¯å¦æ”¯æŒå®žæ—¶GUIæ›´æ–°
        /// </summary>
        bool SupportsRealTimeUpdates { get; }

        /// <summary>
        /// è®¾ç½®è¿‡æ»¤æ¡ä»¶
        /// </summary>
        /// <param name="levelFilter">æ—¥å¿—çº§åˆ«è¿‡æ»¤</param>
        /// <param name="categoryFilter">æ—¥å¿—åˆ†ç±»è¿‡æ»¤</param>
        /// <param name="moduleFilter">æ¨¡å—è¿‡æ»¤</param>
        void SetFilters(LogLevel? levelFilter = null, LogCategory? categoryFilter = null, string? moduleFilter = null);

        /// <summary>
        /// æ¸…ç©ºè°ƒè¯•çª—å£æ—¥å¿—
        /// </summary>
        void ClearLogs();

        /// <summary>
        /// å¯¼å‡ºæ—¥å¿—
        /// </summary>
        /// <param name="filePath">å¯¼å‡ºæ–‡ä»¶è·¯å¾„</param>
        /// <param name="format">å¯¼å‡ºæ ¼å¼ (json, text, csv)</param>
        void ExportLogs(string filePath, string format = "json");
    }
}
