/*
 * Declares the enums for AI engine capability, engine kind and key origin, plus constant string
 * ids for known engines.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace BrinoRex.Core.Services;

/// <summary>
/// Each capability is one bit, so an engine's capability set is an OR of members. For example, Chat
/// | Translation is 1 + 2 = 3, and BackgroundTask is 1 &lt;&lt; 9 = 512. None is 0, the empty set.
/// The enum is marked obsolete in favor of an enum said to share these bit values.
/// </summary>
[Flags]
[System.Obsolete("Use BrinoRex.AI.Abstractions.NextUIAIProfileCapability — the unified capability enum (identical bit values). Will be removed in a future major version.")]
public enum AiEngineCapability
{
    None = 0,
    Chat = 1 << 0,
    Translation = 1 << 1,
    Summarization = 1 << 2,
    Dictionary = 1 << 3,
    CodeReview = 1 << 4,
    CodeEdit = 1 << 5,
    FileSystem = 1 << 6,
    Shell = 1 << 7,
    Browser = 1 << 8,
    BackgroundTask = 1 << 9
}

public enum AiEngineKind
{
    Api,
    Agent
}

/// <summary>
/// None is the first member and so has the value 0, which is the default for an unset field.
/// </summary>
public enum AiKeyOrigin
{
    None,
    User,
    ServerProvided
}

/// <summary>
/// These are lowercase, hyphenated string ids. CustomApi ("custom") and CustomAgent
/// ("custom-agent") are distinct ids. As const values, they are built into every assembly that uses
/// them.
/// </summary>
public static class WellKnownAiEngineIds
{
    public const string OpenAi = "openai";
    public const string AzureOpenAi = "azure-openai";
    public const string DeepSeek = "deepseek";
    public const string Gemini = "gemini";
    public const string Claude = "claude";
    public const string Qwen = "qwen";
    public const string QwenInternational = "qwen-intl";
    public const string Ollama = "ollama";
    public const string LmStudio = "lmstudio";
    public const string CustomApi = "custom";
    public const string CodexCli = "codex-cli";
    public const string ClaudeCode = "claude-code";
    public const string GeminiCli = "gemini-cli";
    public const string CursorAgent = "cursor-agent";
    public const string CustomAgent = "custom-agent";
    public const string OpenClaw = "openclaw";
}
