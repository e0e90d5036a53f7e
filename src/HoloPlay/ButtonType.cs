using UnityEngine;

namespace HoloPlay
{
    public enum ButtonType
    {
        /// <summary>
        /// Each button has two names with the same value, so either may be used to index button
        /// arrays.
        /// </summary>
        SQUARE = 0,     // french-X square, I-II-I-II; aka ONE
        ONE = 0,

        LEFT = 1,       // chevron left, |◂◂◂◂| or ||◂◂◂; aka TWO
        TWO = 1,

        RIGHT = 2,      // chevron right, ▸▸▸▸| or ▸▸▸||; aka THREE
        THREE = 2,

        CIRCLE = 3,      // circle, O; aka FOUR
        FOUR = 3,

        /// <summary>
        /// HOME is 4, outside the four indexed button slots.
        /// </summary>
        HOME = 4        // for debugging purposes
    }
  }
