/*
 * Extension methods that write tags, the user and context entries straight into the collections
 * held by a RawSentryHandler.
 */
namespace Get.Front.SoldaFen.Services.IntegrationServices.Sentry.Extensions
{
    #region

    using System.Collections.Generic;

    #endregion

    public static class RawSentryExtensions
    {
        #region Public Methods and Operators

        public static void SetTag(this RawSentryHandler handler, string key, string value)
        {
            // The tag is set through the indexer, keyed by name.
            handler.Tags[key] = value;
        }

        public static void SetUser(this RawSentryHandler handler, Dictionary<string, string> user)
        {
            // The whole user dictionary is replaced, not merged with the previous one.
            handler.User = user;
        }

        public static void AddContext(this RawSentryHandler handler, string key, object value)
        {
            handler.Contexts[key] = value;
        }

        #endregion
    }
}
