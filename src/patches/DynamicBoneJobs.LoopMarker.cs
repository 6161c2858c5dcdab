namespace ROR_O.patches {

    internal static partial class DynamicBoneJobs {

        /// <summary>
        /// Only the type of the inserted player loop system: it names the batch in the loop and
        /// lets a second install find the first.
        /// </summary>
        private struct LoopMarker { }
    }
}
