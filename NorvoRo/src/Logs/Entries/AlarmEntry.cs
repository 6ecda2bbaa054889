/*
 * Represents one alarm log record and converts it between a fixed 28-byte binary layout, a
 * tab-delimited text line, and back. The binary layout is LogDate, alarm type, channel and four
 * int arguments, each 4 bytes, read and written with BitConverter, so byte order follows the
 * machine. Both parsers return the number of bytes or characters consumed, or 0 when the input is
 * too short or cannot be parsed. This lets a caller step through a buffer record by record. A
 * LogDate of uint.MaxValue or uint.MaxValue-1 marks a log-interval record whose interval is kept
 * in altype.
 */
using System;
using System.Collections.Generic;
using NorvoRo.Logs;

namespace NorvoRo.Logs.Entries
{
    using Helpers = global::NorvoRo.Helpers.Helpers;
    public class AlarmEntry : RxEntryType
    {
        public uint LogDate;
        public int altype, channel;
        public int[] args = new int[4];

        public System.DateTime EntryDateTime { get { return Helpers.ConvertToNET(LogDate); } set { LogDate = Helpers.ConvertFromNET(value)[0]; } }
        public AlarmType AlarmType { get { return (AlarmType)altype; } set { altype = (int)value; } }
        /// <summary>
        /// 4 + 4 + 4 + 4×4 = 28 bytes.
        /// </summary>
        public int MinimumSize { get { return 4 + 4 + 4 + 4 * args.Length; } }
        public int ParseByteData(byte[] data, int startingIDX)
        {
            // Returns 0 rather than reading past the end when the buffer does not hold a whole
            // record.
            if (data.Length < startingIDX + MinimumSize)
                return 0;

            int idx = startingIDX;

            LogDate = BitConverter.ToUInt32(data, idx);
            idx += 4;

            this.altype = BitConverter.ToInt32(data, idx);
            idx += 4;

            this.channel = BitConverter.ToInt32(data, idx);
            idx += 4;

            for (int i = 0; i < this.args.Length; i++)
            {
                args[i] = BitConverter.ToInt32(data, idx);
                idx += 4;
            }
            return idx - startingIDX;
        }

        public const int NumDecimals = 2;
        public const int NumASCIIPieces = 3;
        /// <summary>
        /// Looks only at the text up to the first '\n'. On success it returns the line length plus
        /// one for the newline.
        /// </summary>
        public int ParseASCIIData(string data, int startingIDX)
        {
            int ret = 0;
            if (data.Length < startingIDX + LogHelpers.MinimumASCIILine)
                return 0;

            string line = data.Substring(startingIDX).Split("\n".ToCharArray()[0])[0];

            // Is this a special case, Log Interval line?
            if (line.StartsWith(",,LogInterval:"))
            {
                // Marks this entry as a log-interval record, which ToASCII prints as an interval
                // line.
                LogDate = uint.MaxValue;
                this.altype = Logs.LogHelpers.LogIntervalFromString(line);
                ret = line.Length + 1;
            }

            // Delimited by Tabs...
            //  DAY, ENTRYTYPE, CHANNEL,   ARGS, 
            //   0,      1,        2,   3, 4, 5, 6
            string[] pieces = line.Split("\t".ToCharArray());
            // At least three tab fields are needed. Empty type and channel fields leave the
            // earlier values unchanged.
            if (pieces.Length >= AlarmEntry.NumASCIIPieces)
            {
                DateTime dttm;
                bool success = DateTime.TryParse(pieces[0], LogHelpers.RxCulture, System.Globalization.DateTimeStyles.None, out dttm);
                if (success)
                    this.EntryDateTime = dttm;

                if (pieces.Length > 1 && string.IsNullOrEmpty(pieces[1]) == false)
                    this.AlarmType = LogHelpers.GetAlarmTypeFromString(pieces[1]);
                if (pieces.Length > 2 && string.IsNullOrEmpty(pieces[2]) == false)
                    this.channel = LogHelpers.GetChannelFromAlarmLabel(pieces[2]);

                if (pieces.Length > 3)
                {
                    // The arguments are slash-separated inside the fourth field. For "12/7",
                    // args[0]=12 and args[1]=7, while args[2] and args[3] keep their earlier
                    // values. A non-numeric piece sets that argument to 0 through int.TryParse.
                    string[] args = pieces[3].Split("/".ToCharArray());
                    for (int i = 0; i < this.args.Length; i++)
                    {
                        if (args.Length > i && string.IsNullOrEmpty(args[i]) == false)
                            int.TryParse(args[i], out this.args[i]);
                    }
                }
                // Only the date decides whether the line counts as consumed; failures in other
                // fields do not reject it.
                if (success)
                    ret = line.Length + 1;
            }
            return ret;
        }

        public byte[] ToBytes()
        {
            List<byte> lb = new List<byte>();
            // Writes in the same order ParseByteData reads, so the output parses back into the
            // same fields.
            lb.AddRange(BitConverter.GetBytes(this.LogDate));
            lb.AddRange(BitConverter.GetBytes(this.altype));
            lb.AddRange(BitConverter.GetBytes(this.channel));

            for (int j = 0; j < args.Length; j++)
                lb.AddRange(BitConverter.GetBytes(args[j]));
            return lb.ToArray();
        }

        public string ToASCII()
        {
            string ret = "";
            if (this.LogDate == uint.MaxValue - 1 || this.LogDate == uint.MaxValue)
            {
                ret = LogHelpers.LogIntervalString(this.altype);
            }
            else
            {
                ret += this.EntryDateTime.ToString("MMM dd, yy HH:mm:ss", LogHelpers.RxCulture) + "\t";
                ret += LogHelpers.GetStringFromAlarmType(this.AlarmType) + "\t";
                ret += LogHelpers.GetLabelFromAlarmChannel(channel) + "\t";
                // Only the first appendArgs arguments are written, joined by '/'. For example, 2
                // with args {12,7,0,0} gives "12/7". When it is 0, the trailing tab is trimmed
                // off.
                int appendArgs = LogHelpers.Number2AppendFromAlarmType(this.AlarmType);
                for (int j = 0; j < args.Length; j++)
                {
                    if (appendArgs > j)
                        ret += (j > 0 ? "/" : "") + args[j];
                }
                if (ret.EndsWith("\t"))
                    ret = ret.TrimEnd('\t');
            }
            return ret;
        }

        public override string ToString()
        {
            return ToASCII();
        }
    }
}
