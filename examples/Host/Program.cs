// Example host: fills the stand-in POS host (stubs/Resto.Front.Api) from a data file, creates the plug-in as the
// host would, and plays host actions, printing what the host would show.
//
// Usage: mono Host.exe [--config <file>] [--data <file>] [--storage <dir>] [<script>]
//   --config   the run config (applicationSettings of the plug-in); default host.config beside Host.exe.
//              The host runs in a new AppDomain whose configuration file it is.
//   --data     the host's data (terminal, points of sale, users, products, cafe session); default host-data.json.
//   --storage  the host's data storage folder for the plug-in; default %AppData%/FrontHost/Storage.
//   <script>   host actions, one a line; without it they are read from stdin. '#' starts a comment.
//
// Actions ("current order" = the order last created or opened; N = an order number; lines count from 1):
//   order                         create an order and open its edit screen
//   delivery                      create a delivery order and open its edit screen
//   open N                        open order N (edit screen; closed order screen when closed)
//   leave                         leave the order for the order list
//   add <product id|name> [amount]  add a product to the current order (amount 1 by default)
//   amount <line> <amount>        change the amount of a line of the current order
//   delete <line>                 delete a line of the current order
//   scan <barcode>                scan a barcode on the order screen (\x1d or <GS> for the group separator)
//   button <caption>              press a plug-in button of the open order (or delivery order) edit screen
//   menu <caption>                press a plug-in button of the plugins menu
//   answer <answer>               queue an answer for the next popup: a chooser index, yes/no, retry/ignore/cancel, a number or a text
//   payment                       go to the payment screen of the current order
//   bill                          print the bill (pre-cheque) of the current order
//   cheque                        print the fiscal cheque of the current order
//   remote bill|cheque            the bill or the cheque of the current order started from another device (a waiter
//                                 terminal, another plug-in): the plug-in gets no view manager
//   close                         close the current order
//   refund [N]                    print a refund cheque for a closed order
//   correction cheque|refund|refundcheque [N]
//                                 an FFD 1.1 correction of that type for order N (the current order by default)
//   storno [N]                    storno of a closed order: a storno order, its refund cheque, closed
//   delete-order [N]              delete an order
//   split                         split the current order by cash registers
//   session open|close            open or close the cafe session
//   call <service> <operation> <request>  call an external operation that a plug-in registered, as another plug-in would;
//                                 a tuple request is its parts separated by '|'; {order} and {line N} stand for ids of the current order,
//                                 {reqId} for the ReqId of the last OnlineCheck-like answer (a JSON object with ReqId)
//   listen <service>              register the host's own operation <service>/"" (the empty operation name), as another plug-in
//                                 would, to receive the plug-ins' messages: it prints each and answers success
//   show [N]                      print an order with its external data
//   wait <seconds>                wait (the plug-in's timer goes on meanwhile)
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using FrontHostStandIn;
using Newtonsoft.Json;
using Resto.Front.Api.Data.Device.Tasks;

internal static class Program
{
    private const string ChildDomainKey = "FrontHost.Child";

    private static int Main(string[] args)
    {
        var options = ParseArgs(args);
        if (AppDomain.CurrentDomain.GetData(ChildDomainKey) == null)
        {
            var baseDir = AppDomain.CurrentDomain.BaseDirectory;
            var configFile = Path.GetFullPath(options.TryGetValue("--config", out var config) ? config : Path.Combine(baseDir, "host.config"));
            var setup = new AppDomainSetup { ApplicationBase = baseDir, ConfigurationFile = configFile };
            var domain = AppDomain.CreateDomain("host", null, setup);
            domain.SetData(ChildDomainKey, true);
            // Mono's settings provider reads "<entry assembly>.config", not the domain's configuration file, so the
            // domain runs a copy of this program that has the run config beside it.
            var runDir = Path.Combine(Path.GetTempPath(), "front-host-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(runDir);
            var exe = Path.Combine(runDir, Path.GetFileName(Assembly.GetExecutingAssembly().Location));
            File.Copy(Assembly.GetExecutingAssembly().Location, exe);
            File.Copy(configFile, exe + ".config");
            var code = domain.ExecuteAssembly(exe, args);
            try
            {
                Directory.Delete(runDir, true);
            }
            catch (Exception)
            {
                // The copy may still be in use where loaded files are locked; it is in the temp folder.
            }

            Environment.Exit(code);
        }

        return Run(options);
    }

    private static int Run(Dictionary<string, string> options)
    {
        var baseDir = AppDomain.CurrentDomain.BaseDirectory;
        var data = JsonConvert.DeserializeObject<HostData>(File.ReadAllText(options.TryGetValue("--data", out var dataFile) ? dataFile : Path.Combine(baseDir, "host-data.json")));
        var storage = options.TryGetValue("--storage", out var dir)
            ? dir
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "FrontHost", "Storage");
        var host = new FrontHost(data, storage) { PluginName = "Get.Front.SoldaFen" };
        host.Print($"[host] config {AppDomain.CurrentDomain.SetupInformation.ConfigurationFile}, data storage {storage}");

        IDisposable plugin;
        try
        {
            plugin = new Get.Front.SoldaFen.SoldaFenPlugin();
        }
        catch (Exception e)
        {
            host.Print($"[host] the plug-in could not be created: {e}");
            return 1;
        }

        if (!host.ShutdownRequested)
        {
            host.Print("[host] plug-in started");
        }
        var script = options.TryGetValue("", out var scriptFile) ? new StreamReader(scriptFile) : Console.In;
        string line;
        while (!host.ShutdownRequested && (line = script.ReadLine()) != null)
        {
            line = line.Trim();
            if (line.Length == 0 || line.StartsWith("#"))
            {
                continue;
            }

            host.Print("> " + line);
            try
            {
                Perform(host, line);
            }
            catch (Exception e)
            {
                host.Print($"[host] cannot do that: {e.Message}");
            }

            host.ShowChangedOrders();
        }

        if (host.ShutdownRequested)
        {
            host.Print("[host] stopping the plug-in at its request");
        }

        if (host.UnusedAnswers > 0)
        {
            host.Print($"[host] {host.UnusedAnswers} queued answer(s) not taken");
        }

        plugin.Dispose();
        host.Print("[host] plug-in disposed");
        return 0;
    }

    private static void Perform(FrontHost host, string line)
    {
        var space = line.IndexOf(' ');
        var action = space < 0 ? line : line.Substring(0, space);
        var rest = space < 0 ? "" : line.Substring(space + 1).Trim();
        int? Number() => rest.Length > 0 ? int.Parse(rest, CultureInfo.InvariantCulture) : (int?)null;
        switch (action)
        {
            case "order": host.CreateOrder(); break;
            case "delivery": host.CreateOrder(true); break;
            case "open": host.OpenOrder(int.Parse(rest, CultureInfo.InvariantCulture)); break;
            case "leave": host.LeaveOrder(); break;
            case "add":
                var amount = Regex.Match(rest, @"^(.*?)\s+(\d+(?:[.,]\d+)?)$");
                if (amount.Success && !host.IsProduct(rest))
                    host.AddProduct(amount.Groups[1].Value, Decimal(amount.Groups[2].Value));
                else
                    host.AddProduct(rest, 1m);
                break;
            case "amount":
                var parts = rest.Split(' ');
                host.ChangeAmount(int.Parse(parts[0], CultureInfo.InvariantCulture), Decimal(parts[1]));
                break;
            case "delete": host.DeleteLine(int.Parse(rest, CultureInfo.InvariantCulture)); break;
            case "scan": host.ScanBarcode(Unescape(rest)); break;
            case "button": host.PressButton(rest); break;
            case "menu": host.PressPluginsMenuButton(rest); break;
            case "answer": host.QueueAnswer(Unescape(rest)); break;
            case "payment": host.GoToPayment(); break;
            case "bill": host.Bill(); break;
            case "cheque": host.PrintCheque(); break;
            case "remote":
                if (rest == "bill") host.Bill(true);
                else if (rest == "cheque") host.PrintCheque(true);
                else throw new InvalidOperationException("remote bill|cheque");
                break;
            case "close": host.CloseOrder(); break;
            case "refund": host.Refund(Number()); break;
            case "correction":
                var correction = rest.Split(new[] { ' ' }, 2);
                host.Correction((CorrectionDocumentType)Enum.Parse(typeof(CorrectionDocumentType), correction[0], true),
                    correction.Length > 1 ? int.Parse(correction[1], CultureInfo.InvariantCulture) : (int?)null);
                break;
            case "storno": host.Storno(Number()); break;
            case "delete-order": host.DeleteOrder(Number()); break;
            case "split": host.SplitByCashRegisters(); break;
            case "session":
                if (rest == "open") host.OpenCafeSession();
                else if (rest == "close") host.CloseCafeSession();
                else throw new InvalidOperationException("session open|close");
                break;
            case "call": Call(host, rest); break;
            case "listen":
                host.RegisterExternalOperation<string, (bool success, string description)>(2, rest, "", x =>
                {
                    host.Print($"[message to {rest} from {x.callerName}] {x.request}");
                    return (true, "");
                });
                break;
            case "show": host.ShowOrder(Number()); break;
            case "wait": Thread.Sleep(TimeSpan.FromSeconds((double)Decimal(rest))); break;
            default: throw new InvalidOperationException($"unknown action \"{action}\"");
        }
    }

    private static string _lastReqId = "";

    /// <summary>Calls an external operation as another plug-in ("ExampleHost", id 2) would.</summary>
    private static void Call(FrontHost host, string rest)
    {
        var parts = rest.Split(new[] { ' ' }, 3);
        var service = parts[0];
        var operation = parts[1];
        var text = Unescape(parts.Length > 2 ? parts[2] : "");
        text = Regex.Replace(text, @"\{order\}", _ => host.CurrentOrderId.ToString());
        text = Regex.Replace(text, @"\{line (\d+)\}", m => host.CurrentOrderLineId(int.Parse(m.Groups[1].Value)).ToString());
        text = Regex.Replace(text, @"\{reqId\}", _ => _lastReqId);
        var type = host.GetExternalOperationRequestType(service, operation)
                   ?? throw new InvalidOperationException($"no external operation {service}/{operation} is registered");
        object request;
        if (type.IsGenericType && type.FullName.StartsWith("System.ValueTuple"))
        {
            var types = type.GetGenericArguments();
            var values = text.Split('|');
            if (values.Length != types.Length) throw new InvalidOperationException($"the request has {types.Length} parts");
            request = Activator.CreateInstance(type, types.Select((t, i) => Convert(values[i], t)).ToArray());
        }
        else
        {
            request = Convert(text, type);
        }

        var result = host.CallExternalOperation(service, operation, request, "ExampleHost", 2, new Guid("2f000000-0000-0000-0000-000000000002"));
        if (result is string answer && answer.StartsWith("{"))
            _lastReqId = (string)Newtonsoft.Json.Linq.JObject.Parse(answer)["ReqId"] ?? "";
        host.Print($"[external {service}/{operation}] -> {(result == null ? "null" : JsonConvert.SerializeObject(result))}");
    }

    private static object Convert(string text, Type type) =>
        type == typeof(Guid) ? Guid.Parse(text) : type == typeof(string) ? (object)text : System.Convert.ChangeType(text, type, CultureInfo.InvariantCulture);

    private static decimal Decimal(string text) => decimal.Parse(text.Replace(',', '.'), CultureInfo.InvariantCulture);

    private static string Unescape(string text) => text.Replace("<GS>", "\u001d").Replace("\\x1d", "\u001d");

    private static Dictionary<string, string> ParseArgs(string[] args)
    {
        var options = new Dictionary<string, string>();
        for (var i = 0; i < args.Length; i++)
        {
            if (args[i].StartsWith("--") && i + 1 < args.Length)
                options[args[i]] = args[++i];
            else
                options[""] = args[i];
        }

        return options;
    }
}
