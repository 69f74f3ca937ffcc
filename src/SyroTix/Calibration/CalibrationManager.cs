using System;
using System.Collections;
using System.Collections.Generic;
using SyroTix.Devices;
using SyroTix.Events;
using SyroTix.NeuroTags;
using UnityEngine;
using UnityEngine.Events;

namespace SyroTix.Calibration
{
    /// <summary>
    /// The calibration manager is in charge of communicating to the lib the start of the calibration process as well as
    /// the calibration states of the NeuroTags. It can also organize animations when the NeuroTags are being calibrated.
    /// Please add this component to one of your GameObjects inside your scene.
    /// </summary>
    [AddComponentMenu("SyroTix/CalibrationManager")]
    public class CalibrationManager : MonoBehaviour
    {
        /// <summary>
        /// The NeuroTags you want to use for calibration.
        /// You must specify at least one NeuroTag.
        /// </summary>
        [SerializeField] private List<NeuroTag> neuroTags;

        #region Parameters
        /// <summary>
        /// The number of trials for the calibration process.
        /// </summary>
        public int NumberOfTrials { get; } = 12;

        /// <summary>
        /// Time of duration for a trial (in seconds).
        /// </summary>
        public float TrialDuration { get; } = 3.0f;

        /// <summary>
        /// Duration without any stimulation (= with no tag calibrated) at the beginning of the calibration (in seconds).
        /// </summary>
        public float NonControlDurationBeginning { get; } = 2.0f;

        /// <summary>
        /// Duration without any stimulation (= with no tag calibrated) at the end of the calibration (in seconds).
        /// </summary>
        public float NonControlDurationEnd { get; } = 5.0f;

        /// <summary>
        /// Remaining time before starting a new trial of the calibration process (in seconds).
        /// </summary>
        private readonly float interStimulusInterval = 0;

        /// <summary>
        /// The type of calibration process to use with the NeuroTags.
        /// </summary>
        public TagCalibrationBehaviour.BehaviourType tagCalibrationBehaviourType;

        /// <summary>
        /// The NeuroTagBehaviour to use for calibration.
        /// </summary>
        private TagCalibrationBehaviour tagCalibrationBehaviour;
        #endregion

        #region Events
        /// <summary> Use this event to be informed of the calibration process status. </summary>
        public CalibrationEvent onCalibrationOver;

        /// <summary> Use this event to be informed of an error during the calibration process. </summary>
        public CalibrationErrorEvent onCalibrationError;
        
        /// <summary> Use this event to be informed if results are available for a calibrated device. </summary>
        public CalibrationResultsEvent onCalibrationResultsAvailable;

        /// <summary> Use this event to be informed if results cannot be fetched. </summary>
        public CalibrationResultsErrorEvent onCalibrationResultsError;
        
        /// <summary> Called right before a NeuroTag is in calibration process, typically used to set the Tag's visibility to false. </summary>
        public CalibrationNeuroTagEvent onNeuroTagInitForCalibration = new CalibrationNeuroTagEvent();

        /// <summary> Called each time a NeuroTag is being calibrated, typically used to bring the Tag in front of the scene. </summary>
        public CalibrationNeuroTagEvent onNeuroTagGetCalibrationFocus = new CalibrationNeuroTagEvent();

        /// <summary> Called after a NeuroTag has been calibrated, typically used to set back the Tag behind the scene. </summary>
        public CalibrationNeuroTagEvent onNeuroTagLoseCalibrationFocus = new CalibrationNeuroTagEvent();
        
        /// <summary>
        /// Selects which of the public calibration events are enabled; only results-available is on
        /// by default.
        /// </summary>
        public enum CalibrationEventTriggerType { OnCalibrationOver, OnCalibrationError, OnCalibrationResultsAvailable, OnCalibrationResultsError }

        /// <summary> Type of the delegate enabled on the CalibrationManager </summary>
        [SerializeField]
        private List<CalibrationEventTriggerType> m_Delegates = new List<CalibrationEventTriggerType>(new[] { CalibrationEventTriggerType.OnCalibrationResultsAvailable });
        #endregion


        #region Status
        // Whether the calibration process is running or not
        public bool IsCalibrating => System.IsCalibrating();

        /// <summary>
        /// Cleared by StartCalibration and set only once every connected device has delivered its
        /// grade, so it stays false after a failed or timed-out fetch.
        /// </summary>
        public bool CalibrationResultsAvailable { get; private set; }

        // The tag being currently supervised
        private NeuroTag currentlySupervisedNeuroTag = null;

        // The coroutine waiting for results. Null if the coroutine is not started yet, 
        // and set back to null when the results are available, time out or are aborted
        private Coroutine resultsFetchingCoroutine = null;

        // The coroutine in charge of the calibration. Null if the coroutine is not started yet.
        private Coroutine calibrateTargetsCoroutine = null;
        #endregion


        /// <summary>
        /// The behaviour is built here rather than in the field initializer, so the Inspector value
        /// of tagCalibrationBehaviourType is already applied. A value other than Default or Custom
        /// leaves the behaviour null, and the first calibration would then fail at OnInitialize.
        /// </summary>
        private void Awake() 
        {
            // Instantiate the behavior depending on the type given in the Inspector
            switch (tagCalibrationBehaviourType)
            {
                case TagCalibrationBehaviour.BehaviourType.Default:
                    SetNeuroTagBehaviour(new DefaultTagCalibrationBehaviour());
                    break;
                case TagCalibrationBehaviour.BehaviourType.Custom:
                    SetNeuroTagBehaviour(new CustomTagCalibrationBehaviour());
                    break;
            }

            // NeuroTag event subscription
            var manager = NeuroManager.Instance;
            // The manager singleton may not exist yet or may already be gone, so subscription is
            // skipped instead of throwing.
            if(manager != null)
                manager.onDeviceEvent.AddListener(OnDeviceEvent);
        }

        /// <summary>
        /// Unsubscribing matters because the singleton may outlive this component and would
        /// otherwise call back into a destroyed object.
        /// </summary>
        private void OnDestroy() 
        {
            // NeuroTag event desubscription
            var manager = NeuroManager.Instance;
            if(manager != null)
                manager.onDeviceEvent.RemoveListener(OnDeviceEvent);
        }

        /// <summary>
        /// Coroutine calibrating all the NeuroTags inserted in the calibration manager.
        /// </summary>
        /// <returns></returns>
        private IEnumerator CalibrateTargets()
        {
            // Preparation may give up on a timeout without starting anything; the IsCalibrating
            // check below is what detects that.
            yield return PrepareCalibrationProcess();

            if (!IsCalibrating)
            {
                // Wrap-up runs before the error event so listeners see the tags released and
                // stimulation re-enabled.
                WrapUpCalibrationProcess();
                onCalibrationError.Invoke("Calibration remains stopped after preparation process. Abort.");
                yield break;
            }

            // The leading rest period (2 s) is run after calibration has started, so it is part of
            // the recorded session.
            yield return NonControlTrial(NonControlDurationBeginning);

            // Trials stop early once the system reports calibration stopped, for example after an
            // abort event.
            for (int i = 0; IsCalibrating && i < NumberOfTrials; i++)
            {
                // Tags are cycled round-robin: with 12 trials and 5 tags, trial 7 uses tag 2, so
                // the first two tags get 3 trials and the rest 2.
                var tagIndex = i % neuroTags.Count;
                var tag = neuroTags[tagIndex];
                yield return CalibrateNeuroTag(tag);
            }

            // Total nominal length is 2 + 12 × 3 + 5 = 43 s, plus frame waits and any behaviour
            // animations.
            yield return NonControlTrial(NonControlDurationEnd);

            // Wrap-up comes before onCalibrationOver so listeners find tags released and
            // stimulation back on.
            WrapUpCalibrationProcess();
            onCalibrationOver.Invoke();

            // Fetch results only if not interrupted by user
            resultsFetchingCoroutine = StartCoroutine(GetLastCalibrationResults());
            yield return resultsFetchingCoroutine;

            // Cleared only on this path; a calibration stopped elsewhere leaves the stale handle
            // in place.
            calibrateTargetsCoroutine = null;
        }


        /// <summary>
        /// Coroutine dealing with the trial for a <see cref="NeuroTag"/>.
        /// </summary>
        /// <param name="neuroTag">The NeuroTag to calibrate</param>
        /// <returns></returns>
        private IEnumerator CalibrateNeuroTag(NeuroTag neuroTag)
        {
            // Before running each trial for the given tag
            yield return tagCalibrationBehaviour.OnStartCalibrating(neuroTag);

            // Remain blinking between the stimulation
            if(interStimulusInterval != 0) 
                yield return new WaitForSeconds(interStimulusInterval / 2);

            // Run the calibration trial
            yield return SetNeuroTagSupervised(neuroTag, true);
            // The trial length is measured from the frame on which supervision was actually
            // accepted.
            yield return new WaitForSeconds(TrialDuration);
            yield return SetNeuroTagSupervised(neuroTag, false);

            // Blink between the stimulation
            if(interStimulusInterval != 0) 
                yield return new WaitForSeconds(interStimulusInterval / 2);

            // After running each trial for the given tag
            yield return tagCalibrationBehaviour.OnEndCalibrating(neuroTag);
        }

        #region Non Control trials
        /// <summary>
        /// Coroutine starting a trial without any stimulation.
        /// </summary>
        /// <param name="duration">Duration of the trial (in seconds)</param>
        /// <returns></returns>
        private IEnumerator NonControlTrial(float duration)
        {
            // Stimulation is turned off so no tag flashes while a null target is supervised as the
            // non-control baseline.
            var manager = NeuroManager.Instance;
            manager.StimulationEnabled = false;
            yield return SetNeuroTagSupervised(null, true);
            yield return new WaitForSeconds(duration);
            yield return SetNeuroTagSupervised(null, false);
            // Stimulation is turned back on here, and again in WrapUpCalibrationProcess in case
            // this coroutine is stopped part-way.
            manager.StimulationEnabled = true;
        }
        #endregion

        #region Preparation and End process
        // Preparation process before the calibration
        private IEnumerator PrepareCalibrationProcess()
        {
            // Wait for every NeuroTag target to become valid, with a timeout of 5 seconds per tag.
            foreach(var tag in neuroTags)
            {
                // All tags are flagged and hidden before any validity check, so a timeout still
                // leaves them flagged until wrap-up.
                tag.IsUsedForCalibration = true;
                tagCalibrationBehaviour.OnInitialize(tag);
            }
            float timeout = 0.0f;
            foreach(var tag in neuroTags)
            {
                // The 5 s budget is per tag: it resets after each valid tag, so the worst case is
                // 5 s times the number of tags.
                while(!NeuroManager.GetCurrentTarget(tag).IsValid)
                {
                    yield return null;
                    timeout += Time.deltaTime;
                    if(timeout > 5.0f)
                    {
                        Debug.LogError("At least one of the NeuroTags chosen for the calibration remains in invalid state. Cannot start calibration.", tag);
                        // Leaving without starting calibration makes the caller's IsCalibrating
                        // check report the error.
                        yield break;
                    }
                }
                timeout = 0.0f;
            }
            

            // Start calibration
            if(!System.StartCalibration())
            {
                // No wait happens on failure; if calibration is in fact running, the trials go
                // ahead anyway.
                Debug.LogWarning("Could not start calibration (maybe already started).");
            }
            else
            {
                // Waits until the system reports the started state, with no timeout, so the loop's
                // IsCalibrating test is meaningful.
                yield return new WaitWhile(() => !IsCalibrating);
            }
        } // PrepareCalibrationProcess

        /// <summary>
        /// Performs the different actions required when ending the calibration process.
        /// </summary>
        private void WrapUpCalibrationProcess()
        {
            // Potentially stop the calibration process since it might be called after an error
            if(IsCalibrating) 
                System.StopCalibration();

            // Every tag is released even if the run stopped during preparation.
            foreach (var tag in neuroTags) 
                tag.IsUsedForCalibration = false;

            // Forced back on because an interrupted NonControlTrial would otherwise leave
            // stimulation disabled.
            NeuroManager.Instance.StimulationEnabled = true;

            // Double-check that there is no NeuroTag supervised any longer after the calibration
            if(currentlySupervisedNeuroTag != null)
                StartCoroutine(SetNeuroTagSupervised(currentlySupervisedNeuroTag, false));
        }
        #endregion

        /// <summary>
        /// Sets whether a NeuroTag should be supervised and waits for the next frame refresh so that stimulation occurs.
        /// </summary>
        /// <param name="neuroTag">The NeuroTag</param>
        /// <param name="supervised">Whether or not it should supervised</param>
        /// <returns></returns>
        private IEnumerator SetNeuroTagSupervised(NeuroTag neuroTag, bool supervised)
        {
            // A null tag resolves to the non-control target used for the rest periods.
            var target = NeuroManager.GetCurrentTarget(neuroTag);

            var success = false;
            do
            {
                // Each attempt waits for the end of a frame, so the change is timed against a
                // rendered frame.
                yield return new WaitForEndOfFrame();
                // The timestamp adds the display latency so it marks when the frame is shown, not
                // when it is submitted. The loop retries every frame with no limit until the
                // target accepts.
                success = target.SetSupervised(supervised,
                    Core.Unmanaged.GetTimeMs() + SyroTix.Unity.Updater.GetDisplayLatencyMs(true));
            } while (!success);

            // Only a real tag is remembered; the non-control null target is never tracked here.
            currentlySupervisedNeuroTag = supervised && neuroTag != null ? neuroTag : null;
        }

        /// <summary>
        /// Waits until every connected device has finished the calibration, then fetches their results.
        /// </summary>
        /// <returns></returns>
        private IEnumerator GetLastCalibrationResults()
        {
            // An empty device list passes this check at once and reports no results.
            bool result = false;
            float currentTime = 0f;
            const float timeout = 30.0f;
            while (!result)
            {
                result = true;
                foreach (var dev in NeuroManager.Instance.ConnectedDevices)
                {
                    // Every connected device must reach Decoding; one slow device holds back
                    // results for all.
                    result = result && dev.GetState() == DeviceState.Decoding;
                }
                
                // The frame wait sits before the timeout test, so even an immediately ready state
                // costs one frame.
                yield return null;
                currentTime += Time.deltaTime;
                
                // Timeout is 30 s of accumulated frame time; the error event fires once and no
                // partial results are sent.
                if (currentTime >= timeout)
                {
                    var message = "Timeout: Cannot get calibration results. One of the connected devices is blocked in a calibration/busy state.";
                    resultsFetchingCoroutine = null;
                    onCalibrationResultsError.Invoke(message);
                    Debug.LogError(message);
                    yield break;
                }
            }

            // Results go out per device, so listeners receive one call per connected headset.
            foreach (var dev in NeuroManager.Instance.ConnectedDevices)
            {
                var results = dev.GetCalibrationResults();
                
                onCalibrationResultsAvailable.Invoke(dev, results.Grade);
            }
            
            // The flag is set before clearing the handle, so a later abort event finds no fetch to
            // stop.
            CalibrationResultsAvailable = true;
            resultsFetchingCoroutine = null;
        }

        /// <summary>
        /// Processes the events sent by the devices.
        /// </summary>
        /// <param name="deviceId">The device ID</param>
        /// <param name="deviceEvent">The event content</param>
        private void OnDeviceEvent(int deviceId, Core.Event.EventBase deviceEvent)
        {
            // Only BCI events are handled; other device events are ignored.
            var bciEvent = deviceEvent as Core.Event.BCIEvent;
            if (bciEvent != null)
            {
                // Error and abort are handled the same way.
                if (bciEvent.Value == Core.Event.BCIEvent.BCIEventType.CALIBRATION_ERROR || bciEvent.Value == Core.Event.BCIEvent.BCIEventType.CALIBRATION_ABORTED)
                {
                    // A running fetch means the trials already finished, so only the results are
                    // reported as failed, not the calibration.
                    if (resultsFetchingCoroutine != null)
                    {
                        StopCoroutine(resultsFetchingCoroutine);
                        resultsFetchingCoroutine = null;
                        onCalibrationResultsError.Invoke(bciEvent.ToString());
                    }
                    else
                    {
                        // Wrap-up runs before stopping the coroutine so tags and stimulation are
                        // restored even mid-trial.
                        WrapUpCalibrationProcess();
                        if(calibrateTargetsCoroutine != null)
                            StopCoroutine(calibrateTargetsCoroutine);
                        onCalibrationError.Invoke(bciEvent.ToString());
                    }
                }
            }
        } // OnDeviceEvent

        /// <summary>
        /// Set the behaviour used to control the NTMs of the NeuroTags used for calibration
        /// </summary>
        /// <param name="behaviour">A custom behaviour</param>
        public void SetNeuroTagBehaviour(TagCalibrationBehaviour behaviour)
        {
            // A null behaviour is stored as-is; calibration would then fail when it first uses the
            // behaviour.
            tagCalibrationBehaviour = behaviour;
            if (tagCalibrationBehaviour != null)
            {
                // Links the behaviour to this manager, replacing the one its constructor found by
                // scene search, so events fire on the right manager when several exist.
                tagCalibrationBehaviour.calibrationManager = this;
            }
        }

        /// <summary>
        /// Use this method for launching the calibration process.
        /// It starts at once the blinking of the NeuroTags and stops at the end of the different trials.
        /// </summary>
        public void StartCalibration() 
        {
            // An empty list is rejected here because the trial loop divides by the tag count.
            if(neuroTags.Count == 0)
            {
                Debug.LogWarning("Could not start calibration. Please fill the list with the NeuroTags you want to use for the calibration.", this);
                return;
            }
            else if(IsCalibrating || neuroTags.Exists(tag => tag.IsUsedForCalibration))
            {
                // A run still preparing, before the system reports calibrating, has already
                // flagged its tags; wrap-up releases them when the run ends.
                Debug.LogWarning("Could not start calibration because it is already started.", this);
                return;
            }

            // Cleared before starting so a stale true from a previous session is never seen during
            // the new one.
            CalibrationResultsAvailable = false;
            calibrateTargetsCoroutine = StartCoroutine(CalibrateTargets());
        } // StartCalibration
    } //CalibrationManager

    /// <summary>
    /// Struct containing the results of a finished calibration.
    /// </summary>
    public struct CalibrationResults
    {
        /// <summary>
        /// The grade of the calibration into a range from E to A.
        /// </summary>
        public CalibrationGrade Grade { get; private set; }
        /// <summary>
        /// The accuracy of the calibration in percent.
        /// </summary>
        internal float Accuracy { get; private set; }
        /// <summary>
        /// The Selection Per Minute achieved during calibration.
        /// </summary>
        internal float Spm { get; private set; }
        
        /// <summary>
        /// The grade of the calibration.
        /// </summary>
        public enum CalibrationGrade
        {
            /// <summary>Just above chance performances.</summary>
            E, 
            /// <summary>Low performances.</summary>
            D, 
            /// <summary>Average performances.</summary>
            C, 
            /// <summary>Good performances.</summary>
            B, 
            /// <summary>Excellent performances.</summary>
            A
        }

        /// <summary>
        /// Constructor only used internally - Developers shouldn't use it.
        /// </summary>
        internal CalibrationResults(float accuracy, float spm)
        {
            // Accuracy is a percentage; grade bounds are exclusive: 90 gives B, 90.1 gives A, 30
            // or less gives E.
            Accuracy = accuracy;
            Spm = spm;

            // A default-constructed struct, returned for disconnected devices, has accuracy 0 but
            // Grade E (value 0) without running this code.
            if (accuracy > 90)
                Grade = CalibrationGrade.A;
            else if (accuracy > 70)
                Grade = CalibrationGrade.B;
            else if (accuracy > 50)
                Grade = CalibrationGrade.C;
            else if (accuracy > 30)
                Grade = CalibrationGrade.D;
            else
                Grade = CalibrationGrade.E;
        }
    }
} // SyroTix.Calibration
