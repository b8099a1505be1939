/*
 * Looks up course metadata entries by their prefixed internal names and converts the stored string
 * into a typed value according to the entry's definition type. FindMetadata builds the internal
 * name from a DefaultMetadata member plus AppPrefix. GetMetadataValue fills the one field of
 * MetadataValueObj that matches the type, and the private To helpers supply fallback values when
 * direct parsing throws. MailGenerator imports these members statically for its date placeholders.
 */
using BusinessApp.BLL.Objects;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace CourseManagement.BLL.Managers
{
    public class MetadataHelper
    {
        /// <summary>
        /// Prepended to DefaultMetadata names to form internal metadata names; ParseVariables
        /// strips it before parsing a member name.
        /// </summary>
        public static readonly string AppPrefix = "W365CM_";

        public enum DefaultMetadata
        {
            Startdate,
            Enddate,
            Deadline,
            Description,
            ID,
            Location,
            Address,
            EnableWaitinglist,
            OnlyForPreInvited,
            AllowRegistrationAfterDeadline,
            AllowExternalUsers,
            AllowMembersToAddColleagues,
            AllowCancelSignupAfterDeadline,
            MaxParticipants,
            MinParticipants,
            ImageUrl,
            Status,
            Level,
            TypeTheme,
            TypeDescription

        }

        /// <summary>
        /// Names are compared as strings with MetadataDefinition.Type, so they must match the
        /// stored type text exactly, including case.
        /// </summary>
        public enum MetadataType
        {
            datetime, text, textarea, select, checkbox, number, imagepicker, taxonomi
        }

        /// <summary>
        /// For example, DefaultMetadata.Startdate gives W365CM_Startdate.
        /// </summary>
        public static string GetInternalName(MetadataHelper.DefaultMetadata metadata)
        {
            return string.Format("{0}{1}", AppPrefix, metadata);
        }

        /// <summary>
        /// Only the field matching the definition type is set and the others keep their defaults.
        /// DateValue therefore stays default(DateTimeOffset), equal to MinValue, for non-date and
        /// missing entries.
        /// </summary>
        public class MetadataValueObj
        {
            public DateTimeOffset DateValue { get; set; }
            public decimal DecimalValue { get; set; }
            public bool BoolValue { get; set; }
            public string Value { get; set; }
        }

        /// <summary>
        /// Returns an object with all defaults when no entry matches. imagepicker, taxonomi and any
        /// other type keep the raw string in Value.
        /// </summary>
        public static MetadataValueObj GetMetadataValue(IEnumerable<MetadataDto> siteMetadata, MetadataHelper.DefaultMetadata metadata)
        {

            MetadataValueObj value = new MetadataValueObj();
            MetadataDto metadataDto = FindMetadata(siteMetadata, metadata);

            if (metadataDto != null)
            {
                if (metadataDto.MetadataDefinition.Type == MetadataHelper.MetadataType.number.ToString())
                {
                    try
                    {
                        value.DecimalValue = decimal.Parse(metadataDto.Value);
                    }
                    catch
                    {
                        // ToDecimal gives 0 when the text cannot be parsed, including null.
                        value.DecimalValue = ToDecimal(metadataDto.Value);
                    }
                }
                else if (metadataDto.MetadataDefinition.Type == MetadataHelper.MetadataType.select.ToString())
                {
                    // A select value is JSON; its value property is stored, or null when the JSON
                    // itself is null.
                    value.Value = ((dynamic)JsonConvert.DeserializeObject(metadataDto.Value))?.value;
                }
                else if (metadataDto.MetadataDefinition.Type == MetadataHelper.MetadataType.text.ToString()
                    || metadataDto.MetadataDefinition.Type == MetadataHelper.MetadataType.textarea.ToString())
                {
                    value.Value = metadataDto.Value;
                }
                else if (metadataDto.MetadataDefinition.Type == MetadataHelper.MetadataType.datetime.ToString())
                {
                    try
                    {
                        value.DateValue = DateTimeOffset.Parse(metadataDto.Value);
                    }
                    catch
                    {
                        // ToDate gives MinValue on failure, which parseDateVariables treats as no
                        // date and removes the placeholder.
                        value.DateValue = ToDate(metadataDto.Value);
                    }
                }
                else if (metadataDto.MetadataDefinition.Type == MetadataHelper.MetadataType.checkbox.ToString())
                {
                    // Only true or false text, in any case, parses; anything else gives false.
                    value.BoolValue = ToBool(metadataDto.Value);
                }
                else
                {
                    value.Value = metadataDto.Value;
                }
            }

            return value;
        }

        /// <summary>
        /// Returns the first entry whose name equals the internal name, ignoring case, or null when
        /// none does.
        /// </summary>
        public static MetadataDto FindMetadata(IEnumerable<MetadataDto> siteMetadata, MetadataHelper.DefaultMetadata metadata)
        {
            MetadataDto metadataDto = null;
            string metadataName = GetInternalName(metadata);
            foreach (MetadataDto m in siteMetadata)
            {
                if (m.MetadataDefinition.Name.Equals(metadataName, StringComparison.InvariantCultureIgnoreCase))
                {
                    metadataDto = m;
                    break;
                }
            }

            return metadataDto;
        }

        private static DateTimeOffset ToDate(string value)
        {
            DateTimeOffset returnValue = DateTimeOffset.MinValue;
            if (DateTimeOffset.TryParse(value, out DateTimeOffset tryValue))
            {
                returnValue = tryValue;
            }
            return returnValue;
        }

        private static decimal ToDecimal(string value)
        {
            decimal returnValue = 0;
            if (decimal.TryParse(value, out decimal tryValue))
            {
                returnValue = tryValue;
            }
            return returnValue;
        }

        private static bool ToBool(string value)
        {
            if (bool.TryParse(value, out bool tryValue))
            {
                return tryValue;
            }
            return false;
        }
    }
}
