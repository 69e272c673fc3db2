using LormeDor.Front.Plugin.LogusDiscount;
using LormeDor.Front.Plugin.LogusDiscount.DTOs;
using Resto.Front.Api;
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;

namespace LormeDor.Front.Plugin.LogusDiscount.WebApi.Helper
{
    /// <summary>
    /// Очередь запросов в API 
    /// </summary>
    public class ApiRequestQueue
    {
        /// <summary>
        /// Holds failed requests until the background loop resends them. Enqueue is called from
        /// other threads while the loop dequeues, so the queue is a ConcurrentQueue&lt;T&gt;.
        /// </summary>
        private ConcurrentQueue<RequestQueue> _queue { get; set; }

        public void Enqueue(RequestQueue request)
        {
            _queue.Enqueue(request);
        }

        // инициализация очереди 
        public ApiRequestQueue()
        {
            _queue = new ConcurrentQueue<RequestQueue>();
            StartProcessing();
        }

        // запускаем фоновый процесс обработчика очереди запросов 
        private void StartProcessing()
        {
            Task.Factory.StartNew(async () =>
            {
                // пока не закроем станцию!
                while (true)
                {
                    // Waits one minute before each pass, so a request enqueued just now is first
                    // resent about a minute later.
                    await Task.Delay(1000 * 60);

                    // The count is taken once so each pass tries every waiting request at most
                    // once. Requests put back during the pass are not retried until the next
                    // minute.
                    var queueCount = _queue.Count;

                    if (queueCount > 0)
                        PluginContext.Log.Info($"Queue size: {queueCount} items");

                    for (int i = 0; i < queueCount; i++)
                    {
                        _queue.TryDequeue(out var request);
                        try
                        {
                            if (!TrySendRequest(request))
                                _queue.Enqueue(request); // если опять не получилось отправить - то возвращаем запрос обратно в очередь
                        }
                        catch (Exception)
                        {
                            // An exception from sending counts as a failure. The request goes back
                            // to the tail of the queue, so one bad request cannot stop the loop.
                            _queue.Enqueue(request);
                        }
                    }
                }
            });
        }

        // эта функция будет вызваться фоновым процессом по обработки очереди
        private bool TrySendRequest(RequestQueue request)
        {
            // The cache entry is removed only after a successful resend, so a request that still
            // fails keeps its cached copy.
            if (!LogusPlugin.ApiClient.ResendQueueRequest(request))
                return false;
       
            LogusPlugin.QueueCache.Delete(request.CacheKey);
            return true;
        }
    }
}
