// Stand-in for Lethal Company's player: moved by its external forces each frame; killed, it spawns its dead body
// with its body parts where it stood. The dead body follows what it is attached to.
using UnityEngine;
using Unity.Netcode;

public enum CauseOfDeath
{
    Unknown,
    Bludgeoning,
    Gravity,
    Blast,
    Strangulation,
    Suffocation,
    Mauling
}

public class QuickMenuManager : MonoBehaviour
{
    public bool isMenuOpen;
}

public class WalkieTalkie : MonoBehaviour
{
    // no walkie-talkie is switched on in the stand-in's world, so nothing carries the sound
    public static void TransmitOneShotAudio(AudioSource audioSource, AudioClip clip, float vol = 1f)
    {
    }
}

public class DeadBodyInfo : MonoBehaviour
{
    public Rigidbody[] bodyParts;
    public Transform attachedTo;
    public Rigidbody attachedLimb;
    public bool matchPositionExactly;
    public float speedMultiplier = 1f;

    public void DeactivateBody(bool setActive) => gameObject.SetActive(setActive);

    // moves the body so that the attached limb sits where it is attached
    private void LateUpdate()
    {
        if (attachedTo == null || attachedLimb == null) return;
        transform.position += attachedTo.position - attachedLimb.position;
    }
}

namespace GameNetcodeStuff
{
    public class PlayerControllerB : NetworkBehaviour
    {
        public ulong playerClientId;
        public bool isPlayerControlled;
        public bool isPlayerDead;
        public bool isInsideFactory;
        public bool isInHangarShipRoom;
        public bool isClimbingLadder;
        public bool inTerminalMenu;
        public bool isTypingChat;
        public bool inSpecialInteractAnimation;
        public EnemyAI inAnimationWithEnemy;
        public EnemyAI enemyWaitingForBodyRagdoll;
        public DeadBodyInfo deadBody;
        public CauseOfDeath causeOfDeath;
        public CharacterController thisController;
        public Camera gameplayCamera;
        public Transform thisPlayerBody;
        public QuickMenuManager quickMenuManager;
        public Vector3 externalForces;
        private float cameraUp;

        public void KillPlayer(Vector3 bodyVelocity, bool spawnBody = true, CauseOfDeath causeOfDeath = CauseOfDeath.Unknown, int deathAnimation = 0, Vector3 positionOffset = default, bool setOverrideDropItems = false)
        {
            if (isPlayerDead) return;
            isPlayerDead = true;
            isPlayerControlled = false;
            this.causeOfDeath = causeOfDeath;
            if (!spawnBody) return;
            var body = new GameObject("PlayerRagdoll");
            body.transform.SetPositionAndRotation(transform.position + positionOffset, transform.rotation);
            deadBody = body.AddComponent<DeadBodyInfo>();
            // head to feet: head, arms, chest, lower body and legs
            Vector3[] parts = { new Vector3(0f, 1.7f, 0f), new Vector3(-0.4f, 1.2f, 0f), new Vector3(0.4f, 1.2f, 0f), new Vector3(-0.4f, 0.9f, 0f), new Vector3(0.4f, 0.9f, 0f), new Vector3(0f, 1.3f, 0f), new Vector3(0f, 0.9f, 0f), new Vector3(-0.15f, 0.5f, 0f), new Vector3(0.15f, 0.5f, 0f), new Vector3(-0.15f, 0.1f, 0f), new Vector3(0.15f, 0.1f, 0f) };
            deadBody.bodyParts = new Rigidbody[parts.Length];
            for (int i = 0; i < parts.Length; i++)
            {
                var part = new GameObject("BodyPart" + i);
                part.transform.SetParent(body.transform, false);
                part.transform.localPosition = parts[i];
                deadBody.bodyParts[i] = part.AddComponent<Rigidbody>();
            }
        }

        public void DropBlood(Vector3 direction = default, bool leaveBlood = true, bool leaveFootprint = false)
        {
            // no decals in the stand-in's world
        }

        // moves by the forces gathered this frame, then clears them
        private void LateUpdate()
        {
            if (!isPlayerDead) transform.position += externalForces * Time.deltaTime;
            externalForces = Vector3.zero;
        }
    }
}
