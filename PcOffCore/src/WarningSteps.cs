/*
 * Three lead times before the end at which warnings begin; Decider.Decide throws unless they
 * strictly decrease and stay above zero.
 */
namespace PcOff.Core;

public sealed record WarningSteps(TimeSpan First, TimeSpan Second, TimeSpan Final)
{
    public static readonly WarningSteps Default = new(TimeSpan.FromMinutes(30), TimeSpan.FromMinutes(10), TimeSpan.FromMinutes(5));
    public static readonly WarningSteps Demo = new(TimeSpan.FromSeconds(60), TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(10));
    public bool IsValid => First > Second && Second > Final && Final > TimeSpan.Zero;
}
