// Stand-in for the AForge.Video and AForge.Video.DirectShow camera libraries (a device, not served by NuGet):
// the members Observer calls. No camera is attached on this machine, so the device list is empty and
// Observer takes its path where the GalnoZo server's own camera takes the photo.
using System;
using System.Collections.Generic;
using System.Drawing;

namespace AForge.Video
{
    public class NewFrameEventArgs : EventArgs
    {
        public NewFrameEventArgs(Bitmap frame)
        {
            Frame = frame;
        }

        public Bitmap Frame { get; }
    }

    public delegate void NewFrameEventHandler(object sender, NewFrameEventArgs eventArgs);
}

namespace AForge.Video.DirectShow
{
    public static class FilterCategory
    {
        public static readonly Guid VideoInputDevice = new Guid("860BB310-5D01-11D0-BD3B-00A0C911CE86");
    }

    public class FilterInfo
    {
        public FilterInfo(string monikerString)
        {
            MonikerString = monikerString;
        }

        public string MonikerString { get; }
    }

    /// <summary>The capture devices of a category: none on this machine.</summary>
    public class FilterInfoCollection : List<FilterInfo>
    {
        public FilterInfoCollection(Guid category)
        {
        }
    }

    public class VideoCapabilities
    {
        public Size FrameSize { get; set; }
    }

    /// <summary>A capture device; with no camera attached nothing constructs one here.</summary>
    public class VideoCaptureDevice
    {
        public VideoCaptureDevice(string deviceMoniker)
        {
            throw new InvalidOperationException($"No video capture device {deviceMoniker} on this machine.");
        }

        public VideoCapabilities[] VideoCapabilities { get; } = new VideoCapabilities[0];
        public VideoCapabilities VideoResolution { get; set; }
        public bool IsRunning { get; private set; }

        public event NewFrameEventHandler NewFrame;

        public void Start() => IsRunning = NewFrame != null;

        public void SignalToStop() => IsRunning = false;
    }
}
