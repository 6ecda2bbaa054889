using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using NorvoRo.Helpers;

namespace NorvoRo.Cx
{
    /// <summary>
    /// Monitor system configuration. The wire layout is the field order in Parse: ints and floats
    /// of 4 bytes in the machine's byte order, and fixed char fields of 1 byte per char. Later
    /// fields are present only from a given ver. Parse and ToBytes must list the same fields in the
    /// same order. Parse tests ver &gt; N where ToBytes tests ver &gt;= N + 1.
    /// </summary>
    public class SysConfigType
    {
        public int ver;							// System configuration version
		public float acfreq;					// Power system AC frequency					 

		/// <summary>
		/// 20 chars each for SystemID, SiteID and LogsPath, so each takes 20 bytes on the wire.
		/// </summary>
		private static int STRING_FIELD_LENGTH = 20;	// A fixed size for SystemID and SiteID
		private char[] _systemid = new char[STRING_FIELD_LENGTH];	// A string, max length 20
		private char[] _siteid = new char[STRING_FIELD_LENGTH];	// A string, max length 20
		private char[] _logspath = new char[STRING_FIELD_LENGTH];	// A string, max length 20

		public int vsamprate;					// Voltage sampling rate, in Hz
		public int csamprate;					// Current sampling rate, in Hz
		public int dustsamprate;				// Dust sampling rate, in Hz
		public int dcvsamprate;					// DC voltage sampling rate, in Hz
		public int thsamprate;					// Temperature/Humidity sampling rate, in Hz
		/// <summary>
		/// Shares storage with airpsamprate and fills the sixth sampling rate slot of the record,
		/// after thsamprate.
		/// </summary>
		public int acfreqlograte;					// Atmosphere pressure sampling rate, in Hz

		public int rmsvlograte;					// RMS voltage logging rate, in seconds
		public int rmsclograte;					// RMS current logging rate, in seconds
		public int dclograte;					// DC voltage logging rate, in seconds
		public int dustlograte;					// Dust logging rate, in seconds
		public int airplograte;					// Atmosphere pressure logging rate, in seconds
		public int temphumlograte;				// Temp/humidity logging rate, in seconds
		
		public int snapshottime;				// For how long to collect voltage data for snapshots, in seconds
		public int snapshotdelay;				// How long until we take another post-event snapshot, in seconds

		public float gaintestlimit;				// The lower limit for a gain test
		public int renomlimit;					// The limit at which the voltage is considered "quiet" after a significant difference
		public int zerovoltlimit;				// A value below for which voltage is considered to be 0

		public float sagstart;					// When a sag event begins, if RMS voltage drops below this value, as a percentage of nominal voltage
		public float sagend;					// When a sag event ends, if RMS voltage rises above this value, as a percentage of nominal voltage
		public float surgestart;				// Same, but for surge events
		public float surgeend;					// Same, but for surge events

		public int hfmaxevts;					// How many high frequency events should be logged in a row before disabling the trigger
		public int hfminevts;					// How many high frequency events, per hour, are normal for this system
		public int hftimelimit;					// How much time, in seconds, must pass before logging continues if the situation becomes "abnormal"
		
		public int autostart;					// configures RX for autostart capability
		public int lastsamplestate;				// The last sampling state; various modes will remember what this was, and resume it after [standalone debugging, unexpected resets]

		public int weeklog;						// Snapshot transfer or weekly stats logging enable
		public float currmax;					// Maximum current expected on any line
		public int hfsensmin;					// Sensitivity of the high frequency trigger
		public int shapesensmin;				// Sensitivity of the waveform shape trigger

		public int timeoffset;					// Offset in minutes from GMT for timestamps
		public int weeklylogslimit;				// A limit of how many snapshot logs to keep on the card, for each type of logs {5 types altogether}

		public int hfsensminng;					// Support for separate high frequency trigger threshold for grounded systems
		public int shapesensminng;				// And waveform shape trigger threshold for grounded systems

		public uint evid;						// The event id, used in every event packet

		public int sagsurgelimit;				// How long, in cycles, before a sag or surge event is deemed to end, when defined by the normal crossover mechanism
		public int isdst;						// Whether Daylight Savings Time is active or not

		public int enablewireless;				// Whether to search for wifi, rfid or ethernet
		public int enabletemphum;				// Whether to log temperature or humidity
		/// <summary>
		/// Holds the temperature unit through tempmode and is written at the enabledust slot of the
		/// record.
		/// </summary>
		private int enabledust;					// Whether dust should be logged; converted to tempmode, which can be CURR_FAHREN, CURR_CELS, etc
		public int enableairp;                  // Enable AC Frequency
		public int enabledcv;					// Whether to log dc voltages
		public int EnableAlarms;				// Enable all alarms when unit starts logging, but only log when something is off

		public int resetonusb;					// NEW in version 13, since this "new" block is needed, might as well have one now

		public float gcurrthresh;				// NEW in version 17
		public int gcurrlimit;					// NEW in version 17

		public int phaseangle;					// Which way the phases should be rotated

		public int enableharms;					// Enable or disable harmonic logging
		public int harmlograte;					// Harmonics logging rate, in seconds

		public int enablepower;					// Enable or disable power measurements
		public int powerlograte;				// Power measurement logging rate, in seconds

		public int usbdloadtype;				// Method of usb downloading: drive = 0 or serial = 1

		public int extendedcurr;				// Extended Metering Range - configuration only allowed when CT models = 7

		public float currmult;					// Linearization of current measurement slope
		public float rtcoffset;					// RTC oscillator error in ppm

		public int sagsurgequiettime;			// How long, in seconds, must a sag or swell event be below or above the limit before the event ends
		public int pfailquiettime;				// How long must the last phase drop or rise back up in order for a power fail or restored event to be declared

		public int swellmaxdur;					// How long should swells be grouped into one combined event
		public int swellprebuff;				// Minimum pre-event buffer time for swells (seconds)

		public int acfreqmode;					// Fixed frequency mode (Manual if not automatic mode or not frequency based)
		public float acfreqband;				// If not Fixed Frequency mode, then the frequency band to allow
		public int acfreqtime;					// A tightened time constraint, for frequency based systems, on frequency measurements

		public int onbatterytime;				// How long in seconds the UPS must be on battery before events are ignored

		public int enablethd;					// Enable or disable total harmonic distortion logging
		public int thdlograte;					// Total harmonic distortion logging rate in seconds

		public int enablemv;					// Enable medium voltage integration mode
		public float mvvmult;					// A multiplier for medium voltage measurements
		public float mvcmult;					// The current transformer multiplier to apply for medium voltage measurements

		public int enablepsnapshot;				// Enable power quality snapshots
		public int psnapshottime;				// Time between power quality snapshots in hours

		public int enablesymcomp;				// Enable symmetrical compentents logging
		public int symcomplograte;				// Symmetrical components logging rate in seconds

		public int currtrigenable;				// Enable current triggering
		public int gcurrtrigenable;				// Enable ground current triggering
		public float currtrigamps;				// Current trigger limit
		public int currtriglimit;				// How long the current signal must be above the trigger limit before a current event begins
		public int currrenomlimit;				// How long the current signal must fall below the nominal value before the current event ends

		public int swellend;					// When a swell event ends, if RMS voltage rises above this value, as a percentage of nominal voltage
												// This is different from surge event, in the sense that if the event passes through deep surge state, it will be recorded as a surge event and not a swell event

		public int enablepa;					// Enable power average logging
		public int palograte;					// Time in seconds between power average logs

		public int netpower;					// IP gateway or DNS settings
		public int remotesync;					// Whether to look for remote synchronization over the network as a cheap proxy for time offset

		public int enableresetswell;			// Whether to automatically reset swell after a swell ends, so that a new event can start

		public int symmcompseq;					// Symmetrical component sequence
		public int symmcompmode;				// NEW in version 39: Symetrical component method for frequency reference

		public int digint;						// Digital input trigger mode lo/hi

		public int neutrigenable;				// Enable neutral current triggering
		public float neutrigamps;				// Neutral current trigger limit
		public int neutriglimit;				// Hoe long the neutral current must be above the limit before logging begins
		public float neumult;					// Neutral Current "A" Multiplier for all ranges
		public float gndmult;					// Ground Current "A" Multiplier for all ranges
	
		// NEW in version 40: current sensor types for each channel
		// Please review values in enum {CurrProbeType}
		public int phasecurrtype;				// Phase current sensor: Clamp(CT) = 0, Rogowski = 1, Unknown = 2
		public int neucurrtype;					// Neutral current sensor: Clamp(CT) = 0, Rogowski = 1, Unknown = 2
		public int gndcurrtype;					// Ground current sensor: Clamp(CT) = 0, Rogowski = 1, Unknown = 2

		// NEW in version 41: option to use a sub-channel of a front panel plug in for measurement, 
		// and an indicator of that option
		public int fpinfo;						// 0: use front panel, 1: use first peripheral on list, 2: use other peripheral
		public int fpperiphid;					// Peripheral id number

		public int fpperiphchan;				// Peripheral sub channel to use for a display value or alarms
		public int temphumlogratesecs;			// In case we decide in the future to not log on minute boundary

		// ========================================================================================
		// ========================================================================================
		// ========================================================================================
		// increment the global system config version number if you make any changes to this 
		// data structure. Make sure to keep this in sync with system.h, and sysconfig.cs
		// ========================================================================================
		// ========================================================================================
		// ========================================================================================

		public int swellpostbuff;				// NEW in version 44: Swell Post Sample Buffer

		public float dspclockadj;				// NEW in ver 45: internal clock adjustment in ppm, between imaginary 
												// 150MHz and 150,000,000/(divisor) for every rtcadjustloginterval seconds
		public int ntpenable;					// NEW in ver 45: if the device should perform time correction over NTP.
		/// <summary>
		/// 40 chars, written as 40 bytes.
		/// </summary>
		private char[] _ntpserver = new char[40];				// NEW in ver 45: NTP server string.
		public int ntptimeout;					// NEW in ver 45: Time in milliseconds to wait for NTP.

		public int currsettle; 					// NEW in ver 47: seconds to allow current measurement to settle after large signals
		public int fullcyclerms;			 	// NEW in ver 47: multi-cycle RMS instead of surge/sag

		// New in ver 49: Snapshot time in rms cycles for daq & wall wart. redundant with sampling rate
		public int snapshotspc;					// Snapshot samples per cycle for daq
		public int wcspc;						// Snapshot samples per cycle for wall wart (AC/DC harmonics and symcomp)

		// New in ver 53: Remote Access Settings
		public int remoteaccess;				// enable/disable
		/// <summary>
		/// 16 chars, written as 16 bytes.
		/// </summary>
		private char[] _rauser = new char[16];					// username to connect with

        /// <summary>
        /// Stays false until a Parse succeeds, and a failed Parse sets it back to false.
        /// </summary>
        private bool seemsValid = false;
        public bool IsValid { get { return seemsValid; } }

        // the last parsed data; its length tells ToBytes where to stop
        byte[] AllData = new byte[0];
        /// <summary>
        /// Returns a copy of the bytes past the last field known for ver, which ToBytes writes
        /// back.
        /// </summary>
        public byte[] ExtraBytes
        {
            get { return extrabytes.ToArray(); }
        }

        List<byte> extrabytes = new List<byte>();

        /// <summary>
        /// Ten entries of 8 bytes, 80 bytes in the record from ver 11 on. Parse replaces every
        /// entry.
        /// </summary>
        public PeriphConfigStruct[] pconfig = new PeriphConfigStruct[10];

        /// <summary>
        /// Five floats, 20 bytes in the record from ver 22 on.
        /// </summary>
        public float [] invertcurr = new float[5];
		
		public SysConfigType() {
		}
		
        public SysConfigType(byte [] data)
        {
            Parse(data);
        }
	
		// Parses the content of the data array into all the fields in this structure.
        public bool Parse(byte [] data) {
			// Returns true and sets IsValid only if every field for ver was read. Data that runs
			// out part way throws inside the try and returns false, but fields read before that
			// point keep their new values. Null data throws at the length test, before the try.
			bool success = false;
            // The setters put fresh zeroed arrays in place, so an ID read next that is shorter
            // than the old one leaves no old chars behind.
            SystemID = "";
            SiteID = "";
            LogsPath = "";
            // Cleared first, so bytes kept from an earlier parse are never carried over.
            extrabytes.Clear();

			// 4 bytes or fewer hold at most ver. This fails without replacing AllData, but the
			// three strings and extrabytes are already cleared by then.
			if (data.Length <= 4) {
			    seemsValid = false;
				return success;
			}
            AllData = data;
			int idx = 0;
			int i;
			try {
				idx = 0;
				// ver decides which later blocks are present. A wrong ver shifts every field after
				// it.
				ver = BitConverter.ToInt32(data, idx); idx += 4;
				// Copies up to 20 bytes and stops at the first zero. Each byte becomes one char
				// unchanged, while the index always moves on by the full 20.
				for (i = 0; (i < _systemid.Length) && (data[idx + i] != 0); i++) _systemid[i] = (char) data[idx + i];
				idx += _systemid.Length;
				for (i = 0; (i < _siteid.Length) && (data[idx + i] != 0); i++) _siteid[i] = (char) data[idx + i];
				idx += _siteid.Length;
				// acfreq sits at offset 44, after 4 + 20 + 20 bytes.
				acfreq = BitConverter.ToSingle(data, idx); idx += 4;

				vsamprate = BitConverter.ToInt32(data, idx); idx += 4;
				csamprate = BitConverter.ToInt32(data, idx); idx += 4;
				dustsamprate = BitConverter.ToInt32(data, idx); idx += 4;
				dcvsamprate = BitConverter.ToInt32(data, idx); idx += 4;
				thsamprate = BitConverter.ToInt32(data, idx); idx += 4;
				// Stored in acfreqlograte through the airpsamprate property.
				airpsamprate = BitConverter.ToInt32(data, idx); idx += 4;

				rmsvlograte = BitConverter.ToInt32(data, idx); idx += 4;
				rmsclograte = BitConverter.ToInt32(data, idx); idx += 4;
				dclograte = BitConverter.ToInt32(data, idx); idx += 4;
				dustlograte = BitConverter.ToInt32(data, idx); idx += 4;
				airplograte = BitConverter.ToInt32(data, idx); idx += 4;
				temphumlograte = BitConverter.ToInt32(data, idx); idx += 4;

				snapshottime = BitConverter.ToInt32(data, idx); idx += 4;
				snapshotdelay = BitConverter.ToInt32(data, idx); idx += 4;

				gaintestlimit = BitConverter.ToSingle(data, idx); idx += 4;
				renomlimit = BitConverter.ToInt32(data, idx); idx += 4;
				zerovoltlimit = BitConverter.ToInt32(data, idx); idx += 4;

				sagstart = BitConverter.ToSingle(data, idx); idx += 4;
				sagend = BitConverter.ToSingle(data, idx); idx	+= 4;
				surgestart = BitConverter.ToSingle(data, idx); idx += 4;
				surgeend = BitConverter.ToSingle(data, idx); idx += 4;

				hfmaxevts = BitConverter.ToInt32(data, idx); idx += 4;
				hfminevts = BitConverter.ToInt32(data, idx); idx += 4;
				hftimelimit = BitConverter.ToInt32(data, idx); idx += 4;
				autostart = BitConverter.ToInt32(data, idx); idx += 4;
				lastsamplestate = BitConverter.ToInt32(data, idx); idx += 4;

				weeklog = BitConverter.ToInt32(data, idx); idx += 4;
				currmax = BitConverter.ToSingle(data, idx); idx += 4;
				hfsensmin = BitConverter.ToInt32(data, idx); idx += 4;
				shapesensmin = BitConverter.ToInt32(data, idx); idx += 4;

				timeoffset = BitConverter.ToInt32(data, idx); idx += 4;
				weeklylogslimit = BitConverter.ToInt32(data, idx); idx += 4;

				// The fixed part ends here at 176 bytes (48 + 32 fields * 4). ver 7 adds 8 bytes,
				// ver 8 adds 4 and ver 9 adds 20, so a ver 9 record is 208 bytes.
				if (ver > 6) {
					hfsensminng = BitConverter.ToInt32(data, idx); idx += 4;
					shapesensminng = BitConverter.ToInt32(data, idx); idx += 4;
				} 

				if (ver > 7) {
					evid = (uint) BitConverter.ToInt32(data, idx); idx += 4;
				}

				if (ver > 8) {
					for (i = 0; (i < _logspath.Length) && (data[idx + i] != 0); i++) _logspath[i] = (char) data[idx + i];
					idx += _logspath.Length;
				}

				if (ver > 9) {
					sagsurgelimit = BitConverter.ToInt32(data, idx); idx += 4;
					isdst = BitConverter.ToInt32(data, idx); idx += 4;
				}

				// The ten pid and ptype pairs come first, 80 bytes, followed by the five enable
				// flags.
				if (ver > 10) {
					for (i = 0; i < pconfig.Length; i++) {
                        pconfig[i] = new PeriphConfigStruct();
						pconfig[i].pid = (uint)BitConverter.ToInt32(data, idx); idx += 4;
						pconfig[i].ptype = (uint)BitConverter.ToInt32(data, idx); idx += 4;
					}
					enablewireless = BitConverter.ToInt32(data, idx); idx += 4;
					enabletemphum = BitConverter.ToInt32(data, idx); idx += 4;
					enabledust = BitConverter.ToInt32(data, idx); idx += 4;
					enableairp = BitConverter.ToInt32(data, idx); idx += 4;
					enabledcv = BitConverter.ToInt32(data, idx); idx += 4;
				}
				if (ver > 11) {
					EnableAlarms = BitConverter.ToInt32(data, idx); idx += 4;
				}
				if (ver > 12) {
					resetonusb = BitConverter.ToInt32(data, idx); idx += 4;
				}
				// Versions 13 to 16 share one layout; the next fields appear from ver 17.
				if (ver > 16) {
					gcurrthresh = BitConverter.ToSingle(data, idx); idx += 4;
					gcurrlimit = BitConverter.ToInt32(data, idx); idx += 4;
				}
				if (ver > 17) {
					phaseangle = BitConverter.ToInt32(data, idx); idx += 4;
				}
				// Nothing is added from ver 19 to 21. ver 22 adds the five invertcurr floats ahead
				// of the harmonics settings.
				if (ver > 21) {
					for (i = 0; i < invertcurr.Length; i++) {
						invertcurr[i] = BitConverter.ToSingle(data, idx); idx += 4;
					}
					enableharms = BitConverter.ToInt32(data, idx); idx += 4;
					harmlograte = BitConverter.ToInt32(data, idx); idx += 4;
				}
				if (ver > 22) {
					enablepower = BitConverter.ToInt32(data, idx); idx += 4;
					powerlograte = BitConverter.ToInt32(data, idx); idx += 4;
				}
				if (ver > 23) {
					usbdloadtype = BitConverter.ToInt32(data, idx); idx += 4;
				}
				if (ver > 24) {
					extendedcurr = BitConverter.ToInt32(data, idx); idx += 4;
				}
				if (ver > 25) {
					currmult = BitConverter.ToSingle(data, idx); idx += 4;
					rtcoffset = BitConverter.ToSingle(data, idx); idx += 4;
				}
				if (ver > 26) {
					sagsurgequiettime = BitConverter.ToInt32(data, idx); idx += 4;
					pfailquiettime = BitConverter.ToInt32(data, idx); idx += 4;
					swellmaxdur = BitConverter.ToInt32(data, idx); idx += 4;
					swellprebuff = BitConverter.ToInt32(data, idx); idx += 4;

					acfreqmode = BitConverter.ToInt32(data, idx); idx += 4;
					acfreqband = BitConverter.ToSingle(data, idx); idx += 4;
					acfreqtime = BitConverter.ToInt32(data, idx); idx += 4;
				}
				if (ver > 28) {
					onbatterytime = BitConverter.ToInt32(data, idx); idx += 4;
                    enablethd = BitConverter.ToInt32(data, idx); idx += 4;
                    thdlograte = BitConverter.ToInt32(data, idx); idx += 4;

					// avoid an exception if we come from an older version of the configuration
					if (idx < data.Length) {
						// When the data ends after thdlograte, these three keep their previous
						// values. The parse still succeeds for ver 29, because no later block is
						// read.
						enablemv = BitConverter.ToInt32(data, idx); idx += 4;
						mvvmult = BitConverter.ToSingle(data, idx); idx += 4;
						mvcmult = BitConverter.ToSingle(data, idx); idx += 4;
					}
				}
				if (ver > 29) {
					enablepsnapshot = BitConverter.ToInt32(data, idx); idx += 4;
					psnapshottime = BitConverter.ToInt32(data, idx); idx += 4;

					enablesymcomp = BitConverter.ToInt32(data, idx); idx += 4;
					symcomplograte = BitConverter.ToInt32(data, idx); idx += 4;
				}
				if (ver > 31) {
					currtrigenable = BitConverter.ToInt32(data, idx); idx += 4;
					gcurrtrigenable = BitConverter.ToInt32(data, idx); idx += 4;
					currtrigamps = BitConverter.ToSingle(data, idx); idx += 4;
					currtriglimit = BitConverter.ToInt32(data, idx); idx += 4;
					currrenomlimit = BitConverter.ToInt32(data, idx); idx += 4;
					swellend = BitConverter.ToInt32(data, idx); idx += 4;
				}
				if (ver > 33) {
					enablepa = BitConverter.ToInt32(data, idx); idx += 4;
					palograte = BitConverter.ToInt32(data, idx); idx += 4;
				}
				if (ver > 34) {
					netpower = BitConverter.ToInt32(data, idx); idx += 4;
					remotesync = BitConverter.ToInt32(data, idx); idx += 4;
				}
				if (ver > 36) {
					enableresetswell = BitConverter.ToInt32(data, idx); idx += 4;
				}
				if (ver > 38) {
					symmcompseq = BitConverter.ToInt32(data, idx); idx += 4;
                    symmcompmode = BitConverter.ToInt32(data, idx); idx += 4;
					digint = BitConverter.ToInt32(data, idx); idx += 4;
				}
				if (ver > 39) {
					neutrigenable = BitConverter.ToInt32(data, idx); idx += 4;
					neutrigamps = BitConverter.ToSingle(data, idx); idx += 4;
					neutriglimit = BitConverter.ToInt32(data, idx); idx += 4;
					neumult = BitConverter.ToSingle(data, idx); idx += 4;
					gndmult = BitConverter.ToSingle(data, idx); idx += 4;
					phasecurrtype = BitConverter.ToInt32(data, idx); idx += 4;
					neucurrtype = BitConverter.ToInt32(data, idx); idx += 4;
					gndcurrtype = BitConverter.ToInt32(data, idx); idx += 4;
				}
				if (ver > 40) {
					fpinfo = BitConverter.ToInt32(data, idx); idx += 4;
					fpperiphid = BitConverter.ToInt32(data, idx); idx += 4;
				}
				if (ver > 41) {
					fpperiphchan = BitConverter.ToInt32(data, idx); idx += 4;
					temphumlogratesecs = BitConverter.ToInt32(data, idx); idx += 4;
				}
				if (ver > 43) {
					swellpostbuff = BitConverter.ToInt32(data, idx); idx += 4;
				}
				if (ver > 44) {
					dspclockadj = BitConverter.ToSingle(data, idx); idx += 4;
					ntpenable = BitConverter.ToInt32(data, idx); idx += 4;

					// Read as ASCII, so bytes above 0x7F come in as '?'. The text is cut at the
					// first zero.
					string tmps = ASCIIEncoding.ASCII.GetString(data, idx, 40);
					NTPServer = tmps.Split('\0')[0];
					idx += 40;

					ntptimeout = BitConverter.ToInt32(data, idx); idx += 4;
				}
				if (ver > 46) {
					currsettle = BitConverter.ToInt32(data, idx); idx += 4;
					fullcyclerms = BitConverter.ToInt32(data, idx); idx += 4;
				}
				if (ver > 48) {
					snapshotspc = BitConverter.ToInt32(data, idx); idx += 4;
					wcspc = BitConverter.ToInt32(data, idx); idx += 4;
				}
				if (ver > 52) {
					remoteaccess = BitConverter.ToInt32(data, idx); idx += 4;

					string tmps = ASCIIEncoding.ASCII.GetString(data, idx, 16);
					RAUser = tmps.Split('\0')[0];
					idx += 16;
				}

				// get any unknown extra bytes into the extrabytes list (less chance of losing data)
				while (data.Length > idx) {
					extrabytes.Add(data[idx]);
					++idx;
				}
				
				success = true;
				seemsValid = true;
			} catch (Exception) {
				success = false;
				seemsValid = false;
			}

			return success;
		}
		
		// A fixed size string, returns the string with everything after the first string terminator [null character] removed.
		public string SystemID {
			get {
				return new string(_systemid).Split((char) 0)[0];
			} set {
				// A null value throws here. Text past 20 chars is cut off. A 20 char ID has no
				// terminating zero, so the getter returns all 20 chars.
				char [] v = value.ToCharArray();
				_systemid = new char[STRING_FIELD_LENGTH];
				Array.Copy(v, _systemid, Math.Min(STRING_FIELD_LENGTH, v.Length));
			}
		}

		// Same as the system id.
		public string SiteID {
			get {
				return new string(_siteid).Split((char) 0)[0];
			} set {
				char [] v = value.ToCharArray();
				_siteid = new char[STRING_FIELD_LENGTH];
				Array.Copy(v, _siteid, Math.Min(STRING_FIELD_LENGTH, v.Length));
			}
		}
		
		// Renamed, use acfreqlograte
		public int airpsamprate {
			get {
				return acfreqlograte;
			} set {
				acfreqlograte = value;
			}
		}

		// A fixed size string, returns the string with everything after the first string terminator [null character] removed.
		public string LogsPath {
			get {
				return new string(_logspath).Split((char) 0)[0];
			} set {
				char [] v = value.ToCharArray();
				_logspath = new char[STRING_FIELD_LENGTH];
				Array.Copy(v, _logspath, Math.Min(STRING_FIELD_LENGTH, v.Length));
			}
		}
		
		// Gets and sets the temperature mode
		public TemperatureUnits tempmode {
			// The enum cast does not check the value, so any int in enabledust comes back as a
			// TemperatureUnits value, named or not. The same holds for the probe and front panel
			// properties below.
			get {
				return (TemperatureUnits) enabledust;
			} set {
				enabledust = (int) value;
			}
		}
		
		// Current probe configuration for the phase current
		public CurrProbeType PhaseCurrentType {
			get {
				return (CurrProbeType) phasecurrtype;
			} set {
				phasecurrtype = (int) value;
			}
		}

		// Current probe configuration for the neutral current
		public CurrProbeType NeutralCurrentType {
			get {
				return (CurrProbeType) neucurrtype;
			} set {
				neucurrtype = (int) value;
			}
		}

		// Current probe configuration for the ground current
		public CurrProbeType GroundCurrentType {
			get {
				return (CurrProbeType) gndcurrtype;
			} set {
				gndcurrtype = (int) value;
			}
		}
		
		// Front panel measurement source
		public FPInfoType FrontPanelInfo {
			get {
				return (FPInfoType) this.fpinfo;
			} set {
				this.fpinfo = (int) value;
			}
		}
		
		// A fixed size string of length 40, returns the string with everything after the first string terminator [null character] removed
		public string NTPServer {
			get {
				return new string(_ntpserver).Split((char) 0)[0];
			} set {
				// Follows the same rules as SystemID, with 40 chars.
				char [] v = value.ToCharArray();
				_ntpserver = new char[40];
				Array.Copy(v, _ntpserver, Math.Min(40, v.Length));
			}
		}
		
		// A fixed size string of length 16, used for the username of the remote access admin
		public string RAUser {
			get {
				return new string(_rauser).Split((char) 0)[0];
			} set {
				// Follows the same rules as SystemID, with 16 chars.
				char [] v = value.ToCharArray();
				_rauser = new char[16];
				Array.Copy(v, _rauser, Math.Min(16, v.Length));
			}
		}
		
		// Returns a byte array representation of all the variables in this class (not using a struct layout)
        public byte [] ToBytes() {
			// Writes the fields in Parse order for ver. After a Parse, it stops at the first
			// checked field that brings the length up to that of the parsed data, then appends
			// extrabytes. While AllData is still empty, as after the default constructor, no check
			// matches and every field for ver is written.
			List<byte> data = new List<byte>();
			
			// a breakable block, so that writing can stop once the length of the parsed data is reached
			do {
				data.AddRange(BitConverter.GetBytes(ver));
				// Always 20 bytes, since the setter keeps the array at 20 chars. Chars outside
				// ASCII are written as '?'.
				data.AddRange(ASCIIEncoding.ASCII.GetBytes(_systemid));
				data.AddRange(ASCIIEncoding.ASCII.GetBytes(_siteid));
				data.AddRange(BitConverter.GetBytes(acfreq));

				data.AddRange(BitConverter.GetBytes(vsamprate));
				data.AddRange(BitConverter.GetBytes(csamprate));
				data.AddRange(BitConverter.GetBytes(dustsamprate));
				data.AddRange(BitConverter.GetBytes(dcvsamprate));
				data.AddRange(BitConverter.GetBytes(thsamprate));
				// Writes acfreqlograte into the same slot that Parse fills.
				data.AddRange(BitConverter.GetBytes(airpsamprate));
				
				data.AddRange(BitConverter.GetBytes(rmsvlograte));
				data.AddRange(BitConverter.GetBytes(rmsclograte));
				data.AddRange(BitConverter.GetBytes(dclograte));
				data.AddRange(BitConverter.GetBytes(dustlograte));
				data.AddRange(BitConverter.GetBytes(airplograte));
				data.AddRange(BitConverter.GetBytes(temphumlograte));
				
				data.AddRange(BitConverter.GetBytes(snapshottime));
				data.AddRange(BitConverter.GetBytes(snapshotdelay));

				data.AddRange(BitConverter.GetBytes(gaintestlimit));
				data.AddRange(BitConverter.GetBytes(renomlimit));
				data.AddRange(BitConverter.GetBytes(zerovoltlimit));

				data.AddRange(BitConverter.GetBytes(sagstart));
				data.AddRange(BitConverter.GetBytes(sagend));
				data.AddRange(BitConverter.GetBytes(surgestart));
				data.AddRange(BitConverter.GetBytes(surgeend));

				data.AddRange(BitConverter.GetBytes(hfmaxevts));
				data.AddRange(BitConverter.GetBytes(hfminevts));
				data.AddRange(BitConverter.GetBytes(hftimelimit));
				data.AddRange(BitConverter.GetBytes(autostart));
				data.AddRange(BitConverter.GetBytes(lastsamplestate));

				data.AddRange(BitConverter.GetBytes(weeklog));
				data.AddRange(BitConverter.GetBytes(currmax));
				data.AddRange(BitConverter.GetBytes(hfsensmin));
				data.AddRange(BitConverter.GetBytes(shapesensmin));

				data.AddRange(BitConverter.GetBytes(timeoffset));
				data.AddRange(BitConverter.GetBytes(weeklylogslimit));

				// ver >= 7 here corresponds to ver > 6 in Parse. Each gate below matches its Parse
				// gate the same way.
				if (ver >= 7) {
					data.AddRange(BitConverter.GetBytes(hfsensminng));
					data.AddRange(BitConverter.GetBytes(shapesensminng));
				}
				
				if (ver >= 8) {
					data.AddRange(BitConverter.GetBytes(evid));
				}

				if (ver >= 9) {
					data.AddRange(ASCIIEncoding.ASCII.GetBytes(_logspath));
					if (data.Count == AllData.Length) break;
				}

				if (ver >= 10) {
					data.AddRange(BitConverter.GetBytes(sagsurgelimit));
					if (data.Count == AllData.Length) break;
					data.AddRange(BitConverter.GetBytes(isdst));
					if (data.Count == AllData.Length) break;
				}

				if (ver >= 11) {
					// Writes pid then ptype for each entry, as Parse reads them.
					for (int i = 0; i < pconfig.Length; i++) {
						data.AddRange(BitConverter.GetBytes(pconfig[i].pid));
						data.AddRange(BitConverter.GetBytes(pconfig[i].ptype));
						if (data.Count == AllData.Length) break;
					}
					
					data.AddRange(BitConverter.GetBytes(enablewireless));
					if (data.Count == AllData.Length) break;
					data.AddRange(BitConverter.GetBytes(enabletemphum));
					if (data.Count == AllData.Length) break;
					// The temperature unit of tempmode is written here.
					data.AddRange(BitConverter.GetBytes(enabledust));
					if (data.Count == AllData.Length) break;
					data.AddRange(BitConverter.GetBytes(enableairp));
					if (data.Count == AllData.Length) break;
					data.AddRange(BitConverter.GetBytes(enabledcv));
					if (data.Count == AllData.Length) break;
				}

				if (ver >= 12) {
					data.AddRange(BitConverter.GetBytes(EnableAlarms));
					if (data.Count == AllData.Length) break;
				}

				if (ver >= 13) {
					data.AddRange(BitConverter.GetBytes(resetonusb));
					if (data.Count == AllData.Length) break;
				}

				if (ver >= 17) {
					data.AddRange(BitConverter.GetBytes(gcurrthresh));
					if (data.Count == AllData.Length) break;
					data.AddRange(BitConverter.GetBytes(gcurrlimit));
					if (data.Count == AllData.Length) break;
				}
				if (ver >= 18) {
					data.AddRange(BitConverter.GetBytes(phaseangle));
					if (data.Count == AllData.Length) break;
				}
				if (ver >= 22) {
					for (int i = 0; i < invertcurr.Length; i++) {
						data.AddRange(BitConverter.GetBytes(invertcurr[i]));
						if (data.Count == AllData.Length) break;
					}
					
					data.AddRange(BitConverter.GetBytes(enableharms));
					if (data.Count == AllData.Length) break;
					data.AddRange(BitConverter.GetBytes(harmlograte));
					if (data.Count == AllData.Length) break;
				}
				if (ver >= 23) {
					data.AddRange(BitConverter.GetBytes(enablepower));
					if (data.Count == AllData.Length) break;
					data.AddRange(BitConverter.GetBytes(powerlograte));
					if (data.Count == AllData.Length) break;
				}
				if (ver >= 24) {
					data.AddRange(BitConverter.GetBytes(usbdloadtype));
					if (data.Count == AllData.Length) break;
				}
				if (ver >= 25) {
					data.AddRange(BitConverter.GetBytes(extendedcurr));
					if (data.Count == AllData.Length) break;
				}
				
				if (ver >= 26) {
					data.AddRange(BitConverter.GetBytes(currmult));
					if (data.Count == AllData.Length) break;
					data.AddRange(BitConverter.GetBytes(rtcoffset));
					if (data.Count == AllData.Length) break;
				}
				if (ver >= 27) {
					data.AddRange(BitConverter.GetBytes(sagsurgequiettime));
					if (data.Count == AllData.Length) break;
					data.AddRange(BitConverter.GetBytes(pfailquiettime));
					if (data.Count == AllData.Length) break;
					data.AddRange(BitConverter.GetBytes(swellmaxdur));
					if (data.Count == AllData.Length) break;
					data.AddRange(BitConverter.GetBytes(swellprebuff));
					if (data.Count == AllData.Length) break;

					data.AddRange(BitConverter.GetBytes(acfreqmode));
					if (data.Count == AllData.Length) break;
					data.AddRange(BitConverter.GetBytes(acfreqband));
					if (data.Count == AllData.Length) break;
					data.AddRange(BitConverter.GetBytes(acfreqtime));
					if (data.Count == AllData.Length) break;
				}
				if (ver >= 29) {
					data.AddRange(BitConverter.GetBytes(onbatterytime));
					if (data.Count == AllData.Length) break;
					data.AddRange(BitConverter.GetBytes(enablethd));
					if (data.Count == AllData.Length) break;
					data.AddRange(BitConverter.GetBytes(thdlograte));
					if (data.Count == AllData.Length) break;
					
					// For a ver 29 record parsed without the three medium voltage fields, the
					// length check after thdlograte has already stopped the write, so these are
					// not added.
					data.AddRange(BitConverter.GetBytes(enablemv));
					if (data.Count == AllData.Length) break;
					data.AddRange(BitConverter.GetBytes(mvvmult));
					if (data.Count == AllData.Length) break;
					data.AddRange(BitConverter.GetBytes(mvcmult));
					if (data.Count == AllData.Length) break;
				}
				if (ver >= 30) {
					data.AddRange(BitConverter.GetBytes(enablepsnapshot));
					if (data.Count == AllData.Length) break;
					data.AddRange(BitConverter.GetBytes(psnapshottime));
					if (data.Count == AllData.Length) break;

					data.AddRange(BitConverter.GetBytes(enablesymcomp));
					if (data.Count == AllData.Length) break;
					data.AddRange(BitConverter.GetBytes(symcomplograte));
					if (data.Count == AllData.Length) break;
				}
				if (ver >= 32) {
					data.AddRange(BitConverter.GetBytes(currtrigenable));
					if (data.Count == AllData.Length) break;
					data.AddRange(BitConverter.GetBytes(gcurrtrigenable));
					if (data.Count == AllData.Length) break;
					data.AddRange(BitConverter.GetBytes(currtrigamps));
					if (data.Count == AllData.Length) break;
					data.AddRange(BitConverter.GetBytes(currtriglimit));
					if (data.Count == AllData.Length) break;
					data.AddRange(BitConverter.GetBytes(currrenomlimit));
					if (data.Count == AllData.Length) break;
					data.AddRange(BitConverter.GetBytes(swellend));
					if (data.Count == AllData.Length) break;
				}
				// From here on there is no length check, so every field for ver is written.
				if (ver >= 34) {
					data.AddRange(BitConverter.GetBytes(enablepa));
					data.AddRange(BitConverter.GetBytes(palograte));
				}
				if (ver >= 35) {
					data.AddRange(BitConverter.GetBytes(netpower));
					data.AddRange(BitConverter.GetBytes(remotesync));
				}
				if (ver >= 37) {
					data.AddRange(BitConverter.GetBytes(enableresetswell));
				}
				if (ver >= 39) {
					data.AddRange(BitConverter.GetBytes(symmcompseq));
                    data.AddRange(BitConverter.GetBytes(symmcompmode));
					data.AddRange(BitConverter.GetBytes(digint));
				}
				if (ver >= 40) {
					data.AddRange(BitConverter.GetBytes(neutrigenable));
					data.AddRange(BitConverter.GetBytes(neutrigamps));
					data.AddRange(BitConverter.GetBytes(neutriglimit));
					data.AddRange(BitConverter.GetBytes(neumult));
					data.AddRange(BitConverter.GetBytes(gndmult));
					data.AddRange(BitConverter.GetBytes(phasecurrtype));
					data.AddRange(BitConverter.GetBytes(neucurrtype));
					data.AddRange(BitConverter.GetBytes(gndcurrtype));
				}
				if (ver >= 41) {
					data.AddRange(BitConverter.GetBytes(fpinfo));
					data.AddRange(BitConverter.GetBytes(fpperiphid));
				}
				if (ver >= 42) {
					data.AddRange(BitConverter.GetBytes(fpperiphchan));
					data.AddRange(BitConverter.GetBytes(temphumlogratesecs));
				}
				if (ver >= 44) {
					data.AddRange(BitConverter.GetBytes(swellpostbuff));
				}
				
				if (ver >= 45) {
					data.AddRange(BitConverter.GetBytes(dspclockadj));
					data.AddRange(BitConverter.GetBytes(ntpenable));
					// Always 40 bytes, as NTPServer keeps the array at 40 chars.
					data.AddRange(ASCIIEncoding.ASCII.GetBytes(_ntpserver));
					data.AddRange(BitConverter.GetBytes(ntptimeout));
				}
				if (ver >= 47) {
					data.AddRange(BitConverter.GetBytes(currsettle));
					data.AddRange(BitConverter.GetBytes(fullcyclerms));
				}
				if (ver >= 49) {
					data.AddRange(BitConverter.GetBytes(snapshotspc));
					data.AddRange(BitConverter.GetBytes(wcspc));
				}
				if (ver >= 53) {
					data.AddRange(BitConverter.GetBytes(remoteaccess));
					// Always 16 bytes, as RAUser keeps the array at 16 chars.
					data.AddRange(ASCIIEncoding.ASCII.GetBytes(_rauser));
				}
			} while (false);
			
			// put any remaining bytes at the end of the packet, to allow actions like renaming the file without losing everything.
			data.AddRange(extrabytes);
			
			return data.ToArray();
		}
    }
}
