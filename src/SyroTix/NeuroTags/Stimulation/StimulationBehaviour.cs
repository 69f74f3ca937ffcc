/*
 * Links a NeuroTag's stimulation state to the materials that use the stimulation shaders. The
 * constructor first subscribes the subclass's UpdateStimulation to the tag's
 * onStimulationStateUpdated event. It then resolves the shader names with Shader.Find and collects
 * every material on the tag's stimulation renderers whose shader is among those found. After that,
 * each state change the tag raises in LateUpdate, or the reset to 0 on deactivation, reaches
 * UpdateStimulation with those materials. NeuroTag.SetStimulationBehaviour calls Dispose on the
 * behaviour it replaces, so only the current one stays subscribed.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.UI;

namespace SyroTix.NeuroTags.Stimulation
{
    /// <summary>
    /// Drives the stimulation materials of a NeuroTag from its stimulation state.
    /// </summary>
    public abstract class StimulationBehaviour : IDisposable
    {
        /// <summary>
        /// NeuroTag.Start builds a DefaultStimulationBehaviour for Default and sets no behaviour at
        /// all for Custom.
        /// </summary>
        public enum BehaviourType
        {
            Default, 
            Custom
        }
        
        /** Names of the shader(s) whose materials the stimulation drives */
        public static string[] shadersNames = new string[]
        {
            "SyroTix/Stimulation",
            "SyroTix/Stimulation_unlit",
            "SyroTix/Stimulation_transparent",
            "SyroTix/Stimulation_transparent_unlit",
            "SyroTix/Stimulation_cutout",
            "SyroTix/Stimulation_cutout_unlit",
            "Shader Graphs/Stimulation",
            "Shader Graphs/Stimulation_unlit",
        };

        NeuroTag neuroTag;
        List<Shader> syroTixShaders;
        /// <summary>
        /// Stays null when no shader is found or the tag has no stimulation renderers; otherwise it
        /// is an array, possibly empty, so overrides must check for null.
        /// </summary>
        protected Material[] targetMaterials;

        /// <summary>
        /// Receives the tag's GameObject and its new stimulation value; the deactivation path sends
        /// 0.
        /// </summary>
        public abstract void UpdateStimulation(GameObject target, float stimulationValue);


        /// <summary>
        /// GetShaderNames is virtual and runs here, before a subclass constructor body, so an
        /// override must not rely on state that body sets.
        /// </summary>
        public StimulationBehaviour(NeuroTag neuroTag)
        {
            this.neuroTag = neuroTag;
            // Subscription happens even if no material is later found, so UpdateStimulation can be
            // called with targetMaterials null.
            neuroTag.onStimulationStateUpdated.AddListener(this.UpdateStimulation);
            
            // A subclass's names are kept to this behaviour; the shared list stays as it is.
            syroTixShaders = FindUsableShaders(GetShaderNames());
            // With no shader found, setup is skipped and targetMaterials is left null.
            if (syroTixShaders.Count > 0)
            {
                SetupTargetMaterials();
            }
        }

        /// <summary>
        /// Shader.Find returns null for names missing from the build, and those are dropped; an
        /// empty result is logged as an error but still returned.
        /// </summary>
        private List<Shader> FindUsableShaders(string[] shadersNames)
        {
            List<Shader> shaders = new List<Shader>();
            for (int i = 0; i < shadersNames.Length; i++)
            {
                Shader shader = Shader.Find(shadersNames[i]);
                if (shader != null)
                {
                    shaders.Add(shader);
                }
            }

            if (shaders.Count == 0)
            {
                Debug.LogError("There is no shader usable for this stimulation behaviour in your project.");
            }

            return shaders;
        }

        private void SetupTargetMaterials()
        {
            List<Material> materials = new List<Material>();
            // Returning here also leaves targetMaterials null, not empty.
            if (neuroTag.StimulationRenderers == null || neuroTag.StimulationRenderers.Length == 0)
            {
                Debug.LogError("This NeuroTag has no stimulation renderer. Please add at least one.", neuroTag);
                return;
            }
            
            for (int i = 0; i < neuroTag.StimulationRenderers.Length; i++)
            {
                List<Material> sourceMaterials = new List<Material>();
                // A Renderer takes precedence; an Image is only checked when the object has no
                // Renderer.
                Renderer renderer = neuroTag.StimulationRenderers[i].GetComponent<Renderer>();
                if (renderer == null)
                {
                    Image image = neuroTag.StimulationRenderers[i].GetComponent<Image>();
                    if (image != null)
                    {
                        // Copying gives this Image its own material, so setting _Blend does not
                        // change other Images sharing the original.
                        image.material = new Material(image.material);
                        sourceMaterials.Add(image.material);
                    }
                    else
                    {
                        Debug.LogWarning("This stimulation target have neither a Renderer nor an Image", neuroTag.StimulationRenderers[i]);
                        continue;
                    }
                }
                else
                {
                    // Reading renderer.materials returns instanced copies, so the materials
                    // collected here belong to this renderer. The first slot is copied once,
                    // before any is collected.
                    for (int j = 0; j < renderer.materials.Length; j++)
                    {
                        if (j == 0) renderer.material = new Material(renderer.material);
                        sourceMaterials.Add(renderer.materials[j]);
                    }
                }

                for (int j = 0; j < sourceMaterials.Count; j++)
                {
                    // Materials are kept only if their shader is the same object as one of the
                    // shaders found, so materials on other shaders are never driven.
                    if (syroTixShaders.Contains(sourceMaterials[j].shader))
                    {
                        materials.Add(sourceMaterials[j]);
                    }
                }
            }

            // With stimulation renderers present but no matching material, this is an empty array
            // rather than null.
            targetMaterials = materials.ToArray();
        }

        /// <summary>
        /// Override to drive materials on other shaders; the returned names feed FindUsableShaders
        /// during construction.
        /// </summary>
        protected virtual string[] GetShaderNames()
        {
            return shadersNames;
        }

        /// <summary>
        /// Only detaches the listener; the material copies made during setup stay on their
        /// renderers.
        /// </summary>
        public void Dispose()
        {
            neuroTag.onStimulationStateUpdated.RemoveListener(this.UpdateStimulation);
        }
    }
}
