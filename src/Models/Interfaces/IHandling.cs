using Get.Front.SoldaFen.Models.Handlers;
using Resto.Front.Api.Data.Orders;
using System.Collections.Generic;

namespace Get.Front.SoldaFen.Models.Interfaces
{
    /// <summary>
    /// Интерфейс для обработчиков заказов <see cref="IOrder"/> и их объектов <see cref="OrderHandler{T}"/>
    /// </summary>
    internal interface IHandling
    {
        /// <summary>
        /// Осуществляет загруку данных из подготовленного кортежа в соответствии с ключом и осуществляет контроль допустимости данных. Отображает внесенные данные на фронт приложения.
        /// </summary>
        /// <param name="order">Заказ, который необходимо обработать</param>
        /// <param name="unprocessedProducts">Перечислитель продуктов из данного заказа, который необходимо обработать. Интерфейс <see cref="IHandling"/> может требовать добавления сюда лишь части всех продуктов заказа, а не всех</param>
        void Processing(IOrder order, IEnumerable<object> unprocessedProducts);
    }
}
