/*
 * Exception with an optional message, derived directly from Exception.
 */
namespace BRIRIREX.Can;

public class QDCanException : Exception
{
    public QDCanException() : base()
    {
    }

    public QDCanException(string message) : base(message)
    {
    }
}
