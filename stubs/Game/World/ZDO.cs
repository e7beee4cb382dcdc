// Stand-in for the game's ZDO: the saved, networked data of one object (prefab, position, owner and typed values by hashed key).
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Holds one object's id, prefab hash, position, rotation, sector and owner, plus typed values in
/// per-type dictionaries keyed by an int hash, where a missing key returns the caller's default.
/// The string-keyed overloads hash the name with GetStableHashCode and forward to the int-keyed
/// ones. SetPositionSilent recomputes the sector with ZoneSystem.GetZone and, when the zone
/// changes, calls ZDOMan.instance.MoveSector; SetPosition also raises m_positionChanged so the
/// scene moves the object. A ZDOID is stored as its UserID in the long table and its ID in the int
/// table under a derived key, and reading it back without the long gives ZDOID.None.
/// </summary>
public class ZDO
{
    public ZDOID m_uid;
    public bool m_persistent = true;
    public bool m_distant;
    public int m_prefab;
    public Vector3 m_position;
    public Quaternion m_rotation = Quaternion.identity;
    public Vector2i m_sector;
    public long m_owner;
    /// <summary>Set when someone other than the object's own sync moved the ZDO; the scene then moves the object.</summary>
    public bool m_positionChanged;
    public bool m_valid = true;

    public readonly Dictionary<int, int> m_ints = new Dictionary<int, int>();
    public readonly Dictionary<int, float> m_floats = new Dictionary<int, float>();
    public readonly Dictionary<int, long> m_longs = new Dictionary<int, long>();
    public readonly Dictionary<int, string> m_strings = new Dictionary<int, string>();
    public readonly Dictionary<int, Vector3> m_vec3 = new Dictionary<int, Vector3>();
    public readonly Dictionary<int, Quaternion> m_quats = new Dictionary<int, Quaternion>();
    public readonly Dictionary<int, byte[]> m_byteArrays = new Dictionary<int, byte[]>();

    public ZDO(ZDOID uid, Vector3 position)
    {
        m_uid = uid;
        m_position = position;
        m_sector = ZoneSystem.GetZone(position);
    }

    public bool IsValid() => m_valid;

    public int GetPrefab() => m_prefab;

    public void SetPrefab(int prefab) => m_prefab = prefab;

    public Vector3 GetPosition() => m_position;

    public Quaternion GetRotation() => m_rotation;

    public Vector2i GetSector() => m_sector;

    /// <summary>Moves the ZDO; a loaded object that carries it follows.</summary>
    public void SetPosition(Vector3 pos)
    {
        SetPositionSilent(pos);
        m_positionChanged = true;
    }

    /// <summary>The object's own sync: updates the ZDO from the object without moving the object.</summary>
    public void SetPositionSilent(Vector3 pos)
    {
        m_position = pos;
        Vector2i sector = ZoneSystem.GetZone(pos);
        if (sector != m_sector)
        {
            Vector2i old = m_sector;
            m_sector = sector;
            if (ZDOMan.instance != null)
            {
                ZDOMan.instance.MoveSector(this, old);
            }
        }
    }

    public void SetRotation(Quaternion rot) => m_rotation = rot;

    public long GetOwner() => m_owner;

    public bool HasOwner() => m_owner != 0L;

    public bool IsOwner() => m_owner == ZDOMan.GetSessionID();

    public void SetOwner(long uid) => m_owner = uid;

    public void SetPersistent(bool persistent) => m_persistent = persistent;

    // ----- set by hashed key -----

    public void Set(int hash, int value, bool okForNotOwner = false) => m_ints[hash] = value;

    public void Set(int hash, bool value) => m_ints[hash] = value ? 1 : 0;

    public void Set(int hash, float value) => m_floats[hash] = value;

    public void Set(int hash, long value) => m_longs[hash] = value;

    public void Set(int hash, string value) => m_strings[hash] = value ?? "";

    public void Set(int hash, Vector3 value) => m_vec3[hash] = value;

    public void Set(int hash, Quaternion value) => m_quats[hash] = value;

    public void Set(int hash, byte[] value) => m_byteArrays[hash] = value;

    public void Set(int hash, ZDOID id)
    {
        m_longs[hash] = id.UserID;
        m_ints[hash ^ 0x5bd1e995] = (int)id.ID;
    }

    // ----- get by hashed key -----

    public int GetInt(int hash, int defaultValue = 0) => m_ints.TryGetValue(hash, out int v) ? v : defaultValue;

    public bool GetBool(int hash, bool defaultValue = false) => m_ints.TryGetValue(hash, out int v) ? v != 0 : defaultValue;

    public float GetFloat(int hash, float defaultValue = 0f) => m_floats.TryGetValue(hash, out float v) ? v : defaultValue;

    public long GetLong(int hash, long defaultValue = 0L) => m_longs.TryGetValue(hash, out long v) ? v : defaultValue;

    public string GetString(int hash, string defaultValue = "") => m_strings.TryGetValue(hash, out string v) ? v : defaultValue;

    public Vector3 GetVec3(int hash, Vector3 defaultValue) => m_vec3.TryGetValue(hash, out Vector3 v) ? v : defaultValue;

    public Quaternion GetQuaternion(int hash, Quaternion defaultValue) => m_quats.TryGetValue(hash, out Quaternion v) ? v : defaultValue;

    public byte[] GetByteArray(int hash, byte[] defaultValue = null) => m_byteArrays.TryGetValue(hash, out byte[] v) ? v : defaultValue;

    public ZDOID GetZDOID(int hash)
    {
        if (!m_longs.TryGetValue(hash, out long user))
        {
            return ZDOID.None;
        }
        return new ZDOID(user, (uint)GetInt(hash ^ 0x5bd1e995));
    }

    // ----- by name (hashed with GetStableHashCode) -----

    public void Set(string name, int value) => Set(name.GetStableHashCode(), value);

    public void Set(string name, bool value) => Set(name.GetStableHashCode(), value);

    public void Set(string name, float value) => Set(name.GetStableHashCode(), value);

    public void Set(string name, long value) => Set(name.GetStableHashCode(), value);

    public void Set(string name, string value) => Set(name.GetStableHashCode(), value);

    public void Set(string name, Vector3 value) => Set(name.GetStableHashCode(), value);

    public void Set(string name, Quaternion value) => Set(name.GetStableHashCode(), value);

    public void Set(string name, byte[] value) => Set(name.GetStableHashCode(), value);

    public void Set(string name, ZDOID id) => Set(name.GetStableHashCode(), id);

    public ZDOID GetZDOID(string name) => GetZDOID(name.GetStableHashCode());

    public int GetInt(string name, int defaultValue = 0) => GetInt(name.GetStableHashCode(), defaultValue);

    public bool GetBool(string name, bool defaultValue = false) => GetBool(name.GetStableHashCode(), defaultValue);

    public float GetFloat(string name, float defaultValue = 0f) => GetFloat(name.GetStableHashCode(), defaultValue);

    public long GetLong(string name, long defaultValue = 0L) => GetLong(name.GetStableHashCode(), defaultValue);

    public string GetString(string name, string defaultValue = "") => GetString(name.GetStableHashCode(), defaultValue);

    public Vector3 GetVec3(string name, Vector3 defaultValue) => GetVec3(name.GetStableHashCode(), defaultValue);

    public Quaternion GetQuaternion(string name, Quaternion defaultValue) => GetQuaternion(name.GetStableHashCode(), defaultValue);

    public byte[] GetByteArray(string name, byte[] defaultValue = null) => GetByteArray(name.GetStableHashCode(), defaultValue);

    public override string ToString() => "ZDO " + m_uid + " prefab " + m_prefab + " at " + m_position;
}
