// Stand-in for On Together, the game: its own types that Desk Snap reads, and what the game does
// when a player sits down at their desk or leaves it. Nothing of its networking or its screens.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using PurrNet;
using TMPro;
using UnityEngine;

public class PlayerFocusController : MonoBehaviour
{
    private GameObject _desk;
    private Vector3 _preFocusPosition;
    private Quaternion _preFocusRotation;
    private FocusAreaController _activeFocusAreaController;

    public bool IsFocus { get; private set; }
    public bool IsDesk { get; private set; }
    public FocusAreaController CurrentFocusAreaController { get; private set; }
    public PlayerID? owner { get; set; }

    // Sits down (at their own desk, or in the focus area given) or stands up. Sitting shows the desk
    // and keeps where they stood; standing up hides it and puts them back there. Not inlined, so a
    // patch on it runs.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetFocus(bool focus, FocusAreaController area = null)
    {
        if (focus && !IsFocus)
        {
            _preFocusPosition = transform.position;
            _preFocusRotation = transform.rotation;
        }
        else if (!focus && IsFocus)
        {
            transform.SetPositionAndRotation(_preFocusPosition, _preFocusRotation);
        }
        IsFocus = focus;
        IsDesk = focus && area == null;
        CurrentFocusAreaController = _activeFocusAreaController = focus ? area : null;
        if (_desk != null) _desk.SetActive(IsDesk);
    }
}

public class FocusAreaController : MonoBehaviour
{
}

// The seat spots of the focus areas: the player's transform at each, and the area it belongs to
// (-1 for none).
public class FocusAreaManager : NetworkSingleton<FocusAreaManager>
{
    public List<NetworkTransform> NetworkTransforms = new();
    public List<int> AreaIndexes = new();
}

public class PlayerAnimationController : MonoBehaviour
{
    private Animator _animator;

    private void Awake() => _animator = GetComponentInChildren<Animator>();
}

// The animation states a player can land in, and whether each one lands them at their desk.
public class GameSettings : ScriptableObject
{
    private List<int> _animationStates = new();
    private List<bool> _isDesk = new();
}

public static class ScriptableSingleton<T> where T : ScriptableObject
{
    public static T I { get; set; }
}

public class NetworkSingleton<T> : MonoBehaviour where T : Object
{
    public static T I => FindAnyObjectByType<T>();
}

public class MonoSingleton<T> : MonoBehaviour where T : Object
{
    public static T I => FindAnyObjectByType<T>();
}

public class TextChannelManager : NetworkSingleton<TextChannelManager>
{
    public PlayerFocusController MainFocusController { get; set; }
}

public class TaskManager : MonoSingleton<TaskManager>
{
    public bool IsWriting { get; set; }
}

public class PlayerController : MonoBehaviour
{
    public TMP_Text PlayerNameText;
}

public class PetController : MonoBehaviour
{
}

public enum OutfitType { Hat, Top, Tail }

public class PlayerCustomizationController : MonoBehaviour
{
    public Dictionary<OutfitType, SkinnedMeshRenderer> OutfitMeshRenderers = new();
}
