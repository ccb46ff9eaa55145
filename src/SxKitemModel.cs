/*
 * A positional record holds one item's question, answer, notes and ordering values.
 */
namespace BrinoRex.Core
{
    public record SxKitemModel(string Id,int Kbiid,int Qtype,int Ordinal,bool IsDecoration,string Question,string Answer, string Notes, string Notes1);
}
