/*
 * Contract for log records that parse themselves from bytes or text, returning the count consumed,
 * and serialize back.
 */
namespace NorvoRo.Logs
{
    public interface RxEntryType
    {
        int MinimumSize { get; }
        int ParseByteData(byte[] data, int startingIDX);

        int ParseASCIIData(string data, int startingIDX);
        byte[] ToBytes();
        string ToASCII();
    }
}
