// Stand-in for the game's ZPackage: a byte buffer that values are written to and read back from in the same order.
using System;
using System.IO;
using System.Text;
using UnityEngine;

/// <summary>
/// Keeps one MemoryStream behind a UTF-8 BinaryWriter and BinaryReader that share its position, so
/// values are read back in the same order and with the same types as they were written. After
/// writing, the position sits at the end, so reading needs SetPos(0) or a new package built from
/// GetArray's bytes. Byte arrays and nested packages carry an int length in front, while Load
/// copies raw bytes in without one. WriteObject and ReadObject pick the encoding by runtime type
/// and by requested type, so the reader must ask for the same sequence of types the writer sent.
/// </summary>
public class ZPackage
{
    private MemoryStream m_stream = new MemoryStream();
    private BinaryWriter m_writer;
    private BinaryReader m_reader;

    public ZPackage()
    {
        m_writer = new BinaryWriter(m_stream, Encoding.UTF8);
        m_reader = new BinaryReader(m_stream, Encoding.UTF8);
    }

    public ZPackage(byte[] data) : this()
    {
        Load(data);
    }

    public ZPackage(string base64) : this()
    {
        if (!string.IsNullOrEmpty(base64))
        {
            Load(Convert.FromBase64String(base64));
        }
    }

    public void Load(byte[] data)
    {
        Clear();
        m_writer.Write(data);
        m_stream.Position = 0L;
    }

    public void Clear()
    {
        m_writer.Flush();
        m_stream.SetLength(0L);
        m_stream.Position = 0L;
    }

    public byte[] GetArray()
    {
        m_writer.Flush();
        return m_stream.ToArray();
    }

    public string GetBase64() => Convert.ToBase64String(GetArray());

    public int Size()
    {
        m_writer.Flush();
        return (int)m_stream.Length;
    }

    public int GetPos() => (int)m_stream.Position;

    public void SetPos(int pos) => m_stream.Position = pos;

    // ----- write -----

    public void Write(int data) => m_writer.Write(data);

    public void Write(uint data) => m_writer.Write(data);

    public void Write(long data) => m_writer.Write(data);

    public void Write(ulong data) => m_writer.Write(data);

    public void Write(float data) => m_writer.Write(data);

    public void Write(double data) => m_writer.Write(data);

    public void Write(bool data) => m_writer.Write(data);

    public void Write(byte data) => m_writer.Write(data);

    public void Write(string data) => m_writer.Write(data ?? "");

    public void Write(byte[] array)
    {
        m_writer.Write(array.Length);
        m_writer.Write(array);
    }

    public void Write(ZPackage package) => Write(package.GetArray());

    public void Write(Vector3 v3)
    {
        m_writer.Write(v3.x);
        m_writer.Write(v3.y);
        m_writer.Write(v3.z);
    }

    public void Write(Quaternion q)
    {
        m_writer.Write(q.x);
        m_writer.Write(q.y);
        m_writer.Write(q.z);
        m_writer.Write(q.w);
    }

    public void Write(ZDOID id)
    {
        m_writer.Write(id.UserID);
        m_writer.Write(id.ID);
    }

    public void Write(Vector2i v2)
    {
        m_writer.Write(v2.x);
        m_writer.Write(v2.y);
    }

    // ----- read -----

    public int ReadInt() => m_reader.ReadInt32();

    public uint ReadUInt() => m_reader.ReadUInt32();

    public long ReadLong() => m_reader.ReadInt64();

    public ulong ReadULong() => m_reader.ReadUInt64();

    public float ReadSingle() => m_reader.ReadSingle();

    public double ReadDouble() => m_reader.ReadDouble();

    public bool ReadBool() => m_reader.ReadBoolean();

    public byte ReadByte() => m_reader.ReadByte();

    public string ReadString() => m_reader.ReadString();

    public byte[] ReadByteArray()
    {
        int length = m_reader.ReadInt32();
        return m_reader.ReadBytes(length);
    }

    public ZPackage ReadPackage() => new ZPackage(ReadByteArray());

    public Vector3 ReadVector3() => new Vector3(m_reader.ReadSingle(), m_reader.ReadSingle(), m_reader.ReadSingle());

    public Quaternion ReadQuaternion() => new Quaternion(m_reader.ReadSingle(), m_reader.ReadSingle(), m_reader.ReadSingle(), m_reader.ReadSingle());

    public ZDOID ReadZDOID() => new ZDOID(m_reader.ReadInt64(), m_reader.ReadUInt32());

    public Vector2i ReadVector2i() => new Vector2i(m_reader.ReadInt32(), m_reader.ReadInt32());

    // ----- typed values, as RPC arguments travel -----

    /// <summary>Writes one RPC argument by its runtime type.</summary>
    public void WriteObject(object value)
    {
        switch (value)
        {
            case int v: Write(v); break;
            case uint v: Write(v); break;
            case long v: Write(v); break;
            case ulong v: Write(v); break;
            case float v: Write(v); break;
            case double v: Write(v); break;
            case bool v: Write(v); break;
            case byte v: Write(v); break;
            case string v: Write(v); break;
            case byte[] v: Write(v); break;
            case ZPackage v: Write(v); break;
            case Vector3 v: Write(v); break;
            case Quaternion v: Write(v); break;
            case ZDOID v: Write(v); break;
            case Vector2i v: Write(v); break;
            case string[] v:
                Write(v.Length);
                foreach (string s in v)
                {
                    Write(s);
                }
                break;
            case null: throw new ArgumentNullException(nameof(value), "An RPC argument cannot be null.");
            default: throw new ArgumentException("An RPC argument of type " + value.GetType() + " cannot be sent.");
        }
    }

    /// <summary>Reads one RPC argument of the given type.</summary>
    public object ReadObject(Type type)
    {
        if (type == typeof(int)) return ReadInt();
        if (type == typeof(uint)) return ReadUInt();
        if (type == typeof(long)) return ReadLong();
        if (type == typeof(ulong)) return ReadULong();
        if (type == typeof(float)) return ReadSingle();
        if (type == typeof(double)) return ReadDouble();
        if (type == typeof(bool)) return ReadBool();
        if (type == typeof(byte)) return ReadByte();
        if (type == typeof(string)) return ReadString();
        if (type == typeof(byte[])) return ReadByteArray();
        if (type == typeof(ZPackage)) return ReadPackage();
        if (type == typeof(Vector3)) return ReadVector3();
        if (type == typeof(Quaternion)) return ReadQuaternion();
        if (type == typeof(ZDOID)) return ReadZDOID();
        if (type == typeof(Vector2i)) return ReadVector2i();
        if (type == typeof(string[]))
        {
            string[] result = new string[ReadInt()];
            for (int i = 0; i < result.Length; i++)
            {
                result[i] = ReadString();
            }
            return result;
        }
        throw new ArgumentException("An RPC argument of type " + type + " cannot be read.");
    }
}
