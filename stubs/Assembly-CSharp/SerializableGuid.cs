// Stand-in for the game's serialisable GUID (Assembly-CSharp): a System.Guid with value equality, printed in the "D" form.
using System;

[Serializable]
public partial struct SerializableGuid : IEquatable<SerializableGuid>
{
    public static readonly SerializableGuid Empty = new SerializableGuid(Guid.Empty);

    private readonly Guid m_guid;

    public SerializableGuid(Guid guid)
    {
        m_guid = guid;
    }

    public static SerializableGuid NewGuid()
    {
        return new SerializableGuid(Guid.NewGuid());
    }

    public Guid Guid
    {
        get { return m_guid; }
    }

    public bool Equals(SerializableGuid other)
    {
        return m_guid == other.m_guid;
    }

    public override bool Equals(object obj)
    {
        return obj is SerializableGuid g && Equals(g);
    }

    public override int GetHashCode()
    {
        return m_guid.GetHashCode();
    }

    public static bool operator ==(SerializableGuid a, SerializableGuid b)
    {
        return a.m_guid == b.m_guid;
    }

    public static bool operator !=(SerializableGuid a, SerializableGuid b)
    {
        return a.m_guid != b.m_guid;
    }

    public override string ToString()
    {
        return m_guid.ToString("D");
    }
}
