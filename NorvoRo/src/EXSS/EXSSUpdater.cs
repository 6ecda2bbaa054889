/*
 * Polls six numeric readings from one EXSSTCPIP, one command at a time in a fixed order, and keeps
 * the latest values in private fields.
 */
namespace NorvoRo.EXSS
{
    public class EXSSUpdater
    {
        /// <summary>
        /// Typed as EXSSTCPIP, so the non-virtual GetValue called here is the base one even for an
        /// EXSSConnectionCached.
        /// </summary>
        EXSSTCPIP ex = null;

        double fanspeed = 0;
        double heater = 0;
        double inlettemp = 0;
        double exhausttemp = 0;
        double cardtemp = 0;
        double deltat = 0;

        public EXSSUpdater(EXSSTCPIP EXT)
        {
            this.ex = EXT;
        }

        public void UpdateAllValues()
        {
            this.fanspeed = this.PollForDouble(EXSS.EXSSCommand.GetFanSpeed);
            this.heater = this.PollForDouble(EXSS.EXSSCommand.GetPowerLevel);
            this.inlettemp = this.PollForDouble(EXSS.EXSSCommand.GetInlet);
            this.exhausttemp = this.PollForDouble(EXSS.EXSSCommand.GetExhaust);
            this.cardtemp = this.PollForDouble(EXSS.EXSSCommand.GetCardTemp);
            this.deltat = this.PollForDouble(EXSS.EXSSCommand.GetDeltaT);
        }

        /// <summary>
        /// Any non-double result, including null, becomes -1, while a NaN from a failed parse
        /// passes through unchanged.
        /// </summary>
        private double PollForDouble(EXSS.EXSSCommand cmd)
        {
            double ret = -1;
            double? d = this.ex.GetValue(cmd) as double?;
            if (d.HasValue)
                ret = d.Value;
            return ret;
        }
    }
}
