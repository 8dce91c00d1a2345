using Sydario.Logging.Interfaces;

namespace Sydario.Logging.Engines
{
    /// <summary>
    /// æ—¥å¿—æŽ’åºå­—æ®µæžšä¸¾
    /// </summary>
    public enum LogSortField
    {
        /// <summary>
        /// æŒ‰æ—¶é—´æˆ³æŽ’åº
        /// </summary>
        Timestamp,

        /// <summary>
        /// æŒ‰çº§åˆ«æŽ’åº
        /// </summary>
        Level,

        /// <summary>
        /// æŒ‰æ¨¡å—æŽ’åº
        /// </summary>
        Module,

        /// <summary>
        /// æŒ‰åˆ†ç±»æŽ’åº
        /// </summary>
        Category
    }
}
