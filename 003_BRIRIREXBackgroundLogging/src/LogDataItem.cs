namespace BRIRIREX.BackgroundLogging;

/// <summary>
/// One logged value. A record, so two items with the same Id and an equal boxed Value compare
/// equal; delta frames rely on that.
/// </summary>
public record LogDataItem
{
    public ushort Id { get; set; }

    public object Value { get; set; } = 0;

    /// <summary>
    /// The 2-byte Id, then the value's bytes for its numeric type, as BinaryLogDataConverter.ParseFrame
    /// reads them back.
    /// </summary>
    public byte[] GetBytes()
    {
        byte[] valueBytes = Value switch
        {
            byte v => [v],
            sbyte v => [unchecked((byte)v)],
            ushort v => BitConverter.GetBytes(v),
            short v => BitConverter.GetBytes(v),
            uint v => BitConverter.GetBytes(v),
            int v => BitConverter.GetBytes(v),
            ulong v => BitConverter.GetBytes(v),
            long v => BitConverter.GetBytes(v),
            float v => BitConverter.GetBytes(v),
            double v => BitConverter.GetBytes(v),
            _ => throw new NotSupportedException($"Value type {Value?.GetType()} of item {Id} is not supported")
        };
        return [.. BitConverter.GetBytes(Id), .. valueBytes];
    }
}
