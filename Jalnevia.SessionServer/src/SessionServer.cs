/*
 * Implements the session channel on top of the static CacheManager shards. Every method hashes the
 * id to choose a shard, so all tokens of one id share a shard and its tokenList. Index operations
 * run under the shard's SyncObject. The data methods fetch the session's dictionary under that
 * lock, release it, then lock the dictionary itself for the read or write. An instance holds no
 * state, so Program can create one per call.
 */
using Jalnevia.Channels;
using System.Collections.Generic;

namespace Jalnevia.SessionServer
{
    public class SessionServer : ISessionChannel
    {
        /// <summary>
        /// When set, adding a session for an id first removes that id's other tokens.
        /// </summary>
        public static bool SINGLE_MODE = ConfigHelper.GetSettingAsBoolean("SingleMode", false);

        public bool AddSession(long id, string token)
        {
            int hashCode = HashHelper.GetHashCode(id);
            CacheManager cacheManager = Program.CacheManagers[hashCode % Program.HASH_POOL_SIZE];

            int result = 0;
            lock (cacheManager.SyncObject)
            {
                //如果是单一模式才踢出原先的
                if (SINGLE_MODE)
                {
                    // Iterating oldtokens while removing is sound because Remove replaces the
                    // tokenList array rather than editing it.
                    var oldtokens = cacheManager.GetTokens(id);
                    if (oldtokens != null)
                    {
                        foreach (string otoken in oldtokens)
                        {
                            cacheManager.Remove(id, otoken);
                        }
                    }
                }

                //写入新的
                result = cacheManager.Set(id, token);
            }

            // Set returns 1 or 2, so this is true whenever Set completes. Re-adding an existing
            // pair renews it and clears its data.
            return result != 0;
        }

        public bool RemoveSession(long id, string token)
        {
            int hashCode = HashHelper.GetHashCode(id);
            CacheManager cacheManager = Program.CacheManagers[hashCode % Program.HASH_POOL_SIZE];
            bool result = false;
            lock (cacheManager.SyncObject)
            {
                result = cacheManager.Remove(id, token);
            }
            return result;
        }

        /// <summary>
        /// Returns the number of tokens of the id that were actually removed.
        /// </summary>
        public int Kill(long id)
        {
            int hashCode = HashHelper.GetHashCode(id);
            CacheManager cacheManager = Program.CacheManagers[hashCode % Program.HASH_POOL_SIZE];
            int total = 0;
            lock (cacheManager.SyncObject)
            {
                var oldtokens = cacheManager.GetTokens(id);
                if (oldtokens != null)
                {
                    foreach (string otoken in oldtokens)
                    {
                        if (cacheManager.Remove(id, otoken)) total++;
                    }
                }
            }
            return total;
        }

        /// <summary>
        /// Returns the shard's own array, which is never edited in place, so callers can iterate it
        /// after the lock is released.
        /// </summary>
        public string[] GetTokens(long id)
        {
            int hashCode = HashHelper.GetHashCode(id);
            CacheManager cacheManager = Program.CacheManagers[hashCode % Program.HASH_POOL_SIZE];
            lock (cacheManager.SyncObject)
            {
                return cacheManager.GetTokens(id);
            }
        }


        /// <summary>
        /// False for an unknown pair or one already past expiry.
        /// </summary>
        public bool Refresh(long id, string token)
        {
            int hashCode = HashHelper.GetHashCode(id);
            CacheManager cacheManager = Program.CacheManagers[hashCode % Program.HASH_POOL_SIZE];
            bool result = false;
            lock (cacheManager.SyncObject)
            {
                result = cacheManager.Refresh(id, token);
            }
            return result;
        }

        /// <summary>
        /// False when the session is absent or the key is already present. append true creates the
        /// dictionary for a session without data.
        /// </summary>
        public bool AddData(long id, string token, string key, byte[] data)
        {
            int hashCode = HashHelper.GetHashCode(id);
            CacheManager cacheManager = Program.CacheManagers[hashCode % Program.HASH_POOL_SIZE];
            Dictionary<string, byte[]> datas = null;
            lock (cacheManager.SyncObject)
            {
                datas = cacheManager.GetData(id, token, true);
            }

            bool result = false;
            if (datas != null)
            {
                // The shard lock is already released, so concurrent data calls on one session are
                // serialized by locking the dictionary.
                lock (datas)
                {
                    //已存在的情况下不覆盖
                    if (!datas.ContainsKey(key))
                    {
                        datas.Add(key, data);
                        result = true;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Adds or overwrites the key; true whenever the session exists.
        /// </summary>
        public bool SetData(long id, string token, string key, byte[] data)
        {
            int hashCode = HashHelper.GetHashCode(id);
            CacheManager cacheManager = Program.CacheManagers[hashCode % Program.HASH_POOL_SIZE];
            Dictionary<string, byte[]> datas = null;
            lock (cacheManager.SyncObject)
            {
                datas = cacheManager.GetData(id, token, true);
            }

            bool result = false;
            if (datas != null)
            {
                lock (datas)
                {
                    if (datas.ContainsKey(key))
                    {
                        datas[key] = data;
                    }
                    else
                    {
                        datas.Add(key, data);
                    }
                }
                result = true;
            }

            return result;
        }

        /// <summary>
        /// append false so a read never allocates a dictionary. Returns null for a missing session
        /// or key.
        /// </summary>
        public byte[] GetData(long id, string token, string key)
        {
            int hashCode = HashHelper.GetHashCode(id);
            CacheManager cacheManager = Program.CacheManagers[hashCode % Program.HASH_POOL_SIZE];
            Dictionary<string, byte[]> datas = null;
            lock (cacheManager.SyncObject)
            {
                datas = cacheManager.GetData(id, token, false);
            }
            byte[] result = null;
            if (datas != null)
            {
                lock (datas)
                {
                    datas.TryGetValue(key, out result);
                }
            }
            return result;
        }

        /// <summary>
        /// Passes append true, so a session without data gets an empty dictionary, and the remove
        /// then returns false.
        /// </summary>
        public bool RemoveData(long id, string token, string key)
        {
            int hashCode = HashHelper.GetHashCode(id);
            CacheManager cacheManager = Program.CacheManagers[hashCode % Program.HASH_POOL_SIZE];
            Dictionary<string, byte[]> datas = null;
            lock (cacheManager.SyncObject)
            {
                datas = cacheManager.GetData(id, token, true);
            }

            bool result = false;
            if (datas != null)
            {
                lock (datas)
                {
                    result = datas.Remove(key);
                }
            }

            return result;
        }
    }
}
