/*
 * Looks up word memory data, and reads or clears a user's dictionary history by uid.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace BrinoRex.Core
{
    public interface ILegacyStudyTools
    {
        Task<SxWordMemModel> LookupWordMemAsync(string word);
        Task<List<SxDictHistoryItem>> GetDictHistoryAsync(string uid);
        Task ClearDictHistoryAsync(string uid);
    }
}
