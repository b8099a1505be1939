/*
 * Builds email subjects and bodies from XML templates for course events such as signup,
 * deregistration, cancellation and waiting-list changes. A public Get method names a template key.
 * getTemplate turns that key into a template file path, taken either from the course instance
 * configuration or from custom paths on the CourseData. It then loads the file with the same name
 * through the HTML template manager and parses it as XML. ParseVariables replaces [[Object.Field]]
 * placeholders in the Subject and Body elements with course metadata, participant, teacher,
 * organizer, current-user, calendar-link and clock values. The edit variant leaves the
 * placeholders listed in the template's EditVariables element untouched.
 */
using Briretro.DAL.UnitOfWork;
using BusinessApp.DAL.UnitOfWork;
using BusinessApp.Model;
using Briretro.BLL.Managers;
using CourseManagement.BLL.Objects;
using Newtonsoft.Json;
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using System.Xml.XPath;
using System.Linq;
using System.Collections.Generic;
using Briretro.BLL.Objects;
using static CourseManagement.BLL.Managers.MetadataHelper;

namespace CourseManagement.BLL.Managers
{
    public class MailGenerator
    {
        /// <summary>
        /// Supplies the stored template files that getTemplate searches by file name.
        /// </summary>
        private readonly IHtmlTemplateManager _htmlTemplateManager;
        /// <summary>
        /// Used only to load the course instance configuration that maps template keys to file
        /// paths when no custom path is given.
        /// </summary>
        private readonly IBusinessAppUnitOfWork _businessAppUnitOfWork;
        /// <summary>
        /// Read for the SenderEmail setting that fills the Organizor.Email placeholder.
        /// </summary>
        private readonly IAppSettingsManager _appSettingsManager;

        public MailGenerator(IHtmlTemplateManager htmlTemplateManager,
            IBusinessAppUnitOfWork businessAppUnitOfWork,
            IAppSettingsManager appSettingsManager)
        {
            _htmlTemplateManager = htmlTemplateManager;
            _businessAppUnitOfWork = businessAppUnitOfWork;
            _appSettingsManager = appSettingsManager;
        }

        /// <summary>
        /// Each wrapper below passes one EmailTemplate member; its name string is the key that
        /// selects a template path in getTemplate.
        /// </summary>
        public GeneratedEmail GetSignUp(CourseData data)
        {
            return GetGeneratedEmail(EmailTemplate.Signup, data);
        }

        public GeneratedEmail GetDegister(CourseData data)
        {
            return GetGeneratedEmail(EmailTemplate.Deregister, data);
        }

        public GeneratedEmail GetMessageToTeacher(CourseData data, string message)
        {
            return GetGeneratedEmail(EmailTemplate.MessageToTeacher, data, message);
        }

        public GeneratedEmail GetCanceled(CourseData data, string message)
        {
            return GetGeneratedEmail(EmailTemplate.Canceled, data, message);
        }

        public GeneratedEmail GetMetadataChanged(CourseData data)
        {
            return GetGeneratedEmail(EmailTemplate.MetadataChanged, data);
        }

        public GeneratedEmail GetShare(CourseData data, string message)
        {
            return GetGeneratedEmail(EmailTemplate.Share, data, message);
        }

        /// <summary>
        /// The message defaults to empty, so a [[Message]] placeholder is removed when none is
        /// given.
        /// </summary>
        public GeneratedEmail GetRegisterColleague(CourseData data, string message = "")
        {
            return GetGeneratedEmail(EmailTemplate.RegisterColleague, data, message);
        }

        public GeneratedEmail GetAddedToWaitingList(CourseData data, string message)
        {
            return GetGeneratedEmail(EmailTemplate.AddedToWaitingList, data, message);
        }

        public GeneratedEmail GetNoLongerOnWaitingList(CourseData data, string message)
        {
            return GetGeneratedEmail(EmailTemplate.NoLongerOnWaitingList, data, message);
        }

        /// <summary>
        /// The enum member name must equal one of the case labels in getTemplate. None has no label
        /// and throws unless a custom template path is set.
        /// </summary>
        public GeneratedEmail GetGeneratedEmail(EmailTemplate template, CourseData data, string message = "")
        {
            return GetGeneratedEmail(template.ToString(), data, message);
        }

        /// <summary>
        /// Subject and body are expanded separately with no excluded placeholders. The template XML
        /// must contain /EmailTemplate/Subject and /EmailTemplate/Body, because the Value of each
        /// selected element is read directly.
        /// </summary>
        public GeneratedEmail GetGeneratedEmail(string template, CourseData data, string message = "")
        {
            XDocument doc = getTemplate(template, data.Instance.Id, data.CustomEmailTemplatePath, data.CustomCalendarTemplatePath);

            // Line breaks are removed and the text trimmed because the subject is a single header
            // line, so a multi-line Subject element becomes one line.
            string subject = ParseVariables(doc.XPathSelectElement("/EmailTemplate/Subject").Value, data,null, message).Replace("\r", "").Replace("\n", "").Trim();
            string body = ParseVariables(doc.XPathSelectElement("/EmailTemplate/Body").Value, data, null, message);

            return new GeneratedEmail
            {
                Subject = subject,
                Body = body
            };
        }

        public GeneratedEmail GetGeneratedEmailForEdit(EmailTemplate template, CourseData data, string message = "")
        {
            return GetGeneratedEmailForEdit(template.ToString(), data, message);
        }

        /// <summary>
        /// Works like GetGeneratedEmail, except that placeholders listed in the template's optional
        /// EditVariables element stay as literal text, so the result can be edited and expanded
        /// later.
        /// </summary>
        public GeneratedEmail GetGeneratedEmailForEdit(string template, CourseData data, string message = "")
        {
            XDocument doc = getTemplate(template, data.Instance.Id, data.CustomEmailTemplatePath, data.CustomCalendarTemplatePath);
            XElement editVariables = doc.XPathSelectElement("/EmailTemplate/EditVariables");
            // EditVariables holds a comma-separated list. Entries are not trimmed and are compared
            // with the full placeholder text, such as [[Course.Name]], so they must be written
            // exactly, with no spaces around commas. Without the element the list is null, which
            // ParseVariables treats as empty.
            List<string> doNotParseVariables = editVariables != null ? (editVariables.Value.Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries)).ToList() : null;
            string subject = ParseVariables(doc.XPathSelectElement("/EmailTemplate/Subject").Value, data, doNotParseVariables, message).Replace("\r", "").Replace("\n", "").Trim();
            string body = ParseVariables(doc.XPathSelectElement("/EmailTemplate/Body").Value, data,  doNotParseVariables, message);

            return new GeneratedEmail
            {
                Subject = subject,
                Body = body
            };
        }

        public class GeneratedEmail
        {
            public string Subject { get; set; }
            public string Body { get; set; }
        }

        /// <summary>
        /// Member names double as the template keys matched in getTemplate, so renaming a member
        /// changes which configuration property, if any, it selects.
        /// </summary>
        public enum EmailTemplate
        {
            None,
            Signup,
            Deregister,
            MessageToTeacher,
            Canceled,
            Share,
            RegisterColleague,
            AddedToWaitingList,
            NoLongerOnWaitingList,
            MetadataChanged,
            CalendarInvite,
            CalendarCancel,
            movedFromWaitingList
        }

        /// <summary>
        /// Resolves a template file path for the key, finds the stored template with the same file
        /// name, and returns its content parsed as XML.
        /// </summary>
        private XDocument getTemplate(string emailTemplate, int instanceId, string customTemplatePath, string calendarTemplatePath)
        {
            string templatePath;
            // Without a custom email path, the path comes from the course instance configuration,
            // with one property per template key.
            if (string.IsNullOrWhiteSpace(customTemplatePath))
            {
                Courses_InstanceConfiguration instance = _businessAppUnitOfWork.GetRepository<Courses_InstanceConfiguration>().GetByKey(instanceId);
                switch (emailTemplate)
                {
                    case "Signup":
                        templatePath = instance.SignupTemplate;
                        break;
                    case "Deregister":
                        templatePath = instance.DeregisterTemplate;
                        break;
                    case "MessageToTeacher":
                        templatePath = instance.MessageToTeacherTemplate;
                        break;
                    // CourseCanceled and Canceled share one path. CourseCanceled and
                    // PrintParticipants can only be reached through the string overloads, since
                    // EmailTemplate has no such members.
                    case "CourseCanceled":
                    case "Canceled":
                        templatePath = instance.CourseCanceledTemplate;
                        break;
                    case "Share":
                        templatePath = instance.ShareTemplate;
                        break;
                    case "RegisterColleague":
                        templatePath = instance.RegisterColleagureTemplate;
                        break;
                    case "AddedToWaitingList":
                        templatePath = instance.AddedToWaitinglistTemplate;
                        break;
                    case "NoLongerOnWaitingList":
                        templatePath = instance.NoLongerOnWaitinglistTemplate;
                        break;
                    case "MetadataChanged":
                        templatePath = instance.MetadataChangedTemplate;
                        break;
                    case "PrintParticipants":
                        templatePath = instance.PrintParticipantsTemplate;
                        break;
                    case "CalendarInvite":
                        templatePath = instance.CalendarInviteTemplate;
                        break;
                    case "CalendarCancel":
                        templatePath = instance.CalendarCancelTemplate;
                        break;
                    case "movedFromWaitingList":
                        templatePath = instance.UserMovedFromWaitingListTemplate;
                        break;
                    default:
                        throw new Exception("Unknown template specified: " + emailTemplate);
                }

            }
            else
            {
                // With a custom email path, the two calendar keys use the calendar path when one
                // is set. Every other key, and the calendar keys when no calendar path is set, use
                // the custom email path.
                if (!string.IsNullOrWhiteSpace(calendarTemplatePath))
                {
                    if (emailTemplate.Equals("CalendarInvite") ||
                        emailTemplate.Equals("CalendarCancel"))
                    {
                        templatePath = calendarTemplatePath;
                    }
                    else
                        templatePath = customTemplatePath;
                }
                else
                    templatePath = customTemplatePath;
            }
            // Only the file name of templatePath is used. It is compared case-insensitively with
            // each template name in the CourseManagement email template folder, so a path like
            // a/b/Signup.xml matches a template named signup.xml.
            HtmlTemplate cm = _htmlTemplateManager.GetTemplates(true, "CourseManagement/Templates/EmailTemplates/", true, true).FirstOrDefault(x => x.Name.ToLowerInvariant() == Path.GetFileName(templatePath)?.ToLowerInvariant());
            // A null or unmatched path ends here, and the message carries both the key and the
            // path.
            if (cm == null)
            {
                throw new Exception("Unknown template specified. emailTemplate:" + emailTemplate + " templatePath:" + templatePath);
            }

            // Content must be well-formed XML, since XDocument.Parse throws otherwise.
            return XDocument.Parse(cm.Content);
        }

        /// <summary>
        /// Replaces every occurrence of one date placeholder in template and returns the new text.
        /// values holds the parts split on ::, where values[1] is the .NET format string and an
        /// optional values[2] picks the time zone.
        /// </summary>
        private string parseDateVariables(DateTimeOffset date, string[] values, Match match, string template)
        {
            string result = template;
            // MinValue means no date was found, because ParseVariables starts from MinValue and
            // GetMetadataValue leaves DateValue at its default. In that case the placeholder is
            // removed.
            if (date > DateTimeOffset.MinValue)
            {
                if (values.Length > 2)
                {
                    try
                    {
                        // A third part of utc, in any case, formats in UTC. Any other text is used
                        // as a system time zone id. For example, [[Course.Startdate::HH:mm::W.
                        // Europe Standard Time]] converts the UTC instant to that zone before
                        // formatting.
                        if (values[2].ToLower().Equals("utc"))
                        {
                            result = result.Replace(match.Value, date.ToUniversalTime().ToString(values[1]));
                        }
                        else
                        {
                            TimeZoneInfo tz = TimeZoneInfo.FindSystemTimeZoneById(values[2]);
                            string convertedDate = TimeZoneInfo.ConvertTimeFromUtc(date.UtcDateTime, tz).ToString(values[1]);
                            result = result.Replace(match.Value, convertedDate);
                        }
                    }
                    catch
                    {
                        // When the zone id is unknown or the conversion throws, the date is
                        // formatted in its own stored offset instead.
                        string convertedDate = date.ToString(values[1]);
                        result = result.Replace(match.Value, convertedDate);
                    }
                }
                else
                {
                    // With only a format part, the date is shown in the server's local time zone.
                    string convertedDate = date.LocalDateTime.ToString(values[1]);
                    result = result.Replace(match.Value, convertedDate);
                }

            }
            else
            {
                result = result.Replace(match.Value, "");
            }
            return result;
        }

        /// <summary>
        /// Finds every [[Object.Field]] placeholder in the template and replaces it in a working
        /// copy. Unknown object types and unknown fields are left as they are, and a null or empty
        /// template returns an empty string.
        /// </summary>
        public string ParseVariables(string template, CourseData data, List<string> doNotParseVariables, string message = "")
        {
            if (string.IsNullOrEmpty(template))
            {
                return string.Empty;
            }

            // Copied to a list once for the repeated name lookups below.
            ICollection<BusinessApp.BLL.Objects.MetadataDto> siteMetadata = data.SiteMetadata.ToList();
            Briretro.BLL.Objects.PrincipalDto principal = data.Principal;
            string detailsPage = data.DetailPageUrl;
            string siteName = data.SiteName;
            string principalName = string.Empty;
            string principalEmail = string.Empty;
            string result = template;
            string participantUrl = string.Empty;

            if (doNotParseVariables == null)
            {
                doNotParseVariables = new List<string>();
            }

            // Group 1 is the object type, running up to the first dot and excluding dot, |, ^ and
            // ]. Group 2 is everything after that dot up to the closing brackets. For
            // [[Course.Startdate::dd.MM.yyyy]], group 1 is Course and group 2 is
            // Startdate::dd.MM.yyyy. [[Message]] gives Message and an empty group 2.
            Regex regex = new Regex(@"\[\[([^\.|^\]]*)\.?([^\]]*)\]\]");
            // Matches come from the original template while replacements go into result, so text
            // inserted by one replacement is not scanned as a new placeholder. Replace swaps every
            // occurrence, so a repeated placeholder is fully handled at its first match.
            foreach (Match match in regex.Matches(template))
            {
                string objectType = match.Groups[1].Value;

                // Compared with the whole match, brackets included.
                if (doNotParseVariables.Contains(match.Value))
                {
                    continue;
                }

                switch (objectType)
                {
                    case "Course":
                        // Two or more ::-separated parts mark a date placeholder, while a single
                        // part is a plain field name.
                        string[] values = match.Groups[2].Value.Split(new string[] { "::" }, StringSplitOptions.RemoveEmptyEntries);
                        if (values.Length > 1)
                        {
                            DateTimeOffset dateValue = DateTimeOffset.MinValue;
                            // A name that equals a DefaultMetadata member after AppPrefix is
                            // removed is read through GetMetadataValue, so both Startdate and the
                            // prefixed internal name work. Other names are looked up by exact
                            // metadata name and their text parsed as a date, and the value stays
                            // MinValue if parsing fails.
                            if (Enum.TryParse(values[0].Replace(AppPrefix, ""), out MetadataHelper.DefaultMetadata mVal))
                            {
                                dateValue = GetMetadataValue(data.SiteMetadata, mVal).DateValue;
                            }
                            else if (DateTimeOffset.TryParse(GetValue(siteMetadata.FirstOrDefault(m =>
                                m.MetadataDefinition.Name.Equals(values[0])), ""), out DateTimeOffset dtValue))
                            {
                                dateValue = dtValue;
                            }

                            result = parseDateVariables(dateValue, values, match, result);
                        }
                        else
                        {
                            // Built-in fields are handled first. Any other name is looked up by
                            // exact metadata definition name through GetValue, and an unknown name
                            // becomes empty text.
                            switch (match.Groups[2].Value)
                            {
                                case "GUID":
                                    result = result.Replace(match.Value, data.SharePointWebId.ToString());
                                    break;
                                case "Url":
                                    result = result.Replace(match.Value, detailsPage);
                                    break;
                                case "Name":
                                    result = result.Replace(match.Value, siteName);
                                    break;
                                case "CatalogUrl":
                                    result = result.Replace(match.Value, data.SiteUrl);
                                    break;
                                case "Location":
                                    // Address, when non-empty, takes precedence over Location.
                                    string location = data.Location;
                                    if (!string.IsNullOrEmpty(data.Address))
                                    {
                                        location = data.Address;
                                    }
                                    result = result.Replace(match.Value, location);
                                    break;
                                default:
                                    result = result.Replace(match.Value, GetValue(siteMetadata.FirstOrDefault(m => m.MetadataDefinition.Name.Equals(match.Groups[2].Value))));
                                    break;
                            }
                        }

                        break;
                    case "Participant":
                        // Participant fields come from data.Principal, and a null or empty email
                        // becomes empty text.
                        switch (match.Groups[2].Value)
                        {
                            case "Name":
                                result = result.Replace(match.Value, principal.DisplayName);
                                break;
                            case "Email":
                                string participantEmail = string.IsNullOrEmpty(principal.Email) ? string.Empty : principal.Email;
                                result = result.Replace(match.Value, participantEmail);
                                break;
                        }
                        break;
                    case "Teacher":
                        // Only the first teacher is used, and with no teachers both fields become
                        // empty. principalName and principalEmail are shared with the Organizor
                        // case, so they are reset on every match to keep earlier values from
                        // leaking in.
                        BusinessApp.BLL.Objects.SiteRolePrincipalDto teacher = data.Teachers.FirstOrDefault();
                        principalName = principalEmail = string.Empty;
                        if (teacher != null)
                        {
                            principalName = teacher.DisplayName;
                            principalEmail = teacher.Email;
                        }

                        switch (match.Groups[2].Value)
                        {
                            case "Name":
                                result = result.Replace(match.Value, principalName);
                                break;
                            case "Email":
                                result = result.Replace(match.Value, principalEmail);
                                break;
                        }
                        break;
                    case "Organizor":
                        BusinessApp.BLL.Objects.SiteRolePrincipalDto organizor = data.Organizors.FirstOrDefault();
                        principalName = principalEmail = string.Empty;
                        if (organizor != null)
                        {
                            // Organizor.Email is the configured SenderEmail setting, or a fixed
                            // fallback address, not the organizer's own address. It is empty only
                            // when there is no organizer.
                            string senderEmail = _appSettingsManager.GetAppSetting("SenderEmail");
                            principalName = organizor.DisplayName;
                            principalEmail = !string.IsNullOrEmpty(senderEmail) ? senderEmail : "no-reply@sharepoint.com";
                        }

                        switch (match.Groups[2].Value)
                        {
                            case "Name":
                                result = result.Replace(match.Value, principalName);
                                break;
                            case "Email":
                                result = result.Replace(match.Value, principalEmail);
                                break;
                        }
                        break;
                    case "Message":
                        result = result.Replace(match.Value, message);
                        break;
                    case "Calendar":
                        switch (match.Groups[2].Value)
                        {
                            case "CancelUrl":
                                // The action parameter is appended with &, so the detail page URL
                                // is expected to carry a query string already. For example, a URL
                                // ending in ?id=5 becomes ?id=5&action=cancelcalinvite.
                                participantUrl = string.Format("{0}&action=cancelcalinvite", detailsPage);
                                result = result.Replace(match.Value, participantUrl);
                                break;
                            case "SignupUrl":
                                participantUrl = string.Format("{0}&action=calinvite", detailsPage);
                                result = result.Replace(match.Value, participantUrl);
                                break;
                        }
                        break;
                    case "CurrentUser":
                        switch (match.Groups[2].Value)
                        {
                            case "Name":
                                result = result.Replace(match.Value, data.CurrentPrincipal.DisplayName);
                                break;
                            case "Email":
                                string currentUserEmail = string.IsNullOrEmpty(data.CurrentPrincipal.Email) ? string.Empty : data.CurrentPrincipal.Email;
                                result = result.Replace(match.Value, currentUserEmail);
                                break;
                        }
                        break;
                    case "DateTime":
                        // DateTime placeholders use the current clock. [[DateTime.Now::HH:mm]]
                        // splits into keyword Now and format HH:mm. [[DateTime.UtcNow]] keeps the
                        // whole field as the keyword and uses the sortable format s.
                        string[] dtValues = match.Groups[2].Value.Split(new string[] { "::" }, StringSplitOptions.RemoveEmptyEntries);
                        string dateTimeFormat = "s";
                        string dateTimeKeyword = match.Groups[2].Value;
                        if (dtValues.Length > 1)
                        {
                            dateTimeKeyword = dtValues[0];
                            dateTimeFormat = dtValues[1];
                        }

                        switch (dateTimeKeyword)
                        {
                            case "UtcNow":
                                result = result.Replace(match.Value, DateTime.UtcNow.ToString(dateTimeFormat));
                                break;
                            case "Now":
                                result = result.Replace(match.Value, DateTime.Now.ToString(dateTimeFormat));
                                break;
                        }
                        break;
                }
            }

            return result;
        }

        /// <summary>
        /// Returns defaultValue when the metadata is null or its definition type is null or empty.
        /// For select, the stored JSON object's value property is returned. For any other type, the
        /// raw Value is returned, or defaultValue when Value is null.
        /// </summary>
        private string GetValue(BusinessApp.BLL.Objects.MetadataDto metadataDto, string defaultValue = "")
        {
            string type = metadataDto?.MetadataDefinition.Type ?? "";

            switch (type)
            {
                case "":
                    return defaultValue;
                case "select":
                    dynamic jsonValue = JsonConvert.DeserializeObject(metadataDto.Value);
                    return jsonValue.value;
                default:
                    return (metadataDto.Value ?? defaultValue).ToString();
            }
        }

    }
}
