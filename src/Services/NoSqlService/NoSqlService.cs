/*
 * Uses a MongoDB database named alpata as a key-value store with optional expiry. Each entry is a
 * SetObjectDto document holding a string key, the value as a string and an optional UTC expiry
 * time. Typed values are stored as JSON, and each entry lives in a named collection that defaults
 * to main. Set and SetString look the key up first and delete any live entry before inserting, so
 * they replace an entry rather than add beside it. Get and GetString treat an expired entry as
 * missing and delete it when it is read. Failures while opening a collection are rethrown as
 * AlpataException with the Mongo connection error code.
 */
using Alpata.Exceptions;

using Microsoft.Extensions.Configuration;

using MongoDB.Driver;

using GalbeLor.Helper.Services.Options;

using System;
using System.Threading.Tasks;
using GalbeLor.Helper;

namespace GalbeLor.Helper.Services.NoSqlService
{
    public class NoSqlService : INoSqlService
    {
        /// <summary>
        /// One client is created per service instance and reused by every collection call.
        /// </summary>
        private readonly MongoClient _mongoClient;

        public NoSqlService(IConfiguration configuration)
        {
            try
            {
                var mongourl = configuration["Alpata.Data:MongoUrl"] ?? "alpata-mongo";
                var mongoport = configuration["Alpata.Data:MongoPort"] ?? "27017";
                _mongoClient = new MongoClient($"mongodb://{mongourl}:{mongoport}");
            }
            catch (Exception)
            {
                throw new AlpataException<HelperHataKods>(HelperHataKods.MongoBaglantiSaglanamadi);
            }
        }

        public IMongoCollection<SetObjectDto<T>> GetMongoSetObjectCollection<T>(string collectionStr = "main") where T : class
        {
            try
            {
                var database = _mongoClient.GetDatabase("alpata");
                var col = database.GetCollection<SetObjectDto<T>>(collectionStr);
                return col;
            }
            catch (Exception)
            {
                throw new AlpataException<HelperHataKods>(HelperHataKods.MongoBaglantiSaglanamadi);
            }
        }

        public IMongoCollection<T> GetMongoCollection<T>(string collectionStr = "main") where T : class
        {
            try
            {
                var database = _mongoClient.GetDatabase("alpata");
                var col = database.GetCollection<T>(collectionStr);
                return col;
            }
            catch (Exception)
            {
                throw new AlpataException<HelperHataKods>(HelperHataKods.MongoBaglantiSaglanamadi);
            }
        }

        /// <summary>
        /// exseconds is a lifetime in seconds counted from now. For example, 60 gives an ExDate one
        /// minute ahead in UTC, while null stores no expiry, so the entry never lapses.
        /// </summary>
        public async Task<bool> Set<T>(string key, T value, int? exseconds, string collection = "main") where T : class
        {
            SetObjectDto<T> model = new()
            {
                AlpataKey = key,
                AlpataValue = System.Text.Json.JsonSerializer.Serialize(value),
                ExDate = exseconds != null ? DateTime.Now.AddSeconds(exseconds.Value).ToUniversalTime() : null
            };
            // This lookup also removes an already expired entry; it then returns null and no
            // second delete is issued.
            var item = await Get<T>(key, collection);
            if (item != null)
                await KeyDelete(key, collection);

            await GetMongoSetObjectCollection<T>(collection).InsertOneAsync(model);
            return true;
        }

        public async Task<bool> SetString(string key, string value, int? exseconds, string collection = "main")
        {
            SetObjectDto<string> model = new()
            {
                AlpataKey = key,
                AlpataValue = value,
                ExDate = exseconds != null ? DateTime.Now.AddSeconds(exseconds.Value).ToUniversalTime() : null
            };
            var item = await GetString(key, collection);
            if (item != null)
                await KeyDelete(key, collection);

            await GetMongoSetObjectCollection<string>(collection).InsertOneAsync(model);
            return true;
        }

        public async Task<T> Get<T>(string key, string collection = "main") where T : class
        {
            var _collection = GetMongoSetObjectCollection<T>(collection);
            var result = await _collection.Find(x => x.AlpataKey == key).FirstOrDefaultAsync();
            if (result == null)
                return null;
            // Both times are compared in UTC. For example, an entry written with exseconds 60
            // reads as missing once more than 60 seconds have passed since the Set.
            if (result.ExDate.HasValue && result.ExDate.Value.ToUniversalTime() < DateTime.Now.ToUniversalTime())
            {
                await KeyDelete(key, collection);
                return null;
            }
            // The stored JSON is turned back into T with System.Text.Json, the same serializer Set
            // used.
            return System.Text.Json.JsonSerializer.Deserialize<T>(result.AlpataValue);
        }

        /// <summary>
        /// Follows the same lookup and expiry rules as Get but returns the stored text unchanged.
        /// Reading a key written by Set therefore returns its JSON.
        /// </summary>
        public async Task<string> GetString(string key, string collection = "main")
        {
            var _collection = GetMongoSetObjectCollection<string>(collection);
            var result = await _collection.Find(x => x.AlpataKey == key).FirstOrDefaultAsync();
            if (result == null)
                return null;
            if (result.ExDate.HasValue && result.ExDate.Value.ToUniversalTime() < DateTime.Now.ToUniversalTime())
            {
                await KeyDelete(key, collection);
                return null;
            }
            return result.AlpataValue;
        }

        public async Task<bool> KeyDelete(string key, string collection = "main")
        {
            // The filter uses only the AlpataKey field, so it matches documents written by both
            // Set and SetString. DeleteOneAsync removes at most one matching document.
            var _collection = GetMongoSetObjectCollection<SetObjectDto<string>>(collection);
            await _collection.DeleteOneAsync(x => x.AlpataKey == key);
            return true;
        }
    }
}
