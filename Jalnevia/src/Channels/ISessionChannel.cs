namespace Jalnevia.Channels {
    /// <summary>
    /// The session calls that the session server serves and its client sends.
    /// </summary>
    public interface ISessionChannel {
        bool AddSession(long id, string token);
        bool RemoveSession(long id, string token);
        int Kill(long id);
        bool Refresh(long id, string token);
        string[] GetTokens(long id);
        bool AddData(long id, string token, string key, byte[] data);
        bool SetData(long id, string token, string key, byte[] data);
        byte[] GetData(long id, string token, string key);
        bool RemoveData(long id, string token, string key);
    }
}
