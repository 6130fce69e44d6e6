/*
 * Shared enumerations for agent status, finding severity, verdicts and second-pass verification
 * outcomes.
 */
namespace Bralaria.Agents;

public enum AgentState { Pending, Running, Completed, Error }

public enum Severity { Info, Low, Medium, High, Critical }

public enum Verdict { Benign, LikelyLegitimate, Inconclusive, Suspicious, LikelyCheat }

/// <summary>
/// Verifier reports NotVerifiable when it cannot look, and Unconfirmed when the artifact failed to
/// reproduce.
/// </summary>
public enum VerificationState { NotVerifiable, Confirmed, Unconfirmed }
