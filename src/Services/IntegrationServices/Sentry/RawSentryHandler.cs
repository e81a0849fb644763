/*
 * Builds error and message events as dictionaries and posts them as JSON to a Sentry store
 * endpoint. The constructor turns the DSN into that endpoint and an auth header. ConfigureScope,
 * Tags, Contexts, User and AddBreadcrumb change shared scope state. CaptureException and
 * CaptureMessage each call CreateEvent to copy that state into a new event, add their own fields,
 * and hand the event to SendEvent, which posts it synchronously. Errors during construction or
 * sending are written to the plugin log instead of being thrown.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text;
using Get.Front.SoldaFen.Services.IntegrationServices.Sentry.Enums;
using Get.Front.SoldaFen.Services.IntegrationServices.Sentry.Helpers;
using Get.Front.SoldaFen.Services.IntegrationServices.Sentry.Interfaces;
using Newtonsoft.Json;
using Resto.Front.Api;

namespace Get.Front.SoldaFen.Services.IntegrationServices.Sentry
{
    public class RawSentryHandler : ISentry, IDisposable
    {
        private readonly Uri _sentryUri;
        private readonly string _authHeader;
        private readonly string _release;
        private readonly string _environment;
        private readonly string _clientName = $"lanrovel-plugin-client/{Assembly.GetExecutingAssembly().GetName().Version}";
        private readonly List<Dictionary<string, object>> _breadcrumbs = new List<Dictionary<string, object>>();
        private readonly Dictionary<string, object> _contexts = new Dictionary<string, object>();
        private readonly Dictionary<string, string> _tags = new Dictionary<string, string>();
        private Dictionary<string, string> _user = new Dictionary<string, string>();
        
        internal RawSentryHandler(string dsn)
        {
            try
            {
                var uri = new Uri(dsn);
                // UserInfo has the form "key:secret". The first part is the public key and the
                // second part is optional.
                var userInfo = uri.UserInfo?.Split(':');
                var projectId = uri.AbsolutePath.Trim('/');
                // A DSN path of "/42" yields the endpoint "/api/42/store/" on the same scheme, host
                // and port.
                _sentryUri = new Uri($"{uri.Scheme}://{uri.Authority}/api/{projectId}/store/");
                // A DSN without a colon in its user info, such as "abc@host/42", gives key "abc"
                // and an empty secret.
                _authHeader = $"Sentry sentry_version=7, sentry_client={_clientName}, sentry_key={userInfo[0]}, sentry_secret={(userInfo.Length > 1 ? userInfo[1] : string.Empty)}";
                var fileVersionInfo = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);
                _release = fileVersionInfo.FileVersion;
                // C# turns a null operand of + into an empty string, so if both lookups return
                // null the environment is " - ".
                _environment = PluginContext.Operations.GetHostRestaurant()?.CompanyName + " - " + PluginContext.Operations.GetHostTerminalsGroup()?.Name;
            }
            catch (Exception e)
            {
                // When parsing fails, the endpoint, auth header, release and environment keep
                // their null values, but the object is still created.
                PluginContext.Log.Error("Ошибка инициализации RawSentryHandler - " + e.Message);
            }
        }

        public void ConfigureScope(Action<ISentry> config)
        {
            // The callback runs at once on this same instance, so any changes it makes apply to
            // every later event.
            config(this);
        }

        public void AddBreadcrumb(
            Dictionary<string, string> data, 
            string message, 
            BreadcrumbType type = BreadcrumbType.Default, 
            BreadcrumbCategory category = BreadcrumbCategory.Default, 
            BreadcrumbLevel level = BreadcrumbLevel.Info)
        {
            // Breadcrumbs pile up in one list that nothing in this class clears, so each event
            // carries every breadcrumb added so far, each stamped in Unix seconds.
            _breadcrumbs.Add(new Dictionary<string, object>
            {
                ["timestamp"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                ["message"] = message,
                ["type"] = type.GetEnumMemberValue(),
                ["category"] = category.GetEnumMemberValue(),
                ["level"] = level.GetEnumMemberValue(),
                ["data"] = data
            });
        }

        public string CaptureException(Exception ex, string message)
        {
            var evt = CreateEvent();
            evt["exception"] = new
            {
                values = new[]
                {
                    new
                    {
                        // Each line of the stack trace, trimmed, becomes one frame whose filename
                        // is the whole line. An exception that was never thrown has a null
                        // StackTrace, which gives null frames.
                        type = ex.GetType().FullName,
                        value = ex.Message,
                        stacktrace = new { frames = ex.StackTrace?.Split('\n').Select(line => new { filename = line.Trim() }).ToArray() }
                    }
                }
            };
            SendEvent(evt);
            // The returned id comes from CreateEvent and is returned even when sending failed,
            // because SendEvent only logs its errors.
            return evt["event_id"].ToString();
        }

        public string CaptureMessage(string message, BreadcrumbLevel level = BreadcrumbLevel.Info)
        {
            var evt = CreateEvent();
            evt["message"] = message;
            evt["level"] = level.GetEnumMemberValue();
            SendEvent(evt);
            return evt["event_id"].ToString();
        }

        private Dictionary<string, object> CreateEvent()
        {
            // The "N" format gives 32 hex digits with no hyphens. The "o" format gives local time
            // in ISO 8601 with its offset. Tags, contexts and breadcrumbs are the live
            // collections, so the JSON shows their contents at the moment of sending.
            var evt = new Dictionary<string, object>
            {
                ["event_id"] = Guid.NewGuid().ToString("N"),
                ["timestamp"] = DateTime.Now.ToString("o"),
                ["platform"] = "csharp",
                ["release"] = _release,
                ["environment"] = _environment,
                ["sdk"] = new { name = _clientName, version = "1.0" },
                ["tags"] = _tags,
                ["contexts"] = _contexts,
                ["breadcrumbs"] = new { values = _breadcrumbs }
            };
            // If the User setter was given null, the event has no "user" key at all.
            if (_user != null)
            {
                evt["user"] = _user;
            }
            return evt;
        }

        private void SendEvent(Dictionary<string, object> evt)
        {
            try
            {
                // Each event gets a new client, and .Result blocks the caller until the response
                // arrives.
                using (var client = new HttpClient())
                {
                    var content = new StringContent(JsonConvert.SerializeObject(evt), Encoding.UTF8, "application/json");
                    content.Headers.Add("X-Sentry-Auth", _authHeader);
                    var response = client.PostAsync(_sentryUri, content).Result;
                    if (!response.IsSuccessStatusCode)
                    {
                        PluginContext.Log.Error($"Не удалось отправить событие в Sentry: {response.StatusCode} {response.ReasonPhrase}");
                    }
                }
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error("Ошибка отправки события Sentry - " + ex.Message);
            }
        }
        
        public void Dispose()
        {
            // Dispose only suppresses finalization.
            GC.SuppressFinalize(this);
        }
        
        /// <summary>
        /// These accessors return the same dictionaries that CreateEvent puts into each event.
        /// </summary>
        internal Dictionary<string, string> Tags => _tags;
        
        internal Dictionary<string, object> Contexts => _contexts;
        
        internal Dictionary<string, string> User
        {
            get => _user;
            set => _user = value;
        }
    }
}
