// Stand-in for Unity's animation (UnityEngine.Animator and its types): keeps parameters by name hash, the
// state each layer plays (Play, CrossFadeInFixedTime and the transition between), layer weights and the
// humanoid bones found by name. Plays no clips: the bones are held at their first pose; no root motion, no curves.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }

    public enum AnimatorUpdateMode { Normal = 0, UnscaledTime = 2 }

    public class AnimatorControllerParameter
    {
        public string name;
        public AnimatorControllerParameterType type { get; set; }
        public int nameHash => Animator.StringToHash(name);
    }

    public struct AnimatorStateInfo
    {
        internal int hash;
        public int shortNameHash => hash;
    }

    public struct AnimatorTransitionInfo
    {
        internal float progress;
        public float normalizedTime => progress;
    }

    public class Avatar : Object { }

    // The controller asset. Stand-in only: the host declares what the controller holds.
    public class RuntimeAnimatorController : Object
    {
        // Stand-in only: the parameters it declares.
        public AnimatorControllerParameter[] parameters = new AnimatorControllerParameter[0];
        // Stand-in only: the names of its states; the first is the base layer's default state.
        public string[] states = new string[0];
    }

    public enum HumanBodyBones
    {
        Hips, LeftUpperLeg, RightUpperLeg, LeftLowerLeg, RightLowerLeg, LeftFoot, RightFoot, Spine, Chest, Neck, Head,
        LeftShoulder, RightShoulder, LeftUpperArm, RightUpperArm, LeftLowerArm, RightLowerArm, LeftHand, RightHand,
        LeftToes, RightToes, LeftEye, RightEye, Jaw, UpperChest = 54,
    }

    // Unity evaluates its animators after the scripts' Update, before LateUpdate.
    [DefaultExecutionOrder(32000)]
    public class Animator : Behaviour
    {
        private class Layer
        {
            public int current, next, pending;
            public bool pendingFade;
            public float fadeSeconds, fadeElapsed, pendingSeconds, weight;
        }

        private RuntimeAnimatorController controller;
        private readonly Dictionary<int, float> values = new Dictionary<int, float>();
        private readonly Dictionary<int, Layer> layers = new Dictionary<int, Layer>();
        private static readonly HashSet<int> warned = new HashSet<int>();

        public Avatar avatar { get; set; }
        public AnimatorUpdateMode updateMode { get; set; }

        public RuntimeAnimatorController runtimeAnimatorController
        {
            get => controller;
            set { controller = value; Rebind(); }
        }

        public bool isInitialized => controller != null && isActiveAndEnabled;

        // Unity's Animator.StringToHash is the CRC-32 of the name.
        public static int StringToHash(string name)
        {
            uint crc = 0xFFFFFFFF;
            foreach (byte b in System.Text.Encoding.UTF8.GetBytes(name ?? ""))
            {
                crc ^= b;
                for (int k = 0; k < 8; k++) crc = (crc >> 1) ^ (0xEDB88320 & (uint)-(int)(crc & 1));
            }
            return (int)~crc;
        }

        public AnimatorControllerParameter[] parameters =>
            controller != null ? (AnimatorControllerParameter[])controller.parameters.Clone() : new AnimatorControllerParameter[0];

        // Found when the controller declares it with one of the types; otherwise warned of once, as Unity warns.
        private bool Declared(int id, AnimatorControllerParameterType a, AnimatorControllerParameterType b)
        {
            if (controller != null)
                foreach (var p in controller.parameters)
                    if (p.nameHash == id && (p.type == a || p.type == b)) return true;
            if (warned.Add(id)) Debug.LogWarning("Animator '" + name + "': parameter 'Hash " + id + "' does not exist.");
            return false;
        }

        private const AnimatorControllerParameterType F = AnimatorControllerParameterType.Float,
            B = AnimatorControllerParameterType.Bool, T = AnimatorControllerParameterType.Trigger;

        public float GetFloat(int id) => Declared(id, F, F) && values.TryGetValue(id, out var v) ? v : 0f;
        public bool GetBool(int id) => Declared(id, B, T) && values.TryGetValue(id, out var v) && v != 0f;
        public void SetFloat(int id, float value) { if (Declared(id, F, F)) values[id] = value; }

        // Mecanim's damper: moves the value towards the target by deltaTime / (dampTime + deltaTime).
        public void SetFloat(int id, float value, float dampTime, float deltaTime)
        {
            if (!Declared(id, F, F)) return;
            values.TryGetValue(id, out var now);
            values[id] = dampTime > 0f ? now + (value - now) * deltaTime / (dampTime + deltaTime) : value;
        }

        public void SetBool(int id, bool value) { if (Declared(id, B, B)) values[id] = value ? 1f : 0f; }

        // A trigger stays set until reset (there is no state machine here to consume it).
        public void SetTrigger(int id) { if (Declared(id, T, T)) values[id] = 1f; }
        public void ResetTrigger(int id) { if (Declared(id, T, T)) values[id] = 0f; }

        private Layer At(int layer)
        {
            if (layer < 0) layer = 0;
            if (!layers.TryGetValue(layer, out var l))
                layers[layer] = l = new Layer { weight = layer == 0 ? 1f : 0f };
            return l;
        }

        private bool HasState(int hash)
        {
            if (controller != null)
                foreach (var s in controller.states)
                    if (StringToHash(s) == hash) return true;
            Debug.LogWarning("Animator.GotoState: State could not be found (hash " + hash + ")");
            return false;
        }

        // As in Unity, the state is entered at the animator's next update.
        public void Play(int stateNameHash, int layer = -1, float normalizedTime = float.NegativeInfinity)
        {
            if (!HasState(stateNameHash)) return;
            var l = At(layer);
            l.pending = stateNameHash;
            l.pendingFade = false;
        }

        public void CrossFadeInFixedTime(int stateHashName, float fixedTransitionDuration, int layer = -1)
        {
            if (!HasState(stateHashName)) return;
            var l = At(layer);
            l.pending = stateHashName;
            l.pendingFade = true;
            l.pendingSeconds = fixedTransitionDuration;
        }

        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) => new AnimatorStateInfo { hash = At(layerIndex).current };
        public AnimatorStateInfo GetNextAnimatorStateInfo(int layerIndex) => new AnimatorStateInfo { hash = At(layerIndex).next };
        public bool IsInTransition(int layerIndex) => At(layerIndex).next != 0;

        public AnimatorTransitionInfo GetAnimatorTransitionInfo(int layerIndex)
        {
            var l = At(layerIndex);
            return new AnimatorTransitionInfo { progress = l.next != 0 && l.fadeSeconds > 0f ? l.fadeElapsed / l.fadeSeconds : 0f };
        }

        public void SetLayerWeight(int layerIndex, float weight) => At(layerIndex).weight = weight;
        public float GetLayerWeight(int layerIndex) => At(layerIndex).weight;

        // Takes up what was played, then runs the transitions on by deltaTime.
        public void Update(float deltaTime)
        {
            foreach (var l in layers.Values)
            {
                if (l.pending != 0)
                {
                    if (l.pendingFade && l.current != 0 && l.pendingSeconds > 0f)
                    {
                        l.next = l.pending;
                        l.fadeSeconds = l.pendingSeconds;
                        l.fadeElapsed = 0f;
                    }
                    else
                    {
                        l.current = l.pending;
                        l.next = 0;
                    }
                    l.pending = 0;
                    continue;
                }
                if (l.next == 0) continue;
                l.fadeElapsed += deltaTime;
                if (l.fadeElapsed < l.fadeSeconds) continue;
                l.current = l.next;
                l.next = 0;
            }
        }

        private void Update()
        {
            Pose();
            Update(updateMode == AnimatorUpdateMode.UnscaledTime ? Time.unscaledDeltaTime : Time.deltaTime);
        }

        // The clip's pose, written each frame before the LateUpdates as a playing clip writes it: the
        // humanoid bones back at the local rotations they had when first animated.
        private List<KeyValuePair<Transform, Quaternion>> pose;

        private void Pose()
        {
            if (pose == null)
            {
                pose = new List<KeyValuePair<Transform, Quaternion>>();
                foreach (var bone in transform.GetComponentsInChildren<Transform>(true))
                    if (bone != transform && System.Enum.IsDefined(typeof(HumanBodyBones), bone.name))
                        pose.Add(new KeyValuePair<Transform, Quaternion>(bone, bone.localRotation));
            }
            foreach (var bone in pose) bone.Key.localRotation = bone.Value;
        }

        // Parameters back to their defaults and the base layer in its default state.
        private void Rebind()
        {
            values.Clear();
            layers.Clear();
            if (controller != null && controller.states.Length > 0) At(0).current = StringToHash(controller.states[0]);
        }

        private void OnEnable() => Rebind();

        // Unity's default (keepAnimatorStateOnDisable off): a disabled animator forgets its state and parameters.
        private void OnDisable() => Rebind();

        // The humanoid bone: the descendant named after it.
        public Transform GetBoneTransform(HumanBodyBones humanBoneId) => Find(transform, humanBoneId.ToString());

        private static Transform Find(Transform under, string bone)
        {
            foreach (var child in under.children)
            {
                if (child.name == bone) return child;
                var deeper = Find(child, bone);
                if (deeper != null) return deeper;
            }
            return null;
        }
    }
}
