/*
 * Maps the short status codes returned by CANcomm.dll calls to named objects that carry a readable
 * description. Each known code is a public static readonly field, and GetAll finds them by
 * reflection, so a new field declared with this type is picked up by lookups without further
 * registration. FromShort turns a raw native result into one of these objects, or into a fresh
 * object for codes with no field.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace BRIRIREX.Can.LegacyHost
{
    internal class CanCommReturnCode
    {
        public short Value { get; }
        public string Description { get; }
        
        public CanCommReturnCode(short value, string description)
        {
            Value = value;
            Description = description;
        }
        
        /// <summary>
        /// Finds every public static field whose declared type is this class and yields its value,
        /// skipping any that are null; the order follows the reflection result, not the numeric
        /// value.
        /// </summary>
        public static IEnumerable<CanCommReturnCode> GetAll() => typeof(CanCommReturnCode).GetFields(BindingFlags.Static | BindingFlags.Public)
            .Where(f => f.FieldType == typeof(CanCommReturnCode))
            .Where(f => f.GetValue(null) != null)
            .Select(f => (CanCommReturnCode)f.GetValue(null)!);

        /// <summary>
        /// Scans all known codes on each call and returns the first whose Value matches; codes with
        /// no field get a new instance with a hex description, e.g. -4 gives "Unknown error code:
        /// 0xFFFC" because a short formats as four hex digits. Such instances are never the static
        /// fields, so callers should compare Value rather than references.
        /// </summary>
        public static CanCommReturnCode FromShort(short value) => GetAll().FirstOrDefault(e => e.Value == value) ?? new (value, $"Unknown error code: 0x{value:X}");
        
        /// <summary>
        /// Both positive and negative values appear below, and zero is the only success code; R_NO
        /// (1) and R_ERR (-1) share a description but stay distinct by Value.
        /// </summary>
        public static readonly CanCommReturnCode R_SDO_TIMEOUT = new(10, "SDO timeout");
        public static readonly CanCommReturnCode R_EMTPY = new(9, "The Queue is empty");
        public static readonly CanCommReturnCode R_NOT_READY = new(8, "The USB device is busy");
        public static readonly CanCommReturnCode R_INIT = new(7, "The USB device is initialized");
        public static readonly CanCommReturnCode R_NOT_INIT = new(6, "The USB device was not initialized");
        public static readonly CanCommReturnCode R_NO_NODE = new(5, "Node was not found");
        public static readonly CanCommReturnCode R_ABORT = new(4, "Command was aborted by module");
        public static readonly CanCommReturnCode R_IV = new(3, "Invalid parameter");
        public static readonly CanCommReturnCode R_CAL = new(2, "Cal error");
        public static readonly CanCommReturnCode R_NO = new(1, "Unspecified error in call");
        public static readonly CanCommReturnCode R_OK = new(0, "Call was successful");
        public static readonly CanCommReturnCode R_ERR = new(-1, "Unspecified error in call");
        public static readonly CanCommReturnCode R_IFERROR = new(-2, "Interface error");
        public static readonly CanCommReturnCode R_INVALID = new(-3, "Invalid Selection or length");
        public static readonly CanCommReturnCode R_BUSY = new(-5, "Another thread is using this routine");
        public static readonly CanCommReturnCode R_INVHNDL = new(-7, "Invalid handle passed");
        public static readonly CanCommReturnCode R_DISABLED = new(-8, "Device is disabled");
        public static readonly CanCommReturnCode R_NORESP = new(-27, "Device is not responding");
        public static readonly CanCommReturnCode R_INVPARAM = new(-28, "Invalid parameter value or null pointer");
        public static readonly CanCommReturnCode R_COMMERR = new(-30, "Communication error");
        public static readonly CanCommReturnCode R_VERERR = new(-32, "Unsuitable version of firmware");
        public static readonly CanCommReturnCode R_NOTFOUND = new(-34, "Node or device not found");
        public static readonly CanCommReturnCode R_INPROCESS = new(-35, "Previous resqust still processing");
        public static readonly CanCommReturnCode R_NOREQUEST = new(-36, "Data has not been requested");
        public static readonly CanCommReturnCode R_INUSE = new(-37, "Device already in use");
        public static readonly CanCommReturnCode R_TIMEOUT = new(-38, "Request has timed out");
        public static readonly CanCommReturnCode R_NONEWDATA = new(-39, "No new message");
        public static readonly CanCommReturnCode R_NOTSENT = new(-40, "Data or request was not sent");
        public static readonly CanCommReturnCode R_WRONGDIR = new(-41, "Indication has wrong transfer direction");
    }
}
