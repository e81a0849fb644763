namespace Get.Front.SoldaFen.Services.InternalServices.Aspects
{
    /// <summary>
    /// The class and method names that MeasureTimeAspect logs.
    /// </summary>
    public class MethodInfo
    {
        public string ClassName { get; set; }
        public string Name { get; set; }
    }
}
