/*
 * Derives from Exception, not QDCanException, so a catch for that type will not catch this one.
 */
namespace BRIRIREX.Can;

public class QDCanNotOpenException : Exception
{
    public QDCanNotOpenException() : base()
    {
    }

    public QDCanNotOpenException(string message) : base(message)
    {
    }
}
