/*
 * Storage operations for FAQ sets and per web part views, the only FAQ data dependency of
 * SetController.
 */
using FAQ.BLL.Models.dto;
using System;
using System.Collections.Generic;

namespace FAQ.BLL.Managers
{
    public interface IFaqManager
    {
        SetDto AddOrUpdateSet(SetDto model);
        void DeleteSet(Guid setId);
        IEnumerable<SetDto> GetSets(bool onlyGlobal);
        ViewDto GetView(string webpartId);
        ViewDto AddOrUpdateView(ViewDto model);
        void SetFAQSetAsGlobal(Guid id);
    }
}
