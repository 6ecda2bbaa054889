/// <summary>
/// Running minimum, maximum and average of the values added
/// </summary>
public class MMA
{
    public double Min = double.MaxValue;
    public double Max = double.MinValue;
    public double Avg = 0;
    protected int Count = 0;

    public void AddValue(double val)
    {
        if (val < Min) Min = val;
        if (val > Max) Max = val;
        Count++;
        // This is an incremental mean. Adding 2 then 4 gives Avg 2, then 2+(4-2)/2 = 3.
        Avg += (val - Avg) / Count;
    }

    /// <summary>
    /// Restarts the average; Min and Max are kept (DoOffsetTest checks Max - Min after it)
    /// </summary>
    public void Reset()
    {
        Count = 0;
        Avg = 0;
    }
}

public class MMAextended : MMA
{
    public double Range { get { return Max - Min; } }
}
