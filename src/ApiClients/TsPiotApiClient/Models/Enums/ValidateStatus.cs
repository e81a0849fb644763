/*
 * Lists the outcomes of checking one marking code, each paired with a Russian Description text
 * that can be read through System.ComponentModel for display. The numbers are set explicitly and
 * run without gaps from 0 to 24.
 */
using System.ComponentModel;

namespace Get.Front.SoldaFen.ApiClients.TsPiotApiClient.Models.Enums
{
    public enum ValidateStatus
    {
        /// <summary>
        /// Going by the descriptions, Ok and OfflineMarkOk (18) are the two accepting results, and
        /// every other member reports a problem.
        /// </summary>
        [Description("Код маркировки прошел валидацию")]
        Ok = 0,

        [Description("Код маркировки не прошел валидацию")]
        ValidationError = 1,

        /// <summary>
        /// Values 2 to 9 describe faults in the code's content: missing parts, bad characters, its
        /// cryptographic signature or key, the issuing country, or unsupported AIs.
        /// </summary>
        [Description("Код маркировки не содержит GTIN")]
        GtinNotFound = 2,

        [Description("Код маркировки не содержит cерийный номер")]
        SerialNumberNotFound = 3,

        [Description("Код маркировки содержит недопустимые символы")]
        UnknownSymbols = 4,

        [Description("Ошибка верификации криптографической подписи кода маркировки")]
        CryptoSignTypeError = 5,

        [Description("Криптографическая подпись кода маркировки не валидная")]
        CryptoSignNotValid = 6,

        [Description("Криптографический ключ кода маркировки не валидный")]
        CryptoKeyNotValid = 7,

        [Description("Код маркировки не прошел верификацию в стране эмитента")]
        CountryEmitentNotValid = 8,

        [Description("Найденые AI в коде маркировки не поддерживаются")]
        AINotSupported = 9,

        /// <summary>
        /// Values 10 to 20 describe the state recorded for the code, such as unknown, expired, not
        /// in circulation, not applied, blocked or already sold.
        /// </summary>
        [Description("Код маркировки не найден в системе")]
        MarkNotFound = 10,

        [Description("Срок годности товара истек")]
        ExpirationDateInvalid = 11,

        [Description("Код маркировки не валиден")]
        MarkNotValid = 12,

        [Description("Код маркировки не прошел проверку")]
        MarkNotVerified = 13,

        [Description("Код маркировки не в обороте")]
        MarkNotRealizable = 14,

        [Description("Код маркировки не был нанесен")]
        MarkNotUtilised = 15,

        [Description("Код маркировки заблокирован по решению гос. органов")]
        MarkBlocked = 16,

        /// <summary>
        /// This has the same description as MarkBlocked, so the Description text alone cannot tell
        /// the two apart; compare the enum value instead.
        /// </summary>
        [Description("Код маркировки заблокирован по решению гос. органов")]
        OfflineMarkBlocked = 17,

        [Description("Код маркировки остканирован оффлайн и является валидным")]
        OfflineMarkOk = 18,

        [Description("Код маркировки уже был продан")]
        MarkSold = 19,

        [Description("Неверный статус кода маркировки")]
        MarkGrayZone = 20,

        /// <summary>
        /// Values 21 to 24 cover a repeated scan, a code owned by someone else, and the maximum and
        /// minimum retail price limits.
        /// </summary>
        [Description("Код маркировки уже отсканирован")]
        AlreadyScannedMark = 21,

        /// <summary>
        /// Код маркировки не принадлежит лицу из ControlParam
        /// </summary>
        [Description("Код маркировки не принадлежит владельцу")]
        MarkIsNotOwner = 22,

        /// <summary>
        /// Превышена максимальная розничная цена
        /// </summary>
        [Description("Превышена максимальная розничная цена")]
        MrpValidationError = 23,

        /// <summary>
        /// Нарушена минимальная розничная цена
        /// </summary>
        [Description("Нарушена минимальная розничная цена")]
        SmpValidationError = 24,
    }
}
