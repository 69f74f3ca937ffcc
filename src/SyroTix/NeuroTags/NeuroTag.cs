using System.Collections.Generic;
using UnityEngine;
using System;
using System.Linq;
using SyroTix.Events;
using SyroTix.Utility;
using SyroTix.NeuroTags.Stimulation;

namespace SyroTix.NeuroTags
{
    /// <summary>
    /// Represents a component embarqued on GameObject to define it as a interractive element in the game.
    /// </summary>
    [AddComponentMenu("SyroTix/NeuroTag")]
    [DisallowMultipleComponent]
    public class NeuroTag : MonoBehaviour
    {
        #region Variables
        /// information for screen rendering
        private NeuroTagRendererData[] neuroTagRenderers;

        /// <summary>
        /// Visible means registered with NeuroManager for tracking; active means the stimulation is
        /// shown for a valid target.
        /// </summary>
        private bool isVisible;
        private bool isActive;

        [SerializeField]
        private GameObject[] stimulationRenderers;

        /// Bounding Box in screen space of NeuroTag
        private ScreenBounds screenBounds;

        /// cache for tracked status
        private readonly List<bool> trackedByPlayers = new List<bool>
        {
            false, false, false, false, false, false, false, false
        };

        /// cache for confidence score
        private readonly List<float> confidenceScores = new List<float>
        {
            0.0f, 0.0f, 0.0f, 0.0f, 0.0f, 0.0f, 0.0f, 0.0f
        };
        
        /// Who can track this Neurotag (all players by default)
        [SerializeField] private Players trackableByPlayers = ~(Players)0;
        #endregion

        #region Callbacks

        /// Triggered when the NeuroTag is first tracked by someone
        public NeuroTagEvent onTriggered = new NeuroTagEvent();
        /// Triggered when a NeuroTag remaining tracked
        public NeuroTagEvent onMaintained = new NeuroTagEvent();
        /// Triggered when the NeruoTag is released
        public NeuroTagEvent onReleased = new NeuroTagEvent();
        /// Triggered when a NeuroTag confidence changed
        public NeuroTagConfidenceEvent onConfidenceChanged = new NeuroTagConfidenceEvent();
        
        /// <summary>
        /// Raised when IsActive switches from false to true.
        /// </summary>
        public NeuroTagEvent onBecameActivated = new NeuroTagEvent();
        
        /// <summary>
        /// Raised when IsActive switches from true to false, after the stimulation state and
        /// confidence are reset to zero.
        /// </summary>
        public NeuroTagEvent onBecameDeactivated = new NeuroTagEvent();
        
        /// <summary>
        /// Sends this GameObject and the new stimulation value, only when the value changes while
        /// the tag is active.
        /// </summary>
        public NeuroTagStimulationEvent onStimulationStateUpdated = new NeuroTagStimulationEvent();

        /// <summary>
        /// Event types shown in the inspector; only OnTriggered and OnConfidenceChanged are listed
        /// by default.
        /// </summary>
        [SerializeField]
        private List<NeuroTagEventTriggerType> m_Delegates = new List<NeuroTagEventTriggerType>()
        {
            NeuroTagEventTriggerType.OnTriggered,
            NeuroTagEventTriggerType.OnConfidenceChanged
        };
        #endregion

        public enum NeuroTagEventTriggerType
        {
            OnTriggered,
            OnMaintained,
            OnReleased,
            OnConfidenceChanged,
            OnBecameActivated,
            OnBecameDeactivated
        }
        #region Properties

        /// <summary>
        /// Last stimulation value read for the current target; reset to 0 when the tag becomes
        /// inactive.
        /// </summary>
        internal float StimState { get; private set; }

        /** Can the NeuroTag can be tracked. May be different from IsActive (e.g. used for calibration) */
        public bool IsVisible
        {
            get
            {
                return isVisible;
            }

            // Registers or unregisters on every assignment, so callers check for a change before
            // setting it.
            private set
            {
                isVisible = value;
                if (isVisible)
                {
                    // registering NeuroTag in the process of tracked objects
                    NeuroManager.RegisterNeuroTag(this);
                }
                else
                {
                    // stop tracking at the next tracking pass
                    NeuroManager.UnregisterNeuroTag(this);
                }
            }
        }

        /** NeuroTag is sent to be rendered (can be tracked and visible on screen) NeuroTag.Update() could be called */
        public bool IsActive
        {
            get { return isActive; }
            private set
            {
                // Events fire only on a real change, so setting the same value every frame raises
                // nothing.
                if (isActive != value)
                {
                    if (value)
                    {
                        isActive = true;
                        OnActivated();
                    }
                    else
                    {
                        isActive = false;
                        OnDeactivated();
                    }
                }
            }
        }


        public GameObject[] StimulationRenderers
        {
            get { return stimulationRenderers; }
            // Rebuilds the cached renderer data so visibility and bounds use the new objects.
            set
            {
                stimulationRenderers = value;
                UpdateRenderers();
            }
        }
        #endregion

        internal ScreenBounds ScreenBounds
        {
            get { return screenBounds; }
            private set { screenBounds = value; }
        }

        internal Players TrackableByPlayers
        {
            get { return trackableByPlayers; }
            set
            {
                trackableByPlayers = value;
                // Queued for NeuroManager to act on; the change is not applied here.
                NeuroManager.TagsWithChangedTracking.Enqueue(this);
            }
        }
        
        /// <summary>
        /// Represent the player ids that are concerned by the NeuroTag.
        /// i.e. If this property is set to Players.One | Players.Two, NeuroTag scripts will work only with these player results.
        /// </summary>
        [Serializable]
        [Flags]
        internal enum Players
        {
            One = 1 << 0,
            Two = 1 << 1,
            Three = 1 << 2,
            Four = 1 << 3,
            Five = 1 << 4,
            Six = 1 << 5,
            Seven = 1 << 6,
            Eight = 1 << 7
        }

        #region Unity functions

        /// <summary> Used for initialization of the NeuroTag </summary>
        void Start()
        {
            // Custom installs no behaviour, leaving stimulation to listeners of
            // onStimulationStateUpdated.
            switch (stimulationUpdateBehaviourType)
            {
                case StimulationBehaviour.BehaviourType.Default:
                    SetStimulationBehaviour(new DefaultStimulationBehaviour(this));
                    break;
                case StimulationBehaviour.BehaviourType.Custom:
                    SetStimulationBehaviour(null);
                    break;
            }
        }

        /// <summary> When the gameobject is activated again, update the renderers. </summary>
        void OnEnable()
        {
            // The renderer cache must exist before LateUpdate reads neuroTagRenderers.
            UpdateRenderers();
        }

        /// <summary> Test if the NeruoTag needs the references to be updated. </summary>
        void Update()
        {
            int rendererCount = neuroTagRenderers.Length;
            int rendererNull = 0;
            for (int i = 0; i < rendererCount; i++)
            {
                if (!neuroTagRenderers[i].rectTransform && !neuroTagRenderers[i].renderer)
                {
                    rendererNull++;
                }
            }
        }

        /// <summary> Check the visiblity of the object </summary>
        void LateUpdate()
        {
            // Fetched before the visibility update, so the target may belong to the previous
            // registration state.
            Target nowTarget = NeuroManager.GetCurrentTarget(this);

            // Calibration tags stay visible even off screen, so tracking still covers them.
            bool newVis = IsUsedForCalibration || IsNeuroTagVisible();
            if (IsVisible != newVis)
            {
                IsVisible = newVis;
            }

            // Send NeuroTag "active" if visible and assigned target
            IsActive = NeuroManager.Instance.StimulationEnabled // If the NeuroManager.StimulationEnabled is disabled, do not show the stimulation
                && nowTarget.IsValid; // just display stimulation for valid target

            if (IsActive)
            {
                // Bounds are refreshed only while active, so an inactive tag keeps its last screen
                // rectangle.
                RefreshScreenBounds();
                UInt32 nowTargetID = nowTarget.ID;
                this.screenBounds.ID = nowTargetID;

                // Compared exactly, so the event fires for any change at all.
                float stim = System.GetStimState(nowTargetID);
                if (stim != StimState)
                {
                    StimState = stim;
                    onStimulationStateUpdated.Invoke(gameObject, stim);
                }
            }
        }

        /// <summary> Called when the NeuroTag is disabled. </summary>
        void OnDisable()
        {
            // Unregisters from tracking and, if it was active, raises the deactivation events.
            IsVisible = false;
            IsActive = false;
        }

        void OnTransformParentChanged()
        {
            UpdateRenderers();
        }
        #endregion

        void OnDrawGizmos()
        {
            // Rebuilds the cache so the gizmo is right in edit mode, where OnEnable may not have
            // run.
            UpdateRenderers();
            Bounds b = GetStimulationTargetsBounds();

            // Green for active, yellow for visible only, red otherwise.
            Gizmos.color = IsActive ? Color.green : (IsVisible ? Color.yellow : Color.red);
            Gizmos.DrawWireCube(b.center, b.size);
        }


        #region Internal

        /// <summary> Renderers references for each target </summary>
        private void UpdateRenderers()
        {
            // With no renderers assigned, this GameObject itself becomes the only stimulation
            // target.
            if (stimulationRenderers == null || stimulationRenderers.Length == 0)
            {
                stimulationRenderers = new GameObject[] { this.gameObject };
            }
            int stimTargetCount = stimulationRenderers.Length;
            this.neuroTagRenderers = new NeuroTagRendererData[stimTargetCount];
            for (int i = 0; i < stimTargetCount; i++)
            {
                this.neuroTagRenderers[i] = new NeuroTagRendererData(stimulationRenderers[i]);
            }
        }

        /// <summary>
        /// player is a 0-based index; bit (1 &lt;&lt; player) must be set in trackableByPlayers,
        /// otherwise the result is ignored.
        /// </summary>
        internal void UpdateTracking(int player, TrackingResults trackingResults)
        {
            if (!trackableByPlayers.HasFlag((Players)(1 << player)))
                return;
            
            // Hit moves through triggered on the first hit, maintained on later hits, and released
            // on the first miss after a hit.
            if (trackingResults.Hit)
            {
                if (!trackedByPlayers[player])
                {
                    // First trigger
                    trackedByPlayers[player] = true;
                    onTriggered.Invoke();
                }
                else
                {
                    // The NeuroTag remains triggered
                    onMaintained.Invoke();
                }
            }
            else
            {
                if (trackedByPlayers[player])
                {
                    // The NeuroTag has just been released
                    trackedByPlayers[player] = false;
                    onReleased.Invoke();   
                }
            }

            // The confidence event fires only when the value changes, and it is kept per player.
            if (Mathf.Abs(confidenceScores[player] - trackingResults.Confidence) > Mathf.Epsilon)
            {
                confidenceScores[player] = trackingResults.Confidence;
                onConfidenceChanged.Invoke(trackingResults.Confidence);   
            }
        }

        private void OnActivated()
        {
            onBecameActivated.Invoke();
        }
        /// <summary>
        /// Shaders and listeners get zero stimulation and zero confidence before deactivation is
        /// announced.
        /// </summary>
        private void OnDeactivated()
        {
            StimState = 0.0f;
            onStimulationStateUpdated.Invoke(gameObject, 0.0f);
            onConfidenceChanged.Invoke(0.0f);
            onBecameDeactivated.Invoke();
        }
        #endregion

        #region NeuroTag Stimulation methods

        /// <summary> Test if one of the Stimulation renderer is visible from main camera. </summary>
        /// <returns> True if at least one Stimulation renderer is visible from main camera, false otherwise </returns>
        private bool IsNeuroTagVisible()
        {
            int rendererCount = this.neuroTagRenderers.Length;
            for (int i = 0; i < rendererCount; i++)
            {
                if (IsStimulationTargetVisible(this.neuroTagRenderers[i]))
                {
                    return true;
                }
            }

            return false;
        }

        /// test if an object is in frustrum of the main camera 
        private bool IsStimulationTargetVisible(NeuroTagRendererData data)
        {
            Camera cam = NeuroManager.Instance.TrackingCamera;
            if (cam == null)
            {
                Debug.LogWarning("The Tracking Camera is not referenced on the NeuroManager instance and there is no Camera tagged as MainCamera in the scene.", NeuroManager.Instance);
                return false;
            }

            // Test only if the stimulation target layer is into the camera master layer
            if ((cam.cullingMask & (1 << data.gameObject.layer)) == 0)
            {
                return false;
            }

            if (data.canvas != null && data.rectTransform != null)
            {
                // Overlay canvases pass no camera, because they render in screen space without
                // one.
                return RectTransformExtensions.IsVisibleFrom(data.rectTransform, data.canvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : cam);
            }
                
            else if (data.renderer != null)
            {
                Bounds rendBound = GetStimulationTargetBounds(data);
                // Empty bounds mean the renderer is missing or Unity reports it invisible.
                if (rendBound == default(Bounds))
                {
                    return false;
                }

                // is in front of camera?
                if (cam.WorldToViewportPoint(rendBound.center).z <= 0.0f)
                {
                    return false;
                }

                return GeometryUtility.TestPlanesAABB(GeometryUtility.CalculateFrustumPlanes(cam),
                    rendBound);
            }

            return false;
        }

        /// <summary> Convert from world coordinate to screen space. </summary>
        private void RefreshScreenBounds()
        {
            Bounds stimulationBounds = GetStimulationTargetsBounds();
            Rect rec = GetScreenRectFromBounds(stimulationBounds);
            this.ScreenBounds = RectToScreenBounds(rec);
        }

        /// <summary> Convert a rect in pixel coordinates to screen coordinate. </summary>
        private ScreenBounds RectToScreenBounds(Rect rec)
        {
            ScreenBounds bounds = new ScreenBounds()
            {
                center = rec.center,
                height = rec.height,
                width = rec.width
            };

            Camera cam = NeuroManager.Instance.TrackingCamera;
            bounds.width /= cam.pixelWidth;
            bounds.height /= cam.pixelHeight;
            // Flips y back to bottom-up after WorldToGUIPoint made it top-down; e.g. height 1080
            // and GUI y 270 give 0.75.
            bounds.center.y = 1.0f - Mathf.Clamp(((cam.pixelHeight - bounds.center.y) / cam.pixelHeight), 0.0f, 1.0f);
            bounds.center.x = Mathf.Clamp(bounds.center.x / cam.pixelWidth, 0.0f, 1.0f);

            return bounds;
        }

        /// <summary> Compute the total bounds of all NeuroTag stimulation renderes. </summary>
        /// <returns> The total bounds of all NeuroTag stimulation renderes. </returns>
        private Bounds GetStimulationTargetsBounds()
        {
            // Stays empty (zero size at the origin) when no renderer is visible and no
            // RectTransform exists.
            Bounds b = new Bounds();
            bool isFirst = true;
            for (int i = 0; i < this.neuroTagRenderers.Length; i++)
            {
                // Compatability with ParticleSystem Renderer
                Renderer renderer = neuroTagRenderers[i].renderer;
                // Renderers take priority; a RectTransform is used only when there is no Renderer.
                if (renderer != null)
                {
                    // Invisible renderers are skipped, so the bounds cover only what Unity draws.
                    if (renderer.isVisible)
                    {
                        if (isFirst)
                        {
                            b = new Bounds(renderer.bounds.center, renderer.bounds.size);
                            isFirst = false;
                        }
                        else
                        {
                            b.Encapsulate(renderer.bounds);
                        }
                    }
                }
                else
                {
                    RectTransform rt = neuroTagRenderers[i].rectTransform;
                    if (rt != null)
                    {
                        // Four world corners of the rectangle, each added to the box.
                        Vector3[] corners = new Vector3[4];
                        rt.GetWorldCorners(corners);
                        for (int j = 0; j < 4; j++)
                        {
                            if (isFirst)
                            {
                                b = new Bounds(corners[j], Vector3.zero);
                                isFirst = false;
                            }
                            else
                            {
                                b.Encapsulate(corners[j]);
                            }
                        }
                    }
                }
            }
            return b;
        }

        /// <summary> Returns a stimulation renderer bounds. </summary>
        /// <param name="data"> A stimulation renderer data </param>
        /// <returns> The stimulation target bounds if is visible, empty bounds otherwise. </returns>
        private Bounds GetStimulationTargetBounds(NeuroTagRendererData data)
        {
            Bounds b = new Bounds();
            Renderer rend = data.renderer;
            if (rend != null && rend.isVisible)
            {
                b = new Bounds(rend.bounds.center, rend.bounds.size);
            }

            return b;
        }

        /// <summary> Convert bound from world coordinate into a rectangle in screen space </summary>
        /// <returns> A rectangle encapsulatting all projected bounds corners. </returns>
        private Rect GetScreenRectFromBounds(Bounds b)
        {
            Vector3 center = b.center;
            Vector3 extent = b.extents;
            // All 8 corners of the box are projected, since perspective can make any of them the
            // extreme.
            Vector2[] pts = new Vector2[8]
            {
                WorldToGUIPoint(new Vector3(center.x-extent.x, center.y-extent.y, center.z-extent.z)),
                WorldToGUIPoint(new Vector3(center.x+extent.x, center.y-extent.y, center.z-extent.z)),
                WorldToGUIPoint(new Vector3(center.x-extent.x, center.y-extent.y, center.z+extent.z)),
                WorldToGUIPoint(new Vector3(center.x+extent.x, center.y-extent.y, center.z+extent.z)),
                WorldToGUIPoint(new Vector3(center.x-extent.x, center.y+extent.y, center.z-extent.z)),
                WorldToGUIPoint(new Vector3(center.x+extent.x, center.y+extent.y, center.z-extent.z)),
                WorldToGUIPoint(new Vector3(center.x-extent.x, center.y+extent.y, center.z+extent.z)),
                WorldToGUIPoint(new Vector3(center.x+extent.x, center.y+extent.y, center.z+extent.z))
            };
            Vector2 min = pts[0];
            Vector2 max = pts[0];
            for (int i = 1; i < 8; i++)
            {
                Vector2 pt = pts[i];
                min = Vector2.Min(min, pt);
                max = Vector2.Max(max, pt);
            }

            return new Rect(min.x, min.y, max.x - min.x, max.y - min.y);
        }

        /// <summary> Convert a point from world to screen coordinate. </summary>
        private Vector2 WorldToGUIPoint(Vector3 world)
        {
            Camera cam = NeuroManager.Instance.TrackingCamera;
            Vector2 screenPoint = cam.WorldToScreenPoint(world);
            // Screen y runs from the bottom; this flips it to top-down GUI coordinates.
            screenPoint.y = cam.pixelHeight - screenPoint.y;
            return screenPoint;
        }

        #endregion
        
        public void SetStimulationBehaviour(StimulationBehaviour behaviour)
        {
            // Disposing removes the old behaviour's listener, so two behaviours never drive the
            // same tag.
            if (stimulationUpdateBehaviour != null)
            {
                // dispose of the previous stimulation behaviour
                stimulationUpdateBehaviour.Dispose();
            }
            stimulationUpdateBehaviour = behaviour;
        }

        public StimulationBehaviour.BehaviourType stimulationUpdateBehaviourType = StimulationBehaviour.BehaviourType.Default;
        private StimulationBehaviour stimulationUpdateBehaviour;

        public bool IsUsedForCalibration { get; internal set; }
    }
}
