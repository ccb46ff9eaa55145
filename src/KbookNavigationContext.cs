/*
 * Keeps an ordered list of book ids and a map from id to position, so next and previous lookups
 * usually skip a linear scan; SetList rebuilds both together.
 */
using System;
using System.Collections.Generic;

namespace BrinoRex.Core
{
    public sealed class KbookNavigationContext : IKbookNavigationContext
    {
        private List<string> _bkids = new List<string>();
        private int _lastIndex = -1;
        /// <summary>
        /// Blank ids are skipped, and for a duplicate id the later position wins because each pass
        /// overwrites it.
        /// </summary>
        private readonly Dictionary<string, int> _indexByBkid = new Dictionary<string, int>();

        public bool HasContext => _bkids.Count > 0;

        public void SetList(List<string> bkids, int currentIndex)
        {
            // A null list becomes empty, making HasContext false; otherwise the reference is kept,
            // not copied.
            _bkids = bkids ?? new List<string>();
            _lastIndex = currentIndex;
            _indexByBkid.Clear();
            for (int i = 0; i < _bkids.Count; i++)
            {
                var bkid = _bkids[i];
                if (string.IsNullOrWhiteSpace(bkid))
                    continue;
                _indexByBkid[bkid] = i;
            }
        }

        public string? GetNext(string currentBkid)
        {
            // Ids missing from the map fall back to IndexOf; with list a,b,c, GetNext of c finds
            // 2, not below 2, so null.
            var index = _indexByBkid.TryGetValue(currentBkid, out var idx)
                ? idx
                : _bkids.IndexOf(currentBkid);
            if (index >= 0 && index < _bkids.Count - 1)
                return _bkids[index + 1];
            return null;
        }

        public string? GetPrev(string currentBkid)
        {
            var index = _indexByBkid.TryGetValue(currentBkid, out var idx)
                ? idx
                : _bkids.IndexOf(currentBkid);
            // Index 0 or -1 gives null.
            if (index > 0)
                return _bkids[index - 1];
            return null;
        }

        public bool Contains(string bkid)
        {
            if (string.IsNullOrWhiteSpace(bkid))
                return false;
            return _indexByBkid.ContainsKey(bkid);
        }
    }
}
