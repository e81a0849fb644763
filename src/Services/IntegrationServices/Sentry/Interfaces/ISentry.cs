namespace Get.Front.SoldaFen.Services.IntegrationServices.Sentry.Interfaces
{
    #region

    using System;
    using System.Collections.Generic;
    using Get.Front.SoldaFen.Services.IntegrationServices.Sentry.Enums;

    #endregion

    public interface ISentry
    {
        /// <summary> Выполнение кода sentry (pseudo Using) </summary>
        void ConfigureScope(Action<ISentry> config);

        /// <summary> Добавление breadcrumb </summary>
        void AddBreadcrumb(Dictionary<string, string> data,
                           string message,
                           BreadcrumbType type = BreadcrumbType.Default,
                           BreadcrumbCategory category = BreadcrumbCategory.Default,
                           BreadcrumbLevel level = BreadcrumbLevel.Info);

        /// <summary> Отправка сообщения в Sentry </summary>
        string CaptureMessage(string message, BreadcrumbLevel level = BreadcrumbLevel.Info);

        /// <summary> Отправка ошибки в Sentry </summary>
        string CaptureException(Exception ex, string message);
    }
}
