using System.Runtime.CompilerServices;
using Get.Front.SoldaFen.Services.InternalServices.Models.Enums;

namespace Get.Front.SoldaFen.Services.InternalServices.Logger.Interfaces
{
    /// <summary>
    ///     Логгер данных типа T.
    /// </summary>
    public interface ILogger<T>
    {
        /// <summary>
        ///     Сведения о вызывающем методе подставляет компилятор в месте вызова.
        /// </summary>
        void Log(T message, LogStatus status = LogStatus.Info, [CallerMemberName] string memberName = "",
            [CallerFilePath] string sourceFilePath = "", [CallerLineNumber] int sourceLineNumber = 0);
    }
}
