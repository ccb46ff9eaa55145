/*
 * Immutable record holding a local user's id, name, email and avatar URL.
 */
using System.Text.Json.Serialization;

namespace BrinoRex.Core;

public record LocalUserInfo(string Uid, string Name, string Email, string AvatarUrl);
