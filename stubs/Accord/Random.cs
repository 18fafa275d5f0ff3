// Stand-in for Accord.Math.Random.Generator: the seed the clustering and forest learners draw their random numbers from.
namespace Accord.Math.Random
{
    public static class Generator
    {
        [System.ThreadStatic] private static int? _threadSeed;
        private static int? _seed;

        /// <summary>Seed for the current thread; null gives an unseeded generator.</summary>
        public static int? ThreadSeed
        {
            get => _threadSeed;
            set => _threadSeed = value;
        }

        /// <summary>Seed for all threads that set no seed of their own.</summary>
        public static int? Seed
        {
            get => _seed;
            set => _seed = value;
        }

        /// <summary>A new generator from the current seed.</summary>
        public static System.Random Random
        {
            get
            {
                var seed = _threadSeed ?? _seed;
                return seed.HasValue ? new System.Random(seed.Value) : new System.Random();
            }
        }
    }
}
