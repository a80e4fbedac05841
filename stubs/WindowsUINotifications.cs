// Stand-in for the Windows notification platform (Windows.UI.Notifications, Windows.Data.Xml.Dom).
// A toast is shown here as one line on standard output: its tag, then its text elements in order.
using System;
using System.Linq;

namespace Windows.Data.Xml.Dom
{
    public sealed class XmlDocument
    {
        internal System.Xml.XmlDocument Document { get; } = new();

        public void LoadXml(string xml)
        {
            Document.LoadXml(xml);
        }
    }
}

namespace Windows.UI.Notifications
{
    using Windows.Data.Xml.Dom;

    public static class ToastNotificationManager
    {
        /// <summary>
        /// The application Id is ignored in this stub, whereas Windows uses it to attribute the
        /// toast to an app.
        /// </summary>
        public static ToastNotifier CreateToastNotifier(string applicationId)
        {
            return new ToastNotifier();
        }
    }

    public sealed class ToastNotifier
    {
        internal ToastNotifier()
        {
        }

        public void Show(ToastNotification notification)
        {
            var texts = notification.Content.Document.GetElementsByTagName("text")
                .Cast<System.Xml.XmlNode>()
                .Select(node => node.InnerText.Replace("\r", string.Empty).Replace('\n', ' '));
            Console.WriteLine($"[{notification.Tag}] " + string.Join(" | ", texts));
        }
    }

    public sealed class ToastNotification
    {
        public ToastNotification(XmlDocument content)
        {
            Content = content;
        }

        public XmlDocument Content { get; }

        public string Tag { get; set; } = string.Empty;

        public string Group { get; set; } = string.Empty;
    }
}
