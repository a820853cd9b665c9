// Stand-in for iikoFront's Resto.Framework (not served by NuGet): the helpers and cheque markup tags
// that the LormeDor plug-ins call.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Xml.Linq;

namespace Resto.Framework.Common
{
    public static class CollectionExtensions
    {
        public static void AddRange<T>(this BindingList<T> list, IEnumerable<T> items)
        {
            if (items == null)
                return;
            foreach (var item in items)
                list.Add(item);
        }
    }
}

namespace Resto.Framework.Common.Helpers
{
    public static class ImageHelper
    {
        /// <summary>The image that the base64 string holds; null for an empty string.</summary>
        public static Image FromBase64String(string base64)
        {
            if (string.IsNullOrEmpty(base64))
                return null;
            var stream = new MemoryStream(Convert.FromBase64String(base64));
            return Image.FromStream(stream);
        }
    }
}

namespace Resto.Framework.Common.Print.Tags.Xml
{
    /// <summary>iikoFront cheque markup: a QR code holding its text.</summary>
    public class QRCode : XElement
    {
        public QRCode(string text) : base("qrcode", text) { }
    }

    /// <summary>iikoFront cheque markup: centred content.</summary>
    public class Center : XElement
    {
        public Center(params object[] content) : base("center", content) { }
    }

    /// <summary>iikoFront cheque markup: font 0 (normal).</summary>
    public class F0 : XElement
    {
        public F0(params object[] content) : base("f0", content) { }
    }

    /// <summary>iikoFront cheque markup: font 1 (large).</summary>
    public class F1 : XElement
    {
        public F1(params object[] content) : base("f1", content) { }
    }

    /// <summary>iikoFront cheque markup: font 2 (largest).</summary>
    public class F2 : XElement
    {
        public F2(params object[] content) : base("f2", content) { }
    }
}
