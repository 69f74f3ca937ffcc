/*
 * Switches a tag's stimulation materials fully on or off from its stimulation value. It starts
 * them off and mutes the tag's Inspector listeners, so only this behaviour reacts.
 */
using UnityEngine;
using UnityEngine.Events;

namespace SyroTix.NeuroTags.Stimulation
{
    internal class DefaultStimulationBehaviour :StimulationBehaviour
    {
        public DefaultStimulationBehaviour(NeuroTag tag): base(tag)
        {
            // The base constructor has already collected targetMaterials, so this starts every
            // material at _Blend 0.
            UpdateStimulation(null, 0.0f);

            // disable the listeners set in the inspector
            int persistentCount = tag.onStimulationStateUpdated.GetPersistentEventCount();
            for (int i = 0; i < persistentCount; i++)
            {
                // Only persistent listeners are muted; the one the base constructor added with
                // AddListener still fires.
                tag.onStimulationStateUpdated.SetPersistentListenerState(i, UnityEventCallState.Off);
            }
        }

        public override void UpdateStimulation(GameObject target, float stimValue)
        {
            if (targetMaterials == null)
            {
                return;
            }

            for (int m = 0; m < targetMaterials.Length; m++)
            {
                // The threshold is strict: 0.7 gives 1, and exactly 0.5 gives 0.
                targetMaterials[m].SetFloat("_Blend", stimValue > 0.5f ? 1 : 0);
            }
        }
    }
}
