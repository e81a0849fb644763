/*
 * Times each call of a woven method and writes two log entries when it exits. OnEntry starts a
 * Stopwatch, and OnExit stops it. OnExit then logs one comma-separated line at MeasureTime status
 * and one readable line at Info status. The role dependency places this aspect in a set order
 * against ArgumentAspect when both are applied to one method. MethodInfo is a local two-property
 * shape used only to read names out of the method's JSON.
 */
using Newtonsoft.Json;
using PostSharp.Aspects;
using PostSharp.Aspects.Dependencies;
using PostSharp.Extensibility;
using PostSharp.Serialization;
using Get.Front.SoldaFen.Models.Helpers;
using System.Diagnostics;

namespace Get.Front.SoldaFen.Models.Components
{
    [AspectRoleDependency(AspectDependencyAction.Order, AspectDependencyPosition.Before, "ArgumentAspect")]
    [ProvideAspectRole("MeasureTimeAspect")]
    [PSerializable]
    public class MeasureTimeAspect : OnMethodBoundaryAspect
    {
        /// <summary>
        /// The stopwatch is kept in the call's own MethodExecutionTag, because one aspect instance
        /// serves every call of the woven method, concurrent and recursive ones included.
        /// </summary>
        public override void OnEntry(MethodExecutionArgs args)
        {
            args.MethodExecutionTag = Stopwatch.StartNew();
        }

        public override void OnExit(MethodExecutionArgs args)
        {
            // The cast relies on OnEntry having stored a Stopwatch in this same call's tag.
            var stopwatch = (Stopwatch)args.MethodExecutionTag;
            stopwatch.Stop();
            // Round-tripping args.Method through JSON keeps only the ClassName and Name values of
            // its serialized form and drops the rest.
            var method = JsonConvert.DeserializeObject<MethodInfo>(JsonConvert.SerializeObject(args.Method));
            // The machine-readable form is "Class.Method,ms", for example "Cls.Do,12" for a 12 ms
            // call.
            SoldaFenPlugin.LogInstance.LogAsync(string.Format("{0}.{1},{2}", method.ClassName, method.Name, stopwatch.ElapsedMilliseconds), LogStatus.MeasureTime);
            SoldaFenPlugin.LogInstance.LogAsync
                (string.Format("Method {0}.{1} exited, execution time : {2} ms", method.ClassName, method.Name, stopwatch.ElapsedMilliseconds),
                LogStatus.Info);
        }
    }

    public class MethodInfo
    {
        public string ClassName { get; set; }
        public string Name { get; set; }
    }
}
