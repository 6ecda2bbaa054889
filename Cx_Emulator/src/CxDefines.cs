/*
 * Shared constants for channel counts, buffer sizes and the snapshot layout that SnapData parses,
 * plus an enum of waveform shapes.
 */
namespace NorvoRo.Cx_Emulator
{

    public enum SignalType
    {
        Sine,
        Square,
        Triangle,
        Sawtooth
    }

    public static class MonitorDefines
    {
        public const int float_NAN = 0x7FFFFFFF;
        public const int NUM_LF_CHANNELS   = 16;
        public const int NUM_HF_CHANNELS   = 10;
        public const int NUM_VOLT_CHANNELS = 10;
        public const int NUM_CURR_CHANNELS = 5;

        public const int FLEX_NORMAL_OFFSET    = 0x8000;
        public const int FLEX_NORMAL_HF_OFFSET = 0x0800;

        public const int NUM_IMPED_CHANNELS = 10;

        public const int HF_BUFF_SIZE   = 512;
        public const int GAINTEST_SIZE  = 3840;
        public const int GEN2_MAX_PERIPHS = 100;
        public const int PERIPH_NOTE_LEN = 32;

	    public const int MAX_BLOCK_SIZE = 60 * 1024;

        // Snapshot values...
        //
	    public const uint SNAPSHOT_NUM_CYCLES   = 3;
	    public const uint SNAPSHOT_NUM_POINTS   = 256;
	    /// <summary>
	    /// 3 × 256 = 768 sample sets per snapshot.
	    /// </summary>
	    public const uint SNAPSHOT_NUM_SAMPLES  = SNAPSHOT_NUM_CYCLES * SNAPSHOT_NUM_POINTS;
	    /// <summary>
	    /// 10 + 5 = 15, equal to SnapData.NumChannels. SnapData takes the voltage channels as
	    /// indices 0–9 and the current channels as 10–14.
	    /// </summary>
	    public const uint SNAPSHOT_NUM_CHANNELS = NUM_VOLT_CHANNELS + NUM_CURR_CHANNELS;
	    public const ushort SNAPSHOT_MARKER    = 0x1234;
	    /// <summary>
	    /// SnapData.ParseBytes only reads samples when the snapshot's version field equals this.
	    /// </summary>
	    public const ushort SNAPSHOT_VERSION = 0x0002;

	    public const int DSP_SECTORS = 6;
    }
}
