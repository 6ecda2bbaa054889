/*
 * Holds one reading for an ID: inlet, exhaust, fan speed and power level, each defaulting to -1
 * until assigned.
 */
using System.Xml.Serialization;


namespace NorvoRo.EXSS
{
    public class _ResponsePayload
    {

        public _ResponsePayload()
        {

        }


        public object ID = null;
        public double Inlet = -1;
        public double Exhaust = -1;
        public double FanSpeed = -1;
        public double PowerLevel = -1;
    }
}
