using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

using Microsoft.Extensions.Http;
using Microsoft.Extensions.Logging;

using BrinoRex.WelroTor.Domain.Entities;

namespace BrinoRex.WelroTor.Engine.Notifications;

/// <summary>
///   Channel-specific options for the inbox notification channel: service endpoints, client
///   credentials and the recipient users, groups and roles.
/// </summary>
public sealed record BrinoRexInboxChannelConfig(
  string BaseUrl,
  string? TokenUrl,
  string? ClientId,
  string? Scope,
  string? AppKey,
  IReadOnlyList<string>? UserIds,
  IReadOnlyList<string>? GroupIds,
  IReadOnlyList<string>? RoleKeys);
