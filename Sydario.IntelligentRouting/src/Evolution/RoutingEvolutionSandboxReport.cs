/*
 * Records the result of one sandbox run as labels of passed checks and of failures, plus an
 * overall Passed flag.
 */
using System.Collections.Generic;

namespace Sydario.IntelligentRouting.Evolution;

public sealed class RoutingEvolutionSandboxReport
{
    public bool Passed { get; set; }

    public List<string> Failures { get; set; } = new List<string>();

    public List<string> Checks { get; set; } = new List<string>();
}
