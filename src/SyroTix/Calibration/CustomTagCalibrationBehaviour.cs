/*
 * Forwards each calibration step for a NeuroTag to the matching event on the calibration manager,
 * so the listeners of those events decide how the tag is shown.
 */
using System.Collections;

namespace SyroTix.Calibration
{
    // Custom behaviour for the presence of animations
    internal class CustomTagCalibrationBehaviour : TagCalibrationBehaviour
    {
        public override void OnInitialize(NeuroTags.NeuroTag tag)
        {
            calibrationManager.onNeuroTagInitForCalibration.Invoke(tag);
        } // OnInitialize
        
        public override IEnumerator OnStartCalibrating(NeuroTags.NeuroTag tag) 
        {
            calibrationManager.onNeuroTagGetCalibrationFocus.Invoke(tag);
            // Listeners run inside Invoke, so this coroutine ends at once and the trial does not
            // wait for any animation they start.
            yield break;
        } // OnStartCalibrating

        public override IEnumerator OnEndCalibrating(NeuroTags.NeuroTag tag)
        {
            calibrationManager.onNeuroTagLoseCalibrationFocus.Invoke(tag);
            yield break;
        } // OnEndCalibrating
    } // CustomTagCalibrationBehaviour
} // SyroTix.Calibration
