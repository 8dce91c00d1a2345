using System.Collections.Generic;
using Sydario.Logging.Models;

namespace Sydario.Logging.Interfaces
{
    /// <summary>
    /// æ—¥å¿—æ¶ˆè´¹è€…æŽ¥å£ - è´Ÿè´£æ—¥å¿—çš„å­˜å‚¨å’Œè®¿é—®ï¼Œæ”¯æŒæš‚åœåŠŸèƒ½
    /// </summary>
    public interface ILogConsumer
    {
        /// <summary>
        /// æ¶ˆè´¹è€…åç§°
        /// </summary>
        string Name { get; }

        /// <summary>
        /// æ˜¯å¦å¯ç”¨
        /// </summary>
        bool IsEnabled { get; set; }

        /// <summary>
        /// æ˜¯å¦æ”¯æŒå®žæ—¶æ›´æ–°ï¼ˆå¦‚è°ƒè¯•çª—å£ï¼‰
        /// </summary>
        bool SupportsRealTimeUpdates { get; }

        /// <summary>
        /// æ¶ˆè´¹å•æ¡æ—¥å¿—
        /// </summary>
        /// <param name="entry">æ—¥å¿—æ¡ç›®</param>
        void Consume(LogEntry entry);

        /// <summary>
        /// æ‰¹é‡æ¶ˆè´¹æ—¥å¿—
        /// </summary>
        /// <param name="entries">æ—¥å¿—æ¡ç›®é›†åˆ</param>
        void ConsumeBatch(IEnumerable<LogEntry> entries);

        /// <summary>
        /// è®¾ç½®æ¶ˆè´¹è¿‡æ»¤å™¨
        /// </summary>
        /// <param name="levelFilter">æ—¥å¿—çº§åˆ«è¿‡æ»¤</param>
        /// <param name="categoryFilter">æ—¥å¿—åˆ†ç±»è¿‡æ»¤</param>
        /// <param name="moduleFilter">æ¨¡å—è¿‡æ»¤</param>
        void SetFilters(LogLevel? levelFilter = null, LogCategory? categoryFilter = null, string? moduleFilter = null);

        /// <summary>
        /// åˆ·æ–°ç¼“å†²åŒº
        /// </summary>
        void Flush();

        /// <summary>
        /// é‡Šæ”¾èµ„æº
        /// </summary>
        void Dispose();
    }
}
