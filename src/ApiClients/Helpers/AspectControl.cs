/*
 * Holds one static, process-wide flag that any caller can read or set.
 */
namespace Get.Front.SoldaFen.ApiClients.Helpers;

public static class AspectControl
{
    public static bool DisableNotifyPropertyChangedAspect { get; set; }
}
