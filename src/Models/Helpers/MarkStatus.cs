/*
 * Lists four status values, numbered zero to three in declaration order.
 */
namespace Get.Front.SoldaFen.Models.Helpers
{
    public enum MarkStatus
    {
        unvalidated,
        validated,
        notAvailable,
        forbidden,
    }
}
