using System.Collections.Generic;
using Sydario.Logging.Models;

namespace Sydario.Logging.Interfaces
{
    /// <summary>
    /// æ—¥å¿—ä¼ è¾“æŽ¥å£ - è´Ÿè´£æ—¥å¿—çš„ä¼ è¾“å’Œåˆ†å‘ï¼Œä¸éžé˜»å¡žä¸»æ¡†æž¶è¿è¡Œ
    /// </summary>
    public interface ILogTransport
    {
        /// <summary>
        /// ä¼ è¾“å™¨åç§°
        /// </summary>
        string Name { get; }

        /// <summary>
        /// æ˜¯å¦å¯ç”¨
        /// </summary>
        bool IsEnabled { get; set; }

        /// <summary>
        /// æœ€å°æ—¥å¿—çº§åˆ«
        /// </summary>
        LogLevel MinimumLevel { get; set; }

        /// <summary>
        /// å¼‚æ­¥ä¼ è¾“æ—¥å¿—æ¡ç›®
        /// </summary>
        /// <param name="entry">æ—¥å¿—æ¡ç›®</param>
        void Transport(LogEntry entry);

        /// <summary>
        /// å¼‚æ­¥ä¼ è¾“æ‰¹é‡æ—¥å¿—æ¡ç›®
        /// </summary>
        /// <param name="entries">å¤šä¸ªæ—¥å¿—æ¡ç›®</param>
        void TransportBatch(IEnumerable<LogEntry> entries);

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
