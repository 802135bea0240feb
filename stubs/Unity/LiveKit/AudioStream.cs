// Stand-in for the LiveKit Unity SDK's AudioStream: plays a remote audio track through the given AudioSource
// (the media server stand-in relays no samples, so it only holds the pair until disposed).
using System;
using UnityEngine;

namespace LiveKit
{
    public sealed class AudioStream : IDisposable
    {
        private RemoteAudioTrack _track;
        private AudioSource _source;

        public AudioStream(RemoteAudioTrack track, AudioSource source)
        {
            this._track = track;
            this._source = source;
        }

        public void Dispose()
        {
            this._track = null;
            this._source = null;
        }
    }
}
