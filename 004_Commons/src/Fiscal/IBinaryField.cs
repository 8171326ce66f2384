/*
 * A tagged field of a fiscal record; closing reports add counter fields whose Tag the record
 * lacks.
 */
namespace Commons.Fiscal
{
    public interface IBinaryField
    {
        FnTag Tag { get; }

        ushort GetSize();

        byte[] ToBytes();

        string ToString(string indent);
    }
}
