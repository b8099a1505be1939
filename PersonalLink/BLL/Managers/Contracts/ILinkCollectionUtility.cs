/*
 * Declares converting between an order string and a list of ids, and adding ids to or removing ids
 * from such a string.
 */
using System.Collections.Generic;
using PersonalLink.BLL.Objects;

namespace PersonalLink.BLL.Managers.Contracts
{
    public interface ILinkCollectionUtility
    {
        List<int> GetLinkOrderList(string order);
        string GetLinkOrderString(int[] ids);
        string UpdateLinkOrderString(string order, LinkOrderOperation operation, int[] ids);
    }
}
