using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.SharePoint.Client;
using Microsoft.SharePoint.Client.UserProfiles;

namespace Briretro.BLL.Extensions.SharePoint
{
    public static class PersonTimeZoneExtensions
    {
        /// <summary>
        /// The time zone of the context's user, from the regional settings of the user's profile (SPS-TimeZone,
        /// e.g. "(UTC+01:00) Amsterdam, Berlin, Bern, Rome, Stockholm, Vienna"). It is known after the next ExecuteQuery.
        /// </summary>
        public static PersonTimeZone GetPersonTimeZone(this ClientContext clientContext)
        {
            // This only queues the load. Reading Offset before ExecuteQuery finds the properties
            // unavailable and gives zero.
            var properties = new PeopleManager(clientContext).GetMyProperties();
            clientContext.Load(properties, p => p.UserProfileProperties);
            return new PersonTimeZone(properties);
        }
    }

    public class PersonTimeZone
    {
        /// <summary>
        /// Matches only a leading "(UTC+hh:mm)" or "(UTC-hh:mm)". A bare "(UTC)" does not match, so
        /// its offset is zero.
        /// </summary>
        private static readonly Regex UtcOffset = new Regex(@"^\(UTC(?<sign>[+-])(?<hours>\d{2}):(?<minutes>\d{2})\)");
        private readonly PersonProperties _properties;

        internal PersonTimeZone(PersonProperties properties)
        {
            _properties = properties;
        }

        /// <summary>The user's standard offset from UTC (none when the profile names no time zone).</summary>
        public TimeSpan Offset
        {
            get
            {
                string timeZone;
                var match = _properties.IsPropertyAvailable("UserProfileProperties") && _properties.UserProfileProperties.TryGetValue("SPS-TimeZone", out timeZone)
                    ? UtcOffset.Match(timeZone ?? "") : Match.Empty;
                if (!match.Success)
                {
                    return TimeSpan.Zero;
                }
                // For example, "(UTC-03:30) ..." gives 3 h 30 m, negated as a whole to -03:30.
                var offset = new TimeSpan(int.Parse(match.Groups["hours"].Value), int.Parse(match.Groups["minutes"].Value), 0);
                return match.Groups["sign"].Value == "-" ? offset.Negate() : offset;
            }
        }

        /// <summary>
        /// The user's offset from UTC at a time, with daylight saving time: that of the system's time zone named by the
        /// profile (its display name, or an id ending in its first city, e.g. Europe/Amsterdam), else the offset above.
        /// </summary>
        public TimeSpan OffsetAt(DateTime utc)
        {
            string timeZone;
            var name = _properties.IsPropertyAvailable("UserProfileProperties") && _properties.UserProfileProperties.TryGetValue("SPS-TimeZone", out timeZone)
                ? timeZone ?? "" : "";
            // The city is the text after the offset up to the first comma, with spaces turned into
            // underscores. "(UTC+01:00) Amsterdam, Berlin" gives "/Amsterdam".
            var city = "/" + UtcOffset.Replace(name, "").Split(',')[0].Trim().Replace(' ', '_');
            var offset = Offset;
            // The base offset must equal the profile's as well, so a name or city matching a zone
            // with another offset is ignored. With no match, the fixed offset applies and there is
            // no daylight saving time.
            var zone = name == "" ? null : TimeZoneInfo.GetSystemTimeZones().FirstOrDefault(z => z.BaseUtcOffset == offset
                && (z.DisplayName == name || z.Id.EndsWith(city, StringComparison.OrdinalIgnoreCase)));
            return zone != null ? zone.GetUtcOffset(utc) : offset;
        }

        /// <summary>A date as SharePoint gives it (UTC), to be shown in the user's time zone.</summary>
        public PersonDate ParseDate(string dateString)
        {
            // Parsed with the current culture. Text without a zone is taken as UTC, other text is
            // converted to UTC, and unreadable text throws FormatException.
            return new PersonDate(this, DateTime.Parse(dateString, CultureInfo.CurrentCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal));
        }
    }

    public class PersonDate
    {
        private readonly PersonTimeZone _timeZone;

        internal PersonDate(PersonTimeZone timeZone, DateTime utc)
        {
            _timeZone = timeZone;
            Utc = utc;
        }

        public DateTime Utc { get; }

        /// <summary>The date in the user's time zone, as yyyy-MM-dd.</summary>
        public string ToDateString()
        {
            // The offset can change the day: 23:30 UTC at +01:00 falls on the next day.
            return Utc.Add(_timeZone.OffsetAt(Utc)).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }
    }
}
