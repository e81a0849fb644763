using System;
using System.Collections.Generic;

namespace Get.Front.SoldaFen.DAL.Interfaces
{
    /// <summary>
    /// Базовый репозиторий для работы с БД
    /// </summary>
    public interface IBaseRepository<T> : IDisposable
    {
        /// <summary>
        /// Получить все записи в таблице
        /// </summary>
        IEnumerable<T> GetAll();

        /// <summary>
        /// Добавить новую запись
        /// </summary>
        void Add(T data);

        /// <summary>
        /// Удалить запись
        /// </summary>
        void Delete(T data);

        /// <summary>
        /// Обновить запись
        /// </summary>
        void Update(T data);

        /// <summary>
        /// Получить запись по ключу Id
        /// </summary>
        T GetById(Guid id);
    }
}
