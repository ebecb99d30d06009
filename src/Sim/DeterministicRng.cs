namespace BlastGrid.Sim;

// SplitMix64-based deterministic RNG.
public sealed class DeterministicRng
{
    private ulong state;

    public DeterministicRng(ulong seed)
    {
        state = seed;
    }

    // Deterministic derivation of a sub-seed from the match seed + a domain tag (FNV-1a hash).
    public static DeterministicRng DeriveStream(ulong matchSeed, string domain)
    {
        ulong h = 1469598103934665603UL;
        foreach (char c in domain)
        {
            h ^= c;
            h *= 1099511628211UL;
        }
        // XOR with the domain hash gives each named domain its own stream from the same match
        // seed.
        return new DeterministicRng(matchSeed ^ h);
    }

    public ulong NextUlong()
    {
        state += 0x9E3779B97F4A7C15UL;
        ulong z = state;
        z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL;
        z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL;
        return z ^ (z >> 31);
    }

    /// <summary>
    /// A bound of zero or less returns 0 without advancing the state.
    /// </summary>
    public int NextInt(int maxExclusive) => maxExclusive <= 0 ? 0 : (int)(NextUlong() % (ulong)maxExclusive);

    // Weighted pick: returns the index of the chosen bucket given non-negative integer weights.
    public int NextWeighted(int[] weights)
    {
        int total = 0;
        for (int i = 0; i < weights.Length; i++) total += weights[i];
        int roll = NextInt(total);
        for (int i = 0; i < weights.Length; i++)
        {
            roll -= weights[i];
            if (roll < 0) return i;
        }
        // Reached only when the weights sum to zero or less; an empty array returns -1.
        return weights.Length - 1;
    }
}
