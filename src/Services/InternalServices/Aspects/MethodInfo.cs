namespace Get.Front.SoldaFen.Services.InternalServices.Aspects
{
    /// <summary>
    /// Target of the JSON copy in MeasureTimeAspect. Unmatched properties stay null.
    /// </summary>
    public class MethodInfo
    {
        public string ClassName { get; set; }
        public string Name { get; set; }
    }
}
