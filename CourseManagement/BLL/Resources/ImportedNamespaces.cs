// Namespaces that the course-management files import; none of their types is used in this repository.
namespace CourseManagement.BLL.Resources
{
}

namespace Briretro.Core.Resources
{
}

namespace Briretro.Model.Enums
{
}
