/*
 * Enums that name what triggered a comparison and which direction of a metric counts as better.
 */
namespace BrileTia.Core.Metrics;

public enum ComparisonKind { Manual, GameLaunch, Restore }

public enum Better { Lower, Higher, Neutral }
