/*
 * Writes each woven method's name and arguments to SoldaFenPlugin's LanroVel API log on entry, and
 * its return value as JSON on exit.
 */
using Newtonsoft.Json;
using PostSharp.Aspects;
using PostSharp.Serialization;

namespace Get.Front.SoldaFen.ApiClients.Helpers
{
    /// <summary>
    /// Logs the calls of LanroVel API methods to the LanroVel API log.
    /// </summary>
    [PSerializable]
    public class PostSharpLoggerAspect : OnMethodBoundaryAspect
    {
        public override void OnEntry(MethodExecutionArgs args)
        {
            // Arguments are joined through their ToString, not JSON, unlike the return value.
            SoldaFenPlugin.LanroVelApiLogInstance.Log("Method " + args.Method.Name + " called with parameters: " + string.Join(", ", args.Arguments));
        }

        public override void OnExit(MethodExecutionArgs args)
        {
            SoldaFenPlugin.LanroVelApiLogInstance.Log("Method " + args.Method.Name + " returned: " + JsonConvert.SerializeObject(args.ReturnValue));
        }
    }
}
