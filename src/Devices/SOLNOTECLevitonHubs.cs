/*
 * The requests of SOLNOTECLeviton: hub discovery, the HTTP refresh of panels and monitors, the
 * reload request that makes hubs send fresh data, breaker switching, and the step that turns a
 * cached breaker or sensor into its published devices. Every request goes through httpsRequest
 * with the session id as its authorization header.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using SOLNOTEC.BaseClass;
using Newtonsoft.Json.Linq;

namespace SOLNOTEC.Devices
{
    public partial class SOLNOTECLeviton
    {
        /// <summary>
        /// Reads the permissions, the residences they name, and each residence's panels and
        /// monitors, registering each as a hub. hubCount is the number of hubs known afterwards. It
        /// returns true when every request was answered.
        /// </summary>
        private bool fetchHubs(out int hubCount)
        {
            onConsole?.Invoke("fetchHubs()");
            bool complete = true;
            var residences = new List<long>();
            var permissions = httpsRequest<List<LevitonJSONPermission>>("get permissions", "GET", "v1/Person/" + loginUserId + "/residentialPermissions", null, loginId, false);
            if (permissions == null) { complete = false; }
            foreach (var permission in permissions ?? new List<LevitonJSONPermission>())
            {
                if (permission.residenceId.HasValue) { residences.Add(permission.residenceId.Value); }
                if (permission.residentialAccountId.HasValue)
                {
                    var list = httpsRequest<List<LevitonJSONResidence>>("get residences", "GET", "v1/ResidentialAccounts/" + permission.residentialAccountId.Value + "/residences", null, loginId, false);
                    if (list == null) { complete = false; continue; }
                    residences.AddRange(list.Select(r => r.id));
                }
            }
            foreach (var residenceId in residences.Distinct())
            {
                if (disposed) { break; }
                var panels = httpsRequest<List<LevitonJSONPanel>>("get panels", "GET", "v1/Residences/" + residenceId + "/residentialBreakerPanels", null, loginId, false);
                if (panels == null) { complete = false; }
                foreach (var panel in panels ?? new List<LevitonJSONPanel>())
                {
                    registerHub(panel.id, panel.model, panel.name, true);
                }
                var whems = httpsRequest<List<LevitonJSONWhem>>("get monitors", "GET", "v1/Residences/" + residenceId + "/iotWhems", null, loginId, false);
                if (whems == null) { complete = false; }
                foreach (var whem in whems ?? new List<LevitonJSONWhem>())
                {
                    registerHub(whem.id, whem.model, whem.name, false);
                }
            }
            lock (hubs) { hubCount = hubs.Count; }
            return complete;
        }

        /// <summary>
        /// Reads a panel with all its slots, keeps it as the hub's data and version, registers its
        /// breakers and updates its meter. On failure the hub and its devices become unavailable.
        /// </summary>
        private bool refreshBreaker(HubData hub)
        {
            onConsole?.Invoke("refreshBreaker: " + hub.model);
            var panel = httpsRequest<LevitonJSONPanel>("refresh panel", "GET", "v1/ResidentialBreakerPanels/" + hub.hubId, null, loginId, false);
            if (panel == null)
            {
                markHubUnavailable(hub);
                return false;
            }
            setHubData(hub, panel, panel.packageVer);
            registerBreakers(hub, panel.residentialBreakers ?? new List<LevitonJSONBreaker>());
            UpdateMeterWithData(hub);
            return true;
        }

        /// <summary>
        /// Reads a monitor and its sensors, keeps the monitor as the hub's data and version,
        /// registers the sensors and updates its meter. On failure the hub and its devices become
        /// unavailable.
        /// </summary>
        private bool refreshHub(HubData hub)
        {
            onConsole?.Invoke("refreshHub: " + hub.model);
            var whem = httpsRequest<LevitonJSONWhem>("refresh monitor", "GET", "v1/IotWhems/" + hub.hubId, null, loginId, false);
            var sensors = whem == null ? null : httpsRequest<List<LevitonJSONCt>>("refresh sensors", "GET", "v1/IotWhems/" + hub.hubId + "/iotCts", null, loginId, false);
            if (sensors == null)
            {
                markHubUnavailable(hub);
                return false;
            }
            setHubData(hub, whem, whem.version);
            registerCts(hub, sensors);
            UpdateMeterWithData(hub);
            return true;
        }

        /// <summary>
        /// Keeps a hub's fresh panel or monitor as its data, with its version and availability.
        /// </summary>
        private void setHubData(HubData hub, object data, string version)
        {
            lock (dataLock)
            {
                hub.data = data;
                hub.version = version;
                hub.isAvailable = getOnlineStatus(hub);
            }
        }

        /// <summary>
        /// Asks each hub to send fresh data: over the socket as well when it is joined.
        /// </summary>
        private void reloadHubs(List<HubData> list, bool joined)
        {
            onConsole?.Invoke($"reloadHubs(count={list.Count}, joined={joined})");
            var body = new Dictionary<string, object> { { "bandwidth", joined ? 1 : 0 } };
            foreach (var hub in list)
            {
                if (disposed) { return; }
                string path = (hub.isBreaker ? "v1/ResidentialBreakerPanels/" : "v1/IotWhems/") + hub.hubId;
                httpsRequest<JObject>("reload " + hub.model, "PUT", path, body, loginId, true);
            }
        }

        /// <summary>
        /// Applies a cached breaker to its device and the device's meter, publishing each.
        /// </summary>
        private void UpdateBreakerState(HubData hub, LevitonJSONBreaker breaker)
        {
            var device = getOrCreateDevice(breaker.id, () => new LevitonBreaker(this, breaker, hub.hubId));
            addOrUpdateDevice(device, device.apply(breaker, hub.isAvailable));
            var meter = device.Meter;
            addOrUpdateDevice(meter, meter.apply(breaker.power, breaker.rmsCurrent, breaker.rmsVoltage, breaker.lineFrequency, hub.isAvailable));
        }

        /// <summary>
        /// Applies a cached sensor to its meter, whose ID is the hub's followed by .ct and the
        /// channel, and publishes it. Both legs add up.
        /// </summary>
        private void ApplyCtToHub(HubData hub, LevitonJSONCt ct)
        {
            string id = hub.hubId + ".ct" + ct.channel;
            string name = string.IsNullOrWhiteSpace(ct.name) ? "CT " + ct.channel : ct.name.Trim();
            var meter = getOrCreateDevice(id, () => new LevitonMeter(this, id, name, hub.model));
            addOrUpdateDevice(meter, meter.apply(sum(ct.activePower, ct.activePower2), sum(ct.rmsCurrent, ct.rmsCurrent2), null, null, hub.isAvailable));
        }

        /// <summary>
        /// Asks the service to switch the breaker, then assumes the new state until the forced
        /// refresh that follows reads the real one.
        /// </summary>
        internal void switchBreaker(LevitonBreaker breaker, bool on)
        {
            onConsole?.Invoke($"switchBreaker({breaker.Name}, on={on})");
            var body = new Dictionary<string, object> { { on ? "remoteOn" : "remoteTrip", true } };
            var result = httpsRequest<LevitonJSONBreaker>("switch " + breaker.Name, "PUT", "v1/ResidentialBreakers/" + breaker.ID, body, loginId, false);
            if (result == null) { return; }
            breaker.assume(on);
            onUpdate?.Invoke(breaker);
            forceRefresh();
        }
    }
}
