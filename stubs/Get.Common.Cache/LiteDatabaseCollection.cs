// Stand-in for the Get.Common.Cache library (not served by NuGet here): only the members the Invoicebox plug-in calls.
using LiteDB;

namespace Get.Common.Cache
{
    /// <summary>
    /// A named LiteDB collection of documents { _id: key, Value: value }.
    /// All calls are serialized on the owning <see cref="DataBase"/>'s lock, so it can be used from several threads.
    /// </summary>
    public class LiteDatabaseCollection<TKey, TValue>
    {
        private const string ValueField = "Value";

        private readonly ILiteCollection<BsonDocument> _collection;
        private readonly BsonMapper _mapper;
        private readonly object _sync;

        internal LiteDatabaseCollection(LiteDatabase database, string name, object sync)
        {
            _collection = database.GetCollection(name);
            _mapper = database.Mapper;
            _sync = sync;
        }

        /// <summary>Inserts the value under the key, or replaces the value already stored there.</summary>
        public void AddOrUpdate(TKey key, TValue value)
        {
            var document = new BsonDocument
            {
                ["_id"] = ToBson(key),
                [ValueField] = _mapper.Serialize(typeof(TValue), value),
            };
            lock (_sync)
            {
                _collection.Upsert(document);
            }
        }

        /// <summary>Removes the key; does nothing when it is absent.</summary>
        public void Remove(TKey key)
        {
            lock (_sync)
            {
                _collection.Delete(ToBson(key));
            }
        }

        public bool Contains(TKey key)
        {
            lock (_sync)
            {
                return _collection.FindById(ToBson(key)) != null;
            }
        }

        /// <summary>Returns the value stored under the key, or default when the key is absent.</summary>
        public TValue GetById(TKey key)
        {
            BsonDocument document;
            lock (_sync)
            {
                document = _collection.FindById(ToBson(key));
            }

            return document == null ? default : _mapper.Deserialize<TValue>(document[ValueField]);
        }

        private BsonValue ToBson(TKey key)
        {
            return _mapper.Serialize(typeof(TKey), key);
        }
    }
}
