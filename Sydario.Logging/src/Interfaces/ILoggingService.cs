using System;
using System.Collections.Generic;
using Sydario.Logging.Models;

namespace Sydario.Logging.Interfaces
{
    /// <summary>
    /// æ—¥å¿—æœåŠ¡æŽ¥å£
    /// </summary>
    public interface ILoggingService
    {
        /// <summary>
        /// è®°å½•ç®€æ´æ—¥å¿—
        /// </summary>
        /// <param name="message">æ—¥å¿—æ¶ˆæ¯</param>
        void Log(string message);

        /// <summary>
        /// è®°å½•è·Ÿè¸ªæ—¥å¿—
        /// </summary>
        /// <param name="message">æ—¥å¿—æ¶ˆæ¯</param>
        /// <param name="args">æ ¼å¼åŒ–å‚æ•°</param>
        void LogTrace(string message, params object[] args);

        /// <summary>
        /// è®°å½•è°ƒè¯•æ—¥å¿—
        /// </summary>
        /// <param name="message">æ—¥å¿—æ¶ˆæ¯</param>
        /// <param name="args">æ ¼å¼åŒ–å‚æ•°</param>
        void LogDebug(string message, params object[] args);

        /// <summary>
        /// è®°å½•ä¿¡æ¯æ—¥å¿—
        /// </summary>
        /// <param name="message">æ—¥å¿—æ¶ˆæ¯</param>
        /// <param name="args">æ ¼å¼åŒ–å‚æ•°</param>
        void LogInfo(string message, params object[] args);

        /// <summary>
        /// è®°å½•è­¦å‘Šæ—¥å¿—
        /// </summary>
        /// <param name="message">æ—¥å¿—æ¶ˆæ¯</param>
        /// <param name="args">æ ¼å¼åŒ–å‚æ•°</param>
        void LogWarning(string message, params object[] args);

        /// <summary>
        /// è®°å½•é”™è¯¯æ—¥å¿—
        /// </summary>
        /// <param name="message">æ—¥å¿—æ¶ˆæ¯</param>
        /// <param name="args">æ ¼å¼åŒ–å‚æ•°</param>
        void LogError(string message, params object[] args);

        /// <summary>
        /// è®°å½•é”™è¯¯æ—¥å¿—ï¼ˆå¸¦å¼‚å¸¸ï¼‰
        /// </summary>
        /// <param name="exception">å¼‚å¸¸å¯¹è±¡</param>
        /// <param name="message">æ—¥å¿—æ¶ˆæ¯</param>
        /// <param name="args">æ ¼å¼åŒ–å‚æ•°</param>
        void LogError(Exception exception, string message, params object[] args);

        /// <summary>
        /// è®°å½•ä¸¥é‡é”™è¯¯æ—¥å¿—
        /// </summary>
        /// <param name="message">æ—¥å¿—æ¶ˆæ¯</param>
        /// <param name="args">æ ¼å¼åŒ–å‚æ•°</param>
        void LogCritical(string message, params object[] args);

        /// <summary>
        /// è®°å½•ä¸¥é‡é”™è¯¯æ—¥å¿—ï¼ˆå¸¦å¼‚å¸¸ï¼‰
        /// </summary>
        /// <param name="exception">å¼‚å¸¸å¯¹è±¡</param>
        /// <param name="message">æ—¥å¿—æ¶ˆæ¯</param>
        /// <param name="args">æ ¼å¼åŒ–å‚æ•°</param>
        void LogCritical(Exception exception, string message, params object[] args);

        /// <summary>
        /// è®°å½•å¥åº·æ£€æŸ¥æ—¥å¿—
        /// </summary>
        /// <param name="serviceName">æœåŠ¡åç§°</param>
        /// <param name="checkType">æ£€æŸ¥ç±»åž‹</param>
        /// <param name="isHealthy">æ˜¯å¦å¥åº·</param>
        /// <param name="duration">æ£€æŸ¥è€—æ—¶</param>
        /// <param name="details">è¯¦ç»†ä¿¡æ¯</param>
        /// <param name="metrics">æŒ‡æ ‡æ•°æ®</param>
        void LogHealthCheck(string serviceName, string checkType, bool isHealthy, TimeSpan duration, 
            string details = "", Dictionary<string, object>? metrics = null);

        /// <summary>
        /// è®°å½•æ€§èƒ½æ—¥å¿—
        /// </summary>
        /// <param name="operationName">æ“ä½œåç§°</param>
        /// <param name="duration">æ‰§è¡Œæ—¶é—´</param>
        /// <param name="isSuccess">æ˜¯å¦æˆåŠŸ</param>
        /// <param name="metrics">æ€§èƒ½æŒ‡æ ‡</param>
        /// <param name="resourceUsage">èµ„æºä½¿ç”¨æƒ…å†µ</param>
        void LogPerformance(string operationName, TimeSpan duration, bool isSuccess, 
            Dictionary<string, object>? metrics = null, Dictionary<string, object>? resourceUsage = null);

        /// <summary>
        /// è®¾ç½®æ¨¡å—åç§°
        /// </summary>
        /// <param name="moduleName">æ¨¡å—åç§°</param>
        void SetModule(string moduleName);

        /// <summary>
        /// è®¾ç½®æ“ä½œID
        /// </summary>
        /// <param name="operationId">æ“ä½œID</param>
        void SetOperationId(string operationId);

        /// <summary>
        /// è®¾ç½®ç”¨æˆ·ID
        /// </summary>
        /// <param name="userId">ç”¨æˆ·ID</param>
        void SetUserId(string userId);

        /// <summary>
        /// æ·»åŠ å…ƒæ•°æ®
        /// </summary>
        /// <param name="key">é”®</param>
        /// <param name="value">å€¼</param>
        void AddMetadata(string key, object value);

        /// <summary>
        /// æ¸…ç©ºå…ƒæ•°æ®
        /// </summary>
        void ClearMetadata();

        /// <summary>
        /// èŽ·å–æ—¥å¿—åŽ†å²è®°å½•
        /// </summary>
        /// <returns>æ—¥å¿—æ¡ç›®é›†åˆ</returns>
        List<LogEntry> GetLogHistory();

        /// <summary>
        /// æ¸…ç©ºæ—¥å¿—åŽ†å²è®°å½•
        /// </summary>
        void ClearLogHistory();
    }
}
