/*
 * Converts between the comma-separated id strings and id lists, and edits a string by adding or
 * removing ids while keeping the order of those already there.
 */
using System.Collections.Generic;
using System.Linq;
using PersonalLink.BLL.Managers.Contracts;
using PersonalLink.BLL.Objects;

namespace PersonalLink.BLL.Managers.Implementation
{
    /// <summary>
    /// Link and category orders are kept as comma-separated id strings ("3,1,2").
    /// </summary>
    public class LinkCollectionUtility : ILinkCollectionUtility
    {
        public List<int> GetLinkOrderList(string order)
        {
            // Null reads as empty; blank or non-numeric parts are dropped, so " 3,x,,2" gives [3,
            // 2].
            return (order ?? "").Split(',')
                .Select(x => int.TryParse(x.Trim(), out var id) ? id : (int?)null)
                .Where(x => x.HasValue)
                .Select(x => x.Value)
                .ToList();
        }

        public string GetLinkOrderString(int[] ids)
        {
            return string.Join(",", ids);
        }

        public string UpdateLinkOrderString(string order, LinkOrderOperation operation, int[] ids)
        {
            var list = GetLinkOrderList(order);
            if (operation == LinkOrderOperation.Add)
            {
                // Appends only ids not yet present, each once: "3,1,2" with Add [4,1,4] gives
                // "3,1,2,4".
                list.AddRange(ids.Except(list));
            }
            else
            {
                // Removes every occurrence of each given id; any value other than Add takes this
                // branch.
                list.RemoveAll(ids.Contains);
            }
            return GetLinkOrderString(list.ToArray());
        }
    }
}
