/*
 * Holds the power readings for a breaker or monitor and limits how often they are forwarded. apply
 * stores rounded readings in powerMeter and decides whether the host should report now. release is
 * called later to send an update that was held back. changedSignificantly compares the current
 * readings with the last reported snapshot, and enable records that snapshot and restarts the
 * five-second window. A report goes out at once on the first reading or a change in availability;
 * otherwise it needs both a significant change and five seconds since the last report. The
 * stopwatch doubles as the lock, so apply and release never interleave on the snapshot fields.
 */
using System;
using System.Diagnostics;
using SOLNOTEC.Support;
using SOLNOTEC.BaseClass;

using static SOLNOTEC.Messages;

namespace SOLNOTEC.Devices
{
    /// <summary>
    /// Represents a Leviton whem (wireless home energy monitor) or the monitoring option on a
    /// breaker.
    /// </summary>
    public class LevitonMeter : SOLNOTECSensorDevice
    {
        #region PROPERTIES

        /// The controller to which this whem reports
        public SOLNOTECLeviton Controller { get; private set; }

        /// Whems are read-only
        public override bool isReadOnly => true;

        /// Watts being consumed at last report, with meaningful display rounding applied
        private double shownWatts = 0;

        /// How many amps the device is consuming at last report
        private double lastAmps = 0;

        /// Voltage at last report
        private double lastVolts = 0;

        /// Frequency at last report
        private double lastHertz = 0;

        /// Whether the first reading has been received thus far
        private bool isInitialized = false;

        /// Whether the meter was online at the last report
        private bool reportedOnline = false;

        /// Whether at least one event occurred inside the minimum amortization
        /// window that did <b>not</b> allow for an update
        private bool isDeferred = false;
        
        /// Stopwatch for amortization
        private readonly Stopwatch sinceEnabled = new Stopwatch();

        #endregion
        #region CONSTRUCTOR

        /// <summary>
        /// Converts parsed information about a whem meter coming from Leviton into an object
        /// </summary>
        /// <param name="controller">
        /// The SOLNOTEC Leviton controller that is receiving meter updates
        /// </param>
        /// <param name="id">
        /// The ID of the monitored breaker or hub to which this whem is physically attached
        /// </param>
        /// <param name="name">
        /// A label for the monitored activity, e.g. the label on a breaker
        /// </param>
        /// <param name="model">
        /// A user-facing string identifying the model
        /// </param>
        public LevitonMeter(SOLNOTECLeviton controller, string id, string name, string model)
        {
            // powerMeter's has-flags for amperage, voltage and frequency stay unset until apply
            // first receives a value for each, while power is always marked as present.
            Controller = controller;
            ID = id;
            Name = name;
            Manufacturer = SOLNOTECLeviton.cManufacturer;
            Model = model;
            powerMeter.hasPower = true;
            isAvailable = false;
        }
        #endregion
        #region STRING REPRESENTATION

        /// <summary>
        /// Converts a meter object into its string representation
        /// </summary>
        /// <returns>A string containing key details about the meter</returns>
        public override string ToString()
        {
            return $"Leviton Meter \"{Name}\" (ID {ID}, " +
                $"{(isAvailable ? "Online" : "Offline")}, " +
                $"{powerMeter.power} W, " +
                $"{powerMeter.amperage} A)" +
                $" ({powerMeter.voltage}V {powerMeter.frequency}Hz)";
        }

        #endregion
        #region UPDATES

        /// <summary>
        /// Informs this component of the latest energy meter readings collected from Leviton
        /// </summary>
        /// <param name="watts">Real (not apparent) power consumption</param>
        /// <param name="amps">Root-mean square amperage</param>
        /// <param name="volts">Root-mean-square voltage</param>
        /// <param name="hertz">Measured frequency</param>
        /// <param name="online">Whether the source of these measurements is online</param>
        /// <remarks>
        /// This method's return value is used for amortizing Leviton messages.  We return
        /// <see langword="true"/> if the host should report the meter update to the
        /// portal, <see langword="false"/> if the host should not, or it should contact
        /// us again by invoking <see cref="release"/> in about five seconds to check
        /// again whether a delayed update can be sent now.
        /// </remarks>
        public bool apply(double? watts, double? amps, double? volts, double? hertz, bool online)
        {
            onConsole?.Invoke(string.Format(s383, Name, watts, amps, volts, hertz, online));
            lock (sinceEnabled)
            { 
                // Captured before isAvailable is overwritten, so a change in online status between
                // two calls can be detected.
                bool hadAvailability = isAvailable;

                if (watts != null)
                {
                    // Watts are rounded to whole numbers and the other readings to one decimal,
                    // e.g. 123.6 W becomes 124. A null argument keeps the previous reading.
                    powerMeter.power = Math.Round(watts.Value, 0);
                }

                if (amps != null)
                {
                    powerMeter.hasAmperage = true;
                    powerMeter.amperage = Math.Round(amps.Value, 1);
                }

                if (volts != null)
                {
                    powerMeter.hasVoltage = true;
                    powerMeter.voltage = Math.Round(volts.Value, 1);
                }
            
                if (hertz != null)
                {
                    powerMeter.hasFrequency = true;
                    powerMeter.frequency = Math.Round(hertz.Value, 1);
                }

                // The new availability is stored before the checks, so enable records it in
                // reportedOnline.
                isAvailable = online;

                // The first reading, or online differing from its value at the last report or at
                // the previous call, forces an immediate report, ignoring the window.
                if (!isInitialized || online != reportedOnline || online != hadAvailability)
                {
                    return enable();
                }
                else if (!changedSignificantly())
                {
                    // A change too small to matter is dropped without setting isDeferred, so an
                    // earlier pending deferral is left as it was.
                    return false;
                }
                else if (sinceEnabled.Elapsed.TotalSeconds < 5)
                {
                    // A significant change inside the five-second window is held back, and the
                    // host is expected to call release later.
                    isDeferred = true;
                    return false;
                }
                else
                {
                    // A significant change once the window has passed is reported at once, and
                    // enable restarts the window.
                    return enable();
                }
            }
        }

        /// <summary>
        /// If Leviton delivered a meter update within the last five seconds and reported
        /// a significant change in value that was reasonable to suppress from forwarding
        /// at the moment, this call lets the driver know whether it's time to report this
        /// object's latest values to the controller now.
        /// </summary>
        /// <returns>
        /// <see langword="true"/> if we have been waiting at least five seconds since the
        /// last time we reported updates and the content in this meter
        /// has changed significantly, or <see langword="false"/> otherwise.
        /// </returns>
        /// <remarks>
        /// This method invokes <see cref="changedSignificantly"/> to make its determination of
        /// whether an update is required, assuming the minimum amortization period as of the last
        /// time we invoked <see cref="enable"/>, namely five seconds.  If the change is
        /// not significant enough to warrant updating, or it's not yet time, it returns
        /// <see langword="false"/>; otherwise if it is a significant difference and at
        /// least five seconds have elapsed, it returns <see langword="true"/>.
        /// </remarks>
        public bool release()
        {
            onConsole?.Invoke(s384 + Name + s385);
            lock (sinceEnabled)
            { 
                // If nothing is held back, release returns false without checking the timer.
                if (!isDeferred)
                {
                    return false;
                }
                else if (sinceEnabled.Elapsed.TotalSeconds < 5)
                {
                    return false;
                }
                else if (!changedSignificantly())
                {
                    // The held-back change has faded, for example readings that returned close to
                    // the last reported ones, so the deferral is cleared and later release calls
                    // stop doing work.
                    isDeferred = false;
                    return false;
                }
                else
                {
                    return enable();
                }
            }
        }

        #endregion
        #region AMORTIZATION

        /// <summary>
        /// Tells whether there is meaningful difference between the current values
        /// returned by an object that monitors power and those that were last reported
        /// to the system as a whole.
        /// </summary>
        /// <returns><see langword="true"/> if there is a significant difference</returns>
        private bool changedSignificantly()
        {
            onConsole?.Invoke(s384 + Name + s386);
            // Power must move by at least 5 W or 1% of the last shown value, whichever is larger:
            // at 1000 W the threshold is 10, so 1008 is ignored and 1010 is reported, while at 200
            // W it is 5. Amps, volts and hertz use fixed steps of 0.2, 1.0 and 0.1.
            return
                Math.Abs(powerMeter.power - shownWatts) >= Math.Max(5, Math.Abs(shownWatts) * 0.01) ||
                Math.Abs(powerMeter.amperage - lastAmps) >= 0.2 ||
                Math.Abs(powerMeter.voltage - lastVolts) >= 1.0 ||
                Math.Abs(powerMeter.frequency - lastHertz) >= 0.1;
        }

        /// <summary>
        /// Records the reported values and restarts the amortization window.
        /// </summary>
        /// <returns>
        /// Returns <see langword="true"/> which you can send back to the caller of
        /// <see cref="apply"/>, indicating that the last meter status is to be reported.
        /// </returns>
        private bool enable()
        {
            onConsole?.Invoke(s384 + Name + s387);
            isInitialized = true;
            isDeferred = false;
            // Records availability at report time. apply compares the online value against it to
            // force a report when it changes.
            reportedOnline = isAvailable;
            shownWatts = powerMeter.power;
            lastAmps = powerMeter.amperage;
            lastVolts = powerMeter.voltage;
            lastHertz = powerMeter.frequency;
            // Restart zeroes and starts the stopwatch, so the five-second windows in apply and
            // release are measured from this report.
            sinceEnabled.Restart();
            return true;
        }
        #endregion
    }
}
