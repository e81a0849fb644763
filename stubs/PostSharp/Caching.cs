// Stand-in for PostSharp (PostSharp.Patterns.Caching): [Cache], the default backend slot and a
// backend made from a System.Runtime.Caching.MemoryCache. No weaving: [Cache] memoises nothing,
// so the backend holds nothing.
using System;
using System.Runtime.Caching;
using PostSharp.Patterns.Caching.Implementation;

namespace PostSharp.Patterns.Caching
{
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class CacheAttribute : Attribute
    {
    }

    public static class CachingServices
    {
        public static CachingBackend DefaultBackend { get; set; }
    }
}

namespace PostSharp.Patterns.Caching.Implementation
{
    public abstract class CachingBackend : IDisposable
    {
        public virtual void Dispose()
        {
        }
    }
}

namespace PostSharp.Patterns.Caching.Backends
{
    public class MemoryCachingBackend : CachingBackend
    {
        public MemoryCachingBackend(MemoryCache memoryCache)
        {
        }
    }
}
