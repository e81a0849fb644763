using PostSharp.Aspects;
using PostSharp.Serialization;
using Resto.Front.Api;

namespace Get.Front.SoldaFen.Helpers.CommonAttributes
{
    /// <summary>
    /// Logs an exception that leaves the method and returns from it instead of rethrowing.
    /// </summary>
    [PSerializable]
    public class CatchExceptionAspect : OnMethodBoundaryAspect
    {
        public override void OnException(MethodExecutionArgs args)
        {
            PluginContext.Log.Error($"Ошибка в методе {args.Method.Name}: {args.Exception}");
            args.FlowBehavior = FlowBehavior.Return;
        }
    }
}
