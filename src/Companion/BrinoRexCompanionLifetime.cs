/*
 * Declares the companion lifetime enum with values fixed at 0 and 1, and routes its JSON form
 * through a dedicated converter type.
 */
using System.Text.Json.Serialization;
using BrinoRex.Core.Maui;

namespace BrinoRex.Core.Companion
{
    [JsonConverter(typeof(BrinoRexCompanionLifetimeJsonConverter))]
    public enum BrinoRexCompanionLifetime
    {
        Resident = 0,
        ParentBound = 1
    }
}
