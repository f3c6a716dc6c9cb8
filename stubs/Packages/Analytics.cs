// Stand-ins for Microsoft.AppCenter(.Analytics/.Crashes) and Segment's Analytics (not served): they
// record what they are told and send nothing.
using System;
using System.Collections.Generic;

namespace Microsoft.AppCenter
{
    public static class AppCenter
    {
        public static string AppSecret { get; private set; }
        public static Type[] Services { get; private set; } = new Type[0];

        /// <summary>
        /// Only stores its arguments, where the App Center SDK starts the given services.
        /// </summary>
        public static void Start(string appSecret, params Type[] services)
        {
            AppSecret = appSecret;
            Services = services;
        }
    }
}

namespace Microsoft.AppCenter.Analytics
{
    public class Analytics
    {
    }
}

namespace Microsoft.AppCenter.Crashes
{
    public class Crashes
    {
    }
}

namespace Segment.Model
{
    public class Properties : Dictionary<string, object>
    {
        public new Properties Add(string key, object value)
        {
            this[key] = value;
            return this;
        }
    }

    public class Traits : Dictionary<string, object>
    {
    }
}

namespace Segment
{
    using Segment.Model;

    /// <summary>
    /// Track and Identify only append to these lists under a lock, where Segment's client sends
    /// them to its servers.
    /// </summary>
    public class Client
    {
        public string WriteKey { get; }

        public List<(string UserId, string Event, Properties Properties)> Tracked { get; } = new List<(string, string, Properties)>();
        public List<(string UserId, Traits Traits)> Identified { get; } = new List<(string, Traits)>();

        public Client(string writeKey)
        {
            WriteKey = writeKey;
        }

        public void Track(string userId, string eventName, Properties properties)
        {
            lock (Tracked)
                Tracked.Add((userId, eventName, properties));
        }

        public void Identify(string userId, Traits traits)
        {
            lock (Identified)
                Identified.Add((userId, traits));
        }
    }

    public static class Analytics
    {
        public static Client Client { get; private set; }

        public static void Initialize(string writeKey)
        {
            Client = new Client(writeKey);
        }
    }
}
