/*
 * Named weight readings and fault cases for a simulated scale to report.
 */
using CalleLix.Application.Scale;

namespace CalleLix.Hardware.Scale;

public enum SimScaleScenario
{
    Empty, Kg0250, Kg1250, Kg5, Unstable, Disconnected, Corrupt, Negative, Repeat
}
