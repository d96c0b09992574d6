namespace Common.Game {
    /// <summary>
	/// xoroshiro128+ random number generator
	/// </summary>
	public static class RandomXoroshiro {

		/// <summary>
		/// Used to avoid zero-land, by using a seed of zero, we will still get
		/// a good set of random numbers. Based on splitmix64.
		/// </summary>
		public static void Seed(ref RNGState state, ulong seed) {
			// Each call advances seed, so s0 and s1 get different values from one seed; reordering
			// these two lines changes every sequence produced.
			SetStateNum(ref state.s0, ref seed);
			SetStateNum(ref state.s1, ref seed);
		}
		private static void SetStateNum(ref ulong stateVal, ref ulong seed) {
			// The increment writes back through ref, so the next SetStateNum call continues the
			// splitmix64 stream.
			ulong z = seed += 0x9e3779b97f4a7c15;
			z = (z ^ (z >> 30)) * 0xbf58476d1ce4e5b9;
			z = (z ^ (z >> 27)) * 0x94d049bb133111eb;
			stateVal = z ^ (z >> 31);
		}

		/// <summary>
		/// k must be 1..63; with k = 0 the right shift by 64 is masked to 0 in C#, giving x | x.
		/// </summary>
		private static ulong Rotl(ulong x, int k) {
			return (x << k) | (x >> (64 - k));
		}

		/// <summary>
		/// Returns a value between ulong.MinValue and ulong.MaxValue
		/// </summary>
		public static ulong Next(ref RNGState state) {
			ulong s0 = state.s0;
			ulong s1 = state.s1;
			// The output is taken from the state before it advances, so the first value after Seed
			// depends only on the seeded s0 and s1.
			ulong result = s0 + s1;

			s1 ^= s0;
			// Rotation and shift constants 55, 14 and 36 must stay as a set; changing one alters
			// every sequence and breaks matching results between peers using the same seed.
			state.s0 = Rotl(s0, 55) ^ s1 ^ (s1 << 14); // a, b
			state.s1 = Rotl(s1, 36); // c

			return result;
		}

        /// <summary>
        /// Returns a value between 0 and int.MaxValue
        /// </summary>
        public static int NextInt(ref RNGState state) {
            // Masking keeps the low 31 bits, so the result is never negative.
            return (int)(Next(ref state) & int.MaxValue);
        }

        /// <summary>
        /// Returns a value between 0 and maxValue - 1
        /// </summary>
        public static int NextInt(ref RNGState state, int maxValue) {
            // maxValue of zero gives a modulo by zero and throws; a negative maxValue turns into a
            // huge ulong.
            return (int)Next(ref state, (ulong)maxValue);
        }

        /// <summary>
        /// Returns a value between min and max - 1
        /// </summary>
        public static ulong Next(ref RNGState state, ulong min, ulong max) {
            // max must be greater than min; with max == min this divides by zero, and with max <
            // min the subtraction wraps around.
            return min + Next(ref state) % (max - min);
        }

        /// <summary>
        /// Returns a value between 0 and max - 1
        /// </summary>
        public static ulong Next(ref RNGState state, ulong max) {
			// Modulo by a max that does not divide 2^64 gives a slight bias toward small values.
			return Next(ref state) % max;
		}

		/// <summary>
		/// Returns the next random float with a uniform distribution, between 0 and 1
		/// </summary>
		public static float NextFloat(ref RNGState state) {
			// Rounding to float can produce exactly 1.0, so the upper bound is inclusive.
			return (float)Next(ref state) / ulong.MaxValue;
		}

		/// <summary>
		/// Asks the generator to jump to a new conceptual position, allocating to
		/// a "parallel universe" supporting 2 ^ 64 values.
		/// </summary>
		public static void Jump(ref RNGState state) {
			ulong[] JUMP = { 13739361407582206667UL, 15594563132006766882UL };

			ulong s0 = 0;
			ulong s1 = 0;

			// The state is stepped once per jump bit, 128 times in all, and the XOR of the states
			// where a bit is set becomes the new state.
			for (int i = 0; i < JUMP.Length; i++) {
				for (int b = 0; b < 64; b++) {
					if ((JUMP[i] & (1UL << b)) != 0) {
						s0 ^= state.s0;
						s1 ^= state.s1;
					}
					Next(ref state);
				}
			}

			state.s0 = s0;
			state.s1 = s1;
		}

	}

}
