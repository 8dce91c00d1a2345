namespace Sydario.Logging.Models
{
    /// <summary>
    /// æ—¥å¿—ä¼ è¾“ç­–ç•¥æžšä¸¾
    /// </summary>
    public enum TransportStrategy
    {
        /// <summary>
        /// åŒæ­¥ä¼ è¾“ - ç«‹å³åŒæ­¥å¤„ç†ï¼ˆç”¨äºŽè°ƒè¯•çª—å£ç­‰éœ€è¦å³æ—¶æ›´æ–°çš„åœºæ™¯ï¼‰
        /// </summary>
        Synchronous,

        /// <summary>
        /// å¼‚æ­¥ä¼ è¾“ - å¼‚æ­¥å¤„ç†ï¼ˆç”¨äºŽæ–‡ä»¶å†™å…¥ç­‰å¯å»¶è¿Ÿçš„åœºæ™¯ï¼‰
        /// </summary>
        Asynchronous,

        /// <summary>
        /// æ‰¹é‡ä¼ è¾“ - æ‰¹é‡å¤„ç†ï¼ˆç”¨äºŽæ•°æ®åº“å†™å…¥ç­‰æ‰¹é‡åœºæ™¯ï¼‰
        /// </summary>
        Batched,

        /// <summary>
        /// æ™ºèƒ½ç­–ç•¥ - æ ¹æ®æ¶ˆè´¹è€…ç±»åž‹è‡ªåŠ¨é€‰æ‹©
        /// </summary>
        Smart
    }
}
