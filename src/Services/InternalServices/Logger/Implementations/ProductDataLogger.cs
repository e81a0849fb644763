/*
 * Logs whole ProductData objects to daily plugin-productData files: the entry header matches the
 * other loggers, and the body is the object serialized by Json.NET on one line, so every list item
 * appears; null data is skipped by the base class.
 */
using System;
using Get.Front.SoldaFen.Services.InternalServices.Models.Enums;
using Get.Front.SoldaFen.Services.IikoServices.Models;
using Newtonsoft.Json;

namespace Get.Front.SoldaFen.Services.InternalServices.Logger.Implementations
{
    /// <summary> Логгер для ProductData. </summary>
    public class ProductDataLogger : BaseLogger<ProductData>
    {
        #region Конструкторы и инициализаторы

        public ProductDataLogger() : base("plugin-productData")
        {
        }

        #endregion

        #region Методы

        protected override string FormatMessage(ProductData data, LogStatus status, string callerInfo)
        {
            return $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss,fff}] [{status}] ({callerInfo}): {JsonConvert.SerializeObject(data)}";
        }

        #endregion
    }
}
