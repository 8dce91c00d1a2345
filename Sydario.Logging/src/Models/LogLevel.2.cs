namespace Sydario.Logging.Models
{
    /// <summary>
    /// æ—¥å¿—çº§åˆ«æžšä¸¾
    /// </summary>
    public enum LogLevel
    {
        /// <summary>
        /// è·Ÿè¸ªçº§åˆ« - æœ€è¯¦ç»†çš„æ—¥å¿—ä¿¡æ¯ï¼Œç”¨äºŽè·Ÿè¸ªç‰¹å®šäº‹ä»¶
        /// </summary>
        Trace,

        /// <summary>
        /// è°ƒè¯•çº§åˆ« - è°ƒè¯•ç›¸å…³çš„ä¿¡æ¯
        /// </summary>
        Debug,

        /// <summary>
        /// ä¿¡æ¯çº§åˆ« - ä¸€èˆ¬æ€§çš„ä¿¡æ¯æ¶ˆæ¯
        /// </summary>
        Info,

        /// <summary>
        /// è­¦å‘Šçº§åˆ« - è­¦å‘Šä¿¡æ¯ï¼Œéœ€è¦å…³æ³¨ä½†ä¸å½±å“åŠŸèƒ½
        /// </summary>
        Warning,

        /// <summary>
        /// é”™è¯¯çº§åˆ« - é”™è¯¯ä¿¡æ¯ï¼Œå¯èƒ½å½±å“åŠŸèƒ½
        /// </summary>
        Error,

        /// <summary>
        /// ä¸¥é‡çº§åˆ« - ä¸¥é‡é”™è¯¯ï¼Œå¯èƒ½å¯¼è‡´ç³»ç»Ÿä¸ç¨³å®š
        /// </summary>
        Critical
    }
}
