// Stand-in for the LiveKit Unity SDK's Participant and RemoteParticipant: identity, name and attributes as the
// media server stand-in announces them, plus the tracks the participant publishes.
using System.Collections.Generic;

namespace LiveKit
{
    public class Participant
    {
        public string Identity { get; }
        public string Name { get; }
        public IReadOnlyDictionary<string, string> Attributes { get; }

        internal Participant(string identity, string name, IReadOnlyDictionary<string, string> attributes)
        {
            this.Identity = identity;
            this.Name = name;
            this.Attributes = attributes;
        }
    }

    public sealed class RemoteParticipant : Participant
    {
        /// <summary>Its published tracks by track sid.</summary>
        internal readonly Dictionary<string, RemoteTrackPublication> Publications = new();

        internal RemoteParticipant(string identity, string name, IReadOnlyDictionary<string, string> attributes)
            : base(identity, name, attributes)
        {
        }
    }
}
