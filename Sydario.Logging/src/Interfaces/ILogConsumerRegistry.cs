using System.Collections.Generic;

namespace Sydario.Logging.Interfaces
{
    /// <summary>
    /// æ—¥å¿—æ¶ˆè´¹è€…æ³¨å†Œä¸­å¿ƒæŽ¥å£ - æä¾›æ¶ˆè´¹è€…çš„æ³¨å†Œã€å‘çŽ°å’Œç®¡ç†åŠŸèƒ½
    /// </summary>
    public interface ILogConsumerRegistry
    {
        /// <summary>
        /// æ³¨å†Œæ—¥å¿—æ¶ˆè´¹è€…
        /// </summary>
        /// <param name="consumer">æ—¥å¿—æ¶ˆè´¹è€…å®žä¾‹</param>
        void RegisterConsumer(ILogConsumer consumer);

        /// <summary>
        /// æ³¨é”€æ—¥å¿—æ¶ˆè´¹è€…
        /// </summary>
        /// <param name="name">æ¶ˆè´¹è€…åç§°</param>
        void UnregisterConsumer(string name);

        /// <summary>
        /// èŽ·å–æ‰€æœ‰æ³¨å†Œçš„æ¶ˆè´¹è€…
        /// </summary>
        /// <returns>æ¶ˆè´¹è€…é›†åˆ</returns>
        IEnumerable<ILogConsumer> GetAllConsumers();

        /// <summary>
        /// æ ¹æ®åç§°èŽ·å–æ¶ˆè´¹è€…
        /// </summary>
        /// <param name="name">æ¶ˆè´¹è€…åç§°</param>
        /// <returns>æ¶ˆè´¹è€…å®žä¾‹ï¼Œå¦‚æžœä¸å­˜åœ¨åˆ™è¿”å›žnull</returns>
        ILogConsumer? GetConsumer(string name);

        /// <summary>
        /// èŽ·å–æ”¯æŒç®¡ç†åŠŸèƒ½çš„æ¶ˆè´¹è€…
        /// </summary>
        /// <returns>æ”¯æŒç®¡ç†çš„æ¶ˆè´¹è€…é›†åˆ</returns>
        IEnumerable<ILogConsumerWithManagement> GetManagementConsumers();

        /// <summary>
        /// æ¸…ç©ºæ‰€æœ‰æ¶ˆè´¹è€…çš„æ—¥å¿—
        /// </summary>
        void ClearAllLogs();

        /// <summary>
        /// å¯¼å‡ºæ‰€æœ‰æ¶ˆè´¹è€…çš„æ—¥å¿—
        /// </summary>
        /// <param name="directory">å¯¼å‡ºç›®å½•</param>
        /// <param name="format">å¯¼å‡ºæ ¼å¼</param>
        void ExportAllLogs(string directory, string format = "json");

        /// <summary>
        /// èŽ·å–æ‰€æœ‰æ¶ˆè´¹è€…çš„ç»Ÿè®¡ä¿¡æ¯
        /// </summary>
        /// <returns>ç»Ÿè®¡ä¿¡æ¯å­—å…¸</returns>
        Dictionary<string, LogStatistics> GetAllStatistics();
    }
}
