/*
 * Declares three delegate types that each build an IBrinoRexAgentHarness from a context. The chat
 * factory also receives an IBrinoRexToolDispatcher, and the other two take only their own context
 * type.
 */
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using BrinoRex.AI.Abstractions;
using BrinoRex.Core.ExceptionHandling;
using BrinoRex.Core.Json;
using BrinoRex.Core.Observability;

namespace BrinoRex.Core.Services
{
    public delegate IBrinoRexAgentHarness ChatHarnessFactory(
        BrinoRexChatHarnessContext context,
        IBrinoRexToolDispatcher dispatcher);

    public delegate IBrinoRexAgentHarness OpenClawHarnessFactory(BrinoRexOpenClawHarnessContext context);

    public delegate IBrinoRexAgentHarness StructuredCliHarnessFactory(BrinoRexStructuredCliHarnessContext context);
}
