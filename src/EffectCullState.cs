/*
 * Plain holder for a stopped flag and one enabled flag per light.
 */
using UnityEngine;

namespace ROR_O
{
    internal sealed class EffectCullState
    {
        internal bool secondaryStopped;
        internal bool[] lightWasEnabled;
    }
}
