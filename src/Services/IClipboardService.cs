/*
 * Declares an async clipboard contract for reading and writing text as strings.
 */
using System.Threading.Tasks;

namespace BrinoRex.Core.Services
{
    public interface IClipboardService
    {
        ValueTask<string> GetTextAsync();

        ValueTask SetTextAsync(string text);
    }
}
