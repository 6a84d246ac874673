// Stand-in for Unity's UnityEngine.Collision: plain values of a contact.
namespace UnityEngine
{
    /// <summary>
    /// gameObject and transform come from the collider here, while Unity returns the hit
    /// Rigidbody's object when there is one.
    /// </summary>
    public class Collision
    {
        public Collider collider { get; set; }
        public GameObject gameObject => collider?.gameObject;
        public Transform transform => collider?.transform;
        public ContactPoint[] contacts { get; set; } = new ContactPoint[0];
        public int contactCount => contacts.Length;
        public ContactPoint GetContact(int index) => contacts[index];
    }
}
