// Stand-in for SharePoint Online CSOM, kept in memory: a web's regional settings and their time zone (the web's
// "timeZoneId" in the state).
using System;
using Stubs.SharePoint;

namespace Microsoft.SharePoint.Client
{
    /// <summary>A web's regional settings; the object's data is the web.</summary>
    public class RegionalSettings : ClientObject
    {
        private TimeZone _timeZone;

        internal RegionalSettings(ClientRuntimeContext context, Func<SharePointState, object> resolve) : base(context, resolve)
        {
        }

        public TimeZone TimeZone
        {
            get { return _timeZone ?? (_timeZone = new TimeZone(Context, Resolver)); }
        }
    }

    /// <summary>The time zone of a web's regional settings; the object's data is the web.</summary>
    public class TimeZone : ClientObject
    {
        internal TimeZone(ClientRuntimeContext context, Func<SharePointState, object> resolve) : base(context, resolve)
        {
        }

        /// <summary>The SharePoint time zone id (13: Pacific Time, SharePoint's default).</summary>
        public int Id
        {
            get { return Get((WebData w) => w.TimeZoneId); }
        }
    }
}
