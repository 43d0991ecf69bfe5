using System.Windows;
using System.Windows.Automation.Peers;

namespace PelbeVan.App.Infrastructure;

// screen reader announcements: element's content changed, it should be announced on its own again
// (only if it is visible - so nothing hidden is announced)
public static class Announce
{
    // counter: announcements in tests are checked without a real screen reader (the count must grow)
    internal static int Count { get; private set; }

    /// <summary>
    /// A null or invisible element raises nothing and is not counted.
    /// </summary>
    public static void Changed(UIElement? element)
    {
        if (element is null || !element.IsVisible)
        {
            return;
        }

        // Counted even when no automation peer can be created.
        Count++;
        UIElementAutomationPeer.CreatePeerForElement(element)
            ?.RaiseAutomationEvent(AutomationEvents.LiveRegionChanged);
    }
}
