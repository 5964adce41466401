/*
 * Formats a frame as one text line: its timestamp, whether it is a sync or delta frame, then
 * bracketed (Id,Value) pairs.
 */
using System.Text;

namespace BRIRIREX.BackgroundLogging;

public class BinaryDataFrame : LogDataFrame
{
    public bool IsSyncFrame { get; set; } = true;

    public override string ToString()
    {
        StringBuilder builder = new StringBuilder();
        builder.Append($"{TimeStamp} ");
        builder.Append(IsSyncFrame ? "Sync Frame" : "Delta Frame");
        builder.Append(" [");
        foreach (var item in Values)
        {
            // Every pair gets a trailing comma, so the output ends like "(1,5),]".
            builder.Append($"({item.Id},{item.Value}),");
        }
        builder.Append("]");

        return builder.ToString();
    }
}
