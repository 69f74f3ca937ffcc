using System.Collections;
using SyroTix.NeuroTags;
using UnityEngine;

namespace SyroTix.Calibration
{
    /// <summary>
    /// Class describing the different processes to undergo when a NeuroTag performs its calibration.
    /// </summary>
    public abstract class TagCalibrationBehaviour
    {
        /// <summary>
        /// Assigned by the constructor's scene search and overwritten when a manager adopts this
        /// behaviour.
        /// </summary>
        internal CalibrationManager calibrationManager;

        /// <summary>
        /// Describes the drive type of the calibration manager
        /// </summary>
        public enum BehaviourType { Default, Custom }

        /// <summary>
        /// Describes the different actions performed when initializing the calibration of a NeuroTag.
        /// </summary>
        /// <param name="tag">The current NeuroTag used for calibration.</param>
        public abstract void OnInitialize(NeuroTag tag);

        /// <summary>
        /// Describes the different actions performed when starting the calibration of a NeuroTag.
        /// </summary>
        /// <param name="tag">The current NeuroTag used for calibration.</param>
        /// <returns>The different actions performed for a calibration of a NeuroTag.</returns>
        public abstract IEnumerator OnStartCalibrating(NeuroTag tag);

        /// <summary>
        /// Describes the different actions performed when ending the calibration of a NeuroTag.
        /// </summary>
        /// <param name="tag">The current NeuroTag used for calibration.</param>
        /// <returns>The different actions performed for a calibration of a NeuroTag.</returns>
        public abstract IEnumerator OnEndCalibrating(NeuroTag tag);
        /// <summary>
        /// The lookup takes any manager in the scene; with several, the one found may differ from
        /// the owner, which SetNeuroTagBehaviour corrects.
        /// </summary>
        public TagCalibrationBehaviour()
        {
            // FindObjectOfType ignores inactive objects, so an inactive manager counts as missing.
            calibrationManager = Object.FindObjectOfType<CalibrationManager>();
            if (calibrationManager == null)
            {
                Debug.LogWarning("There is no calibration manager in your scene.");
            }
        } // Constructor

        /// <summary>
        /// Overrides the current calibration manager.
        /// </summary>
        /// <param name="newManager">The new calibration manager.</param>
        public void SetCalibrationManager(CalibrationManager newManager)
        {
            // A null here turns later event calls into NullReferenceExceptions.
            calibrationManager = newManager;
        }

    } // TagCalibrationBehaviour
} // SyroTix.Calibration
