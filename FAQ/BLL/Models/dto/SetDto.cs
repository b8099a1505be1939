/*
 * Serializable transfer objects for the FAQ. A set holds categories, a category holds questions,
 * and a view names a page and carries the set it shows. Child lists start empty, so a new object
 * is filled by adding to them, not by creating the list first.
 */
using System;
using System.Collections.Generic;

namespace FAQ.BLL.Models.dto
{
    [Serializable]
    public class SetDto
    {
        public Guid Id { get; set; }
        public string Title { get; set; }
        public bool IsGlobal { get; set; }
        public List<CategoryDto> Categories { get; set; } = new List<CategoryDto>();
    }

    [Serializable]
    public class CategoryDto
    {
        public Guid Id { get; set; }
        public string Title { get; set; }
        public bool IsRoot { get; set; }
        public int Order { get; set; }
        public string PictureUrl { get; set; }
        /// <summary>
        /// Has no matching column in CategoryDao, so its value does not come from the stored
        /// category row.
        /// </summary>
        public bool ShowShowAllButton { get; set; }
        public List<QuestionDto> Questions { get; set; } = new List<QuestionDto>();
    }

    [Serializable]
    public class QuestionDto
    {
        public Guid Id { get; set; }
        public string Question { get; set; }
        public string Answer { get; set; }
        public bool IsTopFAQ { get; set; }
        public string Icon { get; set; }
        /// <summary>
        /// An object here, whereas the table row stores ModernIcon as a string.
        /// </summary>
        public IconDto ModernIcon { get; set; }
        public int Order { get; set; }
    }

    [Serializable]
    public class IconDto
    {
        public string Name { get; set; }
        public string Color { get; set; }
    }

    [Serializable]
    public class ViewDto
    {
        public Guid Id { get; set; }
        /// <summary>
        /// ViewDao has no WebpartId property, so this value is not stored as a column of the view
        /// row.
        /// </summary>
        public string WebpartId { get; set; }
        public bool UseGlobalSet { get; set; }
        public DateTime LastUpdated { get; set; }
        public string PageUrl { get; set; }
        public SetDto FaqSet { get; set; }
    }
}
