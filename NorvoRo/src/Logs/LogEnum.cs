/*
 * Alarm and event codes for log records. AlarmType values are pinned explicitly to 0 through 7.
 * EventType counts up from 0 in declaration order, so inserting or reordering members shifts every
 * later code. EVT_LAST therefore equals the 34 events declared before it.
 */
namespace NorvoRo.Logs
{
    public enum AlarmType
    {
        ALT_PFAIL = 0,
        ALT_SAG = 1,
        ALT_SURGE = 2,
        ALT_TRANSIENT = 3,
        ALT_TEMP = 4,
        ALT_HUM = 5,
        ALT_AIRP = 6,
        ALT_PRESTORE = 7,
    };
    public enum EventType
    {
        EVT_HF_VOLT_SENS = 0,
        EVT_HF_TRANSIENT,
        EVT_RMS_NOMINAL,
        EVT_RMS_VOLT_SAG,
        EVT_RMS_VOLT_SURGE,
        EVT_RMS_RENOMINAL,//renominalized tag
        EVT_POWER_FAIL,
        EVT_POWER_RESTORE,
        EVT_SHOCK,
        EVT_MASTER_ACFREQ,
        EVT_SSDISABLE,
        EVT_LINE_IMPED,
        EVT_SNAPSHOT,
        EVT_SWELL_SNAPSHOT,
        EVT_HFCHAN_DISABLE,
        EVT_START,
        EVT_STOP,
        EVT_SHUTDOWN,
        EVT_POWER_UP,
        EVT_DEBUG,
        EVT_SHAPE_SENS,
        EVT_SHAPE_DISABLE,
        EVT_USB_DOWNLOAD,
        EVT_SYNC,
        EVT_PFAIL_DISABLED,
        EVT_RMS_CURR_SURGE,
        EVT_CURR_SURGE_DISABLE,
        EVT_RMSCURR_NOMINAL,
        EVT_RMSCURR_RENOMINAL,
        EVT_DCV_NOMINAL,
        EVT_DCV_RENOMINAL,
        EVT_DCA_NOMINAL,
        EVT_DCA_RENOMINAL,
        EVT_MANUAL_TRIGGER,
        EVT_LAST
    };
}
