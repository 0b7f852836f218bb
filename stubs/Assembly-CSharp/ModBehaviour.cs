// Stand-in for the game (Assembly-CSharp): the base of the mod objects' editable components.
using UnityEngine;

public partial class ModBehaviour : MonoBehaviour
{
    /// <summary>The component's identity in the mod data; the editor gives each new component a fresh one.</summary>
    public SerializableGuid guid = SerializableGuid.NewGuid();

    /// <summary>The engine component a wrapper drives (a Light for ModLight, ...); null for plain components.</summary>
    public Component m_component;

    public Component Component => m_component;
}

/// <summary>Every object of the mod's scene carries one; its setters write the local transform.</summary>
public partial class ModTransform : ModBehaviour
{
    public Vector3 position
    {
        get { return transform.localPosition; }
        set { transform.localPosition = value; }
    }

    public Vector3 rotation
    {
        get { return transform.localEulerAngles; }
        set { transform.localEulerAngles = value; }
    }

    public Vector3 scale
    {
        get { return transform.localScale; }
        set { transform.localScale = value; }
    }

    public void SetParent(Transform parent, bool worldPositionStays)
    {
        transform.SetParent(parent, worldPositionStays);
    }
}
