namespace BRIRIREX.Can;

public enum SdoAccessType
{
    ReadOnly,
    WriteOnly,
    ReadWrite
}

public enum SdoDataType
{
    Unsigned8,  // U8
    Signed8,    // I8
    Unsigned16, // U16
    Signed16,   // I16
    Unsigned32, // U32
    Signed32,   // I32
    /// <summary>
    /// Values follow declaration order, so reordering members changes their numeric values.
    /// </summary>
    Signed64,   // I64
    Unsigned64, // U64
    Float32,    // F32
    Float64,    // F64S
    String,     // VISIBLE_STRING
    Binary      // OCTET_STRING
}
