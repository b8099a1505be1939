/*
 * Copies an HttpCookie's name and value at construction; later changes to that cookie are not
 * reflected.
 */
using System.Web;

namespace Briretro.BLL.Context
{
    public class WebCookie : IContextCookie
    {
        public string Name { get; private set; }
        public string Value { get; private set; }

        public WebCookie(HttpCookie cookie)
        {
            Name = cookie.Name;
            Value = cookie.Value;
        }


    }
}
