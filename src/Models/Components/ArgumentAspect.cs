/*
 * Logs each call of a method this aspect is woven into. On entry it logs the method name and its
 * arguments, and on exit it logs the return value as JSON. It provides the aspect role
 * "ArgumentAspect", which MeasureTimeAspect orders itself against.
 */
using Newtonsoft.Json;
using PostSharp.Aspects;
using PostSharp.Aspects.Dependencies;
using PostSharp.Extensibility;
using PostSharp.Serialization;
using Get.Front.SoldaFen.Models.Helpers;

namespace Get.Front.SoldaFen.Models.Components
{
    [ProvideAspectRole("ArgumentAspect")]
    [PSerializable]
    public class ArgumentAspect : OnMethodBoundaryAspect
    {
        public override void OnEntry(MethodExecutionArgs args)
        {
            // Each argument is turned into text by string.Join through its ToString, so arguments
            // 5 and "x" log as "called with parameters: 5, x".
            SoldaFenPlugin.LogInstance.LogAsync
                ("Method " + args.Method.Name + " called with parameters: " + string.Join(", ", args.Arguments),
                LogStatus.Info);
        }

        public override void OnExit(MethodExecutionArgs args)
        {
            // A void method has a null ReturnValue, which JsonConvert writes as "returned: null".
            SoldaFenPlugin.LogInstance.LogAsync
                ("Method " + args.Method.Name + " returned: " + JsonConvert.SerializeObject(args.ReturnValue),
                LogStatus.Info);
        }
    }
}
