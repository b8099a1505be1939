using System;
using System.Globalization;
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
            var properties = new PeopleManager(clientContext).GetMyProperties();
            clientContext.Load(properties, p => p.UserProfileProperties);
            return new PersonTimeZone(properties);
        }
    }

    public class PersonTimeZone
    {
        private static readonly Regex UtcOffset = new Regex(@"^\(UTC(?<sign>[+-])(?<hours>\d{2}):(?<minutes>\d{2})\)");
        private readonly PersonProperties _properties;

        internal PersonTimeZone(PersonProperties properties)
        {
            _properties = properties;
        }

        /// <summary>The user's offset from UTC (none when the profile names no time zone).</summary>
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
                var offset = new TimeSpan(int.Parse(match.Groups["hours"].Value), int.Parse(match.Groups["minutes"].Value), 0);
                return match.Groups["sign"].Value == "-" ? offset.Negate() : offset;
            }
        }

        /// <summary>A date as SharePoint gives it (UTC), to be shown in the user's time zone.</summary>
        public PersonDate ParseDate(string dateString)
        {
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
            return Utc.Add(_timeZone.Offset).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }
    }
}
