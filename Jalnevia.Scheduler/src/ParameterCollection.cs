using System;
using System.Collections;
using System.Collections.Generic;

namespace Jalnevia.Scheduler
{
    /// <summary>
    /// 参数项的集合
    /// </summary>
    public class ParameterCollection:IEnumerable<KeyValuePair<string,string>>
    {
        /// <summary>
        /// One-way switch: once SetAsReadonly sets it, nothing here clears it.
        /// </summary>
        private bool _Readonly;
        private Dictionary<string, string> dictionary;

        internal ParameterCollection()
        {
            dictionary = new Dictionary<string, string>();
        }        

        /// <summary>
        /// 参数个数
        /// </summary>
        public int Count
        {
            get { return dictionary.Count; }
        }

        /// <summary>
        /// 获取或设置一个参数
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public string this[string key]
        {
            // Returns null for a missing key instead of throwing.
            get
            {
                string value;
                dictionary.TryGetValue(key, out value);
                return value;
            }
            set
            {
                // After SetAsReadonly, both adding and overwriting keys fail here.
                if(_Readonly) throw new Exception("集合已被设置为只读");
                dictionary[key] = value;
            }
        }

        /// <summary>
        /// 设置该集合为只读
        /// </summary>
        public void SetAsReadonly()
        {
            this._Readonly = true;
        }

        /// <summary>
        /// 获取指定的配置项并转换为特定的类型，如果转换类型失败将抛出异常。
        /// </summary>
        /// <exception cref="System.FormatException">The value of value does not consist of an optional sign followed by a sequence of digits (0 through 9).
        ///-or-value represents a number that is out of the range of the Int32 type.</exception>
        /// <exception cref="System.OverflowException">value represents a number that is greater than 2147483647 or less than -2147483648.</exception>
        /// <exception cref="System.ArgumentNullException">value is null.</exception>
        /// <exception cref="System.ArgumentOutOfRangeException">conversionType is not one of the types supported by this method.</exception>
        /// <exception cref="System.InvalidCastException">This conversion is not supported. -or-value is null and typeis a value type.</exception>
        /// <typeparam name="T"></typeparam>
        /// <param name="key"></param>
        /// <returns></returns>
        public T GetValue<T>(string key)
        {
            // Unlike the indexer, a missing key throws KeyNotFoundException here.
            string s = dictionary[key];
            // ChangeType uses the current culture, so decimal and date strings parse by machine
            // settings.
            return (T)Convert.ChangeType(s, typeof(T));
        }

        /// <summary>
        /// 获取指定的配置项并转换为特定的类型，如果指定的配置项不存在或转换失败则返回指定的默认值。(且不触发异常)
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="key"></param>
        /// <param name="defaultValue"></param>
        /// <returns></returns>
        public T GetValue<T>(string key,T defaultValue)
        {
            string s;
            if (dictionary.TryGetValue(key, out s))
            {
                try
                {
                    // Any conversion error is swallowed and the default returned; a key stored as
                    // null still yields null for reference types.
                    return (T)Convert.ChangeType(s, typeof(T));
                }
                catch
                {
                }

            }
            return defaultValue;
        }

        /// <summary>
        /// 返回循环访问泛型字典的枚举数
        /// </summary>
        /// <returns></returns>
        public IEnumerator<KeyValuePair<string, string>> GetEnumerator()
        {
            // Changing the collection while enumerating makes the enumerator throw.
            return dictionary.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return dictionary.GetEnumerator();
        }

        /// <summary>
        /// 返回表示当前对象的字符串
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            // An empty collection gives an empty string, not an empty JSON object.
            if (this.dictionary.Count>0)
            {
                return JsonHelper.Serialize(this.dictionary, false);
            }
            return string.Empty;
        }


    }
}
