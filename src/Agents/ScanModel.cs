using System.Globalization;

namespace Bralaria.Agents;

/// <summary>One observation by a scanner agent, with its evidence as key/value text.</summary>
internal sealed class Detection
{
    public string Name = "";
    public string Category = "";
    public string Subject = "";
    public string Key = "";
    public string Mitre = "";
    public string Description = "";
    public string Scanner = "";
    public Severity Severity;
    public double Confidence;
    public Dictionary<string, string> Evidence = new();

    /// <summary>Records one evidence value; returns the detection so calls can be chained.</summary>
    public Detection Ev(string key, object? value)
    {
        Evidence[key] = Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
        return this;
    }
}

/// <summary>An area an agent checked and found clean, or could not cover.</summary>
internal sealed class CleanCheck
{
    public string Name = "";
    public string Scanner = "";
    public string Detail = "";
}

/// <summary>Live state of one agent: written by its scanner thread, read by the window.</summary>
internal sealed class AgentProgress
{
    public int Index;
    public string Title = "";
    public string Focus = "";
    public string Stage = "";
    public string Error = "";
    public AgentState State;
    public double Percent;
    public int Detections;
    public DateTime StartedAt, FinishedAt;
}

/// <summary>Detections merged into one finding; the strongest detection comes first.</summary>
internal sealed class Finding
{
    public List<Detection> Detections = new();
    public string Category = "";
    public string Title = "";
    public string Subject = "";
    public Severity Severity;
    public double Confidence;
    public string ResearchNote = "";
    public VerificationState Verification;
    public string VerificationNote = "";
}

/// <summary>The Novacs AI verdict over one scan.</summary>
internal sealed class Assessment
{
    public Verdict Verdict;
    public List<Finding> Findings = new();
    public string Summary = "";
}
