// Stand-in for Dissonance voice chat: the host's part sets each player's state as a microphone would.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Dissonance
{
    public class VoicePlayerState
    {
        public string Name { get; set; }
        public bool IsSpeaking { get; set; }
        public float Amplitude { get; set; }
    }

    public class DissonanceComms : MonoBehaviour
    {
        public bool IsMuted { get; set; }
        public string LocalPlayerName { get; set; }
        public List<VoicePlayerState> Players { get; } = new List<VoicePlayerState>();

        public VoicePlayerState FindPlayer(string playerId) => Players.FirstOrDefault(p => p.Name == playerId);
    }
}
