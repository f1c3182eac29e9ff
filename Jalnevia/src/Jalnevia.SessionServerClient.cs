/*
 * Client for a session server that stores tokens and keyed byte payloads per non-zero id. Each
 * byte-level method checks its arguments, then passes a command name, id.ToString() and its
 * remaining arguments to the inherited HashCommand and returns its typed result. The object
 * methods serialize or deserialize with the handler stored by the constructor, then go through the
 * byte-level methods, so they get the same checks. SessionServerClient exposes one shared instance
 * built with the configuration name "SessionServer".
 */
using System;
using Jalnevia.Channels;
using Jalnevia.Cs;

namespace Jalnevia {
    public abstract class SessionServerClientBase : Client, ISessionChannel {
        private IBinarySerializable binarySerializeHandler;
        public SessionServerClientBase(string configName) : base("SessionServer", configName) {
            // The handler is fixed once here; throwing on null means the object methods below
            // never run with a missing serializer.
            binarySerializeHandler = CreateSerializable();
            if (binarySerializeHandler == null) {
                throw new NullReferenceException("CreateSerializable method return null");
            }
        }

        /// <summary>
        /// Not virtual, so every subclass gets DataSerializable.DefaultInstance from this call in
        /// the constructor.
        /// </summary>
        protected IBinarySerializable CreateSerializable() {
            return DataSerializable.DefaultInstance;
        }

        public bool AddSession(long id, string token) {
            // A zero id is rejected before any command is sent; every id-taking method below
            // repeats this check.
            if (id == 0) {
                throw new ArgumentOutOfRangeException("id", "id no allow zero");
            }
            // For id 42 and token "t", HashCommand receives "AddSession", "42", 42 and "t".
            return HashCommand<bool>("AddSession", id.ToString(), id, token);
        }
        public bool RemoveSession(long id, string token) {
            if (id == 0) {
                throw new ArgumentOutOfRangeException("id", "id no allow zero");
            }
            return HashCommand<bool>("RemoveSession", id.ToString(), id, token);
        }
        public int Kill(long id) {
            if (id == 0) {
                throw new ArgumentOutOfRangeException("id", "id no allow zero");
            }
            // Unlike its neighbours this command returns an int, not a bool, and takes no token.
            return HashCommand<int>("Kill", id.ToString(), id);
        }
        public bool Refresh(long id, string token) {
            if (id == 0) {
                throw new ArgumentOutOfRangeException("id", "id no allow zero");
            }
            return HashCommand<bool>("Refresh", id.ToString(), id, token);
        }
        public string[] GetTokens(long id) {
            if (id == 0) {
                throw new ArgumentOutOfRangeException("id", "id no allow zero");
            }
            return HashCommand<string[]>("GetTokens", id.ToString(), id);
        }

        public bool AddData(long id, string token, string key, byte[] data) {
            if (id == 0) {
                throw new ArgumentOutOfRangeException("id", "id no allow zero");
            }
            // Only key is null-checked; token and data are passed on even when null.
            if (key == null) {
                throw new ArgumentNullException("key");
            }
            return HashCommand<bool>("AddData", id.ToString(), id, token, key, data);
        }

        public bool SetData(long id, string token, string key, byte[] data) {
            if (id == 0) {
                throw new ArgumentOutOfRangeException("id", "id no allow zero");
            }
            if (key == null) {
                throw new ArgumentNullException("key");
            }
            return HashCommand<bool>("SetData", id.ToString(), id, token, key, data);
        }

        public byte[] GetData(long id, string token, string key) {
            if (id == 0) {
                throw new ArgumentOutOfRangeException("id", "id no allow zero");
            }
            if (key == null) {
                throw new ArgumentNullException("key");
            }
            return HashCommand<byte[]>("GetData", id.ToString(), id, token, key);
        }

        public bool RemoveData(long id, string token, string key) {
            if (id == 0) {
                throw new ArgumentOutOfRangeException("id", "id no allow zero");
            }
            if (key == null) {
                throw new ArgumentNullException("key");
            }
            return HashCommand<bool>("RemoveData", id.ToString(), id, token, key);
        }

        public bool AddObject(long id, string token, string key, object obj) {
            // A null obj is sent as null data without calling the serializer.
            byte[] data = null;
            if (obj != null) {
                data = binarySerializeHandler.Serialize(obj);
            }
            return AddData(id, token, key, data);
        }

        public bool SetObject(long id, string token, string key, object obj) {
            byte[] data = null;
            if (obj != null) {
                data = binarySerializeHandler.Serialize(obj);
            }
            return SetData(id, token, key, data);
        }

        public object GetObject(Type type, long id, string token, string key) {
            // GetData performs the id and key checks, so a zero id throws here before any
            // deserialization.
            byte[] data = GetData(id, token, key);
            if (data == null) {
                // A null payload yields the type's default: GetObject(typeof(int), ...) returns a
                // boxed 0, while a reference type gets null.
                if (type.IsValueType) {
                    return Activator.CreateInstance(type);
                }
                return null;
            }
            return binarySerializeHandler.Deserialize(type, data);
        }
    }

    public class SessionServerClient : SessionServerClientBase, ISessionChannel {
        //构造函数
        private SessionServerClient()
            : base("SessionServer") {
        }
        /// <summary>
        /// The constructor is private, so this static field, created when the type is initialized,
        /// is the only instance code outside the class can reach.
        /// </summary>
        public static SessionServerClient Instance = new SessionServerClient();
    }
    
}
