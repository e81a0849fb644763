namespace Get.Front.SoldaFen.ApiClients.Helpers.Enums
{
    /// <summary>
    /// Режим работы плагина
    /// </summary>
    public enum PluginMode
    {
        /// <summary>
        /// Работа как ЕГАИС (продукция с алкоголем)
        /// </summary>
        Marking = 0,

        /// <summary>
        /// Работа как ЕГАИС Разливуха
        /// </summary>
        HardAlco = 1,
        
        /// <summary>
        /// Работа с кегами
        /// (кеги + дразнилки)
        /// </summary>
        Kegs = 2,
        
        /// <summary>
        /// Работа в разрешительном режиме для пива
        /// Взято 3, тк 2 уже занято в дст
        /// Работает через ТС ПИОТ
        /// </summary>
        TsPiot = 3,
        
        /// <summary>
        /// Работа в разрешительном режиме для всех маркированных товаров
        /// Взято 4, тк 2 уже занято в дст, а 3 в пиво
        /// Работает через честный знак
        /// </summary>
        LanrovelCdn = 4,
        
        /// <summary>
        /// Values are explicit and must not be renumbered, because any saved number would then map
        /// to another mode. New modes take the next free number.
        /// </summary>
        Crpt = 5,
        CrptCdn = 6,
    }
}
