using System;
using Newtonsoft.Json;
using Resto.Front.Api;

namespace Get.Front.SoldaFen
{
    /// <summary>
    /// Вспомогательный класс для десериализации данных.
    /// </summary>
    public static class LanroVelHelper
    {

        /// <summary>
        /// Безопасно пытается десериализовать JSON-строку в объект указанного типа.
        /// </summary>
        /// <typeparam name="T">Тип целевого объекта.</typeparam>
        /// <param name="json">JSON-строка для десериализации.</param>
        /// <param name="result">Когда метод возвращает значение true, параметр содержит десериализованный объект типа <typeparamref name="T"/>; в противном случае — значение по умолчанию.</param>
        /// <returns>True, если десериализация прошла успешно; иначе false</returns>
        /// <remarks>Метод перехватывает и логирует любые исключения, возникающие при десериализации, чтобы избежать аварийного завершения приложения. 
        /// Если входная строка некорректна или десериализация невозможна, метод возвращает false и показывает сообщение об ошибке.</remarks>
        public static bool TryDeserializeJSON<T>(string json, out T result)
        {
            try
            {
                // Success only means no exception was thrown: JSON text "null" yields default(T)
                // and still returns true, so callers must null-check result even after true.
                result = JsonConvert.DeserializeObject<T>(json);
                return true;
            }
            catch
            {
                // The raw input is logged and shown in full, so very long or sensitive payloads
                // reach the log and the cashier screen unchanged.
                PluginContext.Log.Error($"Не удалось десериализовать сообщение: {json}");
                PluginContext.Operations.AddErrorMessage($"Не удалось десериализовать сообщение: {json}", "LanroVel", TimeSpan.FromSeconds(15));
                // An out parameter must be assigned on every path before returning.
                result = default(T);
                return false;
            }
        }
    }
}
