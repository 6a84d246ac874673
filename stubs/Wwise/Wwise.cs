// Stand-in for the Wwise sound engine that the game ships (AkSoundEngine, its Unity components and
// AK.Wwise references): plain, nothing plays; posting returns the "no playing id" 0.
using System.Collections.Generic;
using UnityEngine;

public static class AkSoundEngine
{
    public static uint PostEvent(string in_pszEventName, GameObject in_gameObjectID) => 0;
    public static void StopPlayingID(uint in_playingID) { }
    public static void StopAll(GameObject in_gameObjectID) { }
    /// <summary>
    /// Always false; the real engine reports true once it has started.
    /// </summary>
    public static bool IsInitialized() => false;
    public static bool IsGameObjectRegistered(GameObject in_gameObject) => false;
    public static int SetGameObjectOutputBusVolume(GameObject in_emitterObjID, GameObject in_listenerObjID, float in_fControlValue) => 0;
}

public static class AkBankManager
{
    public static void LoadBank(string name, bool decodeBank, bool saveDecodedBank) { }
    public static void UnloadBank(string name) { }
}

public class AkGameObj : MonoBehaviour
{
}

public class AkEvent : MonoBehaviour
{
    public AK.Wwise.Event data;
    public List<int> triggerList = new List<int>();
}

public class AkBank : MonoBehaviour
{
    public AK.Wwise.Bank data;
}

public class AkAudioListener : MonoBehaviour
{
    public static readonly DefaultListenerList DefaultListeners = new DefaultListenerList();

    public class DefaultListenerList
    {
        /// <summary>
        /// Stays empty because no listener adds itself; in Wwise, a default listener joins this
        /// list when it is enabled.
        /// </summary>
        public readonly List<AkAudioListener> ListenerList = new List<AkAudioListener>();
    }
}

public class WwiseObjectReference : ScriptableObject
{
    public string ObjectName;
}

namespace AK.Wwise
{
    public class BaseType
    {
        public WwiseObjectReference WwiseObjectReference;
        public string Name => WwiseObjectReference ? WwiseObjectReference.ObjectName : string.Empty;
        public bool IsValid() => WwiseObjectReference;
    }

    public class Event : BaseType
    {
        public uint Post(GameObject gameObject) => AkSoundEngine.PostEvent(Name, gameObject);
    }

    public class Bank : BaseType
    {
    }
}
