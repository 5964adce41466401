using System.Text;

namespace BRIRIREX.Can;

public class LogicalSdo : RawSdo
{
    public string Name { get; set; }
    public SdoAccessType AccessType { get; set; }
    public SdoDataType DataType { get; set; }

    /// <summary>
    /// These types match what GetData returns for each DataType, so GetData&lt;T&gt; succeeds when
    /// T equals NetType.
    /// </summary>
    public Type NetType
    {
        get
        {
            return DataType switch
            {
                SdoDataType.Unsigned8 => typeof(byte),
                SdoDataType.Signed8 => typeof(sbyte),
                SdoDataType.Unsigned16 => typeof(ushort),
                SdoDataType.Signed16 => typeof(short),
                SdoDataType.Unsigned32 => typeof(uint),
                SdoDataType.Signed32 => typeof(int),
                SdoDataType.Unsigned64 => typeof(ulong),
                SdoDataType.Signed64 => typeof(long),
                SdoDataType.Float32 => typeof(float),
                SdoDataType.Float64 => typeof(double),
                SdoDataType.String => typeof(string),
                SdoDataType.Binary => typeof(byte[]),
                _ => throw new NotSupportedException($"Data type {DataType} is not supported")
            };
        }
    }

    public LogicalSdo(string name, byte nodeId, ushort index, byte subIndex, SdoAccessType accessType, SdoDataType dataType) : base(nodeId, index, subIndex)
    {
        Name = name;
        AccessType = accessType;
        DataType = dataType;
    }

    /// <summary>
    /// BitConverter uses machine byte order. This matches CANopen's little-endian data only on
    /// little-endian machines. Data must hold at least the size of the type; bytes 0x34 0x12 as
    /// Unsigned16 give 0x1234, which is 4660.
    /// </summary>
    public object GetData()
    {
        return DataType switch
        {
            SdoDataType.Unsigned8 => Data[0],
            SdoDataType.Signed8 => (sbyte)Data[0],
            SdoDataType.Unsigned16 => BitConverter.ToUInt16(Data, 0),
            SdoDataType.Signed16 => BitConverter.ToInt16(Data, 0),
            SdoDataType.Unsigned32 => BitConverter.ToUInt32(Data, 0),
            SdoDataType.Signed32 => BitConverter.ToInt32(Data, 0),
            SdoDataType.Signed64 => BitConverter.ToInt64(Data, 0),
            SdoDataType.Unsigned64 => BitConverter.ToUInt64(Data, 0),
            SdoDataType.Float32 => BitConverter.ToSingle(Data, 0),
            SdoDataType.Float64 => BitConverter.ToDouble(Data, 0),
            SdoDataType.String => GetDataAsString(),
            SdoDataType.Binary => Data,
            _ => throw new NotSupportedException($"Data type {DataType} is not supported.")
        };
    }

    /// <summary>
    /// Returns the SDO data as <typeparamref name="T"/>.
    /// The value is the one returned by <see cref="GetData"/>, which uses the data type
    /// defined by <see cref="DataType"/>.
    /// </summary>
    public T GetData<T>()
    {
        // GetData already converts to the type defined by the device dictionary
        // (for example Signed16 -> short, Signed64 -> long, Float32 -> float, Float64 -> double).
        // Casting the value to T here keeps the result strongly typed.
        var data = GetData();
        // Only the exact boxed type matches, with no numeric widening, so GetData<int>() on an
        // Unsigned16 value throws while GetData<ushort>() succeeds.
        if (data is T typed)
            return typed;

        throw new InvalidCastException($"Cannot cast data of type {data.GetType()} to {typeof(T)}.");
    }

    /// <summary>
    /// Stores the value in Data in the byte order GetData reads, and sets DataLength to its size.
    /// </summary>
    public void SetData(byte value) => SetBytes([value]);
    public void SetData(sbyte value) => SetBytes([unchecked((byte)value)]);
    public void SetData(ushort value) => SetBytes(BitConverter.GetBytes(value));
    public void SetData(short value) => SetBytes(BitConverter.GetBytes(value));
    public void SetData(uint value) => SetBytes(BitConverter.GetBytes(value));
    public void SetData(int value) => SetBytes(BitConverter.GetBytes(value));
    public void SetData(ulong value) => SetBytes(BitConverter.GetBytes(value));
    public void SetData(long value) => SetBytes(BitConverter.GetBytes(value));
    public void SetData(float value) => SetBytes(BitConverter.GetBytes(value));
    public void SetData(double value) => SetBytes(BitConverter.GetBytes(value));
    public void SetData(string value) => SetBytes(Encoding.UTF8.GetBytes(value));
    public void SetData(byte[] value) => SetBytes(value);

    private void SetBytes(byte[] bytes)
    {
        Array.Clear(Data);
        Array.Copy(bytes, Data, bytes.Length);
        DataLength = (ushort)bytes.Length;
    }

    /// <summary>
    /// The whole buffer is decoded and then cut at the first NUL, so "AB" followed by zero bytes
    /// gives "AB".
    /// </summary>
    private string GetDataAsString()
    {
        var data = Encoding.UTF8.GetString(Data);

        var terminatorIndex = data.IndexOf('\0');
        if (terminatorIndex >= 0)
        {
            return data.Substring(0, terminatorIndex);
        }

        return data;
    }


    public static LogicalSdo FromSdoSetting(SdoDefinition sdoSetting)
    {
        // SDO settings defines a subset of the object dictionary such that is only for 
        // Read-Write properties of the Heater
        return new LogicalSdo(sdoSetting.Name, sdoSetting.Node, sdoSetting.IndexValue, sdoSetting.SubIndexValue, SdoAccessType.ReadWrite, sdoSetting.DataType);
    }
}
