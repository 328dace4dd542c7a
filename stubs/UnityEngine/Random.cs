// Stand-in for Unity (UnityEngine): only the members FutureTrain's scripts call; written from those callers.
using System;

namespace UnityEngine
{
    public static class Random
    {
        private static readonly System.Random source = new System.Random();

        // A float in [0, 1].
        public static float value
        {
            get
            {
                lock (source)
                {
                    return (float)source.NextDouble();
                }
            }
        }
    }
}
