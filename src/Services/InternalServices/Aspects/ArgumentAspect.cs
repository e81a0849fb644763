/*
 * Writes an Info entry to the method-tracking log when a woven method starts, listing its
 * arguments, and another when it exits, with the return value serialized by Json.NET.
 */
using PostSharp.Aspects;
using PostSharp.Aspects.Dependencies;
using PostSharp.Serialization;
using Get.Front.SoldaFen.Services.InternalServices.Models.Enums;

namespace Get.Front.SoldaFen.Services.InternalServices.Aspects
{
    [ProvideAspectRole("ArgumentAspect")]
    [PSerializable]
    public class ArgumentAspect : OnMethodBoundaryAspect
    {
        #region Методы

        public override void OnEntry(MethodExecutionArgs args)
        {
            // string.Join calls ToString on each argument, so objects without an override show up
            // as their type name.
            SoldaFenPlugin.MethodTimeTrackingLogInstance.Log(
                "Method " + args.Method.Name + " called with parameters: " + string.Join(", ", args.Arguments),
                LogStatus.Info);
        }

        public override void OnExit(MethodExecutionArgs args)
        {
            SoldaFenPlugin.MethodTimeTrackingLogInstance.Log("Method " + args.Method.Name + " returned: " + Newtonsoft.Json.JsonConvert.SerializeObject(args.ReturnValue), LogStatus.Info);
        }
        #endregion
    }
}
