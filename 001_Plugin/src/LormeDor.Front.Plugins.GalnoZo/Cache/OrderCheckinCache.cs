/*
 * Keeps one checkin record per order (session id, photo, predicted photo and items to add) in a
 * thread-safe dictionary keyed by order id, and mirrors it to a JSON file in the plugin data
 * directory. The constructor reloads that file if it exists. Every Add, Update and Delete queues a
 * full rewrite of the file on a SerialQueue, so writes run one at a time in call order without
 * blocking the caller. When a cafe session opens, entries whose orders the front API no longer
 * finds are dropped. Dispose ends that subscription and then waits for the last queued write.
 */
using LormeDor.Front.Plugins.GalnoZo.WebApiClient.Dto;
using Newtonsoft.Json;
using Resto.Front.Api;
using Resto.Front.Api.Extensions;
using Resto.Front.Api.UI;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.IO;

namespace LormeDor.Front.Plugins.GalnoZo.Cache
{
    /// <summary>
    /// Value stored per order; Newtonsoft writes the Photo bytes to the file as a base64 string.
    /// </summary>
    public class OrderCheckin
    {
        public Guid SessionId { get; set; }

        public byte[] Photo { get; set; } = null;

        public string PredictPhoto { get; set; } = null;

        /// <summary>
        /// Not written to the file, so after a reload the initializer leaves this as an empty list
        /// and items held here do not survive a restart.
        /// </summary>
        [JsonIgnore]
        public List<ApiOrderItem> ItemsToAdd { get; set; } = new List<ApiOrderItem>();
    }

    public class OrderCheckinCache : IDisposable
    {
        private readonly string FileName;

        private readonly string _cacheFilePath;

        private readonly IDisposable _subscription;

        /// <summary>
        /// Declared with the interface type, so Add and Remove below go through
        /// ConcurrentDictionary's IDictionary members; Add throws ArgumentException on a duplicate
        /// key.
        /// </summary>
        private readonly IDictionary<Guid, OrderCheckin> _dictionary = new ConcurrentDictionary<Guid, OrderCheckin>(); 

        /// <summary>
        /// Runs the file writes in order on background tasks.
        /// </summary>
        private readonly SerialQueue queue = new SerialQueue();

        public OrderCheckinCache(string fileName)
        {
            // For example "checkins" becomes "checkins.json".
            FileName = fileName+".json";

            _cacheFilePath = Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), FileName);
            if (File.Exists(_cacheFilePath))
            {
                PluginContext.Log.Info($"Загрузка кэша чекинов из файла {_cacheFilePath}...");
                // If the file cannot be parsed, the exception leaves the constructor and no cache
                // is built; on success this reassigns the field set by its initializer, which a
                // readonly field allows inside a constructor.
                var dict = JsonConvert.DeserializeObject<Dictionary<Guid, OrderCheckin>>(File.ReadAllText(_cacheFilePath));
                _dictionary = new ConcurrentDictionary<Guid, OrderCheckin>(dict.ToDictionary(t => t.Key, t => t.Value));
            }

            // Kept so Dispose can unsubscribe.
            _subscription = PluginContext.Notifications.SubscribeOnCafeSessionOpening(ClearOnCafeOpening);

            PluginContext.Log.Info("OrderCheckinCache constructed");
        }

        public void Dispose()
        {
            _subscription.Dispose();
            // Blocks until the last queued write has finished.
            queue.Dispose();
        }

        public bool Contains(Guid orderId)
        {
            return _dictionary.ContainsKey(orderId);
        }

        public void Add(Guid orderId, OrderCheckin checkin)
        {
            // The check and the insert are separate steps; if another thread adds the same id in
            // between, the dictionary's own Add throws ArgumentException as well.
            if (Contains(orderId))
                throw new ArgumentException($"{nameof(orderId)} with value {orderId} already exists in cache.");

            _dictionary.Add(orderId, checkin);
            // Queues the write and returns at once; the file catches up when the queue reaches it.
            SerializeCacheToFileAsync();

            PluginContext.Log.Info($"К заказу {orderId} привязана сессия {checkin.SessionId}");
        }

        public void Update(Guid orderId, OrderCheckin checkin)
        {
            if (!Contains(orderId))
                throw new ArgumentException($"{nameof(orderId)} with value {orderId} not exists in cache.");

            // Replaces the whole OrderCheckin object rather than merging fields.
            _dictionary[orderId] = checkin;
            SerializeCacheToFileAsync();

            PluginContext.Log.Info($"В заказе {orderId} изменён чекин. Session Id: {checkin.SessionId}");
        }

        public void Delete(Guid orderId)
        {
            if (!Contains(orderId))
                throw new ArgumentException($"{nameof(orderId)} with value {orderId} not exists in cache.");

            _dictionary.Remove(orderId);
            SerializeCacheToFileAsync();

            PluginContext.Log.Info($"Очищена информация о чекине из заказа {orderId}.");
        }

        /// <summary>
        /// Unlike TryGetById, a missing id throws ArgumentException instead of returning false.
        /// </summary>
        public OrderCheckin GetById(Guid orderId)
        {
            if (!Contains(orderId))
                throw new ArgumentException($"{nameof(orderId)} with value {orderId} not exists in cache.");

            return _dictionary[orderId];
        }

        public bool TryGetById(Guid orderId, out OrderCheckin info)
        {
            // On a miss info is null.
            return _dictionary.TryGetValue(orderId, out info);
        }

        /// <summary>
        /// Linear scan over all entries: Any tests for a match and First scans again to take it. If
        /// several orders share a session id, the one returned depends on the dictionary's
        /// enumeration order.
        /// </summary>
        public bool TryGetOrderIdBySessionId(Guid sessionId, out Guid? orderId)
        {
            if (_dictionary.Any(ch => ch.Value.SessionId == sessionId))
            {
                var res = _dictionary.First(ch => ch.Value.SessionId == sessionId);
                orderId = res.Key;
                return true;
            }
            // orderId is null exactly when the method returns false.
            orderId = null;
            return false;
        }

        public void AddOrUpdate(Guid orderId, OrderCheckin checkin)
        {
            // Only AddOrUpdate rejects a null checkin; Add would store null and then fail reading
            // checkin.SessionId for its log line.
            if (checkin == null) throw new ArgumentNullException(nameof(checkin));
            
            if (Contains(orderId))
            {
                Update(orderId, checkin);
            }
            else
            {
                Add(orderId, checkin);
            }
        }

        /// <summary>
        /// Runs on every cafe session opening and prunes stale entries rather than removing all of
        /// them.
        /// </summary>
        private void ClearOnCafeOpening(IReceiptPrinter printer, IViewManager viewManager)
        {
            PluginContext.Log.Info("Удаление кэш файла для чекинов (открытие кассовой смены).");
            ClearWhatNeeded();
        }

        /// <summary>
        /// Удалить все чекины.
        /// </summary>
        private void Clear()
        {
            _dictionary.Clear();
            File.Delete(_cacheFilePath);
        }

        /// <summary>
        /// Удалить из кэша чекины тех заказов, которые не существуют. Т.е. очистить кэш от удалённых заказов.
        /// </summary>
        private void ClearWhatNeeded()
        {
            // ToList takes a snapshot so Delete can remove entries while looping. Each Delete
            // queues its own write and one more is queued after the loop, so three stale orders
            // lead to four rewrites.
            foreach (var checkin in _dictionary.ToList())
            {
                // A null result means the front API no longer knows the order.
                if (PluginContext.Operations.TryGetOrderById(checkin.Key) == null)
                {
                    Delete(checkin.Key);
                }
            }
            SerializeCacheToFileAsync();
        }

        private void SerializeCacheToFileAsync()
        {
            queue.Enqueue(() =>
            {
                // Serializes the dictionary when the queued action runs, not when it was queued,
                // so several queued writes in a row may all store the latest state;
                // ConcurrentDictionary allows this enumeration while other threads change it.
                File.WriteAllText(_cacheFilePath, JsonConvert.SerializeObject(_dictionary));
            });
        }
    }
}
