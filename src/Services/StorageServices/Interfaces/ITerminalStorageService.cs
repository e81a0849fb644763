using System;
using Get.Front.SoldaFen.Services.IikoServices.Models;

namespace Get.Front.SoldaFen.Services.StorageServices.Interfaces
{
    /// <summary>
    /// Сервис хранения данных терминалов
    /// </summary>
    public interface ITerminalStorageService : IBaseStorageService<TerminalData>
    {
        /// <summary>
        /// Добавить или обновить запись
        /// </summary>
        void AddOrUpdate(TerminalData data);

        /// <summary>
        /// Получить запись по ключу Id; null, если записи нет
        /// </summary>
        TerminalData GetById(Guid id);
    }
}
