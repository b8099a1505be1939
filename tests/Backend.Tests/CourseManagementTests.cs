/*
 * Checks the course-management pieces. A test controller applies SignupExceptionHandling to show
 * that a SignupException's message reaches the client with status 500 while other exceptions get
 * the default error. NewCourse copies the shipped e-mail templates into the test site and writes a
 * custom template. It then stores an instance with its template configuration and returns the
 * CourseData that MailGenerator fills the [[...]] tokens from. The last test checks that
 * RoleHelper and MetadataHelper match internal names whatever their case and parse metadata values
 * by type.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Web.Hosting;
using System.Web.Http;
using Briretro.BLL.IoC;
using Briretro.BLL.Managers;
using Briretro.BLL.Objects;
using BusinessApp.BLL.Objects;
using BusinessApp.DAL.UnitOfWork;
using BusinessApp.Model;
using CourseManagement.BLL.Attributes;
using CourseManagement.BLL.Managers;
using CourseManagement.BLL.Objects;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Backend.Tests
{
    /// <summary>
    /// Nothing in the site applies SignupExceptionHandlingAttribute: this controller does, as its callers would.
    /// </summary>
    [RoutePrefix("api/tests/signup")]
    public class SignupTestController : ApiController
    {
        [HttpGet, Route("full"), SignupExceptionHandling]
        public string Full()
        {
            // A SignupException, whose message the attribute must pass to the client as the
            // response body.
            throw new SignupException("The course is full");
        }

        [HttpGet, Route("broken"), SignupExceptionHandling]
        public string Broken()
        {
            // Any other exception, which the attribute must leave to the default error handling.
            throw new InvalidOperationException("Not about signing up");
        }
    }

    [Collection("Site")]
    public class CourseManagementTests
    {
        private readonly SiteFixture _site;

        public CourseManagementTests(SiteFixture site)
        {
            _site = site;
        }

        private async Task<HttpResponseMessage> SignedInGet(string url)
        {
            // SPHostUrl is appended as the whole query string, so url must not carry a query of
            // its own.
            var request = new HttpRequestMessage(HttpMethod.Get, url + "?SPHostUrl=https://meldevia.sharepoint.localhost/");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", SignedInRequest.Token("adele@meldevia.onmicrosoft.com"));
            return await _site.Licensed.SendAsync(request);
        }

        [Fact]
        public async Task Signup_exceptions_answer_500_with_their_message_and_others_are_passed_on()
        {
            var full = await SignedInGet("api/tests/signup/full");
            Assert.Equal(HttpStatusCode.InternalServerError, full.StatusCode);
            // The body is the exception message itself, not a JSON error object.
            Assert.Equal("The course is full", await full.Content.ReadAsStringAsync());

            var broken = await SignedInGet("api/tests/signup/broken");
            Assert.Equal(HttpStatusCode.InternalServerError, broken.StatusCode);
            // A non-signup exception gets the default JSON error, whose Message hides the original
            // text.
            Assert.Equal("An error has occurred.", (string)JObject.Parse(await broken.Content.ReadAsStringAsync())["Message"]);
        }
        /// <summary>
        /// Tokens take the form [[Object.Field]], with an optional ::format and ::time zone. With
        /// the metadata below, Startdate in utc gives "2026-03-02 08:30" and in Europe/Copenhagen
        /// gives "09:30". Enddate is absent and renders empty. The tokens listed in EditVariables
        /// stay unresolved when the mail is made for editing.
        /// </summary>
        private const string Custom = "<EmailTemplate><Subject>[[Course.Name]] [[Participant.Name]]</Subject><Body>"
            + "[[Course.GUID]]|[[Course.Url]]|[[Course.CatalogUrl]]|[[Course.Location]]|[[Course.W365CM_Level]]|[[Course.Room]]|"
            + "[[Course.Startdate::yyyy-MM-dd HH:mm::utc]]|[[Course.Startdate::HH:mm::Europe/Copenhagen]]|[[Course.Enddate::HH:mm::utc]]|"
            + "[[Participant.Email]]|[[Teacher.Name]] [[Teacher.Email]]|[[Organizor.Name]] [[Organizor.Email]]|[[Message]]|"
            + "[[Calendar.SignupUrl]]|[[Calendar.CancelUrl]]|[[CurrentUser.Name]] [[CurrentUser.Email]]|[[DateTime.UtcNow::yyyy]]"
            + "</Body><EditVariables>[[Message]],[[CurrentUser.Name]]</EditVariables></EmailTemplate>";

        /// <summary>
        /// One entry per metadata type. The select value is JSON whose "value" is read as
        /// "Advanced". "12.5" parses to 12.5m and "True" to true. The name casing
        /// "w365cm_AllowExternalUsers" differs from the others on purpose, for the case test.
        /// </summary>
        private static readonly MetadataDto[] Metadata =
        {
            new MetadataDto { Value = "2026-03-02T08:30:00Z", MetadataDefinition = new MetadataDefinitionDto { Name = "W365CM_Startdate", Type = "datetime" } },
            new MetadataDto { Value = "{\"value\":\"Advanced\"}", MetadataDefinition = new MetadataDefinitionDto { Name = "W365CM_Level", Type = "select" } },
            new MetadataDto { Value = "12.5", MetadataDefinition = new MetadataDefinitionDto { Name = "W365CM_MaxParticipants", Type = "number" } },
            new MetadataDto { Value = "True", MetadataDefinition = new MetadataDefinitionDto { Name = "w365cm_AllowExternalUsers", Type = "checkbox" } },
            new MetadataDto { Value = "Room 4", MetadataDefinition = new MetadataDefinitionDto { Name = "Room", Type = "text" } }
        };

        /// <summary>
        /// The site's e-mail templates and a custom one in the test site's Modules folder, and an instance configured with the site's.
        /// </summary>
        private static CourseData NewCourse(params SiteRolePrincipalDto[] teachers)
        {
            // The test site's Modules template folder, created if missing and filled with copies
            // of the shipped templates, overwriting any earlier copies.
            var folder = HostingEnvironment.MapPath("~/Modules/CourseManagement/Templates/EmailTemplates");
            Directory.CreateDirectory(folder);
            // The shipped templates are found relative to the test binaries' base directory.
            var shipped = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../GUI/Web/Modules/CourseManagement/Templates/EmailTemplates");
            foreach (var file in Directory.GetFiles(shipped))
            {
                File.Copy(file, Path.Combine(folder, Path.GetFileName(file)), true);
            }
            // The custom template is written next to the shipped ones under the name Custom.xml.
            File.WriteAllText(Path.Combine(folder, "Custom.xml"), Custom);
            var instance = new BA_Instance { Name = "Courses" };
            using (var unitOfWork = Ioc.Resolve<IBusinessAppUnitOfWork>())
            {
                unitOfWork.GetRepository<BA_Instance>().Add(instance);
                // Saving first gives the instance its Id, which then keys its template
                // configuration.
                unitOfWork.SaveChanges();
                // Each template property names a file in the folder above. The property
                // RegisterColleagureTemplate is spelled as the model defines it.
                unitOfWork.GetRepository<Courses_InstanceConfiguration>().Add(new Courses_InstanceConfiguration
                {
                    Id = instance.Id, SignupTemplate = "Signup.xml", DeregisterTemplate = "Deregister.xml", MessageToTeacherTemplate = "MessageToTeacher.xml",
                    CourseCanceledTemplate = "CourseCanceled.xml", ShareTemplate = "Share.xml", RegisterColleagureTemplate = "RegisterColleague.xml",
                    AddedToWaitinglistTemplate = "AddedToWaitingList.xml", NoLongerOnWaitinglistTemplate = "NoLongerOnWaitingList.xml",
                    MetadataChangedTemplate = "MetadataChanged.xml", PrintParticipantsTemplate = "PrintParticipants.xml", CalendarInviteTemplate = "CalendarInvite.xml",
                    CalendarCancelTemplate = "CalendarCancel.xml", UserMovedFromWaitingListTemplate = "MovedFromWaitingList.xml"
                });
                unitOfWork.SaveChanges();
            }
            // Course data whose values the tokens resolve to. The principal is the participant,
            // the current principal is the sender, and there is one organizer.
            return new CourseData
            {
                Instance = instance,
                SharePointWebId = new Guid("0f8fad5b-d9cb-469f-a165-70867728950e"),
                SiteName = "Excel for experts",
                SiteUrl = "https://meldevia.sharepoint.localhost/sites/courses",
                DetailPageUrl = "https://meldevia.sharepoint.localhost/sites/courses/details.aspx?id=7",
                Location = "Copenhagen",
                Address = "Main Street 1",
                SiteMetadata = Metadata,
                Principal = new PrincipalDto { DisplayName = "Megan Bowen", Email = "megan@meldevia.onmicrosoft.com" },
                CurrentPrincipal = new PrincipalDto { DisplayName = "Adele Vance", Email = "adele@meldevia.onmicrosoft.com" },
                Teachers = teachers,
                Organizors = new[] { new SiteRolePrincipalDto { Id = 9, DisplayName = "Lee Gu", Email = "lee@meldevia.onmicrosoft.com" } }
            };
        }

        [Fact]
        public void Course_emails_are_made_from_the_instance_templates_or_a_custom_template()
        {
            using (new SignedInRequest("http://127.0.0.1:8080/"))
            {
                var data = NewCourse(new SiteRolePrincipalDto { Id = 3, DisplayName = "Alex Wilber", Email = "alex@meldevia.onmicrosoft.com" });
                var mails = Ioc.Resolve<MailGenerator>();

                // Subjects from every generator in order. GetGeneratedEmail accepts either an enum
                // value or a template name string such as "PrintParticipants".
                var subjects = new[]
                {
                    mails.GetSignUp(data), mails.GetDegister(data), mails.GetMessageToTeacher(data, "When?"), mails.GetCanceled(data, "Sorry"),
                    mails.GetMetadataChanged(data), mails.GetShare(data, "Look"), mails.GetRegisterColleague(data), mails.GetAddedToWaitingList(data, ""),
                    mails.GetNoLongerOnWaitingList(data, ""), mails.GetGeneratedEmail(MailGenerator.EmailTemplate.movedFromWaitingList, data),
                    mails.GetGeneratedEmail(MailGenerator.EmailTemplate.CalendarInvite, data), mails.GetGeneratedEmail("PrintParticipants", data)
                }.Select(x => x.Subject);
                Assert.Equal(new[]
                {
                    "You are signed up for Excel for experts", "You are no longer signed up for Excel for experts", "Message about Excel for experts from Adele Vance",
                    "Excel for experts is cancelled", "Excel for experts has changed", "Adele Vance shares Excel for experts with you",
                    "Adele Vance signed you up for Excel for experts", "You are on the waiting list for Excel for experts",
                    "You are no longer on the waiting list for Excel for experts", "You have a place on Excel for experts", "Excel for experts", "Participants of Excel for experts"
                }, subjects);
                Assert.Contains("<p>Dear Alex Wilber,</p><p>When?</p><p>Adele Vance (adele@meldevia.onmicrosoft.com)</p><p>Lee Gu</p>", mails.GetMessageToTeacher(data, "When?").Body);

                // Once a custom template path is set, the share mail and later the sign-up and
                // calendar-invite mails use Custom.xml instead of the instance templates.
                data.CustomEmailTemplatePath = "https://meldevia.sharepoint.localhost/sites/courses/templates/custom.xml";
                var custom = mails.GetShare(data, "Look");
                Assert.Equal("Excel for experts Megan Bowen", custom.Subject);
                // Traced from the data: Course.Url is the detail page, Course.CatalogUrl is the
                // site URL, and Course.Location renders the Address. Enddate is empty, and the
                // organizer e-mail is the configured sender address, not the organizer's own.
                Assert.Equal("0f8fad5b-d9cb-469f-a165-70867728950e|" + data.DetailPageUrl + "|" + data.SiteUrl + "|Main Street 1|Advanced|Room 4|2026-03-02 08:30|09:30||"
                    + "megan@meldevia.onmicrosoft.com|Alex Wilber alex@meldevia.onmicrosoft.com|Lee Gu no-reply@sharepoint.com|Look|"
                    + data.DetailPageUrl + "&action=calinvite|" + data.DetailPageUrl + "&action=cancelcalinvite|Adele Vance adele@meldevia.onmicrosoft.com|" + DateTime.UtcNow.Year, custom.Body);
                Assert.StartsWith("0f8fad5b-d9cb-469f-a165-70867728950e|", mails.GetGeneratedEmail(MailGenerator.EmailTemplate.CalendarInvite, data).Body);
                // In edit mode [[Message]] and [[CurrentUser.Name]], listed in EditVariables, stay
                // as literal tokens while CurrentUser.Email is filled in.
                Assert.EndsWith("|Lee Gu no-reply@sharepoint.com|[[Message]]|" + data.DetailPageUrl + "&action=calinvite|" + data.DetailPageUrl + "&action=cancelcalinvite|[[CurrentUser.Name]] adele@meldevia.onmicrosoft.com|" + DateTime.UtcNow.Year,
                    mails.GetGeneratedEmailForEdit(MailGenerator.EmailTemplate.Share, data, "Look").Body);

                // A custom calendar template path takes precedence over the custom e-mail template
                // for the calendar invite.
                data.CustomCalendarTemplatePath = "CalendarCancel.xml";
                Assert.Equal("Cancelled: Excel for experts", mails.GetGeneratedEmail(MailGenerator.EmailTemplate.CalendarInvite, data).Subject);
                Assert.Equal("Excel for experts Megan Bowen", mails.GetSignUp(data).Subject);
            }
        }

        [Fact]
        public void Teacher_tokens_stay_empty_without_a_teacher_and_organizer_mail_is_the_sender_setting()
        {
            using (new SignedInRequest("http://127.0.0.1:8080/"))
            {
                var data = NewCourse();
                // Built directly so the SenderEmail setting can be chosen. Organizer e-mail tokens
                // render that setting.
                var mails = new MailGenerator(Ioc.Resolve<IHtmlTemplateManager>(), Ioc.Resolve<IBusinessAppUnitOfWork>(), new TestSettings().With("SenderEmail", "courses@meldevia.localhost"));

                // With no teachers both teacher tokens render empty, leaving only the literal text
                // around them.
                Assert.Equal("Lee Gu courses@meldevia.localhost / ", mails.ParseVariables("[[Organizor.Name]] [[Organizor.Email]] / [[Teacher.Name]][[Teacher.Email]]", data, null));
            }
        }

        [Fact]
        public void Role_and_metadata_helpers_match_internal_names_whatever_their_case()
        {
            // Internal names are in different case from each other. The organizer role has no
            // principals and there is no participants role.
            var roles = new[]
            {
                new SiteRoleDto { InternalName = "w365cm_teacher", Principals = new[] { new SiteRolePrincipalDto { Id = 3 } } },
                new SiteRoleDto { InternalName = "W365CM_Organizer" }
            };
            Assert.True(RoleHelper.IsInSiteRole(3, roles, RoleHelper.DefaultRole.Teacher));
            Assert.False(RoleHelper.IsInSiteRole(4, roles, RoleHelper.DefaultRole.Teacher));
            // Principal 3 is not in the organizer role, which has no principals.
            Assert.False(RoleHelper.IsInSiteRole(3, roles, RoleHelper.DefaultRole.Organizer));
            // A role missing from the list gives null, not an empty list.
            Assert.Null(RoleHelper.GetSiteRolePrincipals(roles, RoleHelper.DefaultRole.Participants));

                        Assert.Equal(12.5m, MetadataHelper.GetMetadataValue(Metadata, MetadataHelper.DefaultMetadata.MaxParticipants).DecimalValue);
            Assert.True(MetadataHelper.GetMetadataValue(Metadata, MetadataHelper.DefaultMetadata.AllowExternalUsers).BoolValue);
            Assert.Equal("Advanced", MetadataHelper.GetMetadataValue(Metadata, MetadataHelper.DefaultMetadata.Level).Value);
            // Enddate is not in the metadata, so DateValue falls back to DateTimeOffset.MinValue.
            Assert.Equal(DateTimeOffset.MinValue, MetadataHelper.GetMetadataValue(Metadata, MetadataHelper.DefaultMetadata.Enddate).DateValue);
        }
    }
}
