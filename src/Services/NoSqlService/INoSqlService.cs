/*
 * Entries are scoped by a collection name, which defaults to "main"; the permission filter, for
 * example, reads from "authToken".
 */
using MongoDB.Driver;

namespace GalbeLor.Helper.Services.NoSqlService
{
    /// <summary>
    /// Document database cache keyed by string, with an optional expiry.
    /// </summary>
    public interface INoSqlService
    {
        /// <summary>
        /// Returns the store's collection of values wrapped in SetObjectDto, whereas
        /// GetMongoCollection returns the collection of T itself.
        /// </summary>
        IMongoCollection<SetObjectDto<T>> GetMongoSetObjectCollection<T>(string collectionStr = "main") where T : class;
        IMongoCollection<T> GetMongoCollection<T>(string collectionStr = "main") where T : class;
        /// <summary>
        /// Unlike SetString, Set gives exseconds no default, so every caller must pass it, null
        /// included.
        /// </summary>
        Task<bool> Set<T>(string key, T value, int? exseconds, string collection = "main") where T : class;
        Task<bool> SetString(string key, string value, int? exseconds = null, string collection = "main");
        Task<T> Get<T>(string key, string collection = "main") where T : class;
        Task<string> GetString(string key, string collection = "main");
        Task<bool> KeyDelete(string key, string collection = "main");
    }
}
