/*
 * A node of a term tree; Children starts as an empty list, so a term built without children has no
 * null list.
 */
using System;
using System.Collections.Generic;

namespace Briretro.BLL.Objects
{
    public class SPTerm
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public bool IsAvailableForTagging { get; set; }
        public List<SPTerm> Children { get; set; } = new List<SPTerm>();
    }
}
