/*
 * Models 32-bit CANopen error codes with a description and a flag saying whether the failed
 * operation may be retried. The instances are the static fields, since the constructor is private.
 * GetAll collects them by reflection. FromInt resolves a raw number, and FromBytes resolves a
 * four-byte buffer. Unknown values produce a new instance with a generated description and retry
 * disallowed.
 */
namespace BRIRIREX.Can;

public class CanOpenError 
{
    public uint Value { get; }
    public string Description { get; }
    
    /// <summary>
    /// False unless a field passes true explicitly. Codes created for unknown values are always
    /// false.
    /// </summary>
    public bool RetryAllowed { get; }

    /// <summary>
    /// Private, so only the static fields and FromInt can create instances.
    /// </summary>
    private CanOpenError(uint value, string description, bool retryAllowed = false)
    {
        Value = value;
        Description = description;
        RetryAllowed = retryAllowed;
    }

    public static readonly CanOpenError COP_k_OK = new(0x0000_0000, "No error");
    public static readonly CanOpenError COP_k_NO = new(0x0800_0000, "CAN Open internal error");
    public static readonly CanOpenError COP_k_NO_SUBINDEX = new(0x0609_0011, "subindex does not exist");
    public static readonly CanOpenError COP_k_READ_WRITE_ONLY = new(0x0601_0000, "unsupported access to an object");
    public static readonly CanOpenError COP_k_READ_WRITE_ONLY_READ = new(0x0601_0001, "attempt to read a write only object");
    public static readonly CanOpenError COP_k_READ_WRITE_ONLY_WRITE = new(0x0601_0002, "attempt to write a read only object");
    public static readonly CanOpenError COP_k_RANGE_OVERFLOW = new(0x0609_0031, "value of parameter too high");
    public static readonly CanOpenError COP_k_RANGE_UNDERFLOW = new(0x0609_0032, "value of parameter too low");
    public static readonly CanOpenError COP_k_UNKNOWN_DATATYPE = new(0x0607_0010, "datatype does not match, length of service parameter does not match");
    public static readonly CanOpenError COP_k_DATATYPE_LENGTH_TO_HIGH = new(0x0607_0012, "datatype does not match, length of service parameter too high");
    public static readonly CanOpenError COP_k_DATATYPE_LENGTH_TO_LOW = new(0x0607_0013, "datatype does not match, length of service parameter too low");

    public static readonly CanOpenError COP_k_NO_MAPPING = new(0x0604_0041, "object cannot be mapped to the appeal");
    public static readonly CanOpenError COP_k_PDO_TOO_LONG = new(0x0604_0042, "the number and length of the ojects to be mapped would exceed PDO length");
    public static readonly CanOpenError COP_k_INVALID_VALUE = new(0x6040043, "general parameter incompatibility error");
    public static readonly CanOpenError COP_k_WRONG_TOGGLEBIT = new(0x0503_0000, "Toggle bit not attenuated");
    public static readonly CanOpenError COP_k_NO_OBJECT = new(0x0602_0000, "object does not exist in object directory");

    public static readonly CanOpenError COP_k_LOCAL_ERROR = new(0x0800_0021, "data cannot be transferred of stored to the application because of local control");
    public static readonly CanOpenError COP_k_SERVICE_ERR = new(0x0800_0022, "data cannot be transferred or stored to the application because of the present device state");

    /// <summary>
    /// LOAD_ERR and SAVE_ERR share 0x0606_0000 but differ in RetryAllowed. Likewise 0x0800_0021 and
    /// 0x0800_0022 each appear on two fields. FromInt returns only the first match GetAll yields
    /// for such a value.
    /// </summary>
    public static readonly CanOpenError COP_k_LOAD_ERR = new(0x0606_0000, "load failed due to hardware error", true);
    public static readonly CanOpenError COP_k_SAVE_ERR = new(0x0606_0000, "save failed due to hardware error");
    public static readonly CanOpenError COP_k_GEN_INT_ERR = new(0x604_0047, "general interrupt error", true);
    public static readonly CanOpenError COP_k_RES_NOT_AVAIL = new(0x060A_0023, "resource not available", true);

    public static readonly CanOpenError COP_k_SERVICE_NOT_EXECUTED = new(0x0800_0020, "data cannot be transferred or stored to the application", true);
    /// <summary>
    /// Empty description: a lookup that resolves to this field gives callers no text to show.
    /// </summary>
    public static readonly CanOpenError COP_k_LOCAL_CONTROL = new(0x0800_0021, "");
    public static readonly CanOpenError COP_k_PRESENT_DEVICE_STATE = new(0x0800_0022, "");

    public static readonly CanOpenError COP_k_RANGE_EXCEEDED = new(0x0609_0030, "value range of parameter exceeded", true);
    public static readonly CanOpenError COP_k_INVALID_SEQ_NUM = new(0x0504_0003, "invalid sequence number", true);
    public static readonly CanOpenError COP_k_INVALID_BLK_SIZE = new(0x0504_0002, "invalid block size", true);
    public static readonly CanOpenError COP_k_CRC_ERR = new(0x0504_0004, "CRC checksum error", true);
    public static readonly CanOpenError COP_k_UNKNOWN_SPECIFIER = new(0x0504_0001, "client/server command specifier not valid or unknown", true);
    public static readonly CanOpenError COP_k_OUT_OF_MEMORY = new(0x0504_0005, "out of memory", true);
    public static readonly CanOpenError COP_k_MAX_SMALLER_MIN = new(0x0609_0036, "");

    /// <summary>
    /// Same reflection scan as the other code tables: public static fields of this type, rebuilt on
    /// every call.
    /// </summary>
    public static IEnumerable<CanOpenError> GetAll()
    {
        return typeof(CanOpenError)
            .GetFields(System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public)
            .Where(f => f.FieldType == typeof(CanOpenError))
            .Where(f => f.GetValue(null) != null)
            .Select(f => (CanOpenError)f.GetValue(null)!);
    }

    /// <summary>
    /// Linear search over all fields by Value.
    /// </summary>
    public static CanOpenError FromInt(uint value)
    {
        var result = GetAll().FirstOrDefault(e => e.Value == value);
        result ??= new CanOpenError(value, $"Unknown error code: 0x{value:X}");
        return result;
    }

    /// <summary>
    /// Requires exactly four bytes and throws ArgumentException otherwise. BitConverter reads in
    /// machine byte order. On a little-endian host, {0x11, 0x00, 0x09, 0x06} becomes 0x06090011,
    /// which is COP_k_NO_SUBINDEX.
    /// </summary>
    public static CanOpenError FromBytes(byte[] bytes)
    {
        if (bytes.Length != 4)
        {
            throw new ArgumentException("CAN error code must be 4 bytes long", nameof(bytes));
        }
        return FromInt(BitConverter.ToUInt32(bytes, 0));
    }
}
