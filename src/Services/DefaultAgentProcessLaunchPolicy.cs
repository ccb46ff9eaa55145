/*
 * Decides whether a provider may be launched as a local CLI agent process. Non-agent providers and
 * the gateway provider id are allowed at once. Otherwise an environment override can force a
 * refusal, and failing that the launch is refused only when the process appears to run inside a
 * macOS app sandbox. Every refusal carries the same gateway guidance text.
 */
using System;

namespace BrinoRex.Core.Services
{
    public sealed record AgentProcessLaunchDecision(bool CanLaunch, string? Reason = null)
    {
        public static AgentProcessLaunchDecision Allowed { get; } = new(true);
    }

    /// <summary>
    /// Disallows direct local CLI agent launches when BrinoRex itself is running in an application sandbox.
    /// Gateway-hosted agent providers are represented by their own provider ids and can run outside the app.
    /// </summary>
    public sealed class DefaultAgentProcessLaunchPolicy : IAgentProcessLaunchPolicy
    {
        /// <summary>
        /// The values disable, disabled or gateway, in any letter case, refuse direct launch even
        /// outside a sandbox, while any other value, or none, leaves the decision to sandbox
        /// detection.
        /// </summary>
        public const string DirectCliLaunchOverrideEnvironmentVariable = "BRINOREX_AGENT_DIRECT_CLI_LAUNCH";
        public const string GatewayGuidance =
            "Direct local CLI agent launch is unavailable from a sandboxed app host. " +
            "Use Gateway-hosted agent execution running outside the app sandbox, or install/start the BrinoRex Gateway companion. " +
            "See docs/agents/BRINOREX-GATEWAY-SETUP.md.";

        public AgentProcessLaunchDecision Evaluate(AiProviderInfo provider)
        {
            if (!provider.IsAgent || IsGatewayProvider(provider.Id))
            {
                return AgentProcessLaunchDecision.Allowed;
            }

            var overrideValue = Environment.GetEnvironmentVariable(DirectCliLaunchOverrideEnvironmentVariable);
            // A value such as enabled has no effect here, because it cannot force an allowed
            // decision inside a sandbox.
            if (string.Equals(overrideValue, "disable", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(overrideValue, "disabled", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(overrideValue, "gateway", StringComparison.OrdinalIgnoreCase))
            {
                return new(false, GatewayGuidance);
            }

            if (!IsCurrentProcessSandboxed())
            {
                return AgentProcessLaunchDecision.Allowed;
            }

            return new(false, GatewayGuidance);
        }

        /// <summary>
        /// Returns false on any platform other than macOS or Mac Catalyst. On those it checks the
        /// sandbox container id variable, then HOME, then the user profile folder, and any one
        /// signal is enough.
        /// </summary>
        internal static bool IsCurrentProcessSandboxed()
        {
            if (!IsAppleDesktopFamily())
            {
                return false;
            }

            var appleSandboxId = Environment.GetEnvironmentVariable("APP_SANDBOX_CONTAINER_ID");
            if (!string.IsNullOrWhiteSpace(appleSandboxId))
            {
                return true;
            }

            var home = Environment.GetEnvironmentVariable("HOME");
            if (LooksLikeMacAppContainerHome(home))
            {
                return true;
            }

            // The resolved profile folder still catches a container home when HOME is unset or is
            // not a container path.
            var userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            return LooksLikeMacAppContainerHome(userProfile);
        }

        /// <summary>
        /// A home such as /Users/name/Library/Containers/app/Data matches. The forward-slash form
        /// is compared case-sensitively and the backslash form case-insensitively.
        /// </summary>
        private static bool LooksLikeMacAppContainerHome(string? home)
        {
            return !string.IsNullOrWhiteSpace(home) &&
                   (home.Contains("/Library/Containers/", StringComparison.Ordinal) ||
                    home.Contains("\\Library\\Containers\\", StringComparison.OrdinalIgnoreCase));
        }

        private static bool IsAppleDesktopFamily()
        {
            return OperatingSystem.IsMacOS() || OperatingSystem.IsMacCatalyst();
        }

        /// <summary>
        /// Only the id openclaw, in any letter case, is treated as gateway-hosted.
        /// </summary>
        private static bool IsGatewayProvider(string providerId)
        {
            return string.Equals(providerId, "openclaw", StringComparison.OrdinalIgnoreCase);
        }
    }
}
