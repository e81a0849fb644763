namespace Get.Front.SoldaFen.Models.DTOs
{
    /// <summary>
    /// Перечисление результатов полной проверки кода маркировки в ЧЗ
    /// </summary>
    public enum OnlineCodeCheckStatusEnum
    {
        /// <summary>
        ///  Проверки пройдены успешно. Код проверен, можно продавать
        /// </summary>
        IsAllowed,
        /// <summary>
        /// Код не найден
        /// </summary>
        CodeIsNotFound,
        /// <summary>
        /// Код нанесен, но не эмиттирован
        /// </summary>
        CodeIsNotUtilised,
        /// <summary>
        /// Код передан, но не проверен
        /// </summary>
        CodeIsNotVerified,
        /// <summary>
        /// Код уже продан
        /// </summary>
        IsSold,
        /// <summary>
        /// Код заблокирован
        /// </summary>
        CodeIsBlocked,
        /// <summary>
        /// Код не сканируем
        /// </summary>
        CodeIsNotRealizable,
        /// <summary>
        /// (НЕ ПРИМЕНЯЕТСЯ) AggregationType=AggregationUnitCapacity?? (!AggregationUnitCapacity.HasValue??), 1 товар = 1 код
        /// </summary>
        IsExpired,
        /// <summary>
        /// (НЕ ПРИМЕНЯЕТСЯ) Цена не скорректирована
        /// </summary>
        PriceIsNotCorrected
    }
}
