/*
 * Keeps a local LiteDB file of data that could not be delivered: closed-order payloads in two
 * collections keyed by order id, per-terminal session data keyed by terminal id, and error
 * responses. Callers fill it through the public methods. A one-minute timer runs ResendOrders,
 * which reads only the strong-alcohol collection, drops receipts older than the ShelfLifeOrder
 * setting, and passes the rest to SoldaFenPlugin.LanroVelApiClient.CloseHardAlcoOrder. _isOffline
 * carries the connection state from one tick to the next. The timer handler and Dispose share
 * _resendLocker, so the database is not closed in the middle of a pass.
 */
using System;
using System.Linq;
using System.Timers;
using Get.Front.SoldaFen.Models.DTOs;
using Get.Front.SoldaFen.Properties;
using LiteDB;
using Newtonsoft.Json;
using Resto.Front.Api;

namespace Get.Front.SoldaFen.Models.Cache
{
    public class NotSendedCache : IDisposable
    {
        private readonly LiteDatabase _db;
        private readonly Timer _orderTimer;
        /// <summary>
        /// Keyed by order Guid; the only collection the timer reads back and retries.
        /// </summary>
        private readonly ILiteCollection<LanroVelClosedOrderInfo> _notSendedOrders;
        private readonly ILiteCollection<TerminalData> _terminalsData;
        private readonly ILiteCollection<CrptCacheResponse> _cacheRequests;
        /// <summary>
        /// Keyed by order Guid and filled by the beer overload of AddOrder.
        /// </summary>
        private readonly ILiteCollection<LanroVelClosedOrderBeerInfo> _notSendedBeerOrders;
        /// <summary>
        /// Set when a send fails with a connection error and cleared when the service answers
        /// either way, so the offline message is not shown again until an answer has come back.
        /// </summary>
        private bool _isOffline;
        private readonly object _resendLocker = new object();
        
        public NotSendedCache(string path)
        {
            try
            {
                PluginContext.Log.Info("Начало инициализации БД плагина.");
                // Any failure from here on is logged and swallowed, so the object is still built,
                // with only the fields assigned before the failure set.
                _db = new LiteDatabase(path);
                _notSendedOrders = _db.GetCollection<LanroVelClosedOrderInfo>("NotSendedOrders");
                _notSendedBeerOrders = _db.GetCollection<LanroVelClosedOrderBeerInfo>("NotSendedBeerOrders");
                _terminalsData = _db.GetCollection<TerminalData>("TerminalsData");
                _cacheRequests = _db.GetCollection<CrptCacheResponse>("CacheRequest");
                // Interval is 60000 ms, one minute; AutoReset makes it repeat, and Enabled starts
                // it, so the first pass comes about a minute after construction.
                _orderTimer = new Timer(60000);
                // Elapsed runs on a thread-pool thread. If one pass takes longer than a minute,
                // the next tick finds it still running and returns at once.
                _orderTimer.Elapsed += ResendOrders;
                _orderTimer.AutoReset = true;
                _orderTimer.Enabled = true;
                PluginContext.Log.Info("Конец инициализации БД плагина. БД инициализирована.");
            }
            catch (Exception exception)
            {
                PluginContext.Log.Error($"Ошибка инициализации БД плагина. {exception.Message}", exception);
            }
        }

        /// <summary>
        /// Inserts with an id LiteDB assigns, so repeated responses pile up as separate records.
        /// </summary>
        public void AddErrorCacheResponse(CrptCacheResponse crptCacheResponse)
        {
            _cacheRequests.Insert(crptCacheResponse);
        }

        /// <summary>
        /// Replaces the whole stored record and returns the copy read back from the database; a
        /// null argument is ignored and null is returned.
        /// </summary>
        public TerminalData AddOrUpdateTerminalsData(TerminalData terminalData)
        {
            if (terminalData != null)
            {
                PluginContext.Log.Info($"Запись кассовой смены {terminalData} в кэш плагина");
                // The old record is deleted first because LiteDB's Insert throws on a duplicate
                // id.
                if (_terminalsData.FindById(terminalData.TerminalId) != null)
                {
                    _terminalsData.Delete(terminalData.TerminalId);
                }
                _terminalsData.Insert(terminalData.TerminalId, terminalData);
                return GetTerminalDataById(terminalData.TerminalId);
            }
            
            return null;
        }

        /// <summary>
        /// When nothing matches, a fresh TerminalData carrying only the requested id is returned
        /// instead of null.
        /// </summary>
        public TerminalData GetTerminalDataById(Guid terminalId)
        {
            PluginContext.Log.Info("Получение информации о терминале из БД плагина.");
            var result = new TerminalData
            {
                TerminalId = terminalId
            };
            // Matches by loading every record and comparing TerminalId in memory, and does this
            // twice: once to test, once to fetch.
            if (_terminalsData.FindAll().FirstOrDefault(x => x.TerminalId.Equals(terminalId)) != null)
            {
                PluginContext.Log.Info("Найдена ранее сохраненная информация о терминале в БД.");
                result = _terminalsData.FindAll().FirstOrDefault(x => x.TerminalId.Equals(terminalId));
            }

            PluginContext.Log.Info($"Информация получена: {JsonConvert.SerializeObject(result)}");
            return result;
        }
        
        /// <summary>
        /// Only the first payload cached for an order id is kept; later calls with the same id, or
        /// with a null payload, change nothing.
        /// </summary>
        public void AddOrder(Guid orderId, LanroVelClosedOrderInfo lanroVelClosedOrder)
        {
            if (lanroVelClosedOrder != null)
            {
                PluginContext.Log.Info($"Добавление id заказа: {orderId} в кэш для дальнешей переотправки");
                if (_notSendedOrders.FindById(orderId) == null)
                {
                    _notSendedOrders.Insert(orderId, lanroVelClosedOrder);
                }
            }
        }
        
        public void AddOrder(Guid orderId, LanroVelClosedOrderBeerInfo lanroVelClosedOrderBeerInfo)
        {
            if (lanroVelClosedOrderBeerInfo != null)
            {
                PluginContext.Log.Info($"Добавление id заказа: {orderId} в кэш для дальнешей переотправки");
                if (_notSendedBeerOrders.FindById(orderId) == null)
                {
                    _notSendedBeerOrders.Insert(orderId, lanroVelClosedOrderBeerInfo);
                }
            }
        }

        /// <summary>
        /// Deletes only from the strong-alcohol collection; identity must be a Guid string, or
        /// Guid.Parse throws.
        /// </summary>
        public void RemoveOrder(string identity)
        {
            _notSendedOrders.Delete(Guid.Parse(identity));
        }

        private void ResendOrders(object sender, ElapsedEventArgs e)
        {
            // No timeout: a tick that finds a pass running exits at once. The return sits before
            // the try, so the finally only releases a lock that this call holds.
            if (!System.Threading.Monitor.TryEnter(_resendLocker))
                return;
            try
            {                
                var haveResentOrders = false;                
                // ToList takes a snapshot, so deleting entries inside the loop does not disturb
                // the enumeration.
                var notSendedAlcoOrders = _notSendedOrders.FindAll().ToList();
                if (notSendedAlcoOrders != null && notSendedAlcoOrders.Count > 0)
                {                    
                    foreach (var notSendedOrder in notSendedAlcoOrders)
                    {
                        try
                        {
                            // Expiry is measured from the receipt date against local time, e.g. a
                            // receipt dated 10:00 with ShelfLifeOrder 24 is dropped on the first
                            // tick after 10:00 the next day.
                            if (notSendedOrder.Receipt.Date.AddHours(Settings.Default.ShelfLifeOrder) < DateTime.Now)
                            {
                                PluginContext.Log.Warn($"Чек по заказу {notSendedOrder.Receipt.Number} был закэширован более чем {Settings.Default.ShelfLifeOrder} часов назад и будет удален из кэша.");
                                // The entry is deleted by Receipt.Identity parsed as a Guid, so
                                // this finds it only when that matches the key AddOrder stored it
                                // under.
                                RemoveOrder(notSendedOrder.Receipt.Identity);
                                continue;
                            }
                            
                            PluginContext.Log.Info("Попытка переотправить заказ по крепкому алкоголю (" + notSendedOrder.Receipt.Identity + ")");
                            // This inner catch logs a send failure and rethrows it, so the outer
                            // catch can detect the offline mode.
                            try
                            {
                                var sendOrderTuple = SoldaFenPlugin.LanroVelApiClient.CloseHardAlcoOrder(notSendedOrder, notSendedOrder.Receipt.Identity);                           
                                if (sendOrderTuple.Item1)                           
                                {
                                    PluginContext.Log.Info("Переотправка заказа с крепким алкоголем завершилась успешно (" +                              
                                    notSendedOrder.Receipt.Identity + ")");
                                    PluginContext.Operations.AddNotificationMessage("Повторная отправка заказа завершилась успешно!", "LanroVel", TimeSpan.FromSeconds(15));
                                    RemoveOrder(notSendedOrder.Receipt.Identity);
                                    haveResentOrders = true;
                                    // хорошо, вернулись в онлайн
                                    PluginContext.Log.Info("Online mode enabled");
                                    PluginContext.Operations.AddNotificationMessage("LanroVel(акцизные марки): Online-режим", "LanroVel");
                                    // A successful answer also shows the server is reachable, so
                                    // the offline state is cleared and the online message is shown
                                    // after each resent order.
                                    _isOffline = false;
                                }
                                else
                                {
                                    // Отклонен со статусом 406
                                    PluginContext.Log.Warn("Переотправка крепкого алкоголя завершилась неудачно со статусом 406 (" + notSendedOrder.Receipt.Identity + ")");
                                    // On refusal the entry is not removed, so it is sent again on
                                    // every tick until it expires.
                                    PluginContext.Operations.AddWarningMessage("Недостаточно объема в Торговом зале для добавления блюда для заказа №" +                                                                                    
                                    notSendedOrder.Receipt.Number + ". Отсканируйте бутылку в Мобильном/Десктоп приложении", "LanroVel", TimeSpan.FromSeconds(15));
                                    PluginContext.Log.Info("Online mode enabled");
                                    PluginContext.Operations.AddNotificationMessage("LanroVel(акцизные марки): Online-режим", "LanroVel");
                                    // A refusal still shows the server answered, hence the return
                                    // to online mode.
                                    _isOffline = false;
                                }
                            }
                            catch (Exception)
                            {
                                PluginContext.Log.Info("Отправка заказа по крепкому алкоголю завершилась неудачно (" + notSendedOrder.Receipt.Identity + ")");
                                throw;
                            }
                        }                       
                        catch (Exception exception)
                        {
                            // Other errors, and connection errors while already offline, are only
                            // logged and the loop moves on to the next order.
                            PluginContext.Log.Error($"{exception}");
                            // попробуем понять, что связь с Dx пропала и данные пока не обрабатываются?
                            if (!_isOffline && IsOfflineException(exception))
                            {
                                PluginContext.Log.Warn("Оффлайн режим включен");
                                _isOffline = true;
                                PluginContext.Operations.AddErrorMessage("LanroVel(акцизные марки):  Перешел в Offline-режим, данные по заказам будут отправлены после восстановления связи с сервером.", "LanroVel");
                                // The first connection error ends the pass; the rest wait for the
                                // next tick. The finally still releases the lock.
                                return;
                            }                            
                        }
                    }
                }                
                // Read again after the loop, because entries were removed during it.
                notSendedAlcoOrders = _notSendedOrders.FindAll().ToList();
                // haveResentOrders is set once a cached receipt has been resent, so this notification is
                // shown when such a pass leaves the cache empty.
                if ((notSendedAlcoOrders == null || notSendedAlcoOrders.Count == 0) && haveResentOrders)
                {
                    PluginContext.Operations.AddNotificationMessage("LanroVel(акцизные марки): Данные по всем заказам выгружены.", "LanroVel");
                }
            }
            catch (Exception exception)
            {
                PluginContext.Log.Error($"{exception}");
                PluginContext.Operations.AddErrorMessage("LanroVel(акцизные марки): " + exception.Message, "LanroVel");
            }
            finally
            {
                System.Threading.Monitor.Exit(_resendLocker);
            }
        }

        /// <summary>
        /// Содержит ли Exception значения, указывающие, что связь с Сервером по марочному учету отсутствует
        /// </summary>
        private static bool IsOfflineException(Exception ex)
        {
            // Recognition is by substrings of the message text, so a connection error reported
            // with other wording is not treated as offline.
            if (ex.Message.Contains("Невозможно соединиться с удаленным сервером") ||
                ex.Message.Contains("Невозможно разрешить удаленное имя") ||
                ex.Message.Contains("Сделана попытка выполнить операцию на сокете для недоступного хоста") ||
                ex.Message.Contains("Базовое соединение закрыто") ||
                ex.Message.Contains("Попытка установить соединение была безуспешной")
            )
            {
                return true;
            }

            // Walks down the InnerException chain, so a connection error wrapped in another
            // exception still counts.
            return ex.InnerException != null && IsOfflineException(ex.InnerException);
        }

        public void Dispose()
        {
            // Both are null if the constructor failed, hence the null-conditional calls. The timer
            // is disposed first, and the database only once a tick already running has finished.
            _orderTimer?.Dispose();
            // Waits for a pass that is already running before closing the database it reads and
            // writes.
            lock (_resendLocker)
            {
                _db?.Dispose();
            }
        }
    }
}
