// Stands in for Unity's Random.
namespace UnityEngine
{
    public static class Random
    {
        private static System.Random generator = new System.Random();

        public static void InitState(int seed) { generator = new System.Random(seed); }

        // 0 and 1 both included, like Unity.
        public static float value => generator.Next(0, 16777217) / 16777216f;

        // Float: max included. Int: max excluded; with max below min the result lies in (max, min].
        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (maxInclusive - minInclusive) * value;

        public static int Range(int minInclusive, int maxExclusive)
        {
            if (minInclusive == maxExclusive) return minInclusive;
            if (minInclusive < maxExclusive) return minInclusive + (int)(generator.NextInt64((long)maxExclusive - minInclusive));
            return maxExclusive + 1 + (int)(generator.NextInt64((long)minInclusive - maxExclusive));
        }

        internal static void ResetState() { generator = new System.Random(); }
    }
}
