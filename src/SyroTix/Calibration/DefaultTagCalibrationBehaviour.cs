/*
 * Animates NeuroTags by scale during calibration. At initialization, each tag's scale is saved and
 * set to zero. When the tag gets focus, it grows back to its saved scale over one second, and
 * afterwards it shrinks to zero again. The saved scales live for the behaviour's lifetime.
 */
using System.Collections;
using System.Collections.Generic;
using SyroTix.NeuroTags;
using UnityEngine;

namespace SyroTix.Calibration
{
    // Default behaviour for the presence of animations
    internal class DefaultTagCalibrationBehaviour : TagCalibrationBehaviour
    {
        /// <summary>
        /// Duration of the animation when a calibrated NeuroTag comes in and then back behind the scene.
        /// </summary>
        private readonly float animationDuration = 1f;

        private readonly Dictionary<NeuroTag, Vector3> originalScales;
        public DefaultTagCalibrationBehaviour()
        {
            originalScales = new Dictionary<NeuroTag, Vector3>();
        }
        public override void OnInitialize(NeuroTag tag)
        {
            // Only the first initialization records the scale; a later run would otherwise save
            // the zero scale left by the previous one.
            if (!originalScales.ContainsKey(tag))
            {
                originalScales.Add(tag, tag.transform.localScale);
            }
            tag.transform.localScale = Vector3.zero;
        } // OnInitialize

        public override IEnumerator OnStartCalibrating(NeuroTag tag)
        {
            // Runs on the manager because this class is not a MonoBehaviour, and yielding the
            // Coroutine makes the trial wait for the animation. The lookup throws if OnInitialize
            // never ran for this tag.
            yield return calibrationManager.StartCoroutine(SmoothScale(tag.transform, originalScales[tag],
                animationDuration));
        }

        public override IEnumerator OnEndCalibrating(NeuroTag tag)
        {
            yield return calibrationManager.StartCoroutine(SmoothScale(tag.transform, Vector3.zero,
                animationDuration));
        } // OnEndCalibrating

        private IEnumerator SmoothScale(Transform target, Vector3 targetScale, float duration)
        {
            Vector3 startScale = target.localScale;

            float step = 0f;
            float currentTime = 0f;
            while (step < 1f)
            {
                target.localScale = Vector3.Lerp(startScale, targetScale, step);

                yield return null;

                currentTime += Time.deltaTime;
                step = currentTime / duration;
            }

            // The last Lerp used a step below 1, so this snaps to the exact target.
            target.localScale = targetScale;
        }
    }
} // SyroTix.Calibration
