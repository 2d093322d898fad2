/*
 * Generic key/value pair whose Key and Value can both be set, unlike the read-only
 * System.Collections.Generic struct of the same name.
 */
namespace CCVoice.Server.Entitys
{
    /// <summary>
    /// 通用类
    /// </summary>
    /// <typeparam name="TKey"></typeparam>
    /// <typeparam name="TValue"></typeparam>
    public class KeyValuePair<TKey, TValue>
    {
        /// <summary>
        /// Leaves Key and Value at their type defaults.
        /// </summary>
        public KeyValuePair() { }
        public KeyValuePair(TKey key, TValue value)
        {
            Key = key;
            Value = value;
        }
        public TKey Key { get; set; }
        public TValue Value { get; set; }

    }
}
