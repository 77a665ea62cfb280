/*
 * Wraps one breaker reported by the cloud service as a switchable relay. The constructor fixes its
 * identity and read-only status and creates a companion LevitonMeter for its power readings. Each
 * status poll goes through apply, which merges the new values into the stored ones and reports
 * whether anything visible changed. The static on method turns the stored switch and remote
 * strings into isOn. setClose and setOpen hand switching requests to the controller, and assume
 * then sets the expected state until the next poll overwrites it.
 */
using System;
using Crestron.DeviceDrivers.EntityModel;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Support;

using static SOLNOTEC.Messages;

namespace SOLNOTEC.Devices
{
    /// <summary>
    /// isReadOnly is decided once, in the constructor, so a breaker's ability to be switched never
    /// changes over its lifetime even if later polls report a different canRemoteOn.
    /// </summary>
    public class LevitonBreaker : SOLNOTECRelayDevice
    {
        #region PROPERTIES

        /// <summary>
        /// The SOLNOTEC Leviton controller that is tracking this breaker
        /// </summary>
        public SOLNOTECLeviton Controller { get; private set; }

        /// <summary>
        /// The meter that monitors this breaker and reports its power consumption
        /// </summary>
        public LevitonMeter Meter { get; private set; }

        /// <summary>
        /// Identifier of the breaker box that contains this breaker, or <see cref="string.Empty"/>
        /// if this breaker is standalone
        /// </summary>
        public string HubId { get; private set; } = string.Empty;

        /// <summary>
        /// The breaker's position within its box, or <c>0</c> if it's a standalone breaker
        /// </summary>
        public int Position { get; private set; } = 0;

        /// <summary>
        /// How many poles this breaker has
        /// </summary>
        /// <remarks>This is usually <c>1</c> or <c>2</c>.</remarks>
        public int Poles { get; private set; } = 1;

        /// <summary>
        /// How much amperage this breaker is designed to handle
        /// </summary>
        public double Rating { get; private set; } = 0;

        /// <summary>
        /// If this is a Gen. 2 unit, which may be turned on and off electronically and automatically
        /// from a remote location
        /// </summary>
        /// <remarks>
        /// Non-Gen. 2 units are Class A and may only be turned on and off manually.
        /// </remarks>
        public bool isGen2 { get; private set; }

        /// <summary>
        /// Whether the breaker's switch is currently <c>Open</c> (off) or <c>Closed</c> (on)
        /// </summary>
        /// <remarks>Leviton's name for this property is <c>currentState</c>.</remarks>
        public string State { get; private set; } = string.Empty;

        /// <summary>
        /// The last state reported by the remote activation/deactivation switch; this property is
        /// always blank on non-Gen. 2 units
        /// </summary>
        /// <remarks>Leviton's name for this property is <c>remoteState</c>.</remarks>
        public string Remote { get; private set; } = string.Empty;

        #endregion
        #region CONSTRUCTOR & STRING CONVERSION

        /// <summary>
        /// Converts parsed information about a breaker coming from Leviton into an object
        /// </summary>
        /// <param name="controller">
        /// The SOLNOTEC Leviton controller that is tracking this breaker
        /// </param>
        /// <param name="breaker">
        /// Information deserialized from JSON representing a single breaker
        /// </param>
        /// <param name="hubId">
        /// The model identifier of the breaker box containing this breaker (can be <c>null</c> or
        /// empty if unknown, e.g. if the containing box is powered off and thus not reporting; or if
        /// the breaker is a single, standalone breaker that isn't installed inside of a box)
        /// </param>
        public LevitonBreaker(SOLNOTECLeviton controller, LevitonJSONBreaker breaker, string hubId)
        {
            Controller = controller;
            ID = breaker.id;
            HubId = hubId ?? string.Empty;
            Manufacturer = SOLNOTECLeviton.cManufacturer;
            // A null or empty model becomes the literal "Unknown", and that value is also passed
            // on to the meter created below.
            Model = string.IsNullOrEmpty(breaker.model) ? "Unknown" : breaker.model;
            Name = name(breaker);
            // A missing canRemoteOn counts as false, so a breaker is switchable only when the JSON
            // explicitly says true.
            isGen2 = breaker.canRemoteOn ?? false;
            isReadOnly = !isGen2;
            // The breaker stays unavailable until the first apply call passes online as true.
            isAvailable = false;
            // The meter's ID is the breaker ID with a suffix appended, so the two devices never
            // share an ID. The meter's name is built from this breaker's resolved Name, so the
            // name must be set before this line.
            Meter = new LevitonMeter(controller, breaker.id + s364, Name + s365, Model);
        }

        /// <summary>
        /// Converts a breaker object into its string representation
        /// </summary>
        /// <returns>A string containing key details about the breaker</returns>
        public override string ToString()
        {
            // apply uses this string as a change fingerprint. Only Name, ID, isGen2, isAvailable,
            // isOn, State and Remote appear in it, so a poll that changes only Position, Poles,
            // Rating, SerialNumber or FirmwareVersion makes apply return false.
            return s366 + Name + s367 + ID + s368 + (isGen2 ? s369 : s370) +
                s371 + (isAvailable ? s372 : s373) +
                s371 + (isOn ? s354 : s355) +
                s371 + State + s374 + Remote;
        }

        #endregion
        #region UPDATES & POLLING

        /// <summary>
        /// A display name for a breaker based on information in its <c>residentialBreakers</c> object
        /// </summary>
        /// <param name="breaker">Identifying information and settings</param>
        /// <returns>Either the name of the breaker, or a default name if it doesn't have one</returns>
        public static string name(LevitonJSONBreaker breaker)
        {
            // A name that is null, empty or only whitespace counts as missing. Any other name is
            // returned with its surrounding spaces trimmed.
            if (!string.IsNullOrWhiteSpace(breaker.name))
            {
                return breaker.name.Trim();
            }
            else
            {
                // The fallback name uses the slot number, so a standalone breaker whose position
                // is 0 gets a name built from 0.
                return string.Format(s375, breaker.position);
            }
        }

        /// <summary>
        /// Assigns status information from Leviton to this breaker
        /// </summary>
        /// <param name="breaker">The latest status</param>
        /// <param name="online">If a panel controlling this breaker is reporting</param>
        public bool apply(LevitonJSONBreaker breaker, bool online)
        {
            onConsole?.Invoke(string.Format(s376, Name, breaker.currentState, breaker.remoteState, online));
            // The snapshot must be taken before any field is assigned, or the comparison at the
            // end would always see equal strings.
            string previous = ToString();

            Position = breaker.position;
            // An int field missing from the JSON deserializes as 0, so any count below 2 is
            // clamped to 1. For example, 2 stays 2, while 0 or -1 become 1.
            Poles = breaker.poles > 1 ? breaker.poles : 1;
            // A null rating keeps the last known value, which starts at 0.
            Rating = breaker.currentRating ?? Rating;

            if (!string.IsNullOrEmpty(breaker.serialNumber))
            {
                SerialNumber = breaker.serialNumber;
            }

            if (!string.IsNullOrEmpty(breaker.firmwareVersionMeter))
            {
                FirmwareVersion = breaker.firmwareVersionMeter;
            }
            
            // Null states keep the previous values, so a poll that omits currentState or
            // remoteState does not clear them. An empty string, however, does overwrite them.
            if (breaker.currentState != null)
            {
                State = breaker.currentState;
            }

            if (breaker.remoteState != null)
            {
                Remote = breaker.remoteState;
            }

            // isOn is worked out from the merged State and Remote, not from the raw JSON, so an
            // omitted field still counts with its last known value.
            isOn = on(State, Remote);
            isAvailable = online;
            
            // The method returns true only when a field included in ToString differs from its
            // value before this call.
            return previous != ToString();
        }
        
        /// <summary>
        /// Given the state of the breaker's main switch and its remote setting, returns whether
        /// the breaker is hot; that is, whether the main switch is on and remote activation/
        /// deactivation is either unavailable or requesting that the breaker be on
        /// </summary>
        /// <param name="state">The switch state</param>
        /// <param name="remote">The remote activation switch state</param>
        /// <remarks>
        /// This returns <c>true</c> regardless of <see cref="isAvailable"/>, because Leviton
        /// panels return "last known" state when they're offline; we do the same. To check
        /// that the lights and outlets powered by this breaker box are really on right now,
        /// also check that the breaker has not become unavailable due to the panel going offline.
        /// </remarks>
        public static bool on(string state, string remote)
        {
            // Only these two literal strings count as a closed switch. Anything else, including an
            // empty string, returns false at once, whatever the remote state.
            if (state != "Closed" && state != "PuertaCerrada")
                return false;

            // A null remote is treated as empty and falls to the default case. So "Closed" with a
            // null remote gives true, while "Closed" with "ACTIVATE" gives false.
            switch (remote??string.Empty)
            {
                case "ACTIVATE":
                case "ACTIVAR":
                case "PENGAKTIFAN":
                case "aA":
                    return false;

                default:
                    return true;
            }
        }

        #endregion
        #region OVERRIDES (SOLNOTECRelayDevice)

        /// <summary>
        /// <see cref="SOLNOTECRelayDevice.setClose"/>
        /// </summary>
        public override void setClose()
        {
            onConsole?.Invoke(s377 + Name + s378);

            // isReadOnly is the inverse of isGen2, so for those breakers the request is only
            // logged and the controller is never called.
            if (isReadOnly)
            {
                onConsole?.Invoke(s377 + Name + s379);
                return;
            }

            // No local state is changed here. Any change in state comes from the controller,
            // either through assume or through the next apply.
            Controller.switchBreaker(this, true);
        }
        
        /// <summary>
        /// <see cref="SOLNOTECRelayDevice.setOpen"/>
        /// </summary>
        public override void setOpen()
        {
            onConsole?.Invoke(s377 + Name + s380);

            if (isReadOnly)
            {
                onConsole?.Invoke(s377 + Name + s381);
                return;
            }

            Controller.switchBreaker(this, false);
        }

        #endregion
        #region SWITCH ASSUMPTION

        /// <summary>
        /// Assumes the assumed state of the breaker after having asked Leviton to switch it
        /// and gotten an updated status in the same HTTP response that contained the status
        /// update prior to our request
        /// </summary>
        /// <param name="on">Whether we believe we have switched it on</param>
        /// <remarks>
        /// The Gen. 1 controllers whose role as hub is performed by the Smart Breaker Box,
        /// Class A breakers cannot be remotely controlled electronically, only manually.
        /// </remarks>
        public void assume(bool on)
        {
            onConsole?.Invoke(string.Format(s382, Name, on));
            // The remote string is chosen so that on would agree with the flag: "ACTIVAR" makes on
            // return false, matching off. State is left untouched, and the next apply that carries
            // a remoteState replaces this guess.
            Remote = on ? s3 : "ACTIVAR";
            // isOn is set directly rather than through on, so it holds even if State is not yet
            // closed, until the next apply works it out again.
            isOn = on;
        }
        #endregion
    }
}
