using SyroTix.Core;

namespace SyroTix.NeuroTags
{
    /// <summary> Results of a hit test. First parameter is confidence, second is the hit state. </summary>
    public struct TrackingResults
    {
        public float Confidence { get; internal set; }
        public bool Hit { get; internal set; }

        internal TrackingResults(float confidence, bool hit)
        {
            Confidence = confidence;
            Hit = hit;
        }
    }
}
