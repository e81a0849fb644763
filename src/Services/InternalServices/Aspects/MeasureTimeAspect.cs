using System.Diagnostics;
using Get.Front.SoldaFen.Services.InternalServices.Models.Enums;
using Newtonsoft.Json;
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
        private Stopwatch _stopwatch;

        public override void OnEntry(MethodExecutionArgs args)
        {
            _stopwatch = Stopwatch.StartNew();
        }

        public override void OnExit(MethodExecutionArgs args)
        {
            _stopwatch.Stop();
            // Copies args.Method into the local MethodInfo by matching property names through
            // JSON. Properties with no match stay null.
            var arg = JsonConvert.DeserializeObject<MethodInfo>(
                JsonConvert.SerializeObject(args.Method));
            
            // The first entry is "Class.Method,ms" tagged MeasureTime for parsing. The second is a
            // readable Info line.
            SoldaFenPlugin.MethodTimeTrackingLogInstance.Log(
                message: $"{arg.ClassName}.{arg.Name},{_stopwatch.ElapsedMilliseconds}",
                status: LogStatus.MeasureTime);
            
            SoldaFenPlugin.MethodTimeTrackingLogInstance.Log(
                message: $"Method {arg.ClassName}.{arg.Name} exited, execution time : {_stopwatch.ElapsedMilliseconds} ms",
                status: LogStatus.Info);
        }
    }
}
