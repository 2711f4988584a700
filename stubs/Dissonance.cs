// Stand-in for the Dissonance voice chat library: the comms module with its players and a private
// capture pipeline whose amplitude follows what the microphone hears.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Dissonance
{
    public class VoicePlayerState
    {
        public VoicePlayerState(string name)
        {
            Name = name;
        }

        public string Name { get; }

        /// <summary>The loudness of this player's voice as it arrives, 0..1.</summary>
        public float Amplitude { get; set; }
    }

    internal class CapturePipeline
    {
        /// <summary>The peak of the last samples the microphone heard.</summary>
        public float Amplitude { get; private set; }

        public void Hear(float[] samples)
        {
            float peak = 0f;
            foreach (var sample in samples) peak = Math.Max(peak, Math.Abs(sample));
            Amplitude = peak;
        }
    }

    public class DissonanceComms : MonoBehaviour
    {
        private readonly CapturePipeline _capture = new CapturePipeline();

        public string LocalPlayerName { get; set; }

        /// <summary>The players in the voice session.</summary>
        public List<VoicePlayerState> Players { get; } = new List<VoicePlayerState>();

        public VoicePlayerState FindPlayer(string playerId) => Players.Find(p => p.Name == playerId);

        /// <summary>The device's part: the microphone hears these samples.</summary>
        public void MicrophoneHears(params float[] samples) => _capture.Hear(samples);
    }
}
