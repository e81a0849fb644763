using System.Diagnostics;
using Get.Front.SoldaFen.Services.InternalServices.Models.Enums;
using PostSharp.Aspects;
using PostSharp.Aspects.Dependencies;
using PostSharp.Serialization;

namespace Get.Front.SoldaFen.Services.InternalServices.Aspects
{
    /// <summary>
    /// Ordered to run before any aspect that provides the "ArgumentAspect" role on the same method.
    /// </summary>
    [ProvideAspectRole("MeasureTimeAspect")]
    [AspectRoleDependency(AspectDependencyAction.Order, AspectDependencyPosition.Before, "ArgumentAspect")]
    [PSerializable]
    public class MeasureTimeAspect : OnMethodBoundaryAspect
    {
        /// <summary>
        /// The stopwatch is kept in the call's own MethodExecutionTag, because one aspect instance
        /// serves every call of the method, concurrent and recursive ones included.
        /// </summary>
        public override void OnEntry(MethodExecutionArgs args)
        {
            args.MethodExecutionTag = Stopwatch.StartNew();
        }

        public override void OnExit(MethodExecutionArgs args)
        {
            var stopwatch = (Stopwatch)args.MethodExecutionTag;
            stopwatch.Stop();
            // The class and method names of args.Method.
            var methodInfo = new MethodInfo { ClassName = args.Method.DeclaringType?.Name, Name = args.Method.Name };
            
            // The first entry is "Class.Method,ms" tagged MeasureTime for parsing. The second is a
            // readable Info line.
            SoldaFenPlugin.MethodTimeTrackingLogInstance.Log(
                message: $"{methodInfo.ClassName}.{methodInfo.Name},{stopwatch.ElapsedMilliseconds}",
                status: LogStatus.MeasureTime);
            
            SoldaFenPlugin.MethodTimeTrackingLogInstance.Log(
                message: $"Method {methodInfo.ClassName}.{methodInfo.Name} exited, execution time : {stopwatch.ElapsedMilliseconds} ms",
                status: LogStatus.Info);
        }
    }
}
