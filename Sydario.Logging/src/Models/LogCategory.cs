namespace Sydario.Logging.Models
{
    /// <summary>
    /// æ—¥å¿—åˆ†ç±»æžšä¸¾
    /// </summary>
    public enum LogCategory
    {
        /// <summary>
        /// æ ‡å‡†æ—¥å¿— - å¸¸è§„ä¿¡æ¯è®°å½•
        /// </summary>
        Standard,

        /// <summary>
        /// å¥åº·æ£€æŸ¥æ—¥å¿— - ç³»ç»Ÿå¥åº·çŠ¶æ€ç›¸å…³
        /// </summary>
        HealthCheck,

        /// <summary>
        /// æ€§èƒ½æ—¥å¿— - æ€§èƒ½ç›‘æŽ§å’Œç»Ÿè®¡
        /// </summary>
        Performance,

        /// <summary>
        /// ç”¨æˆ·äº¤äº’æ—¥å¿— - ç”¨æˆ·æ“ä½œå’Œè¡Œä¸ºè®°å½•
        /// </summary>
        UserInteraction,

        /// <summary>
        /// ç³»ç»ŸçŠ¶æ€æ—¥å¿— - ç³»ç»ŸçŠ¶æ€å˜åŒ–è®°å½•
        /// </summary>
        SystemStatus
    }
}
