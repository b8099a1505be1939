/*
 * A serializable user profile: account and display names, picture and public URLs, email,
 * department, phone and location.
 */
using System;

namespace Briretro.BLL.Objects
{
    [Serializable]
    public class MeldeviaUser
    {
        public string AccountName { get; set; }
        public string Name { get; set; }
        public string PictureURL { get; set; }
        public string Email { get; set; }
        public string PublicUrl { get; set; }
        public string Department { get; set; }
        public string Phone { get; set; }
        public string Location { get; set; }
    }
}
