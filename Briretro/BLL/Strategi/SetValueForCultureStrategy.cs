using System.Linq;
using Microsoft.SharePoint.Client;
using TemplateManager.BLL.Actions;

namespace Briretro.BLL.Strategi
{
    /// <summary>
    /// Chooses a template translation by the web's language, and sets it on a content type or field.
    /// </summary>
    public class SetValueForCultureStrategy
    {
        /// <summary>The translation's value in the web's language, else its first value.</summary>
        public string GetTranslationValue(Web web, Translation translation)
        {
            // Language is loaded with a round trip when it has not been loaded yet.
            var language = web.EnsureProperty(w => w.Language);
            var values = translation.Values ?? new Translation.TranslationValue[0];
            // Null Values count as none and give null. Without a match for the language, the first
            // value is used.
            return (values.FirstOrDefault(v => v.Lcid == language) ?? values.FirstOrDefault())?.Text;
        }

        /// <summary>Sets the target's property (Name, Title, Description) to the translation for the web and saves it.</summary>
        public string SetValues(Web web, Translation translation, ClientObject target, string propertyName)
        {
            var value = GetTranslationValue(web, translation);
            // The property is matched case-insensitively among writable properties. No match
            // throws InvalidOperationException.
            var property = target.GetType().GetProperties().First(p => p.Name.ToLower() == propertyName.ToLower() && p.CanWrite);
            property.SetValue(target, value);
            // Any target that is not a content type must be a Field, or the cast throws.
            var contentType = target as ContentType;
            if (contentType != null)
            {
                // Passing true also updates the content types that inherit from this one.
                contentType.Update(true);
            }
            else
            {
                ((Field)target).Update();
            }
            // The change is sent to the server only here.
            web.Context.ExecuteQueryRetry();
            return value;
        }
    }
}
