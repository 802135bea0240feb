// Stand-in for the LiveKit Unity SDK's VideoStream and VideoFrame: while started, its Update coroutine takes the
// track's newest frame each engine frame, raises FrameReceived, and makes a Texture2D of the frame's size (a new one
// when the size changes), raising TextureReceived with it.
using System;
using System.Collections;
using LiveKit.Proto;
using UnityEngine;

namespace LiveKit
{
    public sealed class VideoFrame
    {
        internal readonly int Width;
        internal readonly int Height;

        public VideoRotation Rotation { get; }

        internal VideoFrame(int width, int height, VideoRotation rotation)
        {
            this.Width = width;
            this.Height = height;
            this.Rotation = rotation;
        }
    }

    public sealed class VideoStream : IDisposable
    {
        public delegate void FrameReceiveDelegate(VideoFrame frame);
        public delegate void TextureReceiveDelegate(Texture2D texture);

        private readonly RemoteVideoTrack _track;
        private int _seenFrameCount;
        private bool _playing;
        private bool _disposed;

        public event FrameReceiveDelegate FrameReceived;
        public event TextureReceiveDelegate TextureReceived;

        public Texture2D Texture { get; private set; }

        public VideoStream(RemoteVideoTrack track) => this._track = track;

        public void Start() => this._playing = true;

        public void Stop() => this._playing = false;

        /// <summary>Run as a coroutine; ends once the stream is disposed.</summary>
        public IEnumerator Update()
        {
            while (!this._disposed)
            {
                if (this._playing && this._track.FrameCount != this._seenFrameCount)
                {
                    this._seenFrameCount = this._track.FrameCount;
                    var _frame = this._track.LatestFrame;
                    this.FrameReceived?.Invoke(_frame);
                    if (this.Texture == null || this.Texture.width != _frame.Width || this.Texture.height != _frame.Height)
                    {
                        if (this.Texture != null)
                            UnityEngine.Object.Destroy(this.Texture);
                        this.Texture = new Texture2D(_frame.Width, _frame.Height);
                        this.TextureReceived?.Invoke(this.Texture);
                    }
                }
                yield return null;
            }
        }

        public void Dispose()
        {
            this._disposed = true;
            this._playing = false;
            if (this.Texture != null)
                UnityEngine.Object.Destroy(this.Texture);
            this.Texture = null;
        }
    }
}
