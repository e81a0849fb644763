/*
 * Lists three status values, numbered zero to two in declaration order.
 */
namespace Get.Front.SoldaFen.Services.InternalServices.Models.Enums
{
    public enum LogStatus
    {
        MeasureTime,
        Info,
        LanroVelApi
    }
}
