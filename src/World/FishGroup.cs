/*
 * Holds one group's species, shared goal with its timer, pace, member indices, and an anemone
 * index defaulting to -1.
 */
using System.Collections.Generic;
using System.Numerics;
using Reef.Content;

namespace Reef.World;

public sealed class FishGroup
{
    public int Species;              // owning species index (>= 0)
    public Vector3 Goal;
    public float GoalTimer;
    public float PacePhase;
    public readonly List<int> Members = new();
    public int Anemone = -1;
    public float Pace = 1f;          // per-group cruise multiplier
}
