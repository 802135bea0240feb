// Stand-in for the LiveKit Unity SDK's remote tracks and their publication: a video track keeps the latest frame
// the media server stand-in relayed (VideoStream turns it into a texture); an audio track has its name.
using LiveKit.Proto;

namespace LiveKit
{
    public interface IRemoteTrack
    {
    }

    public sealed class RemoteVideoTrack : IRemoteTrack
    {
        internal readonly string Sid;
        internal VideoFrame LatestFrame;
        internal int FrameCount;

        internal RemoteVideoTrack(string sid) => this.Sid = sid;

        internal void PushFrame(int width, int height, VideoRotation rotation)
        {
            this.LatestFrame = new VideoFrame(width, height, rotation);
            this.FrameCount++;
        }
    }

    public sealed class RemoteAudioTrack : IRemoteTrack
    {
        internal readonly string Sid;

        public string Name { get; }

        internal RemoteAudioTrack(string sid, string name)
        {
            this.Sid = sid;
            this.Name = name;
        }
    }

    public sealed class RemoteTrackPublication
    {
        internal readonly IRemoteTrack Track;

        internal RemoteTrackPublication(IRemoteTrack track) => this.Track = track;
    }
}
