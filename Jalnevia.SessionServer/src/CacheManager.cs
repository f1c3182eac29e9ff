/*
 * Keeps one shard of sessions in a chained hash table built from parallel arrays, where each slot
 * holds a key made from id and token, its hash, a chain link, an expiry tick, the id, the token
 * and an optional data dictionary. Set, Refresh, Remove, GetData and GetProperty each hash the key
 * and walk that bucket's chain. New slots come from a free list threaded through nexts, or else
 * from lastIndex, and the arrays grow when full. tokenList mirrors the live slots so that all
 * tokens of an id can be found. Only CleanExpired takes SyncObject itself; the callers shown hold
 * it around the other methods.
 */
using System;
using System.Collections.Generic;

namespace Jalnevia.SessionServer
{
    class CacheManager
    {
        const int SIZE = 10000;
        /// <summary>
        /// Milliseconds (seconds times 1000), compared against differences of
        /// Environment.TickCount.
        /// </summary>
        readonly uint TIMEOUT;

        /// <summary>
        /// count is the number of live entries; lastIndex is the high-water mark, and every slot
        /// below it is either live or on the free list.
        /// </summary>
        int count, lastIndex;
        public int Count { get { return count; } }

        //最大重建容量
        int maxResetCapacity = 1280000;
        /// <summary>
        /// Bucket heads are stored as slot index plus one, so the array's default 0 means an empty
        /// bucket and subtracting one yields -1, which ends a chain walk.
        /// </summary>
        int[] buckets = new int[SIZE];
        int[] hashCodes = new int[SIZE];
        int[] nexts = new int[SIZE];
        string[] keys = new string[SIZE];
        uint[] expires = new uint[SIZE];
        long[] ids = new long[SIZE];
        string[] tokens = new string[SIZE];
        Dictionary<string, byte[]>[] datas = new Dictionary<string, byte[]>[SIZE];

        /// <summary>
        /// Maps each id to the tokens of its live slots. Arrays here are replaced by TokenHelper
        /// and not edited in place, so a caller may keep iterating an older array while entries are
        /// removed.
        /// </summary>
        Dictionary<long, string[]> tokenList = new Dictionary<long, string[]>();
        /// <summary>
        /// freeIndex heads a list of freed slots linked through nexts; -1 means the list is empty.
        /// </summary>
        int size = SIZE, freeIndex = -1;

        public readonly object SyncObject = new object();

        public CacheManager(uint timeoutSeconds)
        {
            TIMEOUT = timeoutSeconds * 1000;
            maxResetCapacity = ConfigHelper.GetSettingAsInt("MaxResetCapacity", maxResetCapacity);

            // The growth step must be at least the initial size, else the configuration is
            // rejected at construction.
            if (maxResetCapacity < SIZE)
                throw new ConfigException("MaxResetCapacity configuration invalid, limit " + SIZE + "+ ");
        }

        public bool Refresh(long id, string token)
        {
            string key = id + "-" + token;
            int hashCode = HashHelper.GetHashCode(key);
            // HashHelper clears the sign bit, so the remainder is a valid bucket index.
            int bucket = hashCode % size;
            uint ts = (uint)Environment.TickCount;
            for (int i = buckets[bucket] - 1; i >= 0; i = nexts[i])
            {
                if (hashCodes[i] == hashCode && keys[i] == key)
                {
                    //以剩余时间比较，TickCount 回绕（约49.7天）后依然成立
                    if (expires[i] - ts - 1 < TIMEOUT)
                    {
                        // Renewal sets a full window from now. Example: TIMEOUT 1,200,000 and 500
                        // ms left gives 499, which is below TIMEOUT, so the entry is renewed.
                        expires[i] = ts + TIMEOUT;
                        return true;
                    }
                    else
                    {
                        // An entry at or past its expiry is not revived. With expires equal to ts,
                        // 0 - 1 wraps to 4294967295, which is not below TIMEOUT. The slot stays
                        // until CleanExpired removes it.
                        return false;
                    }
                }
            }
            return false;
        }

        public bool Remove(long id, string token)
        {
            string key = id + "-" + token;
            int hashCode = HashHelper.GetHashCode(key);
            int bucket = hashCode % size;
            for (int i = buckets[bucket] - 1, last = -1; i >= 0; last = i, i = nexts[i])
            {
                if (hashCodes[i] == hashCode && keys[i] == key)
                {
                    // Unlinks slot i: at the head, the bucket takes the next index plus one;
                    // otherwise the previous slot skips over i.
                    if (last < 0) buckets[bucket] = nexts[i] + 1;
                    else nexts[last] = nexts[i];

                    string[] idTokens = null;
                    // Keeps tokenList in step. TokenHelper.Remove returns null when no token is
                    // left, and then the id is dropped entirely.
                    tokenList.TryGetValue(ids[i], out idTokens);
                    if (idTokens != null)
                    {
                        idTokens = TokenHelper.Remove(idTokens, this.tokens[i]);
                        if (idTokens == null || idTokens.Length == 0)
                            tokenList.Remove(ids[i]);
                        else
                            tokenList[ids[i]] = idTokens;
                    }

                    // expires 0 marks a free slot; CleanExpired skips such slots, and callers
                    // filter on Expires > 0.
                    hashCodes[i] = -1;
                    keys[i] = null;
                    datas[i] = null;
                    ids[i] = 0;
                    this.tokens[i] = null;
                    expires[i] = 0;
                    // Pushes the slot onto the free list so the next Set reuses it before
                    // advancing lastIndex.
                    nexts[i] = freeIndex;

                    count--;
                    // Once empty, no slot below lastIndex is live, so the free list is discarded
                    // and filling restarts at slot 0.
                    if (count == 0)
                    {
                        lastIndex = 0;
                        freeIndex = -1;
                    }
                    else
                    {
                        freeIndex = i;
                    }
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns 1 when the id-token pair already exists (its data is dropped and its expiry
        /// renewed) and 2 when a new slot is filled.
        /// </summary>
        public int Set(long id, string token)
        {
            string key = id + "-" + token;
            int hashCode = HashHelper.GetHashCode(key);
            int bucket = hashCode % size;
            for (int i = buckets[bucket] - 1; i >= 0; i = nexts[i])
            {
                if (hashCodes[i] == hashCode && keys[i] == key)
                {
                    datas[i] = null;
                    expires[i] = (uint)Environment.TickCount + TIMEOUT;
                    return 1;
                }
            }

            int index;
            if (freeIndex >= 0)
            {
                index = freeIndex;
                freeIndex = nexts[index];
            }
            else
            {
                // Growth happens only with an empty free list and every slot up to size used. The
                // bucket is recomputed because size has changed.
                if (lastIndex == size)
                {
                    ResetCapacity();
                    bucket = hashCode % size;
                }
                index = lastIndex;
                lastIndex++;
            }

            //set id deps token
            string[] idTokens = null;
            // Reached only for a new pair, so a token is appended once per id and matches exactly
            // one slot.
            if (tokenList.TryGetValue(id, out idTokens))
            {
                idTokens = TokenHelper.Append(idTokens, token);
                tokenList[id] = idTokens;
            }
            else
                tokenList.Add(id, new string[] { token });


            hashCodes[index] = hashCode;
            keys[index] = key;
            datas[index] = null;

            ids[index] = id;
            tokens[index] = token;

            // Prepends the slot to its bucket chain, storing the old head index and then setting
            // the head to index plus one.
            nexts[index] = buckets[bucket] - 1;
            expires[index] = (uint)Environment.TickCount + TIMEOUT;
            buckets[bucket] = index + 1;
            count++;

            return 2;
        }

        public string[] GetTokens(long id)
        {
            string[] idTokens = null;
            tokenList.TryGetValue(id, out idTokens);
            return idTokens;
        }

        void ResetCapacity()
        {
            // Doubles until half the size exceeds the cap, then grows linearly. With the default
            // 1,280,000, sizes double from 10,000 up to 5,120,000 and then grow by 1,280,000 each
            // time (6,400,000 next).
            int new_size = 0;
            //最大 maxResetCapacity 行
            if (size / 2 > maxResetCapacity) new_size = size + maxResetCapacity;
            else new_size = size * 2;

            //重新分配数组容量
            int[] n_hashCodes = new int[new_size];
            int[] n_nexts = new int[new_size];
            string[] n_keys = new string[new_size];
            uint[] n_expires = new uint[new_size];
            Dictionary<string, byte[]>[] n_datas = new Dictionary<string, byte[]>[new_size];
            long[] n_ids = new long[new_size];
            string[] n_tokens = new string[new_size];

            // Copying up to lastIndex is enough. Growth happens only when the free list is empty,
            // so every copied slot is live.
            Array.Copy(hashCodes, 0, n_hashCodes, 0, lastIndex);
            Array.Copy(nexts, 0, n_nexts, 0, lastIndex);
            Array.Copy(keys, 0, n_keys, 0, lastIndex);
            Array.Copy(expires, 0, n_expires, 0, lastIndex);
            Array.Copy(datas, 0, n_datas, 0, lastIndex);

            Array.Copy(ids, 0, n_ids, 0, lastIndex);
            Array.Copy(tokens, 0, n_tokens, 0, lastIndex);

            int[] n_buckets = new int[new_size];
            int bucket = 0;
            // Chains are rebuilt from scratch because hash % new_size places slots in different
            // buckets than before.
            for (int i = 0; i < lastIndex; i++)
            {
                bucket = n_hashCodes[i] % new_size;
                n_nexts[i] = n_buckets[bucket] - 1;
                n_buckets[bucket] = i + 1;
            }

            buckets = n_buckets;
            hashCodes = n_hashCodes;
            nexts = n_nexts;
            keys = n_keys;
            ids = n_ids;
            tokens = n_tokens;
            expires = n_expires;
            datas = n_datas;

            // size changes last, after all arrays are swapped, since lookups compute buckets from
            // it.
            size = new_size;
        }

        public int CleanExpired()
        {
            uint ts = (uint)Environment.TickCount;
            int total = 0;
            // Scans the whole capacity; slots above lastIndex still have expires 0 and are
            // skipped.
            for (int i = 0; i < size; i++)
            {
                // An unlocked first check avoids taking the lock for live slots. The
                // remaining-time-minus-one test catches both past expiry and expiry exactly now.
                if (expires[i] != 0 && expires[i] - ts - 1 >= TIMEOUT)
                {
                    lock (SyncObject)
                    {
                        //重新校验超时时间
                        if (expires[i] != 0 && expires[i] - ts - 1 >= TIMEOUT)
                        {
                            // Remove locates the slot again by its own id and token, unlinking and
                            // freeing slot i.
                            if (Remove(ids[i], tokens[i])) total++;
                        }
                    }
                }
            }
            return total;
        }

        /// <summary>
        /// Returns the slot's data dictionary, or null if the pair is absent. When append is set,
        /// an empty dictionary with capacity 2 is created on demand. Expiry is not checked here.
        /// </summary>
        public Dictionary<string, byte[]> GetData(long id, string token, bool append)
        {
            string key = id + "-" + token;
            int hashCode = HashHelper.GetHashCode(key);
            int bucket = hashCode % size;
            Dictionary<string, byte[]> _datas = null;
            for (int i = buckets[bucket] - 1; i >= 0; i = nexts[i])
            {
                if (hashCodes[i] == hashCode && keys[i] == key)
                {
                    _datas = datas[i];
                    if (append && _datas == null)
                    {
                        _datas = new Dictionary<string, byte[]>(2);
                        datas[i] = _datas;
                    }
                }
            }
            return _datas;
        }

        /// <summary>
        /// When the pair is not found, the default struct is returned with Expires 0, which callers
        /// use as the not-found signal.
        /// </summary>
        public CacheProperty GetProperty(long id, string token)
        {
            CacheProperty item = new CacheProperty();
            string key = id + "-" + token;
            int hashCode = HashHelper.GetHashCode(key);
            int bucket = hashCode % size;
            for (int i = buckets[bucket] - 1; i >= 0; i = nexts[i])
            {
                if (hashCodes[i] == hashCode && keys[i] == key)
                {
                    var _datas = datas[i];
                    item.Id = ids[i];
                    item.Token = tokens[i];
                    item.Expires = expires[i];
                    item.DataTotal = _datas == null ? 0 : _datas.Count;
                }
            }
            return item;
        }

        /// <summary>
        /// Walks slots from newest index down and stops at size entries. Freed slots are included
        /// with Expires 0 for callers to filter. The parameter hides the field of the same name.
        /// </summary>
        public CacheProperty[] GetLastProperty(int size)
        {
            List<CacheProperty> list = new List<CacheProperty>(size);

            Dictionary<string, byte[]> _datas;
            for (int i = lastIndex - 1; i >= 0; i--)
            {
                _datas = datas[i];
                CacheProperty item = new CacheProperty();
                item.Id = ids[i];
                item.Token = tokens[i];
                item.Expires = expires[i];
                item.DataTotal = _datas == null ? 0 : _datas.Count;
                list.Add(item);
                if (list.Count >= size) break;
            }

            return list.ToArray();
        }
    }
}
