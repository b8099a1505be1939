// Stand-in for SharePoint Online CSOM (publishing), kept in memory: the image renditions of a site collection (its
// "imageRenditions" in the state: id, name, width, height).
using System.Collections.Generic;
using System.Linq;
using Stubs.SharePoint;

namespace Microsoft.SharePoint.Client.Publishing
{
    public class ImageRendition
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
    }

    public static class SiteImageRenditions
    {
        /// <summary>The renditions of the context's site collection, filled in by the next ExecuteQuery.</summary>
        public static IList<ImageRendition> GetRenditions(ClientRuntimeContext context)
        {
            List<ImageRendition> renditions = new List<ImageRendition>();
            context.Enqueue(state => renditions.AddRange(state.FindSite(context.Url).ImageRenditions
                .Select(r => new ImageRendition { Id = r.Id, Name = r.Name, Width = r.Width, Height = r.Height })));
            return renditions;
        }

        /// <summary>Replaces the site collection's renditions; a new one gets the next id.</summary>
        public static void SetRenditions(ClientRuntimeContext context, IList<ImageRendition> renditions)
        {
            List<ImageRendition> saved = renditions.Select(r => new ImageRendition { Id = r.Id, Name = r.Name, Width = r.Width, Height = r.Height }).ToList();
            context.Enqueue(state =>
            {
                foreach (ImageRendition rendition in saved.Where(r => r.Id == 0))
                {
                    rendition.Id = saved.Max(r => r.Id) + 1;
                }
                state.FindSite(context.Url).ImageRenditions = saved;
                state.Changed = true;
            });
        }
    }
}
