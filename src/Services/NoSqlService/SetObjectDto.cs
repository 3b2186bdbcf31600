/*
 * Shape of one stored key-value document: a MongoDB object id, the key, the value as text and an
 * optional expiry time, each written under a BSON field of the same name.
 */
using MongoDB.Bson;
using MongoDB.Bson.Serialization.Attributes;
using System;
using System.Runtime.Serialization;

namespace GalbeLor.Helper.Services.NoSqlService
{
    public class SetObjectDto<T> where T : class
    {
        [BsonId, DataMember]
        public ObjectId _id { get; set; }

        [BsonElement("AlpataKey"), DataMember]
        public string AlpataKey { get; set; }

        [BsonElement("AlpataValue"), DataMember]
        public string AlpataValue { get; set; }

        /// <summary>
        /// A null value means the entry never expires.
        /// </summary>
        [BsonElement("ExDate"), DataMember]
        public DateTime? ExDate { get; set; }
    }
}
