/*
 * Multiplicative congruential generator: each step sets the state to state × 16807 mod 2147483647.
 * The state stays in 1..2147483646, and nextFloat scales it to [0, 1).
 */
using UnityEngine;

namespace Bellanor {
    public class PRNG {
        private long _seed;

        public PRNG(long seed) {
            _seed = seed % 2147483647;
            // A zero or negative remainder is shifted up, since a zero state would stay zero
            // forever. Seed 0 becomes 2147483646; seed -5 becomes 2147483641.
            if (_seed <= 0) {
                _seed += 2147483646;
            }
        }

        public long next() {
            _seed = _seed * 16807 % 2147483647;
            return _seed;
        }

        public float nextFloat() {
            // State 1 maps to 0 and state 2147483646 maps to 1.
            return (next() - 1f) / 2147483646f;
        }

        public long nextRange(long min, long max) {
            return Mathf.FloorToInt(nextFloat() * (max - min + 1)) + min;
        }
    }
}
