// Stand-in of the GalnoZo tray-recognition server (which cannot be had here) for the GalnoZo iikoFront plug-in.
using System;
using System.Collections.Generic;
using System.Linq;

namespace GalnoZoApi
{
    /// <summary>A recognition session; the server hands out copies of it.</summary>
    public class GalnoZoSession
    {
        public Guid Id { get; internal set; }

        public bool IsOpen { get; internal set; }

        public DateTime OpenedAtUtc { get; internal set; }

        public DateTime? ClosedAtUtc { get; internal set; }

        /// <summary>True once POST confirm was received for this session.</summary>
        public bool IsConfirmed { get; internal set; }

        public IReadOnlyList<GalnoZoOrderItem> ConfirmedItems { get; internal set; } = new List<GalnoZoOrderItem>();

        /// <summary>The session's photo (null until taken or uploaded).</summary>
        public byte[] Photo { get; internal set; }

        internal GalnoZoSession Copy()
        {
            return new GalnoZoSession
            {
                Id = Id,
                IsOpen = IsOpen,
                OpenedAtUtc = OpenedAtUtc,
                ClosedAtUtc = ClosedAtUtc,
                IsConfirmed = IsConfirmed,
                ConfirmedItems = ConfirmedItems.Select(i => i.Copy()).ToList(),
                Photo = Photo == null ? null : (byte[])Photo.Clone()
            };
        }
    }
}
