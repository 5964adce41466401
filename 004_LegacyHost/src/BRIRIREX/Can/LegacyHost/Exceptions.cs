namespace BRIRIREX.Can.LegacyHost;

/// <summary>
/// QDCan initialization/communication error (general)
/// </summary>
internal class QDCanException : Exception
{
    public QDCanException() { }
    public QDCanException(string message) : base(message) { }
}

/// <summary>
/// QDCan is not connected/initialized (specific)
/// </summary>
internal class QDCanNotOpenException : Exception
{
    /// <summary>
    /// Not derived from QDCanException, so clients get a status of its own.
    /// </summary>
    public QDCanNotOpenException() { }
    public QDCanNotOpenException(string message) : base(message) { }
}
