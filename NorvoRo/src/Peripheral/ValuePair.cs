/*
 * Pairs a channel number with a value of any type; Channel defaults to -1, Value to default(T).
 */
namespace NorvoRo.Peripheral
{
    public class ValuePair<T>
    {
        public int Channel = -1;
        public T Value = default(T);

        public ValuePair()
        { }

        public ValuePair(int Channel, T Value)
        {
            this.Channel = Channel;
            this.Value = Value;
        }
    }
}
