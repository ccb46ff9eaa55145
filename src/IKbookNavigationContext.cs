/*
 * Holds an ordered list of book ids so callers can step to the next or previous one.
 */
using System.Collections.Generic;

namespace BrinoRex.Core
{
    public interface IKbookNavigationContext
    {
        void SetList(List<string> bkids, int currentIndex);
        string? GetNext(string currentBkid);
        string? GetPrev(string currentBkid);
        bool Contains(string bkid);
        bool HasContext { get; }
    }
}
