namespace Jalnevia.SessionServer
{
    /// <summary>
    /// 缓存属性
    /// </summary>
    public struct CacheProperty
    {
        /// <summary>
        /// Being a struct, assignment copies every field; a default instance has a null Token.
        /// </summary>
        public long Id;
        /// <summary>
        /// 令牌
        /// </summary>
        public string Token;

        /// <summary>
        /// 失效时间
        /// </summary>
        public uint Expires;

        /// <summary>
        /// 数据总数
        /// </summary>
        public int DataTotal;
    }
}
