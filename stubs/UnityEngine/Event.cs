// Stand-in for Unity's UnityEngine.Event: the current GUI event is a plain value.
namespace UnityEngine
{
    public sealed class Event
    {
        public static Event current { get; set; } = new Event();

        public EventType type { get; set; } = EventType.Repaint;
    }
}
