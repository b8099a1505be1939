/*
 * Course states: draft, active, completed and cancelled take 0 to 3 in order, and none is set
 * apart at 100.
 */
using Briretro.Model.Enums;

namespace CourseManagement.BLL.Objects
{
    public enum CourseStatus
    {
        draft,
        active,
        completed,
        cancelled,
        none = 100
    }
}
