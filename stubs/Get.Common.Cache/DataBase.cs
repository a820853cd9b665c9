// Stand-in for the Get.Common.Cache library (not served by NuGet here): only the members the Invoicebox plug-in calls.
using System;
using LiteDB;

namespace Get.Common.Cache
{
    /// <summary>A LiteDB file holding key/value collections.</summary>
    public class DataBase : IDisposable
    {
        private readonly LiteDatabase _database;
        private readonly object _sync = new object();

        /// <summary>Opens the LiteDB file at <paramref name="path"/>, creating it when it does not exist.</summary>
        public DataBase(string path)
        {
            _database = new LiteDatabase(new ConnectionString { Filename = path });
        }

        public LiteDatabaseCollection<TKey, TValue> CreateNewCollection<TKey, TValue>(string name)
        {
            return new LiteDatabaseCollection<TKey, TValue>(_database, name, _sync);
        }

        public void Dispose()
        {
            lock (_sync)
            {
                _database.Dispose();
            }
        }
    }
}
