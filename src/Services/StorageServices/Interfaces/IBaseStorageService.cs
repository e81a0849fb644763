using System;

namespace Get.Front.SoldaFen.Services.StorageServices.Interfaces
{
    /// <summary>
    /// Базовый сервис хранения записей
    /// </summary>
    public interface IBaseStorageService<T>
    {
        /// <summary>
        /// Удалить запись по ключу Id
        /// </summary>
        void Remove(Guid id);

        /// <summary>
        /// Удалить запись
        /// </summary>
        void Remove(T data);

        /// <summary>
        /// Добавить новую запись
        /// </summary>
        void Add(T data);

        /// <summary>
        /// Удалить все записи
        /// </summary>
        void RemoveAll();
    }
}
