namespace BrinoRex.WelroTor.Engine.Services;

/// <summary>A trigger refused by the release-tag policy of a pipeline that publishes to a store.</summary>
public sealed class ReleaseTagTriggerPolicyException(string message) : InvalidOperationException(message);
