/*
 * Entity for the e-mail template names of one course-management instance, with one row per
 * instance. The row's key is assigned by the code rather than by the database.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace BusinessApp.Model
{
    /// <summary>
    /// The e-mail templates of a course-management instance (keyed by the instance's id): file names of the templates
    /// under ~/Modules/CourseManagement/Templates/EmailTemplates/.
    /// </summary>
    public class Courses_InstanceConfiguration
    {
        /// <summary>
        /// With DatabaseGeneratedOption.None, Entity Framework inserts the Id exactly as given. The
        /// caller must set it to the instance's id before saving, and a second row with the same Id
        /// is rejected as a duplicate key.
        /// </summary>
        [DatabaseGenerated(DatabaseGeneratedOption.None)]
        public int Id { get; set; }
        public string SignupTemplate { get; set; }
        public string DeregisterTemplate { get; set; }
        public string MessageToTeacherTemplate { get; set; }
        public string CourseCanceledTemplate { get; set; }
        public string ShareTemplate { get; set; }
        public string RegisterColleagureTemplate { get; set; }
        public string AddedToWaitinglistTemplate { get; set; }
        public string NoLongerOnWaitinglistTemplate { get; set; }
        public string MetadataChangedTemplate { get; set; }
        public string PrintParticipantsTemplate { get; set; }
        public string CalendarInviteTemplate { get; set; }
        public string CalendarCancelTemplate { get; set; }
        public string UserMovedFromWaitingListTemplate { get; set; }
    }
}
